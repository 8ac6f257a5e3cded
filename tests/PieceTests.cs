/*
 * Checks how Pieces.yaml entries change build pieces. Added pieces are cloned from a piece, from a
 * world object or from an item's model, and Modify moves pieces between tool tables and changes
 * their cost, health, category, snap points and required station level. Disable takes a piece off
 * its table. Emptying the file and reloading puts every moved piece back in its place with its old
 * values. World objects made buildable can be removed with a tool through the WorldPieceReach
 * patch. The tests reach into live game state: the pieces tables, a placed mushroom, camera and
 * player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace RecipeManager.Tests
{
    // Each test changes pieces no other test changes: the plug-in keeps what it moved by name for the whole run.
    public class PieceTests : IDisposable
    {
        // The plug-in keeps the world objects it made pieces for the whole run: forget them, so later tests start with the patch off.
        public void Dispose()
        {
            ((IDictionary)typeof(WorldPieces).GetField("OnItemLayer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // The refresh runs after the map is cleared, so it sees no world pieces left.
            Common.PatchManager.Refresh();
        }

        static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name);
        static Piece PieceOf(string name) => Prefab(name).GetComponent<Piece>();
        /// <summary>
        /// Returns the tool's live pieces list, so a list taken once shows later reload changes.
        /// </summary>
        static List<GameObject> Table(string tool) => Prefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        /// <summary>
        /// Formats each requirement as "item amount", joined in list order.
        /// </summary>
        static string Cost(string name) => string.Join(", ", PieceOf(name).m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));

        [Fact]
        public void EntriesApplyAndAReloadWithoutThemPutsThePiecesBack()
        {
            // t1_chest clones the wooden chest with a new name and width 8, and t1_display builds
            // a piece from the SwordIron item.
            const string adds = "pieceModifications:\n" +
                                "  t1_chest:\n    action: Add\n    prefab: t1_chest\n    clonedFrom: piece_chest_wood\n    pieceName: Big chest\n    container:\n      width: 8\n" +
                                "  t1_display:\n    action: Add\n    prefab: t1_display\n    fromItem: SwordIron\n";
            // woodwall moves to the hoe with a Stone cost and 500 health, and fire_pit is
            // disabled.
            const string changes = "  t1_wall:\n    action: Modify\n    prefab: woodwall\n    pieceTable: hoe\n    requirements:\n      - prefab: Stone\n        amount: 3\n    wearNTear:\n      health: 500\n" +
                                   "  t1_nofire:\n    action: Disable\n    prefab: fire_pit\n";
            using var game = new TestGame(("Pieces.yaml", adds + changes));
            List<GameObject> hammer = Table("Hammer");
            Assert.Contains(Prefab("t1_chest"), hammer);
            Assert.Contains(Prefab("t1_display"), hammer);
            Assert.Equal("$rm_piece_t1_chest", PieceOf("t1_chest").m_name);
            Assert.True(LocalizationManager.Instance.GetLocalization().TryTranslate("$rm_piece_t1_chest", out string shown) && shown == "Big chest");
            Assert.Equal(8, Prefab("t1_chest").GetComponent<Container>().m_width);
            // The source chest keeps its width of 5, so the clone has its own Container values.
            Assert.Equal(5, Prefab("piece_chest_wood").GetComponent<Container>().m_width);
            // A fromItem piece carries the item's model under attach and costs one of that item.
            Assert.NotNull(Prefab("t1_display").transform.Find("attach/SwordIron"));
            Assert.Equal("SwordIron 1", Cost("t1_display"));

            // The change entries are checked after a reload of the same file, so they must also
            // hold when applied a second time.
            game.Run("RM_Pieces_Reload");
            Assert.DoesNotContain(Prefab("woodwall"), hammer);
            // woodwall appears on the hoe exactly once.
            Assert.Single(Table("Hoe"), Prefab("woodwall"));
            Assert.Equal("Stone 3", Cost("woodwall"));
            Assert.Equal(500f, Prefab("woodwall").GetComponent<WearNTear>().m_health);
            Assert.DoesNotContain(Prefab("fire_pit"), hammer);

            game.Write("Pieces.yaml", adds);
            game.Run("RM_Pieces_Reload");
            // With only the adds left, woodwall and fire_pit return to their original places among
            // the first six hammer pieces.
            Assert.Equal(new[] { "piece_workbench", "piece_workbench_ext1", "forge", "piece_chest_wood", "fire_pit", "woodwall" }, hammer.Take(6).Select(p => p.name));
            Assert.DoesNotContain(Prefab("woodwall"), Table("Hoe"));
            Assert.Equal("Wood 2", Cost("woodwall"));
            // Cost and health go back to Wood 2 and 100.
            Assert.Equal(100f, Prefab("woodwall").GetComponent<WearNTear>().m_health);
            Assert.Contains(Prefab("t1_chest"), hammer);
        }

        [Fact]
        public void SnapPointsComeFromTheModelAndWhatIsMissingIsNamed()
        {
            // Every field here is meant to be partly wrong: an unknown category name, an unknown
            // station, an unknown ingredient, a point with an unreadable position, and an entry
            // for a missing prefab.
            using var game = new TestGame(("Pieces.yaml", "pieceModifications:\n" +
                "  t2_forge:\n    action: Modify\n    prefab: forge\n    pieceCategory: Rune stones\n    requiredToPlaceCraftingStation: no_such_bench\n" +
                "    requirements:\n      - prefab: Unobtainium\n        amount: 1\n      - prefab: Stone\n        amount: 4\n" +
                "    snapPoints:\n      generate: Ends\n      points:\n        - name: top\n          position: 0, 2, 0\n        - position: nowhere\n" +
                "  t2_ghost:\n    action: Modify\n    prefab: no_such_piece\n"));
            var points = new List<Transform>();
            PieceOf("forge").GetSnapPoints(points);
            // Ends gives two points at x −1 and +1 at height 0.5, named from the game's end-point
            // token with a number, followed by the named point top; the point at 'nowhere' is left
            // out.
            Assert.Equal(new[] { "$hud_snappoint_end 1 (-1.0, 0.5, 0.0)", "$hud_snappoint_end 2 (1.0, 0.5, 0.0)", "top (0.0, 2.0, 0.0)" },
                points.Select(p => $"{p.name} ({p.localPosition.x:0.0}, {p.localPosition.y:0.0}, {p.localPosition.z:0.0})"));
            Assert.Equal("Stone 4", Cost("forge"));
            Assert.Equal("piece_workbench", PieceOf("forge").m_craftingStation.name);
            // An unknown category name gets a value past the built-in ones.
            Assert.True(PieceOf("forge").m_category > Piece.PieceCategory.Max);
            // Each skipped name must appear in some log line.
            foreach (string missing in new[] { "no_such_bench", "Unobtainium", "'nowhere'", "no_such_piece, which does not exist" })
                Assert.True(game.Logged(missing), missing);

            game.Write("Pieces.yaml", "pieceModifications: {}\n");
            game.Run("RM_Pieces_Reload");
            points.Clear();
            PieceOf("forge").GetSnapPoints(points);
            // Reverting removes all the snap points the entry added and restores the Crafting
            // category.
            Assert.Empty(points);
            Assert.Equal(Piece.PieceCategory.Crafting, PieceOf("forge").m_category);
        }

        [Fact]
        public void WorldObjectsBecomeBuildableAndTheHammerReachesThoseOnTheItemLayer()
        {
            using var game = new TestGame(("Pieces.yaml", "pieceModifications:\n" +
                "  t3_stump:\n    action: Modify\n    prefab: stubbe\n    pieceTable: Hammer\n" +
                "  t3_stump_copy:\n    action: Add\n    prefab: t3_stump_copy\n    clonedFrom: stubbe\n" +
                "  t3_mushroom:\n    action: Modify\n    prefab: Pickable_Mushroom\n    pieceTable: Cultivator\n    requirements:\n      - prefab: Mushroom\n        amount: 1\n"));
            Assert.Contains(Prefab("stubbe"), Table("Hammer"));
            // stubbe has no icon of its own, so the one it is given is named after the prefab.
            Assert.Equal("stubbe", PieceOf("stubbe").m_icon.name);
            Assert.Contains(Prefab("t3_stump_copy"), Table("Hammer"));
            Assert.Equal("$prop_treestump", PieceOf("t3_stump_copy").m_name);
            // The clone shows no DropOnDestroyed, while its display name stays the tree stump
            // token.
            Assert.Null(Prefab("t3_stump_copy").GetComponent<DropOnDestroyed>());
            // The mushroom's icon is named after its Mushroom requirement.
            Assert.Equal("Mushroom", PieceOf("Pickable_Mushroom").m_icon.name);
            game.Run("RM_Patches");
            Assert.True(game.Logged("WorldPieceReach: on.") && game.Logged("Used by: t3_mushroom"));

            GameObject mushroom = Object.Instantiate(Prefab("Pickable_Mushroom"));
            // The camera sits 2 m from the mushroom on z and 0.15 m up, which places it within
            // reach.
            mushroom.SetActive(true);
            mushroom.transform.position = new Vector3(37f, 0f, 53f);
            // Awake is called by hand, so GameCamera.instance exists for the next line.
            new GameObject("camera").AddComponent<GameCamera>().Awake();
            GameCamera.instance.transform.position = new Vector3(37f, 0.15f, 51f);
            Player player = Player.m_localPlayer;
            player.SetPlaceMode(Prefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
            // Removal with the Cultivator works on the placed mushroom, which Unity then treats as
            // destroyed, and the player gets its one Mushroom back.
            Assert.True(player.RemovePiece());
            Assert.False(mushroom);
            Assert.Equal(1, player.m_inventory.CountItems("$item_mushroom"));
            // The player's remove ray mask does not include the item layer afterwards.
            Assert.Equal(0, player.m_removeRayMask & LayerMask.GetMask("item"));
        }

        [Fact]
        public void MinStationLevelNeedsTheStationUpgraded()
        {
            // minStationLevel 2 makes the smelter need a workbench at level 2.
            using var game = new TestGame(("Pieces.yaml", "pieceModifications:\n  t4_smelter:\n    action: Modify\n    prefab: smelter\n    minStationLevel: 2\n"));
            Player player = Player.m_localPlayer;
            // The player stands 2 to 3 m from the stations placed below.
            player.transform.position = new Vector3(500f, 0f, 0f);
            player.m_inventory.AddItem(Prefab("Stone"), 50);
            var placed = new List<GameObject>();
            void Place(string name, float x)
            {
                GameObject go = Object.Instantiate(Prefab(name), new Vector3(x, 0f, 0f), Quaternion.identity);
                go.SetActive(true);
                // Start is called by hand on the placed station and extension so they register as
                // they would in the game.
                go.GetComponent<CraftingStation>()?.Start();
                go.GetComponent<StationExtension>()?.Start();
                placed.Add(go);
            }
            Piece smelter = PieceOf("smelter");
            Place("piece_workbench", 502f);
            // A bare workbench is level 1, which is too low for the smelter.
            Assert.False(player.HaveRequirements(smelter, Player.RequirementMode.CanBuild));
            Place("piece_workbench_ext1", 503f);
            // The extension raises the workbench to level 2.
            Assert.True(player.HaveRequirements(smelter, Player.RequirementMode.CanBuild));
            // Stone must be a known material so that the IsKnown check depends on the known
            // station level alone.
            player.m_knownMaterial.Add("$item_stone");
            player.m_knownStations["$piece_workbench"] = 1;
            Assert.False(player.HaveRequirements(smelter, Player.RequirementMode.IsKnown));
            player.m_knownStations["$piece_workbench"] = 2;
            Assert.True(player.HaveRequirements(smelter, Player.RequirementMode.IsKnown));
            // The stations are destroyed so later tests do not find them near the player.
            placed.ForEach(Object.Destroy);
        }
    }
}
