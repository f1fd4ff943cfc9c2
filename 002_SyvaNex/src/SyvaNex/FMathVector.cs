using System;
using UnityEngine;

namespace SyvaNex
{
    /// <summary>
    /// Plane vector helpers on x and y.
    /// </summary>
    public static class FMathVector
    {
        public static float Distance(Vector2 a, Vector2 b)
        {
            float x = b.x - a.x, y = b.y - a.y;
            return (float)Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Angle of to - from, in radians.
        /// </summary>
        public static float RadianUni(Vector2 from, Vector2 to) => (float)Math.Atan2(to.y - from.y, to.x - from.x);

        /// <summary>
        /// The vector of that length at that angle.
        /// </summary>
        public static Vector2 ForwardXY(float distance, float radian) =>
            new Vector2((float)Math.Cos(radian) * distance, (float)Math.Sin(radian) * distance);
    }
}
