using System.Collections.Generic;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using Jotunn.Managers;
using RecipeManager.Patches;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    /// A piece made from an item, built by wrapping one of the game's item stands around the item's display model.
    /// </summary>
    internal static class ItemPieces
    {
        // the game's own display item stands, one horizontal and one upright, which a piece of this kind wraps
        private const string WallStand = "itemstand";
        private const string FloorStand = "itemstandh";

        /// <summary>
        /// Returns null when anything needed is missing. Even then, source is set to the stand
        /// prefab, and it may be null.
        /// </summary>
        internal static GameObject Build(string key, PieceModification def, out GameObject source)
        {
            // An unset mount uses the enum's default value, which gives the wall stand unless that
            // value is Floor.
            string standName = def.mount.GetValueOrDefault() == ItemMount.Floor ? FloorStand : WallStand;
            source = PrefabManager.Instance.GetPrefab(standName);

            ItemStand stand = source != null ? source.GetComponent<ItemStand>() : null;
            // m_attachOther is required because the display model is parented to it below.
            if (stand == null || stand.m_attachOther == null || source.GetComponent<Piece>() == null)
            {
                Logger.LogError($"Piece '{key}' is made from an item, which needs the game's {standName} to copy, and it could not be found. Skipping.");
                return null;
            }

            GameObject item = PrefabManager.Instance.GetPrefab(def.fromItem);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Logger.LogError($"Piece '{key}' is made from {def.fromItem}, which {(item == null ? "does not exist" : "is not an item")}. Skipping.");
                return null;
            }

            // the game's own display model for the item; the rest of an item carries its own drop effects and so on, none of which an item stand wants
            GameObject display = ItemStand.GetAttachPrefab(item);
            if (display == null)
            {
                Logger.LogError($"Piece '{key}' is made from {def.fromItem}, which has no display model, the one an item stand shows. Skipping.");
                return null;
            }

            // the piece's own icon if there is one, otherwise the item's
            ItemDrop.ItemData data = drop.m_itemData;
            Sprite[] icons = data.m_shared.m_icons;
            Sprite icon = PieceUpdater.LoadIcon(def.prefab) ?? (icons != null && icons.Length > 0 ? icons[0] : null);
            if (icon == null)
            {
                Logger.LogError($"Piece '{key}' is made from {def.fromItem}, which has no icon, and a piece needs one to be built. " +
                                $"Put one at Textures/{def.prefab}/icon.png. Skipping.");
                return null;
            }

            // The refund is always a fresh item, so upgrade level and wear are not kept.
            if (data.m_shared.m_maxQuality > 1 || data.m_shared.m_useDurability)
            {
                Logger.LogWarning($"Piece '{key}' is made from {def.fromItem}, which has upgrade levels or durability. " +
                                  "Removing the piece gives back a new one at level 1.");
            }

            // Cloned only after every check has passed, so a skipped piece leaves no prefab
            // behind.
            GameObject wrapper = PrefabManager.Instance.CreateClonedPrefab(def.prefab, source);

            // the stand is sized from the item's scale and its own overrides, so it is asked rather than guessed
            ItemStand wrapperStand = wrapper.GetComponent<ItemStand>();
            Transform attach = wrapperStand.m_attachOther;

            List<ItemStand.OrientationSettings> orientations = new List<ItemStand.OrientationSettings>();
            // Read before the stand component is destroyed below. Only the first setting is used.
            wrapperStand.GetOrientationSettings(data, ref orientations);
            ItemStand.OrientationSettings orientation = orientations[0];

            // the display is brought in separately below, so the wrapper's own model and stand have to go
            foreach (Renderer renderer in wrapper.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(renderer);
            foreach (MeshFilter mesh in wrapper.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(mesh);

            LODGroup lod = wrapper.GetComponent<LODGroup>();
            if (lod != null) Object.DestroyImmediate(lod);

            // Removed only after its attach point and orientation have been read.
            Object.DestroyImmediate(wrapperStand);

            // Added after the wrapper's renderers and meshes were destroyed, so the display keeps
            // its own.
            Transform displayed = Object.Instantiate(ItemStand.GetAttachGameObject(display), attach).transform;
            displayed.name = item.name;
            displayed.localPosition = display.transform.localPosition + orientation.m_position;
            displayed.localRotation = display.transform.localRotation * Quaternion.Euler(orientation.m_rotation);
            // Scale is multiplied per axis. A display scale of 1, an item scale of 1.5 and an
            // orientation scale of 0.8 give 1.2. The item scale is taken at level 1.
            displayed.localScale = Vector3.Scale(Vector3.Scale(display.transform.localScale, data.GetScale(1)), orientation.m_scale);

            // the display keeps its own colliders, which would stop the piece sitting on its stand
            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            foreach (Collider collider in displayed.GetComponentsInChildren<Collider>(true))
            {
                collider.gameObject.layer = nonsolid;
            }

            Piece piece = wrapper.GetComponent<Piece>();
            // Reuses the item's own name and description tokens as they are.
            piece.m_name = data.m_shared.m_name;
            piece.m_description = data.m_shared.m_description;
            piece.m_icon = icon;

            // recovered, so pulling it up gives the item back rather than breaking it
            piece.m_resources = new[] { Refunded(drop) };

            return wrapper;
        }

        /// <summary>
        /// Always exactly one of the item, marked to be given back when the piece is removed.
        /// </summary>
        internal static Piece.Requirement Refunded(ItemDrop item)
        {
            return new Piece.Requirement { m_resItem = item, m_amount = 1, m_recover = true };
        }
    }

    /// <summary>
    /// Re-reads the piece files, resynchronizing the configuration everywhere where the game depends on
    /// the results.
    /// </summary>
    internal class PieceReloadCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "RM_Pieces_Reload";

        public override string Help => "Resynchronizes piece modifications.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            ValConfig.Pieces.ReloadFromDisk();
        }
    }
}
