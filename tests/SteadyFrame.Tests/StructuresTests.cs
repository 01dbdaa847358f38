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
            var go = new GameObject(name);
            var child = new GameObject(name + " collider");
            child.transform.SetParent(go.transform, false);
            var collider = child.AddComponent<Collider>();
            return (go.AddComponent<WearNTear>(), collider);
        }

        // B1
        [Fact]
        public void SupportFindsTheSameOwnersThroughTheCache()
        {
            var ground = new GameObject("ground", typeof(Collider));
            var floor = Piece("floor");
            var wall = Piece("wall");
            var beam = Piece("beam");
            floor.Piece.m_below.Add(ground.GetComponent<Collider>());
            wall.Piece.m_below.AddRange(new[] { floor.Collider, wall.Collider });
            beam.Piece.m_beside.Add(wall.Collider);
            int mark = _f.Log.Mark();
            try
            {
                for (int i = 0; i < 3; i++) StandInLoop.Frame();
                Assert.Equal((100f, 90f, 70f), (floor.Piece.m_support, wall.Piece.m_support, beam.Piece.m_support));
                Assert.Equal(new[] { null, floor.Piece, wall.Piece },
                    new[] { floor.Piece.m_supporter, wall.Piece.m_supporter, beam.Piece.m_supporter });
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifySupportLookups, true);
                StandInLoop.Frame();
                Core.Verification.Summary();
                Assert.True(_f.Log.Has(mark, "[verify] Support lookups: "));
                Assert.False(_f.Log.Has(mark, "DIVERGED"));
            }
            finally
            {
                PluginFixture.SetVerify(SteadyFramePlugin.Cfg.VerifySupportLookups, false);
                foreach (var go in new[] { ground, floor.Piece.gameObject, wall.Piece.gameObject, beam.Piece.gameObject })
                    Object.DestroyImmediate(go);
            }
        }
    }
}
