// Stand-in for the game's own content: a small vanilla-like set of items, pieces, stations, tools, recipes and status effects, built in code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Category = Piece.PieceCategory;
using ItemType = ItemDrop.ItemData.ItemType;
using SharedData = ItemDrop.ItemData.SharedData;

public static class VanillaContent
{
    public static readonly List<GameObject> Prefabs = new List<GameObject>(), Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    public static readonly List<PieceTable> PieceTables = new List<PieceTable>();
    static readonly Dictionary<string, GameObject> byName = new Dictionary<string, GameObject>();

    // Stand-in only: drops the content, so the next Load builds it afresh for the next test.
    public static void Clear()
    {
        foreach (GameObject prefab in Prefabs) Object.Destroy(prefab);
        foreach (PieceTable table in PieceTables) Object.Destroy(table.gameObject);
        foreach (Object asset in Recipes.Cast<Object>().Concat(StatusEffects)) Object.Destroy(asset);
        Prefabs.Clear(); Items.Clear(); Recipes.Clear(); StatusEffects.Clear(); PieceTables.Clear(); byName.Clear();
    }

    // Builds everything once; every prefab is an inactive GameObject.
    public static void Load()
    {
        if (Prefabs.Count > 0) return;
        Prefab("vfx_Place_wood", false);
        Prefab("bow_projectile", false).AddComponent<Projectile>();
        PieceTable hammer = Table("_HammerPieceTable"), hoe = Table("_HoePieceTable"), cultivator = Table("_CultivatorPieceTable");

        foreach (string name in new[] { "Wood", "Stone", "Resin", "Flint", "Coal", "LeatherScraps", "DeerHide" }) AddItem(name, ItemType.Material, 50);
        foreach (string name in new[] { "CopperOre", "TinOre", "IronScrap", "Copper", "Tin", "Bronze", "Iron", "RawMeat", "NeckTail" }) AddItem(name, ItemType.Material, 30);
        AddItem("MeadBaseTasty", ItemType.Material, 10);
        AddItem("MeadTasty", ItemType.Consumable, 10, 0.5f);
        Food(AddItem("CookedMeat", ItemType.Consumable, 20), 30f, 10f, 2f);
        Food(AddItem("NeckTailGrilled", ItemType.Consumable, 20), 25f, 8f, 2f);
        Food(AddItem("Mushroom", ItemType.Consumable, 50, 0.1f), 15f, 15f, 1f);

        SharedData sword = AddItem("SwordIron", ItemType.OneHandedWeapon, 1, 1.5f);
        Durable(sword, Skills.SkillType.Swords, 4, 200f);
        sword.m_damages.m_slash = 55f;
        sword.m_damagesPerLevel.m_slash = 6f;
        sword.m_attackForce = 40f;
        sword.m_blockPower = 15f;
        sword.m_deflectionForce = 20f;
        sword.m_attack = new Attack { m_attackAnimation = "swing_longsword", m_attackChainLevels = 3, m_attackStamina = 12f };
        sword.m_secondaryAttack = new Attack { m_attackAnimation = "sword_secondary", m_attackStamina = 30f, m_damageMultiplier = 3f };
        SharedData arrow = AddItem("ArrowWood", ItemType.Ammo, 100, 0.1f);
        arrow.m_skillType = Skills.SkillType.Bows;
        arrow.m_ammoType = "$ammo_arrows";
        arrow.m_damages.m_pierce = 22f;
        arrow.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = byName["bow_projectile"] };
        SharedData chest = AddItem("ArmorIronChest", ItemType.Chest, 1, 15f);
        Durable(chest, Skills.SkillType.None, 4, 1000f);
        chest.m_armor = 20f;
        chest.m_armorPerLevel = 2f;
        chest.m_movementModifier = -0.05f;
        SharedData shield = AddItem("ShieldWood", ItemType.Shield, 1, 4f);
        Durable(shield, Skills.SkillType.Blocking, 3, 200f);
        shield.m_blockPower = 10f;
        shield.m_blockPowerPerLevel = 5f;
        shield.m_deflectionForce = 20f;
        (string Tool, PieceTable Table)[] tools = { ("Hammer", hammer), ("Hoe", hoe), ("Cultivator", cultivator) };
        foreach ((string tool, PieceTable table) in tools) Durable(AddItem(tool, ItemType.Tool, 1, 2f), Skills.SkillType.None, 1, 100f).m_buildPieces = table;

