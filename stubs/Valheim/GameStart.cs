// Stand-in for the game's start sequence (Valheim can't be had here): the host and the tests call its steps in order.
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

public static class GameStart
{
    // The game's prefabs exist.
    public static void PrefabsAvailable()
    {
        VanillaContent.Load();
        PrefabManager.VanillaPrefabsAvailable();
    }

    // ObjectDB wakes with the game's items, recipes and status effects; Jotunn then adds the registered ones.
    public static void ObjectDBAwake()
    {
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        db.m_items.AddRange(VanillaContent.Items);
        db.m_recipes.AddRange(VanillaContent.Recipes);
        db.m_StatusEffects.AddRange(VanillaContent.StatusEffects);
        db.Awake();
        ItemManager.Instance.Register(db);
    }

    // The world loads: the network (single player is server and client at once), the scene with the game's
    // and the registered prefabs, the local player, and the custom pieces in their tables.
    public static void WorldStart()
    {
        new GameObject("_ZNet").AddComponent<ZNet>().Awake();
        ZNetScene scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(VanillaContent.Prefabs.Concat(PrefabManager.Instance.Prefabs.Values));
        scene.Awake();
        new GameObject("Player").AddComponent<Player>().Awake();
        PieceManager.Instance.Register();
    }

    // Stand-in only: drops the game's instances, the registered prefabs and what mods registered, for the next test.
    public static void Reset()
    {
        foreach (GameObject go in PrefabManager.Instance.Prefabs.Values) Object.Destroy(go);
        foreach (Component c in new Component[] { ObjectDB.instance, ZNetScene.instance, ZNet.instance, Player.m_localPlayer }) if (c) Object.Destroy(c.gameObject);
        ObjectDB.instance = null;
        ZNetScene.instance = null;
        ZNet.instance = null;
        Player.m_localPlayer = null;
        PrefabManager.Reset();
        ItemManager.Reset();
        PieceManager.Reset();
        CommandManager.Reset();
        NetworkManager.Reset();
        SynchronizationManager.Reset();
        LocalizationManager.Reset();
        Chainloader.PluginInfos.Clear();
        VanillaContent.Clear();
    }
}
