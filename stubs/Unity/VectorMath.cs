// Stand-in for the Unity engine: the vector, rotation, colour and Mathf members DTIO uses beyond the basic ones, and Ray.
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static int FloorToInt(float _f)
        {
            return (int)Math.Floor(_f);
        }

        // The largest of the values; zero when there are none.
        public static float Max(params float[] _values)
        {
            if (_values == null || _values.Length == 0)
            {
                return 0f;
            }
            float best = _values[0];
            for (int i = 1; i < _values.Length; i++)
            {
                if (_values[i] > best)
                {
                    best = _values[i];
                }
            }
            return best;
        }

        public static float Ceil(float _f)
        {
            return (float)Math.Ceiling(_f);
        }

        public static int Min(int _a, int _b)
        {
            return _a < _b ? _a : _b;
        }

        public static int Abs(int _value)
        {
            return Math.Abs(_value);
        }

        public static int Clamp(int _value, int _min, int _max)
        {
            return _value < _min ? _min : (_value > _max ? _max : _value);
        }

        public static float Lerp(float _a, float _b, float _t)
        {
            return _a + (_b - _a) * Clamp01(_t);
        }

        public static float InverseLerp(float _a, float _b, float _value)
        {
            return _a != _b ? Clamp01((_value - _a) / (_b - _a)) : 0f;
        }

        public static float MoveTowards(float _current, float _target, float _maxDelta)
        {
            if (Math.Abs(_target - _current) <= _maxDelta)
            {
                return _target;
            }
            return _current + Math.Sign(_target - _current) * _maxDelta;
        }

        // Wraps the value into [0, length).
        public static float Repeat(float _t, float _length)
        {
            return Clamp(_t - (float)Math.Floor(_t / _length) * _length, 0f, _length);
        }

        // Sign of the value, with zero counted as positive.
        public static float Sign(float _f)
        {
            return _f >= 0f ? 1f : -1f;
        }

        public static float Tan(float _f)
        {
            return (float)Math.Tan(_f);
        }

        public static float Atan2(float _y, float _x)
        {
            return (float)Math.Atan2(_y, _x);
        }

        public static float Pow(float _f, float _p)
        {
            return (float)Math.Pow(_f, _p);
        }

        // Hermite interpolation between from and to.
        public static float SmoothStep(float _from, float _to, float _t)
        {
            _t = Clamp01(_t);
            _t = -2f * _t * _t * _t + 3f * _t * _t;
            return _to * _t + _from * (1f - _t);
        }

        public static bool Approximately(float _a, float _b)
        {
            return Math.Abs(_b - _a) < Math.Max(1E-06f * Math.Max(Math.Abs(_a), Math.Abs(_b)), float.Epsilon * 8f);
        }
    }

    public partial struct Vector3
    {
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Distance(Vector3 _a, Vector3 _b)
        {
            return (_a - _b).magnitude;
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static Vector3 Lerp(Vector3 _a, Vector3 _b, float _t)
        {
            _t = Mathf.Clamp01(_t);
            return _a + (_b - _a) * _t;
        }

        public static Vector3 MoveTowards(Vector3 _current, Vector3 _target, float _maxDistanceDelta)
        {
            Vector3 delta = _target - _current;
            float distance = delta.magnitude;
            if (distance <= _maxDistanceDelta || distance == 0f)
            {
                return _target;
            }
            return _current + delta / distance * _maxDistanceDelta;
        }

        // The vector with its component along the plane normal removed.
        public static Vector3 ProjectOnPlane(Vector3 _vector, Vector3 _planeNormal)
        {
            float sqr = _planeNormal.sqrMagnitude;
            if (sqr < float.Epsilon)
            {
                return _vector;
            }
            return _vector - _planeNormal * (Dot(_vector, _planeNormal) / sqr);
        }

        // The angle in degrees between the two directions.
        public static float Angle(Vector3 _from, Vector3 _to)
        {
            float denominator = (float)Math.Sqrt(_from.sqrMagnitude * _to.sqrMagnitude);
            if (denominator < 1E-15f)
            {
                return 0f;
            }
            float dot = Mathf.Clamp(Dot(_from, _to) / denominator, -1f, 1f);
            return (float)Math.Acos(dot) * Mathf.Rad2Deg;
        }

        // Turns the direction of current towards target by at most maxRadiansDelta, and its length towards target's by at most maxMagnitudeDelta.
        public static Vector3 RotateTowards(Vector3 _current, Vector3 _target, float _maxRadiansDelta, float _maxMagnitudeDelta)
        {
            float currentLength = _current.magnitude;
            float targetLength = _target.magnitude;
            if (currentLength < 1E-05f || targetLength < 1E-05f)
            {
                return MoveTowards(_current, _target, _maxMagnitudeDelta);
            }
            Vector3 from = _current / currentLength;
            Vector3 to = _target / targetLength;
            float angle = Angle(from, to) * Mathf.Deg2Rad;
            float length = Mathf.MoveTowards(currentLength, targetLength, _maxMagnitudeDelta);
            if (angle <= _maxRadiansDelta || angle < 1E-06f)
            {
                return to * length;
            }
            Vector3 axis = Cross(from, to);
            if (axis.sqrMagnitude < 1E-12f)
            {
                // Opposite directions: turn about any axis perpendicular to the current one.
                axis = Cross(from, Math.Abs(from.y) < 0.99f ? up : right);
            }
            Vector3 turned = Quaternion.AngleAxis(_maxRadiansDelta * Mathf.Rad2Deg, axis) * from;
            return turned * length;
        }
    }

    public partial struct Vector2
    {
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>
        /// This compares the components exactly, unlike Unity, whose == counts vectors as equal
        /// when they are less than 1e-5 apart.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        /// <summary>
        /// Components are printed in full, unlike Unity, which rounds each one to a fixed few
        /// decimals.
        /// </summary>
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public partial struct Vector4
    {
        public Vector4(float _x, float _y, float _z, float _w)
        {
            x = _x;
            y = _y;
            z = _z;
            w = _w;
        }
    }

    // A rotation as a unit quaternion.
    public partial struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float _x, float _y, float _z, float _w)
        {
            x = _x;
            y = _y;
            z = _z;
            w = _w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float _angle, Vector3 _axis)
        {
            Vector3 n = _axis.normalized;
            double half = _angle * Mathf.Deg2Rad * 0.5;
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        // Rotation by z degrees about z, then x about x, then y about y.
        public static Quaternion Euler(float _x, float _y, float _z)
        {
            return AngleAxis(_y, Vector3.up) * AngleAxis(_x, Vector3.right) * AngleAxis(_z, Vector3.forward);
        }

        public static Quaternion LookRotation(Vector3 _forward)
        {
            return LookRotation(_forward, Vector3.up);
        }

        // The rotation whose forward axis is the given direction and whose up axis leans towards upwards.
        public static Quaternion LookRotation(Vector3 _forward, Vector3 _upwards)
        {
            Vector3 f = _forward.normalized;
            if (f.sqrMagnitude < 1E-10f)
            {
                return identity;
            }
            Vector3 r = Vector3.Cross(_upwards, f).normalized;
            if (r.sqrMagnitude < 1E-10f)
            {
                r = Vector3.Cross(Math.Abs(f.y) < 0.99f ? Vector3.up : Vector3.right, f).normalized;
            }
            Vector3 u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x;
            float m10 = r.y, m11 = u.y, m12 = f.y;
            float m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return q;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        // Rotates the point.
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        /// <summary>
        /// Components are printed in full, unlike Unity, which rounds each one to a fixed few
        /// decimals.
        /// </summary>
        public override string ToString() => "(" + x + ", " + y + ", " + z + ", " + w + ")";
    }

    public partial struct Color
    {
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);

        public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);

        public static Color Lerp(Color _a, Color _b, float _t)
        {
            _t = Mathf.Clamp01(_t);
            return new Color(_a.r + (_b.r - _a.r) * _t, _a.g + (_b.g - _a.g) * _t, _a.b + (_b.b - _a.b) * _t, _a.a + (_b.a - _a.a) * _t);
        }
    }

    public partial struct Bounds
    {
        public void Expand(float _amount)
        {
            size += new Vector3(_amount, _amount, _amount);
        }

        // Grows the box to hold the point.
        public void Encapsulate(Vector3 _point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            lo = new Vector3(Math.Min(lo.x, _point.x), Math.Min(lo.y, _point.y), Math.Min(lo.z, _point.z));
            hi = new Vector3(Math.Max(hi.x, _point.x), Math.Max(hi.y, _point.y), Math.Max(hi.z, _point.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }

        // Grows the box to hold the other box.
        public void Encapsulate(Bounds _bounds)
        {
            Encapsulate(_bounds.min);
            Encapsulate(_bounds.max);
        }

        // Whether the ray meets the box (slab test), with the distance along the ray where it enters.
        public bool IntersectRay(Ray _ray, out float _distance)
        {
            _distance = 0f;
            Vector3 lo = min;
            Vector3 hi = max;
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            float[] origin = { _ray.origin.x, _ray.origin.y, _ray.origin.z };
            float[] dir = { _ray.direction.x, _ray.direction.y, _ray.direction.z };
            float[] lows = { lo.x, lo.y, lo.z };
            float[] highs = { hi.x, hi.y, hi.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1E-12f)
                {
                    if (origin[i] < lows[i] || origin[i] > highs[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lows[i] - origin[i]) / dir[i];
                float t2 = (highs[i] - origin[i]) / dir[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            if (tMax < tMin || tMax < 0f)
            {
                return false;
            }
            _distance = Math.Max(0f, tMin);
            return true;
        }
    }

    // A half-line from an origin along a unit direction.
    public partial struct Ray
    {
        private Vector3 m_Direction;

        public Vector3 origin;

        public Ray(Vector3 _origin, Vector3 _direction)
        {
            origin = _origin;
            m_Direction = _direction.normalized;
        }

        public Vector3 direction
        {
            get => m_Direction;
            set => m_Direction = value.normalized;
        }
    }
}

