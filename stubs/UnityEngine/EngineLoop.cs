// Stand-in for Unity's player loop and coroutines (the engine can't be had here); the host pumps it with EngineLoop.Tick.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    // Stand-in only: the host calls Tick once per frame; Enqueue hands work to the main thread.
    public static class EngineLoop
    {
        /// <summary>
        /// Holds the started coroutines and the actions Tick drains each frame; WaitForSeconds
        /// counts real time rather than Unity's scaled time, and coroutines stop only when their
        /// owner is destroyed, not when its GameObject is deactivated as in Unity.
        /// </summary>
        static readonly List<Coroutine> running = new List<Coroutine>();
        static readonly ConcurrentQueue<Action> queued = new ConcurrentQueue<Action>();

        public static void Enqueue(Action action) => queued.Enqueue(action);

        // One frame: advances every running coroutine, then runs the actions queued so far.
        public static void Tick()
        {
            Coroutine[] now;
            lock (running) now = running.ToArray();
            foreach (Coroutine c in now) c.Step();
            lock (running) running.RemoveAll(c => c.done);
            for (int n = queued.Count; n > 0 && queued.TryDequeue(out Action action); n--)
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static Coroutine Start(IEnumerator routine, MonoBehaviour owner)
        {
            var c = new Coroutine(routine, owner);
            lock (running) running.Add(c);
            c.Step();
            return c;
        }
        internal static void Stop(Coroutine c) { if (c != null) c.done = true; }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal bool done;
        float resumeAt;
        Coroutine waitFor;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { stack.Push(routine); this.owner = owner; }

        // Runs the routine until it yields something that waits; a destroyed owner stops it.
        internal void Step()
        {
            while (!done)
            {
                if (owner is not null && !owner) { done = true; return; }
                if (Time.realtimeSinceStartup < resumeAt || waitFor != null && !waitFor.done) return;
                waitFor = null;
                IEnumerator top = stack.Peek();
                try
                {
                    if (!top.MoveNext()) { stack.Pop(); done = stack.Count == 0; continue; }
                }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                switch (top.Current)
                {
                    case WaitForSeconds w: resumeAt = Time.realtimeSinceStartup + w.seconds; return;
                    case WaitForSecondsRealtime w: resumeAt = Time.realtimeSinceStartup + w.waitTime; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    case Coroutine other: waitFor = other; return;
                    default: return;
                }
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Unlike Unity's, this moves on within a frame.
        /// </summary>
        public static float time => realtimeSinceStartup;
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
    }
}
