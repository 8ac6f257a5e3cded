/*
 * Turns a recipe modification from the YAML into a Recipe, or into a problem message when it
 * cannot be built. Build chooses the item and has BuildRequirements turn the ingredient list into
 * requirements. It then clones the original recipe for a Modify or creates a new one for an Add,
 * and fills in amounts, stations and other fields, each falling back to the original's value or to
 * a default. Forge of Potential upgrade costs are kept in RecipeUpgradeCosts per requirement
 * object, so each requirement of the new recipe has its costs either registered from the YAML or
 * carried over from the original's matching requirement.
 */
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using RecipeManager.Patches;
using System.Collections.Generic;
using UnityEngine;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    /// Builds a Recipe from the YAML definition, either a copy of one the game already has or one from nothing.
    /// </summary>
    internal static class RecipeBuilder
    {
        /// <summary>
        /// The recipe the modification describes, or null with problem saying why it cannot be built.
        /// </summary>
        internal static Recipe Build(string key, RecipeModification mod, Recipe original, out string problem)
        {
            // Every check runs before anything is created, so a failed build creates no Recipe.
            problem = null;
            bool modify = mod.action == Action.Modify;
            if (modify && original == null)
            {
                problem = "no recipe for " + (mod.recipeName ?? mod.prefab) + " exists to modify. RM_Recipes_PrintAll lists the recipes that do";
                return null;
            }
            if (!modify && mod.recipe == null)
            {
                problem = "an Add needs a recipe block with its ingredients, or noRecipeCost: true for a free recipe";
                return null;
            }

            // A modify keeps the recipe's item unless prefab names another.
            ItemDrop item = modify ? original.m_item : null;
            // For an Add the item comes only from prefab. For a Modify, a prefab that is set
            // replaces the original's item, and one that does not resolve fails the build instead
            // of keeping the old item.
            if (!string.IsNullOrEmpty(mod.prefab))
            {
                item = ResolveItem(mod.prefab);
                if (item == null)
                {
                    problem = "there is no item named " + mod.prefab + " for it to craft. Prefab names are case sensitive";
                    return null;
                }
            }
            if (item == null)
            {
                problem = "it names no item to craft, set its prefab";
                return null;
            }

            // Requirements are built before the recipe is cloned or created, so an unknown
            // ingredient stops the build first.
            if (!BuildRequirements(key, mod.recipe, modify, modify ? original.m_resources : null, out Piece.Requirement[] resources, out problem))
            {
                return null;
            }

            // A Modify edits an Instantiate copy and leaves the original's fields as they were;
            // the copy keeps the original's name.
            Recipe recipe = modify ? Object.Instantiate(original) : ScriptableObject.CreateInstance<Recipe>();
            recipe.name = modify ? original.name : (string.IsNullOrEmpty(mod.recipeName) ? "Recipe_" + key : mod.recipeName);
            recipe.m_item = item;
            // An unset field falls back to the original for a Modify and to a default for an Add:
            // an Add with no craftAmount and no minStationLevel gets 1 and 1.
            recipe.m_amount = mod.craftAmount ?? (modify ? original.m_amount : 1);
            recipe.m_minStationLevel = mod.minStationLevel ?? (modify ? original.m_minStationLevel : 1);
            // anyOneResource from the YAML wins; otherwise a Modify keeps the original's flag and
            // an Add gets false.
            recipe.m_requireOnlyOneIngredient = mod.recipe?.anyOneResource ?? (modify && original.m_requireOnlyOneIngredient);

            recipe.m_craftingStation = Station(key, "craftedAt", mod.craftedAt, modify ? original.m_craftingStation : null, modify);
            recipe.m_repairStation = Station(key, "repairAt", mod.repairAt, modify ? original.m_repairStation : null, modify);

            // Only a Modify passes the original's settings to Resolve; an Add passes null.
            RecipeFields.Resolve(mod, modify ? RecipeFields.RecipeSettings.From(original) : null).ApplyTo(recipe);

            if (resources != null)
            {
                recipe.m_resources = resources;
            }
            else if (!modify)
            {
                // An Add with no resources costs nothing.
                recipe.m_resources = new Piece.Requirement[0];
            }
            else if (recipe.m_resources != null && original.m_resources != null && recipe.m_resources.Length == original.m_resources.Length)
            {
                // The ingredients are the original ones, so the Forge of Potential costs carry over.
                for (int i = 0; i < recipe.m_resources.Length; i++)
                {
                    // Requirements are paired by position, and the length check above keeps every
                    // index valid in both arrays.
                    CarryCosts(original.m_resources[i], recipe.m_resources[i]);
                }
            }
            return recipe;
        }

        /// <summary>
        /// Copies the Forge of Potential's cost for a requirement onto the one doing the same job
        /// in the recipe that replaces it, so a resource the YAML does not change keeps its own.
        /// </summary>
        private static void CarryCosts(Piece.Requirement from, Piece.Requirement to)
        {
            // A null on either side carries nothing over.
            if (from == null || to == null)
            {
                return;
            }
            // Costs are copied only when the source has some on record; otherwise the target's
            // entry is left as it is.
            Dictionary<int, int> costs = RecipeUpgradeCosts.CostsOf(from);
            if (costs != null)
            {
                RecipeUpgradeCosts.FromRecipes[to] = costs;
            }
        }

        /// <summary>
        /// The resources the recipe carries, or null, which leaves an Add with none and a modify
        /// with the ones the YAML changes. False when the list names an item that does not exist.
        /// </summary>
        private static bool BuildRequirements(string key, SimpleRecipe recipe, bool modify, Piece.Requirement[] original, out Piece.Requirement[] resources, out string problem)
        {
            resources = null;
            problem = null;
            // No recipe block gives null resources, which Build reads as no change for a Modify
            // and no cost for an Add.
            if (recipe == null)
            {
                return true;
            }
            if (recipe.noRecipeCost)
            {
                resources = new Piece.Requirement[0];
                return true;
            }
            if (recipe.ingredients == null)
            {
                // A Modify with a recipe block but no ingredients keeps the original's resources,
                // so it can change other fields such as anyOneResource.
                if (modify)
                {
                    return true;
                }
                problem = "its recipe lists no ingredients. Set noRecipeCost: true if it is meant to be free";
                return false;
            }
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            List<Ingrediant> made = new List<Ingrediant>();
            foreach (Ingrediant ingredient in recipe.ingredients)
            {
                // A blank ingredient is skipped with a warning, but one that names an unknown item
                // fails the whole recipe.
                if (ingredient == null || string.IsNullOrEmpty(ingredient.prefab))
                {
                    Logger.LogWarning("Recipe modification '" + key + "' has an ingredient with no prefab set, it will be ignored.");
                    continue;
                }
                ItemDrop item = ResolveItem(ingredient.prefab);
                if (item == null)
                {
                    problem = "its ingredient " + ingredient.prefab + " is not an item that exists. Prefab names are case sensitive";
                    return false;
                }
                // Unset amounts come from the original's requirement for the same item, or 0.
                // Example: the original asks 5 Wood with 2 per level and the YAML sets only
                // craftCost 8, which gives 8 and 2.
                Piece.Requirement vanilla = RecipeFields.FindRequirement(original, ingredient.prefab, RequirementItemName);
                int amount = ingredient.craftCost ?? (vanilla != null ? vanilla.m_amount : 0);
                int perLevel = ingredient.upgradeCost ?? (vanilla != null ? vanilla.m_amountPerLevel : 0);
                bool costsUpgrades = ingredient.upgradeCosts != null && ingredient.upgradeCosts.Count > 0;
                // An ingredient that costs nothing to craft or upgrade and has no upgrade cost
                // list is dropped rather than added at zero.
                if (amount == 0 && perLevel == 0 && !costsUpgrades)
                {
                    Logger.LogWarning("Recipe modification '" + key + "' asks for no " + ingredient.prefab + " to craft or to upgrade, so that ingredient is left out.");
                    continue;
                }
                Piece.Requirement requirement = new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = amount,
                    m_amountPerLevel = perLevel
                };
                list.Add(requirement);
                // made stays parallel to list, index for index, and the loop below depends on
                // that.
                made.Add(ingredient);
            }
            // The loops below take resources[i] for i below list.Count as the entry for made[i],
            // and treat entries past that count as having no matching ingredient.
            resources = RecipeFields.ApplyRequirements(list.ToArray(), made, original, RequirementItemName);

            for (int i = 0; i < list.Count; i++)
            {
                Ingrediant ingredient = made[i];
                // An explicit upgradeCosts list is registered. With neither upgradeCosts nor
                // upgradeCost set, the original's costs carry over. An upgradeCost alone carries
                // nothing.
                if (ingredient.upgradeCosts != null && ingredient.upgradeCosts.Count > 0)
                {
                    RecipeUpgradeCosts.Register(RecipeUpgradeCosts.FromRecipes, resources[i], ingredient, "Recipe modification '" + key + "'");
                }
                else if (ingredient.upgradeCosts == null && ingredient.upgradeCost == null)
                {
                    CarryCosts(RecipeFields.FindRequirement(original, ingredient.prefab, RequirementItemName), resources[i]);
                }
            }
            for (int i = list.Count; i < resources.Length; i++)
            {
                // These extra entries are matched to the original's requirements by item prefab
                // name.
                CarryCosts(RecipeFields.FindRequirement(original, RequirementItemName(resources[i]), RequirementItemName), resources[i]);
            }
            if (ValConfig.EnableDebugMode.Value && resources.Length > list.Count)
            {
                Logger.LogInfo(key + " lists no upgrader resource, keeping the Forge of Potential cost of the recipe it modifies.");
            }
            return true;
        }

        /// <summary>
        /// The station a recipe carries, null for handcrafted. A value that is not one logs,
        /// because a recipe left handcrafted after naming a station looks like the YAML was ignored.
        /// </summary>
        private static CraftingStation Station(string key, string field, string configured, CraftingStation current, bool modify)
        {
            // Unset keeps current, which is null for an Add, so an Add with no station set is
            // handcrafted.
            if (configured == null)
            {
                return current;
            }
            // A blank value, or one that StationRef.IsNone accepts, clears the station.
            if (configured.Trim().Length == 0 || StationRef.IsNone(configured))
            {
                return null;
            }
            CraftingStation resolved = StationRef.Resolve(configured);
            if (resolved == null)
            {
                Logger.LogWarning("Recipe modification '" + key + "' has " + field + ": " + configured + ", which is not a crafting station. " + (modify ? "The recipe keeps the station it has" : "The recipe will be handcrafted") + ". Use the station's prefab name, such as piece_workbench or forge.");
                // An unknown name keeps current rather than clearing it.
                return current;
            }
            return resolved;
        }

        internal static ItemDrop ResolveItem(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            // ObjectDB is tried first when it exists; Jotunn's PrefabManager is the fallback, and
            // it is also used while ObjectDB.instance is null.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (item == null)
            {
                item = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            }
            // A prefab that is found but has no ItemDrop still gives null.
            return item != null ? item.GetComponent<ItemDrop>() : null;
        }

        /// <summary>The prefab a resource is made of, which is what the YAML refers to it by.</summary>
        internal static string RequirementItemName(Piece.Requirement requirement)
        {
            // A requirement with no item gives null.
            return requirement.m_resItem != null ? requirement.m_resItem.name : null;
        }
    }
}
