using System.Collections.Generic;

namespace SteadyFrame.SceneStreaming
{
    internal static class SectorObjects
    {
        /// <summary>
        /// A near range of one sector around the given sector and no distant ring.
        /// </summary>
        static readonly SimulationDistance Neighbourhood = new SimulationDistance(1, 0, true);
        public static void FindNeighbourhood(Vector2s sector, List<ZDO> results)
        {
            ZDOMan.instance.FindSectorObjects(sector, Neighbourhood, results, null);
        }
    }
}
