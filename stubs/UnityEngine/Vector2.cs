// Stand-in for UnityEngine.Vector2: a 2D float vector.
using System;

namespace UnityEngine
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float sqrMagnitude => x * x + y * y;

        public bool Equals(Vector2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object other) => other is Vector2 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        /// <summary>
        /// Formats with the current culture, unlike Unity, which formats with the invariant
        /// culture.
        /// </summary>
        public override string ToString() => $"({x:F2}, {y:F2})";
    }
}
