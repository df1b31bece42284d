// Stand-in for the maker's PELREDEX_AutoCAD library, written from its callers in src/ (the real
// library is not available here). It does the work over the AutoCAD stand-in (AcMgd) and has only
// the members the plug-in calls.
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace PELREDEX_AutoCAD
{
    public static class Commons1
    {
        public static Editor ThisEditor()
        {
            return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        }

        public static Database ThisDatabase()
        {
            return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
        }

        /// <summary>
        /// A started transaction on db; null means the active document's database.
        /// </summary>
        public static Transaction NewTrans(Database db)
        {
            return (db ?? ThisDatabase()).TransactionManager.StartTransaction();
        }

        /// <summary>
        /// Reads a drawing file into a side database that belongs to no document; the caller
        /// disposes it. doc is left as it is.
        /// </summary>
        public static Database OpenDwgAsHiddenDatabase(string path, ref Document doc)
        {
            Database db = new Database(false, true);
            db.ReadDwgFile(path, FileShare.Read, true, "");
            return db;
        }
    }

    public static class Commons2
    {
        /// <summary>
        /// The object with this handle (hex text) in the drawing, opened for read in the drawing's
        /// transaction; null when nothing has it.
        /// </summary>
        public static DBObject Handent(string handleText, AcadDrawing drawing)
        {
            Handle handle = new Handle(long.Parse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            return drawing.Database.TryGetObjectId(handle, out ObjectId id) ? drawing.Transaction.GetObject(id, OpenMode.ForRead) : null;
        }
    }

    /// <summary>
    /// A drawing's database seen through one transaction.
    /// </summary>
    public class AcadDrawing
    {
        public AcadDrawing(Database db, Transaction tr)
        {
            this.Database = db;
            this.Transaction = tr;
        }

        public Transaction Transaction { get; }

        internal Database Database { get; }

        public BlockTable Blocks(OpenMode mode)
        {
            return (BlockTable)this.Transaction.GetObject(this.Database.BlockTableId, mode);
        }

        /// <summary>
        /// The current space, which is model space here.
        /// </summary>
        public BlockTableRecord CurSpace(OpenMode mode)
        {
            return (BlockTableRecord)this.Transaction.GetObject(this.Blocks(OpenMode.ForRead)[BlockTableRecord.ModelSpace], mode);
        }

        public LayerTable Layers(OpenMode mode)
        {
            return (LayerTable)this.Transaction.GetObject(this.Database.LayerTableId, mode);
        }
    }

    /// <summary>
    /// Inserts block references into a space of a drawing.
    /// </summary>
    public class AcadBlock
    {
        private readonly BlockTableRecord space;
        private readonly AcadDrawing drawing;

        public AcadBlock(BlockTableRecord space, AcadDrawing drawing)
        {
            this.space = space;
            this.drawing = drawing;
        }

        /// <summary>
        /// Inserts a reference of a block of this drawing, with an attribute for each non-constant
        /// attribute definition, at its default value. Throws when the drawing has no such block.
        /// The plug-in inserts at scale 1 and rotation 0 and asks for no values, which is all this
        /// stand-in does.
        /// </summary>
        public BlockReference InsertBlock(string name, Point3d position, double scale, double rotation, OpenMode mode, bool askAttributeValues)
        {
            Transaction tr = this.drawing.Transaction;
            BlockTable blocks = this.drawing.Blocks(OpenMode.ForRead);
            if (!blocks.Has(name))
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.KeyNotFound, "the drawing has no block " + name);
            }
            BlockTableRecord definition = (BlockTableRecord)tr.GetObject(blocks[name], OpenMode.ForRead);
            BlockReference reference = new BlockReference(position, definition.ObjectId);
            this.space.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
            foreach (ObjectId id in definition)
            {
                AttributeDefinition attdef = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                if (attdef == null || attdef.Constant)
                {
                    continue;
                }
                AttributeReference att = new AttributeReference();
                att.SetAttributeFromBlock(attdef, reference.BlockTransform);
                reference.AttributeCollection.AppendAttribute(att);
                tr.AddNewlyCreatedDBObject(att, true);
            }
            return reference;
        }

        /// <summary>
        /// Brings block name over from a side database (its definition of that name, else its whole
        /// model space as that block) unless this drawing has it already, then inserts a reference.
        /// </summary>
        public ObjectId InsertBlock(string name, Database foreignDb, Point3d position, double scale, double rotation)
        {
            if (!this.drawing.Blocks(OpenMode.ForRead).Has(name))
            {
                using (Transaction foreignTr = foreignDb.TransactionManager.StartTransaction())
                {
                    BlockTable foreignBlocks = (BlockTable)foreignTr.GetObject(foreignDb.BlockTableId, OpenMode.ForRead);
                    if (foreignBlocks.Has(name))
                    {
                        this.drawing.Database.Insert(name, name, foreignDb, true);
                    }
                    else
                    {
                        this.drawing.Database.Insert(name, foreignDb, true);
                    }
                }
            }
            return this.InsertBlock(name, position, scale, rotation, OpenMode.ForWrite, false).ObjectId;
        }
    }
}
