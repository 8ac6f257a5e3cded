using System;
using System.Collections.Concurrent;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;

namespace RecipeManager.Example
{
    /// <summary>
    /// Starts the plug-in in the stand-in game, then runs each line of standard input as a console
    /// command, pumping the game's loop in between. Quits at the end of input.
    /// Usage: RecipeManager.Example [game folder] [--server port | --connect port]
    /// --server starts a dedicated server (headless) on that loopback port, --connect a client joining it.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int option = Array.FindIndex(args, a => a == "--server" || a == "--connect");
            GUIManager.Headless = option >= 0 && args[option] == "--server";
            Host.Start(args.Length > 0 && option != 0 ? args[0] : "game");
            if (GUIManager.Headless) ZNet.instance.StartServer(int.Parse(args[option + 1]));
            else if (option >= 0) ZNet.instance.Connect(int.Parse(args[option + 1]));
            BlockingCollection<string> lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out string line, 20) && line.Trim().Length > 0) Host.Run(line);
                EngineLoop.Tick();
            }
        }
    }
}
