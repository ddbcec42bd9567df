using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using ShivMod.Modules.Config;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    // A switchable tool for finding what a cast keeps running after the skill
    // button is released. It reports each cast once, so the FPS drop can be tied
    // to what each one costs.
    public static class ShivPerf
    {
        private static ConfigEntry<bool> enabled;
        private static bool probeStarted;

        /// <summary>
        /// The log is off until Init has bound the entry, so every call before Init costs one null
        /// check and records nothing.
        /// </summary>
        public static bool Enabled => enabled != null && enabled.Value;

        public static void Init()
        {
            // Binding twice would fail or duplicate the entry, so a second Init keeps the first
            // binding.
            if (enabled != null) return;
            enabled = MyConfig.Bind(
                "Shiv Debug",
                "Performance log",
                false,
                "After each Slice and Dice, write one line to the BepInEx log with the frame times and how long Shiv's effects took (to find the FPS drop). Turn off once it is fixed.");
        }

        // How long each piece of the cast has taken in total, by name.
        private static readonly Dictionary<string, long> ticks = new Dictionary<string, long>();

        // How often each piece ran, by name.
        private static readonly Dictionary<string, int> calls = new Dictionary<string, int>();

        // How long each piece took on the frame being drawn, so the frame that missed
        // can name what it did.
        private static readonly Dictionary<string, long> frameTicks = new Dictionary<string, long>();

        // Counts how long one piece takes and adds it to the totals of the cast in
        // progress. It costs two Stopwatch reads, so it is left out entirely when
        // the log is switched off.
        public struct Scope : System.IDisposable
        {
            private readonly string name;
            private readonly long start;

            public Scope(string name)
            {
                this.name = name;
                // A null name marks the disabled scope: no timestamp is read here and Dispose
                // returns at once, so a disabled Time call allocates nothing.
                start = name != null ? Stopwatch.GetTimestamp() : 0;
            }

            public void Dispose()
            {
                if (name == null) return;
                // Stopwatch ticks, not milliseconds; readers divide by Stopwatch.Frequency.
                long took = Stopwatch.GetTimestamp() - start;
                ticks.TryGetValue(name, out long total);
                ticks[name] = total + took;
                frameTicks.TryGetValue(name, out long frame);
                // frameTicks is cleared by the probe every Update, so this total covers only the
                // current frame.
                frameTicks[name] = frame + took;
                calls.TryGetValue(name, out int count);
                calls[name] = count + 1;
            }
        }

        public static Scope Time(string name)
        {
            if (!Enabled) return new Scope(null);
            // The probe is created on the first timed piece, so frames are already being sampled
            // for the baseline before the first cast opens a window.
            if (!probeStarted)
            {
                probeStarted = true;
                Probe.Ensure();
            }
            return new Scope(name);
        }

        // A cast that lands while a window is already being watched is added to it,
        // so the report names every cast that fed it rather than only the first.
        public static void MarkCast(string what)
        {
            if (!Enabled) return;
            Probe.Ensure().Open(what);
        }

        // Adds a cast's extra effect (Fenestra, for instance) to the window that is
        // already being watched.
        public static void Label(string extra)
        {
            if (!Enabled) return;
            Probe.Ensure().Append(extra);
        }

        // Watches the unscaled frame time over the five seconds after a cast and says
        // how that compares to the five seconds before, then what the cast itself cost
        // while it ran. Sitting on its own component means it runs regardless of what
        // the skill does afterwards, and keeps running if the method that started it
        // is disposed of early.
        private sealed class Probe : MonoBehaviour
        {
            private static Probe instance;
            private const float Window = 5f;

            // The frame times of the last 5 s before a cast.
            private readonly Queue<float> recent = new Queue<float>();
            /// <summary>
            /// Frame times since the window opened; cleared on each Open.
            /// </summary>
            private readonly List<float> frames = new List<float>();
            /// <summary>
            /// Snapshots of the running totals when the window opened; the report subtracts them,
            /// so totals from earlier casts never leak in.
            /// </summary>
            private readonly Dictionary<string, long> startTicks = new Dictionary<string, long>();
            private readonly Dictionary<string, int> startCalls = new Dictionary<string, int>();
            private string label;
            private string worstFrame = "";
            /// <summary>
            /// Negative means no window is open; Open, Update and Append all test this sign.
            /// </summary>
            private float openedAt = -1f;
            private float recentSum;
            private float baseline;
            private int gcAtOpen;
            private int casts;

            public static Probe Ensure()
            {
                if (instance == null)
                {
                    var go = new GameObject("Shiv performance probe");
                    // DontDestroyOnLoad keeps the probe and its baseline alive across scene
                    // changes, so a window survives a stage load.
                    DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    instance = go.AddComponent<Probe>();
                }
                return instance;
            }

            // A cast that lands while a window is already open is counted in that
            // window and named in its report, rather than opening one of its own.
            public void Open(string what)
            {
                // casts counts only the casts folded into the current window; it is reset to 1
                // below when a new window opens.
                ++casts;
                if (openedAt >= 0f)
                {
                    label += " + " + what;
                    return;
                }
                label = what;
                openedAt = UnityEngine.Time.unscaledTime;
                // With no frames sampled yet the baseline reads 0 ms rather than dividing by zero.
                baseline = recent.Count > 0 ? recentSum / recent.Count : 0f;
                frames.Clear();
                worstFrame = "";

                // GC0 counts collections since the game started, so what matters is how
                // many happen while this is watching, not the count itself.
                gcAtOpen = System.GC.CollectionCount(0);
                startTicks.Clear();
                startCalls.Clear();
                foreach (var kv in ticks) startTicks[kv.Key] = kv.Value;
                foreach (var kv in calls) startCalls[kv.Key] = kv.Value;
                casts = 1;
            }

            // Adds an extra name to the report that is already being written, once.
            public void Append(string extra)
            {
                // EndsWith guards against the same extra being appended twice when a skill labels
                // the window on consecutive calls.
                if (openedAt >= 0f && label != null && !label.EndsWith(extra)) label += extra;
            }

            // Which part of the Shiv code ran on one frame, biggest first.
            private static string Describe(Dictionary<string, long> perFrame)
            {
                double total = 0;
                string first = null, second = null, third = null;
                double firstMs = 0, secondMs = 0, thirdMs = 0;
                foreach (KeyValuePair<string, long> kv in perFrame)
                {
                    // Converts ticks to ms; e.g. 30,000 ticks at a 10 MHz frequency is 3.0 ms.
                    double ms = kv.Value * 1000.0 / Stopwatch.Frequency;
                    total += ms;
                    // Keeps the top three in one pass; a new leader shifts the old first and
                    // second down one place.
                    if (ms > firstMs) { third = second; thirdMs = secondMs; second = first; secondMs = firstMs; first = kv.Key; firstMs = ms; }
                    else if (ms > secondMs) { third = second; thirdMs = secondMs; second = kv.Key; secondMs = ms; }
                    else if (ms > thirdMs) { third = kv.Key; thirdMs = ms; }
                }
                string s = "Shiv code " + total.ToString("0.0") + " ms";
                if (first != null) s += " (" + first + " " + firstMs.ToString("0.0");
                if (second != null) s += ", " + second + " " + secondMs.ToString("0.0");
                if (third != null) s += ", " + third + " " + thirdMs.ToString("0.0");
                // The closing parenthesis is added only when at least one name opened it.
                return first == null ? s : s + ")";
            }

            private void Update()
            {
                float dt = UnityEngine.Time.unscaledDeltaTime;
                if (openedAt >= 0f)
                {
                    // Compared with the slowest frame so far, before this dt is added, so the
                    // description always belongs to the worst frame; frameTicks still holds this
                    // frame's pieces because it is cleared just after.
                    if (frames.Count == 0 || dt > MaxFrame())
                        worstFrame = Describe(frameTicks);
                }
                // Cleared every frame, open window or not, so per-frame totals never pile up
                // across frames.
                frameTicks.Clear();

                if (openedAt >= 0f)
                {
                    frames.Add(dt);
                    // Timed on unscaledTime, so pausing or slowing game time does not stretch the
                    // window.
                    if (UnityEngine.Time.unscaledTime - openedAt >= Window) Report();
                    return;
                }
                recent.Enqueue(dt);
                recentSum += dt;

                // Trim back to the window so it does not grow without end.
                while (recentSum > Window && recent.Count > 1) recentSum -= recent.Dequeue();
            }

            private float MaxFrame()
            {
                float worst = 0f;
                for (int i = 0; i < frames.Count; ++i) if (frames[i] > worst) worst = frames[i];
                return worst;
            }

            private void Report()
            {
                // At least 1, so an empty window divides by one instead of zero.
                int n = Mathf.Max(1, frames.Count);
                float sum = 0f, worst = 0f;
                int slow = 0, worstAt = 0;
                for (int i = 0; i < frames.Count; ++i)
                {
                    sum += frames[i];
                    if (frames[i] > worst) { worst = frames[i]; worstAt = i; }
                    // 1/30 s is the 33 ms threshold named in the log line.
                    if (frames[i] > 1f / 30f) ++slow;
                }
                float worstWhen = 0f;
                // Seconds from the window opening to the start of the worst frame.
                for (int i = 0; i < worstAt; ++i) worstWhen += frames[i];

                // Shiv's own code over the window, biggest first.
                var entries = new List<KeyValuePair<string, double>>();
                foreach (KeyValuePair<string, long> kv in ticks)
                {
                    startTicks.TryGetValue(kv.Key, out long was);
                    // Only the growth since Open counts; a name first seen after Open has no
                    // snapshot and counts from zero.
                    double ms = (kv.Value - was) * 1000.0 / Stopwatch.Frequency;
                    if (ms > 0) entries.Add(new KeyValuePair<string, double>(kv.Key, ms));
                }
                entries.Sort((a, b) => b.Value.CompareTo(a.Value));

                double codeSum = 0;
                var breakdown = new StringBuilder();
                foreach (KeyValuePair<string, double> kv in entries)
                {
                    codeSum += kv.Value;
                    calls.TryGetValue(kv.Key, out int now);
                    startCalls.TryGetValue(kv.Key, out int was);
                    breakdown.Append(" | ").Append(kv.Key).Append(' ')
                        .Append((kv.Value / n).ToString("0.00")).Append(" ms/frame (")
                        .Append(kv.Value.ToString("0")).Append(" ms, ")
                        .Append(now - was).Append(" calls)");
                }

                UnityEngine.Debug.Log($"[Shiv Perf] {label} ({casts} cast(s)): 5 s after the cast {frames.Count} frames, "
                    + $"avg {sum / n * 1000f:0.0} ms ({n / Mathf.Max(0.001f, sum):0} fps) "
                    + $"vs {baseline * 1000f:0.0} ms in the 5 s before; worst {worst * 1000f:0.0} ms "
                    + $"at +{worstWhen:0.00} s [{worstFrame}]; {slow} frames over 33 ms; "
                    + $"GC gen0 +{System.GC.CollectionCount(0) - gcAtOpen}; Shiv code {codeSum / n:0.00} ms/frame"
                    + breakdown);
                // Closing the window and dropping the baseline means the next baseline is built
                // only from frames after this report, not from the cast's own frames.
                openedAt = -1f;
                recent.Clear();
                recentSum = 0f;
            }
        }
    }
}
