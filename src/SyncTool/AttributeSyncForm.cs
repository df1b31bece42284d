/*
 * Dialog for editing one SyncItem row: the user picks a block and attribute tag, then a database,
 * table and column, plus a sync direction. LoadSyncRow must run before the dialog is shown,
 * because it stores the two lookup maps and the item in fields that the selection handlers read.
 * Choosing a block refills the attribute list, choosing a database refills the tables, and
 * choosing a table refills the columns. Each refill goes through FillList, which restores the
 * previous selection. OK copies the selections into the item and saves the item's string form to
 * settings; Cancel closes without touching the item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Localization;
using FENROTOR.AcDbMgd;

namespace SyncTool
{
    internal class AttributeSyncForm : Form
    {
        public AttributeSyncForm()
        {
            this.InitializeComponent();
            // The four directions are shown as display text, and okButton_Click turns the combo's
            // text back into a direction with ParseDirection.
            this.directionCombo.Items.Add(SyncItem.DirectionToText(SyncDirection.DBtoDWG));
            this.directionCombo.Items.Add(SyncItem.DirectionToText(SyncDirection.DWGtoDB));
            this.directionCombo.Items.Add(SyncItem.DirectionToText(SyncDirection.None));
            this.directionCombo.Items.Add(SyncItem.DirectionToText(SyncDirection.TwoWay));
            // An extra column entry is present even before any table is chosen.
            // tableList_SelectedIndexChanged re-adds it after each refill.
            this.columnList.Items.Insert(0, Messages.bt());
        }

        /// <summary>
        /// The item is edited in place: okButton_Click writes into this same object, so the caller
        /// sees the changes through its own reference.
        /// </summary>
        public void LoadSyncRow(Dictionary<string, AccessDatabaseFile> databases, Dictionary<string, List<string>> attributesByBlock, SyncItem item)
        {
            this.databases = databases;
            this.attributesByBlock = attributesByBlock;
            this.syncItem = item;
            this.FillList(this.blockList, this.attributesByBlock.Keys);
            this.FillList(this.databaseList, this.databases.Keys);
            // A row with neither Table nor Database set counts as new and is prefilled from the
            // last saved row, which okButton_Click writes.
            if (item.Table == null && item.Database == null)
            {
                // The settings string is the output of SyncItem.ToString from the last OK.
                item.ParseLine(FENROTOR.AcDbMgd.Properties.Settings.Default.SaveAttSyncRow);
            }
            // The order matters. Selecting a block, database or table fires its
            // SelectedIndexChanged, which refills the next list before that list's item is
            // selected.
            this.blockList.SelectedItem = item.BlockName;
            this.AttributeList.SelectedItem = item.AttributeTag;
            this.databaseList.SelectedItem = item.Database;
            this.tableList.SelectedItem = item.Table;
            this.columnList.SelectedItem = item.Column;
            this.directionCombo.Text = SyncItem.DirectionToText(item.Direction);
        }

        /// <summary>
        /// Rebuilds a list and tries to keep its old selection. With nothing selected, SelectedItem
        /// is null and ToString throws; the catch then substitutes a fallback text.
        /// </summary>
        private void FillList(ListBox list, ICollection<string> items)
        {
            string text;
            try
            {
                text = list.SelectedItem.ToString();
            }
            catch
            {
                text = Messages.b();
            }
            list.Items.Clear();
            foreach (string entry in items)
            {
                list.Items.Add(entry);
            }
            list.SelectedItem = text;
        }

        /// <summary>
        /// The empty catch covers no selection and a block name missing from the map; in both cases
        /// the attribute list is left as it was.
        /// </summary>
        private void blockList_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                List<string> collection = this.attributesByBlock[this.blockList.SelectedItem.ToString()];
                this.FillList(this.AttributeList, collection);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the table names from the TableColumns keys of the selected database. Any failure
        /// leaves the table list unchanged.
        /// </summary>
        private void databaseList_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                AccessDatabaseFile database = this.databases[this.databaseList.SelectedItem.ToString()];
                this.FillList(this.tableList, database.TableColumns.Keys);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The column selection is captured here rather than left to FillList. FillList clears the
        /// list and restores the selection before the extra entry is re-inserted, so a previously
        /// chosen extra entry could only be reselected after the insert.
        /// </summary>
        private void tableList_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                AccessDatabaseFile database = this.databases[this.databaseList.SelectedItem.ToString()];
                string text;
                try
                {
                    text = this.columnList.SelectedItem.ToString();
                }
                catch
                {
                    text = Messages.b();
                }
                this.FillList(this.columnList, database.TableColumns[this.tableList.SelectedItem.ToString()]);
                this.columnList.Items.Insert(0, Messages.bt());
                this.columnList.SelectedItem = text;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The attribute list allows multiple selection. When more than one tag is chosen and no
        /// column is set, the first column entry is selected automatically.
        /// </summary>
        private void attributeList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.AttributeList.SelectedIndices.Count > 1 && this.columnList.SelectedIndex < 0)
            {
                this.columnList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Only lists with a selection overwrite the item, so an empty list keeps the item's
        /// earlier value. With several attributes selected, SelectedItem yields just one tag.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.OK;
            base.Hide();
            if (this.blockList.SelectedIndex >= 0)
            {
                this.syncItem.BlockName = this.blockList.SelectedItem.ToString();
            }
            if (this.AttributeList.SelectedIndex >= 0)
            {
                this.syncItem.AttributeTag = this.AttributeList.SelectedItem.ToString();
            }
            if (this.databaseList.SelectedIndex >= 0)
            {
                this.syncItem.Database = this.databaseList.SelectedItem.ToString();
            }
            if (this.tableList.SelectedIndex >= 0)
            {
                this.syncItem.Table = this.tableList.SelectedItem.ToString();
            }
            if (this.columnList.SelectedIndex >= 0)
            {
                this.syncItem.Column = this.columnList.SelectedItem.ToString();
            }
            this.syncItem.Direction = SyncItem.ParseDirection(this.directionCombo.Text);
            // Persisting the row here is what lets LoadSyncRow prefill the next new row.
            FENROTOR.AcDbMgd.Properties.Settings.Default.SaveAttSyncRow = this.syncItem.ToString();
            FENROTOR.AcDbMgd.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The cancel button also carries DialogResult.Cancel, so the caller can tell it apart from
        /// OK.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.blockList = new ListBox();
            this.AttributeList = new ListBox();
            this.databaseList = new ListBox();
            this.tableList = new ListBox();
            this.columnList = new ListBox();
            this.blockLabel = new Label();
            this.attributeLabel = new Label();
            this.databaseLabel = new Label();
            this.tableLabel = new Label();
            this.columnLabel = new Label();
            this.directionCombo = new ComboBox();
            this.directionLabel = new Label();
            this.toolTip = new ToolTip(this.components);
            base.SuspendLayout();
            this.okButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.okButton.Location = new Point(682, 304);
            this.okButton.Name = Messages.bU();
            this.okButton.Size = new Size(91, 26);
            this.okButton.TabIndex = 4;
            this.okButton.Text = Messages.av();
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += this.okButton_Click;
            this.cancelButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(791, 304);
            this.cancelButton.Name = Messages.aX();
            this.cancelButton.Size = new Size(87, 26);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = Messages.ax();
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += this.cancelButton_Click;
            this.blockList.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            this.blockList.FormattingEnabled = true;
            this.blockList.Location = new Point(11, 33);
            this.blockList.Name = Messages.bu();
            this.blockList.Size = new Size(186, 251);
            this.blockList.Sorted = true;
            this.blockList.TabIndex = 5;
            this.blockList.SelectedIndexChanged += this.blockList_SelectedIndexChanged;
            this.AttributeList.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            this.AttributeList.FormattingEnabled = true;
            this.AttributeList.Location = new Point(203, 33);
            this.AttributeList.Name = Messages.bV();
            this.AttributeList.SelectionMode = SelectionMode.MultiExtended;
            this.AttributeList.Size = new Size(163, 251);
            this.AttributeList.Sorted = true;
            this.AttributeList.TabIndex = 6;
            this.toolTip.SetToolTip(this.AttributeList, Messages.bv());
            this.AttributeList.SelectedIndexChanged += this.attributeList_SelectedIndexChanged;
            this.databaseList.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            this.databaseList.FormattingEnabled = true;
            this.databaseList.Location = new Point(373, 33);
            this.databaseList.Name = Messages.bW();
            this.databaseList.Size = new Size(163, 251);
            this.databaseList.Sorted = true;
            this.databaseList.TabIndex = 7;
            this.databaseList.SelectedIndexChanged += this.databaseList_SelectedIndexChanged;
            this.tableList.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            this.tableList.FormattingEnabled = true;
            this.tableList.Location = new Point(542, 33);
            this.tableList.Name = Messages.bw();
            this.tableList.Size = new Size(163, 251);
            this.tableList.Sorted = true;
            this.tableList.TabIndex = 8;
            this.tableList.SelectedIndexChanged += this.tableList_SelectedIndexChanged;
            this.columnList.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            this.columnList.FormattingEnabled = true;
            this.columnList.Location = new Point(710, 33);
            this.columnList.Name = Messages.bX();
            this.columnList.Size = new Size(168, 251);
            this.columnList.Sorted = true;
            this.columnList.TabIndex = 9;
            this.blockLabel.AutoSize = true;
            this.blockLabel.Location = new Point(8, 9);
            this.blockLabel.Name = Messages.bx();
            this.blockLabel.Size = new Size(67, 13);
            this.blockLabel.TabIndex = 10;
            this.blockLabel.Text = Messages.bY();
            this.attributeLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            this.attributeLabel.AutoSize = true;
            this.attributeLabel.Location = new Point(200, 9);
            this.attributeLabel.Name = Messages.by();
            this.attributeLabel.Size = new Size(112, 13);
            this.attributeLabel.TabIndex = 11;
            this.attributeLabel.Text = Messages.bZ();
            this.databaseLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            this.databaseLabel.AutoSize = true;
            this.databaseLabel.Location = new Point(370, 9);
            this.databaseLabel.Name = Messages.bz();
            this.databaseLabel.Size = new Size(100, 13);
            this.databaseLabel.TabIndex = 12;
            this.databaseLabel.Text = Messages.CA();
            this.tableLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            this.tableLabel.AutoSize = true;
            this.tableLabel.Location = new Point(539, 9);
            this.tableLabel.Name = Messages.Ca();
            this.tableLabel.Size = new Size(67, 13);
            this.tableLabel.TabIndex = 13;
            this.tableLabel.Text = Messages.CB();
            this.columnLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
            this.columnLabel.AutoSize = true;
            this.columnLabel.Location = new Point(708, 9);
            this.columnLabel.Name = Messages.Cb();
            this.columnLabel.Size = new Size(75, 13);
            this.columnLabel.TabIndex = 14;
            this.columnLabel.Text = Messages.CC();
            this.directionCombo.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.directionCombo.FormattingEnabled = true;
            this.directionCombo.Location = new Point(105, 301);
            this.directionCombo.Name = Messages.Cc();
            this.directionCombo.Size = new Size(183, 21);
            this.directionCombo.TabIndex = 15;
            this.directionLabel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            this.directionLabel.AutoSize = true;
            this.directionLabel.Location = new Point(12, 304);
            this.directionLabel.Name = Messages.CD();
            this.directionLabel.Size = new Size(76, 13);
            this.directionLabel.TabIndex = 16;
            this.directionLabel.Text = Messages.Cd();
            base.AcceptButton = this.okButton;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.cancelButton;
            base.ClientSize = new Size(888, 342);
            base.Controls.Add(this.directionLabel);
            base.Controls.Add(this.directionCombo);
            base.Controls.Add(this.columnLabel);
            base.Controls.Add(this.tableLabel);
            base.Controls.Add(this.databaseLabel);
            base.Controls.Add(this.attributeLabel);
            base.Controls.Add(this.blockLabel);
            base.Controls.Add(this.columnList);
            base.Controls.Add(this.tableList);
            base.Controls.Add(this.databaseList);
            base.Controls.Add(this.AttributeList);
            base.Controls.Add(this.blockList);
            base.Controls.Add(this.okButton);
            base.Controls.Add(this.cancelButton);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = Messages.CE();
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = Messages.Ce();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public const string AttributeTagMarker = "[= Attribute Tag]";

        /// <summary>
        /// Keyed by the database names shown in databaseList.
        /// </summary>
        private Dictionary<string, AccessDatabaseFile> databases;

        /// <summary>
        /// Maps each block name to its attribute tags; the keys fill blockList.
        /// </summary>
        private Dictionary<string, List<string>> attributesByBlock;

        private SyncItem syncItem;

        private IContainer components;

        private Button okButton;

        private Button cancelButton;

        private ListBox blockList;

        private ListBox databaseList;

        private ListBox tableList;

        private ListBox columnList;

        private Label blockLabel;

        private Label attributeLabel;

        private Label databaseLabel;

        private Label tableLabel;

        private Label columnLabel;

        private ComboBox directionCombo;

        private Label directionLabel;

        public ListBox AttributeList;

        private ToolTip toolTip;
    }
}
