// Stand-in for the game's Terminal and its in-game Console, which run the commands mods add (Valheim can't be had here).
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    // What the terminal has printed, oldest first.
    public List<string> m_chatBuffer = new List<string>();

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine(text);
    }

    // Splits the line at spaces and runs the command its first word names, ignoring case, with the rest as arguments.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        ConsoleCommand command = CommandManager.Instance.CustomCommands.Find(c => string.Equals(c.Name, words[0], System.StringComparison.OrdinalIgnoreCase));
        if (command != null) command.Run(words[1..]);
        else if (!silentFail) AddString("Unknown command: " + words[0]);
    }
}

public class Console : Terminal
{
    static Console m_instance;
    public static Console instance => m_instance ? m_instance : m_instance = new GameObject("Console").AddComponent<Console>();

    public void Print(string text) => AddString(text);
}
