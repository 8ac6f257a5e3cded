using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace RecipeManager.Common
{
    /// <summary>
    /// One set of RecipeManager configuration files that is reloaded as a whole when one of them changes.
    /// </summary>
    internal abstract class ConfigChannel
    {
        /// <summary>Quiet time after the last change before the files are read.</summary>
        private const float SettleSeconds = 0.5f;

        private float lastChange;
        private bool reloadPending;

        /// <summary>Used in the log line when this channel's files change.</summary>
        public abstract string Label { get; }

        /// <summary>The end of the file names this channel's files use.</summary>
        public abstract string Suffix { get; }

        /// <summary>Whether a changed file name is one of this channel's.</summary>
        public abstract bool Matches(string fileName);

        /// <summary>Loads this channel's files from disk.</summary>
        public abstract void LoadFromDisk();

        /// <summary>Reads this channel's files from disk again.</summary>
        public abstract void ReloadFromDisk();

        /// <summary>Records a change to one of this channel's files, reloading once the changes stop.</summary>
        public void ScheduleReload()
        {
            // Each change moves the settle time forward. Only one coroutine waits at a time,
            // because reloadPending blocks a second one.
            lastChange = Time.realtimeSinceStartup;
            if (reloadPending)
            {
                return;
            }
            reloadPending = true;
            ThreadingHelper.Instance.StartCoroutine(ReloadWhenSettled());
        }

        private System.Collections.IEnumerator ReloadWhenSettled()
        {
            // For example, with changes at 0.0 and 0.3 seconds, the check at 0.5 sees only 0.2
            // seconds of quiet and waits again, so the reload happens at 1.0.
            while (Time.realtimeSinceStartup - lastChange < SettleSeconds)
            {
                yield return new WaitForSecondsRealtime(SettleSeconds);
            }
            // Cleared before reloading, so a change made during ReloadFromDisk schedules a new
            // reload.
            reloadPending = false;
            Logger.LogInfo($"A {Label} file changed, reloading the {Label} configuration.");
            ReloadFromDisk();
        }

        internal static bool IsServerInstance()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        internal static bool IsConnectedClient()
        {
            return ZNet.instance != null && !ZNet.instance.IsServer();
        }
    }

  /// <summary>
  /// Reads, merges, applies and synchronizes the entries of one kind of YAML file in the secondary config
  /// directory. Each file parses into TCollection, whose entries are merged by name into one dictionary
  /// of TEntry.
  /// </summary>
  internal class ConfigChannel<TCollection, TEntry> : ConfigChannel where TCollection : class
  {
    private readonly string label;
    private readonly string suffix;
    private readonly string[] excluded;
    private readonly string rpcName;
    private readonly Func<TCollection, Dictionary<string, TEntry>> entriesOf;
    private readonly Func<Dictionary<string, TEntry>, TCollection> wrap;
    /// <summary>
    /// The entries are stored outside this class. These two delegates read and replace that shared
    /// set.
    /// </summary>
    private readonly Func<Dictionary<string, TEntry>> getEntries;
    private readonly Action<Dictionary<string, TEntry>> setEntries;
    private readonly Action reapply;
    private CustomRPC rpc;

    public ConfigChannel(string label, string suffix, string[] excluded, string rpcName,
      Func<TCollection, Dictionary<string, TEntry>> entriesOf, Func<Dictionary<string, TEntry>, TCollection> wrap,
      Func<Dictionary<string, TEntry>> getEntries, Action<Dictionary<string, TEntry>> setEntries, Action reapply)
    {
      this.label = label;
      this.suffix = suffix;
      // A null exclusion list becomes empty, so Matches needs no null check.
      this.excluded = excluded ?? new string[0];
      this.rpcName = rpcName;
      this.entriesOf = entriesOf;
      this.wrap = wrap;
      this.getEntries = getEntries;
      this.setEntries = setEntries;
      this.reapply = reapply;
    }

    public override string Label => label;
    public override string Suffix => suffix;

    public override bool Matches(string fileName)
    {
      if (string.IsNullOrEmpty(fileName)) return false;
      // Directory.GetFiles yields full paths. The suffix and the exclusions are compared against
      // the bare file name only, ignoring case.
      fileName = Path.GetFileName(fileName);
      return fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
        && !excluded.Any(name => string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase));
    }

    //==================================================
    /// <summary>
    /// Every file in the secondary config directory that belongs to this channel, in a stable order so
    /// that the same file always wins over another with an entry of the same name.
    /// </summary>
    public List<string> FindFiles()
    {
      List<string> found = Directory.GetFiles(ValConfig.GetSecondaryConfigDirectoryPath())
        .Where(file => Matches(file)).ToList();
      // Directory.GetFiles returns no set order, so sorting by name is what decides which file
      // wins a name clash. For example, an entry in a.yaml is kept over the same name in B.yaml.
      found.Sort(StringComparer.OrdinalIgnoreCase);
      return found;
    }

    //==================================================
    /// <summary>
    /// Reads every file of the channel and merges their entries into one dictionary by name.
    /// </summary>
    public Dictionary<string, TEntry> ReadAll()
    {
      Dictionary<string, TEntry> merged = new Dictionary<string, TEntry>();
      Dictionary<string, string> definedIn = new Dictionary<string, string>();
      foreach (string file in FindFiles())
      {
        if (ValConfig.EnableDebugMode.Value) Logger.LogDebug("Loading " + label + " entries from " + file + ".");
        TCollection collection;
        try
        {
          string text = File.ReadAllText(file);
          WarnDuplicateNames(text, Path.GetFileName(file));
          collection = ValConfig.yamldeserializer.Deserialize<TCollection>(text);
        }
        catch (YamlException ex)
        {
          Logger.LogError($"There was an error reading {label} data from {file}, it will not be used. Line {ex.Start.Line}: {ex.Message}");
          continue;
        }
        catch (Exception ex)
        {
          Logger.LogError($"There was an error reading {label} data from {file}, it will not be used. Error: {ex}");
          continue;
        }
        Merge(collection, Path.GetFileName(file), merged, definedIn);
      }
      // The round-trip check runs only in debug mode, once for every merged entry.
      if (ValConfig.EnableDebugMode.Value) CheckRoundTrip(merged);
      return merged;
    }

    /// <summary>
    /// YamlDotNet quietly keeps only the last of two keys with the same name. Loads the text into a
    /// YamlStream, which does report duplicate keys, and names the file and the line. Anything else that
    /// is wrong is left to the deserializer.
    /// </summary>
    private void WarnDuplicateNames(string text, string source)
    {
      try
      {
        // The loaded stream is thrown away. This load only exists to surface duplicate keys before
        // the deserializer silently keeps the last one.
        new YamlStream().Load(new StringReader(text));
      }
      catch (YamlException ex) when (ex.Message.StartsWith("Duplicate key", StringComparison.Ordinal))
      {
        // The text after the "Duplicate key" prefix of the message is the offending key.
        Logger.LogWarning($"{source} uses the name {ex.Message.Substring("Duplicate key".Length).Trim()} twice (line {ex.Start.Line}), only the last one with that name is used. Rename one of them, or remove the extra line if it is the top level key.");
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Puts the entries of one collection into the merged dictionary. The first file containing a name
    /// wins.
    /// </summary>
    private void Merge(TCollection collection, string source, Dictionary<string, TEntry> merged,
      Dictionary<string, string> definedIn)
    {
      // An empty or comments-only file deserializes to null, which is treated like a file without
      // entries.
      Dictionary<string, TEntry> entries = collection == null ? null : entriesOf(collection);
      if (entries == null)
      {
        Logger.LogDebug(source + " has no " + label + " entries.");
        return;
      }
      foreach (KeyValuePair<string, TEntry> entry in entries)
      {
        if (entry.Value == null)
        {
          Logger.LogWarning($"The {label} entry '{entry.Key}' in {source} is empty, it will be skipped.");
          continue;
        }
        // Duplicate names across files are dropped, not overwritten, so the earlier file in sorted
        // order keeps its entry.
        if (definedIn.TryGetValue(entry.Key, out string previous))
        {
          Logger.LogWarning($"The {label} entry '{entry.Key}' in {source} is already defined in {previous}, only the first definition is used. Entry names have to be unique across every file.");
          continue;
        }
        // merged and definedIn always receive the same keys together, and skipped entries go into
        // neither, so Add cannot meet an existing key here.
        merged.Add(entry.Key, entry.Value);
        definedIn.Add(entry.Key, source);
      }
    }

    //==================================================
    /// <summary>
    /// Serializes each entry the way it is sent to clients, parses that text again into the entry class
    /// and serializes it again, warning when the two texts differ.
    /// </summary>
    private void CheckRoundTrip(Dictionary<string, TEntry> entries)
    {
      foreach (KeyValuePair<string, TEntry> entry in entries)
      {
        try
        {
          string first = ValConfig.syncSerializer.Serialize(entry.Value);
          // This parses with the same deserializer the client uses on the package, so a difference
          // here shows up on clients too.
          TEntry reloaded = ValConfig.yamldeserializer.Deserialize<TEntry>(first);
          string second = ValConfig.syncSerializer.Serialize(reloaded);
          if (first != second)
            Logger.LogWarning($"The {label} entry '{entry.Key}' would reach clients changed.\nSent:\n{first}\nReceived:\n{second}");
        }
        catch (Exception ex)
        {
          Logger.LogWarning($"Could not check how the {label} entry '{entry.Key}' reaches clients. Error: {ex.Message}");
        }
      }
    }

    //==================================================
    public override void LoadFromDisk()
    {
      setEntries(ReadAll());
      PatchManager.Refresh();
    }

    public override void ReloadFromDisk()
    {
      // While this game is a client connected to a server, the configuration received from that server
      // is kept instead of the local files.
      if (IsConnectedClient())
      {
        Logger.LogInfo("Not reloading the local " + label + " files, this game is connected to a server and uses its configuration. Change the files on the server instead.");
        return;
      }
      // Order matters here: the entries are stored first, then applied locally, then sent.
      // BuildPackage reads the stored entries, so peers get exactly what was just loaded.
      LoadFromDisk();
      Reapply();
      SendToPeers();
      int count = getEntries().Count;
      Logger.LogInfo($"Loaded {count} {label} entr{(count == 1 ? "y" : "ies")}.");
    }

    /// <summary>
    /// Puts the current entries onto the live DB, before the DB exists the next load of it takes them
    /// along.
    /// </summary>
    public void Reapply()
    {
      // Before the object DB exists nothing is applied here. The stored entries are picked up when
      // it loads.
      if (ObjectDB.instance == null)
      {
        Logger.LogDebug("The object DB does not exist yet, the " + label + " entries will be applied when it does.");
        return;
      }
      reapply();
    }

    //==================================================
    public void RegisterRpc()
    {
      rpc = NetworkManager.Instance.AddRPC(rpcName, OnServerReceive, OnClientReceive);
      // BuildPackage runs when a client joins, so a newly connected player gets the entries
      // current at that moment.
      SynchronizationManager.Instance.AddInitialSynchronization(rpc, BuildPackage);
    }

    public void SendToPeers()
    {
      // Only the server pushes configuration. rpc stays null until RegisterRpc has run.
      if (!IsServerInstance() || rpc == null) return;
      if (ZNet.instance.m_peers == null || ZNet.instance.m_peers.Count == 0) return;
      try
      {
        rpc.SendPackage(ZNet.instance.m_peers, BuildPackage());
        Logger.LogDebug($"Sent the {label} configuration to {ZNet.instance.m_peers.Count} client(s).");
      }
      catch (Exception ex)
      {
        Logger.LogError($"Error while sending the {label} configuration to clients: {ex}");
      }
    }

    private ZPackage BuildPackage()
    {
      ZPackage package = new ZPackage();
      package.Write(ValConfig.syncSerializer.Serialize(wrap(getEntries())));
      return package;
    }

    /// <summary>
    /// The server ignores any configuration a client sends it.
    /// </summary>
    private System.Collections.IEnumerator OnServerReceive(long sender, ZPackage package)
    {
      if (ValConfig.EnableDebugMode.Value)
        Logger.LogInfo("Server received a " + label + " configuration from a client, rejecting it since this is the server.");
      yield return null;
    }

    private System.Collections.IEnumerator OnClientReceive(long sender, ZPackage package)
    {
      // The server's entries replace the local set as a whole rather than being merged into it. A
      // fresh definedIn means only null entries get dropped.
      Dictionary<string, TEntry> received = new Dictionary<string, TEntry>();
      try
      {
        TCollection collection = ValConfig.yamldeserializer.Deserialize<TCollection>(package.ReadString());
        Merge(collection, "the server's configuration", received, new Dictionary<string, string>());
      }
      catch (Exception ex)
      {
        Logger.LogWarning("Received an invalid " + label + " configuration from the server, it was ignored. Error: " + ex.Message);
        // On a bad package the entries already in place stay untouched.
        yield break;
      }
      Logger.LogInfo($"Received {received.Count} {label} entr{(received.Count == 1 ? "y" : "ies")} from the server.");
      // The new entries have to be stored before Refresh and Reapply run, since both work from the
      // stored set.
      setEntries(received);
      PatchManager.Refresh();
      Reapply();
      yield return null;
    }

    //==================================================
    /// <summary>
    /// The current entries as the YAML text of one file of this channel.
    /// </summary>
    public string Serialize()
    {
      // This is the file form and uses yamlserializer, not the syncSerializer that is used for the
      // network.
      return ValConfig.yamlserializer.Serialize(wrap(getEntries()));
    }
  }
}
