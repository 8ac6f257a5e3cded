/*
 * Cheat console command that dumps the game's recipes to a reference file in the shape
 * Recipes.yaml takes, each as a Modify entry that changes nothing when copied back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using RecipeManager.Patches;
using Logger = RecipeManager.Common.Logger;

namespace RecipeManager
{
    /// <summary>
    /// Run collects one entry per recipe into a collection keyed by recipe name, then serializes
    /// the whole collection once below a fixed comment header, and DescribeRecipe builds each
    /// entry.
    /// </summary>
    internal class RecipePrintCommand : ConsoleCommand
    {
        /// <summary>
        /// The file is written into the secondary config directory beside the loaded files, and
        /// each run replaces it.
        /// </summary>
        internal const string DumpFileName = "ObjectDBRecipes.yaml";

        public override string Name => "RM_Recipes_PrintAll";

        public override string Help => "Prints the recipes in the Object DB to a reference file. Usage: RM_Recipes_PrintAll [nameFilter]";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Run reads ObjectDB.instance.m_recipes, so it stops here until a world has created
            // the object DB.
            if (ObjectDB.instance == null)
            {
                ItemCommandUtils.Respond("The object DB is not available yet, load into a world first.");
                return;
            }

            // Only the first argument is used. With no argument, every recipe is written.
            string filter = (args != null && args.Length > 0) ? args[0] : null;
            string path = Path.Combine(ValConfig.GetSecondaryConfigDirectoryPath(), DumpFileName);

            RecipeModificationCollection collection = new RecipeModificationCollection();
            // ToList makes a copy of the recipe list, and the loop walks that copy.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes.ToList())
            {
                // A recipe that crafts nothing cannot be written as an entry that loads back.
                if (recipe == null || recipe.m_item == null)
                {
                    continue;
                }

                // The filter is a case-insensitive substring of the recipe name, so "iron" matches
                // "Recipe_SwordIron".
                if (filter != null && recipe.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Names are the collection's keys, so a second recipe with the same name is
                // reported and skipped instead of being added.
                if (collection.RecipeModifications.ContainsKey(recipe.name))
                {
                    Logger.LogWarning(recipe.name + " is in the object DB twice, only the first is written.");
                    continue;
                }

                collection.RecipeModifications.Add(recipe.name, DescribeRecipe(recipe));
            }

            // This StreamWriter overwrites any earlier dump, and the header lines go above the
            // serialized YAML.
            using (StreamWriter writer = new StreamWriter(path))
            {
                writer.WriteLine("# Reference dump of the recipes in the object DB, as they currently are.");
                writer.WriteLine("# This file is NOT loaded by the mod, it is here so you can see what the recipes cost.");
                writer.WriteLine("#");
                writer.WriteLine("# To change one of these recipes, copy its entry into your own Recipes.yaml and delete");
                writer.WriteLine("# every line you do not want to change - anything left out keeps its current value.");
                writer.WriteLine("# To make a new recipe from one instead, set 'action: Add' and give 'recipeName' a new");
                writer.WriteLine("# unique name. Settings the game leaves at their defaults are not written.");
                writer.WriteLine();
                writer.WriteLine(ValConfig.yamlserializer.Serialize(collection));
            }

            // The count covers only the entries written, so recipes skipped for having no item,
            // failing the filter or repeating a name are not counted.
            ItemCommandUtils.Respond(string.Format("Dumped {0} recipe(s) to {1}", collection.RecipeModifications.Count, path));
        }

        /// <summary>
        /// Each entry uses the Modify action and the recipe's own name, and RecipeUpdater.Apply
        /// looks recipes up by recipeName, so a copied entry replaces this same recipe. Amounts and
        /// levels are cast to short to fit the entry's fields.
        /// </summary>
        internal static RecipeModification DescribeRecipe(Recipe recipe)
        {
            // Stations are written by prefab name, which StationRef resolves back to the same one.
            RecipeModification mod = new RecipeModification
            {
                action = Common.DataObjects.Action.Modify,
                prefab = recipe.m_item.name,
                recipeName = recipe.name,
                craftAmount = (short)recipe.m_amount,
                minStationLevel = (short)recipe.m_minStationLevel,
                maxStationLevel = RecipeStationLevelCap.CapOf(recipe),
                craftedAt = StationRef.NameOf(recipe.m_craftingStation),
                repairAt = StationRef.NameOf(recipe.m_repairStation),
                recipe = new SimpleRecipe
                {
                    anyOneResource = recipe.m_requireOnlyOneIngredient ? true : null,
                    ingredients = new List<Ingrediant>()
                }
            };
            // RecipeFields.Capture copies the remaining recipe settings onto the entry.
            RecipeFields.Capture(RecipeFields.RecipeSettings.From(recipe), mod);

            // A null resource array is treated as empty, which gives an entry with an empty
            // ingredient list.
            foreach (Piece.Requirement requirement in recipe.m_resources ?? new Piece.Requirement[0])
            {
                // An ingredient is written by its item's prefab name, so a requirement with no
                // item has no name to write and is skipped.
                if (requirement == null || requirement.m_resItem == null)
                {
                    continue;
                }
                // upgradeCosts decides every upgrade when it is set, so upgradeCost is only
                // written without it.
                Dictionary<int, int> costs = RecipeUpgradeCosts.CostsOf(requirement);
                // For example, with no per-level costs and m_amountPerLevel of 2, upgradeCost is 2
                // and upgradeCosts is null. When per-level costs exist, upgradeCost is null and
                // only upgradeCosts is written.
                Ingrediant ingredient = new Ingrediant
                {
                    prefab = requirement.m_resItem.name,
                    craftCost = (short)requirement.m_amount,
                    upgradeCost = costs == null ? (short?)requirement.m_amountPerLevel : null,
                    upgradeCosts = costs
                };
                RecipeFields.Capture(requirement, ingredient);
                // Ingredients keep the order of m_resources, with skipped requirements left out.
                mod.recipe.ingredients.Add(ingredient);
            }
            return mod;
        }
    }
}
