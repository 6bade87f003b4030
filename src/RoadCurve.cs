/*
 * Samples a smooth curve between b and c, using a and d as neighbours: a Catmull-Rom style cubic
 * Hermite whose tangents are capped at the chord length.
 */
using System;

namespace SimpleRoadMap
{
    public static class RoadCurve
    {
        public static RoadPoint Sample(RoadPoint a, RoadPoint b, RoadPoint c, RoadPoint d, float t)
        {
            // Tangents are half the span between neighbours; line ends pass repeated points, which
            // shortens the tangent there.
            float m1x = (c.x - a.x) * .5f, m1z = (c.z - a.z) * .5f, m2x = (d.x - b.x) * .5f, m2z = (d.z - b.z) * .5f;
            double length = RoadModel.Distance(b, c);
            double leadingLength = Math.Sqrt(m1x * m1x + m1z * m1z), trailingLength = Math.Sqrt(m2x * m2x + m2z * m2z);
            // Limit tangent magnitude to the chord to avoid oversized bulges at
            // sharp turns.
            if (leadingLength > length && leadingLength > 0d) { m1x *= (float)(length / leadingLength); m1z *= (float)(length / leadingLength); }
            if (trailingLength > length && trailingLength > 0d) { m2x *= (float)(length / trailingLength); m2z *= (float)(length / trailingLength); }
            float t2 = t * t, t3 = t2 * t;
            // Hermite basis: t=0 returns b exactly and t=1 returns c.
            float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
            return new RoadPoint(h00 * b.x + h10 * m1x + h01 * c.x + h11 * m2x, h00 * b.z + h10 * m1z + h01 * c.z + h11 * m2z);
        }
    }
}
