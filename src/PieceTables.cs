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

        /// <summary>
        ///   The name the game saved on a table, whatever spelling the config file used.
        /// </summary>
        internal static string CanonicalName(string configured)
        {
            if (String.IsNullOrEmpty(configured))
                return null;

            // Matching ignores case, so "hammer" returns "Hammer". Table assets are searched
            // before items.
            foreach (UnityEngine.Object asset in PrefabManager.Cache.GetPrefabs(typeof(PieceTable)).Values)
            {
                if (asset is PieceTable table &&
                    String.Equals(table.name, configured, StringComparison.OrdinalIgnoreCase))
                    return table.name;
            }

            foreach (UnityEngine.Object asset in PrefabManager.Cache.GetPrefabs(typeof(ItemDrop)).Values)
            {
                // An item only counts when it has build pieces, so the name of a weapon returns
                // null.
                if (asset is ItemDrop item &&
                    String.Equals(item.name, configured, StringComparison.OrdinalIgnoreCase) &&
                    item.m_itemData?.m_shared?.m_buildPieces != null)
                    return item.name;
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

        /// <summary>
        ///   Every piece that sits in some tool's list, with the name of the first tool that holds it.
        /// </summary>
        internal static Dictionary<UnityEngine.GameObject, string> ToolsByPiece()
        {
            var owners = new Dictionary<UnityEngine.GameObject, string>();

            if (ObjectDB.instance == null)
                return owners;

            foreach (var item in ObjectDB.instance.m_items)
            {
                var table = item != null
                    ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                    : null;

                if (table == null || table.m_pieces == null)
                    continue;

                foreach (var piece in table.m_pieces)
                {
                    // The ContainsKey check keeps the first owner and stops Add from throwing on a
                    // piece that two tools hold.
                    if (piece != null && !owners.ContainsKey(piece))
                        owners.Add(piece, item.name);
                }
            }

            return owners;
        }

        /// <summary>
        ///   The name of the piece table that holds this piece. A piece carries no back pointer
        ///   to its table: whichever menu a tool shows is its own table's list.
        /// </summary>
        internal static string TableNameOf(UnityEngine.GameObject piece)
        {
            if (piece == null)
                return null;

            foreach (UnityEngine.Object asset in PrefabManager.Cache.GetPrefabs(typeof(PieceTable)).Values)
            {
                if (asset is PieceTable table && table.m_pieces != null && table.m_pieces.Contains(piece))
                    return table.name;
            }

            // A piece this pass took out of its tables still names the first one it was in.
            if (OriginalMembership.TryGetValue(piece.name, out var previous))
            {
                // The first recorded table that still exists is returned, so a piece taken out of
                // every table still reports where it came from.
                foreach (var (table, _) in previous)
                {
                    if (table != null)
                        return table.name;
                }
            }

            return null;
        }

        /// <summary>
        ///   Takes a piece out of whatever tables hold it, without putting it in another.
        /// </summary>
        internal static void TakeOutOfTools(string key, UnityEngine.GameObject piece)
        {
            if (piece == null)
                return;

            var held = Holding(piece);

            if (held.Count == 0)
                return;

            // Recorded before removal, so the stored indexes are the ones the piece had before it
            // was taken out.
            Record(piece, held);

            // RemoveAll drops every copy of the piece in a table, not only the first.
            foreach (var table in held)
                table.m_pieces.RemoveAll(entry => entry == piece);

            Logger.LogDebug($"'{key}' took {piece.name} out of " +
                            $"{String.Join(", ", held.Select(table => table.name))}.");
        }

        /// <summary>
        ///   Moves a piece into the given table and out of every other, so it does not end up in
        ///   two tools' menus.
        /// </summary>
        internal static void MoveTo(string key, UnityEngine.GameObject piece, PieceTable target)
        {
            if (piece == null || target == null)
                return;

            var held = Holding(piece);

            // A piece already held by the target alone is left as it is, and nothing is recorded
            // for it. Otherwise, even a target that already holds it sees the piece removed and
            // then added again at the end.
            if (held.Count == 1 && held[0] == target)
                return;

            // A piece held by no table gets an empty record, so a revert only takes it out of the
            // target. For example, a piece at index 4 in the Hammer table and moved to the
            // Cultivator is recorded as Hammer, 4, and then appended to the Cultivator's list.
            Record(piece, held);

            foreach (var table in held)
                table.m_pieces.RemoveAll(entry => entry == piece);

            target.m_pieces.Add(piece);

            Logger.LogDebug($"'{key}' moved {piece.name} to {target.name}.");
        }

        /// <summary>
        ///   Puts back every piece this pass has moved, in the tables and at the places it had
        ///   there.
        /// </summary>
        internal static void RevertAll()
        {
            // First each moved piece is taken out of wherever it is now.
            var pieces = MoveOrder.Select(name => PrefabManager.Instance.GetPrefab(name))
                .ToList();

            // Every piece is cleared out everywhere first, so putting one back cannot later be
            // undone by removing another, and no table ends up holding a piece twice.
            foreach (var piece in pieces)
            {
                if (piece == null)
                    continue;

                foreach (var table in Holding(piece))
                    table.m_pieces.RemoveAll(entry => entry == piece);
            }

            // Then it goes back into every table it was recorded in, at its recorded place,
            // in the reverse of the order the pieces were moved in.
            for (var i = MoveOrder.Count - 1; i >= 0; i--)
            {
                if (pieces[i] == null)
                    continue;

                foreach (var (table, index) in OriginalMembership[MoveOrder[i]])
                {
                    if (table != null)
                        table.m_pieces.Insert(UnityEngine.Mathf.Clamp(index, 0, table.m_pieces.Count), pieces[i]);
                }
            }
        }

        /// <summary>
        ///   Only the first move of a piece is recorded, so a revert puts it back where it began.
        /// </summary>
        private static void Record(UnityEngine.GameObject piece, List<PieceTable> holding)
        {
            // Keyed by name, so a second move of the same piece keeps its first record and its
            // place in MoveOrder.
            if (OriginalMembership.ContainsKey(piece.name))
                return;

            var was = new List<(PieceTable Table, int Index)>();

            foreach (var table in holding)
                was.Add((table, table.m_pieces.IndexOf(piece)));

            OriginalMembership.Add(piece.name, was);
            MoveOrder.Add(piece.name);
        }

        /// <summary>
        ///   Every table a piece is in. Almost always one, and more only when the
        ///   same prefab was put in two.
        /// </summary>
        private static List<PieceTable> Holding(UnityEngine.GameObject piece) =>
            PieceManager.Instance.GetPieceTables()
                .Where(table => table != null && table.m_pieces != null && table.m_pieces.Contains(piece))
                .Distinct()
                .ToList();

        /// <summary>The tables each moved piece was in, and where it stood in each.</summary>
        private static readonly Dictionary<string, List<(PieceTable Table, int Index)>> OriginalMembership =
            new Dictionary<string, List<(PieceTable Table, int Index)>>();

        /// <summary>The pieces moved, in the order they were moved, so a revert undoes them in reverse.</summary>
        private static readonly List<string> MoveOrder = new List<string>();
    }
}
