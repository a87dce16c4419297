/*
 * Derives candidate table spots from two scene landmarks. RoomSide returns a unit normal to the
 * line between them, turned toward a facing vector. Candidates lays an 80-point grid along that
 * line, offset by the normal and sorted by distance to a target for each table kind.
 * TryPlatformHeight turns sampled heights into a floor level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BazaarCasino {
    public static class PlacementGeometry {
        /// <summary>Unit side normal between the two landmarks, turned toward the facing direction.</summary>
        public static SeatPoint RoomSide(SeatPoint newt, SeatPoint seers, SeatPoint facing) {
            float tx=seers.x-newt.x, tz=seers.z-newt.z, length=(float)Math.Sqrt(tx*tx+tz*tz);
            if (length<1) throw new ArgumentException("Scene landmarks overlap.");
            // Rotates the landmark direction by 90°: a line along +x gives a side of (0, -1),
            // which flips to (0, 1) when the facing points that way.
            var side=new SeatPoint(tz/length,-tx/length);
            return side.x*facing.x+side.z*facing.z<0 ? new SeatPoint(-side.x,-side.z) : side;
        }

        /// <summary>Points near the desired cluster, ordered by distance to it.</summary>
        public static IEnumerable<SeatPoint> Candidates(TableKind kind, SeatPoint newt,
            SeatPoint seers, SeatPoint facing) {
            var side=RoomSide(newt,seers,facing);
            float along=kind==TableKind.Blackjack ? .38f : .72f;
            var target=new SeatPoint(newt.x+(seers.x-newt.x)*along+side.x*7f,
                newt.z+(seers.z-newt.z)*along+side.z*7f);
            var points=new List<SeatPoint>();
            for (int a=0;a<10;a++) for (int lateral=0;lateral<8;lateral++) {
                // The grid runs from 23% to about 83% of the way between the landmarks, and from 4
                // to 18 units sideways.
                float roomAlong=.23f+a*.067f, sideways=4+lateral*2f;
                points.Add(new SeatPoint(newt.x+(seers.x-newt.x)*roomAlong+side.x*sideways,
                    newt.z+(seers.z-newt.z)*roomAlong+side.z*sideways));
            }
            return points.OrderBy(p=>(p.x-target.x)*(p.x-target.x)+(p.z-target.z)*(p.z-target.z));
        }

        public static bool TryPlatformHeight(float[] heights, out float level) {
            level=0;
            if (heights==null || heights.Length<5 || heights.Any(h=>float.IsNaN(h) || float.IsInfinity(h))) return false;
            // Samples spread more than 1.25 apart are rejected; otherwise the level is the highest
            // sample plus 0.08.
            if (heights.Max()-heights.Min()>1.25f) return false;
            level=heights.Max()+.08f;
            return true;
        }
    }
}