        SE_Stats rested = Effect<SE_Stats>("Rested", 480f);
        rested.m_staminaRegenMultiplier = 1.5f;
        rested.m_raiseSkill = Skills.SkillType.All;
        rested.m_raiseSkillModifier = 0.5f;
        SE_Stats wet = Effect<SE_Stats>("Wet", 120f);
        wet.m_staminaRegenMultiplier = 0.85f;
        wet.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Weak });
        Effect<SE_Harpooned>("Harpooned", 0f).m_startMessage = "$se_harpooned_start";

        Station(AddPiece("piece_workbench", hammer, Category.Crafting, null, "Wood 10"));
        AddPiece("piece_workbench_ext1", hammer, Category.Crafting, "piece_workbench", "Wood 5, Flint 10").gameObject
            .AddComponent<StationExtension>().m_craftingStation = Get<CraftingStation>("piece_workbench");
        Station(AddPiece("forge", hammer, Category.Crafting, "piece_workbench", "Stone 4, Coal 4, Wood 10, Copper 6"));
        Container box = AddPiece("piece_chest_wood", hammer, Category.Furniture, "piece_workbench", "Wood 10").gameObject.AddComponent<Container>();
        box.m_name = "$piece_chestwood";
        box.m_width = 5;
        Piece pit = AddPiece("fire_pit", hammer, Category.Misc, null, "Stone 5, Wood 2");
        pit.m_comfort = 1;
        pit.m_comfortGroup = Piece.ComfortGroup.Fire;
        pit.gameObject.AddComponent<Fireplace>().m_fuelItem = Get<ItemDrop>("Wood");
        Piece wall = AddPiece("woodwall", hammer, Category.BuildingWorkbench, "piece_workbench", "Wood 2");
        for (int corner = 0; corner < 4; corner++)
        {
            var point = new GameObject("$hud_snappoint_corner") { tag = "snappoint" };
            point.SetActive(false);
            point.transform.SetParent(wall.transform, false);
            point.transform.localPosition = new Vector3(corner % 2 == 0 ? -1f : 1f, corner < 2 ? 0f : 2f, 0f);
        }
        foreach (string stand in new[] { "itemstand", "itemstandh" })
        {
            Piece piece = AddPiece(stand, hammer, Category.Furniture, "piece_workbench", "Wood 6");
            var attach = new GameObject("attach");
            attach.transform.SetParent(piece.transform, false);
            ItemStand itemStand = piece.gameObject.AddComponent<ItemStand>();
            itemStand.m_attachOther = attach.transform;
            if (stand == "itemstandh") itemStand.m_orientation.m_rotation = new Vector3(90f, 0f, 0f);
        }
        Smelter smelter = AddPiece("smelter", hammer, Category.Crafting, "piece_workbench", "Stone 50").gameObject.AddComponent<Smelter>();
        smelter.m_name = "$piece_smelter";
        smelter.m_fuelItem = Get<ItemDrop>("Coal");
        smelter.m_fuelPerProduct = 2;
        smelter.m_maxFuel = 20;
        foreach ((string from, string to) in new[] { ("CopperOre", "Copper"), ("TinOre", "Tin"), ("IronScrap", "Iron") })
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Get<ItemDrop>(from), m_to = Get<ItemDrop>(to) });
        CookingStation cooking = AddPiece("piece_cookingstation", hammer, Category.Crafting, null, "Wood 2").gameObject.AddComponent<CookingStation>();
        cooking.m_name = "$piece_cookingstation";
        cooking.m_overCookedItem = Get<ItemDrop>("Coal");
        foreach ((string from, string to, float time) in new[] { ("RawMeat", "CookedMeat", 25f), ("NeckTail", "NeckTailGrilled", 20f) })
            cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Get<ItemDrop>(from), m_to = Get<ItemDrop>(to), m_cookTime = time });
        Fermenter fermenter = AddPiece("fermenter", hammer, Category.Crafting, "forge", "Wood 30, Bronze 5, Resin 10").gameObject.AddComponent<Fermenter>();
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Get<ItemDrop>("MeadBaseTasty"), m_to = Get<ItemDrop>("MeadTasty"), m_producedItems = 6 });
        Incinerator incinerator = AddPiece("incinerator", hammer, Category.Crafting, "forge", "Stone 20, Iron 5").gameObject.AddComponent<Incinerator>();
        incinerator.m_defaultResult = Get<ItemDrop>("Coal");
        incinerator.m_conversions.Add(new Incinerator.IncineratorConversion
        {
            m_requirements = { new Incinerator.Requirement { m_resItem = Get<ItemDrop>("Wood"), m_amount = 2 }, new Incinerator.Requirement { m_resItem = Get<ItemDrop>("Resin"), m_amount = 2 } },
            m_result = Get<ItemDrop>("Coal"), m_priority = 1, m_requireOnlyOneIngredient = true
        });
        AddPiece("path", hoe, Category.Misc, null, "");
        AddPiece("cultivate", cultivator, Category.Misc, null, "");

        // World objects that are not pieces: a pickable that sits on the item layer and a tree stump.
        GameObject mushroom = Prefab("Pickable_Mushroom");
        Model(mushroom, "collider", Vector3.one * 0.3f, "item");
        mushroom.AddComponent<Pickable>().m_itemPrefab = byName["Mushroom"];
        GameObject stump = Prefab("stubbe");
        Model(stump, "model", new Vector3(1f, 0.5f, 1f), "static_solid");
        stump.AddComponent<HoverText>().m_text = "$prop_treestump";
        stump.AddComponent<DropOnDestroyed>();
        stump.AddComponent<StaticPhysics>();

        AddRecipe("SwordIron", "forge", 2, 1, "Wood 2, Iron 20/10, LeatherScraps 3/1");
        AddRecipe("ArmorIronChest", "forge", 2, 1, "Iron 20/5, DeerHide 2/1");
        AddRecipe("ShieldWood", "piece_workbench", 1, 1, "Wood 10/5, Resin 4/2");
        AddRecipe("ArrowWood", "piece_workbench", 1, 20, "Wood 8");
        AddRecipe("Hammer", null, 1, 1, "Wood 3, Stone 2");
        AddRecipe("Hoe", "piece_workbench", 1, 1, "Wood 5, Stone 2");
        AddRecipe("Cultivator", "forge", 1, 1, "Copper 5, Wood 5");
        AddRecipe("Bronze", "forge", 1, 1, "Copper 2, Tin 1");
    }

    static T Get<T>(string name) => byName[name].GetComponent<T>();

    static GameObject Prefab(string name, bool networked = true)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        if (networked) prefab.AddComponent<ZNetView>().m_persistent = true;
        Prefabs.Add(prefab);
        byName[name] = prefab;
        return prefab;
    }

    static PieceTable Table(string name)
    {
        var table = new GameObject(name);
        table.SetActive(false);
        PieceTables.Add(table.AddComponent<PieceTable>());
        return PieceTables[^1];
    }

    // An 8x8 checkerboard in a colour of its own for each name.
    static Texture2D Texture(string name)
    {
        int hash = name.GetStableHashCode();
        var color = new Color((hash & 255) / 255f, (hash >> 8 & 255) / 255f, (hash >> 16 & 255) / 255f);
        var texture = new Texture2D(8, 8) { name = name };
        for (int i = 0; i < 64; i++) texture.SetPixel(i % 8, i / 8, (i % 8 + i / 8) % 2 == 0 ? color : new Color(1f, 1f, 1f));
        texture.Apply();
        return texture;
    }

    static Sprite Icon(string name)
    {
        Sprite icon = Sprite.Create(Texture(name + "_icon"), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        return icon;
    }

    // A visible, solid part of the prefab: a box mesh with a textured material and a collider on the layer.
    static void Model(GameObject prefab, string child, Vector3 size, string layer)
    {
        var part = new GameObject(child) { layer = LayerMask.NameToLayer(layer) };
        part.transform.SetParent(prefab.transform, false);
        Vector3 center = Vector3.up * (size.y / 2f);
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = prefab.name, bounds = new Bounds(center, size) };
        var material = new Material(Shader.Find("Custom/Piece")) { name = prefab.name + "_mat" };
        material.mainTexture = Texture(prefab.name);
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        BoxCollider collider = part.AddComponent<BoxCollider>();
        collider.center = center;
        collider.size = size;
    }

    static SharedData AddItem(string name, ItemType type, int stack = 1, float weight = 1f)
    {
        GameObject prefab = Prefab(name);
        Model(prefab, "attach", Vector3.one * 0.5f, "item");
        SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        // Every name token here comes from lowercasing the prefab name, unlike the game, where
        // each item's token is set on its own and does not always follow its prefab name.
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_icons = new[] { Icon(name) };
        shared.m_skillType = Skills.SkillType.None;
        Items.Add(prefab);
        return shared;
    }

    static void Food(SharedData shared, float health, float stamina, float regen)
    {
        shared.m_food = health;
        shared.m_foodStamina = stamina;
        shared.m_foodRegen = regen;
        shared.m_foodBurnTime = 1200f;
    }

    static SharedData Durable(SharedData shared, Skills.SkillType skill, int maxQuality, float durability)
    {
        shared.m_skillType = skill;
        shared.m_maxQuality = maxQuality;
        shared.m_useDurability = true;
        shared.m_maxDurability = durability;
        return shared;
    }

    static T Effect<T>(string name, float ttl) where T : StatusEffect
    {
        var effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = "$se_" + name.ToLowerInvariant() + "_name";
        effect.m_tooltip = "$se_" + name.ToLowerInvariant() + "_tooltip";
        effect.m_icon = Icon(name);
        effect.m_ttl = ttl;
        StatusEffects.Add(effect);
        return effect;
    }

    // "Iron 20/10, Wood 2": each item with the amount that crafting takes and, after the slash, what each upgrade takes.
    static Piece.Requirement[] Cost(string cost) => cost.Split(", ", System.StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split(' ', '/')).Select(words =>
        new Piece.Requirement { m_resItem = Get<ItemDrop>(words[0]), m_amount = int.Parse(words[1]), m_amountPerLevel = words.Length > 2 ? int.Parse(words[2]) : 0 }).ToArray();

    static Piece AddPiece(string name, PieceTable table, Category category, string station, string cost)
    {
        GameObject prefab = Prefab(name);
        Model(prefab, "model", new Vector3(2f, 1f, 1f), "piece");
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = "$piece_" + name.Replace("piece_", "");
        piece.m_description = piece.m_name + "_description";
        piece.m_icon = Icon(name);
        piece.m_category = category;
        piece.m_craftingStation = station == null ? null : Get<CraftingStation>(station);
        piece.m_resources = Cost(cost);
        piece.m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = byName["vfx_Place_wood"] } };
        if (table.name == "_HammerPieceTable") prefab.AddComponent<WearNTear>();
        table.m_pieces.Add(prefab);
        return piece;
    }

    static void Station(Piece piece)
    {
        CraftingStation station = piece.gameObject.AddComponent<CraftingStation>();
        station.m_name = piece.m_name;
        station.m_icon = piece.m_icon;
        station.m_rangeBuild = 20f;
        station.m_extraRangePerLevel = 4f;
        var roof = new GameObject("roof");
        roof.transform.SetParent(piece.transform, false);
        roof.transform.localPosition = Vector3.up * 2f;
        station.m_roofCheckPoint = roof.transform;
    }

    static void AddRecipe(string item, string station, int level, int amount, string cost)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = Get<ItemDrop>(item);
        recipe.m_amount = amount;
        recipe.m_craftingStation = station == null ? null : Get<CraftingStation>(station);
        recipe.m_minStationLevel = level;
        recipe.m_resources = Cost(cost);
        Recipes.Add(recipe);
    }
}
