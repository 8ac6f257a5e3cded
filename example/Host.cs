using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace RecipeManager.Example
{
    /// <summary>
    /// The game's part of a run: lays out the game folder, loads the plug-in as BepInEx does and runs
    /// the game's start in order.
    /// </summary>
    public static class Host
    {
        public static BaseUnityPlugin Start(string folder)
        {
            GameStart.Reset();
            Paths.ConfigPath = Path.Combine(Path.GetFullPath(folder), "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            // BepInEx finds the class marked as a plug-in, adds it to its manager object and wakes it.
            Assembly assembly = Assembly.Load("RecipeManager");
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            GameObject manager = new GameObject("BepInEx_Manager");
            BaseUnityPlugin plugin = (BaseUnityPlugin)manager.AddComponent(type);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(plugin, null);

            GameStart.PrefabsAvailable();
            GameStart.ObjectDBAwake();
            GameStart.WorldStart();
            return plugin;
        }

        /// <summary>Runs one console line as the game's console does.</summary>
        public static void Run(string line)
        {
            global::Console.instance.TryRunCommand(line);
            EngineLoop.Tick();
        }
    }
}
