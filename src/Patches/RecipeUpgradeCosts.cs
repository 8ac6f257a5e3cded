/*
 * Replaces the amount an ingredient costs at each upgrade level with a prefix on
 * Piece.Requirement.GetAmount. Register validates an ingredient's upgradeCosts and stores them by
 * Requirement in FromRecipes or FromItems; the prefix looks there, FromRecipes first, for quality
 * levels above 1 and otherwise lets the game compute the amount. CostsOf reads the same data back.
 * Users reports recipe and item entries whose ingredients carry upgradeCosts, plus names in
 * ItemUsers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;

namespace RecipeManager.Patches;

internal static class RecipeUpgradeCosts
{
    /// <summary>
    /// Each registry maps a requirement to quality level and amount, for example {2: 5, 3: 10}.
    /// </summary>
    internal static readonly Dictionary<Piece.Requirement, Dictionary<int, int>> FromRecipes = new();
    internal static readonly Dictionary<Piece.Requirement, Dictionary<int, int>> FromItems = new();
    internal static readonly HashSet<string> ItemUsers = new();

    internal static readonly PatchFeature Feature = new(
        "RecipeUpgradeCosts",
        "Upgrade costs for each level, set with an ingredient's upgradeCosts.",
        true,
        Users,
        (AccessTools.Method(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount)),
            new HarmonyMethod(typeof(RecipeUpgradeCosts), nameof(GetAmountPrefix)), null));

    private static IEnumerable<string> Users()
    {
        foreach (KeyValuePair<string, RecipeModification> entry in RecipeUpdater.RecipesToModify)
            if (RecipePatchUsers.Builds(entry.Value) && HasCosts(entry.Value.recipe?.ingredients))
                yield return entry.Key;

        foreach (KeyValuePair<string, ItemAddition> entry in ItemUpdater.ItemDefinitions)
            if (RecipePatchUsers.Builds(entry.Value) && HasCosts(entry.Value.recipe?.ingredients))
                yield return entry.Key;

        foreach (string user in ItemUsers)
            yield return user;
    }

    /// <summary>
    /// True when any non-null ingredient has a non-empty upgradeCosts; a null list counts as none.
    /// </summary>
    private static bool HasCosts(List<Ingrediant> ingredients)
    {
        return ingredients != null &&
               ingredients.Any(ingredient => ingredient?.upgradeCosts is { Count: > 0 });
    }

    private static bool GetAmountPrefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
    {
        // Level 1 is the crafting cost, so it and anything below always go to the original method.
        if (qualityLevel <= 1) return true;

        if (!FromRecipes.TryGetValue(__instance, out Dictionary<int, int> costs) &&
            !FromItems.TryGetValue(__instance, out costs))
            return true;

        // A level with no entry costs 0, except for an upgrader resource, which keeps the game's
        // amount. With {2: 5, 3: 10}, level 4 returns 0 for an ordinary ingredient.
        if (!costs.TryGetValue(qualityLevel, out int cost))
        {
            if (__instance.m_upgraderResource) return true;
            cost = 0;
        }

        __result = cost;
        // Returning false skips the original method, so the cost set above is the result.
        return false;
    }

    internal static bool Register(Dictionary<Piece.Requirement, Dictionary<int, int>> registry,
        Piece.Requirement requirement, Ingrediant ingredient, string entry)
    {
        if (requirement == null || ingredient?.upgradeCosts == null || ingredient.upgradeCosts.Count == 0)
            return false;

        // A new map is built, so keys below 2 and negative amounts never reach the registry.
        Dictionary<int, int> costs = new();
        foreach (KeyValuePair<int, int> pair in ingredient.upgradeCosts)
        {
            if (pair.Key < 2)
            {
                Logger.LogWarning(
                    $"{entry} gives {ingredient.prefab} an upgrade cost for level {pair.Key}, " +
                    "but upgrades start at level 2, it is ignored. Use craftCost for crafting.");
                continue;
            }

            if (requirement.m_upgraderResource && pair.Value <= 0)
                Logger.LogWarning(
                    $"{entry} makes upgrading to level {pair.Key} at the Forge of Potential cost no {ingredient.prefab}, " +
                    "so that upgrade is free.");
            // Negative amounts are stored as 0, so -3 makes that upgrade free.
            costs[pair.Key] = Math.Max(0, pair.Value);
        }

        // With every key ignored, nothing is registered and the ingredient keeps its own upgrade cost.
        if (costs.Count == 0) return false;
        // A non-zero upgradeCost alongside upgradeCosts only warns; the per-level map still
        // replaces it.
        if (ingredient.upgradeCost is not null && ingredient.upgradeCost != 0)
            Logger.LogWarning($"{entry} gives {ingredient.prefab} both an upgradeCost and upgradeCosts. " +
                              "upgradeCosts decides what each upgrade costs, upgradeCost is ignored.");
        // A later registration for the same requirement replaces the earlier map.
        registry[requirement] = costs;
        return true;
    }

    internal static Dictionary<int, int> CostsOf(Piece.Requirement requirement)
    {
        if (!FromRecipes.TryGetValue(requirement, out var costs) &&
            !FromItems.TryGetValue(requirement, out costs))
            return null;
        // A copy is returned, so changes by the caller do not alter the registered costs.
        return new Dictionary<int, int>(costs);
    }
}
