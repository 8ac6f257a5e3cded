/*
 * Lets the hammer reach pieces on the "item" physics layer by widening the player's
 * m_removeRayMask around RemovePiece, CopyPiece and UpdateWearNTearHover. Each call gets the same
 * prefix and postfix: the prefix adds the item layer only when the camera ray hits such a piece,
 * and the postfix removes it again. The static widened flag is shared by all three hooks and
 * records whether the bit was added here, so PutBack never clears an item layer the mask already
 * had.
 */
using HarmonyLib;
using RecipeManager.Common;

namespace RecipeManager.Patches;

internal static class WorldPieceReach
{
    internal static readonly PatchFeature Feature = new(
        "WorldPieceReach",
        "Lets the hammer remove things from the world made into pieces that it cannot otherwise aim at, such as mushrooms.",
        true,
        WorldPieces.ItemLayerUsers,
        (AccessTools.Method(typeof(Player), nameof(Player.RemovePiece)),
            new HarmonyMethod(typeof(WorldPieceReach), nameof(Prefix)), new HarmonyMethod(typeof(WorldPieceReach), nameof(Postfix))),
        (AccessTools.Method(typeof(Player), nameof(Player.CopyPiece)),
            new HarmonyMethod(typeof(WorldPieceReach), nameof(Prefix)), new HarmonyMethod(typeof(WorldPieceReach), nameof(Postfix))),
        (AccessTools.Method(typeof(Player), nameof(Player.UpdateWearNTearHover)),
            new HarmonyMethod(typeof(WorldPieceReach), nameof(Prefix)), new HarmonyMethod(typeof(WorldPieceReach), nameof(Postfix))));

    private static int itemMask;
    private static bool widened;

    /// <summary>
    /// The mask is looked up once and cached; 0 means it has not been looked up yet.
    /// </summary>
    private static int ItemMask => itemMask == 0 ? itemMask = UnityEngine.LayerMask.GetMask("item") : itemMask;

    // Adds the item layer to the remove ray mask only while the camera ray hits a piece on that
    // layer; the mask is put back after the call.
    private static void Prefix(Player __instance)
    {
        // Clears any widening left from an earlier call before deciding again.
        PutBack(__instance);
        if (GameCamera.instance == null || !__instance.InPlaceMode()) return;

        int mask = __instance.m_removeRayMask;
        // If the mask already includes the item layer, widened stays false so PutBack leaves that
        // bit alone.
        if ((mask & ItemMask) != 0) return;

        UnityEngine.Transform camera = GameCamera.instance.transform;
        if (!UnityEngine.Physics.Raycast(camera.position, camera.forward, out UnityEngine.RaycastHit hit, 50f,
                mask | ItemMask))
            return;
        // Only the nearest hit counts; if something on another layer is closer, the mask is not
        // widened.
        if ((1 << hit.collider.gameObject.layer & ItemMask) == 0) return;
        if (!WorldPieces.IsOnItemLayer(hit.collider.GetComponentInParent<Piece>())) return;

        __instance.m_removeRayMask = mask | ItemMask;
        widened = true;
    }

    private static void Postfix(Player __instance)
    {
        PutBack(__instance);
    }

    private static void PutBack(Player player)
    {
        if (!widened) return;
        // Clears only the item layer bit, leaving the rest of the player's mask as it was.
        player.m_removeRayMask &= ~ItemMask;
        widened = false;
    }
}
