using BepInEx;
using UnityEngine;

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
            BepInEx.ThreadingHelper.Instance.StartCoroutine(ReloadWhenSettled());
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
}
