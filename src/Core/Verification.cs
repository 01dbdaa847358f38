/*
 * Each instance binds a hidden, off-by-default entry in its own section and adds itself to a
 * static list. Optimisation code asks On and then calls Agreed or Diverged, which raise per-check
 * counters. Tick, called repeatedly, prints the counts of checks that changed since their last
 * report: every 30 seconds while any check is on, every 300 otherwise.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SteadyFrame.Core
{
    // Runtime cross-checks for the optimisations: each one's own answer is computed beside
    // the game's and every difference written to the log, with a periodic summary of
    // checks and divergences.
    internal sealed class Verification
    {
        private const string Section = "9 - Verification";
        private const int LoggedInFull = 20;
        private const float SummaryInterval = 300f;

        internal Verification(ConfigFile config, string name, string description)
        {
            _name = name;
            _enabled = config.Bind(Section, name, false, new ConfigDescription(
                "Diagnostic, off for play. " + description + " While on, the game's own result is used and every disagreement is written to the log; it costs the time the optimisation saves.",
                null,
                new ConfigurationManagerAttributes { Order = -100, Browsable = false }));
            All.Add(this);
        }

        internal bool On => _enabled.Value;

        internal void Agreed() => _checks++;

        internal void Diverged(string detail)
        {
            _checks++;
            _divergences++;
            // Divergences 1 to 20 are logged in full; after that only every hundredth is logged
            // (100, 200 and so on), while the counters keep growing.
            if (_divergences <= LoggedInFull || _divergences % 100 == 0)
                SteadyFramePlugin.Log.LogError(
                    $"[verify] {_name}: DIVERGED ({_divergences} of {_checks}): {detail}");
        }

        internal static void Tick()
        {
            if (Time.realtimeSinceStartup < _nextSummary) return;
            // _nextSummary starts at 0, so the first Tick reports at once.
            _nextSummary = Time.realtimeSinceStartup + (All.Exists(v => v.On) ? 30f : SummaryInterval);
            Summary(true);
        }

        internal static void Summary(bool changedOnly = false)
        {
            foreach (Verification v in All)
            {
                if (v._checks == 0) continue;
                // _reported holds the count at the last report, so a check with no new results
                // since then stays silent when changedOnly is set.
                if (changedOnly && v._checks == v._reported) continue;
                v._reported = v._checks;
                SteadyFramePlugin.Log.LogWarning(
                    $"[verify] {v._name}: {v._checks} checks, {v._divergences} divergences");
            }
        }

        private static readonly List<Verification> All = new List<Verification>();
        private static float _nextSummary;
        private readonly string _name;
        private readonly ConfigEntry<bool> _enabled;
        private long _checks;
        private long _divergences;
        private long _reported;
    }
}
