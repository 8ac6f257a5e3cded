/*
 * Checks the import of WackysDatabase files into RecipeManager configuration. The main test builds
 * a WackysDatabase folder holding an item with an icon, two recipes, a smelter piece, an effect, a
 * cached file and a creature, runs the import command and reads its report. It then copies the
 * output into the config folder and starts again to see each entry applied in the game. Smaller
 * tests pin down the importer's helpers: delete values, key numbering, requirement strings,
 * comparison with game values, and how the scanner classifies files by name and content.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RecipeManager.Common;
using RecipeManager.Common.DataObjects;
using RecipeManager.Example;
using RecipeManager.Importer;
using UnityEngine;
using Xunit;

namespace RecipeManager.Tests
{
    public class WackyImportTests
    {
        /// <summary>Writes a WackysDatabase file under root, in the keys the importer reads.</summary>
        private static void Wacky(string root, string name, string text)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static readonly Color Red = new Color(1f, 0f, 0f);

        /// <summary>
        /// The folder the import command reads when it is given no folder name.
        /// </summary>
        private static string Default(TestGame game) => Path.Combine(game.Folder, "BepInEx", "config", "wackysDatabase");

        private static Recipe RecipeFor(string item) => ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.name == item);

        [Fact]
        public void ImportWritesFilesAndReportThatLoadAndApply()
        {
            using var game = new TestGame();
            string root = Default(game);
            Wacky(root, "Items/Item_SwordWackyJob.yml", "name: SwordWackyJob\nclonePrefabName: SwordIron\nm_name: Wacky sword\nm_weight: 2.5\n" +
                "customIcon: wacky.png\nDamage:\n  Slash: 50\nSE_Equip:\n  EffectName: SE_WackyJob\nmaterial: shiny\ndamageModifiers:\n- Water:Resistant\n");
            var icon = new Texture2D(4, 4);
            // A solid red 4 by 4 icon, so a single pixel later shows whether the PNG reached the
            // item.
            for (int i = 0; i < 16; i++) icon.SetPixel(i % 4, i / 4, Red);
            Directory.CreateDirectory(Path.Combine(root, "Icons"));
            File.WriteAllBytes(Path.Combine(root, "Icons", "wacky.png"), icon.EncodeToPNG());
            // Iron:10:5 becomes 10 to craft and 5 per upgrade level; Wood:2 leaves the upgrade
            // amount at 1.
            Wacky(root, "Recipes/Recipe_SwordWackyJob.yml", "name: SwordWackyJob\ncraftingStation: forge\nminStationLevel: 2\nreqs:\n- Iron:10:5\n- Wood:2\n");
            Wacky(root, "Recipes/Recipe_Bronze.yml", "name: Bronze\namount: 3\nreqs:\n- Copper:3\n- Tin:1\n");
            // This smelter yields one piece entry and three conversion entries: the smelter's own
            // settings, adding Wood to Coal, and removing TinOre to Tin.
            Wacky(root, "Pieces/Piece_smelter.yml", "name: smelter\npiecehammer: Hammer\nm_name: Big smelter\nbuild:\n- Stone:40\n- Copper:2\n" +
                "wearNTearData:\n  damageModifiers:\n    m_nonPlayer: Resistant\n" +
                "smelterData:\n  maxOre: 20\n  fuelItem:\n    name: Wood\n  smelterConversion:\n  - FromName: Wood\n    ToName: Coal\n" +
                "  - FromName: TinOre\n    ToName: Tin\n    Remove: true\n");
            Wacky(root, "Effects/SE_WackyJob.yml", "Name: SE_WackyJob\nClonedSE: Rested\nStatus_m_name: Wacky rest\nTimeToLive: 60\nSeData:\n  m_healthRegenMultiplier: 2\n");
            // Cache files are skipped before counting, so they appear neither in the totals nor in
            // the report.
            Wacky(root, "Cache/Item_Cached.yml", "name: Cached\nm_weight: 1\n");
            Wacky(root, "Creatures/Creature_Troll.yml", "name: Troll\nmob_display_name: Troll\n");

            game.Run("RM_Import_WackyDB");
            // Six files are counted without the cached one, and only the creature is not
            // converted.
            Assert.True(game.Logged("Converted 5 of 6 WackysDatabase file(s): 2 recipe(s), 1 item(s), 1 piece(s), 3 conversion(s) and 1 status effect(s)."), string.Join("\n", game.Log));
            string output = Path.Combine(game.ConfigDir, "WackyImport");
            Assert.True(game.Logged("Written to " + output));
            string[] kinds = { "Recipes", "Items", "Pieces", "Conversions", "StatusEffects" };
            Assert.All(kinds, kind => Assert.True(File.Exists(Path.Combine(output, "Wacky_" + kind + ".yaml")), kind));
            string report = File.ReadAllText(Path.Combine(output, "ImportReport.txt"));
            Assert.Contains("Items: 1 file(s), 1 converted (1 of them partly), 0 not converted", report);
            Assert.Contains("Creatures: 1 file(s), 0 converted (0 of them partly), 1 not converted", report);
            Assert.Contains("Not converted: RecipeManager does not change creatures", report);
            // Fields with no RecipeManager counterpart are named in the report instead of being
            // written.
            Assert.Contains("material - visual changes are not part of RecipeManager", report);
            Assert.Contains("Written as wacky_piece_smelter (Modify) in Wacky_Pieces.yaml", report);
            Assert.DoesNotContain("Cached", report);
            // Water is dropped, so no resistance is left and the item keeps its own.
            Assert.DoesNotContain("resistances", File.ReadAllText(Path.Combine(output, "Wacky_Items.yaml")));

            // Moved into the RecipeManager folder, the files load and apply at the next start.
            foreach (string kind in kinds) File.Copy(Path.Combine(output, "Wacky_" + kind + ".yaml"), Path.Combine(game.ConfigDir, "Wacky_" + kind + ".yaml"));
            // The icon is written to Textures/<item name>/icon.png, and the restart loads it from
            // the same place under the config folder.
            Directory.CreateDirectory(Path.Combine(game.ConfigDir, "Textures", "SwordWackyJob"));
            File.Copy(Path.Combine(output, "Textures", "SwordWackyJob", "icon.png"), Path.Combine(game.ConfigDir, "Textures", "SwordWackyJob", "icon.png"));
            // A second start in the same folder loads the copied Wacky_ files together with the
            // rest of the configuration.
            Host.Start(game.Folder);
            Assert.False(game.Logged("error reading"), string.Join("\n", game.Log));

            // Keys read wacky_<kind>_<name>; they are sorted because the order of entries is not
            // what is tested.
            Assert.Equal(new[] { "wacky_recipe_Bronze", "wacky_recipe_SwordWackyJob" }, ValConfig.Recipes.ReadAll().Keys.OrderBy(k => k));
            Recipe sword = RecipeFor("SwordWackyJob");
            Assert.Equal(("forge", 2), (sword.m_craftingStation.name, sword.m_minStationLevel));
            Assert.Equal(new[] { ("Iron", 10, 5), ("Wood", 2, 1) }, sword.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)));
            Assert.Equal(3, RecipeFor("Bronze").m_amount);

            Assert.Equal(new[] { "wacky_item_SwordWackyJob" }, ValConfig.Items.ReadAll().Keys);
            var shared = ObjectDB.instance.GetItemPrefab("SwordWackyJob").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((2.5f, 50f, "SE_WackyJob"), (shared.m_weight, shared.m_damages.m_slash, shared.m_equipStatusEffect.name));
            // A red pixel shows the imported PNG became the item's icon.
            Assert.Equal(Red, shared.m_icons[0].texture.GetPixel(0, 0));

            Assert.Equal(new[] { "wacky_se_SE_WackyJob" }, ValConfig.StatusEffects.ReadAll().Keys);
            SE_Stats effect = Assert.IsType<SE_Stats>(StatusEffectUpdater.FindEffect("SE_WackyJob"));
            Assert.Equal((60f, 2f), (effect.m_ttl, effect.m_healthRegenMultiplier));

            // Here the smelter file gives three conversion keys: its own settings, the added
            // conversion and the removed one.
            Assert.Equal(new[] { "wacky_conversion_smelter", "wacky_conversion_smelter_add", "wacky_conversion_smelter_remove" }, ValConfig.Conversions.ReadAll().Keys);
            Smelter smelter = ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>();
            Assert.Equal((20, "Wood"), (smelter.m_maxOre, smelter.m_fuelItem.name));
            // The smelter's own ore conversions stay, Wood>Coal is added, and TinOre>Tin is gone
            // because its entry had Remove: true.
            Assert.Equal("CopperOre>Copper, IronScrap>Iron, Wood>Coal", string.Join(", ", smelter.m_conversion.Select(c => c.m_from.name + ">" + c.m_to.name)));

            PieceModification piece = Assert.Single(ValConfig.Pieces.ReadAll()).Value;
            Assert.Equal(("smelter", "Big smelter"), (piece.prefab, piece.PieceName));
            Piece smelterPiece = smelter.GetComponent<Piece>();
            Assert.Equal(new[] { ("Stone", 40), ("Copper", 2) }, smelterPiece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            // The damage modifier from wearNTearData reaches the piece's WearNTear.
            Assert.Equal(HitData.DamageModifier.Resistant, smelter.GetComponent<WearNTear>().m_damages.m_nonPlayer);
        }

        [Fact]
        public void AFolderThatDoesNotExistIsNamed()
        {
            using var game = new TestGame();
            game.Run("RM_Import_WackyDB nowhere");
            // A bare folder name resolves under BepInEx/config, and when no such folder exists the
            // import stops before writing any output.
            Assert.True(game.Logged("There is no folder " + Path.Combine(game.Folder, "BepInEx", "config", "nowhere") + "."));
            Assert.False(Directory.Exists(Path.Combine(game.ConfigDir, "WackyImport")));
        }

        /// <summary>
        /// Values are trimmed and compared without case; only a single dash or the word delete
        /// counts.
        /// </summary>
        [Theory]
        [InlineData("-", true)]
        [InlineData(" Delete ", true)]
        [InlineData("DELETE", true)]
        [InlineData(null, false)]
        [InlineData("", false)]
        [InlineData("deleted", false)]
        [InlineData("--", false)]
        public void IsDeleteTakesOnlyADashOrDelete(string value, bool delete) => Assert.Equal(delete, WackyImporter.IsDelete(value));

        [Fact]
        public void RulesOfKeysRequirementsAndComparisons()
        {
            using var game = new TestGame();
            // One importer serves the whole test, so NewKey remembers the keys it has handed out
            // across calls.
            var importer = new WackyImporter(game.Folder);

            // NewKey steps past keys already loaded and keys it handed out.
            Assert.Equal("wacky_item_Wood_2", importer.NewKey("item", "Wood", new[] { "wacky_item_Wood" }));
            // The loaded keys are the same as before, but _2 was already handed out, so the next
            // free suffix is _3.
            Assert.Equal("wacky_item_Wood_3", importer.NewKey("item", "Wood", new[] { "wacky_item_Wood" }));
            // Keys of another kind do not collide, so the recipe key needs no suffix.
            Assert.Equal("wacky_recipe_Wood", importer.NewKey("recipe", "Wood", new string[0]));

            // RecipeRequirement: prefab, amount, upgrade amount and refund.
            var result = new ImportReport.FileResult();
            Ingrediant Req(string text) => importer.RecipeRequirement(text, "reqs[0]", result);
            // Parts are split on colons: prefab, craft amount, upgrade amount, refund.
            Ingrediant full = Req("Wood:5:2:false");
            Assert.Equal(("Wood", (short)5, (short)2, false), (full.prefab, full.craftCost.Value, full.upgradeCost.Value, full.recover.Value));
            Ingrediant bare = Req(" Stone ");
            // Missing parts default to 1, 1 and true, and the prefab is trimmed.
            Assert.Equal(("Stone", (short)1, (short)1, true), (bare.prefab, bare.craftCost.Value, bare.upgradeCost.Value, bare.recover.Value));
            Assert.Null(Req("NoSuchItem:3"));
            // Blank text gives null without a warning, unlike an unknown item.
            Assert.Null(Req(" "));
            // A part that is not a whole number falls back to 1 with a warning.
            Assert.Equal((short)1, Req("Wood:x").craftCost);
            // With five parts the refund flag is ignored and true is used, as the third warning
            // explains.
            Assert.True(Req("Wood:1:1:false:9").recover);
            Assert.True(Req("Wood:1:1:maybe").recover);
            // Warnings keep the order of the calls and start with the path argument.
            Assert.Equal(new[] { "reqs[0]: no item named NoSuchItem exists in this game, WackysDatabase leaves it out too",
                "reqs[0]: 'x' is not a whole number, using 1",
                "reqs[0] says not to refund Wood, but WackysDatabase ignores that when a requirement has more than four parts and refunds it, so the import does too",
                "reqs[0]: 'maybe' is not true or false, using true" }, result.Warnings);

            // SameAsGame compares a value with the game's field of that name, with or without m_.
            var sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.m_shared;
            // A comma is accepted as the decimal separator, so 1,5 matches the weight 1.5.
            Assert.True(importer.SameAsGame(sword, "weight", "1,5"));
            Assert.False(importer.SameAsGame(sword, "m_weight", "2"));
            // Field names match without case, and 1.0 matches the stack size as a number.
            Assert.True(importer.SameAsGame(sword, "M_MAXSTACKSIZE", "1.0"));
            Assert.True(importer.SameAsGame(sword, "m_teleportable", "True"));
            Assert.True(importer.SameAsGame(sword, "m_itemType", "onehandedweapon"));
            Assert.True(importer.SameAsGame(sword, "m_name", "$item_swordiron"));
            // A delete value matches m_buildPieces, while a hammer name does not.
            Assert.True(importer.SameAsGame(sword, "m_buildPieces", "delete"));
            Assert.False(importer.SameAsGame(sword, "m_buildPieces", "Hammer"));
            // An unknown field never matches, and neither does a list value, even one holding the
            // same number.
            Assert.False(importer.SameAsGame(sword, "m_noSuchField", "1"));
            Assert.False(importer.SameAsGame(sword, "m_weight", new List<object> { "1.5" }));
            Smelter smelter = ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>();
            // A field holding a game object compares by that object's name, Coal.
            Assert.True(importer.SameAsGame(smelter, "fuelItem", "Coal"));
        }

        [Fact]
        public void ScannerClassifiesByNameAndFingerprintOutsideCache()
        {
            // Only the scanner runs, so a bare temporary folder is enough and no TestGame is
            // started.
            string root = Path.Combine(Path.GetTempPath(), "rm-wacky-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                // Items and status effects also need their fingerprint key, m_weight or
                // Status_m_name; Item_NoWeight and SE_Plain lack it and come out Unknown.
                Wacky(root, "item_Axe.yml", "m_weight: 1");
                Wacky(root, "Item_NoWeight.yml", "name: x");
                Wacky(root, "a/Recipe_Axe.YML", "reqs: []");
                Wacky(root, "Piece_Wall.yml", "piecehammer: Hammer");
                Wacky(root, "SE_Fast.yml", "Status_m_name: fast");
                Wacky(root, "SE_Plain.yml", "name: plain");
                Wacky(root, "Creature_Boar.yml", "mob_display_name: Boar");
                // Other kinds are told apart by the file name, or by the Materials folder.
                Wacky(root, "Pickable_Berry.yml", "itemPrefab: Raspberry");
                Wacky(root, "Treebase_Oak.yml", "treeHealth: 100");
                Wacky(root, "ArrowProjectile.yml", "m_weight: 1");
                Wacky(root, "FireAoe.yml", "x: 1");
                Wacky(root, "Materials/Shiny.yml", "x: 1");
                // The cached file and the .yaml file are left out of the result, while the
                // upper-case .YML file is kept.
                Wacky(root, "Cache/Item_Cached.yml", "m_weight: 1");
                Wacky(root, "Item_Yaml.yaml", "m_weight: 1");
                // Backslashes are turned into slashes so the expected paths hold on Windows too.
                var found = WackyFileScanner.Scan(root).Select(f => (f.RelativePath.Replace('\\', '/'), f.Type));
                // Assert.Equal compares in order: results come sorted by path without regard to
                // case, so a/ sorts before ArrowProjectile.
                Assert.Equal(new[]
                {
                    ("a/Recipe_Axe.YML", WackyType.Recipe), ("ArrowProjectile.yml", WackyType.Projectile), ("Creature_Boar.yml", WackyType.Creature),
                    ("FireAoe.yml", WackyType.Aoe), ("item_Axe.yml", WackyType.Item), ("Item_NoWeight.yml", WackyType.Unknown),
                    ("Materials/Shiny.yml", WackyType.Material), ("Pickable_Berry.yml", WackyType.Pickable), ("Piece_Wall.yml", WackyType.Piece),
                    ("SE_Fast.yml", WackyType.StatusEffect), ("SE_Plain.yml", WackyType.Unknown), ("Treebase_Oak.yml", WackyType.Treebase)
                }, found);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
