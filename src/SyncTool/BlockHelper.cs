/*
 * Collects block data from the active AutoCAD drawing: the attribute tags defined in each named
 * block, the block references placed on every layout, and a map from each reference, nested ones
 * included, to the definition that contains it. GetBlockReferences scans the layouts once and
 * keeps the ids in a static cache. MapBlockReferences and any later scans reuse that cache until
 * ResetCache clears it. Helpers resolve a reference's effective (dynamic) block name, gather its
 * attribute ids, and test whether it holds nested references. Failures are sent to a shared
 * ErrorLogger instead of being thrown.
 */
using System;
using System.Collections.Generic;
using PELREDEX_AutoCAD;

using Microsoft.VisualBasic.ApplicationServices;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Runtime;

namespace SyncTool
{

    class BlockHelper
    {
        /// <summary>
        /// One logger instance is shared by every static method here, so its error count and
        /// messages build up across all calls.
        /// </summary>
        static ErrorLogger err = new ErrorLogger();

        public static AssemblyInfo GetAssemblyInfo()
        {
            return new AssemblyInfo(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// The cache is not tied to a document or a drawing state, so call this after switching
        /// documents or after references are added or erased; otherwise the old ids are returned.
        /// </summary>
        public static void ResetCache()
        {
            blockIds = null;
        }

        public static void CollectAttributeTags(ref Dictionary<string, List<string>> attributesByBlock)
        {

            // The caller's dictionary is always replaced, not merged, so any entries it held
            // before are lost.
            attributesByBlock = new Dictionary<string, List<string>>();

            Database db = Commons1.ThisDatabase();

            // The transaction is only read from and is disposed without a commit in the finally
            // block, which is enough because nothing is changed.
            Transaction tr = Commons1.NewTrans(null);

            try
            {

                AcadDrawing myAC = new AcadDrawing(db, tr);

                foreach (ObjectId blkID in myAC.Blocks(OpenMode.ForRead))
                {

                    //Get the block
                    BlockTableRecord block = tr.GetObject(blkID, OpenMode.ForRead) as BlockTableRecord;

                    // Layout blocks (model and paper space), anonymous blocks and external
                    // reference definitions are not reported.
                    if (block.IsLayout || block.IsAnonymous || block.IsFromExternalReference)
                        continue;

                    List<string> attList = new List<string>();
                    //Look for attributes
                    foreach (ObjectId attID in block)
                    {
                        AttributeDefinition attDef = tr.GetObject(attID, OpenMode.ForRead) as AttributeDefinition;
                        if (attDef != null)
                        {
                            // Tags are upper-cased before the duplicate check, so the definitions
                            // "Tag", "TAG" and "no" give the list ["TAG", "NO"].
                            if (!attList.Contains(attDef.Tag.ToUpper()))
                                attList.Add(attDef.Tag.ToUpper());
                        }
                    }

                    //Add if found
                    if (attList.Count > 0)
                    {
                        // A block with no attribute definitions gets no entry at all, so a missing
                        // key means that block has no tags, not that it was never read.
                        attributesByBlock.Add(block.Name, attList);
                    }

                }

            }

            finally
            {

                tr.Dispose();

            }

            return;

        }

        /// <summary>
        /// Null means no scan has run yet; an empty list means a scan ran and found nothing, and it
        /// is still returned from the cache.
        /// </summary>
        private static List<ObjectId> blockIds;

        /// <summary>
        /// Returns cached ids when present, so documentName is used only for the error text on the
        /// first scan. On failure the partial list is still cached and returned.
        /// </summary>
        public static ObjectId[] GetBlockReferences(string documentName)
        {

            if (blockIds != null)
            {
                return blockIds.ToArray();
            }

            //Init the list
            blockIds = new List<ObjectId>();

            //Get the current document and database
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            try
            {
                // Start a transaction
                Transaction acTrans = acDoc.Database.TransactionManager.StartTransaction();

                using (acTrans)
                {

                    // Open the Layout dictionary
                    DBDictionary layoutDict = acTrans.GetObject(acDoc.Database.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;

                    ObjectId bTId = acDoc.Database.BlockTableId;

                    BlockTable blkTable = bTId.GetObject(OpenMode.ForRead) as BlockTable;

                    // The layout dictionary holds model space and every paper space layout, so
                    // references on all of them are collected, but only those placed directly on a
                    // layout; nested ones are found later by AddNestedAttBlocks.
                    foreach (DBDictionaryEntry item in layoutDict)
                    {

                        Layout layout = item.Value.GetObject(OpenMode.ForRead) as Layout;

                        // Open the Block table record
                        BlockTableRecord layoutBlock = acTrans.GetObject(layout.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;

                        foreach (ObjectId objectId in layoutBlock)
                        {

                            BlockReference blockRef = acTrans.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                            if (blockRef != null)
                            {

                                // The definition is looked up by the reference's own name, so a
                                // dynamic block is checked through the definition it actually
                                // uses; references to attached or overlaid external drawings are
                                // left out.
                                BlockTableRecord blkdef = blkTable[blockRef.Name].GetObject(OpenMode.ForRead) as BlockTableRecord;

                                //Not from an XREF or an Overlay
                                if (!blkdef.IsFromExternalReference && !blkdef.IsFromOverlayReference)
                                {
                                    //Get blocks ID
                                    blockIds.Add(objectId);
                                }

                            }

                        }

                    }

                }
            }

            catch (System.Exception err1)
            {

                err.LogException(err1, Constants.recorderSource, Constants.collectBlocksContext + documentName);

            }

            return blockIds.ToArray();

        }


        /// <summary>
        /// Opens a transaction that stays open for the whole walk, then maps each cached top-level
        /// reference and everything nested in it. Top-level references map to null, and nested ones
        /// map to the definition they sit in.
        /// </summary>
        public static Dictionary<BlockReference, BlockTableRecord> MapBlockReferences(string documentName = "-")
        {

            Transaction acTrans = Autodesk.AutoCAD.ApplicationServices.Core.Application.
                    DocumentManager.MdiActiveDocument.Database.
                    TransactionManager.StartTransaction();

            Dictionary<BlockReference, BlockTableRecord> attBlocks = new Dictionary<BlockReference, BlockTableRecord>();

            using (acTrans)
            {

                // The returned array is ignored; the call is made only so that the blockIds field
                // is filled, and the loop below reads that field directly.
                GetBlockReferences(documentName);

                foreach (ObjectId blkID in blockIds)
                {

                    BlockReference blkRef = blkID.GetObject(OpenMode.ForRead) as BlockReference;

                    AddNestedAttBlocks(ref attBlocks, blkRef, null, acTrans);

                }

            }

            return attBlocks;

        }

        /// <summary>
        /// Recurses depth first. For a top-level reference to block A that contains a visible
        /// reference to B, the result is {refA: null, refB: definition of A}. The ContainsKey check
        /// stops a reference from being walked twice.
        /// </summary>
        private static void AddNestedAttBlocks(ref Dictionary<BlockReference, BlockTableRecord> attBlocks,
                                                BlockReference blkRef, BlockTableRecord parentBlock, Transaction acTrans)
        {

            //Rabbit hole void if already found
            if (attBlocks.ContainsKey(blkRef))
            {
                return;
            }

            string btrName = GetBlockName(blkRef, acTrans);

            // References whose effective name equals Constants.defaultText or starts with
            // Constants.anonymousBlockPrefix are not recorded, and their contents are not walked.
            if ((btrName == Constants.defaultText) || (btrName.Substring(0, 1) == Constants.anonymousBlockPrefix))
            {

                return;

            }

            // The entry is added before the recursion, so the ContainsKey check above already sees
            // it while the children are walked.
            attBlocks[blkRef] = parentBlock;

            BlockTable blkTable = blkRef.Database.BlockTableId.GetObject(OpenMode.ForRead) as BlockTable;

            BlockTableRecord btr = blkRef.BlockTableRecord.GetObject(OpenMode.ForRead) as BlockTableRecord;

            // btr is the record this reference actually uses and is the one walked; result is
            // looked up by effective name, so for a dynamic block the children are recorded
            // against the dynamic definition rather than its anonymous variant.
            BlockTableRecord result = acTrans.GetObject(blkTable[btrName], OpenMode.ForRead) as BlockTableRecord;

            foreach (ObjectId objId in btr)
            {

                BlockReference blk = objId.GetObject(OpenMode.ForRead) as Entity as BlockReference;


                // Invisible nested references, and everything inside them, are left out of the
                // map.
                if ((blk != null) && (blk.Visible == true))
                {

                    AddNestedAttBlocks(ref attBlocks, blk, result, acTrans);

                }

            }

        }

        /// <summary>
        /// Returns the name of the open document whose database is this one. For a database that is
        /// not open in any document window, it falls back to the database's file name.
        /// </summary>
        public static string GetDocumentName(Database objDb)
        {

            foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {

                if (doc.Database == objDb)
                {

                    return doc.Name;

                }

            }

            return objDb.Filename;

        }

        /// <summary>
        /// Returns the ids of the reference's attribute references followed by the ids of the
        /// constant attribute definitions in its effective definition. Constant attributes have no
        /// reference on the block, so the list mixes both object types, and callers must test which
        /// type each id is.
        /// </summary>
        public static List<ObjectId> GetAttributeIds(BlockReference br, Transaction trans)
        {

            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            //Open the Block table for read
            BlockTable blkTab = (BlockTable)trans.
                                  GetObject(acDoc.Database.BlockTableId, OpenMode.ForRead);

            string blockName = GetBlockName(br, trans);

            BlockTableRecord template = (BlockTableRecord)trans.
                                                    GetObject(blkTab[blockName], OpenMode.ForRead);

            //Get the atts
            List<ObjectId> attIds = new List<ObjectId>();

            foreach (ObjectId id in br.AttributeCollection)
            {

                attIds.Add(id);

            }

            //Get atts
            foreach (ObjectId id in template)
            {

                AttributeDefinition AttDef = trans.GetObject(id, OpenMode.ForRead) as AttributeDefinition;

                if (AttDef != null)
                {

                    if (AttDef.Constant)
                    {

                        attIds.Add(id);

                    }

                }

            }

            return attIds;

        }

        /// <summary>
        /// Starts with the reference's own name so that there is still a result if the dynamic
        /// record cannot be read. The failure is logged, and that plain name is returned.
        /// </summary>
        public static string GetBlockName(BlockReference br, Transaction trans)
        {

            //Dynamic blocks have direct effective names
            string effName = br.Name;

            try
            {

                //Get the dynamic block effective name first
                effName = ((BlockTableRecord)br.DynamicBlockTableRecord.
                    GetObject(OpenMode.ForRead)).Name;

            }

            catch (System.Exception err1)
            {

                err.LogException(err1, Constants.blockHelperSource, Constants.readDynamicDefinitionContext);

            }

            return effName;

        }

        /// <summary>
        /// Explodes the reference into memory only, without changing the drawing. It returns true
        /// as soon as one piece is itself a block reference. If the explode throws, the error is
        /// logged and false is returned.
        /// </summary>
        public static bool ContainsNestedBlock(BlockReference br, string blockName = "-")
        {
            bool complexBlock = false;

            try
            {
                DBObjectCollection objs = new DBObjectCollection();
                br.Explode(objs);

                if (objs.Count > 0)
                {
                    foreach (object obj in objs)
                    {
                        if ((obj as BlockReference) != null)
                        {

                            complexBlock = true;

                            break;

                        }
                        else
                        {
                            complexBlock = false;
                        }
                    }
                }
                else
                {
                    complexBlock = false;
                }

                // The exploded objects are not added to any database, so they are disposed here.
                foreach (DBObject obj in objs)
                {
                    obj.Dispose();
                }
            }

            catch (System.Exception err1)
            {

                // The blockName parameter is used only in this log text; its default "-" marks
                // calls that passed no name.
                err.LogException(err1, Constants.blockHelperSource, Constants.explodeContext + blockName);

            }

            return complexBlock;

        }

    }
}
