/*
 * Checks the file watcher that reloads configuration while the game loop runs. The tests tick
 * EngineLoop by hand, write, move or create files in the config folder, and read the log. Two
 * quick writes lead to a single reload after a settle time, dumps and files in subfolders trigger
 * nothing, and renaming a file away reloads its kind with no entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

namespace RecipeManager.Tests
{
    public class LiveReloadTests
    {
        /// <summary>
        /// {0} is replaced with each test's sword weight.
        /// </summary>
        private const string Sword = "itemAdditions:\n  heavySword:\n    action: Modify\n    prefab: SwordIron\n    weight: {0}\n";

        /// <summary>Ticks the game's loop as the host example does until the condition holds or the time is up.</summary>
        private static void Pump(double seconds, Func<bool> until = null)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Stops at the time limit or as soon as until returns true, with 20 ms between ticks.
            while (clock.Elapsed.TotalSeconds < seconds && (until == null || !until()))
            {
                EngineLoop.Tick();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>A game whose loop has run long enough for reloads left by earlier tests to be done.</summary>
        private static TestGame SettledGame(params (string, string)[] files)
        {
            TestGame game = new TestGame(files);
            // Waiting 1.1 s and clearing the log keeps reload lines from earlier tests out of
            // later checks.
            Pump(1.1);
            game.Log.Clear();
            return game;
        }

        [Fact]
        public void TwoQuickChangesReloadTheKindOnceAfterTheSettleTime()
        {
            using var game = SettledGame(("Items.yaml", string.Format(Sword, 2)));
            game.Write("Items.yaml", string.Format(Sword, 3));
            // The second write comes 0.1 s after the first, inside the settle time, so the two
            // must merge into one reload.
            Pump(0.1);
            game.Write("Items.yaml", string.Format(Sword, 4));
            Stopwatch sinceLast = Stopwatch.StartNew();
            Pump(5, () => game.Logged("A item file changed"));
            // The reload must come at least 0.5 s after the last write.
            Assert.True(sinceLast.Elapsed.TotalSeconds >= 0.5, "reloaded before the settle time");
            // The extra wait gives a second reload time to appear, which Assert.Single would then
            // catch.
            Pump(1.2);

            Assert.Single(game.Log, line => line.Contains("A item file changed, reloading the item configuration."));
            // The merged reload uses the last write, weight 4.
            Assert.Equal(4f, ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_weight);
        }

        [Fact]
        public void DumpsAndSubFoldersReloadNothing()
        {
            using var game = SettledGame();
            // Creates ObjectDBItems.yaml, then writes a recipe dump and a file in a subfolder;
            // none of these may start a reload.
            game.Run("RM_Items_PrintAll SwordIron");
            game.Write("ObjectDBRecipes.yaml", "recipeModifications: {}\n");
            Directory.CreateDirectory(Path.Combine(game.ConfigDir, "WackyImport"));
            game.Write(Path.Combine("WackyImport", "Wacky_Items.yaml"), string.Format(Sword, 5));
            Pump(1.5);

            Assert.True(File.Exists(Path.Combine(game.ConfigDir, "ObjectDBItems.yaml")));
            Assert.False(game.Logged("file changed"), string.Join("\n", game.Log));
        }

        [Fact]
        public void AFileRenamedAwayReloadsItsKind()
        {
            using var game = SettledGame(("Recipes.yaml", "recipeModifications:\n  more:\n    action: Modify\n    prefab: SwordIron\n    craftAmount: 2\n"));
            File.Move(Path.Combine(game.ConfigDir, "Recipes.yaml"), Path.Combine(game.ConfigDir, "Recipes.yaml.off"));
            // The move counts as a change, and the reload finds no recipe file left, so it loads
            // zero entries.
            Pump(5, () => game.Logged("Loaded 0 recipe entries."));

            Assert.True(game.Logged("A recipe file changed, reloading the recipe configuration."), string.Join("\n", game.Log));
            Assert.True(game.Logged("Loaded 0 recipe entries."));
        }
    }
}
