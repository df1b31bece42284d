/*
 * Drives the plug-in's commands through a shared host session and checks three things: the text
 * the session prints, the drawing's block references, and the rows in the data source and parts
 * files. Each test builds a Plant under a distinct name inside a using block, opens its drawing,
 * and then runs commands by their typed names and answers. Plant.Query returns each row as one
 * string with its fields joined by '|'. Session is static and shared by every test, so any test
 * that changes Console.Out or ACADVER puts it back in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using FENROTOR.AcDbMgd;
using Xunit;

namespace FENROTOR.AcDbMgd.Tests
{
    /// <summary>
    /// One test a job, run from the host's command line as a user runs it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The banner and the licence refusal are read from Session.LoadTranscript, so this test
        /// runs no command of its own.
        /// </summary>
        [Fact]
        public void LoadPrintsTheBannerAndRefusesWithoutALicence()
        {
            AcadHost.AcadHost host = Session.Host;
            Assert.Contains("FENROTOR AcDbMgd version 1.0.0.0, FENROTOR", Session.LoadTranscript);
            Assert.Contains("AcDb loaded.", Session.LoadTranscript);
            Assert.Contains("AcDb is not registered.", Session.LoadTranscript);
            // IsLicenseValid being false matches the "AcDb is not registered." line in the load
            // transcript.
            Assert.False(StartUp_Class_1.IsLicenseValid());
        }

        [Fact]
        public void AcDbMakeRegistersTheDrawing()
        {
            // register: false leaves the drawing out of Drawings, so after AcDbMake the query must
            // return exactly one row: the drawing's own path.
            using (Plant plant = new Plant("make", register: false))
            {
                plant.Open();
                string output = Session.Run("AcDbMake");
                Assert.Contains("registered in the data source", output);
                Assert.Equal(new[] { plant.Drawing }, Plant.Query(plant.DataSource, "SELECT DrawingName FROM Drawings"));

                // A settings record with only the data source name: the session can't be built,
                // and the commands end without an error escaping them.
                string bare = Path.Combine(Session.Profile, "bare.dwg");
                // Only the data source name is set in the record, so building the session from it
                // fails.
                File.WriteAllText(bare, "xrecord ACDB_SETTINGS\n  text make\n");
                Session.Run("OPEN " + bare);
                // Console.Out is swapped for a StringWriter so that any error escaping the
                // commands and written to the console is caught; the finally block restores it
                // even if Run throws.
                TextWriter console = System.Console.Out;
                StringWriter escaped = new StringWriter();
                System.Console.SetOut(escaped);
                try
                {
                    Session.Run("AcDbMake", "AcDbOut");
                }
                finally
                {
                    System.Console.SetOut(console);
                }
                // An empty capture means nothing was written to the console by either command.
                Assert.Equal("", escaped.ToString());
            }
        }

        [Fact]
        public void AcDbOutWritesAttributesAndTheDrawingTable()
        {
            using (Plant plant = new Plant("out"))
            {
                plant.Open();
                string output = Session.Run("AcDbOut");
                // One row of five fields: block name, handle 100, drawing path, and the TAG and
                // SIZE values the drawing carries.
                Assert.Equal(new[] { "VALVE|100|" + plant.Drawing + "|V-101|50" },
                    Plant.Query(plant.Parts, "SELECT BlockName, Handle, Drawing, TAG, SIZE FROM Valves"));
                // The trailing '|' is an empty ParentBlock.
                Assert.Equal(new[] { "VALVE|100|" },
                    Plant.Query(plant.DataSource, "SELECT BlockName, Handle, ParentBlock FROM DrawingBlocks"));
                Assert.Contains("Edited block references: ", output);

                // A path containing an apostrophe is registered through a ? parameter. Exporting
                // from it must still find the drawing, so both paths end up in DrawingBlocks; DESC
                // fixes their order.
                string quoted = Path.Combine(Session.Profile, "o'neil.dwg");
                File.Copy(plant.Drawing, quoted);
                Plant.Exec(plant.DataSource, "INSERT INTO Drawings (DrawingName) VALUES (?)", quoted);
                Session.Run("OPEN " + quoted, "AcDbOut");
                Assert.Equal(new[] { plant.Drawing, quoted },
                    Plant.Query(plant.DataSource, "SELECT Drawing FROM DrawingBlocks ORDER BY Drawing DESC"));
            }
        }

        [Fact]
        public void AcDbInWritesDatabaseValuesIntoTheDrawing()
        {
            // With "DB to DWG" links, AcDbIn replaces the drawing's own V-101 and 50 with the row
            // inserted below.
            using (Plant plant = new Plant("in", direction: "DB to DWG"))
            {
                plant.Open();
                Plant.Exec(plant.Parts, "INSERT INTO Valves (BlockName, Handle, Drawing, TAG, SIZE) VALUES ('VALVE', '100', ?, 'V-900', '65')", plant.Drawing);
                Session.Run("AcDbIn");
                Assert.Contains("Model VALVE 100 layer=PARTS at (0,0,0) TAG=V-900 SIZE=65", plant.References());
            }
        }

        [Fact]
        public void CommandLineSettingsAreReadBackInTheNextSession()
        {
            using (Plant plant = new Plant("settings"))
            {
                plant.Open();
                // The command-line form takes the data source name "other" and the sync-on-open
                // answer 1. SAVE and CLOSE store the drawing, so the next Open reads both settings
                // back.
                string output = Session.Run("-AcDbSettings", "other", "1", "SAVE", "CLOSE");
                Assert.Contains("Data source set to: other", output);
                output = plant.Open();
                Assert.Contains("Data source: other.", output);
                Assert.Contains("Sync on open is on.", output);
            }
        }

        [Fact]
        public void SettingsDialogStoresTheSettingsAndItsEditButtonSavesTheMappings()
        {
            using (Plant plant = new Plant("dialog"))
            {
                plant.Open();
                List<string> shown = new List<string>();
                bool unknownRed = false;
                // The handler is called for each form shown, and shown collects "type: title" for
                // each one.
                Session.RunWithDialogs(form =>
                {
                    if (form is acDbSettings)
                    {
                        Session.Find<System.Windows.Forms.TextBox>(form, "sourceTextBox").Text = "dialog";
                        Session.Find<System.Windows.Forms.CheckBox>(form, "syncOnOpenCheckBox").Checked = false;
                        Session.Find<System.Windows.Forms.CheckBox>(form, "enableSyncCheckBox").Checked = false;
                        // Edit opens the block editor while the settings dialog is still up, which
                        // is why shown lists two forms.
                        Session.Find<System.Windows.Forms.Button>(form, "editSyncButton").PerformClick();
                    }
                    else if (form.Name == "smartBlockEditor")
                    {
                        System.Windows.Forms.DataGridView grid = Session.Find<System.Windows.Forms.DataGridView>(form, "gridSpreadSheet");
                        // Cells 3 to 5 are joined with '!' into DBConnection and cell 6 becomes
                        // Direction, as the DBLinks rows checked below show.
                        int row = grid.Rows.Add(null, "NOPE", "TAG", "dialog_parts", "Valves", "MAKER", "DWG to DB");
                        // The unknown block name NOPE must turn red before it is renamed to PUMP.
                        unknownRed = grid.Rows[row].Cells[1].Style.ForeColor == System.Drawing.Color.Red;
                        grid.Rows[row].Cells[1].Value = "PUMP";
                        // A block name with an apostrophe checks that the saved mapping keeps the
                        // quote.
                        grid.Rows.Add(null, "O'RING", "TAG", "dialog_parts", "Valves", "TAG", "Sync");
                        Session.Find<System.Windows.Forms.CheckBox>(form, "checkBoxClear").Checked = true;
                        Session.Find<System.Windows.Forms.Button>(form, "btnOK").PerformClick();
                    }
                }, shown, "AcDbSettings", "SAVE", "CLOSE");
                Assert.Equal(new[] { "acDbSettings: AcDb Settings", "SyncForm: Smart Block Editor MAIN" }, shown);
                // The VALVE rows keep their upper-case VALVES, while the new rows keep the case
                // that was typed into the grid.
                Assert.Equal(new[] { "VALVE|TAG|dialog_parts!VALVES!TAG|Sync", "VALVE|SIZE|dialog_parts!VALVES!SIZE|Sync", "PUMP|TAG|dialog_parts!Valves!MAKER|DWG to DB", "O'RING|TAG|dialog_parts!Valves!TAG|Sync" },
                    Plant.Query(plant.DataSource, "SELECT BlockName, AttributeTag, DBConnection, Direction FROM DBLinks ORDER BY ID"));
                Assert.True(unknownRed);
                // The PUMP link names MAKER, a column Valves lacked, so saving the mappings added
                // that column to the parts table.
                Assert.Contains("MAKER", Plant.Query(plant.Parts, "SELECT name FROM pragma_table_info('Valves')"));
                // The unchecked box in the first dialog turned sync on open off.
                Assert.Contains("Sync on open is off.", plant.Open());

                // A second dialog reads back the stored enable-sync state; false shows that the
                // first dialog saved the unchecked box.
                bool syncEnabled = true;
                Session.RunWithDialogs(form =>
                {
                    System.Windows.Forms.CheckBox enableSync = Session.Find<System.Windows.Forms.CheckBox>(form, "enableSyncCheckBox");
                    syncEnabled = enableSync.Checked;
                    enableSync.Checked = true;
                    Session.Find<System.Windows.Forms.Button>(form, "okButton").PerformClick();
                }, null, "AcDbSettings");
                Assert.False(syncEnabled);
            }
        }

        [Fact]
        public void SettingsBrowsePutsTheChosenDataSourceNameInTheBoxAndConnectFindsIt()
        {
            using (Plant plant = new Plant("browse"))
            {
                plant.Open();
                string chosen = null;
                bool connected = false;
                string output = Session.RunWithDialogs(form =>
                {
                    if (form is acDbSettings)
                    {
                        Session.Find<System.Windows.Forms.TextBox>(form, "sourceTextBox").Text = "";
                        Session.Find<System.Windows.Forms.Button>(form, "browseButton").PerformClick();
                        chosen = Session.Find<System.Windows.Forms.TextBox>(form, "sourceTextBox").Text;
                        Session.Find<System.Windows.Forms.Button>(form, "connectButton").PerformClick();
                        // OK being enabled is taken as the sign that Connect found the chosen
                        // file.
                        connected = Session.Find<System.Windows.Forms.Button>(form, "okButton").Enabled;
                        form.Close();
                    }
                    else
                    {
                        // The file dialog: type the chosen file's whole path and open it.
                        form.Controls.OfType<System.Windows.Forms.ComboBox>().First(b => b.DropDownStyle == System.Windows.Forms.ComboBoxStyle.DropDown).Text = plant.DataSource;
                        // Opening the typed path sends its name back into the settings box.
                        form.Controls.OfType<System.Windows.Forms.Button>().First(b => b.Text == "Open").PerformClick();
                    }
                }, null, "-AcDbSettings", "missing", "0", "AcDbSettings", "CLOSE");
                // The box holds the data source name, not the whole path typed into the file
                // dialog.
                Assert.Equal("browse", chosen);
                Assert.True(connected);
                // The session first loaded the missing data source; the connected one is found.
                Assert.StartsWith("Data source: browse.\nThe drawing is registered.", output.Substring(output.LastIndexOf("Data source: ")));
            }
        }

        [Fact]
        public void AcDbInsertPlacesTheListedBlocksThatTheDrawingLacks()
        {
            using (Plant plant = new Plant("insert", direction: "DB to DWG"))
            {
                string gate = Path.Combine(Session.Profile, "gate.dwg");
                File.WriteAllText(gate, "block GATE\n  attdef TAG=G-000\nend\n");
                Plant.Exec(plant.DataSource, "INSERT INTO DBLinks (BlockName, AttributeTag, DBConnection, Direction) VALUES ('GATE', 'TAG', 'insert_parts!Valves!TAG', 'DB to DWG')");
                // VALVE has an empty DrawingFile and a layer of NEW. GATE comes from gate.dwg on
                // layer GATES.
                Plant.Exec(plant.DataSource, "INSERT INTO BlockLibrary (BlockName, Layer, DrawingFile) VALUES ('VALVE', 'NEW', ''), ('GATE', 'GATES', ?)", gate);
                // Neither row has a Handle, so the drawing lacks both blocks and AcDbInsert must
                // place them.
                Plant.Exec(plant.Parts, "INSERT INTO Valves (BlockName, Drawing, TAG, SIZE) VALUES ('VALVE', ?, 'V-300', '25'), ('GATE', ?, 'G-400', '')", plant.Drawing, plant.Drawing);
                plant.Open();
                // "5,5" answers the insertion point prompt; GATE is expected at (5,5,0).
                Session.Run("AcDbInsert", "5,5");
                string[] references = plant.References();
                Assert.Contains(references, r => r.StartsWith("Model VALVE ") && r.Contains("layer=NEW") && r.EndsWith("TAG=V-300 SIZE=25"));
                Assert.Contains(references, r => r.StartsWith("Model GATE ") && r.EndsWith("layer=GATES at (5,5,0) TAG=G-400"));
                // No empty Handle remains, so each inserted block's handle was written back to its
                // row.
                Assert.DoesNotContain("", Plant.Query(plant.Parts, "SELECT Handle FROM Valves"));
            }
        }

        [Fact]
        public void AcDbInsertBySortInsertsInTheOrderChosenInTheDialog()
        {
            using (Plant plant = new Plant("sort", direction: "DB to DWG"))
            {
                Plant.Exec(plant.DataSource, "INSERT INTO BlockLibrary (BlockName, Layer, DrawingFile) VALUES ('VALVE', 'PARTS', '')");
                Plant.Exec(plant.Parts, "INSERT INTO Valves (BlockName, Drawing, TAG, SIZE) VALUES ('VALVE', ?, 'V-301', '1'), ('VALVE', ?, 'V-302', '2')", plant.Drawing, plant.Drawing);
                plant.Open();
                Session.RunWithDialogs(form =>
                {
                    System.Windows.Forms.DataGridView grid = Session.Find<System.Windows.Forms.DataGridView>(form, "gridSpreadSheet");
                    // Sorting TAG descending puts V-302 first, so it goes at the given point
                    // (0,-50) and V-301 follows.
                    grid.Sort(grid.Columns["TAG"], System.ComponentModel.ListSortDirection.Descending);
                    Session.Find<System.Windows.Forms.Button>(form, "OK_btn").PerformClick();
                }, null, "AcDbInsertBySort", "0,-50");
                string[] inserted = plant.References().Where(r => r.Contains("TAG=V-30")).ToArray();
                Assert.Equal(2, inserted.Length);
                Assert.Contains("at (0,-50,0) TAG=V-302", inserted[0]);
                Assert.Contains("TAG=V-301", inserted[1]);
            }
        }

        [Fact]
        public void AcDbStatusCountsEditedBlocksAndRegisteredDocuments()
        {
            using (Plant plant = new Plant("status"))
            {
                plant.Open();
                // The data source is pointed at this plant with sync off, then AcDbOut gives
                // AcDbStatus at least one edited block and one registered document to count.
                string output = Session.Run("-AcDbSettings", "status", "0", "AcDbOut", "AcDbStatus");
                Assert.Matches("Edited block references: [1-9]", output);
                Assert.Matches("Registered documents: [1-9]", output);
            }
        }

        [Fact]
        public void OpeningSyncsFromTheDatabaseAndSavingSyncsToIt()
        {
            // syncOnOpen: 1 with "DB to DWG" links makes opening pull V-700 and 70 into the
            // drawing.
            using (Plant plant = new Plant("open", syncOnOpen: 1, direction: "DB to DWG"))
            {
                Plant.Exec(plant.Parts, "INSERT INTO Valves (BlockName, Handle, Drawing, TAG, SIZE) VALUES ('VALVE', '100', ?, 'V-700', '70')", plant.Drawing);
                plant.Open();
                Assert.Contains("Model VALVE 100 layer=PARTS at (0,0,0) TAG=V-700 SIZE=70", plant.References());
                Plant.Exec(plant.DataSource, "UPDATE DBLinks SET Direction = 'DWG to DB'");
                // After the links turn to "DWG to DB", SAVE writes the drawing's SIZE back,
                // replacing 'changed' with 70.
                Plant.Exec(plant.Parts, "UPDATE Valves SET SIZE = 'changed'");
                Session.Run("SAVE");
                Assert.Equal(new[] { "V-700|70" }, Plant.Query(plant.Parts, "SELECT TAG, SIZE FROM Valves"));
            }
        }

        [Fact]
        public void CommandsRefuseAnUnsupportedVersionAndAMissingLicence()
        {
            using (Plant plant = new Plant("refuse", direction: "DB to DWG"))
            {
                Plant.Exec(plant.Parts, "INSERT INTO Valves (BlockName, Handle, Drawing, TAG, SIZE) VALUES ('VALVE', '100', ?, 'V-800', '80')", plant.Drawing);
                plant.Open();
                List<string> shown = new List<string>();
                // An unsupported version string is set for ACADVER; the finally block restores the
                // host's version so that later tests are not refused.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("ACADVER", "27.0s (LMS Tech)");
                try
                {
                    Session.RunWithDialogs(form => { }, shown, "AcDbIn");
                }
                finally
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("ACADVER", AcadHost.AcadHost.AcadVersion);
                }
                // The refusal is a single message box and no other form.
                Assert.Equal(new[] { "MessageBoxForm: AcDb" }, shown);
                // Run with false, the command prints the not-registered refusal instead.
                Assert.Contains("AcDb is not registered.", Session.RunAs(false, "AcDbIn"));
                // The drawing still shows V-101 and 50, not the V-800 row, so neither refused
                // AcDbIn changed it.
                Assert.Contains("Model VALVE 100 layer=PARTS at (0,0,0) TAG=V-101 SIZE=50", plant.References());
            }
        }
    }
}
