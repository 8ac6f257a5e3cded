/*
 * Adds a minimum crafting station level to piece placement with a Harmony postfix on
 * Player.HaveRequirements(Piece, RequirementMode). Required levels are read from Levels, keyed by
 * Piece, which other code fills. Users reports the piece entries that set minStationLevel on a
 * Modify or Add action, so the feature can list what depends on it.
 */
using System.Collections.Generic;
using HarmonyLib;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;

namespace RecipeManager.Patches;

internal static class PieceStationLevel
{
    internal static readonly Dictionary<Piece, int> Levels = new();

    internal static readonly PatchFeature Feature = new(
        "PieceStationLevel",
        "The station level needed to place a piece, set with a piece's minStationLevel.",
        true,
        Users,
        (AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), [typeof(Piece), typeof(Player.RequirementMode)]),
            null, new HarmonyMethod(typeof(PieceStationLevel), nameof(HaveRequirementsPostfix))));

    private static IEnumerable<string> Users()
    {
        foreach (KeyValuePair<string, PieceModification> entry in PieceUpdater.PiecesToModify)
        {
            PieceModification mod = entry.Value;
            if (mod is { action: PieceAction.Modify or PieceAction.Add } && mod.minStationLevel.HasValue)
                yield return entry.Key;
        }
    }

    private static void HaveRequirementsPostfix(Player __instance, Piece piece, Player.RequirementMode mode,
        ref bool __result)
    {
        // The postfix only narrows a passing result and never turns a failed check into a success.
        if (!__result) return;
        if (piece == null || piece.m_craftingStation == null || Levels.Count == 0) return;
        // A level of 1 or less adds nothing beyond the game's own station check, so those entries
        // are skipped.
        if (!Levels.TryGetValue(piece, out int level) || level <= 1) return;

        string station = piece.m_craftingStation.m_name;
        // These modes check the player's remembered station levels, keyed by station name, rather
        // than a nearby station; a required level 3 needs a known level of at least 3.
        if (mode is Player.RequirementMode.IsKnown or Player.RequirementMode.CanAlmostBuild)
        {
            __result = __instance.m_knownStations.TryGetValue(station, out int known) && known >= level;
            return;
        }

        // When the world has the no-workbench global key, the station requirement is waived, so
        // the level is not enforced either.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
        __result = StationInRange(station, __instance.transform.position, level);
    }

    /// <summary>
    /// Returns true as soon as any station with the same name is within its own build range and at
    /// the required level or above.
    /// </summary>
    private static bool StationInRange(string name, UnityEngine.Vector3 point, int level)
    {
        foreach (CraftingStation station in CraftingStation.m_allStations)
        {
            if (station == null || station.m_name != name) continue;
            // The point is moved to the station's height, so only horizontal distance counts
            // toward the build range.
            UnityEngine.Vector3 flat = point;
            flat.y = station.transform.position.y;
            if (UnityEngine.Vector3.Distance(station.transform.position, flat) >= station.GetStationBuildRange())
                continue;
            if (station.GetLevel(true) >= level) return true;
        }

        return false;
    }
}
