using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager;

/// <summary>
///     Makes a world object, such as a tree stump, something a tool can build.
/// </summary>
/// <remarks>
///     A tool only builds things with a Piece component. A world object has none, so one is
///     added to its prefab, which also makes it removable with the hammer. The object must
///     already have a ZNetView so it is saved with the world.
/// </remarks>
internal static class WorldPieces
{
    /// <summary>
    /// Names of prefabs that Make gave a Piece, so Prepare can tell its own pieces from pieces the
    /// prefab already had.
    /// </summary>
    private static readonly HashSet<string> Made = [];

    /// <summary>
    ///     Prefabs Make gave a Piece to that have a collider on the item layer, with the
    ///     modification that did it.
    /// </summary>
    private static readonly Dictionary<string, string> OnItemLayer = [];

    /// <summary>
    ///     The modifications that gave a prefab with an item layer collider a Piece.
    /// </summary>
    internal static IEnumerable<string> ItemLayerUsers() => OnItemLayer.Values;

    /// <summary>
    ///     Whether this piece's prefab was made a piece here and has an item layer collider.
    /// </summary>
    internal static bool IsOnItemLayer(Piece piece) =>
        OnItemLayer.Count > 0 && piece && OnItemLayer.ContainsKey(Utils.GetPrefabName(piece.gameObject));

    /// <summary>
    ///     Gives the prefab of a custom piece a Piece component before the client scans for
    ///     tools. A pairing that is not one is warned about and left alone.
    /// </summary>
    internal static bool Prepare(string key, PieceModification def)
    {
        // Only a Modify that names a prefab is handled here. Anything else returns true and goes
        // on as it is.
        if (def.action != PieceAction.Modify || string.IsNullOrEmpty(def.prefab)) return true;
        var prefab = PrefabManager.Instance.GetPrefab(def.prefab);
        // An unknown prefab is not rejected here; it returns true.
        if (!prefab) return true;
        var existing = prefab.GetComponent<Piece>();
        // False means Make skipped the modification. A prefab that already has a Piece is never
        // given a second one.
        if (!existing) return Make(key, def, prefab);
        // A piece made here earlier that lost its place effect gets it again.
        if (Made.Contains(prefab.name) && !existing.m_placeEffect.HasEffects())
            existing.m_placeEffect = PlaceEffectOf(def.pieceTable);
        return true;
    }

    private static bool Make(string key, PieceModification def, GameObject prefab)
    {
        if (string.IsNullOrEmpty(def.pieceTable))
        {
            Logger.LogWarning(
                $"Piece modification '{key}' changes {prefab.name}, which is not a piece. Set pieceTable to the tool that builds it, such as Cultivator, to make it one. It will be skipped.");
            return false;
        }

        if (prefab.GetComponent<ItemDrop>())
        {
            Logger.LogWarning(
                $"Piece modification '{key}' changes {prefab.name}, which is an item, not a piece. Use 'action: Add' with 'fromItem: {prefab.name}' to make a piece of it. It will be skipped.");
            return false;
        }

        // A prefab with no ZNetView is not saved with the world, so a piece made from it would
        // vanish on reload while its recipe stayed.
        if (!prefab.GetComponent<ZNetView>())
        {
            Logger.LogWarning(
                $"Piece modification '{key}' changes {prefab.name}, which is not a piece and is not saved with the world, so it cannot be built. It will be skipped.");
            return false;
        }

        // A tool only builds a prefab with an icon.
        var picked = PickedItem(prefab);
        // The icon from the Textures folder wins. Otherwise the first icon of the item the object
        // yields when picked is used.
        var icon = PieceUpdater.LoadIcon(prefab.name) ?? FirstIcon(picked);
        if (!icon)
        {
            Logger.LogWarning(
                $"Piece modification '{key}' makes {prefab.name} a piece, but it has no icon, and a piece needs one to be built. Put one at Textures/{prefab.name}/icon.png. It will be skipped.");
            return false;
        }

        var piece = prefab.AddComponent<Piece>();
        piece.m_name = NameOf(prefab, picked);
        piece.m_icon = icon;
        piece.m_clipGround = true;
        piece.m_placeEffect = PlaceEffectOf(def.pieceTable);
        // Recorded only once the Piece is added, so a skipped prefab is never treated as made
        // here.
        Made.Add(prefab.name);
        Logger.LogInfo(
            $"Piece modification '{key}' made {prefab.name} a piece so a tool can build it. Every {prefab.name} in the world is one now, and the hammer can remove them.");

        if (HasItemLayerCollider(prefab))
        {
            // A later modification of the same prefab replaces the key. The entry goes in before
            // Refresh, so whatever Refresh reads already sees it.
            OnItemLayer[prefab.name] = key;
            PatchManager.Refresh();
        }

        return true;
    }

    // A collider can belong to a child of the object, so GetComponent on the root is not this.
    private static bool HasItemLayerCollider(GameObject prefab)
    {
        // NameToLayer gives -1 when no layer has that name, and no collider is on layer -1, so the
        // result is then false.
        var item = LayerMask.NameToLayer("item");
        // Passing true makes colliders on inactive children count too.
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            if (collider.gameObject.layer == item)
                return true;
        return false;
    }

    private static ItemDrop PickedItem(GameObject prefab)
    {
        var pickable = prefab.GetComponent<Pickable>();
        return pickable && pickable.m_itemPrefab ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
    }

    private static Sprite FirstIcon(ItemDrop item)
    {
        var icons = item ? item.m_itemData.m_shared.m_icons : null;
        return icons is { Length: > 0 } ? icons[0] : null;
    }

    private static string NameOf(GameObject prefab, ItemDrop picked)
    {
        var pickable = prefab.GetComponent<Pickable>();
        // The name comes from the pickable's override name, then the picked item's name, then the
        // prefab name.
        if (pickable && !string.IsNullOrEmpty(pickable.m_overrideName)) return pickable.m_overrideName;
        return picked ? picked.m_itemData.m_shared.m_name : prefab.name;
    }

    /// <summary>
    ///     The effect a tool plays on each piece it builds, the same effect that tool uses for
    ///     its own pieces.
    /// </summary>
    private static EffectList PlaceEffectOf(string tool)
    {
        var table = PieceTables.Loaded(tool);
        // With no loaded table or no pieces, the new piece places with no effect.
        if (!table || table.m_pieces == null) return new EffectList();
        foreach (var prefab in table.m_pieces)
        {
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece || piece.m_placeEffect == null || !piece.m_placeEffect.HasEffects()) continue;
            // The array is cloned so the two lists do not share one array. The EffectData entries
            // in it are still shared.
            return new EffectList { m_effectPrefabs = (EffectList.EffectData[])piece.m_placeEffect.m_effectPrefabs.Clone() };
        }

        return new EffectList();
    }
}
