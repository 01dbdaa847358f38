/*
 * Registers the plugin with BepInEx and drives its modules over the game's lifetime. Awake loads
 * the settings, puts its offers into the two shared grass elections and builds the module list.
 * Start installs every module, hands object streaming to VcpTakeover, checks conflicts and only
 * then holds the elections. Update and LateUpdate run the per-frame ticks, and OnDestroy writes
 * the final verification summary and uninstalls. The whole plugin is gated by Inactive, which is
 * decided once and then kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using SteadyFrame.Core;
using SteadyFrame.Housekeeping;
using SteadyFrame.Structures;
using SteadyFrame.SceneStreaming;
using SteadyFrame.Terrain;
using SteadyFrame.Transitions;
using SteadyFrame.Vegetation;

namespace SteadyFrame {
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("MidnightsFX.ValheimCommunityPatch", BepInDependency.DependencyFlags.SoftDependency)]
    public class SteadyFramePlugin : BaseUnityPlugin {
        public const string Guid = "ru.renvitia.steadyframe";
        public const string Name = "SteadyFrame";
        public const string Version = "1.3.1";

        internal static ManualLogSource Log;
        internal static SteadySettings Cfg;
        /// <summary>
        /// Kept in the order they are added in Awake; Start installs and checks them, and OnDestroy
        /// uninstalls them, in that same order.
        /// </summary>
        private static readonly List<Module> Modules = new();
        internal static Module Transitions, SceneStreaming, Terrain, Structures, Grass, Housekeeping;

        private static bool? _inactive;
        /// <summary>
        /// Read live from the config on every call, unlike Inactive.
        /// </summary>
        internal static bool On => Cfg != null && Cfg.Enabled.Value;
        /// <summary>
        /// Worked out the first time it is read and then cached, so switching Enabled later never
        /// changes it: a plugin that began inactive stays so until a restart, and one that began
        /// active stays active.
        /// </summary>
        private static bool Inactive => _inactive ??= LegacyFastLoading.Installed || !On;

        private void Awake() {
            Log = Logger;
            // True only when no config file existed before the settings were bound, and only then
            // are settings imported from the legacy FastLoading.
            var firstRun = !File.Exists(Config.ConfigFilePath);
            Cfg = new SteadySettings(Config);
            if (firstRun) LegacyFastLoading.ImportSettings(Cfg);

            // Offered in Awake, before the shared elections are held from Start.
            if (On && Cfg.GrassModule.Value) {
                // Offered only when the plugin and the grass module are on at this point; both
                // callbacks read the cached Inactive, while On and the grass toggle are read live
                // whenever they run.
                BrateRix.Shared.GrassPatches.Offer(Name,
                    () => !Inactive && On && Cfg.GrassModule.Value, () => !Inactive);
            }
            // Offered even when the grass module is off, in which case the first callback gives
            // null rather than false; otherwise it passes on the GpuGrass setting.
            BrateRix.Shared.GpuGrass.Offer(Guid,
                () => !Inactive && On && Cfg.GrassModule.Value ? Cfg.GpuGrass.Value : (bool?)null,
                () => !Inactive);

            // Each ResetState clears the static applied or guard flags held by that module's
            // classes.
            Modules.Add(Transitions = new("Transitions", "SteadyFrame.Transitions", Cfg.TransitionsModule) {
                ResetState = () => {
                    ArrivalFloor.Applied = false;
                    TeleportGates.AbortGuarded = false;
                    TeleportCooldown.Applied = false;
                    SendBoost.Applied = false;
                },
            });
            // Portal loading follows the object streaming and terrain toggles, and stays out
            // when a conflicting mod is present.
            Modules.Add(new("Portal object loading", "SteadyFrame.Transitions.ObjectLoading",
                                 Cfg.SceneStreamingModule, conflicts: ["dev.ontrigger.vpo", "com.Fire.FiresGhettoNetworkMod"]) {
                ResetState = SteadyFrame.Transitions.ObjectLoading.SpawnBudget.Reset, MatchConflictOwnerAnywhere = true,
            });
            Modules.Add(new("Portal zone loading", "SteadyFrame.Transitions.ZoneLoading", Cfg.TerrainModule, conflicts: ["dev.ontrigger.vpo", "com.Skarif.ValheimPerformanceOverhaul_WATER"]) {
                MatchConflictOwnerAnywhere = true,
            });
            Modules.Add(SceneStreaming = new("Object streaming", "SteadyFrame.SceneStreaming", Cfg.SceneStreamingModule, conflicts: ["MidnightsFX.ValheimCommunityPatch", "dev.ontrigger.vpo", "com.Fire.FiresGhettoNetworkMod"]) {
                ResetState = () => {
                    DungeonSpread.ResetState();
                    LoadRange.Applied = false;
                    SpawnRush.ZoneGuarded = false;
                    SpawnRush.CatchUpApplied = false;
                },
            });
            Modules.Add(Terrain = new("Terrain", "SteadyFrame.Terrain", Cfg.TerrainModule, conflicts: ["MidnightsFX.ValheimCommunityPatch", "dev.ontrigger.vpo", "com.Skarif.ValheimPerformanceOverhaul_WATER"]));
            Modules.Add(Structures = new("Structures", "SteadyFrame.Structures", Cfg.StructuresModule) { ResetState = SupportLookups.ResetState });
            Modules.Add(Grass = new("Grass", "SteadyFrame.Vegetation", Cfg.GrassModule) {
                ResetState = () => {
                    GrassDraw.ResetState();
                    GrassArrays.ResetState();
                },
            });
            Modules.Add(Housekeeping = new("Housekeeping", "SteadyFrame.Housekeeping", Cfg.HousekeepingModule, conflicts: ["MidnightsFX.ValheimCommunityPatch"]));
        }

        private void Start() {
            // The legacy FastLoading alone makes Inactive true, so it takes this error path even
            // when Enabled is on.
            if (Inactive && LegacyFastLoading.Installed) {
                Log.LogError("FastLoading is installed as well. SteadyFrame contains it and stays off until BepInEx/plugins/FastLoading.dll is removed.");
                return;
            }
            if (Inactive) {
                Log.LogInfo("SteadyFrame is switched off (General > Enabled); turning it on takes effect after a restart.");
                return;
            }
            foreach (var m in Modules)
                m.Install();
            // Runs after every install and before the conflict checks.
            VcpTakeover.Apply(SceneStreaming);
            // After every module has installed, which may include a conflict owner's patches
            foreach (var m in Modules)
                m.CheckConflicts();
            // Every module has installed by now, so the shared grass elections can be held
            BrateRix.Shared.GrassPatches.Elect();
            BrateRix.Shared.GpuGrass.Elect();
        }

        private void Update() {
            // If Enabled is switched off mid-session, Inactive stays false, so the ticks above the
            // On check keep running while those after it stop.
            if (Inactive) return;
            LoadMode.Tick();
            VcpTerrain.Tick();
            Verification.Tick();
            SceneTiming.Tick();
            if (Housekeeping.Installed) CollisionCallbacks.Apply();
            if (SceneStreaming.Installed) DungeonSpread.Tick();
            // Needs Module.Initialises to report GrassArrays as well as the grass module being
            // installed.
            if (Grass.Installed && Module.Initialises(typeof(GrassArrays))) GrassArrays.Tick();
            if (!On) return;
            if (Terrain.Installed) {
                // LoadMode.Tick has already run earlier in this Update, before JustFinished is
                // read here.
                if (LoadMode.JustFinished) TerrainRebuild.Flush();
                TerrainRebuild.PumpCatchUp();
            }
            if (Transitions.Installed) {
                ArrivalGround.Tick();
                PortalInterest.Tick();
                PortalInterest.ServerTick();
                // A pending warm-up target is dropped once there is no local player.
                if (PortalWarm.HasTarget && Player.m_localPlayer == null) PortalWarm.Clear();
            }
        }

        // The shared GPU grass code gets its turn after every Update of the frame
        private void LateUpdate() {
            if (Inactive) return;
            BrateRix.Shared.GpuGrass.LateTick();
        }

        private void OnDestroy() {
            // The final summary: every check with results, changed since its last report or not.
            Verification.Summary(false);
            // Runs after the summary is written, uninstalling in the order the modules were added.
            foreach (var m in Modules)
                m.Uninstall();
        }
    }
}
