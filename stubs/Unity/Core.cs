// Stand-in for the Unity engine: vectors, time, and game objects with their transforms (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float _x, float _y, float _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Components must match exactly here, unlike Unity, where == also counts approximately
        /// equal vectors as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public static partial class Time
    {
        public static float time;
        /// <summary>
        /// Both are writable fields and deltaTime starts at a fixed 0.05, unlike Unity, where they
        /// are read-only and the engine updates them each frame.
        /// </summary>
        public static float deltaTime = 0.05f;
    }

    public partial class Object
    {
        public string name;
    }

    public partial class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
    }

    public partial class Behaviour : Component
    {
        public bool enabled = true;
    }

    public partial class MonoBehaviour : Behaviour
    {
    }

    public partial class Transform : Component
    {
        public Vector3 localScale = Vector3.one;
    }

    public partial class GameObject : Object
    {
        public readonly Transform transform;
        private bool active = true;

        public GameObject(string _name = "GameObject")
        {
            name = _name;
            transform = new Transform { gameObject = this, name = _name };
            created.Add(new WeakReference<GameObject>(this));
        }

        public bool activeSelf => active;

        public void SetActive(bool _value)
        {
            active = _value;
        }
    }
}
