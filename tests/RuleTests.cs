/*
 * These tests check the record-matching rules and the mapping-row text with plain lists and
 * tables, then drive the plug-in end to end through the shared host from Session. The first three
 * tests build DrawingRecord and SyncItem values directly and assert how duplicates, matches and
 * direction text come out. The last two create a Plant, open its drawing, run commands or dialogs,
 * and read the result back from the data source, the saved settings, the command output and the
 * log file.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using FENROTOR.AcDbMgd;
using SyncTool;
using Xunit;

namespace FENROTOR.AcDbMgd.Tests
{
    /// <summary>
    /// The rules the jobs rest on: matching drawing and database records, and the mapping rows.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Database-side record with database, table and id; its drawing name is lower case while
        /// Dwg uses upper case, so the match asserted in the diff test holds despite that
        /// difference.
        /// </summary>
        private static DrawingRecord Db(string id, string handle, string block = "VALVE")
        {
            return new DrawingRecord { database = "parts", table = "Valves", id = id, drawingName = "a.dwg", handle = handle, blockName = block };
        }

        /// <summary>
        /// Drawing-side reference carrying only drawing name, handle and block.
        /// </summary>
        private static DrawingRecord Dwg(string handle, string block = "VALVE")
        {
            return new DrawingRecord { drawingName = "A.DWG", handle = handle, blockName = block };
        }

        [Fact]
        public void DuplicatesAreSplitOffButRecordsWithoutHandleNeverRepeatEachOther()
        {
            // a, a2 and a3 share handle 100, so the first one seen stays unique and the later two,
            // in input order, become doubles.
            DrawingRecord a = Db("1", "100"), b = Db("2", "200"), a2 = Db("3", "100"), a3 = Db("4", "100");
            DrawingRecord.SplitDuplicates(new List<DrawingRecord> { a, b, a2, a3 }, out List<DrawingRecord> doubles, out List<DrawingRecord> unique);
            Assert.Equal(new[] { a, b }, unique);
            Assert.Equal(new[] { a2, a3 }, doubles);

            // Two records with empty handles must not be counted as repeats of each other.
            DrawingRecord.SplitDuplicates(new List<DrawingRecord> { Db("5", ""), Db("6", "") }, out doubles, out unique);
            Assert.Empty(doubles);
        }

        [Fact]
        public void DiffMatchesDrawingReferencesWithDatabaseRecordsByHandleAndBlock()
        {
            // matched pairs with record on handle 100 and block VALVE; otherBlock shares handle
            // 200 with gone but is a PUMP, so neither of them matches.
            DrawingRecord matched = Dwg("100"), newInDrawing = Dwg("300"), otherBlock = Dwg("200", "PUMP");
            // twice repeats handle 100 on the database side and competes with record for the same
            // reference.
            DrawingRecord record = Db("1", "100"), gone = Db("2", "200"), twice = Db("3", "100");
            DrawingRecord.DiffLists(new List<DrawingRecord> { matched, newInDrawing, otherBlock }, new List<DrawingRecord> { record, gone, twice },
                out List<DrawingRecord> eDoubles, out List<DrawingRecord> aDoubles, out List<DrawingRecord> eUnmatch, out List<DrawingRecord> aUnmatch,
                out List<KeyValuePair<DrawingRecord, DrawingRecord>> matches);
            // Each pair holds the drawing reference as key and the database record as value.
            Assert.Equal(new[] { new KeyValuePair<DrawingRecord, DrawingRecord>(matched, record) }, matches);
            Assert.Equal(new[] { newInDrawing, otherBlock }, eUnmatch);
            Assert.Equal(new[] { gone }, aUnmatch);
            // The repeated database record lands in aDoubles instead of forming a second match;
            // the drawing side has no repeated handle, so eDoubles stays empty.
            Assert.Equal(new[] { twice }, aDoubles);
            Assert.Empty(eDoubles);
        }

        [Fact]
        public void MappingRowsParseTheLinkTableAndTheSavedRowText()
        {
            // Untyped columns named as in DBLinks, so Load reads a row shaped like the link table.
            DataTable table = new DataTable();
            foreach (string column in new[] { "ID", "BlockName", "AttributeTag", "DBConnection", "Direction" })
            {
                table.Columns.Add(column);
            }
            SyncItem item = new SyncItem();
            // DBConnection splits on '!' into database, table and column; block and table come out
            // upper-cased, and "db to dwg" parses despite its case.
            item.Load(table.Rows.Add("7", "Valve", "Size", "parts!Valves!SIZE", "db to dwg"));
            Assert.Equal(new[] { "VALVE", "Size", "parts", "VALVES", "SIZE", "7" }, new[] { item.BlockName, item.AttributeTag, item.Database, item.Table, item.Column, item.Id });
            Assert.Equal(SyncDirection.DBtoDWG, item.Direction);
            // The saved text joins six fields with '|' and writes the direction in its display
            // form; the id is not part of it.
            Assert.Equal("VALVE|Size|parts|VALVES|SIZE|DB to DWG", item.ToString());

            SyncItem parsed = new SyncItem();
            parsed.ParseLine(item.ToString());
            // A round trip through the saved text keeps the match key.
            Assert.Equal(item.MatchKey(), parsed.MatchKey());
            foreach (SyncDirection direction in new[] { SyncDirection.None, SyncDirection.DWGtoDB, SyncDirection.DBtoDWG, SyncDirection.TwoWay })
            {
                Assert.Equal(direction, SyncItem.ParseDirection(SyncItem.DirectionToText(direction)));
            }
            // Unknown direction text falls back to None.
            Assert.Equal(SyncDirection.None, SyncItem.ParseDirection("sideways"));
        }

        [Fact]
        public void UpdateSelectedRowFillsTheRowFromTheAttributeDialog()
        {
            using (Plant plant = new Plant("update"))
            {
                plant.Open();
                Session.Run("AcDbMake");
                Session.Run("-AcDbSettings", "update", "0");
                Session.WithDialogs(form =>
                {
                    if (form.Name == "smartBlockEditor")
                    {
                        DataGridView grid = Session.Find<DataGridView>(form, "gridSpreadSheet");
                        grid.ClearSelection();
                        // Selects a cell in the last grid row, the row the update button fills.
                        grid.Rows[grid.Rows.Count - 1].Cells[1].Selected = true;
                        Session.Find<Button>(form, "btnUpdateSelectedRow").PerformClick();
                        Session.Find<Button>(form, "btnOK").PerformClick();
                    }
                    else if (form.Name == "AttributeSyncForm")
                    {
                        Session.Find<ListBox>(form, "drawingList").SelectedItem = "PUMP";
                        Session.Find<ListBox>(form, "attributeList").SelectedItem = "TAG";
                        Session.Find<ListBox>(form, "databaseList").SelectedItem = "update_parts";
                        Session.Find<ListBox>(form, "tableList").SelectedItem = "Valves";
                        // The marker stands for the attribute tag instead of a column, so the
                        // stored connection ends in TAG while the saved row keeps the marker.
                        Session.Find<ListBox>(form, "columnList").SelectedItem = AttributeSyncForm.AttributeTagMarker;
                        Session.Find<ComboBox>(form, "directionCombo").Text = "DWG to DB";
                        Session.Find<Button>(form, "okButton").PerformClick();
                    }
                }, null, () => new AcDbCommands().AcDbSetupDatabase());
                // Query joins each row's columns with '|'.
                Assert.Contains("PUMP|TAG|update_parts!Valves!TAG|DWG to DB",
                    Plant.Query(plant.DataSource, "SELECT BlockName, AttributeTag, DBConnection, Direction FROM DBLinks"));
                Assert.Equal("PUMP|TAG|update_parts|Valves|" + AttributeSyncForm.AttributeTagMarker + "|DWG to DB", Properties.Settings.Default.SaveAttSyncRow);
            }
        }

        [Fact]
        public void ATableWithoutIdColumnIsLeftOutAndTheErrorIsLogged()
        {
            // Both mapping rows get the direction "DB to DWG".
            using (Plant plant = new Plant("noid", direction: "DB to DWG"))
            {
                // Gates has BlockName, Handle and Drawing but no ID column.
                Plant.Exec(plant.Parts, "CREATE TABLE [Gates] ([BlockName] TEXT, [Handle] TEXT, [Drawing] TEXT, [TAG] TEXT)");
                // Points every mapping row at Gates, so AcDbIn meets only that table.
                Plant.Exec(plant.DataSource, "UPDATE DBLinks SET DBConnection = 'noid_parts!Gates!TAG'");
                plant.Open();
                string output = Session.RunWithDialogs(form => { }, null, "AcDbIn");
                // GetTempPath ends in a separator, so cutting at the last backslash gives the temp
                // folder itself: "C:\Temp\" yields "C:\Temp\AcDbMgd.log".
                string log = System.IO.File.ReadAllText(System.IO.Path.GetTempPath().Substring(0, System.IO.Path.GetTempPath().LastIndexOf('\\')) + "\\AcDbMgd.log");
                // The output line carries an "Error: " prefix, while the log is only expected to
                // contain the message text.
                Assert.Contains("Error: The table GATES has no ID column and is left out.", output);
                Assert.Contains("The table GATES has no ID column and is left out.", log);
            }
        }
    }
}
