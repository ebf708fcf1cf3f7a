using System;
using System.Globalization;
using System.Windows.Forms;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;

namespace Torrozo.Core.Backend
{
    /// <summary>
    /// Every setting with its value; an edited value is saved through SC.SetItemValue and the
    /// cell then shows the value the setting holds (the old one if the text did not fit its type).
    /// </summary>
    public class SystemConfigView : UserControl
    {
        private readonly DataGridView _grid = new DataGridView();

        public SystemConfigView()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns.Add("Name", "Name");
            _grid.Columns.Add("Value", "Value");
            _grid.Columns[0].ReadOnly = true;
            foreach (string name in SC.GetNames())
                _grid.Rows.Add(name, ValueText(name));
            _grid.CellEndEdit += OnCellEndEdit;
            Controls.Add(_grid);
        }

        private static string ValueText(string name)
        {
            return Convert.ToString(SC.GetItemValue(name), CultureInfo.InvariantCulture);
        }

        private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            var row = _grid.Rows[e.RowIndex];
            string name = (string)row.Cells[0].Value;
            string text = Convert.ToString(row.Cells[1].Value, CultureInfo.InvariantCulture);
            try
            {
                SC.SetItemValue(name, text);
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
            row.Cells[1].Value = ValueText(name);
        }
    }
}
