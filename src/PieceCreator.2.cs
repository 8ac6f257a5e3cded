using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    // Adds the pieces configured with 'action: Add', either as a copy of an
    // existing piece (clonedFrom) or made from an item (fromItem).
    internal static class PieceCreator
    {
        // the prefab name of every piece added here
        internal static readonly HashSet<string> Created = new HashSet<string>();

        /// <summary>
        /// Entries that are null, not 'action: Add', have no prefab name, or were already created
        /// are skipped, so a second call adds only new pieces. A piece that throws is logged and
        /// the rest still run.
        /// </summary>
        internal static void CreateCustomPieces()
        {
            foreach (KeyValuePair<string, PieceModification> pair in PieceUpdater.PiecesToModify)
            {
                PieceModification def = pair.Value;
                if (def is null
                    || def.action != PieceAction.Add
                    || string.IsNullOrEmpty(def.prefab)
                    || Created.Contains(def.prefab))
                {
                    continue;
                }

                try
                {
                    Create(pair.Key, def);
                }
                catch (Exception e)
                {
                    Logger.LogError($"Piece '{pair.Key}' could not be added. Error: {e}");
                }
            }
        }

        private static void Create(string key, PieceModification def)
        {
            // A prefab that already exists under the name is never replaced, even one the game
            // itself defines.
            if (PrefabManager.Instance.GetPrefab(def.prefab) != null)
            {
                Logger.LogError(
                    $"Piece '{key}' wants to add {def.prefab}, but a prefab with that name already exists. Pick a new name, or change it with 'action: Modify'. Skipping.");
                return;
            }

            // fromItem takes precedence whenever it is set, and clonedFrom is then ignored.
            bool fromItem = !string.IsNullOrEmpty(def.fromItem);

            if (fromItem && !string.IsNullOrEmpty(def.clonedFrom))
            {
                Logger.LogWarning(
                    $"Piece '{key}' sets both fromItem and clonedFrom. It is made from {def.fromItem}, and clonedFrom is ignored.");
            }

            if (!fromItem)
            {
                if (def.mount.HasValue)
                {
                    Logger.LogWarning(
                        $"Piece '{key}' sets mount, which only applies to a piece made with fromItem. It is ignored.");
                }
            }

            // A null clone means Build or Copy has already logged why.
            GameObject clone = fromItem ? ItemPieces.Build(key, def, out GameObject source) : Copy(key, def, out source);
            if (clone == null)
            {
                return;
            }

            Register(key, def, clone, source, fromItem ? def.fromItem : def.clonedFrom);
        }

        // copies the piece named by clonedFrom under the new prefab name
        private static GameObject Copy(string key, PieceModification def, out GameObject source)
        {
            // The out value must be set before the early returns, so callers get null on failure.
            source = null;

            if (string.IsNullOrEmpty(def.clonedFrom))
            {
                Logger.LogError(
                    $"Piece '{key}' adds {def.prefab} but sets no clonedFrom, the piece to copy, or fromItem, the item to make it from. Skipping.");
                return null;
            }

            source = PrefabManager.Instance.GetPrefab(def.clonedFrom);
            // Unity's bool test also treats a destroyed prefab as missing.
            Piece piece = source ? source.GetComponent<Piece>() : null;
            if (piece == null)
            {
                Logger.LogError(
                    $"Piece '{key}' copies {def.clonedFrom}, which {(source == null ? "does not exist" : "is not a piece")}. Skipping.");
                return null;
            }

            // The copy gets its own icon if there is one, or it shows the one it
            // was copied from.
            Sprite icon = PieceUpdater.LoadIcon(def.prefab) ?? piece.m_icon;
            if (icon == null)
            {
                Logger.LogError(
                    $"Piece '{key}' copies {def.clonedFrom}, which has no icon, and a piece needs one to be built. Put one at Textures/{def.prefab}/icon.png. Skipping.");
                return null;
            }

            // The prefab is cloned only after every check passes, so a skipped piece creates no
            // prefab.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(def.prefab, source);
            clone.GetComponent<Piece>().m_icon = icon;
            return clone;
        }

        // registers the new piece with the configured tool, or else the tool that
        // holds what it was made from
        private static void Register(string key, PieceModification def, GameObject clone, GameObject source, string from)
        {
            string tool = PieceTables.CanonicalName(def.pieceTable);
            if (tool is null && def.pieceTable is not null)
            {
                Logger.LogWarning(
                    $"Piece '{key}' sets pieceTable to {def.pieceTable}, which is not a tool that builds pieces. Use the tool's prefab name, such as Hammer, Hoe or Cultivator.");
            }

            // Order of choice: the configured tool, then the first ObjectDB item whose table holds
            // the source, then a PieceTable prefab holding it.
            tool = tool ?? PieceTables.ToolOf(source) ?? PieceTables.TableNameOf(source);
            if (tool is null)
            {
                tool = "Hammer";
                Logger.LogWarning($"{source.name} is in no tool, so {def.prefab} is built with the Hammer.");
            }

            Piece piece = clone.GetComponent<Piece>();
            PieceConfig config = new PieceConfig
            {
                PieceTable = tool,
                Enabled = piece.m_enabled,
                AllowedInDungeons = piece.m_allowedInDungeons,
            };
            // With fixReference false, Jotunn does not resolve mock references on the clone.
            if (!PieceManager.Instance.AddPiece(new CustomPiece(clone, fixReference: false, pieceConfig: config)))
            {
                Logger.LogError($"Piece '{key}' could not register {def.prefab}.");
                // A failed piece stays out of Created, so a later call tries it again.
                UnityEngine.Object.Destroy(clone);
                return;
            }

            // Added only after registration succeeds.
            Created.Add(def.prefab);

            Logger.LogInfo($"Created piece {def.prefab} from {from}, built with {tool}.");
        }
    }
}
