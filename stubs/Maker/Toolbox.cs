// Stand-in for the maker's Toolbox library, written from its callers in src (StartUp_Class.cs and
// SyncTool/SyncForm.cs). Only the members those callers use exist here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Toolbox
{
    public static class Commons1
    {
        // Does nothing: no key is valid in this stand-in.
        public static void Activate(string key)
        {
        }
    }

    public static class Commons2
    {
        // Does nothing: no key is valid in this stand-in.
        public static void Activate(string key)
        {
        }
    }

    /// <summary>
    /// Spreadsheet helpers for a DataGridView: optional filter row, Copy/Paste/Delete context menu,
    /// and Ctrl+Z undo of the cell changes made after StartUndoList (which also raise Modified).
    /// </summary>
    public class datagridSpreadsheet
    {
        private readonly DataGridView grid;
        private readonly Dictionary<DataGridViewCell, object> known = new Dictionary<DataGridViewCell, object>();
        private readonly Stack<List<KeyValuePair<DataGridViewCell, object>>> undo = new Stack<List<KeyValuePair<DataGridViewCell, object>>>();
        private List<KeyValuePair<DataGridViewCell, object>> batch;
        private bool recording;

        // The filter row (first grid row) while SetFilter(true) is on; otherwise null.
        public DataGridViewRow filterrow;

        public event EventHandler Modified;

        public datagridSpreadsheet(DataGridView grid)
        {
            this.grid = grid ?? throw new ArgumentNullException(nameof(grid));
            this.grid.CellValueChanged += this.Grid_CellValueChanged;
            this.grid.KeyDown += this.Grid_KeyDown;
        }

        // On: a filter row at the top whose text hides non-matching rows (unbound grids only).
        public void SetFilter(bool on)
        {
            if (!on && this.filterrow != null && this.filterrow.DataGridView == this.grid)
            {
                this.grid.Rows.Remove(this.filterrow);
            }
            if (!on || this.filterrow != null)
            {
                this.filterrow = on ? this.filterrow : null;
                return;
            }
            this.grid.Rows.Insert(0, 1);
            this.filterrow = this.grid.Rows[0];
            this.filterrow.DefaultCellStyle.BackColor = System.Drawing.Color.LightYellow;
        }

        public void AddContextMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Copy", null, (s, e) => this.Copy());
            menu.Items.Add("Paste", null, (s, e) => this.Paste());
            menu.Items.Add("Delete", null, (s, e) => this.Apply(this.Values(this.SelectedCells().Select(c => Tuple.Create(c, "")))));
            this.grid.ContextMenuStrip = menu;
        }

        public void StartUndoList()
        {
            this.undo.Clear();
            foreach (DataGridViewRow row in this.grid.Rows)
            {
                foreach (DataGridViewCell cell in row.Cells)
                {
                    this.known[cell] = cell.Value;
                }
            }
            this.recording = true;
        }

        // Distinct rows holding a selected cell (only in columns, when given), by row index.
        public List<DataGridViewRow> SelectedRows(List<DataGridViewColumn> columns)
        {
            return this.grid.SelectedCells.Cast<DataGridViewCell>()
                .Where(c => c.RowIndex >= 0 && (columns == null || columns.Contains(c.OwningColumn)))
                .Select(c => this.grid.Rows[c.RowIndex]).Distinct().OrderBy(r => r.Index).ToList();
        }

        private List<DataGridViewCell> SelectedCells()
        {
            return this.grid.SelectedCells.Cast<DataGridViewCell>().Where(c => c.RowIndex >= 0 && c.OwningRow != this.filterrow)
                .OrderBy(c => c.RowIndex).ThenBy(c => c.OwningColumn.DisplayIndex).ToList();
        }

        private void Copy()
        {
            List<DataGridViewCell> cells = this.SelectedCells();
            if (cells.Count > 0)
            {
                Clipboard.SetText(string.Join(Environment.NewLine, cells.GroupBy(c => c.RowIndex)
                    .Select(g => string.Join("\t", g.Select(c => Convert.ToString(c.Value))))));
            }
        }

        // One clipboard value fills every selected cell; a block is pasted from the top-left one.
        private void Paste()
        {
            List<DataGridViewCell> cells = this.SelectedCells();
            if (cells.Count == 0 || !Clipboard.ContainsText())
            {
                return;
            }
            string[][] block = Clipboard.GetText().TrimEnd('\r', '\n').Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).ToArray();
            if (block.Length == 1 && block[0].Length == 1)
            {
                this.Apply(this.Values(cells.Select(c => Tuple.Create(c, block[0][0]))));
                return;
            }
            List<DataGridViewColumn> columns = this.grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
            int top = cells[0].RowIndex, left = columns.IndexOf(cells[0].OwningColumn);
            List<Tuple<DataGridViewCell, string>> targets = new List<Tuple<DataGridViewCell, string>>();
            for (int r = 0; r < block.Length && top + r < this.grid.Rows.Count; r++)
            {
                for (int c = 0; c < block[r].Length && left + c < columns.Count; c++)
                {
                    targets.Add(Tuple.Create(this.grid.Rows[top + r].Cells[columns[left + c].Index], block[r][c]));
                }
            }
            this.Apply(this.Values(targets));
        }

        // Text to cell values; read-only, new-row and filter-row cells and unconvertible text are left out.
        private IEnumerable<KeyValuePair<DataGridViewCell, object>> Values(IEnumerable<Tuple<DataGridViewCell, string>> targets)
        {
            foreach (Tuple<DataGridViewCell, string> t in targets)
            {
                DataGridViewCell cell = t.Item1;
                Type type = cell.ValueType == null ? null : Nullable.GetUnderlyingType(cell.ValueType) ?? cell.ValueType;
                object value = cell.OwningRow.DataBoundItem != null ? DBNull.Value : null;
                try
                {
                    if (t.Item2.Length > 0)
                    {
                        value = type == null || type == typeof(object) ? t.Item2 : Convert.ChangeType(t.Item2, type);
                    }
                }
                catch (Exception)
                {
                    continue;
                }
                bool badItem = cell is DataGridViewComboBoxCell combo && value is string && combo.DataSource == null && !combo.Items.Contains(value);
                if (!cell.ReadOnly && !cell.OwningRow.IsNewRow && cell.OwningRow != this.filterrow && !badItem)
                {
                    yield return new KeyValuePair<DataGridViewCell, object>(cell, value);
                }
            }
        }

        // Sets the values as one undo step (unless undoing) and raises Modified once if anything changed.
        private void Apply(IEnumerable<KeyValuePair<DataGridViewCell, object>> changes, bool undoing = false)
        {
            this.batch = new List<KeyValuePair<DataGridViewCell, object>>();
            List<KeyValuePair<DataGridViewCell, object>> done = this.batch;
            try
            {
                foreach (KeyValuePair<DataGridViewCell, object> p in changes.ToList())
                {
                    p.Key.Value = p.Value;
                }
            }
            finally
            {
                this.batch = null;
                if (done.Count > 0 && !undoing)
                {
                    this.undo.Push(done);
                }
                if (done.Count > 0)
                {
                    this.Modified?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Z && this.recording && !this.grid.IsCurrentCellInEditMode)
            {
                e.Handled = true;
                while (this.undo.Count > 0)
                {
                    List<KeyValuePair<DataGridViewCell, object>> step = this.undo.Pop();
                    step.RemoveAll(p => p.Key.DataGridView != this.grid);
                    if (step.Count > 0)
                    {
                        step.Reverse();
                        this.Apply(step, true);
                        return;
                    }
                }
            }
        }

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            DataGridViewRow row = this.grid.Rows[e.RowIndex];
            if (row == this.filterrow)
            {
                foreach (DataGridViewRow r in this.grid.Rows.Cast<DataGridViewRow>().Where(r => r != row && !r.IsNewRow))
                {
                    r.Visible = row.Cells.Cast<DataGridViewCell>().All(f => Convert.ToString(r.Cells[f.ColumnIndex].Value)
                        .IndexOf(Convert.ToString(f.Value), StringComparison.OrdinalIgnoreCase) >= 0);
                }
                return;
            }
            DataGridViewCell cell = row.Cells[e.ColumnIndex];
            this.known.TryGetValue(cell, out object old);
            if (!this.recording || Equals(old, cell.Value))
            {
                return;
            }
            this.known[cell] = cell.Value;
            KeyValuePair<DataGridViewCell, object> entry = new KeyValuePair<DataGridViewCell, object>(cell, old);
            if (this.batch != null)
            {
                this.batch.Add(entry);
                return;
            }
            this.undo.Push(new List<KeyValuePair<DataGridViewCell, object>> { entry });
            this.Modified?.Invoke(this, EventArgs.Empty);
        }
    }
}
