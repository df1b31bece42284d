using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using FENROTOR.AcDbMgd;
using Mono.Data.Sqlite;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FENROTOR.AcDbMgd.Tests
{
    /// <summary>
    /// One host for the whole run: AutoCAD loads the plug-in once per session. Each test makes its
    /// own data source, attribute database and drawing in the profile folder.
    /// </summary>
    public static class Session
    {
        private static AcadHost.AcadHost host;

        public static string Profile { get; private set; }

        public static string Folder => Path.Combine(Profile, "AcDb");

        public static string LoadTranscript { get; private set; }

        public static AcadHost.AcadHost Host
        {
            get
            {
                if (host == null)
                {
                    Profile = Path.Combine(Path.GetTempPath().TrimEnd('\\', '/'), "acdb-tests-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(Profile + "/AcDb");
                    Editor.Output = null;
                    host = new AcadHost.AcadHost(Profile);
                    host.Load(typeof(AcDbCommands).Assembly.Location);
                    LoadTranscript = Editor.Transcript;
                }
                return host;
            }
        }

        /// <summary>
        /// Types the lines at the host's command line (commands and prompt answers) with the licence
        /// taken as valid, as a test begins behind the licence check; returns what was written. A
        /// dialog that shows is closed.
        /// </summary>
        public static string Run(params string[] lines)
        {
            return RunWithDialogs(form => form.Close(), null, lines);
        }

        public static string RunAs(bool registered, params string[] lines)
        {
            AcadHost.AcadHost h = Host;
            AcDbCommands.regOK = registered;
            Editor.ClearTranscript();
            StringReader input = new StringReader(string.Join("\n", lines));
            Editor.Input = input;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                h.Execute(line);
            }
            return Editor.Transcript;
        }

        /// <summary>
        /// Runs the lines while a timer hands each dialog that shows to drive; message boxes are
        /// closed and their captions kept in shown.
        /// </summary>
        public static string RunWithDialogs(Action<Form> drive, List<string> shown, params string[] lines)
        {
            string output = null;
            WithDialogs(drive, shown, () => output = RunAs(true, lines));
            return output;
        }

        public static void WithDialogs(Action<Form> drive, List<string> shown, Action action)
        {
            HashSet<Form> seen = new HashSet<Form>();
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (form.Visible && seen.Add(form))
                        {
                            shown?.Add(form.GetType().Name + ": " + form.Text);
                            if (form.GetType().Name == "MessageBoxForm")
                            {
                                form.Close();
                            }
                            else
                            {
                                // Posted, so that a dialog the form opens gets its own turn of the timer.
                                form.BeginInvoke(drive, form);
                            }
                        }
                    }
                };
                timer.Start();
                action();
            }
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }
    }

    /// <summary>
    /// A plant: a data source made from the shipped schema, an attribute database with a block
    /// table, and a drawing with two kinds of blocks, all named after the test.
    /// </summary>
    public sealed class Plant : IDisposable
    {
        public const string ValvesTable = "CREATE TABLE [Valves] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [BlockName] TEXT COLLATE NOCASE, "
            + "[Handle] TEXT COLLATE NOCASE, [Drawing] TEXT COLLATE NOCASE, [TAG] TEXT, [SIZE] TEXT)";

        public Plant(string name, int syncOnOpen = 0, string direction = "Sync", bool register = true)
        {
            AcadHost.AcadHost host = Session.Host;
            this.Name = name;
            this.DataSource = Path.Combine(Session.Folder, name + ".accdb");
            this.Parts = Path.Combine(Session.Folder, name + "_parts.accdb");
            this.Drawing = Path.Combine(Session.Profile, name + ".dwg");
            string schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../src/DataSource.sql");
            Exec(this.DataSource, File.ReadAllText(schema));
            Exec(this.Parts, ValvesTable);
            foreach (string tag in new[] { "TAG", "SIZE" })
            {
                Exec(this.DataSource, "INSERT INTO DBLinks (BlockName, AttributeTag, DBConnection, Direction) VALUES (?, ?, ?, ?)",
                    "VALVE", tag, name + "_parts!Valves!" + tag, direction);
            }
            if (register)
            {
                Exec(this.DataSource, "INSERT INTO Drawings (DrawingName) VALUES (?)", this.Drawing);
            }
            File.WriteAllText(this.Drawing, "layer PARTS\nblock VALVE\n  attdef TAG=V-000\n  attdef SIZE=0\nend\n"
                + "block PUMP\n  attdef TAG=P-000\nend\n"
                + "insert VALVE 0,0 layer=PARTS handle=100\n  att TAG=V-101\n  att SIZE=50\n"
                + "insert PUMP 20,0 layer=PARTS handle=110\n  att TAG=P-201\n"
                + "xrecord ACDB_SETTINGS\n  text " + name + "\n  int32 " + syncOnOpen + "\n  int32 1\n");
        }

        public string Name { get; }

        public string DataSource { get; }

        public string Parts { get; }

        public string Drawing { get; }

        public Document Document => AcApp.DocumentManager.MdiActiveDocument;

        public string Open()
        {
            return Session.Run("OPEN " + this.Drawing);
        }

        /// <summary>
        /// The drawing's references as the host lists them: "BLOCK HANDLE layer=L at (x,y,z) TAG=v ...".
        /// </summary>
        public string[] References()
        {
            return AcadHost.AcadHost.List(this.Document).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        public static void Exec(string file, string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    foreach (object value in values)
                    {
                        command.Parameters.Add(new SqliteParameter { Value = value });
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        public static List<string> Query(string file, string sql)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i).ToString())));
                    }
                }
            }
            return rows;
        }

        public void Dispose()
        {
            foreach (Document doc in AcApp.DocumentManager.Cast<Document>().Where(d => d.IsNamedDrawing).ToList())
            {
                Session.Run("CLOSE");
            }
        }
    }
}
