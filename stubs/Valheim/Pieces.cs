// Stand-in for the game's build pieces, piece tables, crafting stations and the parts pieces are made of (Valheim can't be had here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { }

public interface Interactable { }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    [Flags] public enum UsageTagFlags { None = 0, Building = 1, Crafting = 2, Furniture = 4, Misc = 8 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_extraAmountOnlyOneIngredient, m_amountPerLevel = 1;
        public bool m_recover = true, m_upgraderResource;

        // Crafting takes m_amount; each upgrade to a quality level takes m_amountPerLevel for every level above the first.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true, m_canBeRemoved = true, m_groundPiece, m_groundOnly, m_waterPiece, m_noInWater, m_notOnWood, m_notOnFloor, m_onlyInTeleportArea, m_allowedInDungeons, m_clipGround, m_isUpgrade, m_allowedInDeepSnow, m_requireDeepSnow, m_canRockJade;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public float m_spaceRequirement;
    public List<Piece> m_blockingPieces = new List<Piece>();
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
            if (child.CompareTag("snappoint")) points.Add(child);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    // The stations standing in the world (Start adds, OnDestroy removes).
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f, m_rangeBuild = 10f, m_extraRangePerLevel, m_useDistance = 2f;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true, m_showBasicRecipies, m_canRepair = true;
    public Transform m_roofCheckPoint;

    public void Start() { if (!m_allStations.Contains(this)) m_allStations.Add(this); }
    public void OnDestroy() => m_allStations.Remove(this);

    // One level, plus one for each kind of extension in reach (each one where extensions stack).
    public int GetLevel(bool checkExtensions = true)
    {
        var kinds = new List<string>();
        foreach (StationExtension extension in StationExtension.m_allExtensions)
            if (checkExtensions && extension && extension.m_craftingStation && extension.m_craftingStation.m_name == m_name &&
                Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance &&
                (extension.m_stack || !kinds.Contains(Utils.GetPrefabName(extension.gameObject))))
                kinds.Add(Utils.GetPrefabName(extension.gameObject));
        return 1 + kinds.Count;
    }

    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);

    /// <summary>
    /// This stub gives only a bool and measures the full 3D distance. The game returns the station
    /// it found, or null, and compares the distance with the point moved to the station's height,
    /// so height makes no difference there.
    /// </summary>
    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Exists(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange());
}

public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack, m_continousConnection;

    public void Start() { if (!m_allExtensions.Contains(this)) m_allExtensions.Add(this); }
    public void OnDestroy() => m_allExtensions.Remove(this);
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_noRoofWear, m_noSupportWear, m_supports = true, m_triggerPrivateArea = true, m_burnable = true, m_ashDamageImmune, m_ashDamageResist, m_snowDamageImmune;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public float m_startFuel = 3f, m_maxFuel = 10f, m_secPerFuel = 3f, m_igniteInterval, m_igniteChance;
    public int m_igniteSpread;
    public bool m_infiniteFuel, m_canTurnOff, m_canRefill = true;
    public ItemDrop m_fuelItem;
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class OrientationSettings
    {
        public Vector3 m_position, m_rotation, m_scale = Vector3.one;
    }

    public Transform m_attachOther;
    // The way this stand holds an item, for every item type (the game keeps one per type).
    public OrientationSettings m_orientation = new OrientationSettings();

    public void GetOrientationSettings(ItemDrop.ItemData item, ref List<OrientationSettings> settings) => settings.Add(m_orientation);

    // The part of an item that a stand shows: its "attach" child.
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item.transform.Find("attach");
        return attach ? attach.gameObject : null;
    }

    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";
}

public class DropOnDestroyed : MonoBehaviour { }

public class StaticPhysics : MonoBehaviour { }

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => Array.Exists(m_effectPrefabs, e => e.m_enabled && e.m_prefab);
}
