/*
 * Connects AutoCAD drawings to an external attribute-sync backend through commands and document
 * events. Initialize subscribes to document creation and destruction and stores the license result
 * in regOK. Each command checks that result and, in most cases, the AutoCAD version. Sync work
 * runs through a short-lived AttributeSyncService that BeginDrawing binds to one document.
 * Per-drawing settings are read through the static currentSession, which GetThisAcDb_Drawing
 * replaces and ReleaseSession clears. A drawing that is synced or configured gets its name put in
 * modifingDocList and a BeginSave handler that exports again on save; DocumentToBeDestroyed undoes
 * both and purges that drawing's ids from editedBrefIds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyncTool;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;
using Autodesk.AutoCAD.GraphicsInterface;
namespace FENROTOR.AcDbMgd
{
    /// <summary>
    /// The command methods are instance members, but every field they touch is static, so all
    /// documents and all command calls share one session, one pair of lists and one license flag.
    /// </summary>
    public class AcDbCommands : IDisposable
    {
        /// <summary>
        /// Holds the settings of the drawing last loaded by GetThisAcDb_Drawing. It is null after
        /// ReleaseSession, and also when the DrawingRecorder constructor threw.
        /// </summary>
        internal static SyncTool.DrawingRecorder currentSession;

        public AcDbCommands() { }
        public void Dispose() { }

        /// <summary>
        /// Reads a value under the current user's registry key. A missing key, a missing value (the
        /// default is 1) or any exception, including a value that is not an int, all give true;
        /// only a stored 0 gives false.
        /// </summary>
        static bool getEndUpdateFlag()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Localization.Messages.RegistryKeyPath()))
                {
                    if (rk != null)
                    {
                        return ((int)rk.GetValue(Localization.Messages.EndUpdateValueName(), 1) != 0);
                    }
                }
            }
            catch { }
            return true;
        }


        public struct SSTBlockInfo
        {
            public string blockName;
            public string parentBlockName;
            public string blockHandle;
            public string parentBlockHandle;
        }
        public static List<SSTBlockInfo> SstBlocks = new List<SSTBlockInfo>();

        static string _Caption = Localization.Messages.Caption();
        /// <summary>
        /// Holds ObjectIds from any open document; modifingStatus reports its Count and
        /// CloseThisOpenedBlockRef removes a document's ids when that document closes.
        /// </summary>
        public static ArrayList editedBrefIds = new ArrayList();
        /// <summary>
        /// Names (doc.Name) of the documents whose Database has Database_BeginSave attached.
        /// addCallback adds a name and DocumentToBeDestroyed removes it, so the name doubles as the
        /// guard against attaching the handler twice.
        /// </summary>
        static ArrayList modifingDocList = new ArrayList();
        /// <summary>
        /// Set only in Initialize from the license check; every command and event handler tests it
        /// before doing any work.
        /// </summary>
        public static bool regOK = false;
        static SyncTool.ErrorLogger _errorLogger = new SyncTool.ErrorLogger();

        //---------------------------------------
        public static void Terminate()
        {
            try
            {
                // Removing a newly built delegate detaches the handler added in Initialize,
                // because delegates compare equal when they point to the same static method.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= new DocumentCollectionEventHandler(DocumentManager_DocumentCreated);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= new DocumentCollectionEventHandler(DocumentManager_DocumentToBeDestroyed);
                // After this, anything that reads editedBrefIds (modifingStatus,
                // CloseThisOpenedBlockRef) would hit null, so Terminate must be the last call into
                // this class.
                editedBrefIds = null;
            }
            catch (Exception e)
            {
                _errorLogger.LogException(e, Localization.Messages.LogSource(), Localization.Messages.TerminateContext());
                MessageBox.Show(Localization.Messages.TerminateErrorMessage() + e?.ToString(), _Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        //-----------------------------------------
        public static void Initialize()
        {
            // No drawing may be open at load; the messages are then skipped.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;

            // The events are subscribed before the license is checked, so the handlers also run
            // when the license fails; they then only print NotRegistered.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += new DocumentCollectionEventHandler(DocumentManager_DocumentCreated);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += new DocumentCollectionEventHandler(DocumentManager_DocumentToBeDestroyed);

            }
            catch (Exception ex)
            {
                _errorLogger.LogException(ex, Localization.Messages.LogSource(), Localization.Messages.InitializeContext());
                MessageBox.Show(Localization.Messages.InitializeErrorMessage() + ex?.ToString(), _Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // ed is null when no document is open, and the catch swallows the resulting exception.
            try
            {
                ed.WriteMessage(Localization.Messages.LoadedMessage());
            }
            catch { }

            // The license is checked only here, so regOK keeps this value for the rest of the
            // session.
            regOK = StartUp_Class_1.IsLicenseValid();
            if (regOK)
            {
                // When the license is valid, the document that is active at load is synced right
                // away through addLogRecord.
                addLogRecord(Localization.Messages.InitializeContext());
            }
            else
            {
                ed?.WriteMessage(Localization.Messages.NotRegistered());
            }

        }

        /// <summary>
        /// Parses the first four characters of the system variable as a number. For example,
        /// "24.3…" gives 24.3, which is at most 26 and passes; "27.1…" fails. A prefix that does
        /// not parse also returns false.
        /// </summary>
        public static bool ValidCadVersion(double maxversion)
        {
            bool r = false;
            object osIn = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(Localization.Messages.CadVersionVariable());
            if (osIn != null)
            {
                if (double.TryParse(osIn.ToString().Substring(0, 4), out double r1))
                    if (r1 <= maxversion)
                        r = true;
            }
            return r;
        }

        //-----------------------------------------
        [Autodesk.AutoCAD.Runtime.CommandMethod("AcDbOut")]
        public void AcDbOut()
        {
            if (!ValidCadVersion(26))
            {
                MessageBox.Show(Localization.Messages.UnsupportedVersionMessage(), Localization.Messages.UnsupportedVersionCaption(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            if (regOK)
            {
                ed.WriteMessage(Localization.Messages.ExportingMessage());

                // The service is disposed at the end of the command. Every use in this class calls
                // BeginDrawing first to bind it to the document.
                using (SyncTool.AttributeSyncService du = new SyncTool.AttributeSyncService())
                {
                    du.BeginDrawing(doc);
                    // The edited-count line is printed only when the quiet sync reports success.
                    if (du.SyncDrawingQuiet(Localization.Messages.OutCommandContext()) == true)
                        modifingStatus();
                }
            }
            else
            {
                doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
            }
        }

        static void modifingStatus()
        {
            // The count covers ids from all documents, not only the active one.
            JTBW_AutoCAD.Commons1.ThisEditor().WriteMessage(Localization.Messages.EditedCountLabel() + editedBrefIds.Count.ToString() + Localization.Messages.NewLine());
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("AcDbStatus")]
        public void AcDbStatus()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            // Unlike the other commands, this one does no version check.
            if (regOK)
            {
                modifingStatus();
                doc.Editor.WriteMessage(Localization.Messages.DocumentCountLabel() + modifingDocList.Count.ToString() + Localization.Messages.NewLine());
            }
            else
            {
                doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("AcDbMake")]
        public void AcDbMake()
        {
            if(!ValidCadVersion(26))
            {
                MessageBox.Show(Localization.Messages.UnsupportedVersionMessage(), Localization.Messages.UnsupportedVersionCaption(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (regOK)
            {
                // Replaces currentSession with a session for the active document. It is released
                // again further down. It stays null when the session could not be built.
                GetThisAcDb_Drawing();
                // The record is saved only when a session was built, the drawing is writable and
                // named, no record exists yet, and loading reported no error.
                if (currentSession != null && !currentSession.DocumentReadOnly && !currentSession.DrawingUnnamed && !currentSession.RecordExists && !currentSession.LoadError && !currentSession.LoadFailed)
                {
                    currentSession.Save(_errorLogger);

                    // The Done message and the save handler appear only the first time for this
                    // document name. A drawing that is already tracked is saved silently.
                    if (!modifingDocList.Contains(doc.Name))
                    {
                        doc.Editor.WriteMessage(Localization.Messages.DoneMessage());
                        addCallback(doc);
                    }
                }

                // Released whether or not anything was saved, so no connection stays open between
                // commands.
                ReleaseSession();
            }
            else
            {
                doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("AcDbInsert")]
        public void AcDbInsert()
        {
            if (!ValidCadVersion(26))
            {
                MessageBox.Show(Localization.Messages.UnsupportedVersionMessage(), Localization.Messages.UnsupportedVersionCaption(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (regOK)
            {
                using (SyncTool.AttributeSyncService du = new SyncTool.AttributeSyncService())
                {
                    du.BeginDrawing(doc);
                    // RunSyncCommand runs the insert step; AcDbInsertBySort uses RunSyncSilently
                    // on the same kind of service.
                    du.RunSyncCommand(Localization.Messages.InsertCommandContext());
                }
            }
            else
            {
                doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
            }
        }

        //---------------------------------
        [Autodesk.AutoCAD.Runtime.CommandMethod("AcDbIn")]
        public void AcDbIn()
        {
            if(!ValidCadVersion(26))
            {
                MessageBox.Show(Localization.Messages.UnsupportedVersionMessage(), Localization.Messages.UnsupportedVersionCaption(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Clears BlockHelper's cache before the import so that the block data is read fresh.
            SyncTool.BlockHelper.ResetCache();

            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (regOK)
                {
                    doc.Editor.WriteMessage(Localization.Messages.ImportingMessage());
                    using (SyncTool.AttributeSyncService du = new SyncTool.AttributeSyncService())
                    {
                        du.BeginDrawing(doc);
                        du.SyncDrawing(Localization.Messages.InCommandContext());
                    }
                }
                else
                {
                    doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
                }
            }
            catch (Exception err)
            {
                // Failures are only logged; the user sees no message.
                _errorLogger.LogException(err, Localization.Messages.LogSource(), Localization.Messages.InCommandContext());
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("AcDbSettings")]
        public void AcDbSettingsWithUI()
        {
            if (!ValidCadVersion(26))
            {
                MessageBox.Show(Localization.Messages.UnsupportedVersionMessage(), Localization.Messages.UnsupportedVersionCaption(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            AcDbSettings(false);
        }

        /// <summary>
        /// Returns false when the user cancels, and the ref values then keep what they held on
        /// entry. The command-line path asks only for the data source and sync-on-open and leaves
        /// saveAllBlock and gotoEditAttSync untouched. A prompt status other than OK or Cancel
        /// keeps the default and moves on.
        /// </summary>
        public bool AcDbSettingsGetInput(bool NoUI, ref string newdataSource, ref int syncOnOpen, ref int saveAllBlock, ref bool gotoEditAttSync)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            if (NoUI == true)
            {
                PromptStringOptions pso = new PromptStringOptions(Localization.Messages.DataSourcePrompt());
                pso.AllowSpaces = false;
                pso.DefaultValue = newdataSource;
                pso.UseDefaultValue = true;
                PromptResult res = ed.GetString(pso);
                if (res.Status == PromptStatus.OK)
                    newdataSource = res.StringResult;
                else if (res.Status == PromptStatus.Cancel)
                    return false;

                PromptIntegerOptions pio = new PromptIntegerOptions(Localization.Messages.SyncOnOpenPrompt());
                pio.AllowNegative = false;
                pio.AllowArbitraryInput = false;
                pio.DefaultValue = syncOnOpen;
                // With negatives barred and an upper limit of 1, the only answers accepted are 0
                // and 1.
                pio.UpperLimit = 1;
                pio.UseDefaultValue = true;
                PromptIntegerResult pir = ed.GetInteger(pio);
                if (pir.Status == PromptStatus.OK)
                    syncOnOpen = pir.Value;
                else if (pir.Status == PromptStatus.Cancel)
                    return false;

                return true;
            }

            // The dialog starts from the current sync-on-open and save-all-block values. Its data
            // source and edit flag are read back only when the user confirms with OK.
            acDbSettings acSett = new acDbSettings();
            acSett.syncOpen = syncOnOpen;
            acSett.saveAllBlock = saveAllBlock;
            if (acSett.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                newdataSource = acSett.sourceName;
                syncOnOpen = acSett.syncOpen;
                saveAllBlock = acSett.saveAllBlock;
                gotoEditAttSync = acSett.editAttSync;
                return true;
            }
            return false;
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("-AcDbSettings")]
        public void AcDbSettingsNoUI()
        {
            if (!ValidCadVersion(26))
            {
                MessageBox.Show(Localization.Messages.UnsupportedVersionMessage(), Localization.Messages.UnsupportedVersionCaption(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            AcDbSettings(true);
        }

        void AcDbSettings(bool NoUI)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Editor ed = doc.Editor;

                if (regOK)
                {
                    // Loads the drawing's stored settings so that the prompts and the dialog can
                    // offer them as defaults.
                    GetThisAcDb_Drawing();

                    int syncOnOpen = currentSession.SyncOnOpen;
                    int saveAllBlock = currentSession.SaveAllBlock;
                    string newdataSource = currentSession.TargetName;
                    bool gotoEditAttSync = false;

                    if (AcDbSettingsGetInput(NoUI, ref newdataSource, ref syncOnOpen, ref saveAllBlock, ref gotoEditAttSync))
                    {
                        using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.TransactionManager.StartTransaction())
                        {
                            // Open the Block table for write
                            BlockTable bt;
                            // Opened for write because CreateExtensionDictionary needs the owner
                            // to be open for write.
                            bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);

                            if (bt.ExtensionDictionary.IsNull)
                            {
                                bt.CreateExtensionDictionary();
                            }

                            // Opened for read and then upgraded before SetAt, which needs write
                            // access.
                            DBDictionary dictionary = (DBDictionary)bt.ExtensionDictionary.GetObject(OpenMode.ForRead);
                            Xrecord xrec = new Xrecord();
                            // The data source, the sync-on-open flag and the save-all-block flag
                            // are stored, in that order, as one Xrecord. SetAt replaces any
                            // earlier entry under the same key.
                            ResultBuffer rb = new ResultBuffer(new TypedValue((int)DxfCode.Text, newdataSource),
                                                               new TypedValue((int)DxfCode.Int32, syncOnOpen),
                                                               new TypedValue((int)DxfCode.Int32, saveAllBlock));
                            xrec.Data = rb;

                            dictionary.UpgradeOpen();
                            dictionary.SetAt(Localization.Messages.SettingsRecordKey(), xrec);
                            // The new Xrecord is added to the transaction after SetAt has given it
                            // an owner, so the commit writes it to the database.
                            tr.AddNewlyCreatedDBObject(xrec, true);
                            xrec.Dispose();
                            rb.Dispose();

                            ed.WriteMessage(Localization.Messages.DataSourceSetMessage() + newdataSource);
                            tr.Commit();
                            // Attaches the save handler after the commit, so later saves of this
                            // drawing export with the new settings.
                            addCallback(doc);
                        }

                        // The setup dialog opens only after the transaction has ended, and only
                        // when the user ticked that option in the dialog.
                        if (gotoEditAttSync)
                            AcDbSetupDatabase();
                    }
                }
                else
                {
                    doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
                }
            }
            catch (Exception e)
            {
                _errorLogger.LogException(e, Localization.Messages.LogSource(), Localization.Messages.SettingsContext());
            }
            // Runs after the catch as well, so the session is cleared even when saving the
            // settings failed.
            ReleaseSession();
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("AcDbInsertBySort")]
        public void AcDbInsertBySort()
        {
            if (!ValidCadVersion(26))
            {
                MessageBox.Show(Localization.Messages.UnsupportedVersionMessage(), Localization.Messages.UnsupportedVersionCaption(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (regOK)
            {
                using (SyncTool.AttributeSyncService du = new SyncTool.AttributeSyncService())
                {
                    du.BeginDrawing(doc);
                    du.RunSyncSilently(Localization.Messages.InsertBySortContext());
                }
            }
            else
            {
                doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
            }
        }

        /// <summary>
        /// Keyed by document name, so a second call for the same name neither adds the name again
        /// nor attaches a second handler.
        /// </summary>
        static void addCallback(Document doc)
        {
            if (!modifingDocList.Contains(doc.Name))
            {
                modifingDocList.Add(doc.Name);
                doc.Database.BeginSave += new DatabaseIOEventHandler(Database_BeginSave);
            }
        }
        
        /// <summary>
        /// Runs for every document that is created or opened. It syncs from the backend only when
        /// the drawing already has a stored record with sync-on-open set to 1.
        /// </summary>
        static void DocumentManager_DocumentCreated(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
        {
            try
            {
                if (e.Document != null)
                {
                    if (regOK)
                    {
                        Document doc = e.Document;

                        doc.Editor.WriteMessage(Localization.Messages.ImportingMessage());

                        GetThisAcDb_Drawing();
                        // Reads the session built for JTBW_AutoCAD.Commons1.ThisDocument(), not
                        // for e.Document.
                        if (currentSession.RecordExists && currentSession.SyncOnOpen == 1)
                        {
                            using (SyncTool.AttributeSyncService du = new SyncTool.AttributeSyncService())
                            {
                                du.BeginDrawing(doc);
                                // The save handler is attached before the sync, so it stays in
                                // place even when the sync fails.
                                addCallback(e.Document);

                                if (du.SyncDrawing(Localization.Messages.DocumentCreatedContext()) == true)
                                {
                                    doc.Editor.WriteMessage(Localization.Messages.DoneMessage());
                                    doc.Editor.WriteMessage(Localization.Messages.LoadedMessage());
                                }
                                else
                                    e.Document.Editor.WriteMessage(Localization.Messages.SyncFailedMessage());
                            }
                        }
                        else
                        {
                            doc.Editor.WriteMessage(Localization.Messages.SyncSkippedMessage());
                        }
                        // Released on both branches, so the session opened above never outlives
                        // this event.
                        ReleaseSession();
                    }
                    else
                    {
                        e.Document.Editor.WriteMessage(Localization.Messages.NotRegistered());
                    }
                }
            }
            catch (Exception ex)
            {
                _errorLogger.LogException(ex, Localization.Messages.LogSource(), Localization.Messages.DocumentCreatedContext());
            }
        }
        
        public static void GetThisAcDb_Drawing()
        {
            // Releases the previous session first, so at most one connection is open at a time.
            ReleaseSession();

            try
            {
                currentSession = new SyncTool.DrawingRecorder(JTBW_AutoCAD.Commons1.ThisDocument(), _errorLogger);
            }
            catch (Exception ex)
            {
                // On failure the error is only logged and currentSession stays null from the
                // release above.
                _errorLogger.LogException(ex, Localization.Messages.LogSource(), Localization.Messages.GetDrawingContext());
            }
        }

        internal static void ReleaseSession()
        {
            try
            {
                // The catch also covers a null currentSession, so this method can be called at any
                // time; it always ends with currentSession null.
                currentSession.Connection.Connection.Dispose();
            }
            catch { }
            currentSession = null;
        }

        /// <summary>
        /// cmd is used only to label a logged error. Initialize calls this method once at load, and
        /// it performs a full sync of the active drawing.
        /// </summary>
        static void addLogRecord(string cmd)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                if (doc != null)
                {
                    if (regOK)
                    {
                        // A registry value of 0 turns the automatic sync off. The user gets two
                        // messages and nothing is synced.
                        if (getEndUpdateFlag() == false)
                        {
                            doc.Editor.WriteMessage(Localization.Messages.EndUpdateDisabledMessage());
                            doc.Editor.WriteMessage(Localization.Messages.EndUpdateHintMessage());
                            return;
                        }
                        using (SyncTool.AttributeSyncService du = new SyncTool.AttributeSyncService())
                        {
                            du.BeginDrawing(doc);

                            if (du.SyncDrawing(Localization.Messages.LogRecordContext()) == true)
                            {
                                doc.Editor.WriteMessage(Localization.Messages.DoneMessage());

                                // Records the name and attaches the BeginSave handler.
                                addCallback(doc);
                                doc.Editor.WriteMessage(Localization.Messages.LogRecordDoneMessage());
                            }
                            else
                                doc.Editor.WriteMessage(Localization.Messages.SyncFailedMessage());
                        }
                    }
                    else
                    {
                        doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
                    }
                }
            }
            catch (Exception ex)
            {
                _errorLogger.LogException(ex, Localization.Messages.LogSource(), Localization.Messages.LogRecordContext() + cmd);
            }
        }

        /// <summary>
        /// The export runs against the active document; sender and e are not read. Unnamed
        /// drawings, which have not yet been saved under a name, are skipped.
        /// </summary>
        static void Database_BeginSave(object sender, DatabaseIOEventArgs e)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (regOK)
                {
                    if (doc.IsNamedDrawing == true)
                    {
                        doc.Editor.WriteMessage(Localization.Messages.ExportingMessage());

                        using (SyncTool.AttributeSyncService du = new SyncTool.AttributeSyncService())
                        {
                            du.BeginDrawing(doc);

                            if (du.SyncDrawingQuiet(Localization.Messages.BeginSaveContext()) == true)
                            {
                                modifingStatus();
                            }
                        }
                    }
                }
                else
                {
                    doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
                }
            }
            catch (Exception ex)
            {
                _errorLogger.LogException(ex, Localization.Messages.LogSource(), Localization.Messages.BeginSaveContext());
                // Any exception during the export is logged and also shown in a message box, but
                // the save itself goes on.
                MessageBox.Show(Localization.Messages.BeginSaveErrorMessage() + ex?.ToString() + Localization.Messages.ErrorDetailSeparator() + ex?.ToString(), _Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        static void DocumentManager_DocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // The active document is used only for the NotRegistered message; all cleanup works on
            // e.Document.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                if (e.Document != null)
                {
                    if (regOK)
                    {
                        // Read-only documents and documents that were never put in modifingDocList
                        // need no cleanup.
                        if (!e.Document.IsReadOnly)
                        {
                            if (modifingDocList.Contains(e.Document.Name))
                            {
                                modifingDocList.Remove(e.Document.Name);
                                // Detaches the handler before the document goes away, and removes
                                // the name so that a reopened drawing of the same name can be
                                // registered again.
                                e.Document.Database.BeginSave -= new DatabaseIOEventHandler(Database_BeginSave);
                                CloseThisOpenedBlockRef(e.Document);
                            }
                        }
                    }
                    else
                    {
                        doc.Editor.WriteMessage(Localization.Messages.NotRegistered());
                    }
                }
            }
            catch (Exception ex)
            {
                _errorLogger.LogException(ex, Localization.Messages.LogSource(), Localization.Messages.DocumentDestroyedContext());
            }
        }
        
        /// <summary>
        /// Removes from editedBrefIds every id whose Database is this document's database.
        /// </summary>
        static void CloseThisOpenedBlockRef(Document doc)
        {
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);

                // The matches are first collected and only removed in a second loop, because
                // removing items from an ArrayList while a foreach runs over it throws
                // InvalidOperationException.
                ArrayList deleteList = new ArrayList();

                foreach (ObjectId oid in editedBrefIds)
                {
                    if (doc.Database.Equals(oid.Database))
                    {
                        deleteList.Add(oid);
                    }
                }

                foreach (ObjectId oid in deleteList)
                {
                    editedBrefIds.Remove(oid);
                }

                tr.Abort();   // since nothin is modified in this routine
            }
        }

        public void AcDbSetupDatabase()
        {
            try
            {
                // Opens the sync setup form as a modal AutoCAD dialog; the call returns once the
                // form closes.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(new SyncTool.SyncForm());
            }
            catch (Exception E)
            {
                string msg = Localization.Messages.SetupErrorMessage() + E.Message;
                JTBW_AutoCAD.Commons1.ThisEditor().WriteMessage(msg);
                // Errors are shown both on the command line and in a message box titled with the
                // product name.
                System.Windows.Forms.MessageBox.Show(msg, SyncTool.BlockHelper.GetAssemblyInfo().ProductName);
            }
            // Clears any session left by AcDbSettings, which calls this method while its own
            // session is still held.
            ReleaseSession();
        }
    }
}
