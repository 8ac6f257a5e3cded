using System;
using System.Collections.Generic;
using System.Linq;
using RecipeManager.Common.DataObjects;
using UnityEngine;

namespace RecipeManager.Importer;

/// <summary>
/// Turns one Wacky_Recipes.yaml entry into one recipe modification
/// </summary>
internal static class RecipeImporter
{
    private static readonly Dictionary<string, string> Reasons = new Dictionary<string, string>();

    internal static void Import(WackyImporter ctx, WackyFile file)
    {
        var result = ctx.Report.Add(file);
        WackyNode node = ctx.Parse(file, result);
        if (node is null) return;

        // "name" decides everything below, so it has to exist
        string name = node.Str("name");
        if (string.IsNullOrEmpty(name))
        {
            result.Skipped = "it has no name";
            return;
        }

        RecipeModification modification = new RecipeModification();

        string cloned = node.Str("clonePrefabName");
        // "NO" is checked separately because it means the recipe is changed by its recipe name and
        // not cloned.
        if (!string.IsNullOrEmpty(cloned) && cloned != "NO")
        {
            // A clonePrefabName is a new recipe for that item, so it is an Add of the recipe itself
            modification.action = Common.DataObjects.Action.Add;
            modification.prefab = cloned;
            modification.recipeName = name;
            node.Converted.Add("clonePrefabName -> action: Add, prefab: " + cloned + ", recipeName: " + name);
            if (!ctx.ItemKnown(cloned)) result.Warnings.Add("no item named " + cloned + " exists in this game for the recipe to make");
        }
        else if (cloned == "NO")
        {
            modification.action = Common.DataObjects.Action.Modify;
            modification.recipeName = name;
            node.Converted.Add("name -> recipeName: " + name);
            if (RecipeUpdater.RecipeIndexForRecipeName(name) < 0) result.Warnings.Add("no recipe named " + name + " exists in this game");
        }
        else if (ctx.ClonedItems.Contains(name))
        {
            // The item is one this import adds, so the recipe for the new item has to be an Add with it as prefab
            modification.action = Common.DataObjects.Action.Add;
            modification.prefab = name;
            node.Converted.Add("name -> action: Add, prefab: " + name + ", the item is one this import adds");
        }
        else if (WackyImporter.FindItem(name) != null)
        {
            modification.action = Common.DataObjects.Action.Modify;
            modification.prefab = name;
            node.Converted.Add("name -> prefab: " + name);
            if (RecipeUpdater.RecipeIndexForPrefab(name) < 0) result.Warnings.Add(name + " has no recipe in this game to modify");
        }
        else if (RecipeUpdater.RecipeIndexForRecipeName(name) > -1)
        {
            modification.action = Common.DataObjects.Action.Modify;
            modification.recipeName = name;
            node.Converted.Add("name -> recipeName: " + name);
        }
        else
        {
            // As a last resort the entry is kept as a Modify by prefab, with a warning, instead of
            // being lost.
            modification.action = Common.DataObjects.Action.Modify;
            modification.prefab = name;
            node.Converted.Add("name -> prefab: " + name);
            result.Warnings.Add("no item or recipe named " + name + " exists in this game, the entry was written anyway");
        }

        // craftingStation and repairStation say where the recipe is crafted and repaired
        modification.craftedAt = ctx.Station(node, "craftingStation", "craftedAt", result);
        modification.repairAt = ctx.Station(node, "repairStation", "repairAt", result);

        modification.minStationLevel = (short?)node.Int("minStationLevel", "minStationLevel");
        modification.craftAmount = (short?)node.Int("amount", "craftAmount");
        modification.listSortWeight = node.Int("m_listSortWeight", "listSortWeight");
        modification.upgradeOnly = node.Bool("m_noCraftOnlyUpgrade", "upgradeOnly");

        bool? oneResource = node.Bool("requireOnlyOneIngredient", "recipe.anyOneResource");
        bool? disabled = node.Bool("disabled");
        if (disabled == true)
        {
            modification.enabled = false; // null when not disabled, nothing to do
            node.Converted.Add("disabled -> enabled: false");
        }
        else if (disabled == false)
        {
            // Nothing to do, a recipe RecipeManager changes is switched on. Without this the key is reported as
            // ignored, which reads like a loss
            node.Converted.Add("disabled: false, nothing to do, RecipeManager switches a recipe it changes on");
        }
        // The max quality comes from the prefab, or else from the item the named recipe crafts.
        // The levels of upgrade_reqs are spread up to it.
        SimpleRecipe recipe = Ingredients(ctx, node, MaxQualityOf(modification.prefab ?? ItemOfRecipe(modification.recipeName)), result);
        // A recipe part is also made when only requireOnlyOneIngredient is set, so it has
        // somewhere to live.
        if (recipe != null || oneResource.HasValue)
        {
            modification.recipe = recipe ?? new SimpleRecipe();
            modification.recipe.anyOneResource = oneResource;
        }

        // An Add without ingredients has nothing to craft from. The report is still collected so
        // the file's keys are listed.
        if (modification.action == Common.DataObjects.Action.Add && (modification.recipe is null || modification.recipe.ingredients is null))
        {
            result.Skipped = "it adds a recipe but lists no reqs";
            ImportReport.Collect(result, node, key => WackyImporter.ReasonFor(Reasons, key), null);
            return;
        }

        // maxStationLevelCap becomes maxStationLevel
        float? stationCap = node.Peek("maxStationLevelCap");
        // An absent value or any negative value means no cap.
        if (stationCap.HasValue && stationCap.Value >= 0)
        {
            // Peek has already shown a value, so Int is taken to return one too. The cast to short
            // truncates.
            modification.maxStationLevel = (short)node.Int("maxStationLevelCap", "maxStationLevel")!.Value;
            if (node.Raw("upgrade_reqs") is IList<object> upgrades && upgrades.Count > 0)
                result.Warnings.Add("maxStationLevelCap: WackysDatabase only capped crafting this recipe, not its upgrade_reqs upgrades. RecipeManager caps the upgrades too");
            if (modification.minStationLevel.HasValue && modification.maxStationLevel.HasValue && modification.maxStationLevel < modification.minStationLevel)
                result.Warnings.Add($"maxStationLevelCap: {modification.maxStationLevel} is below minStationLevel {modification.minStationLevel}. RecipeManager never asks for less than minStationLevel");
        }
        else
        {
            // -1 (or an explicit null) switches the cap off
            node.Use("maxStationLevelCap");
        }

        // disabledUpgrade becomes quality.maxLevel = 1 on the item the recipe makes, which stops it being upgraded
        if (string.Equals(node.Raw("disabledUpgrade")?.ToString().Trim(), "true", StringComparison.OrdinalIgnoreCase))
        {
            string item = modification.prefab ?? ItemOfRecipe(modification.recipeName);
            if (item is null)
            {
                node.Drop("disabledUpgrade", "could not tell which item the recipe makes, so its upgrades could not be switched off");
            }
            else
            {
                ItemAddition entry = ctx.ItemEntryFor(item, result);
                // The item entry can be shared with other imported data, so the existing quality
                // settings are kept and only maxLevel is set.
                if (entry.quality is null) entry.quality = new ItemQuality();
                entry.quality.maxLevel = 1;
                node.Use("disabledUpgrade", "-> quality.maxLevel: 1 on " + item + " in Wacky_Items.yaml");
            }
        }
        else
        {
            node.Use("disabledUpgrade");
        }

        // A Modify that changes nothing but switching the recipe off becomes a Disable
        if (modification.action == Common.DataObjects.Action.Modify
            && modification.enabled == false
            && modification.recipe is null && modification.craftedAt is null && modification.repairAt is null
            && !modification.minStationLevel.HasValue && !modification.maxStationLevel.HasValue && !modification.craftAmount.HasValue && !modification.listSortWeight.HasValue && !modification.upgradeOnly.HasValue)
        {
            modification.action = Common.DataObjects.Action.Disable;
            // Disable already switches the recipe off, so enabled is cleared.
            modification.enabled = null;
        }

        ImportReport.Collect(result, node, key => WackyImporter.ReasonFor(Reasons, key), null);

        string key = ctx.NewKey("recipe", name, RecipeUpdater.RecipesToModify.Keys);
        ctx.Recipes.Add(key, modification);
        result.Targets.Add(key + " (" + modification.action + ") in Wacky_Recipes.yaml");
    }

