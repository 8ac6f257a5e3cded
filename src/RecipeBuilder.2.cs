using System.Collections.Generic;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using RecipeManager.Patches;
using Jotunn.Managers;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager;

/// <summary>
///     Builds Valheim recipe assets out of yaml recipe modifications.
/// </summary>
internal static class RecipeBuilder
{
    /// <returns>
    ///     A new recipe, or null with problem set when the modification cannot be applied.
    /// </returns>
    internal static Recipe Build(string key, RecipeModification mod, Recipe original, out string problem)
    {
        problem = null;
        // Any action other than Modify is built as an Add.
        var modify = mod.action == Action.Modify;

        if (modify && !original)
        {
            problem =
                $"no recipe for {mod.recipeName ?? mod.prefab} exists to modify. RM_Recipes_PrintAll lists the recipes that do";
            return null;
        }

        if (!modify && mod.recipe == null)
        {
            problem =
                "an Add needs a recipe block with its ingredients, or noRecipeCost: true for a free recipe";
            return null;
        }

        // A Modify keeps the original's item unless prefab names another one.
        var item = modify ? original.m_item : null;
        if (!string.IsNullOrEmpty(mod.prefab))
        {
            item = ResolveItem(mod.prefab);
            if (!item)
            {
                problem =
                    $"there is no item named {mod.prefab} for it to craft. Prefab names are case sensitive";
                return null;
            }
        }

        if (!item)
        {
            problem = "it names no item to craft, set its prefab";
            return null;
        }

        // resources stays null for a modification that left ingredients alone, so the recipe
        // keeps whatever it has.
        if (!BuildRequirements(key, mod.recipe, modify, modify ? original.m_resources : null,
                out var resources, out problem))
            return null;

        // A Modify works on a copy, so the original recipe asset is left unchanged. Instantiate
        // renames the copy, so the name is set again below.
        var recipe = modify ? Object.Instantiate(original) : ScriptableObject.CreateInstance<Recipe>();
        // For example, an Add with key Bow and no recipeName is named Recipe_Bow.
        recipe.name = modify ? original.name :
            string.IsNullOrEmpty(mod.recipeName) ? "Recipe_" + key : mod.recipeName;
        recipe.m_item = item;
        // An Add with neither field set crafts 1 item at station level 1.
        recipe.m_amount = mod.craftAmount ?? (modify ? original.m_amount : 1);
        recipe.m_minStationLevel = mod.minStationLevel ?? (modify ? original.m_minStationLevel : 1);
        recipe.m_requireOnlyOneIngredient = mod.recipe?.anyOneResource ??
                                            (modify && original.m_requireOnlyOneIngredient);
        recipe.m_craftingStation = Station(key, "craftedAt", mod.craftedAt,
            modify ? original.m_craftingStation : null, modify);
        recipe.m_repairStation = Station(key, "repairAt", mod.repairAt,
            modify ? original.m_repairStation : null, modify);
        RecipeFields.Resolve(mod, modify ? RecipeFields.RecipeSettings.From(original) : null).ApplyTo(recipe);
        if (resources != null) recipe.m_resources = resources;
        else if (!modify) recipe.m_resources = [];
        // The copied requirements keep the upgrade costs of the ones they were copied from,
        // matched by position.
        else if (recipe.m_resources is { } after && original.m_resources is { } before && after.Length == before.Length)
            for (var i = 0; i < after.Length; i++) CarryCosts(before[i], after[i]);

        return recipe;
    }

    /// <summary>
    ///     Carries the upgrade costs registered for one requirement over to another.
    /// </summary>
    private static void CarryCosts(Piece.Requirement from, Piece.Requirement to)
    {
        if (from == null || to == null) return;
        var costs = RecipeUpgradeCosts.CostsOf(from);
        if (costs != null) RecipeUpgradeCosts.FromRecipes[to] = costs;
    }

