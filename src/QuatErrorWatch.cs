/*
 * Watches the log for errors containing "unit length" and queues diagnostic samples for later
 * output. Each matching error may add a rate-limited context sample. The first three that carry a
 * stack trace add numbered stack samples; to get those traces, the watcher switches error traces
 * to script-only and restores the saved setting after the third capture. Flush drains the queue
 * into log lines, so it must be called regularly after Install.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// Tells the dragon diagnostics that the local player has spawned and
    /// the world is ready.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class DragonDiagnostics_OnSpawned_Patch
    {
        /// <summary>
        /// Runs after each call to Player.OnSpawned.
        /// </summary>
        static void Postfix()
        {
            DragonDiagnostics.OnWorldReady();
        }
    }

    /// <summary>
    /// Captures the call stack of the first few
    /// "Invalid input rotation, Rotation quaternions must be unit length"
    /// errors through a log callback. Samples are queued on the engine
    /// callback (never log from inside it) and written later by Flush.
    /// Each sample carries context: the dragon's state, how often the mount
    /// has seen a bad rotation, and what the player is doing.
    /// </summary>
    internal static class QuatErrorWatch
    {
        private const int MaxCaptures = 3;
        private const string NeedleText = "unit length";
        private const int MaxContextNotes = 10;

        private sealed class Sample
        {
            /// <summary>
            /// Index 0 marks a context sample, and 1 to MaxCaptures number the stack captures. Seen
            /// and Time hold the error count and the realtime when the sample was queued.
            /// </summary>
            public int Index;       // 0 = context sample
            public int Seen;
            public float Time;
            public string Stack;
            public string Context;
        }

        /// <summary>
        /// Gate guards Pending and the counters, which OnLog writes and which Flush and Rearm read
        /// or reset.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool installed;
        private static readonly List<Sample> Pending = new List<Sample>();
        private static bool stacksOn;
        private static StackTraceLogType previousStackType;
        private static int seen;
        private static int captured;
        private static int contextNotes;
        private static float nextContextNote;

        internal static bool Installed { get { return installed; } }
        internal static int Seen { get { return seen; } }
        internal static int Captured { get { return captured; } }

        internal static void Install()
        {
            // This guard keeps OnLog from being subscribed twice, which would queue every sample
            // twice.
            if (installed) return;
            installed = true;
            Application.logMessageReceived += OnLog;
            Debug.Log("[DragonLord][Diag] QUAT-WATCH installed (captures the call stack" +
                      " of the first " + MaxCaptures + " 'Rotation quaternions must be unit" +
                      " length' errors)");
        }

        internal static void Rearm()
        {
            lock (Gate)
            {
                // Only the capture count is reset. seen, the context-note budget and its timer are
                // kept, so context samples stay capped at MaxContextNotes per session.
                captured = 0;
                Debug.Log("[DragonLord][Diag] QUAT-WATCH re-armed (errors seen so far: " +
                          seen + ")");
            }
        }

        private static void OnLog(string condition, string stackTrace, LogType type)
        {
            // Error, Assert and Exception messages pass. Plain Debug.Log output, including this
            // class's own, is dropped here before the lock is taken.
            if (type == LogType.Log || type == LogType.Warning) return;
            if (condition == null || condition.IndexOf(NeedleText, StringComparison.Ordinal) < 0)
                return;

            lock (Gate)
            {
                seen++;

                // Every error may get a context sample, at most one per five
                // seconds and a bounded total.
                float realtime = Time.realtimeSinceStartup;
                // Example: errors at 0.0 s, 2.0 s and 5.1 s since startup queue context samples
                // for the first and third only, because the first moves nextContextNote to 5.0 s.
                if (contextNotes < MaxContextNotes && realtime >= nextContextNote)
                {
                    nextContextNote = realtime + 5f;
                    contextNotes++;
                    Pending.Add(new Sample
                    {
                        Index = 0,
                        Seen = seen,
                        Time = realtime,
                        Stack = string.IsNullOrEmpty(stackTrace)
                            ? "(none: raised by native code)" : stackTrace,
                        Context = Context(),
                    });
                }

                // Once three stacks are captured, only context samples continue, until Rearm.
                if (captured >= MaxCaptures) return;

                // Enable script stack traces for errors.
                if (!stacksOn)
                {
                    previousStackType = Application.GetStackTraceLogType(
                        LogType.Error);
                    Application.SetStackTraceLogType(LogType.Error,
                        StackTraceLogType.ScriptOnly);
                    stacksOn = true;
                }

                // An error without a trace, such as one raised before stacks were turned on, uses
                // no capture slot, so a later error can fill it.
                if (string.IsNullOrEmpty(stackTrace)) return;

                captured++;
                Pending.Add(new Sample
                {
                    Index = captured,
                    Seen = seen,
                    Time = Time.realtimeSinceStartup,
                    Stack = stackTrace,
                    Context = Context(),
                });

                // After the third capture, restore the saved setting. A later Rearm turns script
                // stacks back on at the next matching error, saving the setting again.
                if (captured >= MaxCaptures && stacksOn)
                {
                    Application.SetStackTraceLogType(LogType.Error, previousStackType);
                    stacksOn = false;
                }
            }
        }

        private static string Context()
        {
            // Any exception while reading game state becomes a short note, so the log callback
            // never throws.
            try
            {
                DragonLordMount m = DragonLordMount.Instance;
                Player p = Player.m_localPlayer;
                ItemDrop.ItemData weapon = p != null ? p.GetCurrentWeapon() : null;
                return "dragon=" + (m != null ? m.currentState.ToString() : "none") +
                       " mountBadRotations=" + DragonLordMount.BadRotationCount +
                       " breathFiring=" + (m != null && m.breath != null && m.breath.IsFiring) +
                       " playerAttached=" + (p != null && p.IsAttached()) +
                       " riding=" + (p != null && p.IsRiding()) +
                       " placing=" + (p != null && p.InPlaceMode()) +
                       " held=" + (weapon != null && weapon.m_shared != null
                            ? weapon.m_shared.m_name : "nothing") +
                       " radial=" + Hud.InRadial() +
                       " buildMenu=" + Hud.IsPieceSelectionVisible() +
                       " tuningWindow=" + DragonLordGUI.IsOpen;
            }
            catch (Exception e)
            {
                return "context failed: " + e.GetType().Name;
            }
        }

        internal static void Flush()
        {
            List<Sample> batch = null;
            // Take the queue out under the lock and log afterwards, which keeps the lock short
            // while OnLog may keep queuing.
            lock (Gate)
            {
                if (Pending.Count > 0)
                {
                    batch = new List<Sample>(Pending);
                    Pending.Clear();
                }
            }
            if (batch == null) return;
            for (int i = 0; i < batch.Count; i++)
            {
                // Flatten to one line: a stack "A\nB\n" becomes "A <- B <- ", then it is cut to
                // 1800 characters with "..." appended.
                string stack = batch[i].Stack
                    .Replace("\r", "")
                    .Replace("\n", " <- ");
                if (stack.Length > 1800)
                    stack = stack.Substring(0, 1800) + "...";
                Debug.Log("[DragonLord][Diag]" +
                          (batch[i].Index == 0
                              ? " QUAT-ERROR context"
                              : " QUAT-ERROR sample " + batch[i].Index + "/" + MaxCaptures) +
                          " errorsSeen=" + batch[i].Seen +
                          " t=" + batch[i].Time.ToString("0.0", CultureInfo.InvariantCulture) + "s" +
                          " context[" + batch[i].Context + "]" +
                          " stack: " + stack);
            }
        }
    }
}
