/*
 * Stores and edits the mappings that tie a drawing block attribute to a database table column with
 * a sync direction, and manages the OLE DB files those mappings point at. SyncItem holds one
 * mapping; SyncMappingStore reads every mapping row through the current session's connection and
 * writes them back by deleting and re-inserting inside one transaction. ConnectionScope bundles a
 * file path, an open connection and a ReadCommitted transaction that Open begins at once, so any
 * command run on that connection must carry that transaction. The acDbSettings dialog validates a
 * source name against the config folder, reloads the current session and saves the mappings before
 * it enables OK, and writes two options to the registry while leaving the others in public fields
 * for the caller. DatabaseHelper reads drawing settings from an Xrecord and runs the schema and
 * SQL calls, and AccessDatabaseFile lists one file's tables and columns and can add columns queued
 * under a marker prefix.
 */
using System;

namespace SyncTool
{
    /// <summary>
    /// One mapping row. MatchKey gives its identity for duplicate checks, and ToString, Load and
    /// ParseLine convert it to and from text or a data row.
    /// </summary>
    class SyncItem
    {
        /// <summary>
        /// Loaded by Load but left out of MatchKey, ToString and ParseLine, so two rows that differ
        /// only in Id count as duplicates.
        /// </summary>
        public string Id;

        public string BlockName;

        public string AttributeTag;
        public string Database;

        public string Table;
        public string Column;

        // Update Direction
        public FENROTOR.AcDbMgd.SyncDirection Direction;     // DB -> DWG , DWG -> DB, BIDIRECT , NONE

        public bool IsNew;
        /// <summary>
        /// Set by the SyncMappingStore constructor on every row whose MatchKey equals that of an
        /// earlier row; the first row of such a group is never flagged.
        /// </summary>
        public bool IsDuplicate;

        public System.Windows.Forms.DataGridViewCell BlockNameCell;
        public System.Windows.Forms.DataGridViewCell AttributeTagCell;
        public System.Windows.Forms.DataGridViewCell DatabaseCell;
        public System.Windows.Forms.DataGridViewCell TableCell;
        public System.Windows.Forms.DataGridViewCell ColumnCell;
        public System.Windows.Forms.DataGridViewCell IdCell;
        public System.Windows.Forms.DataGridViewComboBoxCell DirectionComboCell;

        /// <summary>
        /// Reads one DataRow. The value of the aa() column is split on '!' and its first three
        /// parts become Database, Table and Column; any extra parts are ignored, and fewer than
        /// three parts throws IndexOutOfRangeException. For example "Db1!Parts!Qty" gives Database
        /// "Db1", Table "PARTS" and Column "Qty" when keepCase is false.
        /// </summary>
        public void Load(System.Data.DataRow row, bool keepCase = false)
        {
            // keys
            string[] keys = row[Localization.Messages.aa()].ToString().Split(new char[] { '!' });
            Database = keys[0];
            Table = keys[1];
            Column = keys[2];

            BlockName = row[Localization.Messages.aB()].ToString();
            Id = row[Localization.Messages.ab()].ToString();
            // Only Table and BlockName are upper-cased; AttributeTag, Database and Column keep the
            // case stored in the row.
            if (!keepCase)
            {
                Table = Table.ToUpper();
                BlockName = BlockName.ToUpper();
            }
            AttributeTag = row[Localization.Messages.aC()].ToString();

            // Synchronize Direction
            Direction = ParseDirection(row[Localization.Messages.ac()].ToString());
        }

        /// <summary>
        /// Turns the enum into the text that SaveMappings stores; None and any value without its
        /// own case fall through to the default branch.
        /// </summary>
        public static string DirectionToText(FENROTOR.AcDbMgd.SyncDirection direction)
        {
            switch (direction)
            {
                case FENROTOR.AcDbMgd.SyncDirection.DBtoDWG:
                    return Localization.Messages.aD();
                case FENROTOR.AcDbMgd.SyncDirection.DWGtoDB:
                    return Localization.Messages.ad();
                case FENROTOR.AcDbMgd.SyncDirection.TwoWay:
                    return Localization.Messages.aE();
                default:
                    return Localization.Messages.ae();
            }
        }

        /// <summary>
        /// The input is upper-cased before it is compared, so the three strings it is compared with
        /// must be upper-case for a match. Any other text gives None, and a null argument throws
        /// NullReferenceException.
        /// </summary>
        public static FENROTOR.AcDbMgd.SyncDirection ParseDirection(string text)
        {
            string upper = text.ToUpper();
            if (upper == Localization.Messages.aF()) return FENROTOR.AcDbMgd.SyncDirection.DBtoDWG;
            else if (upper == Localization.Messages.af()) return FENROTOR.AcDbMgd.SyncDirection.DWGtoDB;
            else if (upper == Localization.Messages.aG()) return FENROTOR.AcDbMgd.SyncDirection.TwoWay;
            else return FENROTOR.AcDbMgd.SyncDirection.None;
        }

        /// <summary>
        /// Joins the five location fields with one separator and upper-cases the whole result, so
        /// the comparison ignores case. Direction and Id are left out, so the same attribute mapped
        /// in two directions counts as a duplicate. Null fields add nothing to the string.
        /// </summary>
        public string MatchKey()
        {
            return (BlockName + Localization.Messages.ag() + AttributeTag + Localization.Messages.ag() + Database + Localization.Messages.ag() + Table + Localization.Messages.ag() + Column).ToUpper();
        }

        /// <summary>
        /// Display text. Unlike MatchKey it keeps the original case and ends with the direction
        /// text.
        /// </summary>
        public override string ToString()
        {
            return BlockName + Localization.Messages.aH() + AttributeTag + Localization.Messages.aH() + Database + Localization.Messages.aH() + Table + Localization.Messages.aH() + Column + Localization.Messages.aH() + DirectionToText(Direction);
        }

        /// <summary>
        /// Expects six '|' separated fields. A shorter line throws inside the try, the exception is
        /// swallowed, and only the fields before the missing index change. For example "B|T|D" sets
        /// BlockName, AttributeTag and Database, while Table, Column and Direction keep their
        /// earlier values.
        /// </summary>
        public void ParseLine(string line)
        {
            try
            {
                string[] parts = line.Split(new char[] { '|' });
                BlockName = parts[0];
                AttributeTag = parts[1];
                Database = parts[2];
                Table = parts[3];
                Column = parts[4];
                Direction = ParseDirection(parts[5]);
            }
            catch
            {//Non important  
            }
        }
    }

