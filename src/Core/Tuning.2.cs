namespace SteadyFrame.Core
{
    /// <summary>
    /// Settings whose compiled values are the tested defaults. A setting here is
    /// compiled in but not configurable.
    /// </summary>
    internal static class Tuning
    {
        /// <summary>
        /// How long a portal's destination waits for the destination to finish loading
        /// before it runs on its own.
        /// </summary>
        internal static readonly float FloorGrace = 0.5f;

        /// <summary>
        /// Milliseconds a frame may spend creating objects behind a loading screen.
        /// </summary>
        internal static readonly float LoadBudgetMs = 50f;

        /// <summary>
        /// Milliseconds a frame may spend on spawn work behind a loading screen.
        /// </summary>
        internal static readonly float SpawnBudgetMs = 100f;

        /// <summary>
        /// The distance from a portal at which its destination starts being prepared.
        /// </summary>
        internal static readonly float WarmRadius = 30f;

        /// <summary>How many times faster a host sends to a player it is told runs this mod.
        /// </summary>
        internal static readonly int SendBoostFactor = 4;

        /// <summary>... for this many real seconds around the player's portal transition.
        /// </summary>
        internal static readonly float SendBoostSeconds = 8f;

        // Largest normal drop onto a destination floor between two settle checks.
        internal static readonly float ArrivalMaxDrop = 1.5f;

        /// <summary>
        /// How long the arrival waits for a destination floor.
        /// </summary>
        internal static readonly float ArrivalFloorWait = 10f;

        /// <summary>
        /// Compiled values only; changing them affects arrival timing without any config migration.
        /// </summary>
        internal static readonly float ArrivalQuiet = 0.75f;

        internal static readonly float ArrivalFirstWait = 3f, ArrivalShallowWait = 1f, ArrivalConfirmWait = 3f;

        internal static readonly float ArrivalSupportRadius = 32f;

        internal static readonly float ArrivalKnownRadius = 16f;

        /// <summary>
        /// How long an arrival holds for the destination's own ground to appear before it
        /// goes on without it.
        /// </summary>
        internal static readonly float ArrivalGroundWatch = 5f;

        internal static readonly float CatchUpBudgetMs = 6f;

        internal static readonly float CatchUpSeconds = 6f;

        /// <summary>
        /// False and 0 leave terrain rebuild deferral and catch-up rebuilds off.
        /// </summary>
        internal static readonly bool DeferTerrainRebuilds = false;

        internal static readonly int CatchUpRebuilds = 0;
    }
}
