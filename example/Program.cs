using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace RecipeManager.Example
{
    /// <summary>
    /// Starts the plug-in in the stand-in game, then runs each line of standard input as a console
    /// command, pumping the game's loop in between. Quits at the end of input.
    /// Usage: RecipeManager.Example [game folder]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.Start(args.Length > 0 ? args[0] : "game");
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
