/*
 * Stand-in for the report renderer, which can't be had here. It draws no report: it shows each
 * table of the data set that a report was filled into (header, correctors, rows) in a grid of its
 * own tab, and nothing more.
 */
using System.Data;
using System.Windows.Forms;

namespace PerpetuumSoft.Reporting
{
    public class ReportViewer : Form
    {
        public DataSet Source { get; private set; }

        public ReportViewer(DataSet Source)
        {
            this.Source = Source;
            Text = Source.DataSetName;
            Width = 900;
            Height = 600;
            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            foreach (DataTable table in Source.Tables)
            {
                DataGridView grid = new DataGridView();
                grid.Dock = DockStyle.Fill;
                grid.ReadOnly = true;
                grid.AllowUserToAddRows = false;
                grid.DataSource = table;
                TabPage page = new TabPage(table.TableName);
                page.Controls.Add(grid);
                tabs.TabPages.Add(page);
            }
            Controls.Add(tabs);
        }
    }
}
