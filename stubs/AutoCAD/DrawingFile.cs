// Stand-in for the AutoCAD .NET API (AcMgd/AcDbMgd/AcCoreMgd), for running the plug-in without
// AutoCAD: plain, in memory, no rendering. This file: the stand-in's own drawing file format, read by
// Database.ReadDwgFile and written by Database.SaveAs.
//
// A drawing is a text file, one item per line. Leading blanks are ignored (indent as you like);
// blank lines and lines starting with '#' are skipped. Names with blanks go in double quotes.
//
//   layer NAME                      a layer (layer 0 always exists)
//   block NAME [handle=HEX]         starts a block definition, up to the line "end"
//   attdef TAG=default value        an attribute definition (the value is the rest of the line)
//   attconst TAG=value              a constant attribute definition
//   insert NAME x,y[,z] [options]   a block reference of a block defined above; options:
//                                   layer=NAME (made when missing), handle=HEX
//   att TAG=value                   an attribute value of the last insert. An insert gets one
//                                   attribute per non-constant attdef of its block, with the value
//                                   given here or else the default
//   end                             ends the block definition
//   layout NAME                     later top-level lines go to this layout's space (made when
//                                   missing); "layout Model" goes back to model space
//   xrecord KEY                     an Xrecord in the block table's extension dictionary, with its
//   text VALUE | int32 N            values on the following lines (DXF codes 1 and 90)
//
// Outside a block, attdef and insert lines go to model space (or the current layout). Handles are
// hex and unique in the drawing; what has none written (attributes, layers, dictionaries) gets a new
// one on load. SaveAs writes the handles of blocks and inserts, so those survive saving and loading.
//
// Example:
//
//   layer PARTS
//   block VALVE handle=30
//     attdef PARTNO=V-000
//   end
//   block PUMP handle=31
//     attdef PARTNO=P-000
//     attdef MAKER=unknown
//     attconst KIND=centrifugal
//     insert VALVE 5,0 handle=32
//       att PARTNO=V-101
//   end
//   insert PUMP 10,20,0 layer=PARTS handle=40
//     att PARTNO=P-101
//     att MAKER=ACME Pumps
//   xrecord ACDB_SETTINGS
//     text plant
//     int32 1
//     int32 0
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Read(Database db, string[] lines, string path)
        {
            BlockTableRecord space = db.Blocks.Find(BlockTableRecord.ModelSpace) as BlockTableRecord, block = null;
            BlockReference insert = null;
            Xrecord xrecord = null;
            int n = 0;
            try
            {
                // The written handles are kept free first, so that what gets a new one takes none of them.
                MatchCollection handles = Regex.Matches(string.Join("\n", lines), @"^\s*(block|insert)\s.*\bhandle=(\w+)", RegexOptions.Multiline);
                db.ReserveHandles(handles.Cast<Match>().Select(m => ParseHandle(m.Groups[2].Value)).DefaultIfEmpty().Max());
                for (n = 1; n <= lines.Length; n++)
                {
                    string line = lines[n - 1].TrimStart();
                    string[] parts = line.Split(new[] { ' ', '\t' }, 2);
                    string keyword = parts[0], rest = parts.Length > 1 ? parts[1].TrimStart() : "";
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }
                    BlockTableRecord target = block ?? space;
                    switch (keyword)
                    {
                        case "layer":
                            db.EnsureLayer(rest.Trim());
                            break;
                        case "block":
                            List<string> tokens = Tokenize(rest);
                            db.Blocks.Add(block = new BlockTableRecord { Name = tokens[0] }, Handle(Options(tokens, 1, "handle")));
                            break;
                        case "end":
                            block = null;
                            break;
                        case "attdef":
                        case "attconst":
                            KeyValuePair<string, string> def = ParseTagValue(rest);
                            Point3d position = new Point3d(0, -3.75 * target.entities.OfType<AttributeDefinition>().Count(), 0);
                            target.AppendEntity(new AttributeDefinition { Tag = def.Key, TextString = def.Value, Constant = keyword == "attconst", Position = position });
                            break;
                        case "insert":
                            insert = ParseInsert(db, target, Tokenize(rest));
                            break;
                        case "att":
                            KeyValuePair<string, string> att = ParseTagValue(rest);
                            insert.attributes.First(a => string.Equals(a.Tag, att.Key, StringComparison.OrdinalIgnoreCase)).TextString = att.Value;
                            break;
                        case "layout":
                            string name = rest.Trim();
                            int i = db.Layouts.IndexOf(name);
                            space = (i >= 0 ? (Layout)db.Layouts.entries[i].Value : db.AddLayout(name)).Block;
                            break;
                        case "xrecord":
                            db.Blocks.CreateExtensionDictionary();
                            ((DBDictionary)db.Blocks.ExtensionDictionary.Target).SetAt(rest.Trim(), xrecord = new Xrecord());
                            break;
                        case "text":
                            xrecord.data.Add(new TypedValue((int)DxfCode.Text, rest));
                            break;
                        case "int32":
                            xrecord.data.Add(new TypedValue((int)DxfCode.Int32, int.Parse(rest, Inv)));
                            break;
                        default:
                            throw new FormatException("unknown keyword '" + keyword + "'");
                    }
                }
            }
            catch (Exception e)
            {
                throw new AcRx.Exception(AcRx.ErrorStatus.FilerError, path + "(" + n + "): " + e.Message);
            }
        }

        // A block of this drawing can't be inserted into itself or into a block defined before it.
        private static BlockReference ParseInsert(Database db, BlockTableRecord space, List<string> tokens)
        {
            BlockTableRecord definition = db.Blocks.Find(tokens[0]) as BlockTableRecord;
            if (definition == null || definition.IsLayout || definition == space)
            {
                throw new FormatException("no block " + tokens[0] + " defined above");
            }
            double[] xyz = tokens[1].Split(',').Select(c => double.Parse(c, Inv)).Concat(new double[] { 0 }).ToArray();
            Dictionary<string, string> options = Options(tokens, 2, "layer", "handle");
            BlockReference reference = new BlockReference(new Point3d(xyz[0], xyz[1], xyz[2]), definition.ObjectId);
            space.AppendEntity(reference, Handle(options));
            if (options.TryGetValue("layer", out string layer))
            {
                db.EnsureLayer(layer);
                reference.Layer = layer;
            }
            foreach (AttributeDefinition attdef in definition.entities.OfType<AttributeDefinition>().Where(a => !a.Constant))
            {
                AttributeReference att = new AttributeReference();
                att.SetAttributeFromBlock(attdef, reference.BlockTransform);
                reference.AttributeCollection.AppendAttribute(att);
            }
            return reference;
        }

        // The KEY=VALUE options from tokens[skip] on; other keys than the given ones are an error.
        private static Dictionary<string, string> Options(List<string> tokens, int skip, params string[] keys)
        {
            Dictionary<string, string> options = tokens.Skip(skip).ToDictionary(t => t.Split('=')[0], t => t.Substring(t.IndexOf('=') + 1));
            string unknown = options.Keys.FirstOrDefault(k => !keys.Contains(k));
            return unknown == null ? options : throw new FormatException("unknown option '" + unknown + "'");
        }

        private static long Handle(Dictionary<string, string> options) => options.TryGetValue("handle", out string text) ? ParseHandle(text) : 0;

        private static long ParseHandle(string text) => long.Parse(text, NumberStyles.HexNumber, Inv);

        private static KeyValuePair<string, string> ParseTagValue(string rest)
        {
            int eq = rest.IndexOf('=');
            return new KeyValuePair<string, string>(rest.Substring(0, eq).Trim(), rest.Substring(eq + 1));
        }

        // Splits at blanks; double quotes group (and are dropped).
        private static List<string> Tokenize(string text)
        {
            return Regex.Matches(text, "(?:[^\\s\"]+|\"[^\"]*\")+").Cast<Match>().Select(m => m.Value.Replace("\"", "")).ToList();
        }

        public static string Write(Database db)
        {
            StringBuilder text = new StringBuilder("# Drawing of the AutoCAD stand-in (AcMgd); the format is described in DrawingFile.cs\n");
            db.Layers.records.Where(l => l.Name != "0").ToList().ForEach(l => text.Append("layer ").Append(l.Name).Append('\n'));
            foreach (BlockTableRecord block in db.Blocks.records.Cast<BlockTableRecord>().Where(b => !b.IsLayout))
            {
                text.Append("block ").Append(Quote(block.Name)).Append(" handle=").Append(block.Handle).Append('\n');
                WriteEntities(text, block, "  ");
                text.Append("end\n");
            }
            foreach (Layout layout in db.Layouts.entries.Select(e => e.Value).OfType<Layout>())
            {
                text.Append(layout.LayoutName == "Model" ? "" : "layout " + layout.LayoutName + "\n");
                WriteEntities(text, layout.Block, "");
            }
            foreach (KeyValuePair<string, DBObject> entry in ((db.Blocks.ExtensionDictionary.Target as DBDictionary)?.entries ?? new List<KeyValuePair<string, DBObject>>()).Where(e => e.Value is Xrecord))
            {
                text.Append("xrecord ").Append(entry.Key).Append('\n');
                foreach (TypedValue value in ((Xrecord)entry.Value).data)
                {
                    text.Append("  ").Append(value.Value is int i ? "int32 " + i.ToString(Inv) : "text " + OneLine(Convert.ToString(value.Value, Inv))).Append('\n');
                }
            }
            return text.ToString();
        }

        private static void WriteEntities(StringBuilder text, BlockTableRecord space, string indent)
        {
            foreach (Entity entity in space.entities)
            {
                if (entity is AttributeDefinition attdef)
                {
                    text.Append(indent).Append(attdef.Constant ? "attconst " : "attdef ").Append(attdef.Tag).Append('=').Append(OneLine(attdef.TextString)).Append('\n');
                }
                else if (entity is BlockReference br)
                {
                    text.Append(indent).Append("insert ").Append(Quote(br.Name)).Append(' ').Append(Number(br.Position.X)).Append(',').Append(Number(br.Position.Y)).Append(',').Append(Number(br.Position.Z));
                    text.Append(" layer=").Append(Quote(br.Layer)).Append(" handle=").Append(br.Handle).Append('\n');
                    br.attributes.ForEach(a => text.Append(indent).Append("  att ").Append(a.Tag).Append('=').Append(OneLine(a.TextString)).Append('\n'));
                }
            }
        }

        private static string OneLine(string value) => value.Replace("\r", " ").Replace("\n", " ");

        private static string Number(double value) => value.ToString("R", Inv);

        private static string Quote(string name) => name.Any(char.IsWhiteSpace) ? "\"" + name + "\"" : name;
    }
}
