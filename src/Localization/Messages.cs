/*
 * Supplies the plug-in's texts through parameterless static methods. Each method returns a
 * literal, another member's result, a SyncTool constant or a concatenation of these. Nothing is
 * stored, so every call rebuilds a composite text from its parts. The SQL fragments leave table
 * names, values and ids to go between them: square brackets quote identifiers, and single quotes
 * open and close text values. Composite members such as Bs(), cF() and cJ() take their column
 * names from aB(), cG(), cV(), cv() and Bx(), so renaming one of those changes every statement
 * built on it.
 */
namespace Localization
{
    /// <summary>
    /// The texts of the plug-in: command-line and message-box texts, dialog control names and
    /// captions, the RunSync contexts, and the names and SQL fragments of the data source (Jet SQL;
    /// the fragments join into whole statements where the callers put them together).
    /// Members that stand for the same text return one another.
    /// </summary>
    internal static class Messages
    {
        // ---- Licence (no key is kept here) ----
        public static string ProductKey() => b();
        public static string LicenseCode() => b();
        public static string SpecialKey() => b();
        public static string LicenseOkValue() => "LICENSED";
        public static string TrialMessage() => "This copy of AcDb is not registered.";

        // ---- Banner and general texts ----
        public static string Separator() => "\n----------------------------------------";
        public static string NewLine() => "\n";
        public static string VersionLabel() => " version ";
        public static string CompanyLabel() => ", ";
        public static string Caption() => "AcDb";
        public static string Y() => Caption();
        public static string b() => "";
        public static string c() => "\n";
        public static string d() => ": ";

        // ---- Registry ----
        public static string RegistryKeyPath() => SyncTool.Constants.registryKeyPath;
        public static string EndUpdateValueName() => "EndUpdate";
        /// <summary>
        /// Returns Constants.registryKeyPath through RegistryKeyPath(). That path names no hive, so
        /// whoever opens it chooses the hive.
        /// </summary>
        public static string e() => RegistryKeyPath();
        public static string F() => EndUpdateValueName();
        public static string aJ() => SyncTool.Constants.debugMessagesValueName;

        // ---- RunSync contexts: only the two insert contexts contain Db() ----
        public static string O() => "AcDbIn";
        public static string r() => "DocumentCreated";
        public static string v() => "AcDbOut";
        public static string L() => "BeginSave";
        public static string Db() => "Insert";
        public static string N() => "AcDbInsert";
        public static string R() => "AcDbInsertBySort";
        public static string InCommandContext() => O();
        public static string DocumentCreatedContext() => r();
        public static string OutCommandContext() => v();
        public static string BeginSaveContext() => L();
        public static string InsertCommandContext() => N();
        public static string InsertBySortContext() => R();
        public static string LogRecordContext() => "LogRecord";
        public static string InitializeContext() => "Initialize";
        public static string TerminateContext() => "Terminate";
        public static string SettingsContext() => "AcDbSettings";
        public static string GetDrawingContext() => "GetThisAcDb_Drawing";
        public static string DocumentDestroyedContext() => "DocumentToBeDestroyed";
        public static string LogSource() => "AcDbCommands";

        // ---- Commands ----
        public static string TerminateErrorMessage() => "Error while unloading AcDb:\n";
        public static string InitializeErrorMessage() => "Error while loading AcDb:\n";
        public static string LoadedMessage() => "\nAcDb loaded.";
        public static string NotRegistered() => "\nAcDb is not registered.";
        /// <summary>
        /// Read through Core.Application.GetSystemVariable. That method indexes a dictionary, so it
        /// throws KeyNotFoundException unless SetSystemVariable has put ACADVER in first.
        /// </summary>
        public static string CadVersionVariable() => "ACADVER";
        public static string UnsupportedVersionMessage() => "This AutoCAD version is not supported by AcDb.";
        public static string UnsupportedVersionCaption() => Caption();
        public static string ExportingMessage() => "\nExporting attributes to the database...";
        public static string ImportingMessage() => "\nImporting attributes from the database...";
        public static string EditedCountLabel() => "\nEdited block references: ";
        public static string DocumentCountLabel() => "\nRegistered documents: ";
        public static string DoneMessage() => "\nDone.";
        public static string DataSourcePrompt() => "\nData source name: ";
        public static string SyncOnOpenPrompt() => "\nSync on open (0 = no, 1 = yes): ";
        public static string SettingsRecordKey() => p();
        public static string DataSourceSetMessage() => "\nData source set to: ";
        public static string SyncFailedMessage() => "\nSync failed.";
        public static string SyncSkippedMessage() => "\nNo sync on open for this drawing.";
        public static string EndUpdateDisabledMessage() => "\nThe sync at load is turned off.";
        public static string EndUpdateHintMessage() => "\nTick the sync option in AcDbSettings to turn it on.";
        public static string LogRecordDoneMessage() => "\nDrawing table updated.";
        public static string BeginSaveErrorMessage() => "Error while saving to the database:\n";
        /// <summary>
        /// Two line feeds leave one blank line between the texts on either side of it.
        /// </summary>
        public static string ErrorDetailSeparator() => "\n\n";
        public static string SetupErrorMessage() => "\nError in the mapping editor: ";

