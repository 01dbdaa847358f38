/*
 * Collects into results the ZDOs that ZDOMan finds for the given sector, using one
 * SimulationDistance built once with the arguments 1, 0 and true.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SteadyFrame.SceneStreaming
{
    // Finds the objects of the 3×3 neighbourhood around a sector.
    internal static class SectorObjects
    {
        private static readonly SimulationDistance Neighbourhood = new SimulationDistance(1, 0, true);

        public static void FindNeighbourhood(Vector2s sector, List<ZDO> results)
            => ZDOMan.instance.FindSectorObjects(sector, Neighbourhood, results, null);
    }
}
