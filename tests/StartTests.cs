/*
 * Checks what the plug-in sets up when it starts in a fresh game folder: its config file and
 * folder, its console commands, the feature patches it reports, debug logging and the message for
 * a bad value.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using RecipeManager.Common;
using Xunit;

namespace RecipeManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsInTheGame()
        {
            using var game = new TestGame();
            Assert.True(Directory.Exists(game.ConfigDir));
            string cfg = File.ReadAllText(Path.Combine(game.Folder, "BepInEx", "config", "BralaDex.RecipeManager.cfg"));
            // Debug mode is written to the BepInEx config file and starts off.
            Assert.Contains("EnableDebugMode = false", cfg);
            string[] commands = { "RM_Recipes_Reload", "RM_Recipes_Unapply", "RM_Items_Reload", "RM_Items_PrintAll", "RM_Textures_Dump",
                "RM_Import_WackyDB", "RM_Pieces_Reload", "RM_StatusEffects_Reload", "RM_StatusEffects_PrintAll", "RM_Patches" };
            Assert.All(commands, name => Assert.Contains(CommandManager.Instance.CustomCommands, c => c.Name == name));

            // With no configuration files, every listed feature reports off.
            game.Run("RM_Patches");
            foreach (string feature in new[] { "StatusEffectStatBonus", "WorldPieceReach", "SmelterOutputAmount", "PieceStationLevel", "RecipeStationLevelCap", "RecipeUpgradeCosts" })
                Assert.True(game.Logged(feature + ": off."), feature);
        }

        [Fact]
        public void DebugModeSwitchesTheLogLevelAtOnce()
        {
            using var game = new TestGame();
            Logger.LogDebug("hidden line");
            ValConfig.EnableDebugMode.Value = true;
            Logger.LogDebug("shown line");
            // The change applies to the very next log call, so only the middle line reaches the
            // log.
            ValConfig.EnableDebugMode.Value = false;
            Logger.LogDebug("hidden again");
            Assert.False(game.Logged("hidden"));
            Assert.True(game.Logged("shown line"));
        }

        [Fact]
        public void BadValueNamesTheFileLineAndWhatItTakes()
        {
            using var game = new TestGame(("StatusEffects.yaml", "statusEffects:\n  slow:\n    action: Modify\n    prefab: Rested\n    duration: soon\n"));
            Assert.True(game.Logged("StatusEffects.yaml, it will not be used. Line 5: 'soon' is not a valid value. Use a number"), string.Join("\n", game.Log));
        }
    }
}
