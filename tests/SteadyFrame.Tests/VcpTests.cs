using System.Runtime.CompilerServices;
using Xunit;

namespace SteadyFrame.Tests
{
    // Job P7 and the rules it rests on: with the stand-in Valheim Community Patch among the
    // plug-ins, each of its fixes is turned off, shared or kept; without it nothing changes.
    [Collection(PluginCollection.Name)]
    public sealed class VcpTests
    {
        // The stand-in's assembly is in the test process from the start, so VcpApi finds its
        // receiver at the plug-in's Start; its plug-in is loaded only by the tests that want it.
        [ModuleInitializer]
        internal static void VcpPresent() => RuntimeHelpers.RunClassConstructor(typeof(ValheimCommunityPatch.APIReceiver).TypeHandle);

        // The example's log with the stand-in VCP in plugins/ and its [Fixes] settings.
        private static string WithVcp(string fixes)
        {
            using var run = new FreshRun();
            run.Plugin("ValheimCommunityPatch.dll");
            run.Config("MidnightsFX.ValheimCommunityPatch.cfg", "[Fixes]\n" + fixes + "\n");
            return run.Run();
        }

        // P7: VCP can turn off every fix but RemoveSweepPacingPatch, whose partner goes with it.
        [Fact]
        public void EachFixIsTurnedOffSharedOrKept()
        {
            var log = WithVcp("Kept on = RemoveSweepPacingPatch");
            Assert.Contains("[vcp] VCP's SpawnQueueCachePatch stays: VCP's queue creates the objects", log);
            Assert.Contains("[vcp] VCP's RemoveSweepPacingPatch does this job for the session: VCP cannot turn RemoveSweepPacingPatch off.", log);
            Assert.Contains("[vcp] VCP's ZoneDiffRemovalPatch does this job for the session: it goes together with RemoveSweepPacingPatch, which stays VCP's.", log);
            Assert.Contains("[vcp] SteadyFrame runs its own version of: SceneIdleSkipPatch, DungeonRoomSpreadPatch.", log);
            Assert.Contains("SceneIdleSkipPatch turned off: SteadyFrame's Object streaming module does the same job", log);
            Assert.DoesNotContain("stands down", log);
            using var without = new FreshRun();
            Assert.DoesNotContain("[vcp]", without.Run());
        }

        // All or nothing: a fix VCP keeps that has no classes to yield leaves every fix on, and
        // the module stands down.
        [Fact]
        public void AFixThatCanNeitherGoNorYieldChangesNothing()
        {
            var log = WithVcp("Kept on = SpawnQueueCachePatch");
            Assert.Contains("[vcp] [Object streaming] VCP's fixes for it stay on, since this would still stand down: MidnightsFX.ValheimCommunityPatch (SpawnQueueCachePatch).", log);
            Assert.DoesNotContain("turned off", log);
            Assert.Contains("[Object streaming] stands down: MidnightsFX.ValheimCommunityPatch (SpawnQueueCachePatch)", log);
        }

        // KnownIdle: a VCP patch whose fix VCP reports switched off only shares the method; one
        // whose fix VCP cannot name (state 0) counts as active and stands the module down.
        [Fact]
        public void AVcpPatchCountsUnlessVcpReportsItsFixIdle()
        {
            var idle = WithVcp("Switched off = SceneIdleSkipPatch");
            Assert.Contains("[vcp] SteadyFrame runs its own version of: ZoneDiffRemovalPatch, RemoveSweepPacingPatch, DungeonRoomSpreadPatch.", idle);
            Assert.Contains("[Object streaming] shares game methods with: MidnightsFX.ValheimCommunityPatch.", idle);

            using var run = new FreshRun();
            run.Plugin("ValheimCommunityPatch.dll");
            run.Plugin("Probe.dll");
            run.Config("steadyframe.tests.probe.cfg", "[Probe]\nPatches = MidnightsFX.ValheimCommunityPatch>ZDOMan:RemoveFromSector\n");
            var unknown = run.Run();
            Assert.Contains("would still stand down: MidnightsFX.ValheimCommunityPatch (Probe) on ZDOMan.RemoveFromSector.", unknown);
        }
    }
}
