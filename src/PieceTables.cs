/*
 * Resolves configured tool names to PieceTable objects, which are either PieceTable assets or the
 * m_buildPieces of tool items, and finds which tool holds a given piece. TakeOutOfTools and MoveTo
 * edit the tables' m_pieces lists directly. Before a piece's first edit, Record stores every table
 * it sat in and its index there. RevertAll replays those records in reverse move order, and the
 * records are keyed by prefab name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using RecipeManager.Common;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    ///   Finds the piece tables that tools build from, and moves pieces between them, keeping
    ///   what is needed to put them back.
    /// </summary>
    static class PieceTables
    {
        /// <summary>
        ///   The piece table a configured name means, looked up through Jotunn under the spelling
        ///   the game saved it with. Null where there is none.
        /// </summary>
        internal static PieceTable Find(string name)
        {
            if (String.IsNullOrEmpty(name))
                return null;

            try
            {
                // Falls back to the name as written when no saved spelling matches. Any exception
                // from Jotunn is turned into null.
                return PieceManager.Instance.GetPieceTable(CanonicalName(name) ?? name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // the name the table or tool is registered under. The config may spell it
        // with other capitals.
        internal static string CanonicalName(string configured)
        {
            if (string.IsNullOrEmpty(configured))
            {
                return null;
            }

            // PieceTable prefabs are searched before items, so a table wins over a tool item
            // spelled the same. "hammer" resolves to a table registered as "Hammer".
            foreach (UnityEngine.Object prefab in PrefabManager.Cache.GetPrefabs(typeof(PieceTable)).Values)
            {
                if (prefab is PieceTable table && string.Equals(table.name, configured, StringComparison.OrdinalIgnoreCase))
                {
                    return table.name;
                }
            }

            // a tool item whose shared data holds a table of pieces counts too, by
            // the item's name
            foreach (UnityEngine.Object prefab in PrefabManager.Cache.GetPrefabs(typeof(ItemDrop)).Values)
            {
                // An item with no build pieces does not count as a tool.
                if (prefab is ItemDrop item
                    && string.Equals(item.name, configured, StringComparison.OrdinalIgnoreCase)
                    && item.m_itemData?.m_shared?.m_buildPieces != null)
                {
                    return item.name;
                }
            }

            return null;
        }

        /// <summary>
        ///   The table a configured name means, if it is loaded: the table saved under that name,
        ///   or the build pieces of the tool saved under it.
        /// </summary>
        internal static PieceTable Loaded(string configured)
        {
            var spelled = CanonicalName(configured);

            if (spelled == null)
                return null;

            // A table asset under that name is preferred to a tool item with the same name.
            var table = PrefabManager.Cache.GetPrefab<PieceTable>(spelled);

            if (table != null)
                return table;

            var tool = PrefabManager.Cache.GetPrefab<ItemDrop>(spelled);

            if (tool == null)
                return null;

            // Saved under an item, whose build pieces are the table.
            return tool.m_itemData?.m_shared?.m_buildPieces;
        }

        /// <summary>
        ///   The tool whose piece table holds this piece, found on the object database
        ///   rather than read from the prefab, which carries no link to its tool.
        /// </summary>
        internal static string ToolOf(UnityEngine.GameObject piece)
        {
            // Before ObjectDB exists, no tool can be found and null is returned.
            if (piece == null || ObjectDB.instance == null)
                return null;

            foreach (var item in ObjectDB.instance.m_items)
            {
                var table = item != null
                    ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                    : null;

                // Matches on the prefab reference itself. The first item in ObjectDB order that
                // holds the piece wins.
                if (table != null && table.m_pieces.Contains(piece))
                    return item.name;
            }

            return null;
        }

        // every piece in a tool's table, with the name of the first tool in
        // ObjectDB that holds it
        internal static Dictionary<GameObject, string> ToolsByPiece()
        {
            Dictionary<GameObject, string> where = new Dictionary<GameObject, string>();
            // Returns an empty map before ObjectDB is loaded.
            if (ObjectDB.instance == null)
            {
                return where;
            }

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                PieceTable table = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table == null || table.m_pieces is null)
                {
                    continue;
                }

                foreach (GameObject piece in table.m_pieces)
                {
                    // The first tool in m_items wins for a piece held by several.
                    if (piece != null && !where.ContainsKey(piece))
                    {
                        where.Add(piece, prefab.name);
                    }
                }
            }

            return where;
        }

        // the name of the table of pieces a prefab is in, or null
        internal static string TableNameOf(GameObject piece)
        {
            if (piece == null)
            {
                return null;
            }

            // a PieceTable prefab that holds the piece
            foreach (UnityEngine.Object prefab in PrefabManager.Cache.GetPrefabs(typeof(PieceTable)).Values)
            {
                if (prefab is PieceTable table && table.m_pieces is not null && table.m_pieces.Contains(piece))
                {
                    return table.name;
                }
            }

            // otherwise the first table it was in before it was moved
            if (OriginalMembership.TryGetValue(piece.name, out List<(PieceTable, int)> holding))
            {
                foreach ((PieceTable table, _) in holding)
                {
                    // A destroyed table tests as null and is passed over.
                    if (table != null)
                    {
                        return table.name;
                    }
                }
            }

            return null;
        }

        // Takes a piece out of every table that holds it, recording where it was.
        internal static void TakeOutOfTools(string key, GameObject piece)
        {
            if (piece == null)
            {
                return;
            }

            List<PieceTable> holding = Holding(piece);
            // A piece in no table is not recorded, so RevertAll leaves it alone.
            if (holding.Count == 0)
            {
                return;
            }

            // Recorded before removal, so the indices are the ones the piece had before this
            // change.
            Record(piece, holding);

            // by instance, so a copy of the piece would not be taken out as if it
            // were the same one
            foreach (PieceTable table in holding)
            {
                table.m_pieces.RemoveAll(entry => entry is not null && ReferenceEquals(entry, piece));
            }

            Logger.LogDebug($"'{key}' took {piece.name} out of {string.Join(", ", holding.ConvertAll(table => table.name))}.");
        }

        // Takes a piece out of the tables it is in and adds it to the target table.
        internal static void MoveTo(string key, GameObject piece, PieceTable target)
        {
            if (piece == null || target == null)
            {
                return;
            }

            List<PieceTable> holding = Holding(piece);
            // A piece already in the target and nowhere else is left as it is. A piece in the
            // target and other tables is taken out of all of them, then appended.
            if (holding.Count == 1 && ReferenceEquals(holding[0], target))
            {
                return;
            }

            // A piece in no table is recorded with an empty list, so RevertAll only takes it out
            // of the target.
            Record(piece, holding);

            foreach (PieceTable table in holding)
            {
                table.m_pieces.RemoveAll(entry => entry is not null && ReferenceEquals(entry, piece));
            }

            // Appended, so the piece shows last in the target's menu.
            target.m_pieces.Add(piece);

            Logger.LogDebug($"'{key}' moved {piece.name} to {target.name}.");
        }

        // Puts every moved piece back in the tables it was taken out of, at the
        // index it had there, going from the last one moved to the first.
        internal static void RevertAll()
        {
            List<GameObject> pieces = new List<GameObject>();
            // A piece no longer found by name gives null. It is skipped in both passes, keeping
            // pieces aligned with MoveOrder by index.
            foreach (string name in MoveOrder)
            {
                pieces.Add(PrefabManager.Instance.GetPrefab(name));
            }

            // take the pieces out of wherever they are now first, so the inserts
            // below do not add them twice
            foreach (GameObject piece in pieces)
            {
                if (piece == null)
                {
                    continue;
                }

                foreach (PieceTable table in Holding(piece))
                {
                    table.m_pieces.RemoveAll(entry => entry is not null && ReferenceEquals(entry, piece));
                }
            }

            // Each index was recorded after the earlier moves. Undoing in reverse keeps them
            // valid: in [x,y,A,z,B], A is moved at 2 and then B at 3. Inserting B at 3 and then A
            // at 2 gives [x,y,A,z,B] again.
            for (int i = MoveOrder.Count - 1; i >= 0; i--)
            {
                if (pieces[i] == null)
                {
                    continue;
                }

                // The entry always exists, because Record adds to OriginalMembership and MoveOrder
                // together.
                foreach ((PieceTable table, int index) in OriginalMembership[MoveOrder[i]])
                {
                    if (table != null)
                    {
                        // The clamp keeps the index in range when the table has shrunk. Index 5 in
                        // a table of 3 entries inserts at 3, the end.
                        table.m_pieces.Insert(Mathf.Clamp(index, 0, table.m_pieces.Count), pieces[i]);
                    }
                }
            }
        }

        // where a piece was in each table before it was first moved
        private static void Record(GameObject piece, List<PieceTable> holding)
        {
            // Only the first record is kept, so a piece moved twice returns to where it was before
            // its first move.
            if (OriginalMembership.ContainsKey(piece.name))
            {
                return;
            }

            List<(PieceTable, int)> tables = new List<(PieceTable, int)>();
            foreach (PieceTable table in holding)
            {
                // IndexOf gives the first occurrence when a table holds the piece more than once.
                tables.Add((table, table.m_pieces.IndexOf(piece)));
            }

            OriginalMembership.Add(piece.name, tables);
            MoveOrder.Add(piece.name);
        }

        /// <summary>
        /// The tables Jotunn's PieceManager knows, each listed once, that hold this piece.
        /// </summary>
        private static List<PieceTable> Holding(GameObject piece)
        {
            List<PieceTable> holding = new List<PieceTable>();
            foreach (PieceTable table in PieceManager.Instance.GetPieceTables())
            {
                if (table != null && table.m_pieces is not null && table.m_pieces.Contains(piece) && !holding.Contains(table))
                {
                    holding.Add(table);
                }
            }

            return holding;
        }

        // Where each moved piece was, by piece name: the tables it was in and its
        // index in each.
        private static readonly Dictionary<string, List<(PieceTable table, int index)>> OriginalMembership =
            new Dictionary<string, List<(PieceTable, int)>>();

        /// <summary>The pieces moved, in the order they were moved, so a revert undoes them in reverse.</summary>
        private static readonly List<string> MoveOrder = new List<string>();
    }
}
