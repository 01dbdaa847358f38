using SteadyFrame.Transitions;

namespace SteadyFrame.SceneStreaming
{
    // Sorts a zone offset into the near ring, the distant band or neither.
    internal static class StreamingGeometry
    {
        internal enum Membership : byte { None, Near, Distant }

        // dx/dy in zone units. classic keeps square bands with the distant band starting
        // outside the near one; otherwise both are circles and the distant band starts at 1.
        internal static Membership Of(int dx, int dy, int near, int total, bool classic)
        {
            int absX = dx < 0 ? -dx : dx;
            int absY = dy < 0 ? -dy : dy;
            int chebyshev = absX > absY ? absX : absY;
            int squared = dx * dx + dy * dy;

            // Example with near 2, not classic: (2,1) has squared 5 < 6.25, so it is Near. (2,2)
            // has squared 8 ≥ 6.25, so it is not Near.
            if (chebyshev <= near && (classic || squared < (near + 0.5f) * (near + 0.5f)))
                return Membership.Near;

            // Not classic, with near 2 and total 4: (2,2) falls outside the near circle but 8 <
            // 23.04, so it is Distant.
            int distantFloor = classic ? near + 1 : 1;
            if (chebyshev >= distantFloor && chebyshev <= total
                && (classic || squared < (total + 0.8f) * (total + 0.8f)))
                return Membership.Distant;

            return Membership.None;
        }
    }
}
