/*
 * Gives each test its own temporary game folder, writes the given configuration files into it,
 * starts the plug-in there and records every log line it receives while alive; disposing detaches
 * the listener and deletes the folder. Tests run one at a time, as the assembly attribute sets,
 * since they share the running game and its logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using RecipeManager.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecipeManager.Tests
{
    /// <summary>A game folder of its own, the plug-in started in it as the host example starts it, and the log lines.</summary>
    internal sealed class TestGame : ILogListener, IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rm-test-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();

        public TestGame(params (string Name, string Text)[] files)
        {
            lock (Logger.Listeners) Logger.Listeners.Add(this);
            // Files are written before Host.Start so the plug-in finds them while it starts.
            foreach (var (name, text) in files) Write(name, text);
            Host.Start(Folder);
        }

        public string ConfigDir => Path.Combine(Folder, "BepInEx", "config", "RecipeManager");

        public void Write(string name, string text)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, name), text);
        }

        public void Run(string line) => Host.Run(line);

        public bool Logged(string part) => Log.Exists(line => line.Contains(part));

        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.ToString());

        public void Dispose()
        {
            lock (Logger.Listeners) Logger.Listeners.Remove(this);
            // A folder that cannot be deleted is left behind instead of failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
