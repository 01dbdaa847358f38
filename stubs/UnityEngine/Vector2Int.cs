// Stand-in for UnityEngine.Vector2Int: a 2D int vector (zone and grid coordinates).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Lacks Unity's ==, != and arithmetic operators.
    /// </summary>
    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(Vector2Int other) => x == other.x && y == other.y;
        public override bool Equals(object other) => other is Vector2Int v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => $"({x}, {y})";
    }
}
