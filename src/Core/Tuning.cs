/*
 * Every value is a static readonly field, set once when Tuning is first touched and never
 * reassigned anywhere. None has an entry in SteadySettings, so changing a value means changing
 * this code and rebuilding.
 */
using UnityEngine;

// Values the mods never show or save: timings and limits kept in one place.
namespace SteadyFrame.Core
{
    internal static class Tuning
    {
        internal readonly static float FloorGrace = 0.5f;
        internal readonly static float LoadBudgetMs = 50f;
        internal readonly static float SpawnBudgetMs = 100f;
        internal readonly static float WarmRadius = 30f;
        internal readonly static int SendBoostFactor = 4;
        internal readonly static float SendBoostSeconds = 8f;
        internal readonly static float ArrivalMaxDrop = 1.5f;
        internal readonly static float ArrivalFloorWait = 10f;
        internal readonly static float ArrivalQuiet = 0.75f;
        internal readonly static float ArrivalFirstWait = 3f;
        internal readonly static float ArrivalShallowWait = 1f;
        internal readonly static float ArrivalConfirmWait = 3f;
        internal readonly static float ArrivalSupportRadius = 32f;
        internal readonly static float ArrivalKnownRadius = 16f;
        internal readonly static float ArrivalGroundWatch = 5f;
        internal readonly static float CatchUpBudgetMs = 6f;
        internal readonly static float CatchUpSeconds = 6f;
        /// <summary>
        /// These two hold false and 0, and nothing assigns to them after initialisation.
        /// </summary>
        internal readonly static bool DeferTerrainRebuilds = false;
        internal readonly static int CatchUpRebuilds = 0;
    }
}
