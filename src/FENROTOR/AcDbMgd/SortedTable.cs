/*
 * Shows a DataTable supplied by the caller in a read-only grid. On OK, it puts the integer from
 * each displayed row's "row" column into sortedRes, in the order the grid shows the rows at that
 * moment. The caller sets BlockData, and optionally the caption and label, before the form loads,
 * because the Load handler binds whatever table is held at that point. OK hides the form rather
 * than closing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

namespace FENROTOR.AcDbMgd
{
    public class SortedTable : Form
    {
        private IContainer components;
        private DataGridView S_Tbl_dataGridView;
        private Button Cancel_btn;
        private Label MessageTxt;
        private Button OK_btn;

        private DataTable BlockDataTable = new DataTable();
        public List<int> sortedRes = new List<int>();

        public string LabelText
        {
            set { MessageTxt.Text = value; }
        }

        public string CaptionText
        {
            set { this.Text = value; }
        }

        public DataTable BlockData
        {
            set
            {
                this.BlockDataTable = value;
                // This replaces any LabelText set earlier; for example, a table of 3 rows and 2
                // columns shows "3rows , 2cols".
                MessageTxt.Text = BlockDataTable.Rows.Count.ToString() + "rows , "
                 + BlockDataTable.Columns.Count.ToString() + "cols";
            }
        }

        public SortedTable()
        {
            InitializeComponent();
        }

        private void SortedTable_Load(object sender, EventArgs e)
        {
            // The designed size becomes the smallest size the user can shrink the window to.
            this.MinimumSize = this.Size;

            S_Tbl_dataGridView.DataSource = BlockDataTable;
            S_Tbl_dataGridView.AllowUserToAddRows = false; // hides the (*NEW) line below for that purpose
            S_Tbl_dataGridView.AllowUserToDeleteRows = false;
            S_Tbl_dataGridView.RowHeadersVisible = false;
            S_Tbl_dataGridView.ReadOnly = true;

        }

        private void Cancel_btn_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void OK_btn_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            foreach (DataGridViewRow row in S_Tbl_dataGridView.Rows)
            {
                // The bound table must have a column named "row" holding Int32 values. sortedRes
                // is never cleared, so a second OK appends to the list from the first.
                sortedRes.Add((Int32)row.Cells["row"].Value);
            }
            
            this.Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.S_Tbl_dataGridView = new DataGridView();
            this.Cancel_btn = new Button();
            this.MessageTxt = new Label();
            this.OK_btn = new Button();
            ((ISupportInitialize)this.S_Tbl_dataGridView).BeginInit();
            this.SuspendLayout();
            this.S_Tbl_dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.S_Tbl_dataGridView.Location = new Point(12, 12);
            this.S_Tbl_dataGridView.Name = "gridSpreadSheet";
            this.S_Tbl_dataGridView.RowHeadersVisible = false;
            this.S_Tbl_dataGridView.Size = new Size(821, 477);
            this.S_Tbl_dataGridView.TabIndex = 1;
            this.Cancel_btn.DialogResult = DialogResult.Cancel;
            this.Cancel_btn.Font = new Font(Localization.Messages.DialogFontName(), 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.Cancel_btn.Location = new Point(746, 497);
            this.Cancel_btn.Name = Localization.Messages.CancelButtonName();
            this.Cancel_btn.Size = new Size(87, 29);
            this.Cancel_btn.TabIndex = 2;
            this.Cancel_btn.Text = "Cancel";
            this.Cancel_btn.UseVisualStyleBackColor = true;
            this.Cancel_btn.Click += new EventHandler(this.Cancel_btn_Click);
            this.MessageTxt.AutoSize = true;
            this.MessageTxt.Font = new Font(Localization.Messages.DialogFontName(), 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.MessageTxt.Location = new Point(9, 505);
            this.MessageTxt.Name = Localization.Messages.MessageLabelText();
            this.MessageTxt.Size = new Size(35, 13);
            this.MessageTxt.TabIndex = 3;
            this.MessageTxt.Text = Localization.Messages.MessageLabelText();
            this.OK_btn.Font = new Font(Localization.Messages.DialogFontName(), 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.OK_btn.Location = new Point(640, 497);
            this.OK_btn.Name = Localization.Messages.OkButtonName();
            this.OK_btn.Size = new Size(87, 29);
            this.OK_btn.TabIndex = 4;
            this.OK_btn.Text = "OK";
            this.OK_btn.UseVisualStyleBackColor = true;
            this.OK_btn.Click += new EventHandler(this.OK_btn_Click);
            this.AcceptButton = this.OK_btn;
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.Cancel_btn;
            this.ClientSize = new Size(845, 528);
            this.Controls.Add(this.OK_btn);
            this.Controls.Add(this.MessageTxt);
            this.Controls.Add(this.Cancel_btn);
            this.Controls.Add(this.S_Tbl_dataGridView);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = Localization.Messages.SortedTableName();
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = Localization.Messages.SortedTableCaption();
            this.Load += new EventHandler(this.SortedTable_Load);
            ((ISupportInitialize)this.S_Tbl_dataGridView).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
