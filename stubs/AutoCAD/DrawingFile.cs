// Stand-in for the AutoCAD .NET API (AcMgd/AcDbMgd/AcCoreMgd), for running the plug-in without
// AutoCAD: plain, in memory, no rendering. This file: the stand-in's own drawing file format, read by
// Database.ReadDwgFile and written by Database.SaveAs.
//
// A drawing is a text file, one item per line. Leading blanks are ignored (indent as you like);
// blank lines and lines starting with '#' are skipped. Names with blanks go in double quotes.
//
//   layer NAME                      a layer (layer 0 always exists)
//   block NAME [options]            starts a block definition, up to the line "end"; options:
//                                   handle=HEX, xref, overlay, dynamic=NAME (this block is an
//                                   anonymous variant of dynamic block NAME)
//   attdef TAG=default value        an attribute definition (the value is the rest of the line)
//   attconst TAG=value              a constant attribute definition
//   insert NAME x,y[,z] [options]   a block reference; options: layer=NAME (made when missing),
//                                   handle=HEX, scale=S, rotation=DEGREES, invisible
//   att TAG=value                   an attribute value of the last insert. An insert gets one
//                                   attribute per non-constant attdef of its block, with the value
//                                   given here or else the default; other tags are added as given
//   end                             ends the block definition
//   layout NAME                     later top-level lines go to this layout's space (made when
//                                   missing); "layout Model" goes back to model space
//   xrecord KEY                     an Xrecord in the block table's extension dictionary, with its
//   text VALUE | int32 N | int16 N | real R     values on the following lines (DXF codes 1, 90, 70, 40)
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
using Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        private const double Degrees = 180 / Math.PI;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private sealed class InsertSpec
        {
            public int Line;
            public string Name, Layer = "0";
            public Point3d Position;
            public long Handle;
            public double Scale = 1, Rotation;
            public bool Invisible;
            public List<KeyValuePair<string, string>> Atts = new List<KeyValuePair<string, string>>();
        }

        // A block definition, or the contents of a layout's space.
        private sealed class SpaceSpec
        {
            public int Line;
            public string Name, Dynamic;
            public long Handle;
            public bool Xref, Overlay;
            public BlockTableRecord Block;
            public List<AttributeDefinition> AttDefs = new List<AttributeDefinition>();
            public List<InsertSpec> Inserts = new List<InsertSpec>();
        }

        public static void Read(Database db, string[] lines, string path)
        {
            List<string> layers = new List<string>();
            List<SpaceSpec> blocks = new List<SpaceSpec>(), spaces = new List<SpaceSpec> { new SpaceSpec { Name = "Model" } };
            List<KeyValuePair<string, ResultBuffer>> xrecords = new List<KeyValuePair<string, ResultBuffer>>();
            SpaceSpec space = spaces[0], block = null;
            InsertSpec insert = null;
            ResultBuffer xrecord = null;
            int n = 0;
            try
            {
                for (n = 1; n <= lines.Length; n++)
                {
                    string line = lines[n - 1].TrimStart();
                    int cut = line.IndexOfAny(new[] { ' ', '\t' });
                    string keyword = cut < 0 ? line : line.Substring(0, cut), rest = cut < 0 ? "" : line.Substring(cut + 1).TrimStart();
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }
                    if (block != null && (keyword == "block" || keyword == "layout" || keyword == "xrecord"))
                    {
                        throw new FormatException("block " + block.Name + " has no end");
                    }
                    SpaceSpec target = block ?? space;
                    switch (keyword)
                    {
                        case "layer":
                            layers.Add(Required(rest.Trim(), "a layer name"));
                            break;
                        case "block":
                            blocks.Add(block = ParseBlock(Tokenize(rest), n));
                            insert = null;
                            break;
                        case "end":
                            Required(block, "a block to end");
                            block = null;
                            insert = null;
                            break;
                        case "attdef":
                        case "attconst":
                            KeyValuePair<string, string> def = ParseTagValue(rest);
                            target.AttDefs.Add(new AttributeDefinition { Tag = def.Key, TextString = def.Value, Constant = keyword == "attconst", Position = new Point3d(0, -3.75 * target.AttDefs.Count, 0) });
                            break;
                        case "insert":
                            target.Inserts.Add(insert = ParseInsert(Tokenize(rest), n));
                            break;
                        case "att":
                            Required(insert, "an insert before it").Atts.Add(ParseTagValue(rest));
                            break;
                        case "layout":
                            string name = Required(rest.Trim(), "a layout name");
                            space = spaces.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                            if (space == null)
                            {
                                spaces.Add(space = new SpaceSpec { Name = name, Line = n });
                            }
                            insert = null;
                            break;
                        case "xrecord":
                            xrecords.Add(new KeyValuePair<string, ResultBuffer>(Required(rest.Trim(), "a key"), xrecord = new ResultBuffer()));
                            insert = null;
                            break;
                        case "text":
                        case "int32":
                        case "int16":
                        case "real":
                            Required(xrecord, "an xrecord before it").Add(
                                keyword == "text" ? new TypedValue((int)DxfCode.Text, rest)
                                : keyword == "int32" ? new TypedValue((int)DxfCode.Int32, int.Parse(rest.Trim(), Inv))
                                : keyword == "int16" ? new TypedValue((int)DxfCode.Int16, short.Parse(rest.Trim(), Inv))
                                : new TypedValue((int)DxfCode.Real, double.Parse(rest.Trim(), Inv)));
                            break;
                        default:
                            throw new FormatException("unknown keyword '" + keyword + "'");
                    }
                }
                n = 0;
                if (block != null)
                {
                    throw new FormatException("block " + block.Name + " has no end");
                }
                Build(db, layers, blocks, spaces, xrecords, ref n);
            }
            catch (Exception e) when (e is FormatException || e is AcRx.Exception || e is OverflowException)
            {
                throw new AcRx.Exception(AcRx.ErrorStatus.FilerError, (n > 0 ? path + "(" + n + ")" : path) + ": " + e.Message);
            }
        }

        private static void Build(Database db, List<string> layers, List<SpaceSpec> blocks, List<SpaceSpec> spaces, List<KeyValuePair<string, ResultBuffer>> xrecords, ref int line)
        {
            List<SpaceSpec> all = blocks.Concat(spaces).ToList();
            db.ReserveHandles(all.Select(s => s.Handle).Concat(all.SelectMany(s => s.Inserts).Select(i => i.Handle)).Max());
            layers.ForEach(db.EnsureLayer);
            foreach (SpaceSpec spec in blocks)
            {
                line = spec.Line;
                spec.Block = new BlockTableRecord { Name = spec.Name, IsFromExternalReference = spec.Xref || spec.Overlay, IsFromOverlayReference = spec.Overlay };
                db.Blocks.Add(spec.Block, spec.Handle);
            }
            foreach (SpaceSpec spec in spaces)
            {
                Layout layout = db.Layouts.entries.Select(e => e.Value).OfType<Layout>().FirstOrDefault(l => string.Equals(l.LayoutName, spec.Name, StringComparison.OrdinalIgnoreCase));
                spec.Block = (layout ?? db.AddLayout(spec.Name)).Block;
            }
            foreach (SpaceSpec spec in all)
            {
                line = spec.Line;
                if (spec.Dynamic != null)
                {
                    spec.Block.dynamicBlock = db.Blocks.Find(spec.Dynamic) as BlockTableRecord ?? throw new FormatException("no block " + spec.Dynamic);
                }
                spec.AttDefs.ForEach(a => spec.Block.AppendEntity(a));
            }
            foreach (SpaceSpec spec in all)
            {
                foreach (InsertSpec insert in spec.Inserts)
                {
                    line = insert.Line;
                    BuildInsert(db, spec.Block, insert);
                }
            }
            line = 0;
            if (xrecords.Count > 0)
            {
                db.Blocks.CreateExtensionDictionary();
                xrecords.ForEach(x => ((DBDictionary)db.Blocks.ExtensionDictionary.Target).SetAt(x.Key, new Xrecord { Data = x.Value }));
            }
        }

        private static void BuildInsert(Database db, BlockTableRecord space, InsertSpec spec)
        {
            BlockTableRecord definition = db.Blocks.Find(spec.Name) as BlockTableRecord;
            if (definition == null || definition.IsLayout)
            {
                throw new FormatException("no block " + spec.Name);
            }
            db.EnsureLayer(spec.Layer);
            BlockReference reference = new BlockReference(spec.Position, definition.ObjectId) { Rotation = spec.Rotation / Degrees, Scale = spec.Scale, Visible = !spec.Invisible };
            space.AppendEntity(reference, spec.Handle);
            reference.Layer = spec.Layer;
            List<KeyValuePair<string, string>> values = spec.Atts.ToList();
            foreach (AttributeDefinition attdef in definition.entities.OfType<AttributeDefinition>().Where(a => !a.Constant))
            {
                AttributeReference att = new AttributeReference();
                att.SetAttributeFromBlock(attdef, reference.BlockTransform);
                int i = values.FindIndex(v => string.Equals(v.Key, attdef.Tag, StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                {
                    att.TextString = values[i].Value;
                    values.RemoveAt(i);
                }
                reference.AttributeCollection.AppendAttribute(att);
            }
            values.ForEach(v => reference.AttributeCollection.AppendAttribute(new AttributeReference { Tag = v.Key, TextString = v.Value, Position = spec.Position }));
        }

        private static SpaceSpec ParseBlock(List<string> tokens, int line)
        {
            SpaceSpec spec = new SpaceSpec { Line = line, Name = Required(tokens.FirstOrDefault(), "a block name") };
            foreach (string option in tokens.Skip(1))
            {
                string key = option.Split('=')[0].ToLowerInvariant(), value = option.Substring(key.Length).TrimStart('=');
                spec.Handle = key == "handle" ? ParseHandle(value) : spec.Handle;
                spec.Xref |= key == "xref";
                spec.Overlay |= key == "overlay";
                spec.Dynamic = key == "dynamic" ? value : spec.Dynamic;
                if (!new[] { "handle", "xref", "overlay", "dynamic" }.Contains(key))
                {
                    throw new FormatException("unknown block option '" + option + "'");
                }
            }
            return spec;
        }

        private static InsertSpec ParseInsert(List<string> tokens, int line)
        {
            string[] xyz = (tokens.Count < 2 ? "" : tokens[1]).Split(',');
            if (xyz.Length < 2 || xyz.Length > 3)
            {
                throw new FormatException("expected insert NAME x,y[,z]");
            }
            InsertSpec spec = new InsertSpec { Line = line, Name = tokens[0] };
            spec.Position = new Point3d(double.Parse(xyz[0], Inv), double.Parse(xyz[1], Inv), xyz.Length > 2 ? double.Parse(xyz[2], Inv) : 0);
            foreach (string option in tokens.Skip(2))
            {
                string key = option.Split('=')[0].ToLowerInvariant(), value = option.Substring(key.Length).TrimStart('=');
                spec.Layer = key == "layer" ? Required(value, "a layer name") : spec.Layer;
                spec.Handle = key == "handle" ? ParseHandle(value) : spec.Handle;
                spec.Scale = key == "scale" ? double.Parse(value, Inv) : spec.Scale;
                spec.Rotation = key == "rotation" ? double.Parse(value, Inv) : spec.Rotation;
                spec.Invisible |= key == "invisible";
                if (!new[] { "layer", "handle", "scale", "rotation", "invisible" }.Contains(key))
                {
                    throw new FormatException("unknown insert option '" + option + "'");
                }
            }
            return spec;
        }

        private static long ParseHandle(string text)
        {
            long handle = long.Parse(text, NumberStyles.HexNumber, Inv);
            return handle > 0 ? handle : throw new FormatException("a handle is a hex number above 0");
        }

        private static KeyValuePair<string, string> ParseTagValue(string rest)
        {
            int eq = rest.IndexOf('=');
            string tag = Required(eq < 0 ? "" : rest.Substring(0, eq).Trim(), "TAG=value");
            return new KeyValuePair<string, string>(tag, rest.Substring(eq + 1));
        }

        // Splits at blanks; double quotes group (and are dropped).
        private static List<string> Tokenize(string text)
        {
            List<string> tokens = new List<string>();
            StringBuilder token = null;
            bool quoted = false;
            foreach (char c in text + " ")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    token = token ?? new StringBuilder();
                }
                else if (quoted || !char.IsWhiteSpace(c))
                {
                    (token = token ?? new StringBuilder()).Append(c);
                }
                else if (token != null)
                {
                    tokens.Add(token.ToString());
                    token = null;
                }
            }
            return quoted ? throw new FormatException("a quote is not closed") : tokens;
        }

        private static T Required<T>(T value, string what)
            where T : class
        {
            return value == null || value as string == "" ? throw new FormatException("expected " + what) : value;
        }

        public static string Write(Database db)
        {
            StringBuilder text = new StringBuilder("# Drawing of the AutoCAD stand-in (AcMgd); the format is described in DrawingFile.cs\n");
            db.Layers.records.Where(l => l.Name != "0").ToList().ForEach(l => text.Append("layer ").Append(l.Name).Append('\n'));
            foreach (BlockTableRecord block in db.Blocks.records.Cast<BlockTableRecord>().Where(b => !b.IsLayout))
            {
                text.Append("block ").Append(Quote(block.Name)).Append(" handle=").Append(block.Handle);
                text.Append(block.IsFromOverlayReference ? " overlay" : block.IsFromExternalReference ? " xref" : "");
                text.Append(block.dynamicBlock != null ? " dynamic=" + Quote(block.dynamicBlock.Name) : "").Append('\n');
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
                foreach (TypedValue value in ((Xrecord)entry.Value).Data.AsArray())
                {
                    text.Append("  ").Append(ValueLine(value.Value)).Append('\n');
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
                    text.Append(" layer=").Append(Quote(br.Layer)).Append(" handle=").Append(br.Handle).Append(br.Scale != 1 ? " scale=" + Number(br.Scale) : "");
                    text.Append(br.Rotation != 0 ? " rotation=" + Number(br.Rotation * Degrees) : "").Append(br.Visible ? "" : " invisible").Append('\n');
                    br.attributes.ForEach(a => text.Append(indent).Append("  att ").Append(a.Tag).Append('=').Append(OneLine(a.TextString)).Append('\n'));
                }
            }
        }

        private static string ValueLine(object value) => value switch
        {
            int i => "int32 " + i.ToString(Inv),
            short s => "int16 " + s.ToString(Inv),
            double d => "real " + Number(d),
            _ => "text " + OneLine(Convert.ToString(value, Inv)),
        };

        private static string OneLine(string value) => (value ?? "").Replace("\r", " ").Replace("\n", " ");

        private static string Number(double value) => value.ToString("R", Inv);

        private static string Quote(string name) => name.Any(c => char.IsWhiteSpace(c) || c == '=') ? "\"" + name + "\"" : name;
    }
}
