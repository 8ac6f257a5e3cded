using System.Collections.Generic;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using RecipeManager.Patches;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    /// Keeps the recipe entries read from configuration and puts them into the game's recipe list,
    /// recording what it replaced, added and switched off so a revert puts the game's recipes back.
    /// </summary>
    internal static class RecipeUpdater
    {
        internal class TrackedRecipe
        {
            public string key;
            public Action action;
            /// <summary>The game's recipe a Modify replaced or a Disable switched off, null for an Add.</summary>
            public Recipe original;
            /// <summary>The recipe this entry put into the game, null for a Disable.</summary>
            public Recipe applied;
            public bool wasEnabled;
        }

        public static Dictionary<string, RecipeModification> RecipesToModify = new Dictionary<string, RecipeModification>();
        public static List<TrackedRecipe> TrackedRecipes = new List<TrackedRecipe>();

        /// <summary>Puts the game's recipes back, then applies every entry again.</summary>
        public static void Reapply()
        {
            RecipeRevert();
            if (ObjectDB.instance == null) return;
            int applied = 0;
            foreach (KeyValuePair<string, RecipeModification> entry in RecipesToModify)
            {
                if (entry.Value != null && Apply(entry.Key, entry.Value)) applied++;
            }
            if (RecipesToModify.Count > 0) Logger.LogInfo($"Applied {applied} of {RecipesToModify.Count} recipe entries.");
        }

        private static bool Apply(string key, RecipeModification mod)
        {
            List<Recipe> recipes = ObjectDB.instance.m_recipes;
            int index = RecipeIndexForRecipeName(mod.recipeName);
            if (index < 0 && string.IsNullOrEmpty(mod.recipeName)) index = RecipeIndexForPrefab(mod.prefab);
            Recipe original = index < 0 ? null : recipes[index];
            if (mod.action == Action.Disable)
            {
                if (original == null)
                {
                    Logger.LogWarning($"Recipe modification '{key}' disables {mod.recipeName ?? mod.prefab}, which is not a recipe in this game. RM_Recipes_PrintAll lists the recipes that are.");
                    return false;
                }
                TrackedRecipes.Add(new TrackedRecipe { key = key, action = mod.action, original = original, wasEnabled = original.m_enabled });
                original.m_enabled = false;
                return true;
            }
            Recipe recipe = RecipeBuilder.Build(key, mod, original, out string problem);
            if (recipe == null)
            {
                Logger.LogWarning($"Recipe modification '{key}' was skipped: {problem}.");
                return false;
            }
            if (mod.action == Action.Modify)
            {
                recipes[index] = recipe;
            }
            else
            {
                original = null;
                recipes.Add(recipe);
            }
            RecipeStationLevelCap.Register(RecipeStationLevelCap.FromRecipes, recipe, mod.maxStationLevel, $"Recipe modification '{key}'");
            TrackedRecipes.Add(new TrackedRecipe { key = key, action = mod.action, original = original, applied = recipe });
            return true;
        }

        /// <summary>
        /// Puts every replaced recipe back at its place, takes added ones out, switches disabled ones
        /// back on and drops what the applied recipes registered with the recipe patches.
        /// </summary>
        public static void RecipeRevert()
        {
            List<Recipe> recipes = ObjectDB.instance != null ? ObjectDB.instance.m_recipes : null;
            // Undone last first, so two entries on one recipe end with the game's own.
            for (int i = TrackedRecipes.Count - 1; i >= 0; i--)
            {
                TrackedRecipe tracked = TrackedRecipes[i];
                if (tracked.applied == null)
                {
                    if (tracked.original != null) tracked.original.m_enabled = tracked.wasEnabled;
                    continue;
                }
                RecipeStationLevelCap.FromRecipes.Remove(tracked.applied);
                if (tracked.applied.m_resources != null)
                {
                    foreach (Piece.Requirement requirement in tracked.applied.m_resources)
                        if (requirement != null) RecipeUpgradeCosts.FromRecipes.Remove(requirement);
                }
                if (recipes == null) continue;
                int index = recipes.IndexOf(tracked.applied);
                if (index < 0) continue;
                if (tracked.original != null) recipes[index] = tracked.original;
                else recipes.RemoveAt(index);
            }
            TrackedRecipes.Clear();
        }

        /// <summary>The index in the game's recipe list of the recipe with this name, or -1.</summary>
        public static int RecipeIndexForRecipeName(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return -1;
            return ObjectDB.instance.m_recipes.FindIndex(recipe => recipe != null && recipe.name == name);
        }

        /// <summary>The index in the game's recipe list of the first recipe crafting the item this prefab names, or -1.</summary>
        public static int RecipeIndexForPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return -1;
            return ObjectDB.instance.m_recipes.FindIndex(recipe => recipe != null && recipe.m_item != null && recipe.m_item.name == prefab);
        }
    }
}
