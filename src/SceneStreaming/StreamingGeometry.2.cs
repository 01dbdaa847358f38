using System;

namespace SteadyFrame.SceneStreaming
{
    // Which membership list a sector belongs to when the list walk produces it:
    // the near range, the distant ring, or neither. With classic set only the
    // square bounds count; otherwise each is also bounded by a circle.
    internal static class StreamingGeometry
    {
        internal enum Membership : byte { None, Near, Distant }
        internal static Membership Of(int dx, int dy, int near, int total, bool classic)
        {
            // The square distance in sectors: the larger of the two absolute offsets.
            int cheb = Math.Abs(dx) > Math.Abs(dy) ? Math.Abs(dx) : Math.Abs(dy);
            int euclid2 = dx * dx + dy * dy;
            if (cheb <= near)
            {
                // The circle uses radius near plus 0.5, compared squared; for near 2, an offset of
                // (2, 1) gives 5, which is under 6.25, and is near.
                bool within = classic || euclid2 < ((float)near + 0.5f) * ((float)near + 0.5f);
                if (within) return Membership.Near;
            }
            // FindSectorObjects clamps its distant range to at least 1.
            int min = classic ? near + 1 : 1;
            if (cheb >= min && cheb <= total)
            {
                // The distant circle uses radius total plus 0.8; for total 3, the limit is 14.44.
                bool within = classic || euclid2 < ((float)total + 0.8f) * ((float)total + 0.8f);
                if (within) return Membership.Distant;
            }
            return Membership.None;
        }
    }
}