        // ---- SortedTable ----
        public static string DialogFontName() => "Microsoft Sans Serif";
        public static string CancelButtonName() => "Cancel_btn";
        public static string OkButtonName() => "OK_btn";
        public static string MessageLabelText() => "MessageTxt";
        public static string SortedTableName() => "SortedTable";
        public static string SortedTableCaption() => "Order of the blocks to insert";

        // ---- DrawingRecord: the handle of a record not yet placed in a drawing ----
        public static string NoKind() => b();
        public static string IndexColumn() => "row";
        public static string NameColumn() => "Block";
        public static string ValueColumn() => "Layer";

        // ---- SyncForm and AttributeSyncForm ----
        public static string InvalidValue() => "Names in red are unknown.";
        public static string UpdateFailed() => "Update failed: ";
        public static string SelectOneRow() => "Select one row first.";
        public static string bt() => SyncTool.AttributeSyncForm.AttributeTagMarker;
        public static string NullValue() => bt();
        public static string bU() => "okButton";
        public static string bu() => "drawingList";
        public static string bV() => "attributeList";
        public static string bv() => "Select several attributes to add one row each.";
        public static string bW() => "databaseList";
        public static string bw() => "tableList";
        public static string bX() => "columnList";
        public static string bx() => "drawingLabel";
        public static string bY() => "Block";
        public static string by() => "attributeLabel";
        public static string bZ() => "Attribute";
        public static string bz() => "databaseLabel";
        public static string CA() => "Database";
        public static string Ca() => "tableLabel";
        public static string CB() => "Table";
        public static string Cb() => "columnLabel";
        public static string CC() => "Column";
        public static string Cc() => "directionCombo";
        public static string CD() => "directionLabel";
        public static string Cd() => "Sync direction";
        public static string CE() => "AttributeSyncForm";
        public static string Ce() => "Block attribute to database column";

        // ---- Link table: one row per mapping ----
        public static string aa() => "DBConnection";
        public static string aB() => "BlockName";
        public static string ab() => "ID";
        public static string aC() => "AttributeTag";
        public static string ac() => "Direction";
        public static string aD() => "DB to DWG";
        public static string ad() => "DWG to DB";
        public static string aE() => "Sync";
        public static string ae() => "None";
        /// <summary>
        /// Upper-case forms built with ToUpper on each call: aF() gives DB TO DWG, af() gives DWG
        /// TO DB and aG() gives SYNC. They follow any change to aD(), ad() and aE().
        /// </summary>
        public static string aF() => aD().ToUpper();
        public static string af() => ad().ToUpper();
        public static string aG() => aE().ToUpper();
        public static string ag() => "!";
        public static string aH() => "|";

        // ---- Data source files ----
        public static string ah() => System.IO.Path.DirectorySeparatorChar.ToString();
        public static string aI() => ".accdb";
        public static string al() => ".";
        /// <summary>
        /// The head of a connection string. Constants.aceProvider plus .12.0 gives
        /// Provider=Microsoft.ACE.OLEDB.12.0;Data Source=, and the database file path is appended
        /// after it.
        /// </summary>
        public static string ai() => "Provider=" + SyncTool.Constants.aceProvider + ".12.0;Data Source=";
        /// <summary>
        /// A file-name pattern built from aI(), giving *.accdb.
        /// </summary>
        public static string Bb() => "*" + aI();
        public static string BA() => "AcDb";
        public static string Ba() => "General";
        public static string BB() => "AcDbFolder";

