// Stand-in for the AutoCAD .NET API (AcMgd/AcDbMgd/AcCoreMgd), for running the plug-in without
// AutoCAD: plain, in memory, no rendering. This file: the drawing database and its objects
// (Autodesk.AutoCAD.DatabaseServices). Objects are live: a transaction hands out the object itself,
// open modes are not enforced, and an abort only erases the objects added to that transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public enum DwgVersion { Current = 33 }

    public enum DxfCode { Text = 1, Int32 = 90 }

    public struct Handle
    {
        public Handle(long value)
        {
            this.Value = value;
        }

        internal long Value { get; }

        // Upper-case hexadecimal, e.g. "2A".
        public override string ToString() => this.Value.ToString("X");
    }

    /// <summary>
    /// Points at a database-resident object.
    /// </summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly DBObject target;

        internal ObjectId(DBObject target)
        {
            this.target = target;
        }

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => this.target == null;
        public Database Database => this.target.Database;
        internal DBObject Target => this.target;

        public DBObject GetObject(OpenMode mode) => this.target;

        public bool Equals(ObjectId other) => this.target == other.target;
        public override bool Equals(object obj) => obj is ObjectId other && this.Equals(other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this.target);
    }

    public abstract class DBObject : Drawable
    {
        internal Database db;
        internal long handle;
        internal DBObject owner;
        private DBDictionary extensionDictionary;
        public Database Database => this.db;
        public ObjectId ObjectId => this.db == null ? ObjectId.Null : new ObjectId(this);
        public Handle Handle => new Handle(this.handle);
        public ObjectId ExtensionDictionary => this.extensionDictionary == null ? ObjectId.Null : this.extensionDictionary.ObjectId;

        public void CreateExtensionDictionary()
        {
            if (this.extensionDictionary == null)
            {
                this.db.Register(this.extensionDictionary = new DBDictionary { owner = this }, 0);
            }
        }

        public void UpgradeOpen()
        {
        }

        // Takes the object out of its owner.
        internal void Erase() => this.owner.Unlink(this);

        internal virtual void Unlink(DBObject child)
        {
        }

        // Called once the object has a database, so that it can register what it owns.
        internal virtual void OnRegistered()
        {
        }
    }

    public class Transaction : IDisposable
    {
        private readonly List<DBObject> created = new List<DBObject>();
        private bool ended;

        internal Transaction()
        {
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Target;

        // Records an object already added to the database, so that an abort erases it.
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => this.created.Add(obj);

        public void Commit() => this.End(true);
        public void Abort() => this.End(false);

        // Aborts when not committed.
        public void Dispose() => this.End(false);

        // Ends the transaction once; an abort erases its new objects.
        private void End(bool commit)
        {
            if (!this.ended && !commit)
            {
                this.created.ForEach(o => o.Erase());
            }
            this.ended = true;
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public class DatabaseIOEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A drawing. ReadDwgFile and SaveAs use the stand-in's text format (see DrawingFile.cs).
    /// </summary>
    public sealed class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        // Without the default drawing the database is empty until ReadDwgFile.
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            this.TransactionManager = new TransactionManager();
            if (buildDefaultDrawing)
            {
                this.BuildDefaultDrawing();
            }
        }

        public event DatabaseIOEventHandler BeginSave;
        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId => this.Blocks.ObjectId;
        public ObjectId LayerTableId => this.Layers.ObjectId;
        public ObjectId LayoutDictionaryId => this.Layouts.ObjectId;

        // The full path the drawing was read from or last saved to; "" for a new one.
        public string Filename { get; private set; } = "";
        internal BlockTable Blocks { get; private set; }
        internal LayerTable Layers { get; private set; }
        internal DBDictionary Layouts { get; private set; }

        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            string path = Path.GetFullPath(fileName);
            this.BuildDefaultDrawing();
            DrawingFile.Read(this, File.ReadAllLines(path), path);
            this.Filename = path;
        }

        // Raises BeginSave, then writes the drawing; the database is then named after the file.
        public void SaveAs(string fileName, DwgVersion version)
        {
            string path = Path.GetFullPath(fileName);
            this.BeginSave?.Invoke(this, new DatabaseIOEventArgs());
            File.WriteAllText(path, DrawingFile.Write(this));
            this.Filename = path;
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            this.objects.TryGetValue(handle.Value, out DBObject obj);
            id = obj == null ? ObjectId.Null : new ObjectId(obj);
            return obj != null;
        }

        /// <summary>
        /// Copies block sourceBlockName of dataBase (with the blocks it nests and the layers it uses)
        /// into this database as destinationBlockName; an existing block of that name is kept.
        /// </summary>
        public ObjectId Insert(string sourceBlockName, string destinationBlockName, Database dataBase, bool preserveSourceDatabase)
        {
            return this.CopyBlock((BlockTableRecord)dataBase.Blocks.Find(sourceBlockName), destinationBlockName).ObjectId;
        }

        // Copies the model space of dataBase in as block blockName, as inserting a drawing file does.
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            return this.Insert(BlockTableRecord.ModelSpace, blockName, dataBase, preserveSourceDatabase);
        }

        public void Dispose()
        {
        }

        internal void EnsureLayer(string name)
        {
            if (!this.Layers.Has(name))
            {
                this.Layers.Add(new LayerTableRecord { Name = name });
            }
        }

        // Gives the object a handle (the next free one, or the given one) and makes it resident.
        internal void Register(DBObject obj, long handle)
        {
            handle = handle == 0 ? this.nextHandle++ : handle;
            if (this.objects.ContainsKey(handle))
            {
                throw new AcRx.Exception(AcRx.ErrorStatus.DuplicateKey, "handle " + handle.ToString("X") + " is taken");
            }
            obj.db = this;
            obj.handle = handle;
            this.objects[handle] = obj;
            obj.OnRegistered();
        }

        // New objects get handles above maxHandle.
        internal void ReserveHandles(long maxHandle) => this.nextHandle = Math.Max(this.nextHandle, maxHandle + 1);

        internal Layout AddLayout(string layoutName)
        {
            int paperSpaces = this.Blocks.records.Count(r => r.Name.StartsWith(BlockTableRecord.PaperSpace, StringComparison.OrdinalIgnoreCase));
            string name = layoutName == "Model" ? BlockTableRecord.ModelSpace : BlockTableRecord.PaperSpace + (paperSpaces == 0 ? "" : (paperSpaces - 1).ToString());
            BlockTableRecord btr = new BlockTableRecord { Name = name };
            this.Blocks.Add(btr);
            Layout layout = new Layout(layoutName, btr);
            this.Layouts.SetAt(layoutName, btr.layout = layout);
            return layout;
        }

        // The nested blocks are copied first, so that a block comes after the blocks it nests.
        internal BlockTableRecord CopyBlock(BlockTableRecord source, string name)
        {
            if (this.Blocks.Find(name) is BlockTableRecord existing)
            {
                return existing;
            }
            List<Entity> copies = source.entities.Select(e => e.Copy()).ToList();
            foreach (BlockReference br in copies.OfType<BlockReference>())
            {
                br.definition = this.CopyBlock(br.definition, br.definition.Name);
            }
            BlockTableRecord btr = new BlockTableRecord { Name = name };
            this.Blocks.Add(btr);
            foreach (Entity copy in copies)
            {
                this.EnsureLayer(copy.LayerName);
                btr.AppendEntity(copy);
            }
            return btr;
        }

        // Layer 0, model space and one paper layout, with handles 1 to 8; new objects get 20 (hex) on.
        private void BuildDefaultDrawing()
        {
            this.Register(this.Blocks = new BlockTable(), 0);
            this.Register(this.Layers = new LayerTable(), 0);
            this.Register(this.Layouts = new DBDictionary(), 0);
            this.Layers.Add(new LayerTableRecord { Name = "0" });
            this.AddLayout("Model");
            this.AddLayout("Layout1");
            this.ReserveHandles(0x1F);
        }
    }

    public class HostApplicationServices
    {
        private string roamableRootFolder;

        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        // The active document's database.
        public static Database WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;

        // Ends with a directory separator, as AutoCAD's does (one is added when the host leaves it out).
        public string RoamableRootFolder
        {
            get => this.roamableRootFolder;
            set => this.roamableRootFolder = value.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? value : value + Path.DirectorySeparatorChar;
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Records by case-insensitive name; enumerating gives their ids.
    /// </summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();
        public ObjectId this[string key] => this.Find(key).ObjectId;
        public bool Has(string key) => this.Find(key) != null;
        public ObjectId Add(SymbolTableRecord value) => this.Add(value, 0);
        public IEnumerator<ObjectId> GetEnumerator() => this.records.Select(r => r.ObjectId).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        internal SymbolTableRecord Find(string name) => this.records.Find(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        internal ObjectId Add(SymbolTableRecord value, long handle)
        {
            if (string.IsNullOrEmpty(value.Name) || this.Has(value.Name))
            {
                throw new AcRx.Exception(string.IsNullOrEmpty(value.Name) ? AcRx.ErrorStatus.InvalidInput : AcRx.ErrorStatus.DuplicateRecordName, value.Name);
            }
            this.db.Register(value, handle);
            this.records.Add(value);
            value.owner = this;
            return value.ObjectId;
        }

        internal override void Unlink(DBObject child) => this.records.Remove(child as SymbolTableRecord);
    }

    public sealed class BlockTable : SymbolTable
    {
    }

    public sealed class LayerTable : SymbolTable
    {
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
    }

    /// <summary>
    /// A block definition or a layout's space; enumerating gives its entities' ids. The stand-in
    /// has no external references.
    /// </summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<Entity> entities = new List<Entity>();
        internal Layout layout;
        public bool IsLayout => this.layout != null;
        public bool IsAnonymous => !this.IsLayout && this.Name.StartsWith("*", StringComparison.Ordinal);
        public bool IsFromExternalReference => false;
        public bool IsFromOverlayReference => false;
        public ObjectId AppendEntity(Entity entity) => this.AppendEntity(entity, 0);
        public IEnumerator<ObjectId> GetEnumerator() => this.entities.Select(e => e.ObjectId).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        internal ObjectId AppendEntity(Entity entity, long handle)
        {
            this.db.Register(entity, handle);
            this.entities.Add(entity);
            entity.owner = this;
            return entity.ObjectId;
        }

        internal override void Unlink(DBObject child) => this.entities.Remove(child as Entity);
    }

    public sealed class Layout : DBObject
    {
        internal Layout(string layoutName, BlockTableRecord block)
        {
            this.LayoutName = layoutName;
            this.Block = block;
        }

        internal string LayoutName { get; }
        public ObjectId BlockTableRecordId => this.Block.ObjectId;
        internal BlockTableRecord Block { get; }
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value)
        {
            this.Key = key;
            this.Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>
    /// Named entries (case-insensitive keys), in the order they were added.
    /// </summary>
    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal readonly List<KeyValuePair<string, DBObject>> entries = new List<KeyValuePair<string, DBObject>>();

        public ObjectId GetAt(string entryName)
        {
            int i = this.IndexOf(entryName);
            return i >= 0 ? this.entries[i].Value.ObjectId : throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, entryName);
        }

        // Adds the object to the database under this dictionary; it replaces an entry of the same key.
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            int i = this.IndexOf(searchKey);
            if (i >= 0)
            {
                this.entries[i] = new KeyValuePair<string, DBObject>(this.entries[i].Key, newValue);
            }
            else
            {
                this.entries.Add(new KeyValuePair<string, DBObject>(searchKey, newValue));
            }
            this.db.Register(newValue, 0);
            newValue.owner = this;
            return newValue.ObjectId;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => this.entries.Select(e => new DBDictionaryEntry(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        internal int IndexOf(string key) => this.entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            this.Value = value;
        }

        public object Value { get; }
    }

    public sealed class ResultBuffer : IDisposable
    {
        private readonly List<TypedValue> values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = new List<TypedValue>(values);
        }

        public TypedValue[] AsArray() => this.values.ToArray();

        public void Dispose()
        {
        }
    }

    public sealed class Xrecord : DBObject
    {
        internal List<TypedValue> data = new List<TypedValue>();

        // A copy of the record's values each time.
        public ResultBuffer Data
        {
            get => new ResultBuffer(this.data.ToArray());
            set => this.data = value.AsArray().ToList();
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            this.MinPoint = min;
            this.MaxPoint = max;
        }

        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public sealed class DBObjectCollection : Collection<DBObject>
    {
    }

    public abstract class Entity : DBObject
    {
        internal string LayerName = "0";

        // A layer the database lacks throws eKeyNotFound.
        public string Layer
        {
            get => this.LayerName;
            set => this.LayerName = (this.db.Layers.Find(value) ?? throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, value)).Name;
        }

        // Nothing hides an entity here.
        public bool Visible => true;

        /// <summary>
        /// Texts count as boxes 1.5 wide per character and 2.5 high; a block reference adds its
        /// insertion point, its definition's entities and its attributes.
        /// </summary>
        public Extents3d GeometricExtents
        {
            get
            {
                List<Point3d> points = new List<Point3d>();
                this.AddPoints(points, new Point3d(0, 0, 0));
                return new Extents3d(
                    new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                    new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
            }
        }

        internal abstract void AddPoints(List<Point3d> points, Point3d offset);
        internal abstract void Move(Point3d offset);

        // A copy outside any database.
        internal abstract Entity Copy();
    }

    public abstract class DBText : Entity
    {
        public string TextString { get; set; } = "";
        internal Point3d Position { get; set; }

        internal override void Move(Point3d offset) => this.Position = this.Position.Add(offset);

        internal override void AddPoints(List<Point3d> points, Point3d offset)
        {
            points.Add(this.Position.Add(offset));
            points.Add(this.Position.Add(offset).Add(new Point3d(1.5 * Math.Max(1, this.TextString.Length), 2.5, 0)));
        }

        internal T CopyTo<T>(T copy)
            where T : DBText
        {
            copy.LayerName = this.LayerName;
            copy.Position = this.Position;
            copy.TextString = this.TextString;
            return copy;
        }
    }

    public sealed class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";

        // A constant attribute lives only in the definition; references get no attribute for it.
        public bool Constant { get; set; }
        internal override Entity Copy() => this.CopyTo(new AttributeDefinition { Tag = this.Tag, Constant = this.Constant });
    }

    public sealed class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";

        // Takes tag, default value, layer and (moved by blkXform) position from the definition.
        public void SetAttributeFromBlock(AttributeDefinition attdef, Matrix3d blkXform)
        {
            attdef.CopyTo(this).Tag = attdef.Tag;
            this.Move(blkXform.Displacement);
        }

        internal override Entity Copy() => this.CopyTo(new AttributeReference { Tag = this.Tag });
    }

    public sealed class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference reference;

        internal AttributeCollection(BlockReference reference)
        {
            this.reference = reference;
        }

        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            this.reference.attributes.Add(attributeToAdd);
            attributeToAdd.owner = this.reference;
            this.reference.db?.Register(attributeToAdd, 0);
            return attributeToAdd.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => this.reference.attributes.Select(a => a.ObjectId).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    /// <summary>
    /// A block reference, neither scaled nor rotated. The stand-in has no dynamic blocks.
    /// </summary>
    public sealed class BlockReference : Entity
    {
        internal BlockTableRecord definition;
        internal readonly List<AttributeReference> attributes = new List<AttributeReference>();

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            this.definition = (BlockTableRecord)blockTableRecord.Target;
            this.Position = position;
            this.AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; private set; }
        public string Name => this.definition.Name;
        public ObjectId BlockTableRecord => this.definition.ObjectId;
        public ObjectId DynamicBlockTableRecord => this.BlockTableRecord;
        public AttributeCollection AttributeCollection { get; }
        public Matrix3d BlockTransform => new Matrix3d(this.Position);

        // Adds moved copies of the definition's entities, outside any database: nested block
        // references come out as BlockReference, attribute definitions as AttributeDefinition.
        public void Explode(DBObjectCollection entitySet)
        {
            foreach (Entity copy in this.definition.entities.Select(e => e.Copy()).ToList())
            {
                copy.Move(this.Position);
                entitySet.Add(copy);
            }
        }

        internal override void Move(Point3d offset)
        {
            this.Position = this.Position.Add(offset);
            this.attributes.ForEach(a => a.Move(offset));
        }

        internal override void AddPoints(List<Point3d> points, Point3d offset)
        {
            points.Add(this.Position.Add(offset));
            this.definition.entities.ForEach(e => e.AddPoints(points, this.Position.Add(offset)));
            this.attributes.ForEach(a => a.AddPoints(points, offset));
        }

        internal override Entity Copy()
        {
            BlockReference copy = new BlockReference(this.Position, this.BlockTableRecord) { LayerName = this.LayerName };
            this.attributes.ForEach(a => copy.AttributeCollection.AppendAttribute((AttributeReference)a.Copy()));
            return copy;
        }

        internal override void OnRegistered() => this.attributes.ForEach(a => this.db.Register(a, 0));
        internal override void Unlink(DBObject child) => this.attributes.Remove(child as AttributeReference);
    }
}
