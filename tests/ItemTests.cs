/*
 * Checks how Items.yaml entries change ObjectDB items. Add clones an existing prefab under a new
 * name with a translated display name and an optional recipe, Modify edits an existing item in
 * place, and Remove leaves a clone out. RM_Items_Reload reapplies the file: changed values update
 * the same objects, entries deleted from the file are reverted, and new items are refused while
 * the game runs. Rule violations log a warning and skip only the bad part. RM_Items_PrintAll and
 * RM_Textures_Dump write files that load back without changing anything.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using SharedData = ItemDrop.ItemData.SharedData;

namespace RecipeManager.Tests
{
    public class ItemTests
    {
        /// <summary>
        /// Returns the live SharedData object, which lets a test keep it across reloads and see
        /// changes made in place.
        /// </summary>
        static SharedData Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        [Fact]
        public void ItemsYamlChangesTheGameAtStartAndAfterAReload()
        {
            // blade adds a clone of SwordIron with a recipe, shield edits ShieldWood, and gone is
            // a Remove of a clone, so that item must not exist.
            string yaml = "itemAdditions:\n" +
                "  blade:\n    action: Add\n    prefab: SwordJobTest\n    clonedFrom: SwordIron\n    name: Test Blade\n    weight: 3\n" +
                "    weapon:\n      damage:\n        slash: 90\n" +
                "    recipe:\n      craftedAt: forge\n      ingredients:\n        - prefab: Iron\n          craftCost: 30\n" +
                "  shield:\n    action: Modify\n    prefab: ShieldWood\n    weight: 6\n    weapon:\n      damage:\n        blunt: 10\n" +
                "    statusEffects:\n      equipped: Wet\n" +
                "  gone:\n    action: Remove\n    prefab: SwordGoneTest\n    clonedFrom: SwordIron\n";
            using var game = new TestGame(("Items.yaml", yaml));

            SharedData blade = Shared("SwordJobTest");
            // The display name is a token built from the prefab name in lower case, and its text
            // is looked up through the Jotunn localization.
            Assert.Equal("$rm_item_swordjobtest", blade.m_name);
            Assert.True(LocalizationManager.Instance.GetLocalization().TryTranslate(blade.m_name, out string text));
            Assert.Equal("Test Blade", text);
            Assert.Equal((3f, 90f), (blade.m_weight, blade.m_damages.m_slash));
            // SwordIron keeps its own weight 1.5 and slash 55, so the clone's values are held
            // separately from the source's.
            Assert.Equal((1.5f, 55f), (Shared("SwordIron").m_weight, Shared("SwordIron").m_damages.m_slash));
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_SwordJobTest");
            // The generated recipe points at the clone's own shared data, not at SwordIron's.
            Assert.Same(blade, recipe.m_item.m_itemData.m_shared);
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.Equal(("Iron", 30), (recipe.m_resources[0].m_resItem.name, recipe.m_resources[0].m_amount));
            SharedData shield = Shared("ShieldWood");
            Assert.Equal((6f, 10f), (shield.m_weight, shield.m_damages.m_blunt));
            Assert.Same(ObjectDB.instance.m_StatusEffects.Find(se => se.name == "Wet"), shield.m_equipStatusEffect);
            Assert.Null(ObjectDB.instance.GetItemPrefab("SwordGoneTest"));

            // The blade goes from weight 3 to 4 and the shield from 6 to 7, and turning Remove
            // into Add makes gone a new item request while the game is running.
            game.Write("Items.yaml", yaml.Replace("weight: 3", "weight: 4").Replace("weight: 6", "weight: 7").Replace("Remove", "Add"));
            game.Run("RM_Items_Reload");
            // blade and shield were captured before the reload, so the new values show the same
            // objects were updated, while the unchanged blunt 10 stays.
            Assert.Equal((4f, 7f, 10f), (blade.m_weight, shield.m_weight, shield.m_damages.m_blunt));
            Assert.True(game.Logged("Reloaded 3 item entry(s), 1 of which modify an existing item."));
            Assert.True(game.Logged("defines a new item (SwordGoneTest) which cannot be added while the game is running"));
            Assert.Null(ObjectDB.instance.GetItemPrefab("SwordGoneTest"));
        }

        [Fact]
        public void RulesAreCheckedAndAReloadDoesNotStack()
        {
            // same clones onto its own name, and arrowMod tries to Modify an item this mod adds;
            // both are rule violations.
            string rules = "itemAdditions:\n" +
                "  same:\n    action: Add\n    prefab: SwordIron\n    clonedFrom: SwordIron\n" +
                "  arrow:\n    action: Add\n    prefab: ArrowRuleTest\n    clonedFrom: ArrowWood\n    name: Rule Arrow\n" +
                "  arrowMod:\n    action: Modify\n    prefab: ArrowRuleTest\n    weight: 9\n";
            // The skill and status effect names are wrong, but the weight in the same entry is
            // valid.
            string shield = "  shield:\n    action: Modify\n    prefab: ShieldWood\n    weight: 6\n    weapon:\n      skill: Juggling\n" +
                "    statusEffects:\n      equipped: Nope\n";
            using var game = new TestGame(("Items.yaml", rules + shield));

            Assert.True(game.Logged("Item addition 'same' has 'prefab' and 'clonedFrom' set to the same value (SwordIron)"));
            Assert.True(game.Logged("Item modification 'arrowMod' targets ArrowRuleTest, which is an item this mod adds"));
            // arrowMod is refused, so the arrow keeps the weight it was cloned with.
            Assert.Equal(0.1f, Shared("ArrowRuleTest").m_weight);
            Assert.True(game.Logged("ShieldWood uses the skill Juggling, which does not exist"));
            Assert.True(game.Logged("The equipped status effect 'Nope' referenced by ShieldWood could not be found"));
            SharedData shieldData = Shared("ShieldWood");
            // Only the bad fields are skipped: the weight becomes 6 while the skill stays Blocking
            // and no equip effect is set.
            Assert.Equal((6f, Skills.SkillType.Blocking), (shieldData.m_weight, shieldData.m_skillType));
            Assert.Null(shieldData.m_equipStatusEffect);

            game.Run("RM_Items_Reload");
            game.Run("RM_Items_Reload");
            // Each of the two reloads logs the same four entries, so reapplying does not pile
            // changes onto each other.
            Assert.Equal(2, game.Log.Count(line => line.Contains("Reloaded 4 item entry(s), 1 of which modify an existing item.")));
            game.Write("Items.yaml", rules);
            game.Run("RM_Items_Reload");
            // The shield entry is gone from the file, so the reload reverts the held shieldData to
            // its default weight of 4.
            Assert.Equal(4f, shieldData.m_weight);
        }

        [Fact]
        public void PrintAllWritesEntriesThatLoadBackUnchanged()
        {
            using var game = new TestGame(("Items.yaml", "itemAdditions:\n  shield:\n    action: Modify\n    prefab: ShieldWood\n    weight: 6\n"));
            string dumpPath = Path.Combine(game.ConfigDir, "ObjectDBItems.yaml");
            // The filter matches ShieldWood despite the different case and dumps only that item.
            game.Run("RM_Items_PrintAll shieldwood");
            Assert.True(game.Logged("Dumped 1 item(s) to " + dumpPath));
            // Without a filter every item is dumped, and SwordIron shows up as a Modify entry.
            game.Run("RM_Items_PrintAll");
            string dump = File.ReadAllText(dumpPath);
            Assert.Contains("  SwordIron:\n    action: Modify\n", dump);

            // The dump takes the place of Items.yaml: the shield keeps its weight from it, and nothing else changes.
            File.Delete(Path.Combine(game.ConfigDir, "Items.yaml"));
            // The dump is written back under another name and picked up by the reload, while
            // ObjectDBItems.yaml itself is left in place.
            game.Write("DumpItems.yaml", dump);
            game.Run("RM_Items_Reload");
            Assert.Equal(6f, Shared("ShieldWood").m_weight);
            game.Run("RM_Items_PrintAll");
            // A second dump that is byte for byte the same shows that loading the dump changed
            // nothing.
            Assert.Equal(dump, File.ReadAllText(dumpPath));
        }

        [Fact]
        public void DumpedTexturesLoadBackAsAnItemsIconAndTexture()
        {
            using var game = new TestGame(("Items.yaml", "itemAdditions:\n  blade:\n    action: Add\n    prefab: SwordTextureTest\n    clonedFrom: SwordIron\n    name: Painted\n"));
            game.Run("RM_Textures_Dump");
            // Without a prefab argument the command only prints its usage.
            Assert.True(game.Logged("Usage: RM_Textures_Dump <prefabName>"));

            game.Run("RM_Textures_Dump ArrowWood");
            string arrow = Path.Combine(game.ConfigDir, "Textures", "ArrowWood"), blade = Path.Combine(game.ConfigDir, "Textures", "SwordTextureTest");
            // One dump gives the info file, the material's main texture and the icon, each in the
            // prefab's own folder.
            Assert.Equal(new[] { "_dump_info.txt", "attach__0___MainTex.png", "icon_0.png" }, Directory.GetFiles(arrow).Select(Path.GetFileName).OrderBy(n => n));
            Directory.CreateDirectory(blade);
            // The icon is copied as icon.png into the clone's folder, and the material texture
            // keeps its dumped name.
            File.Copy(Path.Combine(arrow, "icon_0.png"), Path.Combine(blade, "icon.png"));
            File.Copy(Path.Combine(arrow, "attach__0___MainTex.png"), Path.Combine(blade, "attach__0___MainTex.png"));
            // SwordIron's material and texture are taken before the reload, so the texture given
            // to the clone can be shown not to leak into its source.
            Material ironMaterial = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponentsInChildren<Renderer>(true)[0].sharedMaterial;
            Texture ironTexture = ironMaterial.mainTexture;

            game.Run("RM_Items_Reload");
            game.Run("RM_Textures_Dump SwordTextureTest");
            // Dumping the clone returns the same bytes that were copied in, so its icon and
            // texture came from those files.
            Assert.Equal(File.ReadAllBytes(Path.Combine(arrow, "icon_0.png")), File.ReadAllBytes(Path.Combine(blade, "icon_0.png")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(arrow, "attach__0___MainTex.png")), File.ReadAllBytes(Path.Combine(blade, "attach__0___MainTex.png")));
            Assert.Same(ironTexture, ironMaterial.mainTexture);
        }
    }
}