        // ---- acDbSettings ----
        public static string aj() => "Data source ";
        /// <summary>
        /// aj() + a name + aK() or ak() + a folder reads Data source X found in Y. The leading and
        /// trailing spaces in aK() and ak() keep the words apart.
        /// </summary>
        public static string aK() => " found in ";
        public static string ak() => " not found in ";
        public static string aL() => "The link table could not be read: ";
        public static string aM() => "sourceTextBox";
        public static string am() => "sourceLabel";
        public static string aN() => "Data source:";
        public static string an() => "settingsGroupBox";
        public static string aO() => "Settings";
        public static string ao() => "saveAllBlockCheckBox";
        public static string aP() => "Save the block list to the drawing table";
        public static string ap() => "Kept in this drawing";
        public static string aQ() => "registryOptionCheckBox";
        public static string aq() => "Show debug messages";
        public static string aR() => "browseButton";
        public static string ar() => "Browse...";
        public static string aS() => "connectButton";
        public static string @as() => "Connect";
        public static string aT() => "syncOnOpenCheckBox";
        public static string at() => "Sync on open";
        public static string aU() => "enableSyncCheckBox";
        public static string au() => "Sync when AcDb loads";
        public static string aV() => "okButton";
        public static string av() => "OK";
        public static string aW() => "editSyncButton";
        public static string aw() => "Edit sync...";
        public static string aX() => "cancelButton";
        public static string ax() => "Cancel";
        public static string aY() => "acDbSettings";
        public static string ay() => "AcDb Settings";
        public static string p() => "ACDB_SETTINGS";
        public static string aZ() => "\nSync on open is on.";
        public static string az() => "\nSync on open is off.";

        // ---- DatabaseHelper and AccessDatabaseFile ----
        public static string BC() => "\nThe database ";
        public static string Bc() => " could not be read: ";
        /// <summary>
        /// These match the ADO.NET schema names: the Tables collection, its TABLE type and its
        /// TABLE_NAME column.
        /// </summary>
        public static string BD() => "Tables";
        public static string Bd() => "TABLE";
        public static string Bh() => "TABLE_NAME";
        /// <summary>
        /// BE() + a table name + Be() gives SELECT * FROM [Parts]. The brackets let names that hold
        /// spaces or reserved words through.
        /// </summary>
        public static string BE() => "SELECT * FROM [";
        public static string Be() => "]";
        public static string BF() => SyncTool.Constants.jetProvider;
        public static string Bf() => SyncTool.Constants.aceProvider;
        public static string BG() => SyncTool.Constants.sqlServerProvider;
        public static string Bg() => SyncTool.Constants.sqlNativeClientProvider;
        /// <summary>
        /// A SQL Server statement that stops row-count messages for the rest of a batch. It ends in
        /// "; " so the next statement can follow directly.
        /// </summary>
        public static string BH() => "SET NOCOUNT ON; ";
        /// <summary>
        /// BI() + a table + Bi() gives DELETE FROM [T] with no WHERE clause, so it removes every
        /// row of that table.
        /// </summary>
        public static string BI() => "DELETE FROM [";
        public static string Bi() => "]";
        /// <summary>
        /// BJ() + table + Bj() + column + BK() + BU() gives ALTER TABLE [T] ADD COLUMN [C]
        /// TEXT(255).
        /// </summary>
        public static string BJ() => "ALTER TABLE [";
        public static string Bj() => "] ADD COLUMN [";
        public static string BK() => "] ";
        public static string BQ() => "UPDATE ";
        public static string Bq() => " = '";
        public static string BR() => "'";
        public static string BS() => "DBLinks";
        /// <summary>
        /// SELECT * FROM [DBLinks], the link table named by BS().
        /// </summary>
        public static string Br() => "SELECT * FROM [" + BS() + "]";
        /// <summary>
        /// The four ? marks are positional OLE DB placeholders. OleDbCommand binds them by order,
        /// so values must be added as block name, attribute tag, connection and direction.
        /// </summary>
        public static string Bs() => "INSERT INTO [" + BS() + "] ([" + aB() + "], [" + aC() + "], [" + aa() + "], [" + ac() + "]) VALUES (?, ?, ?, ?)";
        /// <summary>
        /// BT() goes between two quoted values and Bt() closes the list: a + BT() + b + Bt() gives
        /// a', 'b').
        /// </summary>
        public static string BT() => "', '";
        public static string Bt() => "')";
        public static string BU() => "TEXT(255)";
        public static string Bu() => ": ";
        public static string BV() => "Some columns could not be added:";
        public static string Bv() => Caption();
        /// <summary>
        /// The prefix of Access system table names (MSys...) in upper case. Matching on it needs
        /// the name upper-cased or compared without regard to case.
        /// </summary>
        public static string BW() => "MSYS";
        public static string Bw() => "ID";
        /// <summary>
        /// Upper-case forms of cG(), cV(), cv() and aB(): HANDLE, PARENTBLOCK, PARENTHANDLE and
        /// BLOCKNAME.
        /// </summary>
        public static string BX() => cG().ToUpper();
        public static string Bx() => "DRAWING";
        public static string BY() => cV().ToUpper();
        public static string By() => cv().ToUpper();
        public static string BZ() => aB().ToUpper();
        /// <summary>
        /// Bz() + table + bA() + database + ba() + error reads The columns of table T in D could
        /// not be read: ...
        /// </summary>
        public static string Bz() => "The columns of table ";
        public static string bA() => " in ";
        public static string ba() => " could not be read: ";