    /// <summary>
    /// Because this is a struct, a copy shares the same connection and transaction objects, but a
    /// field assigned on one copy does not change any other copy.
    /// </summary>
    struct ConnectionScope : System.IDisposable
    {
        public string FilePath;
        public System.Data.OleDb.OleDbConnection Connection;
        public System.Data.OleDb.OleDbTransaction Transaction;

        /// <summary>
        /// Open replaces this with a new empty list each time it runs.
        /// </summary>
        public System.Collections.Generic.List<string> Tables;

        /// <summary>
        /// Disposes the transaction before it closes the connection, so an uncommitted transaction
        /// is rolled back first. Any exception is swallowed, including the NullReferenceException
        /// of a scope whose Open found no file, and a failing step skips the steps after it.
        /// </summary>
        public void Dispose()
        {
            // Release Connection
            try
            {
                Transaction.Dispose();
                Connection.Close();
                Connection.Dispose();
            }
            catch
            {
                //Non important              
            }
        }

        /// <summary>
        /// Open DB Connection with provided DB
        /// </summary>
        public bool Open(string path, string folder = null)
        {
            //List contain tables already used by script
            Tables = new System.Collections.Generic.List<string>();

            // With no folder the path is used as given. With a folder the name is wrapped as
            // folder + ah() + name + aI(), the same form that ConnectButton_Click checks for.
            FilePath = path;
            string fullPath;
            if (folder == null)
            {
                fullPath = path;
            }
            else
            {
                fullPath = folder + Localization.Messages.ah() + FilePath + Localization.Messages.aI();
            }
            // A missing file returns false and leaves Connection and Transaction as they were,
            // which is null on a default scope.
            if (System.IO.File.Exists(fullPath))
            {
                Connection = new System.Data.OleDb.OleDbConnection();
                Connection.ConnectionString = Localization.Messages.ai() + fullPath;
                // The transaction begun right after Open is what every later command on this
                // connection has to use.
                Connection.Open();

                // Initialize transaction
                Transaction = Connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);

                // True means both the connection and the transaction are open and owned by this
                // scope.
                return true;
            }
            return false;
        }
    }
}

namespace FENROTOR.AcDbMgd
{
    /// <summary>
    /// User Dialog to specify DB
    /// </summary>
    public class acDbSettings : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox sourceTextBox;
        private System.Windows.Forms.Label sourceLabel;
        private System.Windows.Forms.GroupBox settingsGroupBox;
        private System.Windows.Forms.Button connectButton;
        private System.Windows.Forms.CheckBox syncOnOpenCheckBox;
        private System.Windows.Forms.CheckBox enableSyncCheckBox;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.ErrorProvider errorProvider;
        private string caption = Localization.Messages.Y();
        //Error logger
        private global::SyncTool.ErrorLogger _errorLogger = new global::SyncTool.ErrorLogger();

        public static string newdataSource;
        /// <summary>
        /// Set by the OK, Connect and Browse handlers from the source text box.
        /// </summary>
        public string sourceName;

        /// <summary>
        /// 1 or 0. The caller sets it before showing the dialog, Load copies it into the check box,
        /// and OK writes it back. It is not stored in the registry.
        /// </summary>
        public int syncOpen;

        /// <summary>
        /// Local user option.
        /// Save all block if it's nested in a block table record
        /// </summary>
        public int saveAllBlock = 1;


        /// <summary>
        /// Set only by the edit button, so after an OK result the caller can tell which of the two
        /// buttons closed the dialog.
        /// </summary>
        public bool editAttSync;
        private System.Windows.Forms.Button browseButton;
        private System.Windows.Forms.CheckBox saveAllBlockCheckBox;
        private System.Windows.Forms.CheckBox registryOptionCheckBox;
        private System.Windows.Forms.Button editSyncButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.ToolTip toolTip;

        /// <summary>
        /// Constructor
        /// </summary>
        public acDbSettings()
        {
            // InitializeComponent leaves OK, the edit button and Cancel disabled.
            InitializeComponent();

            // Cancel is usable at once, while the edit button follows OK, which stays disabled
            // until Connect succeeds or an option changes.
            cancelButton.Enabled = true;
            editSyncButton.Enabled = okButton.Enabled;
        }

        /// <summary>
        /// Handles the Click event of the OK button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OkButton_Click(object sender, EventArgs e)
        {
            // Opens the registry key under CurrentUser, creating it if it is missing, and writes
            // the two check boxes as DWORD 1 or 0. The other two check boxes only go into syncOpen
            // and saveAllBlock, which the caller reads after ShowDialog returns OK.
            sourceName = sourceTextBox.Text;

            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Localization.Messages.e());

