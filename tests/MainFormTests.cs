/*
 * Drives the main window and the add/edit corrector dialog as a user would. Start puts two Corus
 * correctors, each with one hourly and one daily row, into a new database and shows the window.
 * The tests then act on its controls: deleting the first corrector, checking the second and
 * pressing the report button, or pressing OK in the dialog. Afterwards they read the database, the
 * list and the report viewer's data set back. Controls are found by type and by their items or
 * text, not by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PerpetuumSoft.Reporting;
using Velvarex;
using Xunit;

namespace LocalDisp.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Stores two correctors with a few archive rows each in a new database beside the
        /// program, where MainForm opens it, and starts the main window.
        /// </summary>
        static MainForm Start()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalDisp.sdf");
            // Removing the old file first keeps rows left by an earlier test out of the list.
            File.Delete(file);
            MainForm.OpenDatabase(file);
            foreach (string serial in new[] { "1", "2" })
            {
                Assert.True(new Corrector { Type = CorrectorType.Corus, Serial = serial, CorrectorId = "Corus_" + serial, PotrebitelName = "Потребитель " + serial }.SetInDatabase());
                // One hourly row at noon and one daily row at 10:00 per corrector, so deleting or
                // reporting can be traced to a single row of each table.
                Assert.True(ChasData.SetInDatabase(new List<ChasData> { new ChasData { CorrectorId = "Corus_" + serial, Date = DateTime.Today.AddHours(12), Avariya = 1 } }));
                Assert.True(SutData.SetInDatabase(new List<SutData> { new SutData { CorrectorId = "Corus_" + serial, Date = DateTime.Today.AddHours(10) } }));
            }
            MainForm form = new MainForm(null);
            form.Show();
            // Lets queued window messages run before the test inspects the controls.
            Application.DoEvents();
            return form;
        }

        static ListView List(MainForm form)
        {
            // Single throws unless the window holds exactly one list view.
            return form.Controls.OfType<ListView>().Single();
        }

        [Fact]
        public void StartsWithNewDatabaseAndListsTheCorrectors()
        {
            using (MainForm form = Start())
            {
                // Column index 2 holds the consumer name, in the order Corus_1, Corus_2; the first
                // column shows the type.
                Assert.Equal(new[] { "Потребитель 1", "Потребитель 2" }, List(form).Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
                Assert.Equal("Corus", List(form).Items[0].Text);
            }
        }

        [Fact]
        public void DeleteRemovesTheCorrectorAndItsArchiveRows()
        {
            using (MainForm form = Start())
            {
                // Each list item's Tag holds its Corrector, here Corus_1.
                form.DeleteCorrector((Corrector)List(form).Items[0].Tag);

                Assert.Equal("2", Corrector.FromDatabase().Single().Serial);
                Assert.Equal("Corus_2", ChasData.FromDatabase().Single().CorrectorId);
                Assert.Equal("Corus_2", SutData.FromDatabase().Single().CorrectorId);
                // Deleting also drops the item from the list, not only from the database.
                Assert.Single(List(form).Items);
            }
        }

        [Fact]
        public void ReportReachesTheRendererWithTheCheckedCorrectorsRows()
        {
            using (MainForm form = Start())
            {
                List(form).Items[1].Checked = true;
                // The period combo is the one listing "Avariya". Setting "Chas" is what makes the
                // hourly table the one checked below.
                form.Controls.OfType<ComboBox>().Single(c => c.Items.Contains("Avariya")).Text = "Chas";
                form.Controls.OfType<Button>().Single(b => b.Text == "Отчёт").PerformClick();

                // The report window opens as a form owned by the main window, and its Source is
                // the data set handed to the renderer.
                ReportViewer viewer = form.OwnedForms.OfType<ReportViewer>().Single();
                ReportDataSet ds = (ReportDataSet)viewer.Source;
                // Only the checked item, Corus_2, reaches the report, both in the corrector info
                // and in the hourly rows.
                Assert.Equal("Corus_2", ds.CorrectorInfo.Rows.Cast<ReportDataSet.CorrectorInfoRow>().Single().CorrectorId);
                Assert.Equal("Corus_2", ds.CorrectorChasData.Rows.Cast<ReportDataSet.CorrectorChasDataRow>().Single().CorrectorId);
                // Closed here so the owned viewer does not outlive the disposed main window.
                viewer.Close();
            }
        }

        [Fact]
        public void AddDialogSavesNewCorrectorWithItsTypesPortDefaults()
        {
            // A separate temp database, so the dialog tests do not depend on the file Start
            // creates.
            MainForm.OpenDatabase(Path.Combine(Path.GetTempPath(), "localdisp-" + Guid.NewGuid().ToString("N") + ".sdf"));
            using (AddCorrectorDlg dlg = new AddCorrectorDlg(new Corrector()))
            {
                dlg.Show();
                ComboBox type = dlg.Controls.OfType<ComboBox>().Single(c => c.Items.Contains("SPG741"));
                // The type combo is found by its "SPG741" item; a new corrector starts as PRIZ.
                Assert.Equal("PRIZ", type.Text);
                type.Text = "mElcor2";
                PressOk(dlg);
            }
            Corrector added = Corrector.FromDatabase().Single();
            Assert.Equal(CorrectorType.mElcor2, added.Type);
            // Choosing mElcor2 sets its port defaults: 2400 baud, 8 data bits, no parity. Object
            // arrays compare element by element, so the boxed ints and the enum are matched by
            // value.
            Assert.Equal(new object[] { 2400, 8, System.IO.Ports.Parity.None }, new object[] { added.ComBaundrate, added.ComDataBits, added.ComParity });
        }

        [Fact]
        public void EditDialogKeepsAStoredPortThatIsNotPresent()
        {
            MainForm.OpenDatabase(Path.Combine(Path.GetTempPath(), "localdisp-" + Guid.NewGuid().ToString("N") + ".sdf"));
            // A port name that no machine running the tests should have, so the dialog cannot find
            // it among the present ports.
            Assert.True(new Corrector { Type = CorrectorType.Corus, ComName = "/dev/localdisp-absent" }.SetInDatabase());
            using (AddCorrectorDlg dlg = new AddCorrectorDlg(Corrector.FromDatabase().Single()))
            {
                dlg.Show();
                PressOk(dlg);
            }
            Assert.Equal("/dev/localdisp-absent", Corrector.FromDatabase().Single().ComName);
        }

        static void PressOk(AddCorrectorDlg dlg)
        {
            // Calls the OK button's private click handler directly, with a null sender, then
            // checks that the dialog set DialogResult to OK.
            typeof(AddCorrectorDlg).GetMethod("button1_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(dlg, new object[] { null, EventArgs.Empty });
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
        }
    }
}
