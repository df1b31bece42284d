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
    /// Spreadsheet helpers for an unbound DataGridView: optional filter row, Copy/Paste/Delete
    /// context menu, and Ctrl+Z undo of the cell changes made after StartUndoList (which also raise
    /// Modified).
    /// </summary>
    public class datagridSpreadsheet
    {
        private readonly DataGridView grid;
        private readonly Dictionary<DataGridViewCell, object> known = new Dictionary<DataGridViewCell, object>();
        private readonly Stack<List<KeyValuePair<DataGridViewCell, object>>> undo = new Stack<List<KeyValuePair<DataGridViewCell, object>>>();
        private List<KeyValuePair<DataGridViewCell, object>> batch;
        private bool recording;

        // The filter row (first grid row) after SetFilter(true); otherwise null.
        public DataGridViewRow filterrow;

        public event EventHandler Modified;

        public datagridSpreadsheet(DataGridView grid)
        {
            this.grid = grid;
            this.grid.CellValueChanged += this.Grid_CellValueChanged;
            this.grid.KeyDown += this.Grid_KeyDown;
        }

        // True: a filter row at the top whose text hides the rows that don't contain it.
        public void SetFilter(bool on)
        {
            if (on)
            {
                this.grid.Rows.Insert(0, 1);
                this.filterrow = this.grid.Rows[0];
            }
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
            return this.SelectedCells().Where(c => columns == null || columns.Contains(c.OwningColumn))
                .Select(c => c.OwningRow).Distinct().ToList();
        }

        private List<DataGridViewCell> SelectedCells()
        {
            return this.grid.SelectedCells.Cast<DataGridViewCell>().OrderBy(c => c.RowIndex).ThenBy(c => c.OwningColumn.DisplayIndex).ToList();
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

        // Pastes the clipboard's rows and tab-separated columns from the first selected cell on.
        private void Paste()
        {
            List<DataGridViewCell> cells = this.SelectedCells();
            if (cells.Count == 0 || !Clipboard.ContainsText())
            {
                return;
            }
            string[][] block = Clipboard.GetText().TrimEnd('\r', '\n').Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).ToArray();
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

        // Text to cell values ("" clears); the new row and text a combo box cell lacks are left out.
        private List<KeyValuePair<DataGridViewCell, object>> Values(IEnumerable<Tuple<DataGridViewCell, string>> targets)
        {
            return targets.Where(t => !t.Item1.OwningRow.IsNewRow && !(t.Item1 is DataGridViewComboBoxCell combo && t.Item2 != "" && !combo.Items.Contains(t.Item2)))
                .Select(t => new KeyValuePair<DataGridViewCell, object>(t.Item1, t.Item2 == "" ? null : t.Item2)).ToList();
        }

        // Sets the values as one undo step (unless undoing) and raises Modified once if anything changed.
        private void Apply(List<KeyValuePair<DataGridViewCell, object>> changes, bool undoing = false)
        {
            List<KeyValuePair<DataGridViewCell, object>> done = this.batch = new List<KeyValuePair<DataGridViewCell, object>>();
            changes.ForEach(p => p.Key.Value = p.Value);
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

        // Ctrl+Z undoes the last step that still has cells in the grid.
        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Z)
            {
                e.Handled = true;
                while (this.undo.Count > 0)
                {
                    List<KeyValuePair<DataGridViewCell, object>> step = this.undo.Pop().Where(p => p.Key.DataGridView == this.grid).Reverse().ToList();
                    if (step.Count > 0)
                    {
                        this.Apply(step, true);
                        return;
                    }
                }
            }
        }

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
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
