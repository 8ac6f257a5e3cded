// Stand-in for the game's Player with its inventory, the crafting panel, the camera and the world's global keys (Valheim can't be had here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public List<Food> m_foods = new List<Food>();
    public Inventory m_inventory = new Inventory();
    public float m_baseHP = 25f, m_baseStamina = 50f;
    public int m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    public PieceTable m_buildPieces;
    public CraftingStation m_currentStation;
    public Piece m_hoveringPiece;
    SEMan m_seman;

    public void Awake() => m_localPlayer = this;
    public SEMan GetSEMan() => m_seman ??= new SEMan();

    /// <summary>
    /// Every food is appended here with no check. The game lets a player have at most three foods
    /// at once and refuses one that is already eaten.
    /// </summary>
    public void EatFood(ItemDrop.ItemData item) =>
        m_foods.Add(new Food { m_item = item, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });

    // The player's health, stamina and eitr totals: the base values plus what the eaten foods give.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    // Whether the piece can be built here (a station of its kind in range and the resources), is known, or almost can.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation)
        {
            if (mode == RequirementMode.IsKnown || mode == RequirementMode.CanAlmostBuild)
            {
                if (!m_knownStations.ContainsKey(piece.m_craftingStation.m_name)) return false;
            }
            else if (!CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) &&
                     !(ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
                return false;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_resItem || requirement.m_amount <= 0) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(name)
                : mode == RequirementMode.CanAlmostBuild ? !m_inventory.HaveItem(name)
                : m_inventory.CountItems(name) < requirement.m_amount)
                return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, int qualityLevel)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement.m_resItem && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel))
                return false;
        return true;
    }

    // Whether the station the player works at can make the recipe at this quality.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (!required) return !m_currentStation || m_currentStation.m_showBasicRecipies;
        return m_currentStation && m_currentStation.m_name == required.m_name &&
               (!checkLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel));
    }

    public bool InPlaceMode() => m_buildPieces != null;
    public void SetPlaceMode(PieceTable buildPieces) => m_buildPieces = buildPieces;

    // The piece the camera looks at, on the layers the hammer reaches.
    Piece AimedPiece()
    {
        GameCamera camera = GameCamera.instance;
        return camera && Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 50f, m_removeRayMask)
            ? hit.collider.GetComponentInParent<Piece>() : null;
    }

    // Takes the aimed piece down; the resources it gives back go into the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = AimedPiece();
        if (!piece || !piece.m_canBeRemoved) return false;
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_recover && requirement.m_resItem) m_inventory.AddItem(requirement.m_resItem.gameObject, requirement.m_amount);
        Destroy(piece.gameObject);
        return true;
    }

    // Whether the aimed piece is one the tool in hand builds, to build another like it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyPiece()
    {
        Piece piece = AimedPiece();
        return piece && m_buildPieces && m_buildPieces.m_pieces.Exists(p => p && p.name == Utils.GetPrefabName(piece.gameObject));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTearHover() => m_hoveringPiece = InPlaceMode() ? AimedPiece() : null;
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// All of the amount goes into a single stack here, with no limit on stack size and no check of
    /// the inventory's grid for space. The game's inventory keeps both limits.
    /// </summary>
    public void AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData have = m_inventory.Find(i => i.m_shared.m_name == data.m_shared.m_name);
        if (have != null)
        {
            have.m_stack += amount;
            return;
        }
        have = data.Clone();
        have.m_stack = amount;
        have.m_dropPrefab = prefab;
        m_inventory.Add(have);
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name) => CountItems(name) > 0;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    // Stand-in for the panel: the recipe picked in it, the quality asked for, and whether its craft button is on.
    public Recipe m_selectedRecipe;
    public int m_selectedQuality = 1;
    public bool m_craftEnabled;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt) =>
        m_craftEnabled = m_selectedRecipe && player.HaveRequirements(m_selectedRecipe, m_selectedQuality) &&
                         player.RequiredCraftingStation(m_selectedRecipe, m_selectedQuality, true);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public void Awake() => instance = this;
}

public enum GlobalKeys { NoWorkbench }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}