    private static bool BuildRequirements(string key, SimpleRecipe recipe, bool modify,
        Piece.Requirement[] original, out Piece.Requirement[] resources, out string problem)
    {
        resources = null;
        problem = null;
        // With no recipe block, resources stays null and the ingredients are left as they are.
        if (recipe == null) return true;
        if (recipe.noRecipeCost)
        {
            // noRecipeCost wins over any listed ingredients and gives an empty list.
            resources = [];
            return true;
        }

        if (recipe.ingredients == null)
        {
            if (modify) return true;
            problem = "its recipe lists no ingredients. Set noRecipeCost: true if it is meant to be free";
            return false;
        }

        var built = new List<Piece.Requirement>();
        var valid = new List<Ingrediant>();
        foreach (var ingredient in recipe.ingredients)
        {
            // A blank ingredient is only skipped, but an unknown prefab below fails the whole
            // modification.
            if (ingredient == null || string.IsNullOrEmpty(ingredient.prefab))
            {
                Logger.LogWarning($"Recipe modification '{key}' has an ingredient with no prefab set, it will be ignored.");
                continue;
            }

            var item = ResolveItem(ingredient.prefab);
            if (!item)
            {
                problem = $"its ingredient {ingredient.prefab} is not an item that exists. Prefab names are case sensitive";
                return false;
            }

            var existing = RecipeFields.FindRequirement(original, ingredient.prefab, RequirementItemName);
            // Unset costs come from the requirement being replaced, then 0. For example, an
            // original Wood costing 10 and 5 per level, with only craftCost: 4 set, becomes 4 and
            // 5.
            var craftCost = ingredient.craftCost ?? (existing?.m_amount ?? 0);
            var upgradeCost = ingredient.upgradeCost ?? (existing?.m_amountPerLevel ?? 0);
            var hasCustomCosts = ingredient.upgradeCosts is { Count: > 0 };
            // An ingredient that costs nothing to craft or to upgrade is left out with a warning.
            if (craftCost == 0 && upgradeCost == 0 && !hasCustomCosts)
            {
                Logger.LogWarning($"Recipe modification '{key}' asks for no {ingredient.prefab} to craft or to upgrade, so that ingredient is left out.");
                continue;
            }

            var requirement = new Piece.Requirement
            {
                m_resItem = item,
                m_amount = craftCost,
                m_amountPerLevel = upgradeCost
            };
            // built and valid grow together, so index i of one always matches index i of the
            // other. ApplyRequirements and the loop below rely on this.
            built.Add(requirement);
            valid.Add(ingredient);
        }

        // resources starts with built in the same order. Any kept upgrader resources are appended
        // after it.
        resources = RecipeFields.ApplyRequirements(built.ToArray(), valid, original, RequirementItemName);
        for (var i = 0; i < built.Count; i++)
        {
            var ingredient = valid[i];
            if (ingredient.upgradeCosts is { Count: > 0 })
                RecipeUpgradeCosts.Register(RecipeUpgradeCosts.FromRecipes, resources[i],
                    ingredient, $"Recipe modification '{key}'");
            // Without upgrade costs of its own, an ingredient keeps those of the requirement it
            // replaces.
            else if (ingredient.upgradeCosts == null && ingredient.upgradeCost == null)
                CarryCosts(RecipeFields.FindRequirement(original, ingredient.prefab, RequirementItemName), resources[i]);
        }

        // The upgrader resources carried over from the modified recipe keep their costs too.
        for (var i = built.Count; i < resources.Length; i++)
            CarryCosts(RecipeFields.FindRequirement(original, RequirementItemName(resources[i]),
            RequirementItemName), resources[i]);

        if (ValConfig.EnableDebugMode.Value && resources.Length > built.Count)
            Logger.LogInfo(
                $"{key} lists no upgrader resource, keeping the Forge of Potential cost of the recipe it modifies.");
        return true;
    }

    /// <summary>
    ///     A station that cannot be found keeps the modified recipe's station, or leaves the new
    ///     recipe without one, which is all it already had.
    /// </summary>
    private static CraftingStation Station(string key, string field, string configured,
        CraftingStation current, bool modify)
    {
        if (configured == null) return current;
        // A blank value or one StationRef reads as none removes the station.
        if (configured.Trim().Length == 0 || StationRef.IsNone(configured)) return null;
        var station = StationRef.Resolve(configured);
        if (station) return station;
        Logger.LogWarning(
            $"Recipe modification '{key}' has {field}: {configured}, which is not a crafting station. {(modify ? "The recipe keeps the station it has" : "The recipe will be handcrafted")}. Use the station's prefab name, such as piece_workbench or forge.");
        return current;
    }

    internal static ItemDrop ResolveItem(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return null;
        // ObjectDB is tried first, then PrefabManager for when ObjectDB has no such item or does
        // not exist yet. A prefab without ItemDrop gives null.
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (!prefab) prefab = PrefabManager.Instance.GetPrefab(prefabName);
        return prefab ? prefab.GetComponent<ItemDrop>() : null;
    }

    internal static string RequirementItemName(Piece.Requirement requirement) =>
        requirement.m_resItem ? requirement.m_resItem.name : null;
}
