/*
 * Checks how status effect entries change the game's effects: Add entries create or clone effects,
 * Modify entries change existing ones, and a reload updates clones in place, removes dropped
 * additions and restores dropped modifications. Further tests trace maxHealth, maxStamina and
 * maxEitr through the local player's totals, load the printed dump back without change, and
 * resolve Add entries that copy one another.
 */
using System.IO;
using Xunit;

namespace RecipeManager.Tests
{
    public class StatusEffectTests
    {
        private static StatusEffect Effect(string name) => StatusEffectUpdater.FindEffect(name);

        [Fact]
        public void EntriesApplyAtStartAndAReloadChangesAndRevertsThem()
        {
            using var game = new TestGame(("StatusEffects.yaml", "statusEffects:\n" +
                "  copy:\n    action: Add\n    prefab: SE_JobCopy\n    clonedFrom: Rested\n    duration: 900\n" +
                "  blank:\n    action: Add\n    prefab: SE_JobBlank\n    tooltip: $job_tip\n" +
                "  wetter:\n    action: Modify\n    prefab: Wet\n    duration: 300\n    stamina:\n      regenMultiplier: 0.5\n"));
            // Cloned from Rested, so it keeps Rested's stamina regen of 1.5 and its raised skill,
            // while duration 900 replaces the time to live.
            SE_Stats copy = Assert.IsType<SE_Stats>(Effect("SE_JobCopy"));
            Assert.Equal((900f, 1.5f, Skills.SkillType.All), (copy.m_ttl, copy.m_staminaRegenMultiplier, copy.m_raiseSkill));
            // An Add without clonedFrom still gives an SE_Stats, named after its prefab.
            SE_Stats blank = Assert.IsType<SE_Stats>(Effect("SE_JobBlank"));
            Assert.Equal(("SE_JobBlank", "$job_tip"), (blank.m_name, blank.m_tooltip));
            SE_Stats wet = (SE_Stats)Effect("Wet");
            Assert.Equal((300f, 0.5f), (wet.m_ttl, wet.m_staminaRegenMultiplier));

            game.Write("StatusEffects.yaml", "statusEffects:\n" +
                "  copy:\n    action: Add\n    prefab: SE_JobCopy\n    clonedFrom: Rested\n    duration: 60\n");
            game.Run("RM_StatusEffects_Reload");
            // The same object as before, so the reload updates the clone in place instead of
            // creating a new one.
            Assert.Same(copy, Effect("SE_JobCopy"));
            Assert.Equal(60f, copy.m_ttl);
            Assert.Null(Effect("SE_JobBlank"));
            // wetter is gone from the file, so Wet is back at the game's own 120 and 0.85.
            Assert.Equal((120f, 0.85f), (wet.m_ttl, wet.m_staminaRegenMultiplier));
            Assert.True(game.Logged("Reloaded 1 status effect entry(s)."));
        }

        [Fact]
        public void MaximaRaiseAndLowerThePlayersTotalsWithinTheirFloors()
        {
            using var game = new TestGame(("StatusEffects.yaml", "statusEffects:\n" +
                "  rested:\n    action: Modify\n    prefab: Rested\n    maxHealth: 15\n" +
                "  wet:\n    action: Modify\n    prefab: Wet\n    maxHealth: -10\n    maxStamina: -70\n" +
                "  harpooned:\n    action: Modify\n    prefab: Harpooned\n    maxHealth: -100\n    maxEitr: -5\n"));
            Player player = Player.m_localPlayer;
            (float, float, float) Totals()
            {
                player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
                return (hp, stamina, eitr);
            }

            // The totals before any effect is active.
            Assert.Equal((25f, 50f, 0f), Totals());
            player.GetSEMan().AddStatusEffect("Rested".GetStableHashCode());
            Assert.Equal((40f, 50f, 0f), Totals());
            player.GetSEMan().AddStatusEffect("Wet".GetStableHashCode());
            // Wet's -70 would take stamina from 50 to -20, but it stops at 0, while health drops
            // by 10 from 40 to 30.
            Assert.Equal((30f, 0f, 0f), Totals());
            player.GetSEMan().AddStatusEffect("Harpooned".GetStableHashCode());
            // Harpooned's -100 would take health from 30 to -70, but it stops at 1; eitr stays at
            // 0 despite the -5.
            Assert.Equal((1f, 0f, 0f), Totals());
            // A positive maxHealth is added to the tooltip as an orange line after the original
            // text.
            Assert.Equal("$se_rested_tooltip\n$item_food_health: <color=orange>+15</color>", Effect("Rested").m_tooltip);

            game.Run("RM_Patches");
            Assert.True(game.Logged("StatusEffectStatBonus: on."));
            Assert.True(game.Logged("Used by: rested, wet, harpooned"));
        }

        [Fact]
        public void ThePrintedDumpLoadsBackUnchanged()
        {
            using var game = new TestGame(("StatusEffects.yaml", "statusEffects:\n" +
                "  wet:\n    action: Modify\n    prefab: Wet\n    duration: 300\n    maxEitr: -5\n" +
                "  harpooned:\n    action: Modify\n    prefab: Harpooned\n    tooltip: Caught\n"));
            string dump = Path.Combine(game.ConfigDir, "ObjectDBStatusEffects.yaml");
            game.Run("RM_StatusEffects_PrintAll");
            string first = File.ReadAllText(dump);
            // Dump entries are keyed by the prefab name Wet, not by the entry name wet.
            Assert.Contains("  Wet:\n    action: Modify\n    prefab: Wet\n", first);

            game.Write("StatusEffects.yaml", first);
            game.Run("RM_StatusEffects_Reload");
            game.Run("RM_StatusEffects_PrintAll");
            // Loading the dump and printing again must give identical text.
            Assert.Equal(first, File.ReadAllText(dump));
            Assert.True(game.Logged("Reloaded 3 status effect entry(s)."));
            // Any warning or error during the round trip fails the test.
            Assert.False(game.Log.Exists(line => line.StartsWith("[Warning") || line.StartsWith("[Error")), string.Join("\n", game.Log));
        }

        [Fact]
        public void AnAddCopiesAnotherAddButTwoCopyingEachOtherAreNotAdded()
        {
            // second comes before first in the file, so whether a copy resolves must not depend on
            // the order of entries.
            using var game = new TestGame(("StatusEffects.yaml", "statusEffects:\n" +
                "  second:\n    action: Add\n    prefab: SE_ChainB\n    clonedFrom: SE_ChainA\n" +
                "  first:\n    action: Add\n    prefab: SE_ChainA\n    clonedFrom: Wet\n    duration: 42\n" +
                "  loopX:\n    action: Add\n    prefab: SE_LoopX\n    clonedFrom: SE_LoopY\n" +
                "  loopY:\n    action: Add\n    prefab: SE_LoopY\n    clonedFrom: SE_LoopX\n"));
            SE_Stats second = Assert.IsType<SE_Stats>(Effect("SE_ChainB"));
            // SE_ChainB takes first's duration of 42 by way of SE_ChainA.
            Assert.Equal((42f, 1), (second.m_ttl, second.m_mods.Count));
            Assert.Null(Effect("SE_LoopX"));
            Assert.Null(Effect("SE_LoopY"));
            // Each loop entry copies the other, so neither ever exists, and both are reported and
            // skipped.
            Assert.True(game.Logged("Status effect 'loopX' copies SE_LoopY, which does not exist. SE_LoopX will not be added."));
            Assert.True(game.Logged("Status effect 'loopY' copies SE_LoopX, which does not exist. SE_LoopY will not be added."));
        }
    }
}
