using UnityEngine;

namespace HopSlash
{
    /// <summary>Judgement geometry of a single cut, in the note's own local space.</summary>
    public static class HitMath
    {
        /// <summary>
        /// The PERFECT area is a circle of radius .53 around the note centre; the corner regions
        /// outside it grade GOOD. Depth (z) plays no part.
        /// </summary>
        const float PerfectRadius = .53f;

        /// <summary>
        /// An arrow accepts a swing within 67.5 degrees of its direction, so a neighbouring
        /// diagonal still counts while perpendicular and reversed swings never do. Dots (negative
        /// directions) accept every swing.
        /// </summary>
        const float DirectionTolerance = 67.5f;

        public static int Points(Vector3 localHit)
        {
            return new Vector2(localHit.x, localHit.y).sqrMagnitude <= PerfectRadius * PerfectRadius ? 100 : 80;
        }

        public static bool DirectionMatches(Vector2 direction, int noteDirection)
        {
            if (noteDirection < 0) return true;
            if (direction.sqrMagnitude < 1e-12f) return false;
            // Directions are eighths of a turn counter-clockwise from +x: 0 right, 2 up, 4 left,
            // 6 down.
            float angle = noteDirection * 45f * Mathf.Deg2Rad;
            Vector2 expected = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            return Vector2.Dot(direction.normalized, expected) >= Mathf.Cos(DirectionTolerance * Mathf.Deg2Rad);
        }

        /// <summary>
        /// Distance from p to the segment a–b; fraction is where the closest point lies along it
        /// (0 at a, 1 at b), so a fast swing that passed over a note is caught between two frames.
        /// </summary>
        public static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b, out float fraction)
        {
            Vector2 ab = b - a;
            float length = ab.sqrMagnitude;
            fraction = length > 1e-12f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / length) : 0;
            return Vector2.Distance(p, a + ab * fraction);
        }
    }
}
