using System.Collections.Generic;

namespace SteadyFrame.Core
{
    /// <summary>
    /// A diagnostic check that compares an optimisation's result with the game's own and logs every
    /// disagreement, with a periodic count of checks and divergences. It is behind a config entry
    /// that ships off, since the comparison costs the time the optimisation saves.
    /// </summary>
    internal sealed class Verification
    {
        private const string Section = "9 - Verification";
        /// <summary>
        /// The first 20 divergences are logged in full, then only every 100th, so a steady mismatch
        /// cannot flood the log.
        /// </summary>
        private const int LoggedInFull = 20;
        private const float SummaryInterval = 300f;

        private static readonly List<Verification> All = new List<Verification>();
        /// <summary>
        /// Starts at 0, so the first Tick writes a summary at once.
        /// </summary>
        private static float _nextSummary;

        private readonly string _name;
        private readonly BepInEx.Configuration.ConfigEntry<bool> _enabled;
        /// <summary>
        /// Checks are counted only while a verification calls Agreed or Diverged, so a check that
        /// is off stays at zero and is skipped in summaries.
        /// </summary>
        private long _checks;

        private long _divergences;
        /// <summary>
        /// Check count at the last summary; a summary with changedOnly skips entries where this
        /// still matches.
        /// </summary>
        private long _reported;

        internal Verification(BepInEx.Configuration.ConfigFile config, string name, string description)
        {
            _name = name;
            _enabled = config.Bind(Section, name, false,
                new BepInEx.Configuration.ConfigDescription("Diagnostic, off for play. " + description
                    + " While on, the game's own result is used and every disagreement is written to the log; it costs the time the optimisation saves.",
                    null, new ConfigurationManagerAttributes { Order = -100, Browsable = false }));
            All.Add(this);
        }

        internal bool On => _enabled.Value;

        internal void Agreed() => _checks++;

        internal void Diverged(string detail)
        {
            // A divergence is also a check, so the logged "n of m" counts both outcomes.
            _checks++;
            _divergences++;
            if (_divergences <= LoggedInFull || _divergences % 100 == 0)
            {
                SteadyFramePlugin.Log.LogError("[verify] " + _name + ": DIVERGED (" + _divergences + " of " + _checks + "): " + detail);
            }
        }

        internal static void Tick()
        {
            if (UnityEngine.Time.realtimeSinceStartup < _nextSummary)
            {
                return;
            }

            // Summaries come every 30 seconds while any check is on, otherwise every 300.
            _nextSummary = UnityEngine.Time.realtimeSinceStartup + (All.Exists(v => v.On) ? 30f : SummaryInterval);
            Summary(true);
        }

        internal static void Summary(bool changedOnly = false)
        {
            foreach (var v in All)
            {
                if (v._checks == 0 || (changedOnly && v._checks == v._reported))
                {
                    continue;
                }

                v._reported = v._checks;
                SteadyFramePlugin.Log.LogWarning("[verify] " + v._name + ": " + v._checks + " checks, " + v._divergences + " divergences");
            }
        }
    }
}
