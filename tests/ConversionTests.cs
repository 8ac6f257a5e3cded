/*
 * Exercises the conversion settings that Conversions.yaml applies to smelters, cooking stations,
 * fermenters and incinerators. Each test starts a TestGame with its own YAML and reads the results
 * back from the station prefabs. The tests check what Add, Remove and Modify entries produce and
 * that the same entries reload without stacking. They also check that an empty file puts the
 * default values back and that the smelter's extra-output patch switches on only while an entry
 * sets an amount. Bad station, action or item names are logged and counted as not applied.
 */
using System.Collections.Generic;
using System.Linq;
using RecipeManager.Common;
using RecipeManager.Patches;
using UnityEngine;
using Xunit;

namespace RecipeManager.Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// Three entries, one per action: Add appends Wood&gt;Coal with amount 3 to the smelter,
        /// Remove takes RawMeat off the cooking station, and Modify changes smelter settings that
        /// have no conversion list.
        /// </summary>
        private const string Changes = @"conversionModifications:
  smelter_wood:
    action: Add
    prefab: smelter
    conversions:
    - fromPrefab: Wood
      toPrefab: Coal
      amount: 3
  no_raw_meat:
    action: Remove
    prefab: piece_cookingstation
    conversions:
    - fromPrefab: RawMeat
  smelter_settings:
    action: Modify
    prefab: smelter
    fuelItem: Resin
    maxOres: 25
    conversionTime: 5
    spawnStack: true
