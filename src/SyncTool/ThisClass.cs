namespace SyncTool
{
    /// <summary>
    /// Texts and constants of the drawing register (DrawingRecorder), ErrorLogger and BlockHelper.
    /// </summary>
    class ThisClass
    {
        // Drawing register: select and insert, the drawing name as parameter
        public const string selectSQLcom1 = "SELECT * FROM [Drawings] WHERE [DrawingName] = '";
        public const string selectSQLcom2 = selectSQLcom1;
        public const string insertSQL = "INSERT INTO [Drawings] ([DrawingName]) VALUES (?)";
        public const string SQLselectionPrm1 = "@DrawingName";
        public const string sqlEscSymb = "'";
        public const string sqlEscSymbRep = "''";

        // Providers
        public const string prov2000a = "Microsoft.Jet.OLEDB.4.0";
        public const string prov07a = "Microsoft.ACE.OLEDB";
        public const string prov07b = "SQLOLEDB";
        public const string prov10 = "SQLNCLI11";

        // Registry key and debug switch
        public const string fullSubkey = "Software\\FENROTOR\\AcDbMgd";
        public const string swiDeb = "DebugMessages";

        // Defaults
        public const string defaultText = "<none>";
        public const string anonymousBlockPrefix = "*";

        // DrawingRecorder texts
        public const string dot = ".";
        public const string dictText1 = "\nThe drawing is read-only: it is not synced.";
        public const string dictText2 = "\nThe drawing has no name: save it first.";
        public const string dictText2b = "\nData source: ";
        public const string dictText3 = "\nProfile folder: ";
        public const string dictText3i = "\nThe drawing is now registered in the data source.";
        public const string dictText4 = "\nThe data source was not found.";
        public const string dictText5 = "\nThe data source could not be opened.";
        public const string dictText6 = "\nThe drawing is registered.";
        public const string dictText7 = "\nThe drawing is not registered: use AcDbMake.";
        public const string dictTextNotInDB = "\nThe drawing is not in the data source.";
        public const string selectionInfo = "\nRegistering the drawing in ";
        public const string selectionInfo2 = "\nFile: ";
        public const string selectionInfo3 = ", database: ";
        public const string setDrawingInDBErrorMsg = "\nThe drawing was already registered.";
        public const string sourceFunctionDBcommon = "DrawingRecorder";
        public const string SQLselectionReadConDB = "Read the drawing register";
        public const string SQLselectionInsDB = "Register the drawing";
        public const string fileForThisDrawing = "The data source of this drawing gave an error: ";
        public const string fileAndDbMessage = "\nData source: ";
        public const string fileExistsAndDb = "\nDrawing: ";
        public const string outerTransactionError = "Drawing register";
        public const string setDbInDrgErrorTitle = "Register the drawing";

        // ErrorLogger texts and log file
        public const string sourceFunctionSep = " in ";
        public const string disAddErr = ": ";
        public const string catchError = "\nError: ";
        public const string fenrotorFile = "\\AcDbMgd.log";
        public const string badSql = "\nThis SQL failed: ";
        public const string readSql = "\n";
        public const string sqlErrorEnd = "\n";

        // BlockHelper texts
        public const string selectBlocks = "Collect the block references of ";
        public const string blockRef = "BlockHelper";
        public const string failDynamicGetDef = "Read the dynamic block definition";
        public const string failExplode = "Explode ";
    }
}
