/*
 * Stores one block reference as a record and lists of such records can be reconciled. A record
 * keeps the block's drawing, handle, block and parent names, the external database, table and id,
 * and its attribute pairs. The custom == decides when two records describe the same block;
 * SplitDuplicates uses it to separate repeats in one list, and DiffLists uses it to pair the
 * unique records of two lists and report the leftovers. ToDataTable flattens records into a table
 * with one column per attribute tag, and ReorderByIndices rearranges a list by 1-based positions.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyncTool
{
    class DrawingRecord
    {
        public ObjectId blockId;
        public string database;
        public string table;
        public string id;
        public string drawingName;
        public string handle;
        public string blockName;
        public string parentBlock;
        public string parentHandle;
        public string drawingFile;
        public string layer;
        /// <summary>
        /// ToDataTable expects each key to have one leading character, then the tag, then '!'. For
        /// example, "xTAG!1" becomes the column "TAG".
        /// </summary>
        public List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();

        public DrawingRecord() { }
        public DrawingRecord(string drawing, string handle, string blockName, string parentBlock, string parentHandle)
        {
            this.drawingName = drawing;
            this.handle = handle;
            this.blockName = blockName;
            this.parentBlock = parentBlock;
            this.parentHandle = parentHandle;
        }

        /// <summary>
        /// A record with no id counts as empty. Empty records are compared by block name
        /// instead.
        /// </summary>
        public bool IsEmpty()
        {
            if (this.id == null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Comparisons ignore case. When both records are non-empty, equal means the same handle,
        /// drawing, table and database. When either is empty, equal means the same handle, drawing and
        /// block name. Two records whose handles are both NoKind are never equal. A null field makes
        /// the comparison throw, which is caught and gives false.
        /// </summary>
        public static bool operator ==(DrawingRecord x, DrawingRecord y)
        {
            if ((object)x == null && (object)y == null) return true;
            if ((object)x == null) return false;
            if ((object)y == null) return false;

            try
            {
                if (x.IsEmpty() == false && y.IsEmpty() == false)
                {
                    // This NoKind exclusion only applies when both records have an id. In the
                    // branch below, two NoKind handles with the same drawing and block name do
                    // compare equal.
                    if (x.handle == Localization.Messages.NoKind() && y.handle == Localization.Messages.NoKind())
                        return false;

                    // Handles are compared exactly, case included; only the other fields are
                    // upper-cased first.
                    return (x.handle == y.handle && x.drawingName.ToUpper() == y.drawingName.ToUpper() && x.table.ToUpper() == y.table.ToUpper() && x.database.ToUpper() == y.database.ToUpper());
                }
                else
                {
                    return (x.handle == y.handle && x.drawingName.ToUpper() == y.drawingName.ToUpper() && x.blockName.ToUpper() == y.blockName.ToUpper());
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool operator !=(DrawingRecord x, DrawingRecord y)
        {
            return !(x == y);
        }

        public static void DiffLists(List<DrawingRecord> EattOrg, List<DrawingRecord> AattOrg, out List<DrawingRecord> E_Doubles, out List<DrawingRecord> A_Doubles, out List<DrawingRecord> E_Unmatch, out List<DrawingRecord> A_Unmatch, out List<KeyValuePair<DrawingRecord, DrawingRecord>> Matches)
        {
            List<DrawingRecord> _E_Unique = new List<DrawingRecord>();
            SplitDuplicates(EattOrg, out E_Doubles, out _E_Unique);
            List<DrawingRecord> _A_Unique = new List<DrawingRecord>();
            SplitDuplicates(AattOrg, out A_Doubles, out _A_Unique);
            // Only the unique records take part in matching; repeats go to the two doubles lists.
            Matches = new List<KeyValuePair<DrawingRecord, DrawingRecord>>();
            E_Unmatch = new List<DrawingRecord>();
            A_Unmatch = new List<DrawingRecord>();
            List<DrawingRecord> matchedInAatt = new List<DrawingRecord>();

            foreach (DrawingRecord E1 in _E_Unique)
            {
                DrawingRecord matchingTarget = null;

                foreach (DrawingRecord A in _A_Unique)
                {
                    // The inner loop does not stop at the first hit, so one record of the first
                    // list can pair with several of the second and add one entry to Matches for
                    // each.
                    if (E1 == A)
                    {
                        Matches.Add(new KeyValuePair<DrawingRecord, DrawingRecord>(E1, A));
                        matchingTarget = A;

                        // List.Contains calls Equals, which this class does not override, so this
                        // tests for the same object rather than using ==.
                        if (!matchedInAatt.Contains(A))
                            matchedInAatt.Add(A);
                    }
                }

                if (matchingTarget == null)
                {
                    E_Unmatch.Add(E1);
                }
            }

            // A record of the second list is unmatched only when no record of the first list
            // equalled it.
            foreach (DrawingRecord A in _A_Unique)
            {
                if (!matchedInAatt.Contains(A))
                    A_Unmatch.Add(A);
            }
        }

        /// <summary>
        /// Keeps the first record of each group in U and puts every later record equal to it in D.
        /// For example, [a, b, a2, c, a3] with a == a2 == a3 gives U [a, b, c] and D [a2, a3]. Each
        /// record is tested only against the first remaining one, not against the other repeats.
        /// </summary>
        public static void SplitDuplicates(List<DrawingRecord> Eobj, out List<DrawingRecord> D, out List<DrawingRecord> U)
        {
            List<DrawingRecord> Eatt = new List<DrawingRecord>();

            //Doubled Attributes
            D = new List<DrawingRecord>();

            //Unique Attributes
            U = new List<DrawingRecord>();

            // Works on a copy, so the caller's list is left unchanged.
            Eatt = Eobj.ToList<DrawingRecord>();

            while (Eatt.Count > 0)
            {
                DrawingRecord _E = Eatt[0];
                Eatt.RemoveAt(0);

                U.Add(_E);

                List<int> ri_List = new List<int>();

                int riOffset = 0;
                foreach (DrawingRecord E in Eatt)
                {
                    if (_E == E)
                    {
                        D.Add(E);
                        ri_List.Add(riOffset);
                    }
                    riOffset++;
                }
                // Removing from the highest index down keeps the earlier indices valid; going up,
                // each removal would shift the entries after it.
                ri_List.Reverse();
                foreach (int ri in ri_List)
                {
                    Eatt.RemoveAt(ri);
                }
            }
        }

        //----------------------------------
        public static System.Data.DataTable ToDataTable(List<DrawingRecord> a)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            // The fixed columns are a 1-based row number, the block name and the layer. A tag
            // column is added the first time the tag is seen, so earlier rows hold DBNull in it.
            dt.Columns.Add(Localization.Messages.IndexColumn(), typeof(Int32));
            dt.Columns.Add(Localization.Messages.NameColumn(), typeof(String));
            dt.Columns.Add(Localization.Messages.ValueColumn(), typeof(String));

            int nIndex = 0;
            foreach (DrawingRecord att in a)
            {
                nIndex++;
                System.Data.DataRow dr = dt.NewRow();
                dr[Localization.Messages.IndexColumn()] = nIndex;
                dr[Localization.Messages.NameColumn()] = att.blockName;
                dr[Localization.Messages.ValueColumn()] = att.layer;
                foreach (KeyValuePair<string, string> kv in att.attributes)
                {
                    string tag = kv.Key.Substring(1).ToUpper();
                    int separator = tag.IndexOf('!');
                    tag = tag.Substring(0, separator).ToUpper();

                    if (!dt.Columns.Contains(tag))
                    {
                        dt.Columns.Add(tag, typeof(string));
                    }
                    dr[tag] = kv.Value;
                }
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// lst holds 1-based positions into attls. For example, [3, 1] on [a, b, c] leaves [c, a].
        /// Positions that are not listed are dropped, and a position listed twice appears twice.
        /// </summary>
        public static void ReorderByIndices(List<int> lst, ref List<DrawingRecord> attls)
        {
            // The new order is built in a separate list first, because attls is cleared before it
            // is refilled.
            List<DrawingRecord> lc = new List<DrawingRecord>();

            foreach (int i in lst)
            {
                lc.Add(attls[i - 1]);
            }
            attls.Clear();

            foreach (DrawingRecord a in lc)
            {
                attls.Add(a);
            }
        }
    }
}
