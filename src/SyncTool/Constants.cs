/*
 * Compile-time string constants: the SQL for the Drawings register, OLE DB provider names, the
 * registry location, and message and context texts. Messages forwards some of them. Being const,
 * their values are copied into any assembly that uses them when that assembly is compiled.
 */
namespace SyncTool
{
    /// <summary>
    /// Texts and constants of the drawing register (DrawingRecorder), ErrorLogger and BlockHelper.
    /// </summary>
    class Constants
    {
        // Drawing register: select and insert, the drawing name as parameter
        public const string selectDrawingSql = "SELECT * FROM [Drawings] WHERE [DrawingName] = '";
        /// <summary>
        /// OleDbCommand binds ? placeholders by position, so drawingNameParameter only labels the
        /// single value this placeholder takes.
        /// </summary>
        public const string insertDrawingSql = "INSERT INTO [Drawings] ([DrawingName]) VALUES (?)";
        public const string drawingNameParameter = "@DrawingName";
        public const string sqlQuote = "'";
        /// <summary>
        /// selectDrawingSql ends in an open quote. The name follows with each ' replaced by
        /// sqlQuoteEscaped, then sqlQuote closes it: A'B.dwg gives [DrawingName] = 'A''B.dwg'.
        /// </summary>
        public const string sqlQuoteEscaped = "''";

        // Providers
        public const string jetProvider = "Microsoft.Jet.OLEDB.4.0";
        /// <summary>
        /// No version here; Messages.ai() appends .12.0 for its connection string.
        /// </summary>
        public const string aceProvider = "Microsoft.ACE.OLEDB";
        public const string sqlServerProvider = "SQLOLEDB";
        public const string sqlNativeClientProvider = "SQLNCLI11";

        // Registry key and debug switch
        public const string registryKeyPath = "Software\\FENROTOR\\AcDbMgd";
        public const string debugMessagesValueName = "DebugMessages";

        // Defaults
        public const string defaultText = "<none>";
        /// <summary>
        /// Layout spaces such as *Model_Space also start with this prefix, so a test on it alone
        /// matches them as well. BlockTableRecord.IsAnonymous leaves layouts out.
        /// </summary>
        public const string anonymousBlockPrefix = "*";

        // DrawingRecorder texts
        public const string dot = ".";
        public const string readOnlyMessage = "\nThe drawing is read-only: it is not synced.";
        public const string unnamedMessage = "\nThe drawing has no name: save it first.";
        public const string dataSourceLabel = "\nData source: ";
        public const string profileFolderLabel = "\nProfile folder: ";
        public const string registeredNowMessage = "\nThe drawing is now registered in the data source.";
        public const string dataSourceNotFoundMessage = "\nThe data source was not found.";
        public const string dataSourceNotOpenedMessage = "\nThe data source could not be opened.";
        public const string registeredMessage = "\nThe drawing is registered.";
        public const string notRegisteredMessage = "\nThe drawing is not registered: use AcDbMake.";
        public const string notInDataSourceMessage = "\nThe drawing is not in the data source.";
        public const string registeringLabel = "\nRegistering the drawing in ";
        public const string fileLabel = "\nFile: ";
        public const string databaseLabel = ", database: ";
        public const string alreadyRegisteredMessage = "\nThe drawing was already registered.";
        public const string recorderSource = "DrawingRecorder";
        public const string readRegisterContext = "Read the drawing register";
        public const string registerContext = "Register the drawing";
        public const string dataSourceErrorMessage = "The data source of this drawing gave an error: ";
        public const string errorDrawingLabel = "\nDrawing: ";
        public const string readErrorTitle = "Drawing register";
        public const string registerErrorTitle = "Register the drawing";

        // ErrorLogger texts and log file
        public const string sourceSeparator = " in ";
        public const string contextSeparator = ": ";
        public const string errorLabel = "\nError: ";
        /// <summary>
        /// Starts with a backslash, so it is appended straight to a folder path that lacks a
        /// trailing separator.
        /// </summary>
        public const string fenrotorFile = "\\AcDbMgd.log";
        public const string failedSqlLabel = "\nThis SQL failed: ";
        public const string sqlErrorSeparator = "\n";
        public const string sqlErrorEnd = "\n";

        // BlockHelper texts
        public const string collectBlocksContext = "Collect the block references of ";
        public const string blockHelperSource = "BlockHelper";
        public const string readDynamicDefinitionContext = "Read the dynamic block definition";
        public const string explodeContext = "Explode ";
    }
}