            if (registryOptionCheckBox.Checked == true)
            {
                key.SetValue(Localization.Messages.aJ(), 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            else
            {
                key.SetValue(Localization.Messages.aJ(), 0, Microsoft.Win32.RegistryValueKind.DWord);
            }

            if (enableSyncCheckBox.Checked == true)
            {
                key.SetValue(Localization.Messages.F(), 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            else
            {
                key.SetValue(Localization.Messages.F(), 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            // Closed before the form closes, so the values are flushed whatever the caller does
            // next.
            key.Close();

            if (syncOnOpenCheckBox.Checked == true)
            {
                syncOpen = 1;
            }
            else
            {
                syncOpen = 0;
            }

            if (saveAllBlockCheckBox.Checked == true)
            {
                saveAllBlock = 1;
            }
            else
            {
                saveAllBlock = 0;
            }
            // Setting DialogResult is what makes ShowDialog return OK; Cancel relies on the
            // button's own DialogResult instead.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Handles the Load event of the form.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void AcDbSettings_Load(object sender, EventArgs e)
        {
            // The source name comes from the current session. If there is no session, the
            // exception is swallowed and the box stays empty. Setting the text raises TextChanged,
            // which disables OK.
            try
            {
                // Read Data Source
                sourceTextBox.Text = AcDbCommands.currentSession.TargetName;
            }
            catch (Exception)
            {
                //Non Important
            }


            // Each check box whose value differs from its designer default raises its
            // CheckedChanged handler here, which re-enables OK. For example syncOpen = 0 unticks a
            // box that starts ticked, so OK ends up enabled after Load.
            syncOnOpenCheckBox.Checked = syncOpen != 0;
            saveAllBlockCheckBox.Checked = saveAllBlock != 0;

            // OpenSubKey returns null when the key is missing, and the defaults then stay 0 for
            // the registry option and 1 for enable sync.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Localization.Messages.e());
            int value = 0;
            int enabled = 1;
            if (key != null)
            {
                try
                {
                    // The int casts throw when a stored value is not a DWORD. The catch keeps the
                    // defaults, but a failure on the second read keeps the first value already
                    // read.
                    value = (int)key.GetValue(Localization.Messages.aJ(), 0);
                    enabled = (int)key.GetValue(Localization.Messages.F(), 1);
                }
                catch
                {
                    //Non important  
                }
                key.Close();
            }
            registryOptionCheckBox.Checked = value != 0;
            // Unticking enable sync here raises EnableSyncCheckBox_CheckedChanged, which disables
            // the sync-on-open box. A value that stays ticked raises no event, and that box stays
            // enabled.
            enableSyncCheckBox.Checked = enabled != 0;
        }

        /// <summary>
        /// Handles the Click event of the connect button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void ConnectButton_Click(object sender, EventArgs e)
        {
            // OK stays disabled unless both the file check and the mapping save below succeed.
            okButton.Enabled = false;
            // Replaces aI(), the same string appended after the name when the file path is built
            // below. Changing the text also raises TextChanged.
            sourceTextBox.Text = sourceTextBox.Text.Replace(Localization.Messages.aI(), Localization.Messages.b());
            string folder = global::SyncTool.DrawingRecorder.ConfigFilePath;
            //Test if file exist;
            if (System.IO.File.Exists(folder + Localization.Messages.ah() + sourceTextBox.Text + Localization.Messages.aI()))
            {
                sourceName = sourceTextBox.Text;
                errorProvider.SetError(sourceTextBox, Localization.Messages.b());
                System.Windows.Forms.MessageBox.Show(Localization.Messages.aj() + sourceTextBox.Text + Localization.Messages.aK() + folder, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
            else
            {
                string message = Localization.Messages.aj() + sourceTextBox.Text + Localization.Messages.ak() + folder;
                errorProvider.SetError(sourceTextBox, message);
                System.Windows.Forms.MessageBox.Show(message, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                // A missing file returns early, leaving OK and the edit button disabled.
                return;
            }

            // The session has to be reloaded first, because the SyncMappingStore constructor reads
            // its rows through the session's connection.
            AcDbCommands.currentSession.Reload(sourceTextBox.Text, null);
            try
            {
                // Loads every mapping from the newly loaded source and writes them straight back.
                // Only when that round trip succeeds do OK and the edit button become enabled.
                global::SyncTool.SyncMappingStore store = new global::SyncTool.SyncMappingStore();
                store.SaveMappings();

                okButton.Enabled = true;
                editSyncButton.Enabled = okButton.Enabled;
            }
            catch (Exception ex)
            {
                // On failure the error is shown next to the text box and in a message box, and
                // both buttons stay disabled.
                string message = Localization.Messages.aL() + ex.Message;
                errorProvider.SetError(sourceTextBox, message);
                System.Windows.Forms.MessageBox.Show(message, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Handles the Click event of the browse button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void BrowseButton_Click(object sender, EventArgs e)
        {
            // Puts the chosen file's name without its extension into the text box. It still has to
            // pass Connect before OK is enabled.
            string folder = global::SyncTool.DrawingRecorder.ConfigFilePath;
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.InitialDirectory = folder;

            //Display open dialog
            if (System.Windows.Forms.DialogResult.OK == dialog.ShowDialog())
            {
                // The name is the text between the last ah() and the last al(). For example,
                // slashIndex 5 and dotIndex 12 give start 6 and length 7, and Substring takes 6
                // characters, indices 6 to 11.
                int slashIndex = dialog.FileName.LastIndexOf(Localization.Messages.ah());
                int dotIndex = dialog.FileName.LastIndexOf(Localization.Messages.al());
                // When al() is missing, or only occurs before the last ah(), dotIndex becomes the
                // full length and everything after ah() is taken.
                if (dotIndex < slashIndex)
                {
                    dotIndex = dialog.FileName.Length;
                }
                int start = slashIndex + 1;
                int length = dotIndex - slashIndex;
                sourceTextBox.Text = dialog.FileName.Substring(start, length - 1);
                sourceName = sourceTextBox.Text;

                // A new source always needs Connect before OK, even though TextChanged has already
                // disabled the buttons.
                okButton.Enabled = false;
                editSyncButton.Enabled = okButton.Enabled;
                errorProvider.SetError(sourceTextBox, Localization.Messages.b());
            }
            // Disposed whether the user confirmed or not.
            dialog.Dispose();
        }

        /// <summary>
        /// Handles the TextChanged event of the source text box.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void SourceTextBox_TextChanged(object sender, EventArgs e)
        {
            // Any edit to the source name means it has to be connected again before OK.
            okButton.Enabled = false;
            editSyncButton.Enabled = okButton.Enabled;
        }

        /// <summary>
        /// Handles the CheckedChanged event of the option check boxes.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void Option_CheckedChanged(object sender, EventArgs e)
        {
            // An option change enables OK and the edit button whatever the connection state is.
            okButton.Enabled = true;
            editSyncButton.Enabled = okButton.Enabled;
        }

        /// <summary>
        /// Handles the Click event of the cancel button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Only closes the form; the Cancel result comes from the button's DialogResult, which
            // is set in InitializeComponent.
            Close();
        }

        /// <summary>
        /// Handles the Click event of the edit sync button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void EditSyncButton_Click(object sender, EventArgs e)
        {
            // Sets the flag and then runs the same OK handler, so the options are saved the same
            // way whichever button is used.
            editAttSync = true;
            okButton.PerformClick();
        }

        /// <summary>
        /// Handles the CheckedChanged event of the enable sync check box.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void EnableSyncCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Updates the dependent check box before enabling OK.
            UpdateControls();
            okButton.Enabled = true;
            editSyncButton.Enabled = okButton.Enabled;
        }

        /// <summary>
        /// Disables some controls
        /// </summary>
        private void UpdateControls()
        {
            // Sync on open can only be changed while sync is enabled. Its ticked state is still
            // copied to syncOpen by OK when it is disabled.
            syncOnOpenCheckBox.Enabled = enableSyncCheckBox.Checked;
        }

        /// <summary>
        /// Release all resources used by this class
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns the error provider and tooltip, so disposing it releases both.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires each event handler. It starts with OK, the
        /// edit button and Cancel disabled, and with sync on open, save all blocks and enable sync
        /// ticked, the defaults that AcDbSettings_Load compares against. cancelButton is registered
        /// as the form's CancelButton, so Escape runs it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            sourceTextBox = new System.Windows.Forms.TextBox();
            sourceLabel = new System.Windows.Forms.Label();
            settingsGroupBox = new System.Windows.Forms.GroupBox();
            saveAllBlockCheckBox = new System.Windows.Forms.CheckBox();
            registryOptionCheckBox = new System.Windows.Forms.CheckBox();
            browseButton = new System.Windows.Forms.Button();
            connectButton = new System.Windows.Forms.Button();
            syncOnOpenCheckBox = new System.Windows.Forms.CheckBox();
            enableSyncCheckBox = new System.Windows.Forms.CheckBox();
            okButton = new System.Windows.Forms.Button();
            errorProvider = new System.Windows.Forms.ErrorProvider(components);
            editSyncButton = new System.Windows.Forms.Button();
            cancelButton = new System.Windows.Forms.Button();
            toolTip = new System.Windows.Forms.ToolTip(components);
            settingsGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)errorProvider).BeginInit();
            SuspendLayout();
            sourceTextBox.Location = new System.Drawing.Point(161, 20);
            sourceTextBox.Name = Localization.Messages.aM();
            sourceTextBox.Size = new System.Drawing.Size(154, 20);
            sourceTextBox.TabIndex = 0;
            sourceTextBox.TextChanged += SourceTextBox_TextChanged;
            sourceLabel.AutoSize = true;
            sourceLabel.Location = new System.Drawing.Point(6, 20);
            sourceLabel.Name = Localization.Messages.am();
            sourceLabel.Size = new System.Drawing.Size(72, 13);
            sourceLabel.TabIndex = 1;
            sourceLabel.Text = Localization.Messages.aN();
            settingsGroupBox.Controls.Add(saveAllBlockCheckBox);
            settingsGroupBox.Controls.Add(registryOptionCheckBox);
            settingsGroupBox.Controls.Add(browseButton);
            settingsGroupBox.Controls.Add(connectButton);
            settingsGroupBox.Controls.Add(syncOnOpenCheckBox);
            settingsGroupBox.Controls.Add(enableSyncCheckBox);
            settingsGroupBox.Controls.Add(sourceLabel);
            settingsGroupBox.Controls.Add(sourceTextBox);
            settingsGroupBox.Location = new System.Drawing.Point(12, 3);
            settingsGroupBox.Name = Localization.Messages.an();
            settingsGroupBox.Size = new System.Drawing.Size(410, 179);
            settingsGroupBox.TabIndex = 2;
            settingsGroupBox.TabStop = false;
            settingsGroupBox.Text = Localization.Messages.aO();
            saveAllBlockCheckBox.AutoSize = true;
            saveAllBlockCheckBox.Checked = true;
            saveAllBlockCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            saveAllBlockCheckBox.Location = new System.Drawing.Point(9, 148);
            saveAllBlockCheckBox.Name = Localization.Messages.ao();
            saveAllBlockCheckBox.Size = new System.Drawing.Size(207, 17);
            saveAllBlockCheckBox.TabIndex = 7;
            saveAllBlockCheckBox.Text = Localization.Messages.aP();
            toolTip.SetToolTip(saveAllBlockCheckBox, Localization.Messages.ap());
            saveAllBlockCheckBox.UseVisualStyleBackColor = true;
            saveAllBlockCheckBox.CheckedChanged += Option_CheckedChanged;
            registryOptionCheckBox.AutoSize = true;
            registryOptionCheckBox.Location = new System.Drawing.Point(9, 125);
            registryOptionCheckBox.Name = Localization.Messages.aQ();
            registryOptionCheckBox.Size = new System.Drawing.Size(270, 17);
            registryOptionCheckBox.TabIndex = 6;
            registryOptionCheckBox.Text = Localization.Messages.aq();
            registryOptionCheckBox.UseVisualStyleBackColor = true;
            registryOptionCheckBox.CheckedChanged += Option_CheckedChanged;
            browseButton.Location = new System.Drawing.Point(339, 17);
            browseButton.Name = Localization.Messages.aR();
            browseButton.Size = new System.Drawing.Size(65, 23);
            browseButton.TabIndex = 4;
            browseButton.Text = Localization.Messages.ar();
            browseButton.UseVisualStyleBackColor = true;
            browseButton.Click += BrowseButton_Click;
            connectButton.Location = new System.Drawing.Point(339, 50);
            connectButton.Name = Localization.Messages.aS();
            connectButton.Size = new System.Drawing.Size(65, 23);
            connectButton.TabIndex = 2;
            connectButton.Text = Localization.Messages.@as();
            connectButton.UseVisualStyleBackColor = true;
            connectButton.Click += ConnectButton_Click;
            syncOnOpenCheckBox.AutoSize = true;
            syncOnOpenCheckBox.Checked = true;
            syncOnOpenCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            syncOnOpenCheckBox.Location = new System.Drawing.Point(9, 102);
            syncOnOpenCheckBox.Name = Localization.Messages.aT();
            syncOnOpenCheckBox.Size = new System.Drawing.Size(375, 17);
            syncOnOpenCheckBox.TabIndex = 5;
            syncOnOpenCheckBox.Text = Localization.Messages.at();
            toolTip.SetToolTip(syncOnOpenCheckBox, Localization.Messages.ap());
            syncOnOpenCheckBox.UseVisualStyleBackColor = true;
            syncOnOpenCheckBox.CheckedChanged += Option_CheckedChanged;
            enableSyncCheckBox.AutoSize = true;
            enableSyncCheckBox.Checked = true;
            enableSyncCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            enableSyncCheckBox.Location = new System.Drawing.Point(9, 79);
            enableSyncCheckBox.Name = Localization.Messages.aU();
            enableSyncCheckBox.Size = new System.Drawing.Size(101, 17);
            enableSyncCheckBox.TabIndex = 3;
            enableSyncCheckBox.Text = Localization.Messages.au();
            enableSyncCheckBox.UseVisualStyleBackColor = true;
            enableSyncCheckBox.CheckedChanged += EnableSyncCheckBox_CheckedChanged;
            okButton.Enabled = false;
            okButton.Location = new System.Drawing.Point(256, 188);
            okButton.Name = Localization.Messages.aV();
            okButton.Size = new System.Drawing.Size(71, 23);
            okButton.TabIndex = 8;
            okButton.Text = Localization.Messages.av();
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += OkButton_Click;
            errorProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.AlwaysBlink;
            errorProvider.ContainerControl = this;
            editSyncButton.Enabled = false;
            editSyncButton.Location = new System.Drawing.Point(12, 188);
            editSyncButton.Name = Localization.Messages.aW();
            editSyncButton.Size = new System.Drawing.Size(225, 23);
            editSyncButton.TabIndex = 9;
            editSyncButton.Text = Localization.Messages.aw();
            editSyncButton.UseVisualStyleBackColor = true;
            editSyncButton.Click += EditSyncButton_Click;
            cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            cancelButton.Enabled = false;
            cancelButton.Location = new System.Drawing.Point(344, 188);
            cancelButton.Name = Localization.Messages.aX();
            cancelButton.Size = new System.Drawing.Size(78, 23);
            cancelButton.TabIndex = 10;
            cancelButton.Text = Localization.Messages.ax();
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += CancelButton_Click;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new System.Drawing.Size(437, 219);
            Controls.Add(cancelButton);
            Controls.Add(editSyncButton);
            Controls.Add(okButton);
            Controls.Add(settingsGroupBox);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = Localization.Messages.aY();
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = Localization.Messages.ay();
            Load += AcDbSettings_Load;
            settingsGroupBox.ResumeLayout(false);
            settingsGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)errorProvider).EndInit();
            ResumeLayout(false);
        }
    }
}

namespace SyncTool
{
    /// <summary>
    /// Static helpers shared by the settings, store and file classes: drawing and profile lookups,
    /// plus schema reads and SQL commands over an OLE DB connection.
    /// </summary>
    class DatabaseHelper
    {
        /// <summary>
        /// The out values are set to the defaults 1, 0 and null first, so they hold those values
        /// when the block table has no extension dictionary. Otherwise they come from the Xrecord
        /// named p() in that dictionary: the name at index 0, sync-on-open at 1 and, if present,
        /// save-all at 2.
        /// </summary>
        public static void ReadBlockSettings(out int syncOnOpen, out int saveAll, out string dataSourceName, Autodesk.AutoCAD.ApplicationServices.Document document = null)
        {
            //Defaut Value
            syncOnOpen = 1;
            saveAll = 0;
            dataSourceName = null;

            if (document == null)
            {
                // With no document given, the active document is read.
                document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            }
            using (var transaction = document.TransactionManager.StartTransaction())
            {
                var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(document.Database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                if (!blockTable.ExtensionDictionary.IsNull)
                {
                    Autodesk.AutoCAD.DatabaseServices.ObjectId id = ((Autodesk.AutoCAD.DatabaseServices.DBDictionary)blockTable.ExtensionDictionary.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).GetAt(Localization.Messages.p());
                    Autodesk.AutoCAD.DatabaseServices.ResultBuffer resultBuffer = ((Autodesk.AutoCAD.DatabaseServices.Xrecord)transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Data;

                    Autodesk.AutoCAD.DatabaseServices.TypedValue[] values = resultBuffer.AsArray();
                    dataSourceName = values[0].Value.ToString();
                    // The cast requires the stored value to be a boxed int; any other type throws
                    // InvalidCastException.
                    syncOnOpen = (int)values[1].Value;

                    // An Xrecord with only two values gives saveAll 0.
                    if (values.Length > 2)
                    {
                        saveAll = (int)values[2].Value;
                    }
                    else
                    {
                        saveAll = 0;
                    }

                    // The editor message depends only on the sync-on-open value.
                    if (syncOnOpen == 1)
                        document.Editor.WriteMessage(Localization.Messages.aZ());
                    else
                        document.Editor.WriteMessage(Localization.Messages.az());

                    resultBuffer.Dispose();
                }
                // Nothing was changed, so the transaction is aborted rather than committed.
                transaction.Abort();
            }
        }

        /// <summary>
        /// Get the database folder of the current profile
        /// </summary>
        public static string GetProfileFolder()
        {
            //Default Folder (RoamableRootFolder)
            string folder = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.RoamableRootFolder;
            folder += Localization.Messages.BA();

            Autodesk.AutoCAD.ApplicationServices.IConfigurationSection profile = null;
            Autodesk.AutoCAD.ApplicationServices.IConfigurationSection section = null;
            try
            {
                profile = Autodesk.AutoCAD.ApplicationServices.Core.Application.UserConfigurationManager.OpenCurrentProfile();
                section = profile.OpenSubsection(Localization.Messages.Ba());
                string configured = section.ReadProperty(Localization.Messages.BB(), folder).ToString();
                if (System.IO.Directory.Exists(configured))
                {
                    folder = configured;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (profile != null)
                    profile.Close();
                if (section != null)
                    section.Close();
            }
            return folder;
        }

        /// <summary>
        /// Get database files of the profile folder
        /// </summary>
        public static string[] ListDatabaseFiles()
        {
            // Searches only the profile folder itself, not its subfolders, with the pattern Bb().
            return System.IO.Directory.GetFiles(GetProfileFolder(), Localization.Messages.Bb(), System.IO.SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Get List of Database
        /// </summary>
        public static void LoadDatabases(ref System.Collections.Generic.Dictionary<string, AccessDatabaseFile> databases)
        {
            // The ref argument is always replaced by a new dictionary keyed by file name without
            // extension. Any failure, including opening the file or Dictionary.Add rejecting a
            // second file with the same name, is written to the editor and that file is skipped.
            string[] files = ListDatabaseFiles();
            databases = new System.Collections.Generic.Dictionary<string, AccessDatabaseFile>();
            foreach (var file in files)
            {
                string str = null;
                try
                {
                    AccessDatabaseFile dbconnect = new AccessDatabaseFile(file);
                    str = dbconnect.Name;
                    databases.Add(str, dbconnect);
                }
                catch (Exception Ex)
                {
                    JTBW_AutoCAD.Commons1.ThisEditor().WriteMessage(Localization.Messages.BC() + file + Localization.Messages.Bc() + Ex.Message + Localization.Messages.c());
                }
            }
        }

        /// <summary>
        /// Get table list of connection
        /// </summary>
        /// <param name="connection">Acccess database</param>
        /// <returns>Table list</returns>
        public static System.Collections.Generic.List<string> GetTableNames(System.Data.OleDb.OleDbConnection connection)
        {
            //DataTable Values
            /*
            * TABLE_CATALOG	TEST	String
            * TABLE_SCHEMA	        String
            * TABLE_NAME        File String
            * TABLE_TYPE	        TABLE	String
            * TABLE_GUID	        <null>
            * DESCRIPTION	        <null>
            * TABLE_PROPID <null>	<null>	
            * DATE_CREATED	        29-02-2016	String
            * DATE_MODIFIED	        29-02-2016	String
            */

            System.Collections.Generic.List<string> tables =
                            new System.Collections.Generic.List<string>();
            // Reads positions 2 and 3 of each row by index, so the collection's column order is
            // relied on. The string casts throw InvalidCastException when a row holds DBNull
            // there.
            System.Data.DataTable schemaTable = connection.GetSchema(Localization.Messages.BD());
            foreach (System.Data.DataRow row in schemaTable.Rows)
            {
                if ((string)row[3] == Localization.Messages.Bd())
                {
                    string tableName = (string)row[2];
                    tables.Add(tableName);
                }
            }
            return tables;
        }

        /// <summary>
        /// Execute query and Get column list
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="connection">Acccess database</param>
        /// <param name="transaction">transaction</param>
        /// <returns>column list</returns>
        public static System.Collections.Generic.List<string> GetColumnNames(string table, System.Data.OleDb.OleDbConnection connection, System.Data.OleDb.OleDbTransaction transaction = null)
        {
            // A connection that is a provider equal to BF() or containing Bf() never gets the BH()
            // prefix; otherwise BG() and Bg() do. If the connection has a pending transaction, the
            // command needs that transaction or ADO.NET rejects it, and the catch below then
            // returns an empty list.
            System.Collections.Generic.List<string> columns = new System.Collections.Generic.List<string>();

            //Query
            string query = Localization.Messages.BE() + table + Localization.Messages.Be();
            if (connection.Provider != Localization.Messages.BF() && !connection.Provider.Contains(Localization.Messages.Bf()))
            {
                if (connection.Provider == Localization.Messages.BG() || connection.Provider == Localization.Messages.Bg())
                {
                    query = Localization.Messages.BH() + query;
                }
            }

            System.Data.OleDb.OleDbCommand command;
            if (transaction == null) { command = new System.Data.OleDb.OleDbCommand(query, connection); }
            else { command = new System.Data.OleDb.OleDbCommand(query, connection, transaction); }

            try
            {
                // SchemaOnly returns the column metadata without fetching rows. Column 0 of the
                // schema table is the column name.
                System.Data.OleDb.OleDbDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SchemaOnly);
                reader.Read();
                System.Data.DataTable tableSchema = reader.GetSchemaTable();
                foreach (System.Data.DataRow columnRow in tableSchema.Rows)
                {
                    string columnName = (string)columnRow[0];
                    columns.Add(columnName);
                }
                reader.Close();
                reader.Dispose();
            }
            catch (Exception)
            {
                //Architecture    : Continue on Error (Like Visual Basic)      
            }
            // Any error is swallowed, so the list may be partial or empty instead of an exception.
            return columns;
        }

        /// <summary>
        /// Check if a table exist in the Access Database
        /// </summary>
        /// <param name="connection">Acccess database</param>
        /// <param name="table">Table name</param>
        public static bool TableExists(System.Data.OleDb.OleDbConnection connection, string table)
        {
            // The fourth restriction value filters the rows to table type Bd() before the name
            // comparison.
            System.Data.DataTable accessTables = connection.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, new object[] { null, null, null, Localization.Messages.Bd() });
            table = table.ToUpper();//Table name are not case sensitive in MS Access 2002-2003

            foreach (System.Data.DataRow row in accessTables.Rows)
            {
                if (row[Localization.Messages.Bh()].ToString().ToUpper() == table)
                {
                    return true;
                }
            }
            //No match found
            return false;
        }

        /// <summary>
        ///  Delete the rows of a table in access Database
        /// </summary>
        /// <param name="connection">Acccess database</param>
        /// <param name="transaction">Transaction</param>
        /// <param name="table">Table name</param>
        /// <param name="condition">Text after the table name, such as a WHERE clause; none deletes every row</param>
        public static void DeleteRows(System.Data.OleDb.OleDbConnection connection, System.Data.OleDb.OleDbTransaction transaction, string table, string condition = null)
        {
            // Builds prefix + BI() + table + Bi() + condition and runs it in the given
            // transaction, so the change only lasts if that transaction commits.
            string prefix = Localization.Messages.b();
            if (connection.Provider == Localization.Messages.BG() || connection.Provider == Localization.Messages.Bg())
            {
                prefix = Localization.Messages.BH();
            }
            // A null condition becomes b().
            if (condition == null) condition = Localization.Messages.b();
            System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand(Localization.Messages.b(), connection, transaction);
            string query = prefix + Localization.Messages.BI() + table + Localization.Messages.Bi() + condition;
            command.CommandText = query;
            command.ExecuteNonQuery();
        }

        /// <summary>
        ///  Add a new column in a table of access database
        /// </summary>
        /// <param name="connection">Acccess database</param>
        /// <param name="table">Table name</param>
        /// <param name="column">Column name</param>
        /// <param name="columnType">Column type</param>
        /// <param name="transaction">transaction</param>
        public static void AddColumn(System.Data.OleDb.OleDbConnection connection, string table, string column, string columnType = "Text", System.Data.OleDb.OleDbTransaction transaction = null)
        {
            // Appends column and columnType to the table with one command; columnType is "Text"
            // when omitted. Without a transaction it runs outside any transaction, which ADO.NET
            // rejects while the connection has a pending one.
            string prefix = Localization.Messages.b();
            if (connection.Provider == Localization.Messages.BG() || connection.Provider == Localization.Messages.Bg())
            {
                prefix = Localization.Messages.BH();
            }
            string query = prefix + Localization.Messages.BJ() + table + Localization.Messages.Bj() + column + Localization.Messages.BK() + columnType;
            System.Data.OleDb.OleDbCommand command;
            if (transaction == null) { command = new System.Data.OleDb.OleDbCommand(query, connection); }
            else { command = new System.Data.OleDb.OleDbCommand(query, connection, transaction); }

            command.ExecuteNonQuery();
            command.Dispose();
        }

        /// <summary>
        /// Change a column of an access database table
        /// </summary>
        /// <param name="connection">Acccess database</param>
        /// <param name="table">Table name</param>
        /// <param name="column">Column name</param>
        /// <param name="value">Column value</param>
        /// <param name="transaction">transaction</param>
        public static void AlterColumn(System.Data.OleDb.OleDbConnection connection, string table, string column, string value, System.Data.OleDb.OleDbTransaction transaction = null)
        {
            string prefix = Localization.Messages.b();
            if (connection.Provider == Localization.Messages.BG() || connection.Provider == Localization.Messages.Bg())
            {
                prefix = Localization.Messages.BH();
            }

            // table, column and value go into the SQL text unchanged, between BQ(), al(), Bq() and
            // BR().
            string query = prefix + Localization.Messages.BQ() + table + Localization.Messages.al() + column + Localization.Messages.Bq() + value + Localization.Messages.BR();

            System.Data.OleDb.OleDbCommand command;
            if (transaction == null) { command = new System.Data.OleDb.OleDbCommand(query, connection); }
            else { command = new System.Data.OleDb.OleDbCommand(query, connection, transaction); }

            command.ExecuteNonQuery();
            command.Dispose();
        }

        /// <summary>
        /// Get DBLink information from Access
        /// </summary>
        /// <param name="table">dt</param>
        /// <param name="connection">Acccess database</param>
        /// <param name="orderBy">Order clause</param>
        public static void LoadTable(ref System.Data.DataTable table, System.Data.OleDb.OleDbConnection connection, string orderBy = " ORDER BY DBConnection")
        {
            // The ref argument is always replaced. A separate transaction is begun for the read
            // and always rolled back in finally, because nothing is written.
            table = new System.Data.DataTable();

            System.Data.OleDb.OleDbTransaction transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);

            string query = null;
            // With the default orderBy the query ends " ORDER BY DBConnection"; SyncMappingStore
            // passes b() instead.
            query = Localization.Messages.Br() + orderBy;
            if (connection.Provider == Localization.Messages.BG() || connection.Provider == Localization.Messages.Bg())
            {
                query = Localization.Messages.BH() + query;
            }

            System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand(query, connection, transaction);
            try
            {
                // DataTable.Load moves to the next result set after each one and closes the reader
                // after the last, so the loop ends once every result set is loaded.
                System.Data.OleDb.OleDbDataReader myReader = command.ExecuteReader();
                while (!myReader.IsClosed)
                {
                    // automatically handle the OleDbDataReader and populate DataTable
                    table.Load(myReader);
                }
                myReader.Close();
                myReader.Dispose();
            }
            catch (Exception)
            {
                //Silently absorbeb and return partialdatagrid
            }
            finally
            {
                transaction.Rollback();
                transaction.Dispose();
            }
        }
    }
}

namespace SyncTool
{
    /// <summary>
    /// Holds every mapping row of the current session in memory and can write the whole list back.
    /// </summary>
    class SyncMappingStore
    {
        /// <summary>
        /// The rows most recently read by the constructor.
        /// </summary>
        System.Data.DataTable table;
        /// <summary>
        /// In the order LoadTable returned the rows. Duplicates are kept, only flagged, and
        /// SaveMappings writes them too.
        /// </summary>
        public System.Collections.Generic.List<SyncItem> Mappings;

        /// <summary>
        /// Constructor
        /// Load Database Content in Mappings
        /// </summary>
        public SyncMappingStore()
        {
            //Open database connection of the current session
            ConnectionScope scope;
            scope = default(ConnectionScope);
            // A struct copy: it shares the session's connection and transaction objects.
            scope = FENROTOR.AcDbMgd.AcDbCommands.currentSession.Connection;
            Mappings = new System.Collections.Generic.List<SyncItem>();

            DatabaseHelper.LoadTable(ref table, scope.Connection, Localization.Messages.b());

            // Each new row is compared with every row already added. For rows A, B and C where C
            // has A's MatchKey, only C gets IsDuplicate.
            foreach (System.Data.DataRow row in table.Rows)
            {
                SyncItem DbLink = new SyncItem();
                DbLink.Load(row, false);

                //Check for Duplicate Match
                foreach (SyncItem link in Mappings)
                {
                    if (link.MatchKey() == DbLink.MatchKey())
                    {
                        DbLink.IsDuplicate = true;
                    }
                }
                Mappings.Add(DbLink);
            }
        }

        /// <summary>
        /// Save the mappings into Access Database
        /// </summary>
        public void SaveMappings()
        {
            /*A failed insert stops the save: nothing is committed and the error goes to the caller
             */

            ConnectionScope scope = FENROTOR.AcDbMgd.AcDbCommands.currentSession.Connection;
            // A committed or rolled-back transaction reports a null Connection, and a new one is
            // then begun. Only this local copy receives it, not the session's own scope.
            if (scope.Transaction.Connection == null)
            {
                scope.Transaction = scope.Connection.BeginTransaction();
            }
            // Leaving the using block disposes the transaction, which rolls back everything here
            // unless Commit has already run.
            using (scope.Transaction)
            {
                string prefix = Localization.Messages.b();
                if (scope.Connection.Provider == Localization.Messages.BG() || scope.Connection.Provider == Localization.Messages.Bg())
                {
                    prefix = Localization.Messages.BH();
                }

                // With no condition, DeleteRows uses b() as the text after the table name. The
                // rows are then re-inserted from Mappings, so with an empty list the table ends up
                // cleared once this commits.
                DatabaseHelper.DeleteRows(scope.Connection, scope.Transaction, Localization.Messages.BS());

                // One command is reused for every row and the parameters are cleared each time.
                // OLE DB binds parameters by position, so the order of the AddWithValue calls has
                // to match the placeholders in Bs().
                System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand(Localization.Messages.b(), scope.Connection, scope.Transaction);

                foreach (SyncItem item in Mappings)
                {
                    // The key field joins Database, Table and Column with ag(), the same separator
                    // MatchKey uses.
                    string keys = item.Database + Localization.Messages.ag() + item.Table + Localization.Messages.ag() + item.Column;
                    string direction = SyncItem.DirectionToText(item.Direction);
                    string query = prefix + Localization.Messages.Bs();

                    command.CommandText = query;
                    command.Parameters.Clear();
                    // A null BlockName or AttributeTag is sent as b().
                    command.Parameters.AddWithValue(Localization.Messages.aB(), item.BlockName ?? Localization.Messages.b());
                    command.Parameters.AddWithValue(Localization.Messages.aC(), item.AttributeTag ?? Localization.Messages.b());
                    command.Parameters.AddWithValue(Localization.Messages.aa(), keys);
                    command.Parameters.AddWithValue(Localization.Messages.ac(), direction);
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        //Not committed: disposing the transaction rolls the save back
                        throw;
                    }
                }
                command.Dispose();

                //Operation successful
                scope.Transaction.Commit();
            }
        }
    }
}


namespace SyncTool
{
    /// <summary>
    /// One database file: its table names, each table's columns, and any columns queued for
    /// creation.
    /// </summary>
    class AccessDatabaseFile
    {
        public string FilePath;
        public string Name;
        public string DataSource;
        public string FileName;
        /// <summary>
        /// Keys are table names as the schema returned them, and lookups upper-case both sides. A
        /// column stored with the ag() prefix is queued for ApplyColumnChanges.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> TableColumns;
        /// <summary>
        /// Opened by the constructor and again by ApplyColumnChanges. LoadTableNames and
        /// LoadColumns use it only while the constructor holds it open.
        /// </summary>
        ConnectionScope scope;
        /// <summary>
        /// Collects LoadColumns failures, shown together in one message box at the end of the
        /// constructor.
        /// </summary>
        System.Text.StringBuilder errors;

        /// <summary>
        /// Append column to table,
        /// marked as attribute.
        /// </summary>
        public void AddColumnToTable(string column, string table)
        {
            // Finds the table ignoring case. An unknown table changes nothing.
            System.Collections.Generic.List<string> columns = null;
            table = table.ToUpper();
            foreach (string key in TableColumns.Keys)
            {
                if (key.ToUpper() == table)
                {
                    columns = TableColumns[key];
                    break;
                }
            }
            if (columns == null)
            {
                return;//No match found
            }

            bool exists = false;
            // The marker is built before column is upper-cased, so the queued name keeps the
            // caller's case.
            string marked = Localization.Messages.ag() + column;
            column = column.ToUpper();
            foreach (string existing in columns)
            {
                // A column already present, plain or queued, in any case, is not added again. For
                // example, with "QTY" present, adding "qty" changes nothing.
                if (existing.ToUpper() == column || existing.ToUpper() == marked.ToUpper())
                {
                    exists = true;//Exist already.
                    break;
                }
            }
            if (!exists)
            {
                columns.Add(marked);
            }
        }

        /// <summary>
        /// Create Column and Add Attribute Value in DB
        /// </summary>
        public void ApplyColumnChanges()
        {
            //Are there attribute to add?
            //no: no need to continue.
            bool found = false;
            // The first pass only looks for any queued column, so no connection is opened when
            // there is nothing to add. Its break leaves only the inner loop.
            string messages;
            foreach (string table in TableColumns.Keys)
            {
                foreach (string column in TableColumns[table])
                {
                    if (column.StartsWith(Localization.Messages.ag()))
                    {
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                return;
            }

            //Prepare for transaction
            scope = default(ConnectionScope);
            // No folder is passed, so FilePath, the full path given to the constructor, is opened
            // as it is.
            scope.Open(FilePath);
            messages = Localization.Messages.b();
            // Both using blocks dispose the transaction before the connection.
            using (scope.Connection)
            {
                using (scope.Transaction)
                {
                    foreach (string table in TableColumns.Keys)
                    {
                        foreach (string column in TableColumns[table])
                        {
                            if (column.StartsWith(Localization.Messages.ag()))
                            {
                                string columnName = column.Substring(1);
                                try
                                {
                                    // Each queued column is added with type BU() on its own table.
                                    // A failure is recorded and the loop moves on, and the Commit
                                    // below keeps the columns that were added.
                                    DatabaseHelper.AddColumn(scope.Connection, table, columnName, Localization.Messages.BU(), scope.Transaction);
                                }
                                catch (Exception Ex)
                                {
                                    messages = messages + Localization.Messages.c() + columnName + Localization.Messages.Bu() + Ex.Message;
                                    continue;
                                }
                            }
                        }
                    }
                    //Result is succesfull.
                    scope.Transaction.Commit();
                }
            }
            // messages starts as b() and only grows when an add throws, so any difference means at
            // least one failure.
            if (messages != Localization.Messages.b())
            {
                System.Windows.Forms.MessageBox.Show(Localization.Messages.BV() + messages, Localization.Messages.Bv());
            }
        }

        /// <summary>
        /// Constructor
        /// Load Db
        /// </summary>
        public AccessDatabaseFile(string path)
        {
            // The file is opened only for this constructor. If it is missing, Open returns false
            // and reading DataSource throws NullReferenceException, which LoadDatabases reports.
            errors = new System.Text.StringBuilder();
            FilePath = path;
            Name = System.IO.Path.GetFileNameWithoutExtension(FilePath);
            scope = default(ConnectionScope);
            scope.Open(FilePath);
            using (scope.Connection)
            {
                using (scope.Transaction)
                {
                    DataSource = scope.Connection.DataSource;
                    FileName = System.IO.Path.GetFileName(DataSource);
                    //Get all tables
                    System.Collections.Generic.List<string> tables = null;
                    LoadTableNames(ref tables);
                    // Created after the table list is read and before LoadColumns, which adds to
                    // it.
                    TableColumns = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
                    foreach (string table in tables)
                    {
                        // Tables whose upper-cased name starts with BW() are not loaded.
                        if (!table.ToUpper().StartsWith(Localization.Messages.BW()))
                        {
                            LoadColumns(table);
                        }
                    }
                }
            }
            // The transaction and connection are already disposed here, and nothing was written,
            // so the rollback loses nothing.
            if (errors.Length > 0)
            {
                System.Windows.Forms.MessageBox.Show(errors.ToString());
            }
        }

        /// <summary>
        /// Get tables of Db
        /// </summary>
        public void LoadTableNames(ref System.Collections.Generic.List<string> tables)
        {
            //Getting the list of tables in that database
            tables = DatabaseHelper.GetTableNames(scope.Connection);
        }

        /// <summary>
        /// Passes the scope's transaction because the connection has one pending. A failing query
        /// in GetColumnNames gives an empty list, not an error, so that table is stored with no
        /// columns.
        /// </summary>
        public void LoadColumns(string table)
        {
            //Getting the list of columns in table
            try
            {
                System.Collections.Generic.List<string> columns = DatabaseHelper.GetColumnNames(table, scope.Connection, scope.Transaction);
                //Remove columns related to Access default column
                System.Collections.Generic.List<string> defaults = new System.Collections.Generic.List<string>(new string[] { Localization.Messages.Bw(), Localization.Messages.BX(), Localization.Messages.Bx(), Localization.Messages.BY(), Localization.Messages.By(), Localization.Messages.BZ() });
                System.Collections.Generic.List<string> toRemove = new System.Collections.Generic.List<string>();
                foreach (string columnName in columns)
                {
                    // Column names are upper-cased before the check, so only upper-case entries in
                    // the list match.
                    if (defaults.Contains(columnName.ToUpper()))
                    {
                        toRemove.Add(columnName);
                    }
                }
                // Columns are removed after the enumeration, because removing them during it would
                // throw. Remove drops only the first matching name.
                for (int index = 0; index <= toRemove.Count - 1; index++)
                {
                    columns.Remove(toRemove[index]);
                }
                //Save tablename and all his column
                TableColumns.Add(table, columns);
            }
            catch (Exception ex)
            {
                // Any exception here, including a table name already in TableColumns, is recorded,
                // and that table gets no entry.
                errors.Append(Localization.Messages.Bz() + table + Localization.Messages.bA() + FileName + Localization.Messages.ba() + ex.Message + System.Environment.NewLine);
            }
        }
    }
}
