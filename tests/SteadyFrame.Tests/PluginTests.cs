/*
 * Tests the plug-in in two ways: inside the shared fixture, where it is already loaded, and in
 * separate runs started through FreshRun. A FreshRun run takes config files and extra plug-in
 * assemblies and returns its log lines. Fixture tests read module state and the fixture's log
 * through Mark, Has and Since. Because that fixture is shared by the collection, each test puts
 * back whatever it changes in a finally block. Run tests add Probe.dll and assert on its log lines
 * listing the plug-in's patches after Start and after OnDestroy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using SteadyFrame.Core;
using SteadyFrame.Housekeeping;
using UnityEngine;
using Xunit;
using Module = SteadyFrame.Core.Module;

namespace SteadyFrame.Tests
{
    // Jobs P1, P2, P5, P6, P8, P9: the plug-in as the loader loads it, its switches, modules and checks.
    [Collection(PluginCollection.Name)]
    public class PluginTests
    {
        /// <summary>
        /// Collection fixture shared by every test in the collection; Loader, BootLog, Log and Root
        /// are read from it.
        /// </summary>
        private readonly PluginFixture _plugin;

        public PluginTests(PluginFixture plugin) => _plugin = plugin;

        /// <summary>
        /// Built anew on each read from the plug-in's static module properties, so P1 can check
        /// every one in the fixture's run.
        /// </summary>
        private static Module[] Modules => new[]
        {
            SteadyFramePlugin.Transitions, SteadyFramePlugin.SceneStreaming, SteadyFramePlugin.Terrain,
            SteadyFramePlugin.Structures, SteadyFramePlugin.Grass, SteadyFramePlugin.Housekeeping,
        };

        [Fact]
        public void P1_OnEveryModuleInstallsAndOffNothingDoes()
        {
            // Assert.Same on the Type objects requires exactly SteadyFramePlugin, not a subclass,
            // as the first plug-in the loader holds.
            Assert.Same(typeof(SteadyFramePlugin), _plugin.Loader.Plugins[0].GetType());
            Assert.All(Modules, m => Assert.True(m.Installed, m.Name));
            // The boot must log no error-level line and no "could not be applied" message, the
            // wording the P5 rejection test looks for.
            Assert.DoesNotContain(_plugin.BootLog, l => l.StartsWith("[Error") || l.Contains("could not be applied"));

            using var run = new FreshRun();
            // The general switch is off in this run's config, so the log must show the off message
            // and no patches after Start.
            run.Config("ru.renvitia.steadyframe.cfg", "[1 - General]\nEnabled = false\n");
            run.Plugin("Probe.dll");
            var log = run.Run();
            Assert.Contains("SteadyFrame is switched off (General > Enabled)", log);
            Assert.Contains("SteadyFrame patches after Start: none", log);
        }

        [Fact]
        public void P2_OlderAddOnAmongThePluginsKeepsItOff()
        {
            using var run = new FreshRun();
            // The emitted assembly carries the older add-on's GUID and name; its presence alone
            // must make the plug-in log an error and patch nothing.
            run.Plugin(EmitPlugin(run.Root, "ru.renvitia.valheimframebudget", "FastLoading"));
            run.Plugin("Probe.dll");
            var log = run.Run();
            Assert.Contains("[Error  :SteadyFrame] FastLoading is installed as well.", log);
            Assert.Contains("SteadyFrame patches after Start: none", log);
        }

        [Fact]
        public void P5_ModuleSwitchedOffPatchesNothing()
        {
            using var run = new FreshRun();
            // Only Housekeeping is off: no Housekeeping Harmony id may appear in the log, while
            // the Transitions id still does, so the switch acts per module.
            run.Config("ru.renvitia.steadyframe.cfg", "[2 - Modules]\nHousekeeping = false\n");
            run.Plugin("Probe.dll");
            var log = run.Run();
            Assert.DoesNotContain("steadyframe.housekeeping", log);
            Assert.Contains("ru.renvitia.steadyframe.transitions", log);
        }

        // Another mod's transpiler on Projectile.FixedUpdate fails while this is set.
        private static bool _broken;

        /// <summary>
        /// Transpiler for the other Harmony instance: it returns the code unchanged until _broken
        /// is set, and after that it throws whenever Harmony rebuilds the method.
        /// </summary>
        private static IEnumerable<CodeInstruction> Breaks(IEnumerable<CodeInstruction> code) =>
            _broken ? throw new System.InvalidOperationException("broken on purpose") : code;

        [Fact]
        public void P5_RejectedClassIsLoggedAndNotRunningTheOthersInstall()
        {
            var module = SteadyFramePlugin.Housekeeping;
            var other = new Harmony("steadyframe.tests.broken");
            // This patch succeeds because _broken is still false. Harmony re-runs every transpiler
            // on a method each time a patch is added, so this transpiler runs again when
            // Housekeeping patches FixedUpdate.
            other.Patch(AccessTools.Method(typeof(Projectile), "FixedUpdate"), transpiler: new HarmonyMethod(typeof(PluginTests), nameof(Breaks)));
            // Uninstall first, so that the Install below patches again under the throwing
            // transpiler.
            module.Uninstall();
            // Log position taken before Install, so Has only looks at lines written after it.
            var mark = _plugin.Log.Mark();
            _broken = true;
            try
            {
                module.Install();
                Assert.True(_plugin.Log.Has(mark, "[Housekeeping] ProjectileRotation could not be applied and is disabled: broken on purpose"));
                // The failure disables only ProjectileRotation; ZPackageWrite, another class of
                // the same module, must keep running.
                Assert.False(module.Runs(typeof(ProjectileRotation)));
                Assert.True(module.Runs(typeof(ZPackageWrite)));
            }
            finally
            {
                _broken = false;
                // The other instance's patches are removed first and the module is reinstalled
                // without the throwing transpiler, so later tests see ProjectileRotation running
                // again, as the assertion after the finally checks.
                other.UnpatchAll(other.Id);
                module.Uninstall();
                module.Install();
            }
            Assert.True(module.Runs(typeof(ProjectileRotation)));
        }

        [Fact]
        public void P6_ListedOwnerStandsModuleDownOtherOwnerShares()
        {
            using var run = new FreshRun();
            // The probe's patches are listed as owner>Type:Method pairs separated by semicolons,
            // so it shows up as two foreign owners on two game methods.
            run.Config("steadyframe.tests.probe.cfg",
                "[Probe]\nPatches = dev.ontrigger.vpo>ZNetScene:CreateDestroyObjects;some.other.mod>Projectile:FixedUpdate\n");
            run.Plugin("Probe.dll");
            var log = run.Run();
            // The listed owner on CreateDestroyObjects makes both streaming features stand down,
            // so no scenestreaming id appears. The unlisted owner on a Housekeeping method is only
            // reported as shared, and Housekeeping still patches.
            Assert.Contains("[Object streaming] stands down: dev.ontrigger.vpo on ZNetScene.CreateDestroyObjects.", log);
            Assert.Contains("[Portal object loading] stands down: dev.ontrigger.vpo in the loading pipeline.", log);
            Assert.Contains("[Housekeeping] shares game methods with: some.other.mod.", log);
            Assert.DoesNotContain("steadyframe.scenestreaming", log);
            Assert.Contains("ru.renvitia.steadyframe.housekeeping", log);
        }

        [Fact]
        public void P8_SwitchedOnCheckGivesTheFinalSummary()
        {
            using var run = new FreshRun();
            run.Config("ru.renvitia.steadyframe.cfg", "[9 - Verification]\nMist emission lookups = true\n");
            // The regex's [1-9]\d* rules out a count of 0, so the summary must report at least one
            // check and no divergences.
            Assert.Matches(@"\[verify\] Mist emission lookups: [1-9]\d* checks, 0 divergences", run.Run(10));
        }

        // The support lookups' check, on a collider moved onto another piece after its owner was cached.
        [Fact]
        public void P8_DivergencesLoggedInFullThenEveryHundredthSummaryOnlyWhenChanged()
        {
            // A wall whose support list holds a plank collider parented to floor; the plank is
            // later moved under shed.
            var wall = new GameObject("wall", typeof(WearNTear)).GetComponent<WearNTear>();
            var floor = new GameObject("floor", typeof(WearNTear));
            var shed = new GameObject("shed", typeof(WearNTear));
            var moved = new GameObject("plank", typeof(Collider));
            moved.transform.SetParent(floor.transform, false);
            wall.m_below.Add(moved.GetComponent<Collider>());
            var mark = _plugin.Log.Mark();
            try
            {
                // One frame with the check off, so floor is cached as the plank's owner.
                StandInLoop.Frame();
                // After reparenting, the cached owner floor no longer matches the game's answer,
                // shed, so every checked lookup diverges.
                moved.transform.SetParent(shed.transform, false);
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifySupportLookups, true);
                // Frames until the hundredth divergence is logged, with a cap of 200 frames.
                for (int i = 0; i < 200 && !_plugin.Log.Has(mark, "DIVERGED (100 of "); i++) StandInLoop.Frame();
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifySupportLookups, false);
                var diverged = _plugin.Log.Since(mark).Where(l => l.Contains("[verify] Support lookups: DIVERGED")).ToList();
                // 21 lines: the first twenty divergences in full, then the hundredth as a count;
                // the first line names both owners.
                Assert.Equal(21, diverged.Count);
                Assert.EndsWith("owner of collider plank: cached floor, game shed", diverged[0]);
                Assert.Contains("DIVERGED (20 of ", diverged[19]);
                Assert.Contains("DIVERGED (100 of ", diverged[20]);

                // The periodic summary is due (30 s of real time) at the next frame, and reports changed checks only.
                var due = typeof(Verification).GetField("_nextSummary", BindingFlags.NonPublic | BindingFlags.Static);
                due.SetValue(null, 0f);
                StandInLoop.Frame();
                // 10\d allows 100 to 109 divergences, since the frame that prints the summary may
                // add a few after the hundredth.
                Assert.Matches(@"\[verify\] Support lookups: \d+ checks, 10\d divergences", string.Join("\n", _plugin.Log.Since(mark)));
                mark = _plugin.Log.Mark();
                // Due again, but the check is off and no new divergence has come in, so nothing
                // changed and no Support lookups line may appear.
                due.SetValue(null, 0f);
                StandInLoop.Frame();
                Assert.False(_plugin.Log.Has(mark, "[verify] Support lookups"));
            }
            finally
            {
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifySupportLookups, false);
                // All four objects are destroyed, so the fixture's world keeps none of them.
                foreach (var go in new[] { wall.gameObject, floor, shed, moved })
                    Object.DestroyImmediate(go);
            }
        }

        [Fact]
        public void P9_OnDestroyLeavesNoPatch()
        {
            using var run = new FreshRun();
            run.Plugin("Probe.dll");
            var log = run.Run();
            // Patches must exist after Start and all be gone after OnDestroy.
            Assert.DoesNotContain("SteadyFrame patches after Start: none", log);
            Assert.Contains("SteadyFrame patches after OnDestroy: none", log);
        }

        // A plug-in assembly holding one empty [BepInPlugin] class, as another add-on would be.
        private static string EmitPlugin(string dir, string guid, string name)
        {
            // PersistedAssemblyBuilder can save the assembly to a file, which a fresh run's loader
            // then finds in its plug-in folder.
            var assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
            var type = assembly.DefineDynamicModule(name).DefineType(name + "Plugin", TypeAttributes.Public, typeof(BaseUnityPlugin));
            // BepInPlugin(guid, name, version) is the attribute the loader reads to find plug-in
            // classes; guid and name come from the caller.
            type.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(BepInPlugin).GetConstructor(new[] { typeof(string), typeof(string), typeof(string) }),
                new object[] { guid, name, "0.5.0" }));
            // A public parameterless constructor, so the type can be instantiated without
            // arguments.
            type.DefineDefaultConstructor(MethodAttributes.Public);
            type.CreateType();
            var path = Path.Combine(dir, name + ".dll");
            assembly.Save(path);
            return path;
        }
    }
}
