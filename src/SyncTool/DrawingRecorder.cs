/*
 * Decides whether the active drawing is registered in an OLE DB data source, and registers it on
 * request. The constructor does nothing else for read-only or unnamed drawings. Otherwise it
 * resolves the shared profile folder, reads the block settings and calls Initialize. Initialize
 * opens a ConnectionScope for TargetName, sets the load flags and, when the open succeeds, queries
 * for the drawing's record. Save inserts the drawing's name when no record was found at load time,
 * then closes the connection, so Reload must run before the connection is used again. Outcomes are
 * written to the editor, and database failures are also shown in a message box.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using PELREDEX_AutoCAD;
using System.Windows.Forms;
using System.Data.OleDb;

namespace SyncTool
{
    class DrawingRecorder
    {
        public readonly Document ActiveDocument;
        public readonly Database DocumentDatabase;
        /// <summary>
        /// Static, so it is resolved once by the first recorder built for a writable named drawing
        /// and shared by all later ones.
        /// </summary>
        public static string ConfigFilePath;
        public readonly bool DocumentReadOnly;
        public readonly bool DrawingUnnamed;
        /// <summary>
        /// True when Open returned false; LoadError is set instead when Open threw.
        /// </summary>
        public bool LoadFailed;
        public bool LoadError;
        /// <summary>
        /// Set only by a successful query in Initialize; Save skips all work while it is true.
        /// </summary>
        public bool RecordExists;
        /// <summary>
        /// True only when the data source opened without failing or throwing.
        /// </summary>
        public bool isDwg;
        public ConnectionScope Connection;
        /// <summary>
        /// Name of the data source to open; it is replaced from the block settings in the
        /// constructor and by Reload.
        /// </summary>
        public string TargetName = Constants.defaultText;
        /// <summary>
        /// Both options default to 1 and keep that value only for read-only or unnamed drawings,
        /// because for those the constructor returns before reading the settings.
        /// </summary>
        public readonly int SaveAllBlock = 1;
        public readonly int SyncOnOpen = 1;

        public DrawingRecorder(Document document, ErrorLogger err)
        {

            this.ActiveDocument = document;
            this.DocumentDatabase = this.ActiveDocument.Database;

            // Read-only and unnamed drawings return here with no connection opened, so Connection
            // is never set and RecordExists stays false.
            if (this.ActiveDocument.IsReadOnly)
            {
                this.DocumentReadOnly = true;
                this.ActiveDocument.Editor.WriteMessage(Constants.readOnlyMessage);
                return;
            }

            if (!this.ActiveDocument.IsNamedDrawing)
            {
                this.DrawingUnnamed = true;
                this.ActiveDocument.Editor.WriteMessage(Constants.unnamedMessage);
                return;
            }

            if (DrawingRecorder.ConfigFilePath == null)
            {
                DrawingRecorder.ConfigFilePath = DatabaseHelper.GetProfileFolder();
            }

            // Overwrites the field initialisers for the two options and target name; the readonly
            // options can be set here only because this is the constructor.
            DatabaseHelper.ReadBlockSettings(out this.SyncOnOpen,
                        out this.SaveAllBlock,
                        out this.TargetName,
                        null);

            this.Initialize(err);

        }

        /// <summary>
        /// Switches to another data source and repeats the full load. A null logger is replaced
        /// inside Initialize.
        /// </summary>
        public void Reload(string dataSourceName, ErrorLogger err = null)
        {

            this.TargetName = dataSourceName;

            this.Initialize(err);

        }

        private void Initialize(ErrorLogger err = null)
        {

            // Releases any connection from an earlier load. Failures are ignored, including the
            // case where no scope exists yet on the first call.
            try
            {
                if (this.Connection.Connection != null)
                {
                    this.Connection.Connection.Dispose();
                }
            }
            catch
            {
            }

            if (err == null)
            {
                err = new ErrorLogger();
            }

            // A fresh scope and fresh flags each time, so LoadFailed, LoadError and RecordExists
            // reflect only this load.
            this.Connection = new ConnectionScope();
            this.LoadFailed = false;
            this.LoadError = false;
            this.RecordExists = false;

            try
            {

                // A false result and an exception are kept apart. The first sets LoadFailed and
                // the second sets LoadError, and each leads to its own editor message below.
                if (!this.Connection.Open(this.TargetName, ConfigFilePath))
                {
                    this.LoadFailed = true;
                }

            }
            catch (System.Exception)
            {
                this.LoadError = true;
            }

            try
            {
                // The scope's own transaction is disposed, and any failure is ignored. QueryRecord
                // and Save then begin their own transactions on the same connection.
                this.Connection.Transaction.Dispose();
            }
            catch
            {
            }

            this.ActiveDocument.Editor.WriteMessage(Constants.profileFolderLabel + DrawingRecorder.ConfigFilePath + Constants.dot);
            this.ActiveDocument.Editor.WriteMessage(Constants.dataSourceLabel + this.TargetName + Constants.dot);

            this.isDwg = !this.LoadFailed && !this.LoadError;
            if (this.LoadFailed)
            {
                this.ActiveDocument.Editor.WriteMessage(Constants.dataSourceNotFoundMessage);
                return;
            }

            if (this.LoadError)
            {
                this.ActiveDocument.Editor.WriteMessage(Constants.dataSourceNotOpenedMessage);
                return;
            }

            // Reached only when the connection opened. A query that throws is logged inside
            // QueryRecord and counts as not registered.
            this.RecordExists = this.QueryRecord(err);

            if (this.RecordExists)
            {
                this.ActiveDocument.Editor.WriteMessage(Constants.registeredMessage);
            }
            else
            {
                this.ActiveDocument.Editor.WriteMessage(Constants.notRegisteredMessage);
            }

        }

        /// <summary>
        /// Looks up the active document's name in the data source inside a ReadCommitted
        /// transaction that is always rolled back. It returns true only if the query returns at
        /// least one row. Errors are logged and shown, and false is returned.
        /// </summary>
        private bool QueryRecord(ErrorLogger err)
        {

            bool recordFound = false;

            OleDbTransaction dbt = this.Connection.Connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);

            string sqlCommand = null;

            //Accept old and slightly new versions
            if (this.Connection.Connection.Provider == Constants.jetProvider || this.Connection.Connection.Provider.Contains(Constants.aceProvider))
            {
                // The name is placed in a quoted literal, and every quote in it is doubled. A name
                // containing one quote therefore goes in with two. The Jet/ACE branch and the SQL
                // Server branch build the same text.
                sqlCommand = Constants.selectDrawingSql + this.ActiveDocument.Name.Replace(Constants.sqlQuote, Constants.sqlQuoteEscaped) + Constants.sqlQuote;
            }
            else if (this.Connection.Connection.Provider == Constants.sqlServerProvider || this.Connection.Connection.Provider == Constants.sqlNativeClientProvider)
            {
                sqlCommand = Constants.selectDrawingSql + this.ActiveDocument.Name.Replace(Constants.sqlQuote, Constants.sqlQuoteEscaped) + Constants.sqlQuote;
            }

            OleDbCommand odbc2 = new OleDbCommand(sqlCommand, this.Connection.Connection, dbt);

            try
            {
                OleDbDataReader dbrecords = odbc2.ExecuteReader();

                if (dbrecords.HasRows)
                {
                    recordFound = true;

                }
                else
                {
                    this.ActiveDocument.Editor.WriteMessage(Constants.notInDataSourceMessage);
                }

                dbrecords.Close();
                dbrecords.Dispose();

            }

            catch (System.Exception dbError)
            {

                err.LogException(dbError, Constants.recorderSource, Constants.readRegisterContext);

                MessageBox.Show(Constants.dataSourceErrorMessage + dbError.Message + Constants.dataSourceLabel + this.TargetName + Constants.errorDrawingLabel + this.ActiveDocument.Name, Constants.readErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
            finally
            {
                //Rollback the transaction as this is a read only extraction
                dbt.Rollback();
                // The reader is closed before this point on success; the transaction and command
                // are released here whether the query succeeded or threw.
                dbt.Dispose();

                odbc2.Cancel();
                odbc2.Dispose();
            }

            return recordFound;

        }

        /// <summary>
        /// Re-checks the record inside its own transaction. If a row exists, it rolls back and
        /// reports the drawing as already registered. Otherwise it switches the same command to the
        /// parameterised insert and commits. The finally block always closes and disposes the
        /// connection.
        /// </summary>
        public void Save(ErrorLogger err)
        {

            // The check at load time found the record, so nothing is queried or written and the
            // connection stays open.
            if (this.RecordExists)
            {
                return;
            }

            this.ActiveDocument.Editor.WriteMessage(Constants.profileFolderLabel + DrawingRecorder.ConfigFilePath + Constants.dot);

            OleDbTransaction dbt = this.Connection.Connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);

            string sqlCommand = null;

            //Accept old and slightly new versions
            if (this.Connection.Connection.Provider == Constants.jetProvider || this.Connection.Connection.Provider.Contains(Constants.aceProvider))
            {
                sqlCommand = Constants.selectDrawingSql + this.ActiveDocument.Name.Replace(Constants.sqlQuote, Constants.sqlQuoteEscaped) + Constants.sqlQuote;
            }
            else if (this.Connection.Connection.Provider == Constants.sqlServerProvider || this.Connection.Connection.Provider == Constants.sqlNativeClientProvider)
            {
                sqlCommand = Constants.selectDrawingSql + this.ActiveDocument.Name.Replace(Constants.sqlQuote, Constants.sqlQuoteEscaped) + Constants.sqlQuote;
            }

            ActiveDocument.Editor.WriteMessage(Constants.registeringLabel + this.TargetName + Constants.dot);
            ActiveDocument.Editor.WriteMessage(Constants.fileLabel + this.Connection.Connection.DataSource + Constants.databaseLabel + this.Connection.Connection.Database + Constants.dot);

            OleDbCommand odbc2 = new OleDbCommand(sqlCommand, this.Connection.Connection, dbt);

            try
            {
                OleDbDataReader dbrecords = odbc2.ExecuteReader();

                // Another session may have registered the drawing since the load, so the select is
                // repeated here rather than relying on RecordExists alone.
                if (dbrecords.HasRows)
                {

                    dbrecords.Close();
                    dbrecords.Dispose();

                    //Then end the transaction
                    //Rollback the transaction as this is a read only extraction
                    dbt.Rollback();

                    ActiveDocument.Editor.WriteMessage(Constants.alreadyRegisteredMessage);

                }

                else
                {

                    dbrecords.Close();

                    dbrecords.Dispose();

                    // The command keeps its connection and transaction, so the insert runs in the
                    // same transaction as the select that just found no row.
                    sqlCommand = Constants.insertDrawingSql;

                    odbc2.CommandText = sqlCommand;

                    odbc2.Parameters.AddWithValue(Constants.drawingNameParameter, this.ActiveDocument.Name);

                    // Failures are rethrown by ExecuteCommand and caught below, so Commit runs
                    // only after the insert succeeds.
                    err.ExecuteCommand(odbc2);

                    dbt.Commit();

                    ActiveDocument.Editor.WriteMessage(Constants.registeredNowMessage);

                }

                return;

            }

            catch (System.Exception updateError)
            {

                err.LogException(updateError, Constants.recorderSource, Constants.registerContext);

                MessageBox.Show(Constants.dataSourceErrorMessage + updateError.Message + Constants.dataSourceLabel + this.TargetName + Constants.errorDrawingLabel + this.ActiveDocument.Name, Constants.registerErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return;

            }

            finally
            {

                dbt.Dispose();
                odbc2.Cancel();
                odbc2.Dispose();
                // The connection is closed on every path, so after Save any query or another Save
                // needs a Reload first.
                this.Connection.Connection.Close();
                this.Connection.Connection.Dispose();

            }

        }

    }
}
