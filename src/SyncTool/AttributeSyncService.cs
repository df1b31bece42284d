/*
 * Keeps block attribute values in the active AutoCAD drawing and rows in OleDb tables in step, in
 * both directions, and can also insert missing blocks. RunSync runs the steps in order. It loads
 * RecordTable and opens one ConnectionScope per database named there. It reads the sync
 * definitions and the rows already synced, then collects the drawing's block references.
 * DrawingRecord.DiffLists sorts them into paired, orphan and lost records, and the mode picks
 * push, pull or block placement. The steps pass their results through instance fields (refList,
 * dwgSyncedList, dbSyncedList, real_to_db and the other diff lists), so they must run in that
 * order on the same instance. RunSync's finally block commits every scope's transaction, so the
 * database writes persist only then.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using FENROTOR.AcDbMgd;
using PELREDEX_AutoCAD;

namespace SyncTool
{
    /// <summary>
    /// Dispose closes and disposes oConn and swallows any exception, so it does no harm after
    /// RunSync has already closed that connection.
    /// </summary>
    class AttributeSyncService : IDisposable
    {
        #region  Fields

        /// <summary>
        /// Document used for every editor message, prompt and drawing transaction. BeginDrawing
        /// sets it, but RunSync overwrites it with the active MDI document before any work.
        /// </summary>
        private Autodesk.AutoCAD.ApplicationServices.Document oDoc;


        /// <summary>
        /// Title used for every message box this class shows.
        /// </summary>
        private readonly string caption = Localization.Messages.Y();
        /// <summary>
        /// Starts as an unopened connection. RunSync replaces it with the session's connection,
        /// which then serves RecordTable, the drawing table and the library query in
        /// PlaceChangedBlocks.
        /// </summary>
        private OleDbConnection oConn = new OleDbConnection();
        /// <summary>
        /// Starts true. The first failure that shows a message box sets it false, which suppresses
        /// later boxes and also makes RunSync skip the final mode dispatch.
        /// </summary>
        private bool showMessage = true;
        /// <summary>
        /// Mode of the current run, appended to logged context so entries can be told apart.
        /// </summary>
        public string SyncMode;


        // All DB Tables are stored here.
        private Dictionary<string, ConnectionScope> dic_DBTABLE = new Dictionary<string, ConnectionScope>();

        /// <summary>
        /// Runs the commands and logs failures. RunSync reports its ErrorCount at the end of a run.
        /// </summary>
        private ErrorLogger oEx = new ErrorLogger();


        /// <summary>
        /// Sync definitions keyed by SyncItem.MatchKey(). The first definition for a key wins and
        /// later duplicates are ignored. Its block names decide which drawing references
        /// delRedundant keeps, and when it is empty CollectDrawingRefs collects nothing.
        /// </summary>
        private Dictionary<string, SyncItem> dic_SYNCDB = new Dictionary<string, SyncItem>();

        // -------------------------------------------------------------------
        // Data pulled from DWG or from a database
        // -------------------------------------------------------------------
        private List<DrawingRecord> refList = new List<DrawingRecord>();       // All the block references in the drawing
        /// <summary>
        /// Each entry carries one attribute key per definition, with an empty value. The key is the
        /// one-digit direction, the tag, a separator and the column, and the parsing code expects
        /// '!' between tag and column.
        /// </summary>
        private List<DrawingRecord> dwgSyncedList = new List<DrawingRecord>();  // One entry per synced table and part number
        /// <summary>
        /// One record per database, table and row id; each definition for that row appends its key
        /// and the stored column value to the same record.
        /// </summary>
        private List<DrawingRecord> dbSyncedList = new List<DrawingRecord>();     // All the previously synced bref in DB.

        // Local Array
        private List<DrawingRecord> exist_blks_with_db_update;
        /// <summary>
        /// This and the next three lists are outputs of DrawingRecord.DiffLists and stay null until
        /// RunSync has run the diff.
        /// </summary>
        private List<DrawingRecord> lstBrefToDel;
        /// <summary>
        /// Records whose handle column ResetOldSyncRecords writes back after a pull; after a push
        /// only their count is reported.
        /// </summary>
        private List<DrawingRecord> dbBVsOldSyncInfoLost;
        /// <summary>
        /// Passed to FixSyncRecord at the end of both push and pull.
        /// </summary>
        private List<DrawingRecord> orphan_brefs;
        /// <summary>
        /// Each pair holds a drawing record (Key) and its matching DB record (Value); both sync
        /// directions walk this list.
        /// </summary>
        private List<KeyValuePair<DrawingRecord, DrawingRecord>> real_to_db;
        // -------------------------------------------------------------------

        private bool asked_for_updating_table = true;

        /// <summary>
        /// Static, so every instance shares it; each row names a database in column aa() before the
        /// first '!', and connect_oConn and ReadFromDB both read it.
        /// </summary>
        public static System.Data.DataTable RecordTable = new System.Data.DataTable();
        #endregion

        /// <summary>
        /// Clears BlockHelper's cache so block lookups start fresh for this instance; RunSync
        /// clears it again at each run.
        /// </summary>
        public AttributeSyncService()
        {
            BlockHelper.ResetCache();
        }

        /// <summary>
        /// Any exception from closing or disposing is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                oConn.Close();
                oConn.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same path as SyncDrawingQuiet; returns true only when a session with an existing record
        /// was found.
        /// </summary>
        public bool SyncDrawing(string syncMode)
        {
            return this.RunSync(syncMode);
        }

        /// <summary>
        /// Delegates to RunSync exactly as SyncDrawing does.
        /// </summary>
        public bool SyncDrawingQuiet(string syncMode)
        {
            return this.RunSync(syncMode);
        }

        // Only for one dwg file
        public void PushDbToDrawing()
        {

            // Outer transaction around the push; the attribute writes happen in the nested
            // transaction that _DBAndDWrefConvert commits first.
            using (Autodesk.AutoCAD.DatabaseServices.Transaction t = oDoc.TransactionManager.StartTransaction())
            {
                oDoc.Editor.WriteMessage(Localization.Messages.CW());
                oDoc.Editor.WriteMessage(Localization.Messages.bk() + AcDbCommands.currentSession.TargetName + Localization.Messages.c());
                oDoc.Editor.WriteMessage(Localization.Messages.bL() + oConn.DataSource + Localization.Messages.bl() + oConn.Database + Localization.Messages.c());

                // Passed by ref so the count survives even when _DBAndDWrefConvert throws part
                // way.
                int syncCount = 0;

                try
                {
                    // An exception escaping here ends the push; it is logged, and a message box is
                    // shown only if none was shown before.
                    _DBAndDWrefConvert(ref syncCount);
                }
                catch (Exception ex)
                {

                    oEx.LogException(ex, Localization.Messages.Cw(), Localization.Messages.CX() + SyncMode);
                    if (showMessage)
                    {
                        System.Windows.Forms.MessageBox.Show(Localization.Messages.W() + ex.Message + Localization.Messages.c(), caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    showMessage = false;
                }

                // Regenerates so the changed attribute values become visible in the editor.
                oDoc.Editor.Regen();

                // Zero or a negative count selects the message for the case where nothing was
                // updated.
                if (syncCount <= 0)
                {
                    oDoc.Editor.WriteMessage(Localization.Messages.Cx());
                }
                else
                {
                    oDoc.Editor.WriteMessage(Localization.Messages.CY() + syncCount.ToString() + Localization.Messages.c());
                }
                oDoc.Editor.WriteMessage(Localization.Messages.Cy());
                // Commits the outer transaction after the nested one has committed.
                t.Commit();
            }// using t
        }

        // -------------------------------------------------------
        // Procedure     : _DBAndDWrefConvert.
        // Description   : Update dwg drawing using the record in DB
        // Return        : None
        // Arguments     : syncCount - number of refs updated
        // Side Effects  : None
        // -------------------------------------------------------
        private void _DBAndDWrefConvert(ref int syncCount)
        {

            // Nested transaction; AcadDrawing pairs it with the database so Handent can resolve
            // handle strings inside it.
            Autodesk.AutoCAD.DatabaseServices.Transaction oTran = oDoc.TransactionManager.StartTransaction();

            using (oTran)
            {
                AcadDrawing dLib = new AcadDrawing(oDoc.Database, oTran);

                // Find matching records.
                foreach (KeyValuePair<DrawingRecord, DrawingRecord> pair in real_to_db)
                {
                    DrawingRecord realBv = pair.Key;
                    DrawingRecord dbBv = pair.Value;

                    try
                    {
                        // Only pairs whose block was found count; a failing pair is logged and the
                        // loop goes on with the next one.
                        if (this.update_bref_dwg(realBv, dbBv, dLib))
                        {
                            syncCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        oEx.LogException(ex, Localization.Messages.Cw(), Localization.Messages.CZ());
                    }

                }//foreach pair
                // Commits all attribute writes of the loop at once.
                oTran.Commit();
            } // using oTrans

            // Reports counts from the diff lists; they do not change here.
            if (exist_blks_with_db_update.Count > 0)
            {
                oDoc.Editor.WriteMessage(Localization.Messages.Cz() + exist_blks_with_db_update.Count.ToString() + Localization.Messages.c());
            }

            if (dbBVsOldSyncInfoLost.Count > 0)
                oDoc.Editor.WriteMessage(Localization.Messages.cA() + dbBVsOldSyncInfoLost.Count.ToString() + Localization.Messages.ca());

            // Runs after the drawing transaction has committed; its database writes go through
            // each scope's own transaction.
            this.FixSyncRecord(orphan_brefs);
        }

        /// <summary>
        /// For each record whose handle differs from b(), runs a command built from its table name
        /// and id against that record's database. One try covers the whole loop, so the first
        /// failure stops the remaining records.
        /// </summary>
        private void FixSyncRecord(List<DrawingRecord> ListMain)
        {
            try
            {
                if (ListMain.Count == 0)
                {
                    return;
                }

                oDoc.Editor.WriteMessage(Localization.Messages.cB() + ListMain.Count.ToString() + Localization.Messages.cb());
                foreach (DrawingRecord bv in ListMain)
                {
                    if (bv.handle != Localization.Messages.b())
                    {
                        // Keys are upper-cased file paths as stored by connect_oConn; a record
                        // naming an unopened database throws here, and the outer catch logs it.
                        ConnectionScope db = dic_DBTABLE[bv.database.ToUpper()];
                        // The same substitution SqlText makes, applied to the table name before it
                        // goes into the command text.
                        string table_name = bv.table.Replace(Localization.Messages.bf(), Localization.Messages.bG());

                        // Bound to the scope's transaction, so the write becomes permanent only
                        // when RunSync commits that transaction.
                        OleDbCommand oComm = new OleDbCommand(Localization.Messages.b(), db.Connection, db.Transaction);
                        string oStr = Localization.Messages.BI() + table_name + Localization.Messages.cC() + bv.id + Localization.Messages.cc();
                        oComm.CommandText = oStr;
                        oEx.ExecuteCommand(oComm);
                    }
                }
            }
            catch (Exception ex)
            {
                oEx.LogException(ex, Localization.Messages.Cw(), Localization.Messages.cD());
            }
        }

        // -------------------------------------------------------
        // Procedure     : update_bref_dwg
        // Description   : Update dwg drawing using the record in DB
        // Return        : False if the block reference could not be found
        // Arguments     : 
        //      realBv - Dwg BV item
        //      dbBv - DB BV item
        //      dLib - AcadDrawing 
        // Side Effects  : None
        // -------------------------------------------------------
        private bool update_bref_dwg(DrawingRecord realBv, DrawingRecord dbBv, AcadDrawing dLib)
        {
            // Get transaction from mdi drawing library.
            Autodesk.AutoCAD.DatabaseServices.Transaction oTran = dLib.Transaction;
            // Handent turns the stored handle string into an object; a missing object or one that
            // is not a block reference gives null.
            Autodesk.AutoCAD.DatabaseServices.BlockReference oBref =
                             PELREDEX_AutoCAD.Commons2.Handent(realBv.handle, dLib) as Autodesk.AutoCAD.DatabaseServices.BlockReference;
            // Check if object is not null (could be deleted)
            if (oBref == null)
            {
                // False keeps the pair out of syncCount in _DBAndDWrefConvert.
                return false;
            }

            // A block without an attribute collection still counts as handled and returns true
            // below.
            if (oBref.AttributeCollection != null)
            {

                // Set when any attribute is written, so the block is registered once as edited.
                Boolean dChanged = false;

                foreach (KeyValuePair<string, string>  kvp in dbBv.attributes)
                {

                    // Check if sync is required.
                    string dKeyName = kvp.Key.Substring(1).ToUpper();
                    // Keys look like direction digit, tag, '!' and column; e.g. "1TAG!COL" gives
                    // tag "TAG" after the leading digit is dropped.
                    string dKeyValue;
                    // Check the attribute name is required to sync.

                    int indx = dKeyName.IndexOf('!');
                    // Keeps the text before '!' as the tag to match.
                    dKeyName = dKeyName.Substring(0, indx);
                    dKeyValue = kvp.Value;
                    // Only the first character is the direction, so the direction values must be
                    // single digits.
                    SyncDirection syncFlg = (SyncDirection)(System.Convert.ToInt32(kvp.Key.Substring(0, 1)));

                    // Only DBtoDWG and TwoWay definitions write into the drawing; DWGtoDB ones are
                    // left for update_refrence_db.
                    if (syncFlg == SyncDirection.DBtoDWG || syncFlg == SyncDirection.TwoWay)
                    {
                        // Every attribute whose tag matches, ignoring case, gets the value, so
                        // duplicate tags on one block all receive it.
                        foreach (ObjectId aId in oBref.AttributeCollection)
                        {
                            // Open in read mode to check if it is really the right attribute
                            Autodesk.AutoCAD.DatabaseServices.AttributeReference dAttRef = oTran.GetObject(aId, OpenMode.ForRead) as
                                Autodesk.AutoCAD.DatabaseServices.AttributeReference;

                            if (dAttRef.Tag.ToUpper() == dKeyName)
                            {
                                // Now upgrade to the write.
                                dAttRef.UpgradeOpen();
                                // Writes the value read from the database column into the drawing.
                                dAttRef.TextString = dKeyValue;
                                dChanged = true;
                            }
                        }
                    }
                }

                // AcDbCommands.editedBrefIds is shared, so a block is added there only once.
                if (dChanged)
                {
                    if (!AcDbCommands.editedBrefIds.Contains(oBref.ObjectId))
                    {
                        AcDbCommands.editedBrefIds.Add(oBref.ObjectId);
                    }

                }

                // Returns true whether or not any attribute matched.
                return true;
            }//if AttributeCollection<>null
            return true;
        }

        // -------------------------------------------------------
        // Procedure     : DWGrefsToDBPair.
        // Description   : Update BV using block in dwg
        // Return        :
        // Arguments     :
        // Side Effects  : Update database (so slow because of network)
        // -------------------------------------------------------
        private void DWGrefsToDBPair(ref int dCnt)
        {
            // Used only to resolve handles through AcadDrawing; every database write goes through
            // the ConnectionScope transactions.
            Autodesk.AutoCAD.DatabaseServices.Transaction oTran = oDoc.TransactionManager.StartTransaction();
            using (oTran)
            {
                AcadDrawing dLib = new AcadDrawing(oDoc.Database, oTran);

                #region "1. Go through the list. find matching references ."
                // Step 1 updates the rows already paired with drawing blocks; step 2 (below)
                // inserts rows for blocks that are not yet paired.
                foreach (KeyValuePair<DrawingRecord, DrawingRecord> pair in real_to_db)
                {
                    DrawingRecord oRealBv = pair.Key;
                    DrawingRecord oDBBv = pair.Value;

                    try
                    {

                        // -1 makes update_refrence_db address the row by the DB record's own id.
                        this.update_refrence_db(oRealBv, oDBBv, dLib, -1);

                        // Counts every pair whose update did not throw, whether or not any
                        // attribute was written.
                        dCnt += 1;

                    }
                    catch (Exception ex)
                    {
                        oEx.LogException(ex, Localization.Messages.Cw(), Localization.Messages.cd());
                    }
                } // each pair            


                // Uses the same dLib, so its handle lookups run in this transaction.
                this.Find_Orphan_brefs_for_new_DB_item(ref dCnt, dLib);
                #endregion
            } // using oTran

            // Runs after the drawing transaction is disposed; the database writes still wait for
            // RunSync's commit.
            FixSyncRecord(orphan_brefs);

            // Writes the handle column of the lost records after the orphan step.
            this.ResetOldSyncRecords();
        }

        // -------------------------------------------------------
        // Procedure     : Find_Orphan_brefs_for_new_DB_item
        // Description   : Add DB records for drawing blocks whose part number
        //                 is synced but which are not paired with a record yet.
        // Return        : None
        // Arguments     : 
        //      dCnt - number of records written
        //      dLib - AcadDrawing 
        // Side Effects  : None
        // -------------------------------------------------------
        private void Find_Orphan_brefs_for_new_DB_item(ref int dCnt, AcadDrawing dLib)
        {
            // Tries each drawing reference against each per-table definition entry with the same
            // block name, ignoring case. It inserts a row unless the reference is already paired
            // with a row in that table. E.g. a block paired in T1, with definitions for T1 and T2,
            // gets a new row only in T2.
            foreach (DrawingRecord ooBV in refList)
            {
                foreach (DrawingRecord ooDbBV in dwgSyncedList)
                {
                    if (ooDbBV.blockName.ToUpper() == ooBV.blockName.ToUpper()) // block name
                    {// Match block name

                        // Skip to update local data if it has been already updated already on stage 1.   
                        bool do_not_update_local = false;

                        // For a reference listed in exist_blks_with_db_update the pairing check is
                        // skipped and the flag stays false, so a row is inserted.
                        if (!exist_blks_with_db_update.Contains(ooBV))
                        {
                            foreach (KeyValuePair<DrawingRecord, DrawingRecord> pair in real_to_db)
                            {
                                // A pairing counts only when the paired DB record is in the same
                                // table as this definition entry.
                                if ((ooBV == pair.Key) && (pair.Value.table.ToUpper() == ooDbBV.table.ToUpper()))
                                {
                                    do_not_update_local = true;
                                    break;
                                }
                            }// foreach  
                        }

                        if (!do_not_update_local)
                        {
                            try
                            {

                                // A failing insert is logged and the scan goes on; dCnt grows only
                                // on success.
                                this.InsertDbRecord(ooDbBV, ooBV, dLib);

                                dCnt += 1;
                            }
                            catch (Exception ex)
                            {
                                oEx.LogException(ex, Localization.Messages.Cw(), Localization.Messages.cE());
                            }
                        }// if matches.
                    }
                }
            }//ff 
        }

        // -------------------------------------------------------
        // Procedure     : InsertDbRecord
        // Description   : Insert a DB record for a DWG block reference
        // Return        : None
        // Arguments     : 
        //   dbBV = Database reference record
        //  dwgBv = DWG block reference
        //  dLib = current drawing lib 
        // Side Effects  : None
        // -------------------------------------------------------
        private void InsertDbRecord(DrawingRecord dbBV, DrawingRecord dwgBv, AcadDrawing dLib)
        {

            // Inserts the drawing name, handle, block name, parent block and parent handle of the
            // block, each through SqlText and separated by BT(). A second command on the same
            // connection and transaction returns the id used to fill the rest of the row.
            ConnectionScope db = dic_DBTABLE[dbBV.database.ToUpper()];
            string table_name = dbBV.table.Replace(Localization.Messages.bf(), Localization.Messages.bG());
            OleDbCommand ooComm = new OleDbCommand(Localization.Messages.b(), db.Connection, db.Transaction);

            string oStrP1 = Localization.Messages.b();
            string oStrP2 = Localization.Messages.b();
            // The providers matched by BG() and Bg() get the BH() prefix; every other command
            // builder here repeats this check.
            if (db.Connection.Provider == Localization.Messages.BG() || db.Connection.Provider == Localization.Messages.Bg())
            {
                oStrP2 = Localization.Messages.BH();
            }

            oStrP1 = oStrP2 + Localization.Messages.ce() + table_name + Localization.Messages.cF() + SqlText(dwgBv.drawingName) + Localization.Messages.BT() + SqlText(dwgBv.handle) + Localization.Messages.BT() + SqlText(dwgBv.blockName) + Localization.Messages.BT() + SqlText(dwgBv.parentBlock) + Localization.Messages.BT() + SqlText(dwgBv.parentHandle) + Localization.Messages.Bt();

            ooComm.CommandText = oStrP1;
            oEx.ExecuteCommand(ooComm);

            ooComm.CommandText = Localization.Messages.cf();
            // The cast requires the scalar to be a boxed Int32; any other type throws
            // InvalidCastException, which the caller logs.
            int table_index = (int)ooComm.ExecuteScalar();

            // Passing the new id, not -1, makes update_refrence_db address the row just inserted.
            this.update_refrence_db(dwgBv, dbBV, dLib, table_index);


        }

        /// <summary>
        /// Writes y() into column cG(), which Get_Synced_db_Record_For_TB reads as the record's
        /// handle, for each lost record whose handle is not b().
        /// </summary>
        private void ResetOldSyncRecords()
        {
            // For non synced data 
            foreach (DrawingRecord bv in dbBVsOldSyncInfoLost)
            {
                if (bv.handle != Localization.Messages.b())
                {
                    this.UpdateSyncColumn(bv, Localization.Messages.cG(), Localization.Messages.y());
                }

            }
        }

        // -------------------------------------------------------
        // Procedure     : UpdateSyncColumn
        // Description   : Writes a value into one column of the DB record of a block
        // Return        : None
        // Arguments     : 
        //      oBv = dbV item,     column_name = column to write,     value = value to write (-1)
        // Side Effects  : None
        // -------------------------------------------------------
        private void UpdateSyncColumn(DrawingRecord oBv, string column_name, string value = "-1")
        {
            // Same database lookup as FixSyncRecord; an unopened database throws
            // KeyNotFoundException to the caller.
            ConnectionScope oDB = dic_DBTABLE[oBv.database.ToUpper()];
            string table_name = oBv.table.Replace(Localization.Messages.bf(), Localization.Messages.bG());

            OleDbCommand oComm = new OleDbCommand(Localization.Messages.b(), oDB.Connection, oDB.Transaction);

            string oStrP1 = Localization.Messages.b();
            string oStrP2 = Localization.Messages.b();
            if (oDB.Connection.Provider == Localization.Messages.BG()
                            || oDB.Connection.Provider == Localization.Messages.Bg())
            {
                oStrP2 = Localization.Messages.BH();
            }

            // The text is the prefix, cg(), table, cH(), column, ch(), value, cI() and id, in that
            // order; value and id are used as given.
            oStrP1 = oStrP2 + Localization.Messages.cg() + table_name + Localization.Messages.cH() + column_name + Localization.Messages.ch() + value + Localization.Messages.cI() + oBv.id;

            oComm.CommandText = oStrP1;
            oEx.ExecuteCommand(oComm);

        }

        // Doubles the quote character inside a text value written into a SQL literal
        private static string SqlText(string value)
        {
            // Null stays null; concatenating null into a string gives an empty part.
            if (value == null)
            {
                return value;
            }
            return value.Replace(Localization.Messages.bf(), Localization.Messages.bG());
        }

        /// <summary>
        /// Procedure     : update_refrence_db
        ///  Description   : Update DB from DWG block
        /// </summary>
        /// <param name="realBv">DWG side  block item</param>
        /// <param name="dbBv">DB side item</param>
        /// <param name="dLib">Current working library</param>
        /// <param name="table_id">  index number. -1
        /// Provided when we create new block reference</param>      
        /// <returns></returns>
        private bool update_refrence_db(DrawingRecord realBv, DrawingRecord dbBv, AcadDrawing dLib, int table_id = -1)
        {
            // Writes block name, parent block and parent handle with three commands. Then it
            // writes one command per definition in dbBv whose direction is DWGtoDB or TwoWay. All
            // run on the record's database transaction.
            ConnectionScope db = dic_DBTABLE[dbBv.database.ToUpper()];
            string table_name = dbBv.table.Replace(Localization.Messages.bf(), Localization.Messages.bG());

            OleDbCommand oComm = new OleDbCommand(Localization.Messages.b(), db.Connection, db.Transaction);

            string oStrP1 = Localization.Messages.b();
            string oStrP2 = Localization.Messages.b();
            if (db.Connection.Provider == Localization.Messages.BG()
                            || db.Connection.Provider == Localization.Messages.Bg())
            {
                oStrP2 = Localization.Messages.BH();
            }

            // Will determine whether go insert or update
            string tAutoNumberVal = Localization.Messages.b();
            // A negative table_id addresses the existing row by dbBv.id; otherwise the id just
            // inserted, e.g. 57 gives ci() + "57".
            if (table_id < 0)
            {
                tAutoNumberVal = Localization.Messages.ci() + dbBv.id;
            }
            else
            {
                tAutoNumberVal = Localization.Messages.ci() + table_id.ToString();
            }

            oStrP1 = oStrP2 + Localization.Messages.cg() + table_name + Localization.Messages.cJ() + SqlText(realBv.blockName) + Localization.Messages.bf() + tAutoNumberVal;

            oComm.CommandText = oStrP1;
            oEx.ExecuteCommand(oComm);

            oStrP1 = oStrP2 + Localization.Messages.cg() + table_name + Localization.Messages.cj() + SqlText(realBv.parentBlock) + Localization.Messages.bf() + tAutoNumberVal;//blkname

            oComm.CommandText = oStrP1;
            oEx.ExecuteCommand(oComm);

            oStrP1 = oStrP2 + Localization.Messages.cg() + table_name + Localization.Messages.cK() + SqlText(realBv.parentHandle) + Localization.Messages.bf() + tAutoNumberVal;// blkhandle

            oComm.CommandText = oStrP1;
            oEx.ExecuteCommand(oComm);

            // Resolved only so its ObjectId can be added to editedBrefIds at the end.
            Autodesk.AutoCAD.DatabaseServices.BlockReference oBref =
                                       PELREDEX_AutoCAD.Commons2.Handent(realBv.handle, dLib)
                                       as Autodesk.AutoCAD.DatabaseServices.BlockReference;

            foreach (KeyValuePair<string, string> kvp in dbBv.attributes)
            {

                // Check if sync is required.
                string dKeyName = kvp.Key.Substring(1).ToUpper();
                string dKeyValue;
                string dField;
                // E.g. "3TAG!COLUMN": direction 3, tag "TAG" and field "COLUMN".
                int indx = dKeyName.IndexOf('!');
                dField = dKeyName.Substring(indx + 1);
                dKeyName = dKeyName.Substring(0, indx);

                // Check the attribute name is required to sync.
                SyncDirection syncFlg = (SyncDirection)(System.Convert.ToInt32(kvp.Key.Substring(0, 1)));

                // Only DWGtoDB and TwoWay definitions write into the database.
                if (syncFlg == SyncDirection.DWGtoDB || syncFlg == SyncDirection.TwoWay)
                {
                    // Stays b() when the block has no attribute with that tag, so that value is
                    // written instead.
                    dKeyValue = Localization.Messages.b();
                    foreach (KeyValuePair<string, string>  kvp1 in realBv.attributes)
                    {
                        // The first attribute whose upper-cased tag matches wins.
                        if (kvp1.Key.ToUpper() == dKeyName)
                        {
                            dKeyValue = kvp1.Value;
                            break;
                        }
                    }
                    // Update attribute value in DB.
                    try
                    {
                        // The field comes from the key itself, and the value goes through SqlText.
                        oStrP1 = oStrP2 + Localization.Messages.cg() + table_name 
                            + Localization.Messages.cH() + dField + Localization.Messages.ch() + SqlText(dKeyValue) + Localization.Messages.bf() + tAutoNumberVal;
                        oComm.CommandText = oStrP1;
                        oEx.ExecuteCommand(oComm);
                    }
                    catch (Exception ex)
                    {
                        // A failing column is logged and the remaining attributes are still
                        // written.
                        oEx.LogException(ex, Localization.Messages.Cw(), Localization.Messages.ck() + table_name);
                    }

                }// if Sync Required

            }// foreach attr

            // Marks the block as edited in the shared list, once only.
            if (!AcDbCommands.editedBrefIds.Contains(oBref.ObjectId))
            {
                AcDbCommands.editedBrefIds.Add(oBref.ObjectId);
            }
            return true;
        }

        #region "Update DWG from DB Record"

        // -------------------------------------------------------
        // Procedure     : PullDrawingToDb
        // Description   : Update the records in DB using the DWG
        // Return        : 
        // Arguments     : None
        // Side Effects  : None
        // -------------------------------------------------------
        public void PullDrawingToDb()
        {
            // Wraps the pull; this path does not change the drawing, and the database writes
            // persist when RunSync commits each scope.
            using (Autodesk.AutoCAD.DatabaseServices.Transaction t = oDoc.TransactionManager.StartTransaction())
            {

                oDoc.Editor.WriteMessage(Localization.Messages.cL());
                oDoc.Editor.WriteMessage(Localization.Messages.bk() + AcDbCommands.currentSession.TargetName + Localization.Messages.c());
                oDoc.Editor.WriteMessage(Localization.Messages.bL() + oConn.DataSource + Localization.Messages.bl() + oConn.Database + Localization.Messages.c());
                int syncCount = 0;
                try
                {
                    // Runs all of step 1 and step 2 and the post-processing; syncCount holds
                    // whatever was counted before any throw.
                    this.DWGrefsToDBPair(ref syncCount);

                }
                catch (Exception ex)
                {
                    // Logs with a different category than the push, and the box appears only on
                    // the first failure.
                    oEx.LogException(ex, Localization.Messages.bh(), Localization.Messages.cl() + SyncMode);
                    if (showMessage)
                    {
                        System.Windows.Forms.MessageBox.Show(Localization.Messages.W() + ex.Message + Localization.Messages.c(), caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    showMessage = false;
                }

                // Zero or less selects the message for the case where no record was written.
                if (syncCount <= 0)
                {
                    oDoc.Editor.WriteMessage(Localization.Messages.cM());
                }
                else
                {
                    oDoc.Editor.WriteMessage(Localization.Messages.cm() + syncCount.ToString() + Localization.Messages.c());
                }
                oDoc.Editor.WriteMessage(Localization.Messages.cN());
            }//using t
        }

        // -------------------------------------------------------
        // Procedure     : connect_oConn
        // Description   : Open every DB table named in the record table
        // Return        : None
        // Arguments     : None
        // Side Effects  : None
        // -------------------------------------------------------
        private void connect_oConn()
        {
            // Each database name from RecordTable is opened once; names are compared as written,
            // before upper-casing.
            List<string> checked_before = new List<string>();

            // Get all the tables in db first and open all of them to make connection
            foreach (System.Data.DataRow dRow in RecordTable.Rows)
            {
                // The name is the text of column aa() before the first '!'; e.g. "C:\a.mdb!Parts"
                // gives "C:\a.mdb".
                string database_name = dRow[Localization.Messages.aa()].ToString().Split('!')[0];

                if (!checked_before.Contains(database_name))
                {
                    checked_before.Add(database_name);

                    ConnectionScope database = new ConnectionScope();
                    try
                    {
                        // On success the scope is stored under its upper-cased FilePath;
                        // ReadFromDB looks it up by the upper-cased name from the row.
                        if (database.Open(database_name, DrawingRecorder.ConfigFilePath))
                        {
                            dic_DBTABLE.Add(database.FilePath.ToUpper(), database);
                        }
                        else
                        {
                            // A database that fails to open is reported and left out, so its rows
                            // are skipped by ReadFromDB.
                            oDoc.Editor.WriteMessage(Localization.Messages.cn() + database_name + Localization.Messages.c());
                        }
                    }
                    catch (Exception ex)
                    {
                        oEx.LogException(ex, Localization.Messages.Cw(), Localization.Messages.cO());
                        // Exceptions while opening are logged and shown in the editor; the loop
                        // goes on with the next row.
                        oDoc.Editor.WriteMessage(Localization.Messages.co() + database_name + Localization.Messages.d() + ex.Message + Localization.Messages.c());
                    }
                }
            }
        }

        // -------------------------------------------------------
        // Procedure     : ReadFromDB
        // Description   : Get a dbSide block item if it is synced with autocad drawing
        // Return        : None
        // Arguments     : None
        // Side Effects  : Reading from Database to Memory
        // -------------------------------------------------------
        private void ReadFromDB()
        {
            try
            {
                foreach (System.Data.DataRow dRow in RecordTable.Rows)
                {
                    // The same split as connect_oConn, upper-cased so it matches the dictionary
                    // keys.
                    string database_name = dRow[Localization.Messages.aa()].ToString().Split('!')[0].ToUpper();
                    if (dic_DBTABLE.ContainsKey(database_name))
                    {
                        // The scope is found only when the opened FilePath matches the name in the
                        // row, ignoring case.
                        ConnectionScope tbinst = dic_DBTABLE[database_name];
                        SyncItem dbitem = new SyncItem();
                        // Builds the definition from the row; the false argument is passed as
                        // given.
                        dbitem.Load(dRow, false);

                        // Watchout just one item per a data table.  Duplicates happen sometimes.
                        try
                        {

                            // If it has content and if it is NOT dupe
                            if (dbitem.Direction != SyncDirection.None && (dic_SYNCDB.ContainsKey(dbitem.MatchKey()) == false))
                            {
                                // Registered before the read, so a failure in the read below still
                                // leaves the definition in dic_SYNCDB.
                                dic_SYNCDB.Add(dbitem.MatchKey(), dbitem);

                                // Reads the rows of this definition's table that belong to the
                                // current drawing.
                                this.Get_Synced_db_Record_For_TB(tbinst, dbitem);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing definition is logged with its block, tag and row text, and
                            // the next row is processed.
                            string msg = Localization.Messages.cP() + ex.Message + Localization.Messages.c();
                            msg += Localization.Messages.cp() + dbitem.BlockName + Localization.Messages.cQ() + dbitem.AttributeTag + Localization.Messages.cq() + dRow[Localization.Messages.aa()]?.ToString() + ex.Message + Localization.Messages.c();
                            oEx.LogError(msg, Localization.Messages.Cw(), Localization.Messages.cR());
                        }
                    }
                } // f row
            }
            catch (Exception ex)
            {
                // Only failures outside the per-row try land here; they end the whole read.
                oEx.LogException(ex, Localization.Messages.cr(), Localization.Messages.cS() + SyncMode);
                if (showMessage)
                {
                    System.Windows.Forms.MessageBox.Show(Localization.Messages.bi() + ex.Message + Localization.Messages.cs(), caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                showMessage = false;
            }
        }

        // -------------------------------------------------------
        // Procedure     : Get_Synced_db_Record_For_TB	
        // Description   : Loop through a DBTable and collect blocks that are previously synced with DWG and store them in dbSyncedList 
        // Return        : 
        // Arguments     : 
        //      db = DB table item, 
        //      dbitem = synced attribute definition in DB
        // -------------------------------------------------------
        private void Get_Synced_db_Record_For_TB(ConnectionScope db
                                  , SyncItem dbitem)
        {

            System.Data.OleDb.OleDbCommand oComm = null;
            System.Data.OleDb.OleDbDataReader oReader_exist = null;

            // Same provider-specific prefix as the other command builders.
            string oStrP2 = Localization.Messages.b();
            if (db.Connection.Provider == Localization.Messages.BG()
                || db.Connection.Provider == Localization.Messages.Bg())
            {
                oStrP2 = Localization.Messages.BH();
            }

            string table_name = dbitem.Table;
            // Ensure the table has the extra columns first..
            if (this.FixTableErrorIfNeed(table_name, db) == false)
            {
                string msg = Localization.Messages.cT() + table_name + Localization.Messages.ct();
                oEx.LogError(msg, Localization.Messages.Cw(), Localization.Messages.cU() + SyncMode);

                if (asked_for_updating_table)
                {
                    asked_for_updating_table = false; // ask only once
                    MessageBox.Show(msg, caption);
                }
                return;
            }

            // E.g. direction 2, tag "PN", column "QTY" gives "2PN" + ag() + "QTY", the key format
            // the update methods parse.
            int indx1 = (int)dbitem.Direction;
            string where_str = indx1.ToString() + dbitem.AttributeTag + Localization.Messages.ag() + dbitem.Column;
            try
            {
                // if this is the first instance for a TB, add it into dwgSyncedList
                DrawingRecord existing_bv = null;
                // One dwgSyncedList entry per database path, table and block name; the path is
                // compared exactly and the rest ignoring case.
                foreach (DrawingRecord bv in dwgSyncedList)
                {
                    if (bv.database == db.FilePath && bv.table.ToUpper() == table_name.ToUpper() && bv.blockName.ToUpper() == dbitem.BlockName.ToUpper())
                    {
                        existing_bv = bv;
                        break;
                    }
                }
                if (existing_bv == null)
                {
                    existing_bv = new DrawingRecord();
                    existing_bv.database = db.FilePath;     //DB tab.
                    // Placeholder id; the entry only groups definitions for
                    // Find_Orphan_brefs_for_new_DB_item.
                    existing_bv.id = Localization.Messages.y();
                    existing_bv.table = table_name;
                    existing_bv.blockName = dbitem.BlockName;

                    dwgSyncedList.Add(existing_bv);
                }

                // collect all the attributes into the
                existing_bv.attributes.Add(new KeyValuePair<string, string>(where_str, Localization.Messages.b()));

                // Query text from the table name and the drawing name; the same command gives the
                // row count and then the row reader.
                oComm = new System.Data.OleDb.OleDbCommand(oStrP2
                    + Localization.Messages.BE() + table_name.Replace(Localization.Messages.bf(), Localization.Messages.bG()) 
                    + Localization.Messages.cu() + SqlText(this.oDoc.Name) + Localization.Messages.bf(), db.Connection, db.Transaction);

                // Rows are read only when the scalar parses to a count above zero; a failed parse
                // leaves 0.
                if (oComm.ExecuteScalar() != null)
                {
                    int my_count = 0;
                    int.TryParse(oComm.ExecuteScalar().ToString(), out my_count);

                    if (my_count > 0)
                    {
                        oReader_exist = oComm.ExecuteReader();

                        while (oReader_exist.Read())
                        {
                            // Only rows whose block column matches this definition's block name
                            // are turned into records.
                            if (oReader_exist[Localization.Messages.aB()].ToString().ToUpper() == dbitem.BlockName)//partName
                            {

                                DrawingRecord r1 = new DrawingRecord();
                                r1.database = db.FilePath;
                                r1.table = table_name;
                                r1.id = oReader_exist[Localization.Messages.Bw()].ToString();
                                r1.drawingName = this.oDoc.Name;

                                r1.handle = oReader_exist[Localization.Messages.cG()].ToString();
                                r1.blockName = oReader_exist[Localization.Messages.aB()].ToString();


                                r1.parentBlock = oReader_exist[Localization.Messages.cV()].ToString();
                                r1.parentHandle = oReader_exist[Localization.Messages.cv()].ToString();

                                // Records are shared per database, table and id; e.g. two
                                // definitions on the same row add two keys to one record.
                                bool bvInList = false;
                                foreach (DrawingRecord bv in dbSyncedList)
                                {
                                    if (bv.database == r1.database && bv.table.ToUpper() == r1.table.ToUpper() && bv.id == r1.id)
                                    {
                                        bvInList = true;
                                        r1 = bv;
                                        break;
                                    }

                                }
                                if (!bvInList)
                                {
                                    dbSyncedList.Add(r1);
                                }


                                // A missing column is logged and the record is kept without that
                                // attribute.
                                try
                                {
                                    string Status = oReader_exist[dbitem.Column].ToString();
                                    r1.attributes.Add(new KeyValuePair<string, string>(where_str, Status));
                                }
                                catch
                                {
                                    string msg = Localization.Messages.cW() + dbitem.Column + Localization.Messages.cw() + dbitem.Table 
                                        + Localization.Messages.cX() + dbitem.Database + Localization.Messages.c();
                                    oEx.LogError(msg, Localization.Messages.Cw(), Localization.Messages.cU() + SyncMode);
                                }

                            }
                        } // while oReader

                        oReader_exist.Close();
                    } // if my_count

                }// if oComm

            }
            catch (Exception ex)
            {
                oEx.LogException(ex, Localization.Messages.Cw(), Localization.Messages.cS() + SyncMode);
                return;
            }
            finally
            {
                // Also runs after the return in the catch above, so the reader and command are
                // released on every path.
                oReader_exist?.Close();
                if (oComm != null)
                {
                    oComm.Cancel();
                    oComm.Dispose();
                }
            }
        }

        // -------------------------------------------------------
        // Procedure     : FixTableErrorIfNeed ( Ensures the TB has the extra fields)
        // Description   : Each blk table must have additional columns to hold results.
        //
        // Return        : False if a required column is missing
        // Arguments     :
        // Side Effects  :
        // -------------------------------------------------------
        private bool FixTableErrorIfNeed(string Tbname, 
            ConnectionScope TBinst)
        {
            // Tables.Contains caches earlier successes for each scope, so every table is checked
            // at most once per run.
            if (TBinst.Tables.Contains(Tbname))
            {
                // It has been tested and has the additional columns.
                return true;
            }
            // If not tested before, test it...
            try
            {

                // Columns cV() and cv() (read as parent block and parent handle) are added with
                // type cx() when absent. Column Bw() (read as row id) cannot be added here.
                List<string> matchCols = DatabaseHelper.GetColumnNames(Tbname, TBinst.Connection, TBinst.Transaction);


                if (!matchCols.Contains(Localization.Messages.cV()))
                {
                    DatabaseHelper.AddColumn(TBinst.Connection, Tbname, Localization.Messages.cV(), Localization.Messages.cx(), TBinst.Transaction);
                }

                if (!matchCols.Contains(Localization.Messages.cv()))
                {
                    DatabaseHelper.AddColumn(TBinst.Connection, Tbname, Localization.Messages.cv(), Localization.Messages.cx(), TBinst.Transaction);
                }


                if (!matchCols.Contains(Localization.Messages.Bw()))
                {
                    // Missing id column gives false; the table is not cached, so the check repeats
                    // on the next definition.
                    return false;
                }

                // We also can remember it to avoid this hassle in the future.
                TBinst.Tables.Add(Tbname);
                return true;


            }
            catch (Exception ex)
            {
                // Any exception from reading or adding columns is logged and treated as a failed
                // check.
                string msg = Localization.Messages.cY() + Tbname + Localization.Messages.cy() + ex.Message + Localization.Messages.cZ();
                oEx.LogError(msg, Localization.Messages.Cw(), Localization.Messages.cU() + SyncMode);
                return false;
            }
        }

        // -------------------------------------------------------
        // Procedure     : CollectDrawingRefs
        // Description   : Collect the block references of the drawing into refList
        // Return        : 
        // Arguments     : 
        // Side Effects  : 
        // -------------------------------------------------------
        private void CollectDrawingRefs()
        {

            // Without definitions no reference could be kept, so the drawing is not scanned.
            if (dic_SYNCDB.Count == 0)
            {
                refList = new List<DrawingRecord>();
                return;
            }

            try
            {
                // Used only to read references and attributes; it is disposed without Commit.
                Autodesk.AutoCAD.DatabaseServices.Transaction oTrans = oDoc.Database.TransactionManager.StartTransaction();
                using (oTrans)
                {

                    // Each reference maps to a block table record, which may be null; get_BV then
                    // fills placeholder parent values.
                    Dictionary<Autodesk.AutoCAD.DatabaseServices.BlockReference, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord> dics_bref_bref =
                        BlockHelper.MapBlockReferences(SyncMode);
                    foreach (Autodesk.AutoCAD.DatabaseServices.BlockReference oBref in dics_bref_bref.Keys)
                    {
                        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord oBtr = dics_bref_bref[oBref];
                        DrawingRecord bv = this.get_BV(oBref, oTrans, oBtr);

                        // References are appended to refList; RunSync does not clear it, so each
                        // run needs a new instance.
                        refList.Add(bv);
                    }
                }// using oTrans
            }
            catch (Exception ex)
            {
                oEx.LogException(ex, Localization.Messages.bh(), Localization.Messages.cz() + SyncMode);
                if (showMessage)
                {
                    System.Windows.Forms.MessageBox.Show(Localization.Messages.DA() + ex.Message + Localization.Messages.c(), caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                showMessage = false;
            }

            // Runs even after a failed scan, trimming whatever was collected.
            delRedundant(); // removes references whose part number is not synced


        }

        // -------------------------------------------------------
        // Procedure     : get_BV
        // Description   : Convert dwg model into data holder
        // Return        : block record
        //
        // Arguments     : 
        // Side Effects  :
        // -------------------------------------------------------
        private DrawingRecord get_BV(Autodesk.AutoCAD.DatabaseServices.BlockReference oBref, 
            Autodesk.AutoCAD.DatabaseServices.Transaction oTrans
                                 , Autodesk.AutoCAD.DatabaseServices.BlockTableRecord oBtr)
        {
            // Converts a block reference into a record: handle, block name, parent block data and
            // tag/value pairs.
            DrawingRecord bv = new DrawingRecord(); // Database reference item.
            bv.blockId = oBref.ObjectId;
            bv.drawingName = this.oDoc.Name;                   // Drawing Name
            bv.handle = oBref.Handle.ToString();     // Reference Handle
            bv.blockName = BlockHelper.GetBlockName(oBref, oTrans);          // iPart_No

            // get some extra info
            if (oBtr == null)
            {
                // No owning record (as InsertBlockFromDb passes) gives Da() for both parent
                // fields.
                bv.parentBlock = Localization.Messages.Da();
                bv.parentHandle = Localization.Messages.Da();
            }
            else
            {
                bv.parentBlock = oBtr.Name;
                bv.parentHandle = oBtr.Handle.ToString();
            }

            // Ids may be attribute references or definitions; ids of other entity types are
            // skipped.
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId oId in BlockHelper.GetAttributeIds(oBref, oTrans))
            {

                Autodesk.AutoCAD.DatabaseServices.Entity oE = oTrans.GetObject(oId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;

                Autodesk.AutoCAD.DatabaseServices.AttributeReference oA = oE as Autodesk.AutoCAD.DatabaseServices.AttributeReference;
                Autodesk.AutoCAD.DatabaseServices.AttributeDefinition  adef = oE as Autodesk.AutoCAD.DatabaseServices.AttributeDefinition;

                if (oA != null)
                {
                    // Tags are stored as written; comparisons elsewhere upper-case them.
                    bv.attributes.Add(new KeyValuePair<string, string>(oA.Tag, oA.TextString));
                }// attrilist
                else if( adef != null )
                {
                    bv.attributes.Add(new KeyValuePair<string, string>(adef.Tag, adef.TextString));
                }
            }
            return bv;
        } // end of private function get_BV()

        /// <summary>
        /// RunSync replaces this document with the active one, so it matters only for calls made
        /// before a run.
        /// </summary>
        public void BeginDrawing(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            oDoc = doc;
        }

        // -------------------------------------------------------
        // Procedure     : RunSync
        // Description   : Reads the synced records and the drawing, then runs the requested operation
        // Return        : True if a session was available
        // Arguments     : syncMode = requested operation
        // Side Effects  : Closes the connections when done
        // -------------------------------------------------------
        private bool RunSync(string syncMode)
        {
            // Clears the cache for each run, since blocks may have changed since the last one.
            BlockHelper.ResetCache();
            SyncMode = syncMode;
            bool result = false;
            // Sets AcDbCommands.currentSession for this drawing; without a session or record the
            // method returns false and nothing else runs.
            AcDbCommands.GetThisAcDb_Drawing();
            oDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (AcDbCommands.currentSession != null && AcDbCommands.currentSession.RecordExists)
            {
                result = true;
                try
                {
                    // Taken from the session and closed and disposed in the finally block.
                    oConn = AcDbCommands.currentSession.Connection.Connection;
                    // Fills the shared RecordTable from table DB() before any database is opened.
                    DatabaseHelper.LoadTable(ref RecordTable, oConn, Localization.Messages.DB());
                    this.connect_oConn();
                    // In a mode containing Db() only the definitions and stored rows are read;
                    // drawing references are not collected and no diff is made.
                    bool readOnly = syncMode.Contains(Localization.Messages.Db());
                    this.ReadFromDB();
                    if (!readOnly)
                    {
                        this.CollectDrawingRefs();
                    }
                    if (!readOnly)
                    {
                        try
                        {
                            // Splits the lists into deletions, orphans, updated blocks, lost sync
                            // info and matched pairs; failure is logged and clears showMessage, so
                            // no dispatch follows.
                            DrawingRecord.DiffLists(refList, dbSyncedList, out lstBrefToDel, out orphan_brefs, out exist_blks_with_db_update, out dbBVsOldSyncInfoLost, out real_to_db);
                        }
                        catch (Exception ex)
                        {
                            oEx.LogException(ex, Localization.Messages.bh(), Localization.Messages.DC() + syncMode);
                            if (showMessage)
                            {
                                System.Windows.Forms.MessageBox.Show(Localization.Messages.Dc() + ex.Message + Localization.Messages.c(), caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            showMessage = false;
                        }
                        // SaveAllBlock == 1 also writes the drawing's block list into the drawing
                        // table.
                        if (AcDbCommands.currentSession.SaveAllBlock == 1)
                        {
                            this.UpdateDrawingTable();
                        }
                    }
                    // Skipped once any earlier step has shown an error box.
                    if (showMessage)
                    {
                        // O() or r() push DB values into the drawing, v() or L() pull drawing
                        // values into the database, N() and R() place blocks; other modes stop
                        // here.
                        if (syncMode == Localization.Messages.O() || syncMode == Localization.Messages.r())
                        {
                            this.PushDbToDrawing();
                        }
                        else if (syncMode == Localization.Messages.v() || syncMode == Localization.Messages.L())
                        {
                            this.PullDrawingToDb();
                        }
                        else if (syncMode == Localization.Messages.N())
                        {
                            this.PlaceChangedBlocks(false);
                        }
                        else if (syncMode == Localization.Messages.R())
                        {
                            this.PlaceChangedBlocks(true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    oEx.LogException(ex, Localization.Messages.bh(), Localization.Messages.DD() + syncMode);
                }
                finally
                {
                    // Reports the errors counted during the whole run, including ones logged
                    // without a box.
                    if (oEx.ErrorCount > 0)
                    {
                        oDoc.Editor.WriteMessage(Localization.Messages.Dd() + oEx.ErrorCount.ToString() + Localization.Messages.c());
                    }
                    // The session is released whether or not an exception escaped the try block.
                    AcDbCommands.ReleaseSession();
                    oConn.Close();
                    oConn.Dispose();
                    foreach (ConnectionScope table in dic_DBTABLE.Values)
                    {
                        // A committed or rolled-back OleDbTransaction has no Connection, so those
                        // scopes are skipped; every other scope commits here, which makes all
                        // database writes of the run persist.
                        if (table.Transaction.Connection != null)
                        {
                            table.Transaction.Commit();
                            table.Transaction.Dispose();
                            table.Connection.Close();
                            table.Connection.Dispose();
                        }
                    }
                }
            }
            return result;
        }

        // -------------------------------------------------------
        // Procedure     : DelRedundant
        // Description   : remove references whose part number has no synced record
        // Return        : None
        // Arguments     : None
        // Side Effects  : None
        // -------------------------------------------------------
        private void delRedundant()
        {
            // Collects each definition's block name once.
            List<string> exist_refs_list = new List<string>();

            foreach (SyncItem synced_rf in dic_SYNCDB.Values)
            {
                if (!exist_refs_list.Contains(synced_rf.BlockName))
                {
                    exist_refs_list.Add(synced_rf.BlockName);
                }
            }

            // Items should  be removed!
            List<DrawingRecord> to_be_removed = new List<DrawingRecord>();
            // References whose upper-cased block name is not in the list are removed. E.g. with
            // "VALVE" and "PUMP" defined, references VALVE and pump stay and TANK goes.
            foreach (DrawingRecord ref_  in refList)
            {
                string s = ref_.blockName.ToUpper();
                if (!exist_refs_list.Contains(s))
                {
                    to_be_removed.Add(ref_);
                }

            }

            // Remove selected references out of the list.
            foreach (DrawingRecord remove in to_be_removed)
            {
                // Removed in a second pass, since a List cannot be modified during its own
                // foreach.
                refList.Remove(remove);
            }
        }

        // -------------------------------------------------------
        // Procedure     : UpdateDrawingTable
        // Description   : Ensures the drawing table has the block columns, then
        //                 writes the block references of the current drawing into it.
        // Return        : None
        // Arguments     : None
        // Side Effects  : Closes oConn
        // -------------------------------------------------------

        private void UpdateDrawingTable()
        {

            try
            {
                // Without table DE() the method returns here, before oConn is closed.
                if (DatabaseHelper.TableExists(oConn, Localization.Messages.DE()) == false)
                {
                    oDoc.Editor.WriteMessage(Localization.Messages.DH());
                    return; // no table.
                }

                // Read without a transaction, on oConn directly.
                List<string> columns = DatabaseHelper.GetColumnNames(Localization.Messages.DE(), oConn, null);

                string oStrP1 = null;
                string oStrP1_ = Localization.Messages.b();
                if (oConn.Provider == Localization.Messages.BG() || oConn.Provider == Localization.Messages.Bg())
                {
                    oStrP1_ = Localization.Messages.BH();
                }

                OleDbCommand oComm = null;
                try
                {
                    // Both columns missing get type cx(); when only one is missing it gets type
                    // BU().
                    if (!columns.Contains(Localization.Messages.cV()) && !columns.Contains(Localization.Messages.cv()))
                    {
                        DatabaseHelper.AddColumn(oConn, Localization.Messages.DE(), Localization.Messages.cV(), Localization.Messages.cx(), null);
                        DatabaseHelper.AddColumn(oConn, Localization.Messages.DE(), Localization.Messages.cv(), Localization.Messages.cx(), null);
                    }
                    else if (!columns.Contains(Localization.Messages.cV()))
                    {
                        DatabaseHelper.AddColumn(oConn, Localization.Messages.DE(), Localization.Messages.cV(), Localization.Messages.BU(), null);
                    }
                    else if (!columns.Contains(Localization.Messages.cv()))
                    {
                        DatabaseHelper.AddColumn(oConn, Localization.Messages.DE(), Localization.Messages.cv(), Localization.Messages.BU(), null);
                    }
                }
                catch (Exception ex)
                {
                    // A failed column change is logged and the row write still runs.
                    oEx.LogException(ex, Localization.Messages.De(), Localization.Messages.DF() + SyncMode);
                }


                oComm = new System.Data.OleDb.OleDbCommand();
                try
                {
                    try
                    {
                        // The command bound to the drawing name and the row inserts share this
                        // transaction.
                        using (OleDbTransaction otran = oConn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                        {

                            BlockHelper.GetDocumentName(HostApplicationServices.WorkingDatabase);
                            string drawingName = oDoc.Name;
                            oComm = new OleDbCommand(Localization.Messages.b(), oConn, otran);

                            oStrP1 = oStrP1_ + Localization.Messages.Df()
                                + Localization.Messages.DG();

                            oComm.CommandText = oStrP1;
                            // The drawing name goes in as parameter Bx() rather than into the
                            // text.
                            oComm.Parameters.AddWithValue(Localization.Messages.Bx(), drawingName);
                            oEx.ExecuteCommand(oComm);
                            oComm.Parameters.Clear();

                            // Only the listed providers get per-block inserts and a commit. For
                            // any other provider the transaction is disposed uncommitted, which
                            // rolls back the command above.
                            if (oConn.Provider == Localization.Messages.BF()
                                || oConn.Provider.Contains(Localization.Messages.Bf())
                                || oConn.Provider.Contains(Localization.Messages.BG())
                                || oConn.Provider.Contains(Localization.Messages.Bg()))
                            {
                                foreach (DrawingRecord bv in refList)
                                {
                                    // One row per kept drawing reference, with each value passed
                                    // through SqlText and separated by BT().
                                    oStrP1 = oStrP1_ + Localization.Messages.Dg() + SqlText(drawingName) + Localization.Messages.BT() + SqlText(bv.handle) + Localization.Messages.BT() + SqlText(bv.blockName) + Localization.Messages.BT() + SqlText(bv.parentBlock) + Localization.Messages.BT() + SqlText(bv.parentHandle) + Localization.Messages.Bt();

                                    oComm.CommandText = oStrP1;
                                    oEx.ExecuteCommand(oComm);

                                }

                                otran.Commit();
                            }// ole db provider

                        }// transaction

                    }
                    catch (Exception ex)
                    {
                        oEx.LogException(ex, Localization.Messages.bh(), Localization.Messages.DF() + SyncMode);
                    }
                }
                finally
                {
                    // oConn is closed here on every path that reaches this finally.
                    oComm.Cancel();
                    oComm.Dispose();
                    oConn.Close();
                }

            }
            catch (Exception ex)
            {
                oEx.LogException(ex, Localization.Messages.Dh(), Localization.Messages.DF() + SyncMode);
            }
        }

        #endregion
        #region ------------------------- misc  Funcions  -----------------
        // Prompts for an insertion area and returns its first corner
        private Autodesk.AutoCAD.Geometry.Point3d PickInsertArea(ref double fDist, ref double fDist1)
        {
            // Returns the first picked point and passes the rectangle's width and height back
            // through fDist and fDist1.
            Autodesk.AutoCAD.EditorInput.Editor oEd
                        = this.oDoc.Editor;

            // option add
            Autodesk.AutoCAD.EditorInput.PromptPointOptions ppo = new Autodesk.AutoCAD.EditorInput.PromptPointOptions(
                        Localization.Messages.DI());

            ppo.UseDashedLine = true;
            Autodesk.AutoCAD.EditorInput.PromptPointResult ppr1
                        = oEd.GetPoint(ppo);
            Autodesk.AutoCAD.Geometry.Point3d oFirstPt = ppr1.Value;

            if (ppr1.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel)
            {
                oEd.WriteMessage(Localization.Messages.Di());

                // A cancelled first pick falls back to (150, -100, 0).
                oFirstPt = new Autodesk.AutoCAD.Geometry.Point3d(150, -100, 0);
            }

            Autodesk.AutoCAD.EditorInput.PromptCornerOptions pKeyOpts
                        = new Autodesk.AutoCAD.EditorInput.PromptCornerOptions(
                            Localization.Messages.DJ(), oFirstPt);
            pKeyOpts.AllowArbitraryInput = false;
            pKeyOpts.LimitsChecked = true;
            pKeyOpts.AllowNone = false;
            pKeyOpts.UseDashedLine = true;

            Autodesk.AutoCAD.EditorInput.PromptPointResult ppr2 = oEd.GetCorner(pKeyOpts);
            if ((ppr2.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel))
            {

                oEd.WriteMessage(Localization.Messages.Dj());
                // A cancelled corner gives a 30 by -30 area.
                fDist = 30;
                fDist1 = -30;
            }
            else
            {
                // E.g. first point (10, 20) and corner (40, 5) give fDist 30 and fDist1 -15.
                fDist = ppr2.Value.X - ppr1.Value.X;
                fDist1 = ppr2.Value.Y - ppr1.Value.Y;
                oEd.WriteMessage(Localization.Messages.DK() + fDist.ToString() + Localization.Messages.Dk()
                            + fDist1.ToString() + Localization.Messages.c());
            }

            return oFirstPt;
        }
        #endregion

        /// <summary>
        /// wrapper
        /// </summary>
        /// <param name="syncMode"></param>
        /// <returns></returns>
        public bool RunSyncCommand(string syncMode)
        {
            // Always returns true, whatever RunSync reported.
            this.RunSync(syncMode);
            return true;
        }



        #region "--------------- Insert DWG From DB -------------------"

        /// <summary>
        /// wrapper
        /// </summary>
        /// <param name="syncMode"></param>
        /// <returns></returns>
        public bool RunSyncSilently(string syncMode)
        {
            // Same as RunSyncCommand: runs the sync and always returns true.
            RunSync(syncMode);
            return true;
        }

        /// <summary>
        /// Procedure     : PlaceChangedBlocks
        /// Description   : Insert DWG blocks from Database
        /// </summary>
        /// <param name="directionLogic">If true, the order of the blocks is chosen in a dialog; otherwise they are sorted by name.</param>
        /// 
        public void PlaceChangedBlocks(bool directionLogic)
        {
            string libraryQuery = null;
            // The library query depends on the provider; an unmatched provider leaves it null, and
            // the inner catch then logs the failure and returns.
            if (oConn.Provider == Localization.Messages.BF() || oConn.Provider.Contains(Localization.Messages.Bf()))
            {
                libraryQuery = Localization.Messages.DL();
            }
            else if (oConn.Provider == Localization.Messages.BG() ||
                            oConn.Provider == Localization.Messages.Bg())
            {
                libraryQuery = Localization.Messages.Dl();
            }

            OleDbCommand oComm = new System.Data.OleDb.OleDbCommand(libraryQuery
                                        , oConn);
            try
            {
                Dictionary<string, AttributeRow> partList = new Dictionary<string, AttributeRow>();

                try
                {
                    OleDbDataReader oReader = oComm.ExecuteReader();
                    if (oReader.HasRows)
                    {
                        while (oReader.Read())
                        {
                            AttributeRow db;
                            db = new AttributeRow();
                            db.BlockName = oReader[Localization.Messages.aB()].ToString();
                            db.Layer = oReader[Localization.Messages.DM()].ToString();
                            db.FilePath = oReader[Localization.Messages.Dm()].ToString();

                            // Keyed by upper-cased block name, so a later row with the same name
                            // replaces an earlier one.
                            partList[db.GetKey()] = db;//iPartNum

                        }//while
                    }// if has rows
                    oReader.Close();
                    oReader.Dispose();
                }
                catch (Exception ex)
                {
                    oEx.LogException(ex, Localization.Messages.bh(), Localization.Messages.DN() + SyncMode);
                    MessageBox.Show(Localization.Messages.bi() + ex.Message
                        + Localization.Messages.Dn() + AcDbCommands.currentSession.TargetName + Localization.Messages.DO(), caption
                        , MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                List<DrawingRecord> dbBlocks_to_add_in_DWG = new List<DrawingRecord>();

                //  iPart number in DB exists in Autocad
                foreach (DrawingRecord bv in dbSyncedList)
                {

                    // Only records whose handle is b(), i.e. with no block yet, are placed; the
                    // first library row with the same name supplies file and layer.
                    if (bv.handle == Localization.Messages.b())// Only go for non-existing brefs.
                    {
                        foreach (AttributeRow db in partList.Values)
                        {
                            if (bv.blockName.ToUpper() == db.BlockName.ToUpper())
                            {
                                bv.drawingFile = db.FilePath; //  DB side drawing file
                                bv.layer = db.Layer; // DB side layer

                                // Let's insert
                                dbBlocks_to_add_in_DWG.Add(bv);
                                break;
                            }
                        }

                    }


                }

                // Records without a library row are not placed.
                this.Insert_DWG_Block(dbBlocks_to_add_in_DWG, directionLogic);

            }
            catch (Exception ex)
            {

                oEx.LogException(ex, Localization.Messages.bh(), Localization.Messages.DN() + SyncMode);
                MessageBox.Show(Localization.Messages.Do() + ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                // Runs on the early returns too, releasing the command.
                oComm.Cancel();
                oComm.Dispose();
            }
        }

        // -------------------------------------------------------
        // Procedure     : Insert_DWG_Block
        // Description   : Add DWG block using DB record
        // Return        : 
        // Arguments     : 
        // Side Effects  : 
        // -------------------------------------------------------
        private void Insert_DWG_Block(List<DrawingRecord> oDBbItmList, bool aDirectionTrigger)
        {
            // Nothing to place: prints five messages and does not prompt.
            if (oDBbItmList.Count == 0)
            {
                oDoc.Editor.WriteMessage(Localization.Messages.DP());
                oDoc.Editor.WriteMessage(Localization.Messages.Dp());
                oDoc.Editor.WriteMessage(Localization.Messages.DQ());
                oDoc.Editor.WriteMessage(Localization.Messages.Dq());
                oDoc.Editor.WriteMessage(Localization.Messages.DR());
                return;
            }

            // order of the new blocks
            if (aDirectionTrigger)
            {
                // The dialog order may keep equal names apart; each name change then starts a new
                // column.
                this.SortByDialog(ref oDBbItmList);
            }
            else
            {
                // Sorting by upper-cased name keeps equal names together, so each name forms one
                // column.
                oDBbItmList.Sort((first, second) => first.blockName.ToUpper().CompareTo(second.blockName.ToUpper()));
            }

            // * setup the mouse pointer
            Autodesk.AutoCAD.Geometry.Point3d pickedPt;

            // Modify global insertion point
            var ed = PELREDEX_AutoCAD.Commons1.ThisEditor();

            // A non-OK result inserts nothing, and the database is left unchanged.
            var rst1 = ed.GetPoint(Localization.Messages.Dr());

            if (rst1.Status == PromptStatus.OK)
            {

                pickedPt = rst1.Value;
                double x = pickedPt.X;
                double y_backup = pickedPt.Y;
                double block_x_distance = -1;
                double block_y_distance = -1;
                string last_part_no = null;

                Autodesk.AutoCAD.DatabaseServices.Transaction oTrans
                    = PELREDEX_AutoCAD.Commons1.NewTrans(oDoc.Database);
                using (oTrans)
                {
                    AcadDrawing dLib = new AcadDrawing(oDoc.Database, oTrans);
                    foreach (DrawingRecord dbRef in oDBbItmList)
                    {
                        if (last_part_no == null)
                        {
                            last_part_no = dbRef.blockName.ToUpper();
                        }
                        else if (last_part_no != dbRef.blockName.ToUpper())
                        {
                            // A new name starts a column at block_x_distance * 1.5 to the right,
                            // back at the picked y. That distance already includes 1.5, so a width
                            // of 10 gives a 22.5 shift, and a name whose first insert failed
                            // shifts by -1.5.
                            pickedPt = new Autodesk.AutoCAD.Geometry.Point3d(pickedPt.X + block_x_distance * 1.5, y_backup, 0);
                            block_y_distance = -1;
                            block_x_distance = -1;
                            last_part_no = dbRef.blockName.ToUpper();
                        }

                        Autodesk.AutoCAD.DatabaseServices.BlockReference oBref =
                                    this.InsertBlockFromDb(dbRef, pickedPt, dLib);

                        // Adjust Y
                        if (oBref != null)
                        {
                            // Size is measured once per name, from its first inserted block.
                            if (block_y_distance < 0)
                            {

                                // get blk geometric size
                                var ext = oBref.GeometricExtents;

                                // Y size
                                block_y_distance = ext.MaxPoint.Y - ext.MinPoint.Y;
                                block_x_distance = ext.MaxPoint.X - ext.MinPoint.X;
                                // gap between the next one
                                block_y_distance = block_y_distance * 1.5;
                                block_x_distance = block_x_distance * 1.5;
                                // A flat block uses half the x gap as its y step; e.g. width 10,
                                // height 0 gives x 15 and y 7.5. A zero width likewise takes half
                                // the y step.
                                if (block_y_distance <= 0.001)
                                {
                                    block_y_distance = block_x_distance / 2;
                                    
                                }
                                if((block_x_distance < 0.001 ))
                                {
                                    block_x_distance = block_y_distance / 2;
                                }   
                            }

                            // Next block of the same name goes one step further down.
                            pickedPt = new Autodesk.AutoCAD.Geometry.Point3d(pickedPt.X, pickedPt.Y - block_y_distance, 0);
                        } // if oBref 

                    } // for dbRef

                    // Commits all inserted blocks and layers together.
                    oTrans.Commit();

                }// using oTrans
            }

            return;
        }
        private Autodesk.AutoCAD.DatabaseServices.BlockReference InsertBlockFromDb(DrawingRecord dbRef
                                       , Autodesk.AutoCAD.Geometry.Point3d point
                                       , AcadDrawing drawingLib)
        {
            // Inserts the named block from this drawing's table. If that throws, it loads the file
            // recorded for the part as a hidden database and inserts from there. It then sets the
            // layer, copies DB values into the attributes and writes the new handle back.
            PELREDEX_AutoCAD.AcadBlock oBlb = new PELREDEX_AutoCAD.AcadBlock(drawingLib.CurSpace(OpenMode.ForRead), drawingLib);

            // find
            Autodesk.AutoCAD.DatabaseServices.BlockReference oRef;
            DrawingRecord bv;
            try
            {
                // Read-mode insertion; the false argument is passed as given.
                oRef = oBlb.InsertBlock(dbRef.blockName, point, 1d, 0d, OpenMode.ForRead, false);
            }
            catch
            {// could be external block..                                                      
                Autodesk.AutoCAD.DatabaseServices.Database insertForeignDB = null;
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Document doc = null;

                    insertForeignDB
                        = PELREDEX_AutoCAD.Commons1.OpenDwgAsHiddenDatabase(dbRef.drawingFile, ref doc);
                    // temporarily insert DWG to memory
                    oRef = drawingLib.Transaction.GetObject(
                    oBlb.InsertBlock(dbRef.blockName, insertForeignDB, point, 1d, 0d), OpenMode.ForRead)
                                    as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    // The hidden database is disposed once the block has been inserted from it.
                    insertForeignDB.Dispose(); // closes it..

                }
                catch (Exception ex)
                {
                    insertForeignDB?.Dispose();
                    oEx.LogException(ex, Localization.Messages.DS(), Localization.Messages.Ds());
                    // Null tells Insert_DWG_Block to skip the y step for this record.
                    return null;
                }
            } // try insertBlock 

            try
            {
                // Setting a layer the drawing lacks throws, which leads to creating it below.
                oRef.Layer = dbRef.layer;
            }
            catch
            {

                try
                {

                    Autodesk.AutoCAD.DatabaseServices.LayerTable oLayTb = drawingLib.Layers(OpenMode.ForWrite);
                    Autodesk.AutoCAD.DatabaseServices.LayerTableRecord oLayView = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord();
                    oLayView.Name = dbRef.layer;
                    oLayTb.Add(oLayView);
                    drawingLib.Transaction.AddNewlyCreatedDBObject(oLayView, true);
                    // Retries after the layer record is added; a failure is logged and the block
                    // keeps its layer.
                    oRef.Layer = dbRef.layer;        // newly added.

                }
                catch (Exception ex)
                {
                    oEx.LogException(ex, Localization.Messages.DS(), Localization.Messages.DT() + dbRef.layer);
                }
            } // try layer

            // Reads the new block back; null parent gives placeholder parent values.
            bv = this.get_BV(oRef, drawingLib.Transaction, null);

            // Fills the new block's attributes from the DB values of DBtoDWG and TwoWay
            // definitions.
            this.update_bref_dwg(bv, dbRef, drawingLib);

            // Stores the new handle, so the record no longer has handle b() and is not placed
            // again.
            this.UpdateSyncColumn(dbRef, Localization.Messages.cG(), bv.handle);

            return oRef;
        }


        private void SortByDialog(ref List<DrawingRecord> bList)
        {
            // The list is shown as a table in a modal dialog for the user to order.
            System.Data.DataTable dat = DrawingRecord.ToDataTable(bList);

            FENROTOR.AcDbMgd.SortedTable oV = new FENROTOR.AcDbMgd.SortedTable();
            oV.BlockData = dat;
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(oV) == System.Windows.Forms.DialogResult.OK)
            {
                // Reordered only when the dialog closes with OK; otherwise the list keeps its
                // order.
                DrawingRecord.ReorderByIndices(oV.sortedRes, ref bList);
            }
        }

        #endregion

        /// <summary>
        /// One row of the library query: block name, layer and drawing file; GetKey upper-cases the
        /// name for partList.
        /// </summary>
        private struct AttributeRow
        {
            public string BlockName;
            public string Layer;
            public string FilePath;

            public string GetKey()
            {
                return BlockName.ToUpper();
            }
        }
    }

}