";

        /// <summary>
        /// Returns the component on the prefab held by ZNetScene, not on a placed copy, so every
        /// assertion reads the template the entries edit.
        /// </summary>
        private static T Station<T>(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<T>();

        /// <summary>
        /// Joins the conversions as "from&gt;to" in list order, so the expected string also checks
        /// that an added conversion goes to the end of the list.
        /// </summary>
        private static string Conversions(Smelter smelter) => string.Join(", ", smelter.m_conversion.Select(c => c.m_from.name + ">" + c.m_to.name));

        [Fact]
        public void EntriesChangeTheStationsAndAReloadWithoutThemPutsThemBack()
        {
            using var game = new TestGame(("Conversions.yaml", Changes));
            // The first pass checks the state after start-up; the second checks it after reloading
            // the same file, so an entry applied twice would show up as a doubled Wood>Coal or a
            // wrong amount.
            for (int reload = 0; reload < 2; reload++)
            {
                Smelter smelter = Station<Smelter>("smelter");
                Assert.Equal("CopperOre>Copper, TinOre>Tin, IronScrap>Iron, Wood>Coal", Conversions(smelter));
                Assert.Equal(3, ConversionUpdater.SmelterAmount(smelter, smelter.GetItemConversion("Wood")));
                // TinOre has no amount in any entry, so it expects 1 where Wood, given amount 3,
                // expects 3.
                Assert.Equal(1, ConversionUpdater.SmelterAmount(smelter, smelter.GetItemConversion("TinOre")));
                Assert.Equal(("Resin", 25, 5f, true), (smelter.m_fuelItem.name, smelter.m_maxOre, smelter.m_secPerProduct, smelter.m_spawnStack));
                // With RawMeat removed, only NeckTail is left on the cooking station.
                Assert.Equal(new[] { "NeckTail" }, Station<CookingStation>("piece_cookingstation").m_conversion.Select(c => c.m_from.name));
                // The output-amount patch is on because smelter_wood sets an amount other than 1.
                Assert.True(SmelterOutputAmount.Feature.Active);
                // A reload of the same entries changes nothing more.
                ValConfig.Conversions.ReloadFromDisk();
            }
            game.Run("RM_Patches");
            Assert.True(game.Logged("SmelterOutputAmount: on."));
            // smelter_wood is the one entry with an amount, so it is the only user named.
            Assert.True(game.Logged("Used by: smelter_wood"));

            // An empty map removes every entry, and the reload that follows has to restore each
            // value the entries changed.
            game.Write("Conversions.yaml", "conversionModifications: {}\n");
            ValConfig.Conversions.ReloadFromDisk();
            Smelter reverted = Station<Smelter>("smelter");
            Assert.Equal("CopperOre>Copper, TinOre>Tin, IronScrap>Iron", Conversions(reverted));
            // These are the smelter defaults that Modify had replaced: Coal fuel, 10 ores, 10
            // seconds per product and no stacking.
            Assert.Equal(("Coal", 10, 10f, false), (reverted.m_fuelItem.name, reverted.m_maxOre, reverted.m_secPerProduct, reverted.m_spawnStack));
            // RawMeat comes back in first place with its 25-second cook time, ahead of NeckTail,
            // so the original order is restored.
            Assert.Equal(new[] { ("RawMeat", 25f), ("NeckTail", 20f) }, Station<CookingStation>("piece_cookingstation").m_conversion.Select(c => (c.m_from.name, c.m_cookTime)));
            Assert.False(SmelterOutputAmount.Feature.Active);
        }

        [Fact]
        public void SmelterAmountSpawnsFullStacksAndScalesTheQueue()
        {
            // triple_copper uses Add on CopperOre, which the smelter already converts, so it sets
            // an amount of 3 on that conversion instead of adding a new one.
            using var game = new TestGame(("Conversions.yaml", @"conversionModifications:
  triple_copper:
    action: Add
    prefab: smelter
    conversions:
    - fromPrefab: CopperOre
      toPrefab: Copper
      amount: 3
  big_smelter:
    action: Modify
    prefab: smelter
    maxOres: 25
    maxFuel: 100
    fuelPerProduct: 1
    spawnStack: true
"));
            // A placed copy takes the ore and fuel, so the prefab other tests read is left as it
            // was.
            Smelter smelter = Object.Instantiate(ZNetScene.instance.GetPrefab("smelter")).GetComponent<Smelter>();
            // maxOres 25 lets all 25 ores in, and maxFuel 100 leaves room for one fuel per ore.
            for (int i = 0; i < 25; i++) Assert.True(smelter.AddOre("CopperOre") && smelter.AddFuel());
            // 250 seconds covers 25 products at the default 10 seconds each, with fuelPerProduct 1
            // burning all 25 fuel.
            smelter.UpdateSmelter(250f);
            // 25 ores times amount 3 gives 75 items waiting in the queue.
            Assert.Equal(75, smelter.GetProcessedQueueSize());

            // Drops that already exist are recorded first, so only those spawned by EmptyProcessed
            // are counted.
            HashSet<ItemDrop> before = Resources.FindObjectsOfTypeAll<ItemDrop>().ToHashSet();
            smelter.EmptyProcessed();
            IEnumerable<int> stacks = Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => !before.Contains(d) && d.name == "Copper(Clone)").Select(d => d.m_itemData.m_stack);
            // With spawnStack on, the 75 copper come out as two stacks of 30 and one stack of 15,
            // not one drop per item.
            Assert.Equal(new[] { 15, 30, 30 }, stacks.OrderBy(s => s));
        }

        [Fact]
        public void AddUpdatesByItemModifySetsEachKindAndWrongNamesAreWarned()
        {
            // Nine entries mix valid changes with a bad item (Unobtainium), a bad incinerator
            // ingredient (Ghostwood), Add on an incinerator, an unknown prefab, a station of the
            // wrong kind and a removal the smelter cannot match.
            using var game = new TestGame(("Conversions.yaml", @"conversionModifications:
  cooking:
    action: Add
    prefab: piece_cookingstation
    conversions:
    - fromPrefab: NeckTail
      toPrefab: CookedMeat
    - fromPrefab: Mushroom
      toPrefab: CookedMeat
      cookTime: 7
    - fromPrefab: Unobtainium
      toPrefab: Coal
  mead:
    action: Add
    prefab: fermenter
    conversions:
    - fromPrefab: MeadBaseTasty
      toPrefab: MeadTasty
      amount: 2
  oven:
    action: Modify
    prefab: piece_cookingstation
    overCookedItem: Wood
    requiresFire: false
    secPerFuel: 60
  slow_mead:
    action: Modify
    prefab: fermenter
    conversionTime: 100
  burner:
    action: Modify
    prefab: incinerator
    defaultResult: Stone
    defaultCost: 3
    incineratorConversions:
    - result: Resin
      resultAmount: 2
      ingredients:
      - prefab: Wood
        amount: 5
      - prefab: Ghostwood
        amount: 1
  burner_add:
    action: Add
    prefab: incinerator
  ghost:
    action: Remove
    prefab: NoSuchStation
  bench:
    action: Modify
    prefab: piece_workbench
  no_wood:
    action: Remove
    prefab: smelter
    conversions:
    - fromPrefab: Wood
"));
            CookingStation cooking = Station<CookingStation>("piece_cookingstation");
            // NeckTail already existed, so Add keeps its 20-second time; Mushroom is new and gets
            // cookTime 7; Unobtainium is left out.
            Assert.Equal(new[] { ("RawMeat", "CookedMeat", 25f), ("NeckTail", "CookedMeat", 20f), ("Mushroom", "CookedMeat", 7f) },
                cooking.m_conversion.Select(c => (c.m_from.name, c.m_to.name, c.m_cookTime)));
            Assert.Equal(("Wood", false, 60f), (cooking.m_overCookedItem.name, cooking.m_requireFire, cooking.m_secPerFuel));
            Fermenter fermenter = Station<Fermenter>("fermenter");
            // The fermenter still has one conversion, because Add on its existing input changed
            // the produced amount to 2 in place.
            Assert.Equal((1, 2, 100f), (fermenter.m_conversion.Count, fermenter.m_conversion[0].m_producedItems, fermenter.m_fermentationDuration));
            Incinerator incinerator = Station<Incinerator>("incinerator");
            Assert.Equal(("Stone", 3), (incinerator.m_defaultResult.name, incinerator.m_defaultCost));
            Incinerator.IncineratorConversion burn = Assert.Single(incinerator.m_conversions);
            // Incinerator conversions are replaced by the listed one, and the unknown Ghostwood
            // ingredient is dropped, leaving only Wood ×5.
            Assert.Equal(("Resin", 2, "Wood", 5), (burn.m_result.name, burn.m_resultAmount, Assert.Single(burn.m_requirements).m_resItem.name, burn.m_requirements[0].m_amount));

            Assert.True(game.Logged("Conversion modification 'cooking' uses the item 'Unobtainium', which is not an item in this game."));
            Assert.True(game.Logged("Conversion modification 'burner' uses the item 'Ghostwood'"));
            Assert.True(game.Logged("Conversion modification 'burner_add' adds or removes conversions on incinerator, an incinerator"));
            Assert.True(game.Logged("Conversion modification 'ghost' changes NoSuchStation, which is not a prefab in this game."));
            Assert.True(game.Logged("Conversion modification 'bench' changes piece_workbench, which is not a smelter, cooking station, fermenter or incinerator."));
            Assert.True(game.Logged("Conversion modification 'no_wood' removes the conversion from Wood, which smelter does not have."));
            // Cooking and burner still count as applied despite their item warnings; the nine
            // entries yield six applied, with the incinerator Add, the unknown prefab and the
            // workbench among those left out.
            Assert.True(game.Logged("Applied 6 of 9 conversion entries."));
        }
    }
}
