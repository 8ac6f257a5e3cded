/*
 * Checks how Recipes.yaml entries change ObjectDB.m_recipes. Modify swaps in a changed copy of an
 * existing recipe, Add appends a new recipe, and Disable turns one off. The tests compare against
 * the VanillaContent snapshot to confirm that RM_Recipes_Unapply restores the exact list and that
 * RM_Recipes_Reload reapplies without stacking. Per-level upgrade costs and the station level cap
 * apply only while the entries are applied. Entries that name an unknown item or recipe are
 * skipped with a warning while the rest still apply. RM_Recipes_PrintAll dumps recipes as entries
 * that load back unchanged.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RecipeManager.Tests
{
    public class RecipeTests
    {
        /// <summary>
        /// sword changes count, station, cap and costs, with a fixed upgradeCost for Bronze and a
        /// per-level table for Iron; cheapBronze adds a second Bronze recipe; noHoe disables the
        /// Hoe recipe.
        /// </summary>
        private const string Entries = "recipeModifications:\n" +
            "  sword:\n    action: Modify\n    recipeName: Recipe_SwordIron\n    craftAmount: 2\n    craftedAt: piece_workbench\n    maxStationLevel: 2\n" +
            "    recipe:\n      ingredients:\n        - prefab: Bronze\n          craftCost: 5\n          upgradeCost: 2\n" +
            "        - prefab: Iron\n          craftCost: 10\n          upgradeCosts: {2: 4, 3: 7}\n" +
            "  cheapBronze:\n    action: Add\n    prefab: Bronze\n    recipeName: Recipe_BronzeCheap\n    craftedAt: forge\n" +
            "    recipe:\n      ingredients:\n        - prefab: Copper\n          craftCost: 1\n" +
            "  noHoe:\n    action: Disable\n    prefab: Hoe\n";

        /// <summary>
        /// Returns the first recipe with that name, or null if there is none.
        /// </summary>
        private static Recipe Get(string name) => ObjectDB.instance.m_recipes.Find(r => r.name == name);

        private static string Costs(Recipe recipe, int quality) =>
            string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " " + r.GetAmount(quality)));

        [Fact]
        public void ModifyAddAndDisableApplyAtStartUnapplyAndReloadAgain()
        {
            using var game = new TestGame(("Recipes.yaml", Entries));
            Recipe vanillaSword = VanillaContent.Recipes.Find(r => r.name == "Recipe_SwordIron");
            int count = VanillaContent.Recipes.Count;
            void AssertApplied()
            {
                Recipe sword = Get("Recipe_SwordIron");
                // The modified sword is a new object, put in the vanilla recipe's index, so the
                // list order is kept.
                Assert.NotSame(vanillaSword, sword);
                Assert.Equal(VanillaContent.Recipes.IndexOf(vanillaSword), ObjectDB.instance.m_recipes.IndexOf(sword));
                Assert.Equal("Bronze 5, Iron 10", Costs(sword, 1));
                Assert.Equal(2, sword.m_amount);
                Assert.Equal("piece_workbench", sword.m_craftingStation.name);
                Assert.Equal("Copper 1", Costs(Get("Recipe_BronzeCheap"), 1));
                Assert.Equal("forge", Get("Recipe_BronzeCheap").m_craftingStation.name);
                Assert.False(Get("Recipe_Hoe").m_enabled);
                // Only cheapBronze adds to the count, because Modify replaces an entry and Disable
                // only changes a flag.
                Assert.Equal(count + 1, ObjectDB.instance.m_recipes.Count);
            }
            AssertApplied();

            game.Run("RM_Recipes_Unapply");
            // Unapply must give back the same recipes in the same order.
            Assert.Equal(VanillaContent.Recipes, ObjectDB.instance.m_recipes);
            // The vanilla object itself was never edited, so its costs are still the game's own.
            Assert.Equal("Wood 2, Iron 20, LeatherScraps 3", Costs(vanillaSword, 1));
            Assert.True(Get("Recipe_Hoe").m_enabled);

            game.Run("RM_Recipes_Reload");
            AssertApplied();
            game.Run("RM_Recipes_Reload");
            AssertApplied();
        }

        [Fact]
        public void UpgradeCostsAndStationCapWorkThroughTheGameUntilReverted()
        {
            using var game = new TestGame(("Recipes.yaml", Entries));
            Recipe sword = Get("Recipe_SwordIron");
            // Bronze's upgradeCost 2 counts per level, Iron's upgradeCosts decide level 3 and leave level 4 at 0.
            Assert.Equal("Bronze 4, Iron 7", Costs(sword, 3));
            Assert.Equal("Bronze 6, Iron 0", Costs(sword, 4));
            // maxStationLevel 2 caps the station level that quality 4 needs at 2.
            Assert.Equal(2, sword.GetRequiredStationLevel(4));

            game.Run("RM_Recipes_Unapply");
            // The modified copy held in sword no longer gets the Iron table or the station cap
            // once unapplied: Iron reads 20 and quality 4 needs station level 5.
            Assert.Equal("Bronze 4, Iron 20", Costs(sword, 3));
            Assert.Equal(5, sword.GetRequiredStationLevel(4));
        }

        [Fact]
        public void EntryWithUnknownIngredientIsSkippedWhileOthersApply()
        {
            // Three typos: an ingredient that is not an item, a recipe name that does not exist,
            // and a Disable on a missing recipe.
            string typo = "  typo:\n    action: Modify\n    prefab: ShieldWood\n    recipe:\n      ingredients:\n        - prefab: Woood\n          craftCost: 3\n" +
                "  typoName: {action: Modify, recipeName: Recipe_SwordIronn, prefab: SwordIron, craftAmount: 3}\n" +
                "  typoOff: {action: Disable, recipeName: Recipe_ShieldWoood, prefab: ShieldWood}\n";
            using var game = new TestGame(("Recipes.yaml", Entries + typo));
            Assert.True(game.Logged("Recipe modification 'typo' was skipped: its ingredient Woood is not an item that exists"));
            Assert.True(game.Logged("Recipe modification 'typoName' was skipped: no recipe for Recipe_SwordIronn exists to modify"));
            Assert.True(game.Logged("Recipe modification 'typoOff' disables Recipe_ShieldWoood, which is not a recipe in this game"));
            // The three typo entries are dropped out of six; the original three apply.
            Assert.True(game.Logged("Applied 3 of 6 recipe entries."));
            // The skipped typo leaves the ShieldWood recipe as the vanilla object, still enabled.
            Assert.Same(VanillaContent.Recipes.Find(r => r.name == "Recipe_ShieldWood"), Get("Recipe_ShieldWood"));
            Assert.True(Get("Recipe_ShieldWood").m_enabled);
            Assert.Equal(2, Get("Recipe_SwordIron").m_amount);
            Assert.Equal("Bronze 5, Iron 10", Costs(Get("Recipe_SwordIron"), 1));
        }

        [Fact]
        public void PrintAllDumpsRecipesThatLoadBackUnchanged()
        {
            using var game = new TestGame(("Recipes.yaml", Entries));
            string dumpPath = Path.Combine(game.ConfigDir, "ObjectDBRecipes.yaml");
            // The filter bronze matches both Bronze recipes, and the modified sword is left out.
            game.Run("RM_Recipes_PrintAll bronze");
            string dump = File.ReadAllText(dumpPath);
            Assert.StartsWith("# Reference dump of the recipes", dump);
            Assert.Contains("  Recipe_BronzeCheap:\n    action: Modify\n    prefab: Bronze\n", dump);
            Assert.DoesNotContain("Recipe_SwordIron", dump);
            Assert.True(game.Logged("Dumped 2 recipe(s) to " + dumpPath));

            game.Run("RM_Recipes_PrintAll");
            dump = File.ReadAllText(dumpPath);
            Assert.Contains("    maxStationLevel: 2\n    craftedAt: piece_workbench\n", dump);
            Assert.Contains("      - prefab: Iron\n        craftCost: 10\n        upgradeCosts:\n          2: 4\n          3: 7\n", dump);
            // A disabled recipe is dumped as a Modify entry with enabled false.
            Assert.Contains("  Recipe_Hoe:\n    action: Modify\n    prefab: Hoe\n    recipeName: Recipe_Hoe\n    enabled: false\n", dump);

            // Every dumped entry, copied into a Recipes.yaml applied after the first, changes nothing; the dump itself is never loaded.
            game.Write("ZCopyRecipes.yaml", dump);
            game.Log.Clear();
            game.Run("RM_Recipes_Reload");
            Assert.DoesNotContain(game.Log, line => line.Contains("Warning"));
            // Every dumped entry applies with no warning, and the sword's station cap stays at 2.
            Assert.True(game.Logged("Applied 12 of 12 recipe entries."));
            Assert.Equal(2, Get("Recipe_SwordIron").GetRequiredStationLevel(4));
            game.Run("RM_Recipes_PrintAll");
            // A second dump with the same text shows the reload changed nothing.
            Assert.Equal(dump, File.ReadAllText(dumpPath));
        }
    }
}
