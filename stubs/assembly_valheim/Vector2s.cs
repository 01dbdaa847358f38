// Stand-in for the game's Vector2s (assembly_valheim): a zone's grid coordinates, usable as a key.
using System;

/// <summary>
/// Equals, == and the hash use x and y alone.
/// </summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public static readonly Vector2s zero = new Vector2s(0, 0);
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}
