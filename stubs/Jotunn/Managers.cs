// Stand-in for Jotunn's smaller managers (commands, localization, GUI, render, skills), ConsoleCommand, ShaderHelper, Main and Logger (Jotunn can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    // Only named in a using alias by the plug-in.
    public static class Logger { }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; private set; } = new CommandManager();

        // The game's console runs these by name.
        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand command)
        {
            if (!CustomCommands.Any(c => string.Equals(c.Name, command.Name, StringComparison.OrdinalIgnoreCase))) CustomCommands.Add(command);
        }

        internal static void Reset() => Instance = new CommandManager();
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; private set; } = new LocalizationManager();
        readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
        internal static void Reset() => Instance = new LocalizationManager();
    }

    public static class GUIManager
    {
        // Stand-in only: a host running as a dedicated server sets this.
        public static bool Headless;
        public static bool IsHeadless() => Headless;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        // Nothing is drawn here: a model with something to draw gets a blank sprite.
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (!target || target.GetComponentsInChildren<Renderer>(true).Length == 0) return null;
            Sprite sprite = Sprite.Create(new Texture2D(128, 128), new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
            sprite.name = target.name;
            return sprite;
        }
    }

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        // Only skills that mods add are looked up here, and no mod in this host adds one.
        public Skills.SkillDef GetSkill(string identifier) => null;
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomLocalization
    {
        readonly Dictionary<string, string> translations = new Dictionary<string, string>();

        // The token is kept as given; the game looks words up without their "$".
        public void AddTranslation(ref string key, string value) => translations[key.TrimStart('$')] = value;
        public bool TryTranslate(string word, out string translation) => translations.TryGetValue(word.TrimStart('$'), out translation);
    }
}

namespace Jotunn.Utils
{
    public static class ShaderHelper
    {
        public static List<Renderer> GetRenderers(GameObject gameObject) => gameObject.GetComponentsInChildren<Renderer>(true).ToList();
    }
}
