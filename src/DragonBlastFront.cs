using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// The blast's shock front. At the moment of the blast it already stands at StartRadii of the
    /// blast radius (where the dust ring's band begins, see DragonBlastSmoke.RingPerSquareMetre)
    /// and from there it runs outward at a constant speed. The listener's jolt, the sound delay and
    /// the ring all read it, so they stay in step.
    /// </summary>
    internal static class DragonBlastFront
    {
        internal const float StartRadii = 0.4f;

        /// <summary>
        /// Seconds until the front reaches a point distance metres from the blast; 0 for a point the
        /// front already covers when it starts. Speeds below 1 m/s count as 1.
        /// </summary>
        internal static float Arrival(float distance, float radius, float speed)
        {
            return Mathf.Max(0f, distance - StartRadii * radius) / Mathf.Max(1f, speed);
        }

        /// <summary>
        /// How far from the blast the front is after seconds.
        /// </summary>
        internal static float Radius(float seconds, float radius, float speed)
        {
            return StartRadii * radius + Mathf.Max(1f, speed) * Mathf.Max(0f, seconds);
        }
    }
}
