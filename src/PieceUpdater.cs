/*
 * Applies configured piece entries to the game's Piece prefabs and undoes them. Reapply always
 * reverts first, then, once ZNetScene exists, runs Apply for each entry. Apply snapshots a piece's
 * fields before its first change so Revert can write them back. It hands tables, snap points,
 * station levels and extra components to their own helpers, which Revert also resets. IconOf and
 * LoadIcon pick icons and do not touch the entry state.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using RecipeManager.Patches;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;
using static RecipeManager.PieceComponents;

namespace RecipeManager
{
    /// <summary>
    /// Keeps the piece entries read from configuration, puts them onto the game's pieces and back, and
    /// finds the icons the pieces are given.
    /// </summary>
    internal static class PieceUpdater
    {
        /// <summary>
        /// Keyed by entry name, which every warning quotes; Reapply skips entries whose value is
        /// null.
        /// </summary>
        public static Dictionary<string, PieceModification> PiecesToModify = new Dictionary<string, PieceModification>();

        /// <summary>The Piece fields an entry can change, as the game made them, to put back on revert.</summary>
        private static readonly List<(Piece Piece, FieldSnapshot Original)> Originals = new List<(Piece, FieldSnapshot)>();

        /// <summary>
        /// The Piece fields FieldSnapshot records, which are the 24 fields Apply can write; a field
        /// Apply starts setting must be added here, or Revert leaves its changed value in place.
        /// </summary>
        private static readonly string[] PieceFields =
        {
            nameof(Piece.m_name), nameof(Piece.m_description), nameof(Piece.m_category), nameof(Piece.m_usage),
            nameof(Piece.m_enabled), nameof(Piece.m_craftingStation), nameof(Piece.m_resources), nameof(Piece.m_comfort),
            nameof(Piece.m_comfortGroup), nameof(Piece.m_groundPiece), nameof(Piece.m_groundOnly), nameof(Piece.m_allowedInDungeons),
            nameof(Piece.m_canBeRemoved), nameof(Piece.m_spaceRequirement), nameof(Piece.m_isUpgrade), nameof(Piece.m_waterPiece),
            nameof(Piece.m_noInWater), nameof(Piece.m_notOnFloor), nameof(Piece.m_notOnWood), nameof(Piece.m_onlyInTeleportArea),
            nameof(Piece.m_allowedInDeepSnow), nameof(Piece.m_requireDeepSnow), nameof(Piece.m_canRockJade), nameof(Piece.m_blockingPieces)
        };

        /// <summary>Puts the game's pieces back, then applies every entry again.</summary>
        public static void Reapply()
        {
            // Revert runs before the scene check, so a reapply with no world loaded still undoes
            // everything applied earlier.
            Revert();
            // Pieces are in their tables only once the world has started.
            if (ZNetScene.instance == null) return;
            int applied = 0;
            foreach (KeyValuePair<string, PieceModification> entry in PiecesToModify)
            {
                // Apply returns false for a skipped entry, so five entries with one unknown prefab
                // log "Applied 4 of 5".
                if (entry.Value != null && Apply(entry.Key, entry.Value)) applied++;
            }
            if (PiecesToModify.Count > 0) Logger.LogInfo($"Applied {applied} of {PiecesToModify.Count} piece entries.");
        }

        private static bool Apply(string key, PieceModification def)
        {
            // A null prefab is checked as "", so an Add with no prefab is skipped here.
            if (def.action == PieceAction.Add && !PieceCreator.Created.Contains(def.prefab ?? ""))
            {
                Logger.LogWarning($"Piece '{key}' adds {def.prefab}, which was not made when the game started, and new pieces are only made then. Skipping.");
                return false;
            }
            // An entry that WorldPieces.Prepare refuses is skipped before its prefab is looked up.
            if (!WorldPieces.Prepare(key, def)) return false;
            GameObject prefab = PrefabManager.Instance.GetPrefab(def.prefab);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                Logger.LogWarning($"Piece modification '{key}' names {def.prefab}, which {(prefab == null ? "does not exist" : "is not a piece")}. Skipping.");
                return false;
            }
            // Disable takes no snapshot and changes no field; only the tool tables change.
            if (def.action == PieceAction.Disable)
            {
                PieceTables.TakeOutOfTools(key, prefab);
                return true;
            }

            // One snapshot per piece, matched by reference, so a second entry on the same prefab
            // cannot record the first entry's values as the originals.
            if (!Originals.Exists(entry => ReferenceEquals(entry.Piece, piece))) Originals.Add((piece, FieldSnapshot.Of(piece, PieceFields)));
            // The ?? keeps the current name whenever Resolve returns null.
            piece.m_name = Tokens.Resolve(def.PieceName, Tokens.PiecePrefix, prefab.name, "") ?? piece.m_name;
            piece.m_description = Tokens.Resolve(def.PieceDescription, Tokens.PiecePrefix, prefab.name, "_description") ?? piece.m_description;
            // A null or empty category leaves the piece on its current tab.
            if (!string.IsNullOrEmpty(def.PieceCategory)) piece.m_category = Category(def.PieceCategory);
            Set(ref piece.m_usage, def.usage);
            Set(ref piece.m_enabled, def.EnablePiece);
            // A null station leaves the current one; Station handles "none" and unknown names.
            if (def.RequiredToPlaceCraftingStation != null) piece.m_craftingStation = Station(key, def.RequiredToPlaceCraftingStation, piece.m_craftingStation);
            Set(ref piece.m_comfort, def.ComfortAmount);
            Set(ref piece.m_comfortGroup, def.ComfortGroup);
            Set(ref piece.m_groundPiece, def.GroundPlacement);
            Set(ref piece.m_groundOnly, def.groundOnly);
            Set(ref piece.m_allowedInDungeons, def.AllowedInDungeon);
            Set(ref piece.m_canBeRemoved, def.CanBeDeconstructed);
            Set(ref piece.m_spaceRequirement, def.SpaceRequired);
            Set(ref piece.m_isUpgrade, def.IsUpgradeForStation);
            Set(ref piece.m_waterPiece, def.waterPiece);
            Set(ref piece.m_noInWater, def.noInWater);
            Set(ref piece.m_notOnFloor, def.notOnFloor);
            Set(ref piece.m_notOnWood, def.notOnWood);
            Set(ref piece.m_onlyInTeleportArea, def.onlyInTeleportArea);
            Set(ref piece.m_allowedInDeepSnow, def.allowedInDeepSnow);
            Set(ref piece.m_requireDeepSnow, def.requireDeepSnow);
            Set(ref piece.m_canRockJade, def.canRockJade);

            // The list replaces the whole cost. Unknown items and null entries are dropped, so a
            // list naming only unknown items leaves the piece with an empty cost.
            if (def.requirements != null)
            {
                var resources = new List<Piece.Requirement>();
                foreach (SimpleRequirement requirement in def.requirements)
                {
                    if (requirement == null) continue;
                    ItemDrop item = RecipeBuilder.ResolveItem(requirement.Prefab);
                    if (item == null) Logger.LogWarning($"Piece modification '{key}' needs {requirement.Prefab}, which is not an item. It is left out.");
                    else resources.Add(new Piece.Requirement { m_resItem = item, m_amount = requirement.amount, m_recover = requirement.recover });
                }
                piece.m_resources = resources.ToArray();
            }
            if (def.blockingPieces != null)
            {
                // A fresh list, so configured blockers replace the game's instead of adding to
                // them.
                piece.m_blockingPieces = new List<Piece>();
                foreach (string name in def.blockingPieces)
                {
                    GameObject blocking = PrefabManager.Instance.GetPrefab(name);
                    if (blocking != null && blocking.GetComponent<Piece>() != null) piece.m_blockingPieces.Add(blocking.GetComponent<Piece>());
                    else Logger.LogWarning($"Piece modification '{key}' is blocked by {name}, which is not a piece. It is left out.");
                }
            }
            // Keyed by piece and cleared in Revert, so a removed entry's level does not linger.
            if (def.minStationLevel.HasValue) PieceStationLevel.Levels[piece] = def.minStationLevel.Value;

            if (def.pieceTable != null)
            {
                PieceTable table = PieceTables.Find(def.pieceTable);
                // An unknown table name leaves the piece in the tools it is already in.
                if (table == null) Logger.LogWarning($"Piece modification '{key}' sets pieceTable to {def.pieceTable}, which is not a tool that builds pieces. The piece stays where it is.");
                else PieceTables.MoveTo(key, prefab, table);
            }
            if (def.snapPoints != null) PieceSnapPoints.Apply(key, prefab, def.snapPoints);
            // With no station or fuel configured, both helpers return null without a warning,
            // because Station returns its current argument for an empty name and Fuel only warns
            // on a non-empty one.
            PieceComponents.Apply(key, prefab, def, new TrackedPiece
            {
                extensionStation = Station(key, def.stationExtension?.station, null),
                fireplaceFuel = Fuel(key, def.fireplace?.fuelItem)
            });
            return true;
        }

        /// <summary>Puts back everything the entries changed: components, snap points, tables, Piece fields and levels.</summary>
        private static void Revert()
        {
            // The helpers are reset before the fields, and the snapshots are dropped afterwards so
            // the next Apply snapshots the restored values.
            PieceComponents.RevertAll();
            PieceSnapPoints.RevertAll();
            PieceTables.RevertAll();
            foreach ((Piece piece, FieldSnapshot original) in Originals)
            {
                // The null check skips pieces Unity has since destroyed.
                if (piece != null) original.WriteTo(piece);
            }
            Originals.Clear();
            PieceStationLevel.Levels.Clear();
        }

        /// <summary>A game build tab by its name, or a tab of its own.</summary>
        private static Piece.PieceCategory Category(string name)
        {
            // Trim and ignore-case let " misc" match Misc. TryParse also accepts numbers, so
            // IsDefined rejects an undefined one such as "99". Max and All are excluded, and
            // anything else becomes a new tab from PieceManager.
            if (Enum.TryParse(name.Trim(), true, out Piece.PieceCategory tab) && Enum.IsDefined(typeof(Piece.PieceCategory), tab)
                && tab != Piece.PieceCategory.Max && tab != Piece.PieceCategory.All)
                return tab;
            return PieceManager.Instance.AddPieceCategory(name.Trim());
        }

        /// <summary>The station a name means, none for "none", or current with a warning when it means nothing.</summary>
        private static CraftingStation Station(string key, string configured, CraftingStation current)
        {
            // An empty name keeps the current station; a name that resolves to nothing also keeps
            // it, after a warning.
            if (string.IsNullOrEmpty(configured)) return current;
            if (StationRef.IsNone(configured)) return null;
            CraftingStation station = StationRef.Resolve(configured);
            if (station == null) Logger.LogWarning($"Piece modification '{key}' names the station {configured}, which is not a crafting station. It is left as it is.");
            return station ?? current;
        }

        private static ItemDrop Fuel(string key, string configured)
        {
            // An empty name yields null quietly; only a non-empty unknown name warns.
            ItemDrop item = RecipeBuilder.ResolveItem(configured);
            if (item == null && !string.IsNullOrEmpty(configured)) Logger.LogWarning($"Piece modification '{key}' burns {configured}, which is not an item. The fireplace keeps its fuel.");
            return item;
        }

        /// <summary>
        /// The icon a piece made from source gets: the one in Textures/prefab first, then the one given,
        /// then one drawn from the source's model. Null when there is none of these.
        /// </summary>
        public static Sprite IconOf(string prefab, Sprite given, GameObject source)
        {
            // The Textures file wins over the given sprite. A rendered icon is the last resort and
            // needs a source.
            Sprite icon = LoadIcon(prefab) ?? given;
            if (icon == null && source != null) icon = RenderManager.Instance.Render(source, RenderManager.IsometricRotation);
            return icon;
        }

        /// <summary>The first icon in Textures/prefab, or null.</summary>
        public static Sprite LoadIcon(string prefab)
        {
            // When several icons are found, only the first is used.
            Sprite[] icons = TextureTools.LoadIcons(prefab, null);
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }
    }
}
