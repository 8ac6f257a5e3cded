/*
 * Turns prefabs that have no Piece component into pieces a tool can build, and fills in data for
 * pieces it made earlier. Prepare takes a Modify definition, looks up its prefab and hands one
 * without a Piece to Make. For a prefab it made before, Prepare gives it place effects if it still
 * has none. Make checks that the prefab can be built, finds a name and icon, adds the Piece and
 * records the prefab in Made, and also in OnItemLayer when one of its colliders is on the item
 * layer; IsOnItemLayer and ItemLayerUsers read that map. FromWorldObject adds a Piece the same way
 * to a clone of a world object, after stripping its hover text, loot and falling.
 */
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    /// Makes prefabs that are not pieces buildable, and updates the pieces that already are.
    /// </summary>
    internal static class WorldPieces
    {
        /// <summary>
        /// The modification keys Make recorded, one for each prefab that has a collider on the item
        /// layer.
        /// </summary>
        internal static IEnumerable<string> ItemLayerUsers()
        {
            return OnItemLayer.Values;
        }

        /// <summary>
        /// Count is checked first, so the name lookup is skipped while nothing made here is on the
        /// item layer; a null piece gives false.
        /// </summary>
        internal static bool IsOnItemLayer(Piece piece)
        {
            return OnItemLayer.Count > 0 && piece != null && OnItemLayer.ContainsKey(Utils.GetPrefabName(piece.gameObject));
        }

        /// <summary>
        /// True lets the modification go on and false means it is skipped; a definition that is not
        /// a Modify, or a prefab that does not resolve, returns true, so only Make's checks can
        /// skip one.
        /// </summary>
        internal static bool Prepare(string key, PieceModification def)
        {
            // Only Modify makes a prefab a piece, Add describes one that already is.
            if (def.action != PieceAction.Modify || string.IsNullOrEmpty(def.prefab))
            {
                return true;
            }
            GameObject prefab = PrefabManager.Instance.GetPrefab(def.prefab);
            if (prefab == null)
            {
                return true;
            }
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                return Make(key, def, prefab);
            }
            // A piece made here gets empty place effects when no piece of its tool had any yet; a
            // later call copies them once one does. Pieces the game itself built are left alone.
            if (Made.Contains(prefab.name) && !piece.m_placeEffect.HasEffects())
            {
                piece.m_placeEffect = PlaceEffectOf(def.pieceTable);
            }
            return true;
        }

        private static bool Make(string key, PieceModification def, GameObject prefab)
        {
            if (string.IsNullOrEmpty(def.pieceTable))
            {
                Logger.LogWarning("Piece modification '" + key + "' changes " + prefab.name + ", which is not a piece. Set pieceTable to the tool that builds it, such as Cultivator, to make it one. It will be skipped.");
                return false;
            }
            // Checked only after pieceTable, so a definition with neither logs only the missing
            // tool.
            string reason = WhyNotBuildable(prefab);
            if (reason != null)
            {
                Logger.LogWarning("Piece modification '" + key + "' changes " + prefab.name + ", which " + reason + ". It will be skipped.");
                return false;
            }
            // The first icon of the item the prefab gives when picked, if there is one, goes to
            // PieceUpdater.IconOf together with the prefab.
            ItemDrop picked = PickedItem(prefab);
            Sprite icon = PieceUpdater.IconOf(prefab.name, FirstIcon(picked), prefab);
            if (icon == null)
            {
                Logger.LogWarning("Piece modification '" + key + "' makes " + prefab.name + " a piece, but it has no model to draw an icon from, and a piece needs one to be built. Put one at Textures/" + prefab.name + "/icon.png. It will be skipped.");
                return false;
            }
            // m_clipGround is set here only, not for pieces made through FromWorldObject.
            AddPiece(prefab, NameOf(prefab, picked), icon, def.pieceTable).m_clipGround = true;
            Made.Add(prefab.name);
            Logger.LogInfo("Piece modification '" + key + "' made " + prefab.name + " a piece so a tool can build it. Every " + prefab.name + " in the world is one now, and the hammer can remove them.");
            // Only prefabs with an item-layer collider are recorded, and PatchManager.Refresh runs
            // after the entry is added so it can see it.
            if (HasItemLayerCollider(prefab))
            {
                OnItemLayer[prefab.name] = key;
                PatchManager.Refresh();
            }
            return true;
        }

        /// <summary>Null when prefab can be made buildable, otherwise words for why not.</summary>
        internal static string WhyNotBuildable(GameObject prefab)
        {
            // Items are refused first because they take the fromItem path; after that only a
            // prefab whose ZNetView is marked persistent passes, since a built piece must be saved
            // with the world.
            if (prefab.GetComponent<ItemDrop>() != null)
            {
                return "is an item, not a piece. Use 'action: Add' with 'fromItem: " + prefab.name + "' to make a piece of it";
            }
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view == null || !view.m_persistent)
            {
                return "is not a piece and is not saved with the world, so it cannot be built";
            }
            return null;
        }

        internal static Piece AddPiece(GameObject prefab, string name, Sprite icon, string tool)
        {
            // The component goes on the prefab itself, so every instance made from it becomes a
            // piece, which is what Make's log tells the player.
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = name;
            piece.m_icon = icon;
            piece.m_placeEffect = PlaceEffectOf(tool);
            return piece;
        }

        /// <summary>
        /// Makes a worldgen prefab buildable without touching what it is. A sign, a figurine, a
        /// breakable is the world's flavour, so the hover text, the loot it drops and whether it
        /// falls over are taken off, everything else, the model, the size, the water and the
        /// building support, stays.
        /// </summary>
        internal static void FromWorldObject(string key, GameObject clone, Sprite icon, string tool)
        {
            // Names of the removed parts, each added once, for the log line.
            List<string> removed = new List<string>();
            string name = clone.name;
            HoverText hover = clone.GetComponent<HoverText>();
            if (hover != null)
            {
                if (!string.IsNullOrEmpty(hover.m_text))
                {
                    // Non-empty hover text becomes the piece name in place of the clone's name.
                    name = hover.m_text;
                }
                // DestroyImmediate removes the component at once, not at the end of the frame, so
                // it is gone before AddPiece runs.
                Object.DestroyImmediate(hover);
                removed.Add("hover text");
            }
            // Children are searched too, inactive ones included; "loot" is logged once however
            // many components are removed.
            foreach (DropOnDestroyed drop in clone.GetComponentsInChildren<DropOnDestroyed>(true))
            {
                Object.DestroyImmediate(drop);
                if (!removed.Contains("loot"))
                {
                    removed.Add("loot");
                }
            }
            // Only the root object is checked for StaticPhysics.
            StaticPhysics falling = clone.GetComponent<StaticPhysics>();
            if (falling != null)
            {
                Object.DestroyImmediate(falling);
                removed.Add("falling");
            }
            AddPiece(clone, name, icon, tool);
            Logger.LogInfo("Piece '" + key + "' made " + clone.name + " a piece" + (removed.Count > 0 ? ", without the world object's " + string.Join(", ", removed) : "") + ".");
        }

        private static bool HasItemLayerCollider(GameObject prefab)
        {
            // If no layer has this name, Unity returns -1 and no collider matches.
            int layer = LayerMask.NameToLayer("item");
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (col.gameObject.layer == layer)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The item a pickable prefab gives, or null.</summary>
        private static ItemDrop PickedItem(GameObject prefab)
        {
            Pickable pickable = prefab.GetComponent<Pickable>();
            return pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
        }

        private static Sprite FirstIcon(ItemDrop item)
        {
            // A null item or an empty icon array gives null.
            Sprite[] icons = item != null ? item.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        private static string NameOf(GameObject prefab, ItemDrop picked)
        {
            // Order of choice: the pickable's override name, then the picked item's shared name,
            // then the prefab name.
            Pickable pickable = prefab.GetComponent<Pickable>();
            if (pickable != null && !string.IsNullOrEmpty(pickable.m_overrideName))
            {
                return pickable.m_overrideName;
            }
            return picked != null ? picked.m_itemData.m_shared.m_name : prefab.name;
        }

        /// <summary>
        /// Place effects from a piece the tool already builds. Empty when the tool has no piece to copy from.
        /// </summary>
        private static EffectList PlaceEffectOf(string tool)
        {
            PieceTable table = PieceTables.Loaded(tool);
            // A null table, or one without pieces, falls through to an empty list.
            if (table != null && table.m_pieces != null)
            {
                foreach (GameObject entry in table.m_pieces)
                {
                    Piece piece = entry != null ? entry.GetComponent<Piece>() : null;
                    if (piece != null && piece.m_placeEffect != null && piece.m_placeEffect.HasEffects())
                    {
                        // Cloning gives the new piece its own array, but the EffectData entries in
                        // it are the same objects as the source piece's.
                        return new EffectList { m_effectPrefabs = (EffectList.EffectData[])piece.m_placeEffect.m_effectPrefabs.Clone() };
                    }
                }
            }
            return new EffectList();
        }

        /// <summary>
        /// Prefab names this class turned into pieces; Prepare uses it to tell them apart from the
        /// game's own pieces.
        /// </summary>
        private static readonly HashSet<string> Made = new HashSet<string>();

        /// <summary>
        /// Prefab name mapped to the key of the modification that made it a piece, kept only for
        /// prefabs with an item-layer collider.
        /// </summary>
        private static readonly Dictionary<string, string> OnItemLayer = new Dictionary<string, string>();
    }
}
