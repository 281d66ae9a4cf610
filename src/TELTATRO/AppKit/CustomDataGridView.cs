using System.Data;
using System.Windows.Forms;

namespace TELTATRO.AppKit
{
    /// <summary>
    /// A DataGridView whose columns are added one by one and bound by name to a loaded table.
    /// </summary>
    public class CustomDataGridView : DataGridView
    {
        public CustomDataGridView()
        {
            AutoGenerateColumns = false;
        }

        public void AddStandardTextColumn(string name, string header)
        {
            var column = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                DataPropertyName = name,
                ReadOnly = true
            };
            Columns.Add(column);
        }

        /// <summary>
        /// An empty column that takes up the width left over.
        /// </summary>
        public void AddFillerColumn()
        {
            var column = new DataGridViewTextBoxColumn
            {
                HeaderText = "",
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            };
            Columns.Add(column);
        }

        public void LoadTable(DataTable table)
        {
            DataSource = table;
        }
    }
}
