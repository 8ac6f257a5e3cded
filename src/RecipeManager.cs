using System.IO;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using RecipeManager.Common;
using RecipeManager.Patches;

namespace RecipeManager
{
    /// <summary>
    /// The plug-in's start: binds the settings, reads every kind of file, registers the commands and
    /// patch features, and applies each kind when the game's data is ready.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    internal class RecipeManager : BaseUnityPlugin
    {
        public const string PluginGUID = "BralaDex.RecipeManager";
        public const string PluginName = "RecipeManager";
        public const string PluginVersion = "1.0.0";

        public static ManualLogSource Log;

        private FileSystemWatcher watcher;

        public void Awake()
        {
            Log = Logger;
            ValConfig.Load(Config);
            Directory.CreateDirectory(ValConfig.GetSecondaryConfigDirectoryPath());
            foreach (ConfigChannel channel in ValConfig.Channels) channel.LoadFromDisk();

            CommandManager.Instance.AddConsoleCommand(new RecipeReloadCommand());
            CommandManager.Instance.AddConsoleCommand(new RecipeUnapplyCommand());
            CommandManager.Instance.AddConsoleCommand(new RecipePrintCommand());
            CommandManager.Instance.AddConsoleCommand(new ItemReloadCommand());
            CommandManager.Instance.AddConsoleCommand(new ItemPrintCommand());
            CommandManager.Instance.AddConsoleCommand(new TextureDumpCommand());
            CommandManager.Instance.AddConsoleCommand(new WackyImportCommand());
            CommandManager.Instance.AddConsoleCommand(new PieceReloadCommand());
            CommandManager.Instance.AddConsoleCommand(new StatusEffectReloadCommand());
            CommandManager.Instance.AddConsoleCommand(new StatusEffectPrintCommand());
            CommandManager.Instance.AddConsoleCommand(new PatchesCommand());

            PatchManager.Register(StatusEffectStatBonus.Feature);
            PatchManager.Register(WorldPieceReach.Feature);
            PatchManager.Register(SmelterOutputAmount.Feature);
            PatchManager.Register(PieceStationLevel.Feature);
            PatchManager.Register(RecipeStationLevelCap.Feature);
            PatchManager.Register(RecipeUpgradeCosts.Feature);
            PatchManager.Refresh();

            ValConfig.Recipes.RegisterRpc();
            ValConfig.Items.RegisterRpc();
            ValConfig.Pieces.RegisterRpc();
            ValConfig.Conversions.RegisterRpc();
            ValConfig.StatusEffects.RegisterRpc();

            // New items are cloned once the game's prefabs exist and before the ObjectDB takes them in.
            PrefabManager.OnVanillaPrefabsAvailable += ItemUpdater.CreateCustomItems;
            PrefabManager.OnVanillaPrefabsAvailable += PieceCreator.CreateCustomPieces;
            ItemManager.OnItemsRegistered += OnObjectDBReady;
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;

            // A created, changed, renamed or deleted file in the top folder reloads its kind once the changes settle.
            watcher = new FileSystemWatcher(ValConfig.GetSecondaryConfigDirectoryPath());
            watcher.Created += OnConfigFileChanged;
            watcher.Changed += OnConfigFileChanged;
            watcher.Renamed += OnConfigFileChanged;
            watcher.Deleted += OnConfigFileChanged;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>Runs on the watcher's thread: hands the file to the kinds that take it on the game's main thread.</summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            ThreadingHelper.Instance.StartSyncInvoke(() =>
            {
                // A watcher of an earlier start's folder (the host's or a test's game) is left alone.
                if (watcher.Path != ValConfig.GetSecondaryConfigDirectoryPath()) return;
                foreach (ConfigChannel channel in ValConfig.Channels)
                    if (channel.Matches(e.Name) || e is RenamedEventArgs renamed && channel.Matches(renamed.OldName)) channel.ScheduleReload();
            });
        }

        private static void OnObjectDBReady()
        {
            StatusEffectUpdater.Reapply();
            ItemUpdater.ApplyItemModifications();
            ItemUpdater.ResolveDeferredReferences();
            RecipeUpdater.Reapply();
        }

        private static void OnPiecesRegistered()
        {
            PieceUpdater.Reapply();
            ConversionUpdater.Reapply();
        }
    }
}
