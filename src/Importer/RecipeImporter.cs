/*
 * Reads one parsed recipe node and picks an action: Add, Modify or, at the end, Disable. The
 * choice comes from clonePrefabName and from whether the name matches an item this import adds, an
 * item in the game or a recipe in the game. It then copies stations, levels and flags onto a
 * RecipeModification, and Ingredients turns reqs and upgrade_reqs into ingredients with per-level
 * upgrade costs. Every key is marked converted, used or dropped on the node so that
 * ImportReport.Collect can report the rest. The entry is stored in ctx.Recipes under a fresh key,
 * and the file's result collects warnings, the skip reason and the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RecipeManager.Common.DataObjects;
using UnityEngine;
using Action = RecipeManager.Common.DataObjects.Action;

namespace RecipeManager.Importer
{
    /// <summary>
    ///   One recipe file as an entry in Wacky_Recipes.yaml.
    /// </summary>
    internal static class RecipeImporter
    {
        internal static void Import(WackyImporter ctx, WackyFile file)
        {
            var result = ctx.Report.Add(file);
            // A null node ends the import with nothing written, but the result was already added
            // to the report just above, so the file still appears in it.
            var node = ctx.Parse(file, result);
            if (node == null)
            {
                return;
            }

            var name = node.Str("name");
            if (string.IsNullOrEmpty(name))
            {
                result.Skipped = "it has no name";
                return;
            }

            // The branches below are tried in order and the first match wins. For example,
            // clonePrefabName "SwordIron" gives Add with prefab SwordIron and recipeName set to
            // name, whatever the game already holds.
            var entry = new RecipeModification();
            var clone = node.Str("clonePrefabName");
            // The comparison with "NO" is case-sensitive, and a missing or empty clonePrefabName
            // falls through to the checks based on name.
            if (!string.IsNullOrEmpty(clone) && clone != "NO")
            {
                entry.action = Action.Add;
                entry.prefab = clone;
                entry.recipeName = name;
                node.Converted.Add("clonePrefabName -> action: Add, prefab: " + clone +
                    ", recipeName: " + name);
                // An unknown clone prefab only warns; the Add entry is still written.
                if (!ctx.ItemKnown(clone))
                {
                    result.Warnings.Add("no item named " + clone +
                        " exists in this game for the recipe to make");
                }
            }
            else if (clone == "NO")
            {
                // "NO" means name is taken as a recipe name to modify, not an item.
                entry.action = Action.Modify;
                entry.recipeName = name;
                node.Converted.Add("name -> recipeName: " + name);
                if (RecipeUpdater.RecipeIndexForRecipeName(name) < 0)
                {
                    result.Warnings.Add("no recipe named " + name + " exists in this game");
                }
            }
            else if (ctx.ClonedItems.Contains(name))
            {
                // The item is one this import adds, so its recipe is added with it.
                entry.action = Action.Add;
                entry.prefab = name;
                node.Converted.Add("name -> action: Add, prefab: " + name +
                    ", the item is one this import adds");
            }
            else if (WackyImporter.FindItem(name) != null)
            {
                // The name is an item in the game, so the recipe is targeted by prefab; a missing
                // recipe for it only warns.
                entry.action = Action.Modify;
                entry.prefab = name;
                node.Converted.Add("name -> prefab: " + name);
                if (RecipeUpdater.RecipeIndexForPrefab(name) < 0)
                {
                    result.Warnings.Add(name + " has no recipe in this game to modify");
                }
            }
            else if (RecipeUpdater.RecipeIndexForRecipeName(name) > -1)
            {
                // No item has this name, but a recipe does, so it is targeted by recipe name.
                entry.action = Action.Modify;
                entry.recipeName = name;
                node.Converted.Add("name -> recipeName: " + name);
            }
            else
            {
                // Nothing matched; the entry is still written as a prefab Modify, with a warning.
                entry.action = Action.Modify;
                entry.prefab = name;
                node.Converted.Add("name -> prefab: " + name);
                result.Warnings.Add("no item or recipe named " + name + " exists in this game, the entry was" +
                    " written anyway");
            }

            // Each reader takes the source key and the target key, so the conversion is recorded
            // on the node; the casts to short? keep an absent value null.
            entry.craftedAt = ctx.Station(node, "craftingStation", "craftedAt", result);
            entry.repairAt = ctx.Station(node, "repairStation", "repairAt", result);
            entry.minStationLevel = (short?)node.Int("minStationLevel", "minStationLevel");
            entry.craftAmount = (short?)node.Int("amount", "craftAmount");
            entry.listSortWeight = node.Int("m_listSortWeight", "listSortWeight");
            entry.upgradeOnly = node.Bool("m_noCraftOnlyUpgrade", "upgradeOnly");
            // Held aside because it belongs on entry.recipe, which may not exist until Ingredients
            // has run.
            var anyOneResource = node.Bool("requireOnlyOneIngredient", "recipe.anyOneResource");

            // A missing key gives null and changes nothing, and only true writes enabled: false.
            var disabled = node.Bool("disabled");
            if (disabled == true)
            {
                entry.enabled = false;
                node.Converted.Add("disabled -> enabled: false");
            }
            else if (disabled == false)
            {
                node.Converted.Add("disabled: false, nothing to do, RecipeManager switches a" +
                    " recipe it changes on");
            }

            // The item's max quality sets how many upgrade levels get filled. The item comes from
            // prefab or, for a recipe-name entry, from the game's recipe of that name.
            var recipe = Ingredients(ctx, node,
                MaxQualityOf(entry.prefab ?? ItemOfRecipe(entry.recipeName)), result);
            // recipe is null only when reqs is absent; a lone requireOnlyOneIngredient still needs
            // an empty SimpleRecipe to carry it.
            if (recipe != null || anyOneResource.HasValue)
            {
                entry.recipe = recipe ?? new SimpleRecipe();
                entry.recipe.anyOneResource = anyOneResource;
            }

            // An Add needs ingredients, so it is skipped. The unused keys are still reported, but
            // nothing is added to ctx.Recipes. An empty reqs list still yields a non-null
            // ingredients list and is not skipped.
            if (entry.action == Action.Add && (entry.recipe == null || entry.recipe.ingredients == null))
            {
                result.Skipped = "it adds a recipe but lists no reqs";
                ImportReport.Collect(result, node, key => WackyImporter.ReasonFor(Reasons, key));
                return;
            }

            // maxStationLevelCap below 0 means uncapped.
            var cap = node.Peek("maxStationLevelCap");
            // A missing or negative cap, such as -1, leaves maxStationLevel null and only marks
            // the key as read.
            if (cap != null && cap >= 0)
            {
                // Peek found a value just above, so Int on the same key yields one here.
                entry.maxStationLevel = (short)node.Int("maxStationLevelCap", "maxStationLevel").Value;
                if (node.Raw("upgrade_reqs") is IList<object> upgrades && upgrades.Count > 0)
                {
                    result.Warnings.Add("maxStationLevelCap: WackysDatabase only capped crafting this" +
                        " recipe, not its upgrade_reqs upgrades. RecipeManager caps the upgrades too");
                }
                // When minStationLevel is absent, the lifted comparison is false and no warning is
                // given.
                if (entry.minStationLevel.HasValue && entry.maxStationLevel < entry.minStationLevel)
                {
                    result.Warnings.Add(string.Format("maxStationLevelCap: {0} is below minStationLevel {1}." +
                        " RecipeManager never asks for less than minStationLevel",
                        entry.maxStationLevel, entry.minStationLevel));
                }
            }
            else
            {
                node.Use("maxStationLevelCap");
            }

            // disabledUpgrade may be written as a bool or as a string.
            if (string.Equals(node.Raw("disabledUpgrade")?.ToString().Trim(), "true",
                StringComparison.OrdinalIgnoreCase))
            {
                // This branch is reached for a bool True, whose ToString is "True", or for a
                // string "true" in any case with surrounding spaces. The change lands on the
                // item's entry from ctx.ItemEntryFor, not on this recipe.
                var item = entry.prefab ?? ItemOfRecipe(entry.recipeName);
                if (item == null)
                {
                    node.Drop("disabledUpgrade", "could not tell which item the recipe makes, so its upgrades" +
                        " could not be switched off");
                }
                else
                {
                    var addition = ctx.ItemEntryFor(item, result);
                    // An existing quality block is kept so that its other fields survive; only
                    // maxLevel is set.
                    if (addition.quality == null)
                    {
                        addition.quality = new ItemQuality();
                    }
                    addition.quality.maxLevel = 1;
                    node.Use("disabledUpgrade",
                        "-> quality.maxLevel: 1 on " + item + " in Wacky_Items.yaml");
                }
            }
            else
            {
                // false, missing or any other text is just marked read.
                node.Use("disabledUpgrade");
            }

            // A Modify entry that does nothing but switch the recipe off becomes a Disable entry.
            if (entry.action == Action.Modify && entry.enabled == false && entry.recipe == null &&
                entry.craftedAt == null && entry.repairAt == null && entry.minStationLevel == null &&
                entry.maxStationLevel == null && entry.craftAmount == null && entry.listSortWeight == null &&
                entry.upgradeOnly == null)
            {
                // The condition above lists every field the entry can carry, so any field added to
                // the entry must join it or a real change would be lost. enabled is cleared
                // because Disable already switches the recipe off.
                entry.action = Action.Disable;
                entry.enabled = null;
            }

            // Reports every key not yet converted, used or dropped, with reasons looked up in
            // Reasons.
            ImportReport.Collect(result, node, key => WackyImporter.ReasonFor(Reasons, key));

            // NewKey is given the keys already in RecipeUpdater.RecipesToModify so that the new
            // key differs from them.
            var recipeKey = ctx.NewKey("recipe", name, RecipeUpdater.RecipesToModify.Keys);
            ctx.Recipes.Add(recipeKey, entry);
            result.Targets.Add(string.Format("{0} ({1}) in Wacky_Recipes.yaml", recipeKey, entry.action));
        }

        /// <summary>
        ///   The item a recipe makes, taken from the recipe of that name the game already has.
        /// </summary>
        private static string ItemOfRecipe(string recipeName)
        {
            // Returns null for an empty name, for a name with no recipe in the game, or for a
            // recipe with no item. The index from RecipeIndexForRecipeName is used directly on
            // ObjectDB.instance.m_recipes.
            if (string.IsNullOrEmpty(recipeName))
            {
                return null;
            }
            var index = RecipeUpdater.RecipeIndexForRecipeName(recipeName);
            var existing = index > -1 ? ObjectDB.instance.m_recipes[index] : null;
            return existing != null && existing.m_item != null ? existing.m_item.name : null;
        }

        /// <summary>
        ///   reqs to the recipe's ingredients. upgrade_reqs is folded into upgradeCost and
        ///   upgradeCosts on the ingredients it names.
        /// </summary>
        private static SimpleRecipe Ingredients(WackyImporter ctx, WackyNode node, int maxQuality,
            ImportReport.FileResult result)
        {
            // upgrade_reqs is read before the reqs check. A missing reqs returns null, and Import
            // then leaves entry.recipe unset unless requireOnlyOneIngredient was given.
            var reqs = node.StrList("reqs");
            var upgradeReqs = node.StrList("upgrade_reqs");
            if (reqs == null)
            {
                return null;
            }

            var ingredients = new List<Ingrediant>();
            for (var i = 0; i < reqs.Count; i++)
            {
                // Entries that RecipeRequirement cannot turn into an ingredient come back null and
                // are left out; the index labels its messages.
                var ingredient = ctx.RecipeRequirement(reqs[i], "reqs[" + i + "]", result);
                if (ingredient != null)
                {
                    ingredients.Add(ingredient);
                }
            }
            node.Converted.Add("reqs -> recipe.ingredients (" + ingredients.Count + ")");

            // With a non-empty upgrade_reqs, every reqs ingredient's upgradeCost becomes 0, so
            // only the listed upgrade costs apply.
            if (upgradeReqs != null && upgradeReqs.Count > 0)
            {
                foreach (var ingredient in ingredients)
                {
                    // reqs only pay for crafting, the upgrades cost what upgrade_reqs lists.
                    ingredient.upgradeCost = 0;
                }

                // level to amount, per item.
                var upgradeCosts = new Dictionary<string, Dictionary<int, int>>();
                for (var i = 0; i < upgradeReqs.Count; i++)
                {
                    var req = upgradeReqs[i];
                    if (string.IsNullOrWhiteSpace(req))
                    {
                        continue;
                    }
                    var where = "upgrade_reqs[" + i + "]";
                    // Entries read as item:amount:level, where a missing amount or level counts as
                    // 1 and later parts are ignored. For example, "Iron:5:3" adds 5 Iron at level
                    // 3, and "Wood:2" sets upgradeCost 2 on Wood.
                    var parts = req.Split(':');
                    var item = parts[0].Trim();
                    if (!ctx.ItemKnown(item))
                    {
                        result.Warnings.Add(where + ": no item named " + item +
                            " exists in this game, WackysDatabase leaves it out too");
                        continue;
                    }
                    var amount = parts.Length > 1 ? WackyImporter.ParseInt(parts[1], 1, where, result) : 1;
                    var level = parts.Length > 2 ? WackyImporter.ParseInt(parts[2], 1, where, result) : 1;
                    // An item that is not in reqs is added as a new ingredient with craftCost 0,
                    // so materials used only for upgrades still appear.
                    var ingredient = IngredientFor(ingredients, item);
                    // Level 1 or lower goes to the flat upgradeCost by assignment, so a later
                    // level-1 line for the same item replaces an earlier one.
                    if (level > 1)
                    {
                        Dictionary<int, int> costs;
                        if (!upgradeCosts.TryGetValue(item, out costs))
                        {
                            costs = new Dictionary<int, int>();
                            upgradeCosts.Add(item, costs);
                        }
                        int already;
                        // Lines with the same item and level add up: "Iron:2:3" and "Iron:3:3"
                        // give level 3 a cost of 5.
                        costs[level] = (costs.TryGetValue(level, out already) ? already : 0) + amount;
                    }
                    else
                    {
                        ingredient.upgradeCost = (short)amount;
                    }
                }

                // For each item with level costs, the flat cost, if any, is spread over levels 2
                // up to the higher of maxQuality and the highest listed level. For example, with
                // Wood upgradeCost 2, {3:5} and maxQuality 4, levels 2, 3 and 4 each get the
                // game's scaled amount for 2, and level 3 keeps its 5 on top.
                foreach (var pair in upgradeCosts)
                {
                    var ingredient = IngredientFor(ingredients, pair.Key);
                    var baseCost = ingredient.upgradeCost ?? 0;
                    if (baseCost > 0)
                    {
                        // The base amount still applies on every level, scaled the way the game
                        // scales it, on top of what the list names for that level.
                        var cost = new Piece.Requirement { m_amountPerLevel = baseCost };
                        for (var level = 2; level <= Math.Max(maxQuality, pair.Value.Keys.Max()); level++)
                        {
                            int already;
                            pair.Value[level] = (pair.Value.TryGetValue(level, out already) ? already : 0) +
                                cost.GetAmount(level);
                        }
                    }
                    // The flat cost is cleared because upgradeCosts now carries every level. With
                    // a flat cost of 0, only the listed levels stay.
                    ingredient.upgradeCost = null;
                    ingredient.upgradeCosts = pair.Value;
                }
                node.Converted.Add(upgradeCosts.Count > 0
                    ? "upgrade_reqs -> upgradeCost and upgradeCosts on the ingredients, reqs only pay for" +
                        " crafting"
                    : "upgrade_reqs -> upgradeCost on the ingredients, reqs only pay for crafting");
            }
            else if (upgradeReqs != null)
            {
                // An empty upgrade_reqs changes nothing and is just marked read, so reqs keep the
                // upgradeCost that RecipeRequirement gave them.
                node.Use("upgrade_reqs");
            }

            // Ingredients that cost nothing to craft or to upgrade are left out.
            ingredients.RemoveAll(ingredient => ingredient.craftCost == 0 && (ingredient.upgradeCost ?? 0) == 0 &&
                ingredient.upgradeCosts == null);

            // ingredients is never null here, even when every entry was removed.
            return new SimpleRecipe { ingredients = ingredients };
        }

        /// <summary>
        /// Matches on the exact prefab string. A new ingredient costs nothing until the caller sets
        /// its costs, and upgraderResource is true only for items IsUpgrader accepts, otherwise
        /// null.
        /// </summary>
        private static Ingrediant IngredientFor(List<Ingrediant> ingredients, string item)
        {
            var existing = ingredients.FirstOrDefault(ingredient => ingredient.prefab == item);
            if (existing != null)
            {
                return existing;
            }
            existing = new Ingrediant
            {
                prefab = item,
                craftCost = 0,
                upgradeCost = 0,
                upgraderResource = WackyImporter.IsUpgrader(item) ? true : null
            };
            ingredients.Add(existing);
            return existing;
        }

        /// <summary>
        ///   The item's max quality, 4 when the item is unknown or has none above 1.
        /// </summary>
        private static int MaxQualityOf(string item)
        {
            // Any missing link in the chain from ItemDrop to m_maxQuality gives null. Null or a
            // value of 1 or lower falls back to 4, so m_maxQuality 1 yields 4.
            var gameObject = WackyImporter.FindItem(item);
            var maxQuality = gameObject != null
                ? gameObject.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_maxQuality
                : null;
            return maxQuality.HasValue && maxQuality.Value > 1 ? maxQuality.Value : 4;
        }

        /// <summary>
        /// Passed to WackyImporter.ReasonFor whenever unused keys are collected; nothing here adds
        /// entries to it.
        /// </summary>
        private static readonly Dictionary<string, string> Reasons = new Dictionary<string, string>();
    }
}
