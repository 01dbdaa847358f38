// Stand-in for UnityEngine.Time: game time advanced by StandInLoop.Frame; realtimeSinceStartup is real time.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            frameCount++;
            // Taken unclamped here; Unity caps deltaTime at Time.maximumDeltaTime.
            deltaTime = dt;
            time += deltaTime;
        }
    }
}
