/*
 * Edits a list of mappings, each pairing a block name and attribute tag with a database, table,
 * column and sync direction. The constructor loads the known databases and, only when a drawing is
 * open, a mapping store and the attribute tags of each block. It then fills one grid row per
 * stored mapping and validates every row. Validation and saving both go through ReadItem, which
 * rebuilds a SyncItem from a row's cells, so the grid is the only live copy of the data while the
 * form is open. OK writes the rows back into the store, registers each mapped column with its
 * database and saves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using FENROTOR.AcDbMgd;

namespace SyncTool
{
    class SyncForm : Form
    {
        private Toolbox.datagridSpreadsheet spreadsheet;

        /// <summary>
        /// Lookups compare each entry's Name property, ignoring case; the dictionary key is not
        /// used to find a database.
        /// </summary>
        public Dictionary<string, AccessDatabaseFile> databases;

        /// <summary>
        /// Maps each block name to its attribute tags, and is filled only when a drawing is open.
        /// Block names are searched case-insensitively by scanning the keys.
        /// </summary>
        public Dictionary<string, List<string>> attributesByBlock;

        /// <summary>
        /// Stays null when no drawing is open. In that case the constructor stops early and the
        /// Load handler closes the form.
        /// </summary>
        public SyncMappingStore document;

        /// <summary>
        /// Cells that fail validation get this style; cells that pass get the grid's default style
        /// back.
        /// </summary>
        private DataGridViewCellStyle errorStyle;

        private bool gridReady;

        /// <summary>
        /// While true, grid changes made by code do not trigger validation. It is set around bulk
        /// filling so validation does not run on half-written rows.
        /// </summary>
        private bool updating;

        private IContainer components;

        private DataGridView grid;

        private Button cancelButton;

        private Button okButton;

        private Button deleteRowsButton;

        private Button updateRowButton;

        private Label messageLabel;

        private CheckBox clearCheckBox;

        private DataGridViewTextBoxColumn indexColumn;

        private DataGridViewTextBoxColumn blockNameColumn;

        private DataGridViewTextBoxColumn attributeTagColumn;

        private DataGridViewTextBoxColumn databaseColumn;

        private DataGridViewTextBoxColumn tableColumn;

        private DataGridViewTextBoxColumn columnNameColumn;

        private DataGridViewComboBoxColumn directionColumn;

        private Editor editor = PELREDEX_AutoCAD.Commons1.ThisEditor();

        public SyncForm()
        {
            this.InitializeComponent();
            this.LoadData();
            this.FillDirectionItems();
            // Without a drawing there are no mappings to show, so the spreadsheet helper and
            // errorStyle are never created.
            if (this.document == null)
            {
                return;
            }
            // ShowItem skips validation while this flag is set. This is required here because
            // ValidateRow needs the spreadsheet helper and errorStyle, and neither exists yet.
            this.updating = true;
            this.PopulateGrid();
            this.updating = false;
            this.gridReady = true;
            this.spreadsheet = new Toolbox.datagridSpreadsheet(this.grid);
            this.spreadsheet.SetFilter(false);
            this.spreadsheet.AddContextMenu();
            this.spreadsheet.StartUndoList();
            this.spreadsheet.Modified += new System.EventHandler(this.Spreadsheet_Modified);
            // The error style copies the grid default so that a failing cell differs from the
            // others only in its red text.
            this.errorStyle = new DataGridViewCellStyle(this.grid.DefaultCellStyle);
            this.errorStyle.ForeColor = System.Drawing.Color.Red;
            // This runs last because it needs the filled grid, the helper's filter row and
            // errorStyle.
            this.ValidateAllRows();
        }

        private void Spreadsheet_Modified(object sender, EventArgs e)
        {
            // Edits made by code inside an updating block are ignored here; any other change
            // revalidates every row.
            if (this.updating)
            {
                return;
            }
            this.ValidateAllRows();
        }

        private void LoadData()
        {
            // databases is filled whether or not a drawing is open; attributesByBlock and document
            // are set only for a drawing.
            DatabaseHelper.LoadDatabases(ref this.databases);
            AcDbCommands.GetThisAcDb_Drawing();
            if (AcDbCommands.currentSession.isDwg)
            {
                this.document = new SyncMappingStore();
                BlockHelper.CollectAttributeTags(ref this.attributesByBlock);
            }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // SaveRows must run before SaveMappings, so the store holds the grid's rows when it is
            // written.
            this.DialogResult = DialogResult.OK;
            this.SaveRows();
            this.document.SaveMappings();
            // SaveRows has already registered the columns; ApplyColumnChanges is called on every
            // database only when the box is ticked.
            if (this.clearCheckBox.Checked)
            {
                foreach (AccessDatabaseFile current in this.databases.Values)
                {
                    current.ApplyColumnChanges();
                }
            }
            base.Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            base.Close();
        }

        private void PopulateGrid()
        {
            // Rows appear in the same order as the stored mappings. The caller sets the updating
            // flag around this loop.
            foreach (SyncItem current in this.document.Mappings)
            {
                DataGridViewRow row = this.grid.Rows[this.grid.Rows.Add()];
                this.ShowItem(row, current);
            }
        }

        /// <summary>
        /// Writes one item's fields into its row and rebinds the item's cell references to that
        /// row. Each cell takes the field of its own name; ReadItem reads them back
        /// the same way, so the two must stay matched.
        /// </summary>
        private void ShowItem(DataGridViewRow row, SyncItem item)
        {
            this.BindCells(item, row);
            // The flag is restored rather than cleared, so a call made from PopulateGrid does not
            // end that caller's suppression. Validation runs only when ShowItem is called outside
            // such a block, as it is from the update button.
            bool wasUpdating = this.updating;
            this.updating = true;
            item.IdCell.Value = item.Id;
            item.BlockNameCell.Value = item.BlockName;
            item.AttributeTagCell.Value = item.AttributeTag;
            item.DatabaseCell.Value = item.Database;
            item.TableCell.Value = item.Table;
            item.ColumnCell.Value = item.Column;
            // The text must match one of the items FillDirectionItems puts in the combo column.
            item.DirectionComboCell.Value = SyncItem.DirectionToText(item.Direction);
            this.updating = wasUpdating;
            if (!wasUpdating)
            {
                this.ValidateRow(row);
            }
        }

        private void SaveRows()
        {
            // The store is emptied first, so afterwards it holds exactly the grid's current rows;
            // deleted rows simply disappear.
            this.document.Mappings.Clear();
            foreach (DataGridViewRow dataGridViewRow in this.grid.Rows)
            {
                // The new-row placeholder and the helper's filter row are not mappings and are
                // skipped.
                if (!dataGridViewRow.IsNewRow && dataGridViewRow != this.spreadsheet.filterrow)
                {
                    SyncItem current = this.ReadItem(dataGridViewRow);
                    this.document.Mappings.Add(current);
                    // A row whose database is empty or unknown is still saved; only its column
                    // registration is skipped.
                    AccessDatabaseFile database = this.FindDatabase(current);
                    if (database != null)
                    {
                        database.AddColumnToTable(current.Column, current.Table);
                    }
                }
            }
        }

        private void Grid_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
        }

        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            DataGridViewRow dataGridViewRow = this.grid.Rows[e.RowIndex];
            // Only the edited row is checked, and only for edits the user made.
            if (!this.updating)
            {
                this.ValidateRow(dataGridViewRow);
            }
        }

        private void FillDirectionItems()
        {
            // The designer's fixed texts are replaced with DirectionToText output, so the shown
            // text and ParseDirection in ReadItem use the same strings.
            this.directionColumn.Items.Clear();
            this.directionColumn.Items.Add(SyncItem.DirectionToText(SyncDirection.DWGtoDB));
            this.directionColumn.Items.Add(SyncItem.DirectionToText(SyncDirection.DBtoDWG));
            this.directionColumn.Items.Add(SyncItem.DirectionToText(SyncDirection.None));
            this.directionColumn.Items.Add(SyncItem.DirectionToText(SyncDirection.TwoWay));
        }

        private void DeleteRowsButton_Click(object sender, EventArgs e)
        {
            // Because the selection is copied into a list first, removing rows from the grid does
            // not disturb the loop.
            List<DataGridViewRow> list = this.spreadsheet.SelectedRows((List<DataGridViewColumn>)null);
            foreach (DataGridViewRow dataGridViewRow in list)
            {
                if (!dataGridViewRow.IsNewRow && dataGridViewRow != this.spreadsheet.filterrow)
                {
                    this.grid.Rows.Remove(dataGridViewRow);
                }
            }
        }

        /// <summary>
        /// Looks up the database named in item.Database, ignoring case. Returns null when the name is
        /// missing or unknown, and the first match when several names differ only by case.
        /// </summary>
        private AccessDatabaseFile FindDatabase(SyncItem item)
        {
            if (item.Database == null)
            {
                return null;
            }
            foreach (AccessDatabaseFile current in this.databases.Values)
            {
                // ToUpper on both sides makes, for example, "parts" match a database named
                // "Parts".
                if (current.Name.ToUpper() == item.Database.ToUpper())
                {
                    return current;
                }
            }
            return null;
        }

        private void ValidateAllRows()
        {
            foreach (DataGridViewRow dataGridViewRow in this.grid.Rows)
            {
                this.ValidateRow(dataGridViewRow);
            }
        }

        /// <summary>
        /// Checks a chain of names: block, then tag within that block, then database, table within
        /// that database, and column within that table. A child is searched only when its parent
        /// resolved to a real entry; otherwise the child is marked with the parent's result. For
        /// example, with block "PUMP" holding tags "ID" and "TAG", a row with "pump" and "tag"
        /// passes both checks. A row with block "VALVE" marks the block cell invalid, and its tag
        /// cell is marked invalid as well.
        /// </summary>
        private void ValidateRow(DataGridViewRow row)
        {
            if (row.IsNewRow)
            {
                return;
            }
            if (row == this.spreadsheet.filterrow)
            {
                return;
            }
            // ReadItem leaves a field null when its cell is empty, so null here means the user
            // entered nothing, which counts as valid.
            SyncItem item = this.ReadItem(row);
            bool valid = false;
            string key = null;
            AccessDatabaseFile database;
            if (item.BlockName == null)
            {
                valid = true;
            }
            else
            {
                // key keeps the dictionary's own spelling, which is needed to index
                // attributesByBlock below.
                foreach (string current in this.attributesByBlock.Keys)
                {
                    if (current.ToUpper() == item.BlockName.ToUpper())
                    {
                        valid = true;
                        key = current;
                        break;
                    }
                }
            }
            this.MarkCell(item.BlockNameCell, valid);
            // key is still null when the name was empty, so the next cell is then marked with the
            // result just given to the block name cell.
            if (valid && key != null)
            {
                valid = false;
                List<string> list = this.attributesByBlock[key];
                if (item.AttributeTag == null)
                {
                    valid = true;
                }
                else
                {
                    foreach (string current in list)
                    {
                        if (current.ToUpper() == item.AttributeTag.ToUpper())
                        {
                            valid = true;
                            key = current;
                            break;
                        }
                    }
                }
            }
            this.MarkCell(item.AttributeTagCell, valid);
            // The database chain starts fresh, so a bad block name does not affect the database
            // cells.
            valid = false;
            database = null;
            if (item.Database == null)
            {
                valid = true;
            }
            else
            {
                AccessDatabaseFile found = this.FindDatabase(item);
                if (found != null)
                {
                    database = found;
                    valid = true;
                }
            }
            this.MarkCell(item.DatabaseCell, valid);
            // When the database is empty or unknown, the table and column cells take the database
            // cell's result in the else branch below.
            if (valid && database != null)
            {
                valid = false;
                key = null;
                // TableCell is always bound by ReadItem, so this is never true; an empty attribute
                // fails the loop below, though MarkCell still shows an empty cell as valid.
                if (item.TableCell == null)
                {
                    valid = true;
                }
                else
                {
                    foreach (string current in database.TableColumns.Keys)
                    {
                        if (item.Table != null && current.ToUpper() == item.Table.ToUpper())
                        {
                            valid = true;
                            key = current;
                            break;
                        }
                    }
                }
                this.MarkCell(item.TableCell, valid);
                // The column is searched only inside a table that was found; otherwise it takes
                // the table's result after this block.
                if (valid && key != null)
                {
                    List<string> columns = database.TableColumns[key];
                    valid = false;
                    if (item.Column == null)
                    {
                        valid = true;
                    }
                    else
                    {
                        foreach (string current in columns)
                        {
                            if (current.ToUpper() == item.Column.ToUpper())
                            {
                                valid = true;
                                break;
                            }
                        }
                    }
                    this.MarkCell(item.ColumnCell, valid);
                    return;
                }
                this.MarkCell(item.ColumnCell, valid);
            }
            else
            {
                this.MarkCell(item.TableCell, valid);
                this.MarkCell(item.ColumnCell, valid);
            }
        }

        /// <summary>
        /// An empty cell always counts as valid, whatever result the caller passes in.
        /// </summary>
        private void MarkCell(DataGridViewCell cell, bool valid)
        {
            if (cell.Value == null)
            {
                valid = true;
            }
            if (valid)
            {
                cell.Style = this.grid.DefaultCellStyle;
            }
            else
            {
                cell.Style = this.errorStyle;
            }
            // Only a failure writes the label; a pass leaves its current text in place.
            if (!valid)
            {
                this.messageLabel.Text = Localization.Messages.InvalidValue();
            }
        }

        private void BindCells(SyncItem item, DataGridViewRow row)
        {
            // All cell references are found by column index, not by name, so they follow the
            // designer's column order.
            item.IdCell = row.Cells[this.indexColumn.Index];
            item.BlockNameCell = row.Cells[this.blockNameColumn.Index];
            item.AttributeTagCell = row.Cells[this.attributeTagColumn.Index];
            item.DatabaseCell = row.Cells[this.databaseColumn.Index];
            item.TableCell = row.Cells[this.tableColumn.Index];
            item.ColumnCell = row.Cells[this.columnNameColumn.Index];
            item.DirectionComboCell = row.Cells[this.directionColumn.Index] as DataGridViewComboBoxCell;
        }

        private SyncItem ReadItem(DataGridViewRow row)
        {
            // Each call builds a new item bound to the row's cells, so changes to the item's cell
            // references never affect other rows.
            SyncItem item = new SyncItem();
            this.BindCells(item, row);
            if (item.IdCell.Value != null)
            {
                item.Id = item.IdCell.Value.ToString();
            }
            if (item.BlockNameCell.Value != null)
            {
                item.BlockName = item.BlockNameCell.Value.ToString();
            }
            if (item.AttributeTagCell.Value != null)
            {
                item.AttributeTag = item.AttributeTagCell.Value.ToString();
            }
            if (item.DatabaseCell.Value != null)
            {
                item.Database = item.DatabaseCell.Value.ToString();
            }
            if (item.TableCell.Value != null)
            {
                item.Table = item.TableCell.Value.ToString();
            }
            if (item.ColumnCell.Value != null)
            {
                item.Column = item.ColumnCell.Value.ToString();
            }
            if (item.DirectionComboCell.Value != null)
            {
                item.Direction = SyncItem.ParseDirection(item.DirectionComboCell.Value.ToString());
            }
            return item;
        }

        private void SyncForm_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void UpdateRowButton_Click(object sender, EventArgs e)
        {
            // The outer catch covers picking the first selected row, for example when nothing is
            // selected. The inner catch reports failures from the dialog and from rewriting the
            // grid.
            try
            {
                DataGridViewRow dataGridViewRow = this.spreadsheet.SelectedRows((List<DataGridViewColumn>)null)[0];
                try
                {
                    SyncItem item = this.ReadItem(dataGridViewRow);
                    AttributeSyncForm attributeForm = new AttributeSyncForm();
                    // The item read from the row goes to the dialog, and its fields after the
                    // dialog closes are what ShowItem writes back.
                    attributeForm.LoadSyncRow(this.databases, this.attributesByBlock, item);

                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(attributeForm) == DialogResult.OK)
                    {
                        // A column shown as the localized null text is replaced by the attribute tag,
                        // and the same rule is repeated for each extra row below.
                        bool useAttributeTag = item.Column == Localization.Messages.NullValue();
                        if (useAttributeTag)
                        {
                            item.Column = item.AttributeTag;
                        }
                        // The new-row placeholder can't hold values, so a real row is added and
                        // the item is rebound to it. Id is cleared because it no longer belongs
                        // to a saved row.
                        if (dataGridViewRow.IsNewRow)
                        {
                            dataGridViewRow = this.grid.Rows[this.grid.Rows.Add()];
                            this.BindCells(item, dataGridViewRow);
                            item.Id = null;
                        }
                        // Only the updated row, plus any rows added below it, stay selected.
                        this.grid.ClearSelection();
                        dataGridViewRow.Selected = true;
                        this.ShowItem(dataGridViewRow, item);
                        // Each selected list entry other than SelectedItem gets its own row,
                        // inserted right below the previous one and copying the other fields. For
                        // example, with A, B and C selected and A as SelectedItem, rows for B and
                        // then C appear under the updated row.
                        if (attributeForm.AttributeList.SelectedIndices.Count > 1)
                        {
                            foreach (string selected in attributeForm.AttributeList.SelectedItems)
                            {
                                if (selected != attributeForm.AttributeList.SelectedItem.ToString())
                                {
                                    this.grid.Rows.Insert(dataGridViewRow.Index + 1);
                                    dataGridViewRow = this.grid.Rows[dataGridViewRow.Index + 1];
                                    // The same item is rebound to the new row; rows written
                                    // earlier keep their values because ShowItem already copied
                                    // them into the cells.
                                    this.BindCells(item, dataGridViewRow);
                                    item.AttributeTag = selected;
                                    item.Id = null;
                                    if (useAttributeTag)
                                    {
                                        item.Column = item.AttributeTag;
                                    }
                                    dataGridViewRow.Selected = true;
                                    this.ShowItem(dataGridViewRow, item);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.messageLabel.Text = Localization.Messages.UpdateFailed() + ex.Message;
                }
            }
            catch
            {
                this.messageLabel.Text = Localization.Messages.SelectOneRow();
            }
        }

        private void SyncForm_Load(object sender, EventArgs e)
        {
            // Without a drawing the form closes from its Load handler, and a message box explains
            // why.
            if (this.document == null)
            {
                base.Close();
                MessageBox.Show("The current drawing contains no Toolbox data or the drawing is empty.\n The software can not create this table." , "DATABASE empty");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up the grid's seven columns in the order BindCells indexes them; the hidden,
        /// read-only index column holds Id. The combo items set here are replaced by
        /// FillDirectionItems in the constructor, and CellEndEdit is the event that drives per-row
        /// validation.
        /// </summary>
        private void InitializeComponent()
        {
            this.grid = new DataGridView();
            this.cancelButton = new Button();
            this.okButton = new Button();
            this.deleteRowsButton = new Button();
            this.updateRowButton = new Button();
            this.messageLabel = new Label();
            this.clearCheckBox = new CheckBox();
            this.indexColumn = new DataGridViewTextBoxColumn();
            this.blockNameColumn = new DataGridViewTextBoxColumn();
            this.attributeTagColumn = new DataGridViewTextBoxColumn();
            this.databaseColumn = new DataGridViewTextBoxColumn();
            this.tableColumn = new DataGridViewTextBoxColumn();
            this.columnNameColumn = new DataGridViewTextBoxColumn();
            this.directionColumn = new DataGridViewComboBoxColumn();
            ((System.ComponentModel.ISupportInitialize)this.grid).BeginInit();
            base.SuspendLayout();
            this.grid.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            this.grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grid.Columns.AddRange(new DataGridViewColumn[]
            {
                this.indexColumn,
                this.blockNameColumn,
                this.attributeTagColumn,
                this.databaseColumn,
                this.tableColumn,
                this.columnNameColumn,
                this.directionColumn
            });
            this.grid.Location = new Point(12, 12);
            this.grid.Name = "gridSpreadSheet";
            this.grid.RowHeadersWidth = 20;
            this.grid.Size = new Size(960, 369);
            this.grid.TabIndex = 0;
            this.grid.CellEndEdit += new DataGridViewCellEventHandler(this.Grid_CellEndEdit);
            this.grid.RowsAdded += new DataGridViewRowsAddedEventHandler(this.Grid_RowsAdded);
            this.cancelButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(877, 415);
            this.cancelButton.Name = "btnCancel";
            this.cancelButton.Size = new Size(95, 34);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.CancelButton_Click);
            this.okButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.okButton.Location = new Point(772, 415);
            this.okButton.Name = "btnOK";
            this.okButton.Size = new Size(89, 34);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new EventHandler(this.OkButton_Click);
            this.deleteRowsButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.deleteRowsButton.Location = new Point(638, 415);
            this.deleteRowsButton.Name = "btnDeleteSelectedRows";
            this.deleteRowsButton.Size = new Size(119, 34);
            this.deleteRowsButton.TabIndex = 3;
            this.deleteRowsButton.Text = "Delete Selected Rows";
            this.deleteRowsButton.UseVisualStyleBackColor = true;
            this.deleteRowsButton.Click += new EventHandler(this.DeleteRowsButton_Click);
            this.updateRowButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.updateRowButton.Location = new Point(485, 415);
            this.updateRowButton.Name = "btnUpdateSelectedRow";
            this.updateRowButton.Size = new Size(137, 34);
            this.updateRowButton.TabIndex = 4;
            this.updateRowButton.Text = "Update Selected Row";
            this.updateRowButton.UseVisualStyleBackColor = true;
            this.updateRowButton.Click += new EventHandler(this.UpdateRowButton_Click);
            this.messageLabel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.messageLabel.AutoSize = true;
            this.messageLabel.Location = new Point(12, 426);
            this.messageLabel.Name = "lblMessage";
            this.messageLabel.Size = new Size(16, 13);
            this.messageLabel.TabIndex = 5;
            this.messageLabel.Text = "___";
            this.clearCheckBox.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.clearCheckBox.AutoSize = true;
            this.clearCheckBox.ForeColor = Color.Red;
            this.clearCheckBox.Location = new Point(12, 397);
            this.clearCheckBox.Name = "checkBoxClear";
            this.clearCheckBox.Size = new Size(265, 17);
            this.clearCheckBox.TabIndex = 6;
            this.clearCheckBox.Text = "Clear/reload settings (only applies getting OK out)";
            this.clearCheckBox.UseVisualStyleBackColor = true;
            this.indexColumn.HeaderText = "Index";
            this.indexColumn.Name = "row";
            this.indexColumn.ReadOnly = true;
            this.indexColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.indexColumn.Visible = false;
            this.indexColumn.Width = 30;
            this.blockNameColumn.HeaderText = "Symbol Name";
            this.blockNameColumn.Name = "cnblockName";
            this.blockNameColumn.Resizable = DataGridViewTriState.True;
            this.blockNameColumn.Width = 200;
            this.attributeTagColumn.HeaderText = "Layer";
            this.attributeTagColumn.Name = "cnLayer";
            this.attributeTagColumn.Resizable = DataGridViewTriState.True;
            this.attributeTagColumn.Width = 200;
            this.databaseColumn.HeaderText = "Graphic Name";
            this.databaseColumn.Name = "cngraphicname";
            this.databaseColumn.Resizable = DataGridViewTriState.True;
            this.databaseColumn.Width = 200;
            this.tableColumn.HeaderText = "Source Name";
            this.tableColumn.Name = "cnsourceName";
            this.tableColumn.Resizable = DataGridViewTriState.True;
            this.columnNameColumn.HeaderText = "Version";
            this.columnNameColumn.Name = "cnversion";
            this.columnNameColumn.Resizable = DataGridViewTriState.True;
            this.directionColumn.HeaderText = "Sync direction";
            this.directionColumn.Items.AddRange(new object[]
            {
                "DWG to DB",
                "DB to DWG",
                "None",
                "Sync"
            });
            this.directionColumn.Name = "cnsyncType";
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.cancelButton;
            base.ClientSize = new Size(984, 461);
            base.Controls.Add(this.clearCheckBox);
            base.Controls.Add(this.messageLabel);
            base.Controls.Add(this.updateRowButton);
            base.Controls.Add(this.deleteRowsButton);
            base.Controls.Add(this.okButton);
            base.Controls.Add(this.cancelButton);
            base.Controls.Add(this.grid);
            base.MinimumSize = new Size(1000, 500);
            base.Name = "smartBlockEditor";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Smart Block Editor MAIN";
            base.FormClosing += new FormClosingEventHandler(this.SyncForm_FormClosing);
            base.Load += new EventHandler(this.SyncForm_Load);
            ((System.ComponentModel.ISupportInitialize)this.grid).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
