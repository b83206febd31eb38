// Stand-in for the Unity engine: Mathf and the small value types (Vector2, Vector4, Rect, Bounds, Color, Color32), and the Vector3 members DTIO uses.
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static float Abs(float _f)
        {
            return Math.Abs(_f);
        }

        public static float Min(float _a, float _b)
        {
            return _a < _b ? _a : _b;
        }

        public static float Max(float _a, float _b)
        {
            return _a > _b ? _a : _b;
        }

        public static int Max(int _a, int _b)
        {
            return _a > _b ? _a : _b;
        }

        public static float Clamp(float _value, float _min, float _max)
        {
            return _value < _min ? _min : (_value > _max ? _max : _value);
        }

        public static float Clamp01(float _value)
        {
            return Clamp(_value, 0f, 1f);
        }

        public static float Sqrt(float _f)
        {
            return (float)Math.Sqrt(_f);
        }

        public static float Exp(float _power)
        {
            return (float)Math.Exp(_power);
        }

        public static float Cos(float _f)
        {
            return (float)Math.Cos(_f);
        }

        public static float Sin(float _f)
        {
            return (float)Math.Sin(_f);
        }

        public static int CeilToInt(float _f)
        {
            return (int)Math.Ceiling(_f);
        }

        // Rounds half to even, as Unity does.
        public static int RoundToInt(float _f)
        {
            return (int)Math.Round(_f);
        }
    }

    public partial struct Vector3
    {
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static float Dot(Vector3 _lhs, Vector3 _rhs)
        {
            return _lhs.x * _rhs.x + _lhs.y * _rhs.y + _lhs.z * _rhs.z;
        }

        public static Vector3 Cross(Vector3 _lhs, Vector3 _rhs)
        {
            return new Vector3(_lhs.y * _rhs.z - _lhs.z * _rhs.y, _lhs.z * _rhs.x - _lhs.x * _rhs.z, _lhs.x * _rhs.y - _lhs.y * _rhs.x);
        }

        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        // The unit vector in the same direction; zero for a vector too short to normalise.
        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1E-05f ? new Vector3(x / m, y / m, z / m) : zero;
            }
        }
    }

    public partial struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float _x, float _y)
        {
            x = _x;
            y = _y;
        }

        public float sqrMagnitude => x * x + y * y;

        public static float Dot(Vector2 _lhs, Vector2 _rhs)
        {
            return _lhs.x * _rhs.x + _lhs.y * _rhs.y;
        }

        public static float Distance(Vector2 _a, Vector2 _b)
        {
            return (float)Math.Sqrt((_a - _b).sqrMagnitude);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public partial struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Vector4 zero => new Vector4();
    }

    public partial struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float _x, float _y, float _width, float _height)
        {
            x = _x;
            y = _y;
            width = _width;
            height = _height;
        }
    }

    // An axis-aligned box given by its center and full size.
    public partial struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 _center, Vector3 _size)
        {
            center = _center;
            size = _size;
        }

        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Contains(Vector3 _point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            return _point.x >= lo.x && _point.x <= hi.x && _point.y >= lo.y && _point.y <= hi.y && _point.z >= lo.z && _point.z <= hi.z;
        }

        // The squared distance from the point to the box; zero inside it.
        public float SqrDistance(Vector3 _point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            float dx = Math.Max(0f, Math.Max(lo.x - _point.x, _point.x - hi.x));
            float dy = Math.Max(0f, Math.Max(lo.y - _point.y, _point.y - hi.y));
            float dz = Math.Max(0f, Math.Max(lo.z - _point.z, _point.z - hi.z));
            return dx * dx + dy * dy + dz * dz;
        }
    }

    public partial struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float _r, float _g, float _b, float _a)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }

        public Color(float _r, float _g, float _b) : this(_r, _g, _b, 1f)
        {
        }
    }

    public partial struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte _r, byte _g, byte _b, byte _a)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }
    }
}
