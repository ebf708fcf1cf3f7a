using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Torrozo.Core.RT.IOCore;

namespace Torrozo.Core.Backend
{
    /// <summary>
    /// Every DI/DO/AI/AO with its value, refreshed every 500 ms; a value typed into the value
    /// cell is written to the IO (true/false/1/0 for DI/DO, a number for AI/AO).
    /// </summary>
    public class IoDataView : UserControl
    {
        private readonly DataGridView _grid = new DataGridView();
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and the grid can be changed
        /// directly.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 500 };

        public IoDataView()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            foreach (string column in new[] { "Kind", "Index", "Name", "Value" })
                _grid.Columns.Add(column, column);
            // Kind, Index and Name are read-only; only the Value column can be edited.
            for (int i = 0; i < 3; i++)
                _grid.Columns[i].ReadOnly = true;
            _grid.CellEndEdit += OnCellEndEdit;
            Controls.Add(_grid);
            _timer.Tick += (s, e) => UpdateRows();
            _timer.Start();
            UpdateRows();
        }

        private static List<IOAccessor> Accessors()
        {
            // The order DI, DO, AI, AO is the row order in the grid.
            return IO.DI.Values.Cast<IOAccessor>().Concat(IO.DO.Values).Concat(IO.AI.Values).Concat(IO.AO.Values).ToList();
        }

        private static string Kind(IOAccessor io)
        {
            // Anything that is not DI, DO or AI is shown as AO.
            return io is DIAccessor ? "DI" : io is DOAccessor ? "DO" : io is AIAccessor ? "AI" : "AO";
        }

        private static string ValueText(IOAccessor io)
        {
            if (io is DIAccessor)
                return ((DIAccessor)io).Value.ToString();
            if (io is DOAccessor)
                return ((DOAccessor)io).Value.ToString();
            // Invariant culture, so a float shows with '.' and the same text parses back in
            // OnCellEndEdit.
            if (io is AIAccessor)
                return ((AIAccessor)io).Value.ToString(CultureInfo.InvariantCulture);
            return ((AOAccessor)io).Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rebuilds the rows when the IO list changed, then refreshes the values; the cell being
        /// edited is left alone.
        /// </summary>
        private void UpdateRows()
        {
            var list = Accessors();
            // Rows are rebuilt only when the count differs; each row's Tag holds the accessor it
            // reads and writes.
            if (list.Count != _grid.Rows.Count)
            {
                _grid.Rows.Clear();
                foreach (var io in list)
                    _grid.Rows[_grid.Rows.Add(Kind(io), io.Index, io.Name, "")].Tag = io;
            }
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var cell = row.Cells[3];
                string text = ValueText((IOAccessor)row.Tag);
                // The text is compared first so an unchanged value is not written to the cell on
                // every tick.
                if (!cell.IsInEditMode && !text.Equals(cell.Value))
                    cell.Value = text;
            }
        }

        private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            var io = (IOAccessor)_grid.Rows[e.RowIndex].Tag;
            // An erased cell gives a null value, which becomes an empty string and then fails both
            // parses below.
            string text = Convert.ToString(_grid.Rows[e.RowIndex].Cells[3].Value, CultureInfo.InvariantCulture).Trim();
            if (io is DIAccessor || io is DOAccessor)
            {
                bool value;
                // "1" and "0" are checked first because bool.TryParse accepts only "true" and
                // "false", in any letter case.
                if (text == "1" || text == "0")
                    value = text == "1";
                else if (!bool.TryParse(text, out value))
                    return;
                if (io is DIAccessor)
                    ((DIAccessor)io).Value = value;
                else
                    ((DOAccessor)io).Value = value;
            }
            else
            {
                float value;
                // With the invariant culture "1.5" parses but "1,5" is rejected, because
                // NumberStyles.Float allows no group separator.
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return;
                if (io is AIAccessor)
                    ((AIAccessor)io).Value = value;
                else
                    ((AOAccessor)io).Value = value;
            }
        }
    }
}
