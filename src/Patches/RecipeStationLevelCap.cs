/*
 * Caps the crafting station level a recipe requires with a postfix on
 * Recipe.GetRequiredStationLevel. Caps come from Register, which stores them in FromRecipes or
 * FromItems by Recipe; CapOf reads them back with the same precedence.
 * Player.RequiredCraftingStation and InventoryGui.UpdateRecipe receive the empty Recompile
 * postfix. Users reports recipe and item entries that set maxStationLevel, plus any names added to
 * ItemUsers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;

namespace RecipeManager.Patches;

internal static class RecipeStationLevelCap
{
    /// <summary>
    /// Two registries of caps keyed by Recipe; when a recipe is in both, every lookup uses
    /// FromRecipes.
    /// </summary>
    internal static readonly Dictionary<Recipe, int> FromRecipes = new();
    internal static readonly Dictionary<Recipe, int> FromItems = new();
    /// <summary>
    /// Extra entry names reported by Users besides those found in the recipe and item definitions.
    /// </summary>
    internal static readonly HashSet<string> ItemUsers = new();

    private static readonly HarmonyMethod Recompile =
        new(typeof(RecipeStationLevelCap), nameof(RecompilePostfix));

    internal static readonly PatchFeature Feature = new(
        "RecipeStationLevelCap",
        "The highest station level a recipe needs, set with a recipe's maxStationLevel.",
        true,
        Users,
        (AccessTools.Method(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel)),
            null, new HarmonyMethod(typeof(RecipeStationLevelCap), nameof(GetRequiredStationLevelPostfix))),
        (AccessTools.Method(typeof(Player), nameof(Player.RequiredCraftingStation)), null, Recompile),
        (AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe)), null, Recompile));

    private static IEnumerable<string> Users()
    {
        foreach (KeyValuePair<string, RecipeModification> entry in RecipeUpdater.RecipesToModify)
            if (RecipePatchUsers.Builds(entry.Value) && entry.Value.maxStationLevel.HasValue)
                yield return entry.Key;

        foreach (KeyValuePair<string, ItemAddition> entry in ItemUpdater.ItemDefinitions)
            if (RecipePatchUsers.Builds(entry.Value) && entry.Value.recipe?.maxStationLevel != null)
                yield return entry.Key;

        foreach (string user in ItemUsers)
            yield return user;
    }

    private static void RecompilePostfix()
    {
    }

    private static void GetRequiredStationLevelPostfix(Recipe __instance, ref int __result)
    {
        if (!FromRecipes.TryGetValue(__instance, out int cap) && !FromItems.TryGetValue(__instance, out cap))
            return;

        // The cap never drops below the recipe's own minimum level or 1, and it never raises the
        // game's result. Example: game result 4, cap 2, minimum 1 gives min(4, max(2, 1)) = 2; cap
        // 1 with minimum 3 gives min(4, 3) = 3.
        int needed = Math.Max(1, __instance.m_minStationLevel);
        __result = Math.Min(__result, Math.Max(cap, needed));
    }

    internal static bool Register(Dictionary<Recipe, int> registry, Recipe recipe, short? cap, string entry)
    {
        if (recipe == null || cap is null) return false;

        // This warning covers the same case the postfix clamps, where the minimum level wins over
        // the cap.
        if (cap.Value < Math.Max(1, recipe.m_minStationLevel))
            Logger.LogWarning(
                $"{entry} caps the station level at {cap.Value}, below the level of {recipe.m_minStationLevel} crafting it needs. " +
                $"Upgrades will need level {recipe.m_minStationLevel}.");

        // A later registration for the same recipe replaces the earlier cap.
        registry[recipe] = cap.Value;
        return true;
    }

    internal static short? CapOf(Recipe recipe)
    {
        if (recipe == null) return null;
        if (!FromRecipes.TryGetValue(recipe, out int cap) && !FromItems.TryGetValue(recipe, out cap))
            return null;
        // Stored caps come from a short in Register, so narrowing back is lossless for them.
        return (short)cap;
    }
}
