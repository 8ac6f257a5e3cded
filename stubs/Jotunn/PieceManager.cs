// Stand-in for Jotunn's PieceManager, CustomPiece and PieceConfig (Jotunn can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; private set; } = new PieceManager();
        public static event Action OnPiecesRegistered;

        readonly List<CustomPiece> pieces = new List<CustomPiece>();
        readonly Dictionary<string, Piece.PieceCategory> categories = new Dictionary<string, Piece.PieceCategory>();

        public bool AddPiece(CustomPiece piece)
        {
            if (!piece.IsValid() || PrefabManager.Instance.Prefabs.ContainsKey(piece.PiecePrefab.name)) return false;
            pieces.Add(piece);
            PrefabManager.Instance.Prefabs.Add(piece.PiecePrefab.name, piece.PiecePrefab);
            return true;
        }

        // A build tab of a mod's own, numbered after the game's tabs; the same name gives the same tab.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!categories.TryGetValue(name, out Piece.PieceCategory category))
                categories.Add(name, category = Piece.PieceCategory.Max + 1 + categories.Count);
            return category;
        }

        // A table by its own name, or the build table of the tool item of that name.
        public PieceTable GetPieceTable(string name)
        {
            PieceTable table = GetPieceTables().FirstOrDefault(t => t.name == name);
            if (table) return table;
            GameObject tool = PrefabManager.Instance.GetPrefab(name);
            return tool ? tool.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
        }

        public List<PieceTable> GetPieceTables() => Resources.FindObjectsOfTypeAll<PieceTable>().ToList();

        // Puts each custom piece into its table, then tells the listeners.
        internal void Register()
        {
            foreach (CustomPiece piece in pieces)
            {
                PieceTable table = GetPieceTable(piece.PieceTable);
                if (table && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            }
            OnPiecesRegistered?.Invoke();
        }

        internal static void Reset() { Instance = new PieceManager(); OnPiecesRegistered = null; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored here as in CustomItem, and of the config only PieceTable,
        /// Enabled and AllowedInDungeons are used; Jotunn's PieceConfig also sets name,
        /// description, icon, requirements and more on the piece.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceTable = pieceConfig.PieceTable;
            Piece piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
            if (!piece) return;
            piece.m_enabled = pieceConfig.Enabled;
            piece.m_allowedInDungeons = pieceConfig.AllowedInDungeons;
        }

        public GameObject PiecePrefab { get; }
        public string PieceTable { get; }
        public bool IsValid() => PiecePrefab && PiecePrefab.GetComponent<Piece>() && !string.IsNullOrEmpty(PieceTable);
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string PieceTable { get; set; }
        public bool Enabled { get; set; } = true;
        public bool AllowedInDungeons { get; set; }
    }
}
