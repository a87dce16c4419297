/*
 * Generates seat points around a fixed anchor and tests whether a point lies in that patch, using
 * an along/lane frame built from one unit direction; Contains undoes the mapping that Candidates
 * uses.
 */
using System.Collections.Generic;

namespace BazaarCasino {
    /// <summary>Survey-measured player space just inside the vanilla Bazaar archway.</summary>
    public static class BazaarEntranceLayout {
        public const float AnchorX = -147.46f, AnchorZ = -23.46f, ProbeY = -25.3f;
        public const float SideX = 0.977001f, SideZ = 0.213235f;

        public static IEnumerable<SeatPoint> Candidates() {
            foreach (var along in new[] { 0f, 0.5f, -0.5f, 1f, -1f })
                foreach (var lane in new[] { 0f, -0.35f, 0.35f })
                    yield return new SeatPoint(AnchorX - SideZ * along + SideX * lane, AnchorZ + SideX * along + SideZ * lane);
        }
        public static bool Contains(float x, float z) {
            float dx = x - AnchorX, dz = z - AnchorZ;
            // Projects the offset onto the along axis (-SideZ, SideX) and the lane axis (SideX,
            // SideZ); the limits 1.01 and 0.36 just cover the ±1 and ±0.35 grid.
            float along = -SideZ * dx + SideX * dz, lane = SideX * dx + SideZ * dz;
            return System.Math.Abs(along) <= 1.01f && System.Math.Abs(lane) <= 0.36f;
        }
    }
}