    /// <summary>The item the named recipe crafts, null when there is no name or no such recipe</summary>
    private static string ItemOfRecipe(string recipeName)
    {
        if (string.IsNullOrEmpty(recipeName)) return null;
        int index = RecipeUpdater.RecipeIndexForRecipeName(recipeName);
        // Only a non-negative index is used. ObjectDB.instance has to be loaded for this to work.
        Recipe recipe = index > -1 ? ObjectDB.instance.m_recipes[index] : null;
        return recipe != null && recipe.m_item != null ? recipe.m_item.name : null;
    }

    /// <summary>
    /// reqs into recipe.ingredients and upgrade_reqs into upgradeCost and upgradeCosts
    /// </summary>
    private static SimpleRecipe Ingredients(WackyImporter ctx, WackyNode node, int maxQuality, ImportReport.FileResult result)
    {
        List<string> reqs = node.StrList("reqs");
        List<string> upgrades = node.StrList("upgrade_reqs");
        // Without reqs, upgrade_reqs is not converted either and the recipe part stays null, which
        // makes an Add be skipped further down.
        if (reqs is null) return null;

        List<Ingrediant> ingredients = new List<Ingrediant>();
        for (int i = 0; i < reqs.Count; i++)
        {
            Ingrediant ingredient = ctx.RecipeRequirement(reqs[i], "reqs[" + i + "]", result);
            if (ingredient is not null) ingredients.Add(ingredient);
        }
        node.Converted.Add("reqs -> recipe.ingredients (" + ingredients.Count + ")");

        if (upgrades is not null && upgrades.Count > 0)
        {
            /*
             * An upgrade_reqs entry is "item:amount:level". Level 1 (or none) sets upgradeCost on the ingredient,
             * higher levels go into upgradeCosts per level, with the ingredient's upgradeCost added to every level
             * the way Piece.Requirement.GetAmount counts it.
             */
            foreach (Ingrediant ingredient in ingredients)
                ingredient.upgradeCost = 0;

            // Every ingredient's upgradeCost was zeroed just above, so only upgrade_reqs decide
            // what upgrading costs. An ingredient left with no craft and no upgrade cost is
            // dropped at the end.
            var perLevel = new Dictionary<string, Dictionary<int, int>>();
            for (int i = 0; i < upgrades.Count; i++)
            {
                string upgrade = upgrades[i];
                if (string.IsNullOrWhiteSpace(upgrade)) continue;

                string label = "upgrade_reqs[" + i + "]";
                string[] parts = upgrade.Split(':');
                string item = parts[0].Trim();
                if (!ctx.ItemKnown(item))
                {
                    result.Warnings.Add(label + ": no item named " + item + " exists in this game, WackysDatabase leaves it out too");
                    continue;
                }

                int amount = parts.Length > 1 ? WackyImporter.ParseInt(parts[1], 1, label, result) : 1;
                int level = parts.Length > 2 ? WackyImporter.ParseInt(parts[2], 1, label, result) : 1;
                // An item that appears only in upgrade_reqs gets a new ingredient with craftCost
                // 0, so it is charged for upgrades but not for crafting.
                Ingrediant ingredient = IngredientFor(ingredients, item);
                if (level > 1)
                {
                    if (!perLevel.TryGetValue(item, out Dictionary<int, int> levels))
                    {
                        levels = new Dictionary<int, int>();
                        perLevel.Add(item, levels);
                    }
                    // Repeated entries for the same item and level are summed, so "Wood:2:3" twice
                    // gives 4 at level 3.
                    levels[level] = (levels.TryGetValue(level, out int existing) ? existing : 0) + amount;
                }
                else
                {
                    // A level of 1 or below, or no level, lands here. A repeat overwrites instead
                    // of summing, and the cast to short truncates amounts above its range.
                    ingredient.upgradeCost = (short)amount;
                }
            }

            foreach (KeyValuePair<string, Dictionary<int, int>> pair in perLevel)
            {
                Ingrediant ingredient = IngredientFor(ingredients, pair.Key);
                int amountPerLevel = ingredient.upgradeCost.GetValueOrDefault();
                // With no level-1 entry there is no per-level amount to fold in, so only the
                // listed levels are kept.
                if (amountPerLevel > 0)
                {
                    Piece.Requirement requirement = new Piece.Requirement { m_amountPerLevel = amountPerLevel };
                    // Fills every level from 2 up to the item's max quality or the highest listed
                    // level, whichever is higher. With max quality 4 and only "Wood:5:3" plus
                    // "Wood:2", the levels 2, 3 and 4 each get the level-1 amount added.
                    for (int level = 2; level <= Math.Max(maxQuality, pair.Value.Keys.Max()); level++)
                        pair.Value[level] = (pair.Value.TryGetValue(level, out int existing) ? existing : 0) + requirement.GetAmount(level);
                }
                // An ingredient carries either upgradeCost or upgradeCosts. Once the levels are
                // filled, the single cost would only count twice.
                ingredient.upgradeCost = null;
                ingredient.upgradeCosts = pair.Value;
            }

            node.Converted.Add(perLevel.Count > 0
                ? "upgrade_reqs -> upgradeCost and upgradeCosts on the ingredients, reqs only pay for crafting"
                : "upgrade_reqs -> upgradeCost on the ingredients, reqs only pay for crafting");
        }
        else if (upgrades is not null)
        {
            node.Use("upgrade_reqs");
        }

        // a requirement with nothing left to spend is dropped
        ingredients.RemoveAll(ingredient => ingredient.craftCost == 0 && ingredient.upgradeCost.GetValueOrDefault() == 0 && ingredient.upgradeCosts is null);
        // An empty reqs list still returns a recipe with an empty, non-null ingredients list, so
        // an Add with "reqs: []" is not skipped.
        return new SimpleRecipe { ingredients = ingredients };
    }

    /// <summary>The ingredient for this item, a new one starting on 0 craft and 0 upgrade cost when there is none</summary>
    private static Ingrediant IngredientFor(List<Ingrediant> ingredients, string item)
    {
        Ingrediant ingredient = ingredients.FirstOrDefault(ingredient => ingredient.prefab == item);
        if (ingredient is not null) return ingredient;
        ingredient = new Ingrediant
        {
            prefab = item,
            craftCost = 0,
            upgradeCost = 0,
            upgraderResource = WackyImporter.IsUpgrader(item) ? true : null
        };
        ingredients.Add(ingredient);
        return ingredient;
    }

    /// <summary>
    /// The highest quality of the item, 4 when the item is unknown or has no quality above 1
    /// </summary>
    private static int MaxQualityOf(string item)
    {
        GameObject prefab = WackyImporter.FindItem(item);
        int? quality = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_maxQuality : null;
        // An unknown item, or one with max quality 1, is treated as 4, so upgrade levels still get
        // spread.
        return quality.HasValue && quality.Value > 1 ? quality.Value : 4;
    }
}
