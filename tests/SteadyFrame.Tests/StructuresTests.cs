/*
 * Checks that the support lookup cache resolves the same supports and supporters as the expected
 * values, stays in agreement under verification, and clears destroyed colliders once it is full.
 * Three pieces form a chain: the floor rests on plain ground, the wall rests on the floor, and the
 * beam sits beside the wall. Frames run through StandInLoop, and the test then reads the cache's
 * private static fields by reflection. The cache is first filled to its sweep threshold with
 * throwaway colliders. Those colliders are then destroyed, and one new collider is added so the
 * sweep runs.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using SteadyFrame.Structures;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SteadyFrame.Tests
{
    [Collection(PluginCollection.Name)]
    public sealed class StructuresTests
    {
        private readonly PluginFixture _f;

        public StructuresTests(PluginFixture f)
        {
            _f = f;
        }

        // A piece whose collider sits on a child, as the game's pieces have them.
        private static (WearNTear Piece, Collider Collider) Piece(string name)
        {
            // The collider and the WearNTear sit on different objects, so resolving a collider's
            // owner has to look past the collider's own object.
            var go = new GameObject(name);
            var child = new GameObject(name + " collider");
            child.transform.SetParent(go.transform, false);
            var collider = child.AddComponent<Collider>();
            return (go.AddComponent<WearNTear>(), collider);
        }

        /// <summary>
        /// Reads a private static field of SupportLookups by reflection; if the field is renamed,
        /// GetField returns null and GetValue throws.
        /// </summary>
        private static object Static(string field) =>
            typeof(SupportLookups).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        // B1
        [Fact]
        public void SupportFindsTheSameOwnersThroughTheCache()
        {
            var ground = new GameObject("ground", typeof(Collider));
            var stone = new GameObject("stone", typeof(Collider));
            var floor = Piece("floor");
            var wall = Piece("wall");
            var beam = Piece("beam");
            floor.Piece.m_below.Add(ground.GetComponent<Collider>());
            // The wall also lists its own collider below it, yet the supporter expected for it is
            // still the floor.
            wall.Piece.m_below.AddRange(new[] { floor.Collider, wall.Collider });
            beam.Piece.m_beside.Add(wall.Collider);
            int mark = _f.Log.Mark();
            try
            {
                for (int i = 0; i < 3; i++) StandInLoop.Frame();
                // The expected values run 100, 90, 70 down the chain. The ground carries no
                // WearNTear, so the floor has no supporter.
                Assert.Equal((100f, 90f, 70f), (floor.Piece.m_support, wall.Piece.m_support, beam.Piece.m_support));
                Assert.Equal(new[] { null, floor.Piece, wall.Piece },
                    new[] { floor.Piece.m_supporter, wall.Piece.m_supporter, beam.Piece.m_supporter });
                // With verification on, the next frame's lookups are checked. Summary must log the
                // support line with no DIVERGED in it.
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifySupportLookups, true);
                StandInLoop.Frame();
                Core.Verification.Summary();
                Assert.True(_f.Log.Has(mark, "[verify] Support lookups: "));
                Assert.False(_f.Log.Has(mark, "DIVERGED"));
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifySupportLookups, false);

                // The cache filled up to its threshold; the next new collider sweeps out the destroyed ones.
                var owners = (IDictionary)Static("Owners");
                int sweepAt = (int)Static("_sweepAt");
                // Adds exactly enough new colliders to bring the cache to its threshold. For
                // example, a threshold of 8 with 3 owners cached gives 5 rubble colliders, and the
                // count after the frame is 8.
                var rubble = Enumerable.Range(0, sweepAt - owners.Count)
                    .Select(i => new GameObject("rubble", typeof(Collider)).GetComponent<Collider>()).ToList();
                floor.Piece.m_below.AddRange(rubble);
                StandInLoop.Frame();
                Assert.Equal(sweepAt, owners.Count);
                // The rubble is taken out of the floor's list before it is destroyed, so only the
                // cache still holds those colliders.
                floor.Piece.m_below.RemoveAll(rubble.Contains);
                rubble.ForEach(c => Object.DestroyImmediate(c.gameObject));
                // A collider the cache has not seen yet, added while the cache is at its
                // threshold.
                floor.Piece.m_below.Add(stone.GetComponent<Collider>());
                StandInLoop.Frame();
                Assert.Contains(stone.GetComponent<Collider>(), owners.Keys.Cast<Collider>());
                // Destroyed Unity objects compare equal to null, so this checks that the sweep
                // removed every destroyed key.
                Assert.DoesNotContain(owners.Keys.Cast<Collider>(), c => c == null);
            }
            finally
            {
                // Repeated here so that a failed assertion between enabling and disabling does not
                // leave verification on for other tests.
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifySupportLookups, false);
                foreach (var go in new[] { ground, stone, floor.Piece.gameObject, wall.Piece.gameObject, beam.Piece.gameObject })
                    Object.DestroyImmediate(go);
            }
        }
    }
}
