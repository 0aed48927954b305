/*
 * Collects a gas-volume corrector's consumer, supplier, lock and serial-port settings in a
 * borderless modal form, then saves them to the database. The constructor builds the controls, and
 * Init fills the lists. Init then either loads an existing record or starts a new one. Picking a
 * type on a new record fills that type's default port settings through the type combo's change
 * handler. On OK the fields are copied into a clone of the passed record. The clone is inserted or
 * updated depending on whether the record already has an Id, and the dialog closes only when that
 * database call succeeds.
 */
using Velvarex;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace LocalDisp
{
    public class AddCorrectorDlg : Form
    {
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private ComboBox ComNameComboBox;
        private ComboBox ComBaundrateComboBox;
        private ComboBox ComParityComboBox;
        private ComboBox ComDataBitsComboBox;
        private ComboBox ComStopBitsComboBox;
        private ComboBox CorrectorTypeComboBox;
        private Label label7;
        private Label label8;
        private TextBox PotrebitelNameTextBox;
        private TextBox PostavshikNameTextBox;
        private CheckBox IsUseLockCheckBox;
        private Label label9;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private TextBox LockTextBox;
        private GroupBox LockGroupBox;
        private Label label10;
        private TextBox textBox1;
        private Button button2;
        private Button button1;
        private GroupBox groupBox1;

        /// <summary>
        /// Record passed in by the caller. An Id of 0 means a new record, and a positive Id means
        /// an existing one. This object is never written to here, because the edits go to a clone.
        /// </summary>
        private Corrector CurrentCorrector;

        /// <summary>
        /// Backing field for ResultCorrector. It stays null until OK is pressed with a type chosen.
        /// </summary>
        private Corrector resultCorrector;

        private IContainer components = null;

        public Corrector ResultCorrector
        {
            get
            {
                return resultCorrector;
            }
            set
            {
                resultCorrector = value;
            }
        }

        /// <summary>
        /// InitializeComponent must run first so the controls exist before Init fills them from the
        /// passed record.
        /// </summary>
        public AddCorrectorDlg(Corrector Corrector)
        {
            InitializeComponent();
            CurrentCorrector = Corrector;
            Init();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls. Both the OK picture and the hidden OK button are wired
        /// to button1_Click, and the type combo and lock check box get change handlers.
        /// </summary>
        private void InitializeComponent()
        {
            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            label5 = new Label();
            label6 = new Label();
            ComNameComboBox = new ComboBox();
            ComBaundrateComboBox = new ComboBox();
            ComParityComboBox = new ComboBox();
            ComDataBitsComboBox = new ComboBox();
            ComStopBitsComboBox = new ComboBox();
            CorrectorTypeComboBox = new ComboBox();
            label7 = new Label();
            label8 = new Label();
            PotrebitelNameTextBox = new TextBox();
            PostavshikNameTextBox = new TextBox();
            IsUseLockCheckBox = new CheckBox();
            label9 = new Label();
            pictureBox1 = new PictureBox();
            pictureBox2 = new PictureBox();
            LockTextBox = new TextBox();
            LockGroupBox = new GroupBox();
            label10 = new Label();
            textBox1 = new TextBox();
            button2 = new Button();
            button1 = new Button();
            groupBox1 = new GroupBox();
            ((ISupportInitialize)pictureBox1).BeginInit();
            ((ISupportInitialize)pictureBox2).BeginInit();
            LockGroupBox.SuspendLayout();
            SuspendLayout();
            // 
            // label1
            // 
            label1.BackColor = Color.FromArgb(217, 236, 255);
            label1.Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label1.Location = new Point(56, 176);
            label1.Name = "label1";
            label1.Size = new Size(36, 18);
            label1.TabIndex = 0;
            label1.Text = "Тип";
            // 
            // label2
            // 
            label2.BackColor = Color.White;
            label2.Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label2.Location = new Point(56, 206);
            label2.Name = "label2";
            label2.Size = new Size(80, 18);
            label2.TabIndex = 3;
            label2.Text = "Ком-порт";
            // 
            // label3
            // 
            label3.BackColor = Color.FromArgb(217, 236, 255);
            label3.Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label3.Location = new Point(56, 236);
            label3.Name = "label3";
            label3.Size = new Size(81, 18);
            label3.TabIndex = 4;
            label3.Text = "Скорость";
            // 
            // label4
            // 
            label4.BackColor = Color.FromArgb(217, 236, 255);
            label4.Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label4.Location = new Point(56, 296);
            label4.Name = "label4";
            label4.Size = new Size(83, 18);
            label4.TabIndex = 5;
            label4.Text = "Четность";
            // 
            // label5
            // 
            label5.BackColor = Color.White;
            label5.Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label5.Location = new Point(56, 266);
            label5.Name = "label5";
            label5.Size = new Size(98, 18);
            label5.TabIndex = 6;
            label5.Text = "Бит данных";
            // 
            // label6
            // 
            label6.BackColor = Color.White;
            label6.Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label6.Location = new Point(56, 326);
            label6.Name = "label6";
            label6.Size = new Size(116, 18);
            label6.TabIndex = 7;
            label6.Text = "Стоповый бит";
            // 
            // ComNameComboBox
            // 
            ComNameComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ComNameComboBox.FormattingEnabled = true;
            ComNameComboBox.Location = new Point(229, 205);
            ComNameComboBox.Name = "ComNameComboBox";
            ComNameComboBox.Size = new Size(151, 21);
            ComNameComboBox.TabIndex = 8;
            // 
            // ComBaundrateComboBox
            // 
            ComBaundrateComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ComBaundrateComboBox.FormattingEnabled = true;
            ComBaundrateComboBox.Items.AddRange(new object[]
            {
                "300",
                "600",
                "1200",
                "2400",
                "4800",
                "9600",
                "19200",
                "38400",
                "57600",
                "115200",
                "230400",
                "460800",
                "921600"
            });
            ComBaundrateComboBox.Location = new Point(229, 235);
            ComBaundrateComboBox.Name = "ComBaundrateComboBox";
            ComBaundrateComboBox.Size = new Size(151, 21);
            ComBaundrateComboBox.TabIndex = 9;
            // 
            // ComParityComboBox
            // 
            ComParityComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ComParityComboBox.FormattingEnabled = true;
            ComParityComboBox.Location = new Point(229, 295);
            ComParityComboBox.Name = "ComParityComboBox";
            ComParityComboBox.Size = new Size(151, 21);
            ComParityComboBox.TabIndex = 10;
            // 
            // ComDataBitsComboBox
            // 
            ComDataBitsComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ComDataBitsComboBox.FormattingEnabled = true;
            ComDataBitsComboBox.Items.AddRange(new object[]
            {
                "6",
                "7",
                "8"
            });
            ComDataBitsComboBox.Location = new Point(229, 265);
            ComDataBitsComboBox.Name = "ComDataBitsComboBox";
            ComDataBitsComboBox.Size = new Size(151, 21);
            ComDataBitsComboBox.TabIndex = 11;
            // 
            // ComStopBitsComboBox
            // 
            ComStopBitsComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            ComStopBitsComboBox.FormattingEnabled = true;
            ComStopBitsComboBox.Location = new Point(229, 325);
            ComStopBitsComboBox.Name = "ComStopBitsComboBox";
            ComStopBitsComboBox.Size = new Size(151, 21);
            ComStopBitsComboBox.TabIndex = 12;
            // 
            // CorrectorTypeComboBox
            // 
            CorrectorTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            CorrectorTypeComboBox.FormattingEnabled = true;
            CorrectorTypeComboBox.Location = new Point(229, 175);
            CorrectorTypeComboBox.Name = "CorrectorTypeComboBox";
            CorrectorTypeComboBox.Size = new Size(151, 21);
            CorrectorTypeComboBox.TabIndex = 13;
            CorrectorTypeComboBox.SelectedIndexChanged += new EventHandler(CorrectorTypeComboBox_SelectedIndexChanged);
            // 
            // label7
            // 
            label7.BackColor = Color.White;
            label7.Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label7.Location = new Point(56, 86);
            label7.Name = "label7";
            label7.Size = new Size(112, 18);
            label7.TabIndex = 15;
            label7.Text = "Потребитель";
            // 
            // label8
            // 
            label8.BackColor = Color.FromArgb(217, 236, 255);
            label8.Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label8.Location = new Point(56, 116);
            label8.Name = "label8";
            label8.Size = new Size(95, 18);
            label8.TabIndex = 16;
            label8.Text = "Поставщик";
            // 
            // PotrebitelNameTextBox
            // 
            PotrebitelNameTextBox.BorderStyle = BorderStyle.FixedSingle;
            PotrebitelNameTextBox.Location = new Point(229, 85);
            PotrebitelNameTextBox.MaxLength = 50;
            PotrebitelNameTextBox.Name = "PotrebitelNameTextBox";
            PotrebitelNameTextBox.Size = new Size(151, 20);
            PotrebitelNameTextBox.TabIndex = 17;
            // 
            // PostavshikNameTextBox
            // 
            PostavshikNameTextBox.BorderStyle = BorderStyle.FixedSingle;
            PostavshikNameTextBox.Location = new Point(229, 115);
            PostavshikNameTextBox.MaxLength = 50;
            PostavshikNameTextBox.Name = "PostavshikNameTextBox";
            PostavshikNameTextBox.Size = new Size(151, 20);
            PostavshikNameTextBox.TabIndex = 18;
            // 
            // IsUseLockCheckBox
            // 
            IsUseLockCheckBox.AutoSize = true;
            IsUseLockCheckBox.BackColor = Color.Transparent;
            IsUseLockCheckBox.Location = new Point(229, 149);
            IsUseLockCheckBox.Name = "IsUseLockCheckBox";
            IsUseLockCheckBox.Size = new Size(15, 14);
            IsUseLockCheckBox.TabIndex = 19;
            IsUseLockCheckBox.UseVisualStyleBackColor = false;
            IsUseLockCheckBox.CheckedChanged += new EventHandler(IsUseLockCheckBox_CheckedChanged);
            // 
            // label9
            // 
            label9.BackColor = Color.White;
            label9.Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label9.Location = new Point(56, 146);
            label9.Name = "label9";
            label9.Size = new Size(147, 18);
            label9.TabIndex = 22;
            label9.Text = "Замок потребителя";
            label9.Click += new EventHandler(label9_Click);
            // 
            // pictureBox1
            // 
            pictureBox1.BackColor = Color.Transparent;
            pictureBox1.BackgroundImage = global::LocalDisp.Properties.Resources.add_device_menu_button_cancel__1_;
            pictureBox1.Cursor = Cursors.Hand;
            pictureBox1.Location = new Point(221, 357);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(162, 39);
            pictureBox1.TabIndex = 23;
            pictureBox1.TabStop = false;
            pictureBox1.MouseLeave += new EventHandler(pictureBox1_MouseLeave);
            pictureBox1.Click += new EventHandler(pictureBox1_Click);
            pictureBox1.MouseEnter += new EventHandler(pictureBox1_MouseEnter);
            // 
            // pictureBox2
            // 
            pictureBox2.BackColor = Color.Transparent;
            pictureBox2.BackgroundImage = global::LocalDisp.Properties.Resources.add_device_menu_button_ok__1_;
            pictureBox2.Cursor = Cursors.Hand;
            pictureBox2.Location = new Point(48, 357);
            pictureBox2.Name = "pictureBox2";
            pictureBox2.Size = new Size(162, 39);
            pictureBox2.TabIndex = 24;
            pictureBox2.TabStop = false;
            pictureBox2.MouseLeave += new EventHandler(pictureBox2_MouseLeave);
            pictureBox2.Click += new EventHandler(button1_Click);
            pictureBox2.MouseEnter += new EventHandler(pictureBox2_MouseEnter);
            // 
            // LockTextBox
            // 
            LockTextBox.Location = new Point(21, 38);
            LockTextBox.MaxLength = 10;
            LockTextBox.Name = "LockTextBox";
            LockTextBox.Size = new Size(126, 20);
            LockTextBox.TabIndex = 20;
            LockTextBox.Visible = false;
            // 
            // LockGroupBox
            // 
            LockGroupBox.Controls.Add(LockTextBox);
            LockGroupBox.Location = new Point(-374, 15);
            LockGroupBox.Name = "LockGroupBox";
            LockGroupBox.Size = new Size(161, 68);
            LockGroupBox.TabIndex = 21;
            LockGroupBox.TabStop = false;
            LockGroupBox.Text = "Замок потребителя";
            LockGroupBox.Visible = false;
            // 
            // label10
            // 
            label10.BackColor = Color.Transparent;
            label10.Font = new Font("Microsoft Sans Serif", 14f, FontStyle.Regular, GraphicsUnit.Point, 204);
            label10.ForeColor = Color.White;
            label10.Location = new Point(19, 13);
            label10.Name = "label10";
            label10.Size = new Size(329, 23);
            label10.TabIndex = 25;
            label10.Text = "label10";
            // 
            // textBox1
            // 
            textBox1.BorderStyle = BorderStyle.FixedSingle;
            textBox1.Location = new Point(253, 145);
            textBox1.MaxLength = 50;
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(127, 20);
            textBox1.TabIndex = 26;
            textBox1.Visible = false;
            // 
            // button2
            // 
            button2.DialogResult = DialogResult.Cancel;
            button2.Location = new Point(-25, 317);
            button2.Name = "button2";
            button2.Size = new Size(75, 23);
            button2.TabIndex = 2;
            button2.Text = "Отмена";
            button2.UseVisualStyleBackColor = true;
            button2.Visible = false;
            button2.Click += new EventHandler(button2_Click);
            // 
            // button1
            // 
            button1.Location = new Point(359, 347);
            button1.Name = "button1";
            button1.Size = new Size(75, 23);
            button1.TabIndex = 1;
            button1.Text = "ОК";
            button1.UseVisualStyleBackColor = true;
            button1.Visible = false;
            button1.Click += new EventHandler(button1_Click);
            // 
            // groupBox1
            // 
            groupBox1.Location = new Point(383, 149);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(252, 168);
            groupBox1.TabIndex = 14;
            groupBox1.TabStop = false;
            groupBox1.Text = "Настройки связи";
            groupBox1.Visible = false;
            // 
            // AddCorrectorDlg
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            BackgroundImage = global::LocalDisp.Properties.Resources.add_device_menu__1_;
            ClientSize = new Size(407, 420);
            Controls.Add(textBox1);
            Controls.Add(label10);
            Controls.Add(pictureBox2);
            Controls.Add(pictureBox1);
            Controls.Add(ComStopBitsComboBox);
            Controls.Add(label3);
            Controls.Add(ComParityComboBox);
            Controls.Add(ComDataBitsComboBox);
            Controls.Add(label4);
            Controls.Add(label6);
            Controls.Add(ComBaundrateComboBox);
            Controls.Add(label2);
            Controls.Add(ComNameComboBox);
            Controls.Add(IsUseLockCheckBox);
            Controls.Add(label5);
            Controls.Add(label9);
            Controls.Add(LockGroupBox);
            Controls.Add(PostavshikNameTextBox);
            Controls.Add(PotrebitelNameTextBox);
            Controls.Add(label8);
            Controls.Add(label7);
            Controls.Add(groupBox1);
            Controls.Add(CorrectorTypeComboBox);
            Controls.Add(button2);
            Controls.Add(button1);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.None;
            Name = "AddCorrectorDlg";
            StartPosition = FormStartPosition.CenterParent;
            Text = "SerialPortPropertiesDlg";
            ((ISupportInitialize)pictureBox1).EndInit();
            ((ISupportInitialize)pictureBox2).EndInit();
            LockGroupBox.ResumeLayout(false);
            LockGroupBox.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Fills the lists and shows the record for editing or the defaults for a new one.
        /// </summary>
        private void Init()
        {
            // Enum names are listed as text so that Enum.Parse can turn the chosen text back into
            // the value when the form is saved.
            foreach (object value in Enum.GetValues(typeof(CorrectorType)))
            {
                CorrectorTypeComboBox.Items.Add(value.ToString());
            }
            foreach (object value in Enum.GetValues(typeof(Parity)))
            {
                ComParityComboBox.Items.Add(value.ToString());
            }
            foreach (object value in Enum.GetValues(typeof(StopBits)))
            {
                ComStopBitsComboBox.Items.Add(value.ToString());
            }
            // Lists the ports present on this machine at the moment the dialog opens.
            ComNameComboBox.Items.AddRange(SerialPort.GetPortNames());
            if (CurrentCorrector.Id > 0)
            {
                Text = "Редактирование корректора";
                label10.Text = "Редактирование корректора";
                // Setting the type text raises SelectedIndexChanged. The handler does nothing when
                // Id is not 0, so the stored port settings applied below are kept.
                CorrectorTypeComboBox.Text = CurrentCorrector.Type.ToString();
                IsUseLockCheckBox.Checked = CurrentCorrector.IsUseLock;
                textBox1.Text = CurrentCorrector.Lock;
                PotrebitelNameTextBox.Text = CurrentCorrector.PotrebitelName;
                PostavshikNameTextBox.Text = CurrentCorrector.PostavshikName;
                // A stored port that is not present now is listed too, so that it stays selected.
                if (!ComNameComboBox.Items.Contains(CurrentCorrector.ComName))
                    ComNameComboBox.Items.Add(CurrentCorrector.ComName);
                ComNameComboBox.Text = CurrentCorrector.ComName;
                ComBaundrateComboBox.Text = CurrentCorrector.ComBaundrate.ToString();
                ComDataBitsComboBox.Text = CurrentCorrector.ComDataBits.ToString();
                ComParityComboBox.Text = CurrentCorrector.ComParity.ToString();
                ComStopBitsComboBox.Text = CurrentCorrector.ComStopBits.ToString();
            }
            else
            {
                Text = "Создание корректора";
                label10.Text = "Создание корректора";
                // Selecting PRIZ raises SelectedIndexChanged, which fills 300 baud, 7 data bits,
                // even parity and one stop bit, and shows the lock row.
                CorrectorTypeComboBox.Text = CorrectorType.PRIZ.ToString();
            }
            // The type can be chosen only for a new record and is fixed once the record exists.
            CorrectorTypeComboBox.Enabled = (CurrentCorrector.Id == 0);
        }

        /// <summary>
        /// Applies a type's default port settings only while creating a record. The empty-text
        /// check skips the case where no item is selected.
        /// </summary>
        private void CorrectorTypeComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (CurrentCorrector.Id == 0 && !string.IsNullOrEmpty(CorrectorTypeComboBox.Text))
            {
                // For example, choosing Corus sets 9600 baud, 8 data bits, no parity and one stop
                // bit, and hides the lock label, check box and text box. Every type uses one stop
                // bit, and only PRIZ shows the lock row.
                switch ((CorrectorType)Enum.Parse(typeof(CorrectorType), CorrectorTypeComboBox.Text))
                {
                    case CorrectorType.SevcD:
                        label9.Visible = false;
                        IsUseLockCheckBox.Visible = false;
                        textBox1.Visible = false;
                        ComBaundrateComboBox.Text = "1200";
                        ComDataBitsComboBox.Text = "7";
                        ComParityComboBox.Text = Parity.Even.ToString();
                        ComStopBitsComboBox.Text = StopBits.One.ToString();
                        break;
                    case CorrectorType.EK260:
                        label9.Visible = false;
                        IsUseLockCheckBox.Visible = false;
                        textBox1.Visible = false;
                        ComBaundrateComboBox.Text = "9600";
                        ComDataBitsComboBox.Text = "7";
                        ComParityComboBox.Text = Parity.Even.ToString();
                        ComStopBitsComboBox.Text = StopBits.One.ToString();
                        break;
                    case CorrectorType.SPG741:
                        label9.Visible = false;
                        IsUseLockCheckBox.Visible = false;
                        textBox1.Visible = false;
                        ComBaundrateComboBox.Text = "1200";
                        ComDataBitsComboBox.Text = "7";
                        ComParityComboBox.Text = Parity.Even.ToString();
                        ComStopBitsComboBox.Text = StopBits.One.ToString();
                        break;
                    case CorrectorType.PRIZ:
                        label9.Visible = true;
                        IsUseLockCheckBox.Visible = true;
                        // The lock text box follows the current check state, so a lock typed
                        // earlier reappears if the box is still checked.
                        textBox1.Visible = IsUseLockCheckBox.Checked;
                        ComBaundrateComboBox.Text = "300";
                        ComDataBitsComboBox.Text = "7";
                        ComParityComboBox.Text = Parity.Even.ToString();
                        ComStopBitsComboBox.Text = StopBits.One.ToString();
                        break;
                    case CorrectorType.Corus:
                        label9.Visible = false;
                        IsUseLockCheckBox.Visible = false;
                        textBox1.Visible = false;
                        ComBaundrateComboBox.Text = "9600";
                        ComDataBitsComboBox.Text = "8";
                        ComParityComboBox.Text = Parity.None.ToString();
                        ComStopBitsComboBox.Text = StopBits.One.ToString();
                        break;
                    case CorrectorType.mElcor2:
                        label9.Visible = false;
                        IsUseLockCheckBox.Visible = false;
                        textBox1.Visible = false;
                        ComBaundrateComboBox.Text = "2400";
                        ComDataBitsComboBox.Text = "8";
                        ComParityComboBox.Text = Parity.None.ToString();
                        ComStopBitsComboBox.Text = StopBits.One.ToString();
                        break;
                }
            }
        }

        /// <summary>
        /// Shows the lock text box only while the lock is switched on.
        /// </summary>
        private void IsUseLockCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            textBox1.Visible = IsUseLockCheckBox.Checked;
        }

        /// <summary>
        /// Handles OK from both the picture and the hidden button. A type must be chosen before
        /// anything is built or saved.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(CorrectorTypeComboBox.Text))
            {
                MessageBox.Show("Выберите тип корректора", "Сохранить", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // Working on a clone leaves the caller's record unchanged if the save fails.
            ResultCorrector = CurrentCorrector.Clone();
            ResultCorrector.ComBaundrate = Convert.ToInt32(ComBaundrateComboBox.Text);
            ResultCorrector.ComDataBits = Convert.ToInt32(ComDataBitsComboBox.Text);
            ResultCorrector.ComName = ComNameComboBox.Text;
            ResultCorrector.ComParity = (Parity)Enum.Parse(typeof(Parity), ComParityComboBox.Text);
            ResultCorrector.ComStopBits = (StopBits)Enum.Parse(typeof(StopBits), ComStopBitsComboBox.Text);
            ResultCorrector.IsUseLock = IsUseLockCheckBox.Checked;
            // The lock is read from textBox1 whether or not that box is visible.
            ResultCorrector.Lock = textBox1.Text;
            ResultCorrector.PostavshikName = PostavshikNameTextBox.Text;
            ResultCorrector.PotrebitelName = PotrebitelNameTextBox.Text;
            ResultCorrector.Type = (CorrectorType)Enum.Parse(typeof(CorrectorType), CorrectorTypeComboBox.Text);
            // An Id of 0 means the record is inserted, and any other Id means the existing row is
            // updated.
            if (CurrentCorrector.Id == 0)
            {
                if (!ResultCorrector.SetInDatabase())
                {
                    MessageBox.Show("Программный сбой, корректор не добавлен", "Добавление корректора", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else
                {
                    // Setting DialogResult on a modal form closes it and makes ShowDialog return
                    // OK. After a failed save the dialog stays open so the user can retry.
                    base.DialogResult = DialogResult.OK;
                }
            }
            else if (!ResultCorrector.UpdateInDatabase())
            {
                MessageBox.Show("Программный сбой, информация не обновлена", "Редактирование корректора", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {
                base.DialogResult = DialogResult.OK;
            }
        }

        private void label9_Click(object sender, EventArgs e)
        {
        }

        private void button2_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Closes without setting DialogResult, so a ShowDialog caller receives Cancel.
        /// ResultCorrector keeps whatever it last held.
        /// </summary>
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void pictureBox2_MouseEnter(object sender, EventArgs e)
        {
            // Swaps in the hover image for the OK picture, and the leave handler below restores
            // it.
            pictureBox2.BackgroundImage = global::LocalDisp.Properties.Resources.add_device_menu_button_ok_over__1_;
        }

        private void pictureBox2_MouseLeave(object sender, EventArgs e)
        {
            pictureBox2.BackgroundImage = global::LocalDisp.Properties.Resources.add_device_menu_button_ok__1_;
        }

        private void pictureBox1_MouseEnter(object sender, EventArgs e)
        {
            // Hover image for the cancel picture, restored by the leave handler below.
            pictureBox1.BackgroundImage = global::LocalDisp.Properties.Resources.add_device_menu_button_cancel_over__1_;
        }

        private void pictureBox1_MouseLeave(object sender, EventArgs e)
        {
            pictureBox1.BackgroundImage = global::LocalDisp.Properties.Resources.add_device_menu_button_cancel__1_;
        }
    }
}
