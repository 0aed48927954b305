/*
 * The main window. It opens the database beside the program, creating it from the shipped schema
 * when it is missing, and lists the correctors. From it the user adds, edits and deletes
 * correctors, reads the selected one through CorrectorWorker while its status text is shown, sets
 * what a read takes and over which period, and fills a report for the checked correctors, which
 * the report renderer then shows.
 */
using Velvarex;
using PerpetuumSoft.Reporting;
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LocalDisp
{
    /// <summary>
    /// Builds its controls in code, points the database layer at LocalDisp.sdf in the program
    /// folder, restores the saved read settings and fills the list. Each list row keeps its
    /// Corrector in Tag, so edit, delete, read and report act on those objects rather than on the
    /// shown text. Only one read runs at a time: the Worker field blocks a second start, a 200 ms
    /// timer copies the worker's status into the label, and the EndReading handler clears the field
    /// and reloads the list.
    /// </summary>
    public class MainForm : Form
    {
        private ListView CorrectorListView;
        private Button AddButton;
        private Button EditButton;
        private Button DeleteButton;
        private Button ReadButton;
        private Button StopButton;
        private Button ReportButton;
        private CheckBox IsCurrentReadingCheckBox;
        private CheckBox IsArhivReadingCheckBox;
        private ComboBox ReadingIntervalTypeComboBox;
        private ComboBox ReportTypeComboBox;
        private CheckBox IsChartCheckBox;
        private CheckBox IsSelectAvariesCheckBox;
        private DateTimePicker DateFromPicker;
        private DateTimePicker DateToPicker;
        private Label StatusLabel;
        private System.Windows.Forms.Timer StatusTimer;

        /// <summary>
        /// Thread running the splash window; it may be null, and then MainForm_Shown skips the
        /// wait.
        /// </summary>
        private Thread SplashThread;

        /// <summary>
        /// The read in progress, or null when none is.
        /// </summary>
        private CorrectorWorker Worker;

        /// <summary>
        /// InitializeComponent must run first because Init writes into the controls, and
        /// OpenDatabase must run before Init because LoadCorrectors reads through the connection
        /// string that OpenDatabase sets.
        /// </summary>
        public MainForm(Thread SplashThread)
        {
            this.SplashThread = SplashThread;
            InitializeComponent();
            OpenDatabase(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalDisp.sdf"));
            Init();
        }

        /// <summary>
        /// Points every table at the database file, first making it from LocalDisp.sql beside the
        /// program when the file does not exist.
        /// </summary>
        public static void OpenDatabase(string FileName)
        {
            // The connection string is set on every call, not only when the file is created,
            // because all later table access goes through it. An existing file is used as it is,
            // with no check of its schema.
            LocalDatabase.ConnectionString = "Data Source=" + FileName;
            if (File.Exists(FileName))
                return;

            // CreateDatabase makes an empty file, which the script then fills. If any statement
            // throws, the exception leaves this method and the new file stays in place, so the
            // next start finds it and does not run the script again.
            new SqlCeEngine(LocalDatabase.ConnectionString).CreateDatabase();
            string Schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalDisp.sql"));
            using (SqlCeConnection Connection = new SqlCeConnection(LocalDatabase.ConnectionString))
            using (SqlCeCommand Command = new SqlCeCommand("", Connection))
            {
                Connection.Open();
                // The script is cut at every ';', so a ';' inside a literal in LocalDisp.sql would
                // split that statement in two.
                foreach (string Statement in Schema.Split(';'))
                {
                    // Blank pieces, such as the text after the final ';', are skipped.
                    if (Statement.Trim().Length == 0)
                        continue;
                    Command.CommandText = Statement;
                    Command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Places a button in the top row at y 12, 110 px wide. Callers step X by 116, so the six
        /// buttons sit at 12, 128, 244, 360, 476 and 592, with 6 px between them.
        /// </summary>
        private Button NewButton(string Text, int X, EventHandler Click)
        {
            Button button = new Button();
            button.Location = new Point(X, 12);
            button.Size = new Size(110, 28);
            button.Text = Text;
            button.Click += Click;
            Controls.Add(button);
            return button;
        }

        private CheckBox NewCheckBox(string Text, int X, int Y)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.AutoSize = true;
            checkBox.Location = new Point(X, Y);
            checkBox.Text = Text;
            Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// The items are the enum's member names, and the DropDownList style blocks typed text, so
        /// Text is always one of those names. ReportButton_Click turns it back with Enum.Parse, and
        /// the settings store it as that string.
        /// </summary>
        private ComboBox NewComboBox(Type EnumType, int X, int Y)
        {
            ComboBox comboBox = new ComboBox();
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Items.AddRange(Enum.GetNames(EnumType));
            comboBox.Location = new Point(X, Y);
            comboBox.Size = new Size(110, 21);
            Controls.Add(comboBox);
            return comboBox;
        }

        /// <summary>
        /// Lays out a button row at the top, the checkable corrector list under it, a row of read
        /// and report settings, and the status label at the bottom. The eleven column headers must
        /// stay in the same order as the values LoadCorrectors puts in each row.
        /// </summary>
        private void InitializeComponent()
        {
            AddButton = NewButton("Добавить", 12, AddButton_Click);
            EditButton = NewButton("Изменить", 128, EditButton_Click);
            DeleteButton = NewButton("Удалить", 244, DeleteButton_Click);
            ReadButton = NewButton("Считать", 360, ReadButton_Click);
            StopButton = NewButton("Остановить", 476, StopButton_Click);
            ReportButton = NewButton("Отчёт", 592, ReportButton_Click);
            // 
            // CorrectorListView
            // 
            CorrectorListView = new ListView();
            CorrectorListView.CheckBoxes = true;
            CorrectorListView.FullRowSelect = true;
            CorrectorListView.HideSelection = false;
            CorrectorListView.Location = new Point(12, 48);
            CorrectorListView.MultiSelect = false;
            CorrectorListView.Name = "CorrectorListView";
            CorrectorListView.Size = new Size(960, 360);
            CorrectorListView.View = View.Details;
            foreach (string Column in new string[] { "Тип", "Серийный номер", "Потребитель", "Поставщик", "Дата чтения", "P", "T", "Qc", "Qp", "Vc", "Vp" })
                CorrectorListView.Columns.Add(Column, 86);
            Controls.Add(CorrectorListView);
            // 
            // Reading and report settings
            // 
            IsCurrentReadingCheckBox = NewCheckBox("Текущие данные", 12, 420);
            IsArhivReadingCheckBox = NewCheckBox("Архивы", 140, 420);
            ReadingIntervalTypeComboBox = NewComboBox(typeof(ReadingIntervalType), 240, 418);
            DateFromPicker = new DateTimePicker();
            DateFromPicker.Format = DateTimePickerFormat.Short;
            DateFromPicker.Location = new Point(360, 418);
            DateFromPicker.Size = new Size(140, 21);
            Controls.Add(DateFromPicker);
            DateToPicker = new DateTimePicker();
            DateToPicker.Format = DateTimePickerFormat.Short;
            DateToPicker.Location = new Point(510, 418);
            DateToPicker.Size = new Size(140, 21);
            Controls.Add(DateToPicker);
            ReportTypeComboBox = NewComboBox(typeof(ReportType), 660, 418);
            IsChartCheckBox = NewCheckBox("График", 780, 420);
            IsSelectAvariesCheckBox = NewCheckBox("Аварии", 870, 420);
            // 
            // StatusLabel
            // 
            StatusLabel = new Label();
            StatusLabel.Location = new Point(12, 452);
            StatusLabel.Size = new Size(960, 20);
            StatusLabel.Text = "Ожидание";
            Controls.Add(StatusLabel);
            // 
            // StatusTimer
            // 
            StatusTimer = new System.Windows.Forms.Timer();
            StatusTimer.Interval = 200;
            StatusTimer.Tick += new EventHandler(StatusTimer_Tick);
            // 
            // MainForm
            // 
            ClientSize = new Size(984, 480);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "LocalDisp";
            Shown += new EventHandler(MainForm_Shown);
        }

        /// <summary>
        /// Shows the saved settings, then hooks their controls so each change is saved at once.
        /// </summary>
        private void Init()
        {
            IsCurrentReadingCheckBox.Checked = Properties.Settings.Default.IsCurrentReading;
            IsArhivReadingCheckBox.Checked = Properties.Settings.Default.IsArhivReading;
            ReadingIntervalTypeComboBox.Text = Properties.Settings.Default.ReadingIntervalType;
            // The report type is not saved and starts at Sut on every launch.
            ReportTypeComboBox.Text = ReportType.Sut.ToString();
            // The handlers are attached only after the saved values are shown, so loading them
            // does not write the settings back.
            IsCurrentReadingCheckBox.CheckedChanged += new EventHandler(Settings_Changed);
            IsArhivReadingCheckBox.CheckedChanged += new EventHandler(Settings_Changed);
            ReadingIntervalTypeComboBox.SelectedIndexChanged += new EventHandler(Settings_Changed);
            LoadCorrectors();
        }

        /// <summary>
        /// Writes all three settings whichever control changed, so after any change the stored
        /// values match the controls.
        /// </summary>
        private void Settings_Changed(object sender, EventArgs e)
        {
            Properties.Settings.Default.IsCurrentReading = IsCurrentReadingCheckBox.Checked;
            Properties.Settings.Default.IsArhivReading = IsArhivReadingCheckBox.Checked;
            Properties.Settings.Default.ReadingIntervalType = ReadingIntervalTypeComboBox.Text;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Setting splash.IsMainShown lets the splash's timer close that window on its next tick.
        /// The join then waits up to 3 s for the splash thread to end before this window is
        /// activated.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            splash.IsMainShown = true;
            if (SplashThread != null)
                SplashThread.Join(3000);
            Activate();
        }

        /// <summary>
        /// Rebuilds the whole list from the database, so check marks and the selection are lost on
        /// every reload: after an OK dialog, a delete, or the end of a read. The "0.###" format
        /// shows at most three decimals and drops trailing zeros, so 1.2 shows as 1.2 and not
        /// 1.200.
        /// </summary>
        private void LoadCorrectors()
        {
            CorrectorListView.Items.Clear();
            foreach (Corrector c in Corrector.FromDatabase())
            {
                ListViewItem item = new ListViewItem(new string[] { c.Type.ToString(), c.Serial, c.PotrebitelName, c.PostavshikName, c.LastReadDate.ToString("dd.MM.yyyy HH:mm"),
                    c.LastP.ToString("0.###"), c.LastT.ToString("0.##"), c.LastQc.ToString("0.###"), c.LastQp.ToString("0.###"), c.LastVc_narast.ToString("0.###"), c.LastVp_narast.ToString("0.###") });
                item.Tag = c;
                CorrectorListView.Items.Add(item);
            }
        }

        /// <summary>
        /// MultiSelect is off, so at most one item is selected. With none selected a warning is
        /// shown and null is returned, and every caller checks for that.
        /// </summary>
        private Corrector SelectedCorrector()
        {
            if (CorrectorListView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Выберите корректор", "LocalDisp", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return null;
            }
            return (Corrector)CorrectorListView.SelectedItems[0].Tag;
        }

        private void ShowCorrectorDlg(Corrector Corrector)
        {
            using (AddCorrectorDlg Dlg = new AddCorrectorDlg(Corrector))
            {
                // The list is reloaded only when the dialog closes with OK.
                if (Dlg.ShowDialog(this) == DialogResult.OK)
                    LoadCorrectors();
            }
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            ShowCorrectorDlg(new Corrector());
        }

        private void EditButton_Click(object sender, EventArgs e)
        {
            Corrector c = SelectedCorrector();
            if (c != null)
                ShowCorrectorDlg(c);
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            Corrector c = SelectedCorrector();
            // Deletion happens only on Yes. The question names the type and serial, so the user
            // can see which row is meant.
            if (c != null && MessageBox.Show("Удалить корректор " + c.Type + " " + c.Serial + " и его архивы?", "Удаление корректора", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                DeleteCorrector(c);
        }

        /// <summary>
        /// Removes the corrector's row and every hourly and daily row stored under its CorrectorId.
        /// </summary>
        internal void DeleteCorrector(Corrector c)
        {
            // The three deletes are chained with ||. Each archive delete runs only if the previous
            // step returned true, and the first false skips the rest and shows the message. For
            // example, if the hourly delete returns false, the daily delete never runs. The list
            // is reloaded in either case.
            if (!c.DeleteFromDatabaseById() || !ChasData.DeleteFromDatabaseByCorrectorId(c.CorrectorId) || !SutData.DeleteFromDatabaseByCorrectorId(c.CorrectorId))
                MessageBox.Show("Программный сбой, корректор не удалён", "Удаление корректора", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            LoadCorrectors();
        }

        private void ReadButton_Click(object sender, EventArgs e)
        {
            // A non-null Worker means a read is still running, so a second click is ignored until
            // Worker_EndReading clears it.
            if (Worker != null)
                return;
            Corrector c = SelectedCorrector();
            if (c == null)
                return;

            // Compares the saved setting rather than the combo, which Settings_Changed keeps
            // equal. With Select, only the date parts of the pickers are passed. For any other
            // choice the one-argument constructor is used, and this window supplies no range.
            if (Properties.Settings.Default.ReadingIntervalType == ReadingIntervalType.Select.ToString())
                Worker = new CorrectorWorker(c, DateFromPicker.Value.Date, DateToPicker.Value.Date);
            else
                Worker = new CorrectorWorker(c);
            // The handler is attached before StartReading, so an end raised during the start is
            // still handled.
            Worker.EndReading += new CorrectorWorker.EndReadingHandler(Worker_EndReading);
            Worker.StartReading();
            // Started only after the worker exists. Each tick, every 200 ms, copies GetStatus into
            // the label.
            StatusTimer.Start();
        }

        private void StopButton_Click(object sender, EventArgs e)
        {
            // Only asks the worker to stop. Worker stays set, and Read stays blocked, until
            // EndReading arrives.
            if (Worker != null)
                Worker.StopReading();
        }

        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            if (Worker != null)
                StatusLabel.Text = Worker.GetStatus();
        }

        /// <summary>
        /// Stops the status updates, frees the slot for a new read, puts the label back to idle and
        /// reloads the list so the latest readings from the database are shown.
        /// </summary>
        private void Worker_EndReading()
        {
            StatusTimer.Stop();
            Worker = null;
            StatusLabel.Text = "Ожидание";
            LoadCorrectors();
        }

        /// <summary>
        /// Fills the chosen report for the checked correctors over the chosen days and hands it
        /// to the renderer.
        /// </summary>
        private void ReportButton_Click(object sender, EventArgs e)
        {
            // Uses the check boxes, not the selection. If nothing is checked, an empty list is
            // still passed on.
            List<Corrector> Correctors = new List<Corrector>();
            foreach (ListViewItem item in CorrectorListView.CheckedItems)
                Correctors.Add((Corrector)item.Tag);

            DispReport.ReportParams Params = new DispReport.ReportParams();
            // Only the date parts of the pickers are used.
            Params.DateFrom = DateFromPicker.Value.Date;
            Params.DateTo = DateToPicker.Value.Date;
            Params.IsChart = IsChartCheckBox.Checked;
            Params.IsSelectAvaries = IsSelectAvariesCheckBox.Checked;

            ReportDataSet ds;
            // Init starts the combo at Sut, and the list style allows only listed names, so Parse
            // gets a member name. Chas and Avariya have their own fill. Sut, and any other member,
            // falls to the daily fill.
            switch ((ReportType)Enum.Parse(typeof(ReportType), ReportTypeComboBox.Text))
            {
                case ReportType.Chas:
                    ds = DispReport.FillChasReportDataSet(Params, Correctors);
                    break;
                case ReportType.Avariya:
                    ds = DispReport.FillAvariyaReportDataSet(Params, Correctors);
                    break;
                default:
                    ds = DispReport.FillSutReportDataSet(Params, Correctors);
                    break;
            }
            // Shown modeless with this window as owner, so the main window stays usable while the
            // report is open.
            new ReportViewer(ds).Show(this);
        }
    }
}
