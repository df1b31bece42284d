/*
 * Records errors for the SyncTool code: each message is appended to a file in the parent folder of
 * the user's temp folder, kept in memory, counted and echoed to the AutoCAD editor. ExecuteCommand
 * runs a non-query command and prints the failing SQL only when a registry debug switch allows it,
 * then rethrows. The switch is read from the current user's registry once per instance.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using PELREDEX_AutoCAD;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Data.OleDb;
using System.IO;

namespace SyncTool
{
    class ErrorLogger
    {

        /// <summary>
        /// -1 means not read yet, and any nonzero value enables the debug output.
        /// </summary>
        private int debugSwitch = -1;
        private StringBuilder errMsg = new StringBuilder();
        /// <summary>
        /// Counts the calls to LogError on this instance; messages written through WriteDebug are
        /// not counted.
        /// </summary>
        public int ErrorCount;

        private void WriteDebug(string msg)
        {
            //Read our registry switch
            if (this.debugSwitch < 0)
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(Constants.registryKeyPath);
                // If the key is missing, or the value is not an int so the cast throws, the switch
                // stays -1. That -1 passes the != 0 test below, so messages are shown, and the
                // registry is read again on the next call.
                if (rk != null)
                {
                    try
                    {
                        this.debugSwitch = (int)rk.GetValue(Constants.debugMessagesValueName, 0);
                    }
                    catch
                    {

                    }
                    rk.Close();

                }
            }

            //Only display messages if enabled
            if (this.debugSwitch != 0)
            {
                Commons1.ThisEditor().WriteMessage(msg);
            }
        }

        public void LogException(System.Exception exception, string source, string text)
        {

            this.LogError(exception.Message, source, text);

        }

        public void LogError(string error, string source, string text)
        {

            string filePath = System.IO.Path.GetTempPath();

            //Get the dir off the camp fire
            filePath = filePath.Substring(0, filePath.LastIndexOf('\\'));

            string message = error + Constants.sourceSeparator + source + Constants.contextSeparator + text;

            // Every message logged on this instance is kept here for the logger's whole lifetime.
            this.errMsg.Append(message + System.Environment.NewLine);

            this.AppendToFile(message, filePath + Constants.fenrotorFile);

            this.ErrorCount++;

            //But notify the user
            Commons1.ThisEditor().WriteMessage(Constants.errorLabel + message + Constants.dot);

        }

        //Reduce redundant code and misspeling
        public void ExecuteCommand(OleDbCommand dbc)
        {

            // The SQL text is printed only when the debug switch allows it. The exception still
            // reaches the caller, whose catch logs it and whose finally cleans up.
            try
            {

                dbc.ExecuteNonQuery();

            }
            catch (System.Exception dbError)
            {

                string curSqlQerr = Constants.failedSqlLabel + dbc.CommandText + Constants.sqlErrorSeparator +
                 dbError.Message + Constants.sqlErrorEnd;

                this.WriteDebug(curSqlQerr);

                throw dbError;

            }

        }

        /// <summary>
        /// Write failures are swallowed so logging never throws into the caller; the writer is
        /// closed even if WriteLine fails.
        /// </summary>
        public void AppendToFile(string msg, string filePath)
        {

            try
            {

                StreamWriter writer = null;

                // An existing log file is added to, and a missing one is created, so messages
                // build up across sessions.
                if (System.IO.File.Exists(filePath))
                {
                    writer = System.IO.File.AppendText(filePath);
                }

                else
                {
                    writer = System.IO.File.CreateText(filePath);
                }

                using (writer)
                {
                    writer.WriteLine(msg);

                    writer.Flush();

                    writer.Close();
                }

            }

            catch (System.Exception debugError)
            {

                debugError.ToString();

            }

        }

    }

}