        // ---- AttributeSyncService ----
        public static string bf() => "'";
        /// <summary>
        /// A doubled quote is how SQL writes one ' inside a quoted value: A'B becomes A''B, which
        /// reads back as A'B.
        /// </summary>
        public static string bG() => "''";
        public static string bh() => "AttributeSyncService";
        public static string bi() => "The database could not be read: ";
        public static string bk() => "\nData source: ";
        public static string bL() => "\nFile: ";
        public static string bl() => ", database: ";
        public static string W() => "The sync failed: ";
        public static string CW() => "\nDatabase to drawing...";
        public static string Cw() => "AttributeSyncService";
        public static string CX() => "PushDbToDrawing ";
        public static string Cx() => "\nNo block reference was updated.";
        public static string CY() => "\nBlock references updated: ";
        public static string Cy() => "\nDatabase to drawing done.";
        public static string CZ() => "update_bref_dwg";
        /// <summary>
        /// Each report label ends so that a count follows it. ca() adds its note and a line feed
        /// after the count that follows cA().
        /// </summary>
        public static string Cz() => "\nBlock references without a database record: ";
        public static string cA() => "\nDatabase records whose block reference is gone: ";
        public static string ca() => " (their handle is cleared)\n";
        public static string cB() => "\nDuplicate database records removed: ";
        public static string cb() => "\n";
        /// <summary>
        /// Closes a table name and filters on the ID column: cg()... or BI() + T + cC() + 7 ends in
        /// [T] WHERE [ID] = 7.
        /// </summary>
        public static string cC() => "] WHERE [" + Bw() + "] = ";
        public static string cc() => "";
        public static string cD() => "FixSyncRecord";
        public static string cd() => "DWGrefsToDBPair";
        public static string cE() => "Find_Orphan_brefs_for_new_DB_item";
        public static string ce() => "INSERT INTO [";
        /// <summary>
        /// Dg() joins ce(), DE() and this fragment into INSERT INTO [DrawingBlocks] ([DRAWING],
        /// [Handle], [BlockName], [ParentBlock], [ParentHandle]) VALUES (' . Five values then
        /// follow, separated by BT() and closed by Bt().
        /// </summary>
        public static string cF() => "] ([" + Bx() + "], [" + cG() + "], [" + aB() + "], [" + cV() + "], [" + cv() + "]) VALUES ('";
        /// <summary>
        /// Returns the last identity value generated on the same connection, so it has to run on
        /// the connection that made the insert.
        /// </summary>
        public static string cf() => "SELECT @@IDENTITY";
        public static string cG() => "Handle";
        public static string y() => b();
        /// <summary>
        /// cg() + Parts + cJ() + Valve + cI() + 12 gives UPDATE [Parts] SET [BlockName] = 'Valve'
        /// WHERE [ID] = 12. cj() and cK() set ParentBlock and ParentHandle the same way.
        /// </summary>
        public static string cg() => "UPDATE [";
        public static string cH() => "] SET [";
        public static string ch() => "] = '";
        public static string cI() => "'" + ci();
        public static string ci() => " WHERE [" + Bw() + "] = ";
        public static string cJ() => cH() + aB() + ch();
        public static string cj() => cH() + cV() + ch();
        public static string cK() => cH() + cv() + ch();
        public static string ck() => "Update the column of table ";
        public static string cL() => "\nDrawing to database...";
        public static string cl() => "PullDrawingToDb ";
        public static string cM() => "\nNo database record was updated.";
        public static string cm() => "\nDatabase records updated: ";
        public static string cN() => "\nDrawing to database done.";
        public static string cn() => "\nDatabase not found: ";
        public static string cO() => "connect_oConn";
        public static string co() => "\nThe database could not be opened: ";
        public static string cP() => "The synced records could not be read: ";
        public static string cp() => "Block ";
        public static string cQ() => ", attribute ";
        public static string cq() => ", link ";
        public static string cR() => "ReadFromDB";
        public static string cr() => "ReadFromDB";
        public static string cS() => "Read the database for ";
        public static string cs() => "\nCheck the link table.";
        public static string cT() => "The table ";
        /// <summary>
        /// cT() + table + ct() reads The table T has no ID column and is left out. It takes the
        /// column name from Bw().
        /// </summary>
        public static string ct() => " has no " + Bw() + " column and is left out.";
        public static string cU() => "Get_Synced_db_Record_For_TB ";
        /// <summary>
        /// BE() + table + cu() + a name + bf() gives SELECT * FROM [T] WHERE [DRAWING] = 'a.dwg'.
        /// </summary>
        public static string cu() => "] WHERE [" + Bx() + "] = '";
        public static string cV() => "ParentBlock";
        public static string cv() => "ParentHandle";
        /// <summary>
        /// cW() + column + cw() + table + cX() + database reads The column C is not in table T of
        /// database D. cZ() gives a closing full stop.
        /// </summary>
        public static string cW() => "The column ";
        public static string cw() => " is not in table ";
        public static string cX() => " of database ";
        public static string cx() => BU();
        public static string cY() => "The table ";
        public static string cy() => " could not be checked: ";
        public static string cZ() => ".";
        public static string cz() => "CollectDrawingRefs ";
        public static string DA() => "The drawing could not be read: ";
        public static string Da() => b();
        /// <summary>
        /// Orders by ab(), which holds the same ID text as Bw() but does not call it.
        /// </summary>
        public static string DB() => " ORDER BY [" + ab() + "]";
        public static string DC() => "DiffLists ";
        public static string Dc() => "The drawing and the database could not be compared: ";
        public static string DD() => "RunSync ";
        public static string Dd() => "\nErrors: ";
        public static string DE() => "DrawingBlocks";
        public static string De() => "UpdateDrawingTable";
        public static string DF() => "Update the drawing table for ";
        /// <summary>
        /// Gives DELETE FROM [DrawingBlocks] WHERE [DRAWING] = . Appending DG() leaves a ?
        /// placeholder for the drawing name.
        /// </summary>
        public static string Df() => BI() + DE() + "] WHERE [" + Bx() + "] = ";
        public static string DG() => "?";
        public static string Dg() => ce() + DE() + cF();
        public static string DH() => "\nThe data source has no drawing table.";
        public static string Dh() => "UpdateDrawingTable";
        public static string DI() => "\nFirst corner of the insertion area: ";
        /// <summary>
        /// The point named here, 150,-100, is written into the text; it does not come from any
        /// constant.
        /// </summary>
        public static string Di() => "\nNo point given: 150,-100 is used.";
        public static string DJ() => "\nOpposite corner: ";
        public static string Dj() => "\nNo corner given: the default spacing is used.";
        /// <summary>
        /// DK() + 10 + Dk() + 5 reads Spacing X: 10, Y: 5.
        /// </summary>
        public static string DK() => "\nSpacing X: ";
        public static string Dk() => ", Y: ";
        public static string DL() => "SELECT * FROM [BlockLibrary]";
        public static string Dl() => DL();
        public static string DM() => "Layer";
        public static string Dm() => "DrawingFile";
        public static string DN() => "PlaceChangedBlocks ";
        public static string Dn() => "\nCheck the block library of data source ";
        public static string DO() => ".";
        public static string Do() => "The blocks could not be inserted: ";
        public static string DP() => "\nNo block to insert.";
        /// <summary>
        /// Dp(), DQ() and Dq() each start with a line feed, so joined in that order they print as
        /// three lines.
        /// </summary>
        public static string Dp() => "\nThe database lists no block of this drawing";
        public static string DQ() => "\nthat the drawing lacks, or the block library";
        public static string Dq() => "\ndoes not name it.";
        public static string DR() => "\n";
        public static string Dr() => "\nInsertion point: ";
        public static string DS() => "InsertBlockFromDb";
        public static string Ds() => "The block could not be read from its drawing file.";
        /// <summary>
        /// The text ends in a space so that a layer name can follow it directly.
        /// </summary>
        public static string DT() => "Set the layer ";
    }
}
