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
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public enum DwgVersion { Current = 33 }

    public enum DxfCode { Text = 1, Real = 40, Int16 = 70, Int32 = 90 }

    public struct Handle
    {
        public Handle(long value)
        {
            this.Value = value;
        }

        public long Value { get; }

        // Upper-case hexadecimal, e.g. "2A".
        public override string ToString() => this.Value.ToString("X");
    }

    /// <summary>
    /// Points at a database-resident object; GetObject opens it in its database's top transaction.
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
        public bool IsErased => this.target != null && this.target.IsErased;
        public Database Database => this.target?.Database;
        public Handle Handle => this.target == null ? default(Handle) : this.target.Handle;
        internal DBObject Target => this.target;

        public DBObject GetObject(OpenMode mode)
        {
            Transaction top = this.target?.Database.TransactionManager.TopTransaction;
            if (top == null)
            {
                throw new AcRx.Exception(this.target == null ? AcRx.ErrorStatus.NullObjectId : AcRx.ErrorStatus.NoActiveTransactions);
            }
            return top.GetObject(this, mode);
        }

        public bool Equals(ObjectId other) => this.target == other.target;
        public override bool Equals(object obj) => obj is ObjectId other && this.Equals(other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this.target);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + this.Handle + ")";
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
        public ObjectId OwnerId => this.owner == null ? ObjectId.Null : this.owner.ObjectId;
        public bool IsErased { get; private set; }
        public ObjectId ExtensionDictionary => this.extensionDictionary == null || this.extensionDictionary.IsErased ? ObjectId.Null : this.extensionDictionary.ObjectId;

        public void CreateExtensionDictionary()
        {
            if (this.ExtensionDictionary.IsNull)
            {
                Database.Require(this).Register(this.extensionDictionary = new DBDictionary { owner = this }, 0);
            }
        }

        public void UpgradeOpen()
        {
        }

        // Marks the object erased and takes it out of its owner.
        public void Erase()
        {
            if (!this.IsErased)
            {
                this.IsErased = true;
                this.owner?.Unlink(this);
            }
        }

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
        internal readonly List<DBObject> created = new List<DBObject>();
        internal bool ended;

        internal Transaction(TransactionManager manager)
        {
            this.TransactionManager = manager;
        }

        public TransactionManager TransactionManager { get; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull || id.IsErased)
            {
                throw new AcRx.Exception(id.IsNull ? AcRx.ErrorStatus.NullObjectId : AcRx.ErrorStatus.WasErased);
            }
            return id.Target;
        }

        // Records an object already added to the database, so that an abort erases it.
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && Database.Require(obj) != null)
            {
                this.created.Add(obj);
            }
        }

        public void Commit() => this.TransactionManager.End(this, true);
        public void Abort() => this.TransactionManager.End(this, false);

        // Aborts when not committed.
        public void Dispose() => this.TransactionManager.End(this, false);
    }

    public class TransactionManager
    {
        private readonly List<Transaction> active = new List<Transaction>();

        internal TransactionManager()
        {
        }

        public Transaction TopTransaction => this.active.LastOrDefault();

        public Transaction StartTransaction()
        {
            Transaction tr = new Transaction(this);
            this.active.Add(tr);
            return tr;
        }

        // Ends tr, aborting first those started after it. A commit hands its new objects to the
        // enclosing transaction; an abort erases them.
        internal void End(Transaction tr, bool commit)
        {
            if (tr.ended)
            {
                return;
            }
            while (this.active.Contains(tr) && this.TopTransaction != tr)
            {
                this.End(this.TopTransaction, false);
            }
            this.active.Remove(tr);
            tr.ended = true;
            if (commit)
            {
                this.TopTransaction?.created.AddRange(tr.created);
            }
            else
            {
                tr.created.AsEnumerable().Reverse().ToList().ForEach(o => o.Erase());
            }
            tr.created.Clear();
        }
    }

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public class DatabaseIOEventArgs : EventArgs
    {
        internal DatabaseIOEventArgs(string fileName)
        {
            this.FileName = fileName;
        }

        public string FileName { get; }
    }

    /// <summary>
    /// A drawing. ReadDwgFile and SaveAs use the stand-in's text format (see DrawingFile.cs).
    /// </summary>
    public sealed class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        public Database()
            : this(true, false)
        {
        }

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
        public ObjectId BlockTableId => this.Blocks?.ObjectId ?? ObjectId.Null;
        public ObjectId LayerTableId => this.Layers?.ObjectId ?? ObjectId.Null;
        public ObjectId LayoutDictionaryId => this.Layouts?.ObjectId ?? ObjectId.Null;

        // The full path the drawing was read from or last saved to; "" for a new one.
        public string Filename { get; private set; } = "";
        internal bool IsNamed { get; set; }
        internal BlockTable Blocks { get; private set; }
        internal LayerTable Layers { get; private set; }
        internal DBDictionary Layouts { get; private set; }

        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            string path = Path.GetFullPath(fileName);
            if (!File.Exists(path))
            {
                throw new AcRx.Exception(AcRx.ErrorStatus.FileNotFound, path);
            }
            this.BuildDefaultDrawing();
            DrawingFile.Read(this, File.ReadAllLines(path), path);
            this.Filename = path;
            this.IsNamed = true;
        }

        // Raises BeginSave, then writes the drawing; the database is then named after the file.
        public void SaveAs(string fileName, DwgVersion version)
        {
            string path = Path.GetFullPath(fileName);
            this.BeginSave?.Invoke(this, new DatabaseIOEventArgs(path));
            File.WriteAllText(path, DrawingFile.Write(this));
            this.Filename = path;
            this.IsNamed = true;
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            this.objects.TryGetValue(handle.Value, out DBObject obj);
            id = obj == null ? ObjectId.Null : new ObjectId(obj);
            return obj != null;
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            return this.TryGetObjectId(objHandle, out ObjectId id) ? id : throw new AcRx.Exception(AcRx.ErrorStatus.UnknownHandle, objHandle.ToString());
        }

        /// <summary>
        /// Copies block sourceBlockName of dataBase (with the blocks it nests and the layers it uses)
        /// into this database as destinationBlockName; an existing block of that name is kept.
        /// </summary>
        public ObjectId Insert(string sourceBlockName, string destinationBlockName, Database dataBase, bool preserveSourceDatabase)
        {
            BlockTableRecord source = dataBase.Blocks.Find(sourceBlockName) as BlockTableRecord;
            return this.CopyBlock(source ?? throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, sourceBlockName), destinationBlockName, 0).ObjectId;
        }

        // Copies the model space of dataBase in as block blockName, as inserting a drawing file does.
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            return this.Insert(BlockTableRecord.ModelSpace, blockName, dataBase, preserveSourceDatabase);
        }

        public void Dispose() => this.BeginSave = null;
        internal static Database Require(DBObject obj) => obj.db ?? throw new AcRx.Exception(AcRx.ErrorStatus.NotInDatabase);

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
            if (obj.db != null)
            {
                throw new AcRx.Exception(AcRx.ErrorStatus.InvalidInput, "the object is in a database already");
            }
            while (handle == 0 && this.objects.ContainsKey(this.nextHandle))
            {
                this.nextHandle++;
            }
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

        internal BlockTableRecord CopyBlock(BlockTableRecord source, string name, int depth)
        {
            if (this.Blocks.Find(name) is BlockTableRecord existing)
            {
                return existing;
            }
            if (depth > 32)
            {
                throw new AcRx.Exception(AcRx.ErrorStatus.InvalidInput, "blocks nest too deep: " + name);
            }
            BlockTableRecord btr = new BlockTableRecord { Name = name };
            this.Blocks.Add(btr);
            foreach (Entity copy in source.entities.Select(e => e.Copy(true)).ToList())
            {
                BlockReference br = copy as BlockReference;
                if (br != null)
                {
                    br.definition = this.CopyBlock(br.definition, br.definition.Name, depth + 1);
                    br.attributes.ForEach(a => this.EnsureLayer(a.LayerName));
                }
                this.EnsureLayer(copy.LayerName);
                btr.AppendEntity(copy);
            }
            return btr;
        }

        // Layer 0, model space and one paper layout, with handles 1 to 8; new objects get 20 (hex) on.
        private void BuildDefaultDrawing()
        {
            this.objects.Clear();
            this.nextHandle = 1;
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
        private static Database workingDatabase;
        private string roamableRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "AutoCAD", "R24.1", "enu") + Path.DirectorySeparatorChar;

        private HostApplicationServices()
        {
        }

        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        // The active document's database unless the host set one.
        public static Database WorkingDatabase
        {
            get => workingDatabase ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => workingDatabase = value;
        }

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
        public ObjectId this[string key] => (this.Find(key) ?? throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, key)).ObjectId;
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
    /// A block definition or a layout's space; enumerating gives its entities' ids.
    /// </summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<Entity> entities = new List<Entity>();
        internal Layout layout;
        internal BlockTableRecord dynamicBlock;
        public bool IsLayout => this.layout != null;
        public bool IsAnonymous => !this.IsLayout && this.Name.StartsWith("*", StringComparison.Ordinal);
        public bool IsFromExternalReference { get; internal set; }
        public bool IsFromOverlayReference { get; internal set; }
        public ObjectId AppendEntity(Entity entity) => this.AppendEntity(entity, 0);
        public IEnumerator<ObjectId> GetEnumerator() => this.entities.Select(e => e.ObjectId).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        internal ObjectId AppendEntity(Entity entity, long handle)
        {
            Database.Require(this).Register(entity, handle);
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

        public string LayoutName { get; }
        public ObjectId BlockTableRecordId => this.Block.ObjectId;
        internal BlockTableRecord Block { get; }
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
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
        public bool Contains(string searchKey) => this.IndexOf(searchKey) >= 0;

        public ObjectId GetAt(string entryName)
        {
            int i = this.IndexOf(entryName);
            return i >= 0 ? this.entries[i].Value.ObjectId : throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, entryName);
        }

        // Adds the object to the database under this dictionary; an entry of the same key is
        // replaced and its object erased.
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            Database db = Database.Require(this);
            int i = this.IndexOf(searchKey);
            if (i >= 0 && this.entries[i].Value != newValue)
            {
                this.entries[i].Value.owner = null;
                this.entries[i].Value.Erase();
                this.entries[i] = new KeyValuePair<string, DBObject>(this.entries[i].Key, newValue);
            }
            else if (i < 0)
            {
                this.entries.Add(new KeyValuePair<string, DBObject>(searchKey, newValue));
            }
            if (newValue.db == null)
            {
                db.Register(newValue, 0);
            }
            newValue.owner = this;
            return newValue.ObjectId;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => this.entries.Select(e => new DBDictionaryEntry(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        internal override void Unlink(DBObject child) => this.entries.RemoveAll(e => e.Value == child);
        private int IndexOf(string key) => this.entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            this.TypeCode = (short)typeCode;
            this.Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + this.TypeCode + "," + this.Value + ")";
    }

    public sealed class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = new List<TypedValue>(values ?? new TypedValue[0]);
        }

        public void Add(TypedValue value) => this.values.Add(value);
        public TypedValue[] AsArray() => this.values.ToArray();
        public IEnumerator GetEnumerator() => this.values.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public sealed class Xrecord : DBObject
    {
        private TypedValue[] data = new TypedValue[0];

        // A copy of the record's values each time.
        public ResultBuffer Data
        {
            get => new ResultBuffer(this.data);
            set => this.data = value?.AsArray() ?? new TypedValue[0];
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

    public sealed class DBObjectCollection : Collection<DBObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public abstract class Entity : DBObject
    {
        internal string LayerName = "0";

        // For an entity in a database, a layer the database lacks throws eKeyNotFound.
        public string Layer
        {
            get => this.LayerName;
            set => this.LayerName = this.db == null ? value : (this.db.Layers.Find(value) ?? throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, value)).Name;
        }

        public bool Visible { get; set; } = true;

        /// <summary>
        /// Texts count as boxes 0.6 x height per character; a block reference adds its insertion
        /// point, its definition's entities and its attributes.
        /// </summary>
        public Extents3d GeometricExtents
        {
            get
            {
                List<Point3d> points = new List<Point3d>();
                this.AddPoints(points, Matrix3d.Identity, 0);
                return new Extents3d(
                    new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                    new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
            }
        }

        public abstract void TransformBy(Matrix3d transform);
        internal abstract void AddPoints(List<Point3d> points, Matrix3d transform, int depth);

        // A copy outside any database.
        internal abstract Entity Copy(bool withAttributes);

        internal T CopyTo<T>(T copy)
            where T : Entity
        {
            copy.LayerName = this.LayerName;
            copy.Visible = this.Visible;
            if (this is DBText text && copy is DBText textCopy)
            {
                textCopy.Position = text.Position;
                textCopy.Height = text.Height;
                textCopy.TextString = text.TextString;
            }
            return copy;
        }
    }

    public abstract class DBText : Entity
    {
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public string TextString { get; set; } = "";

        public override void TransformBy(Matrix3d transform)
        {
            this.Position = this.Position.TransformBy(transform);
            this.Height *= transform.ScaleFactor;
        }

        internal override void AddPoints(List<Point3d> points, Matrix3d transform, int depth)
        {
            double w = 0.6 * this.Height * Math.Max(1, (this.TextString ?? "").Length), h = this.Height;
            foreach (Point3d c in new[] { new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(0, h, 0), new Point3d(w, h, 0) })
            {
                points.Add(new Point3d(this.Position.X + c.X, this.Position.Y + c.Y, this.Position.Z).TransformBy(transform));
            }
        }
    }

    public sealed class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";

        // A constant attribute lives only in the definition; references get no attribute for it.
        public bool Constant { get; set; }
        internal override Entity Copy(bool withAttributes) => this.CopyTo(new AttributeDefinition { Tag = this.Tag, Constant = this.Constant });
    }

    public sealed class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";

        // Takes tag, default value, layer, height and (moved by blkXform) position from the definition.
        public void SetAttributeFromBlock(AttributeDefinition attdef, Matrix3d blkXform)
        {
            attdef.CopyTo(this).Tag = attdef.Tag;
            this.TransformBy(blkXform);
        }

        internal override Entity Copy(bool withAttributes) => this.CopyTo(new AttributeReference { Tag = this.Tag });
    }

    public sealed class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference reference;

        internal AttributeCollection(BlockReference reference)
        {
            this.reference = reference;
        }

        public int Count => this.reference.attributes.Count;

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

    public sealed class BlockReference : Entity
    {
        internal BlockTableRecord definition;
        internal readonly List<AttributeReference> attributes = new List<AttributeReference>();
        internal double Scale = 1;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            this.definition = blockTableRecord.Target as BlockTableRecord ?? throw new AcRx.Exception(AcRx.ErrorStatus.InvalidInput, "not a block");
            this.Position = position;
            this.AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }

        // Radians about Z.
        public double Rotation { get; set; }

        // Uniform only: setting takes X.
        public Scale3d ScaleFactors
        {
            get => new Scale3d(this.Scale);
            set => this.Scale = value.X;
        }

        public string Name => this.definition.Name;
        public ObjectId BlockTableRecord => this.definition.ObjectId;

        // For an anonymous variant of a dynamic block, the dynamic block; else the block itself.
        public ObjectId DynamicBlockTableRecord => (this.definition.dynamicBlock ?? this.definition).ObjectId;
        public AttributeCollection AttributeCollection { get; }
        public Matrix3d BlockTransform => Matrix3d.Insertion(this.Position, this.Scale, this.Rotation);

        // Adds moved copies of the definition's entities, outside any database: nested block
        // references come out as BlockReference, attribute definitions as AttributeDefinition.
        public void Explode(DBObjectCollection entitySet)
        {
            foreach (Entity copy in this.definition.entities.Select(e => e.Copy(false)).ToList())
            {
                copy.TransformBy(this.BlockTransform);
                entitySet.Add(copy);
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            this.Position = this.Position.TransformBy(transform);
            this.Rotation += Math.Atan2(transform[1, 0], transform[0, 0]);
            this.Scale *= transform.ScaleFactor;
            this.attributes.ForEach(a => a.TransformBy(transform));
        }

        internal override void AddPoints(List<Point3d> points, Matrix3d transform, int depth)
        {
            points.Add(this.Position.TransformBy(transform));
            if (depth < 32)
            {
                this.definition.entities.ForEach(e => e.AddPoints(points, transform * this.BlockTransform, depth + 1));
            }
            this.attributes.ForEach(a => a.AddPoints(points, transform, depth));
        }

        internal override Entity Copy(bool withAttributes)
        {
            BlockReference copy = this.CopyTo(new BlockReference(this.definition, this.Position));
            copy.Rotation = this.Rotation;
            copy.Scale = this.Scale;
            foreach (AttributeReference att in withAttributes ? this.attributes : new List<AttributeReference>())
            {
                copy.AttributeCollection.AppendAttribute((AttributeReference)att.Copy(false));
            }
            return copy;
        }

        internal override void OnRegistered() => this.attributes.ForEach(a => this.db.Register(a, 0));
        internal override void Unlink(DBObject child) => this.attributes.Remove(child as AttributeReference);

        private BlockReference(BlockTableRecord definition, Point3d position)
        {
            this.definition = definition;
            this.Position = position;
            this.AttributeCollection = new AttributeCollection(this);
        }
    }
}
