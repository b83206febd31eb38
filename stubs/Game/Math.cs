// Stand-in for 7 Days to Die: integer block positions and small helpers.
using System;
using UnityEngine;

public partial struct Vector3i : IEquatable<Vector3i>
{
    public int x;
    public int y;
    public int z;

    public Vector3i(int _x, int _y, int _z)
    {
        x = _x;
        y = _y;
        z = _z;
    }

    public Vector3i(Vector3 _v)
    {
        x = (int)Math.Floor(_v.x);
        y = (int)Math.Floor(_v.y);
        z = (int)Math.Floor(_v.z);
    }

    public Vector3 ToVector3()
    {
        return new Vector3(x, y, z);
    }

    public static Vector3i operator +(Vector3i a, Vector3i b) => new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3i operator -(Vector3i a, Vector3i b) => new Vector3i(a.x - b.x, a.y - b.y, a.z - b.z);
    public static bool operator ==(Vector3i a, Vector3i b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(Vector3i a, Vector3i b) => !(a == b);

    public bool Equals(Vector3i other) => this == other;
    public override bool Equals(object obj) => obj is Vector3i v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => x + ", " + y + ", " + z;
}

public static partial class Utils
{
    public static int FastMax(int _a, int _b)
    {
        return _a > _b ? _a : _b;
    }
}
