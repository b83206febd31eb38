// Stand-in for the Unity engine: the object tree DTIO walks (destroyed objects, components looked up on game objects and their children, transform hierarchy and rotation), MonoBehaviour updates and coroutines, LayerMask and Resources.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        private bool destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object _x, Object _y)
        {
            bool xNull = (object)_x == null || _x.destroyed;
            bool yNull = (object)_y == null || _y.destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(_x, _y);
        }

        public static bool operator !=(Object _x, Object _y)
        {
            return !(_x == _y);
        }

        public static implicit operator bool(Object _exists)
        {
            return _exists != null;
        }

        public override bool Equals(object _other)
        {
            return _other is Object o ? this == o : (_other == null && destroyed);
        }

        // The object's instance id, as in Unity, so that sets of objects keep one order from run to run.
        public override int GetHashCode()
        {
            return instanceId;
        }

        // Objects survive scene loads anyway: the stand-in has one scene.
        public static void DontDestroyOnLoad(Object _target)
        {
        }

        // Called by Destroy: a game object takes its components and the objects below it along.
        internal void MarkDestroyed()
        {
            if (destroyed)
            {
                return;
            }
            destroyed = true;
            if (this is GameObject go)
            {
                foreach (Component c in go.components.ToArray())
                {
                    c.MarkDestroyed();
                }
                foreach (Transform child in go.transform.children.ToArray())
                {
                    child.gameObject.MarkDestroyed();
                    child.gameObject.SetActive(false);
                }
                go.transform.MarkDestroyed();
                if (go.transform.parent != null)
                {
                    go.transform.parent.children.Remove(go.transform);
                }
            }
            else if (this is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Remove(behaviour);
                Coroutine.running.RemoveAll(c => c.owner == behaviour);
            }
        }
    }

    public partial class GameObject
    {
        // A new object with the given components; a RectTransform asked for replaces the plain transform.
        public GameObject(string _name, params Type[] _components) : this(_name)
        {
            foreach (Type type in _components)
            {
                if (type == typeof(RectTransform))
                {
                    transform = new RectTransform { gameObject = this, name = _name };
                }
                else if (type != typeof(Transform))
                {
                    AddComponent(type);
                }
            }
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal Component AddComponent(Type _componentType)
        {
            var component = (Component)Activator.CreateInstance(_componentType);
            Attach(component);
            return component;
        }

        // A primitive shape: a mesh filter, a renderer and a box collider.
        public static GameObject CreatePrimitive(PrimitiveType _type)
        {
            var go = new GameObject(_type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = _type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T GetComponent<T>() where T : class
        {
            if (transform is T self)
            {
                return self;
            }
            foreach (Component c in components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool _includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, _includeInactive, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        // Every T on this object and on the objects below it, depth first.
        public T[] GetComponentsInChildren<T>(bool _includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, _includeInactive, found, false);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject _go, bool _includeInactive, List<T> _found, bool _firstOnly) where T : class
        {
            if (!_includeInactive && !_go.activeSelf)
            {
                return;
            }
            if (_go.transform is T t)
            {
                _found.Add(t);
            }
            foreach (Component c in _go.components)
            {
                if (c is T found)
                {
                    _found.Add(found);
                }
            }
            foreach (Transform child in _go.transform.children)
            {
                if (_firstOnly && _found.Count > 0)
                {
                    return;
                }
                Collect(child.gameObject, _includeInactive, _found, _firstOnly);
            }
        }

        // Adds the component to this object; a behaviour is woken and joins the update loop.
        internal void Attach(Component _component)
        {
            _component.gameObject = this;
            _component.name = name;
            components.Add(_component);
            if (_component is Collider collider)
            {
                Physics.colliders.Add(collider);
            }
            if (_component is Camera camera)
            {
                Camera.cameras.Add(camera);
            }
            if (_component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
                behaviour.SendMessageToSelf("Awake");
                behaviour.SendMessageToSelf("OnEnable");
            }
        }
    }

    public partial class Component
    {
        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>() where T : class
        {
            return gameObject.GetComponentInChildren<T>(false);
        }

        // A component that was made without a game object (an entity the world created directly) has nothing under it.
        public T[] GetComponentsInChildren<T>(bool _includeInactive) where T : class
        {
            return gameObject != null ? gameObject.GetComponentsInChildren<T>(_includeInactive) : new T[0];
        }
    }

    public partial class Transform
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;

        // World position and rotation follow the parent's (scale is not inherited in the stand-in).
        public Vector3 position
        {
            get => parentTransform == null ? localPositionValue : parentTransform.position + parentTransform.rotation * localPositionValue;
            set => localPositionValue = parentTransform == null ? value : Conjugate(parentTransform.rotation) * (value - parentTransform.position);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set => localRotationValue = parentTransform == null ? value : Conjugate(parentTransform.rotation) * value;
        }

        public Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set => localRotationValue = value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        // The local rotation as degrees about x, y and z (z applied first, then x, then y), each in [0, 360).
        public Vector3 localEulerAngles
        {
            get
            {
                Quaternion q = localRotationValue;
                float m02 = 2f * (q.x * q.z + q.w * q.y);
                float m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
                float m12 = 2f * (q.y * q.z - q.w * q.x);
                float m10 = 2f * (q.x * q.y + q.w * q.z);
                float m11 = 1f - 2f * (q.x * q.x + q.z * q.z);
                float ex = (float)Math.Asin(Mathf.Clamp(-m12, -1f, 1f)) * Mathf.Rad2Deg;
                float ey = Mathf.Atan2(m02, m22) * Mathf.Rad2Deg;
                float ez = Mathf.Atan2(m10, m11) * Mathf.Rad2Deg;
                return new Vector3(Mathf.Repeat(ex, 360f), Mathf.Repeat(ey, 360f), Mathf.Repeat(ez, 360f));
            }
            set => localRotationValue = Quaternion.Euler(value.x, value.y, value.z);
        }

        private static Quaternion Conjugate(Quaternion _q)
        {
            return new Quaternion(-_q.x, -_q.y, -_q.z, _q.w);
        }

        // Moves the transform under the new parent, keeping its world place or its local one.
        internal void Reparent(Transform _parent, bool _worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
            }
            parentTransform = _parent;
            if (_parent != null)
            {
                _parent.children.Add(this);
            }
            if (_worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public void SetAsFirstSibling()
        {
            if (parent != null && parent.children.Remove(this))
            {
                parent.children.Insert(0, this);
            }
        }

        public void SetAsLastSibling()
        {
            if (parent != null && parent.children.Remove(this))
            {
                parent.children.Add(this);
            }
        }

        public bool IsChildOf(Transform _parent)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == _parent)
                {
                    return true;
                }
            }
            return false;
        }

        // The first transform below this one (at any depth) with the given name.
        public Transform FindInChilds(string _name, bool _onlyActive = false)
        {
            foreach (Transform child in children)
            {
                if (_onlyActive && !child.gameObject.activeSelf)
                {
                    continue;
                }
                if (child.name == _name)
                {
                    return child;
                }
                Transform found = child.FindInChilds(_name, _onlyActive);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    // A running coroutine: the routine and the routines it waits on.
    public sealed partial class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly Stack<IEnumerator> frames = new Stack<IEnumerator>();
        internal MonoBehaviour owner;

        // Moves the routine on until it waits for a later frame (yield null or an unfinished operation) or ends.
        internal void Step()
        {
            while (frames.Count > 0)
            {
                IEnumerator top = frames.Peek();
                if (!top.MoveNext())
                {
                    frames.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    frames.Push(nested);
                    continue;
                }
                if (current is AsyncOperation operation && operation.isDone)
                {
                    continue;
                }
                return;
            }
            running.Remove(this);
        }
    }

    public partial class MonoBehaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        // Runs the routine now up to its first wait; it goes on at each frame.
        public Coroutine StartCoroutine(IEnumerator _routine)
        {
            var coroutine = new Coroutine { owner = this };
            coroutine.frames.Push(_routine);
            Coroutine.running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine _routine)
        {
            if (_routine != null && _routine.owner == this)
            {
                Coroutine.running.Remove(_routine);
            }
        }

        // Calls a parameterless message method (Awake, Update, ...) that the behaviour declares, as the engine does.
        internal void SendMessageToSelf(string _methodName)
        {
            var method = GetType().GetMethod(_methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }

        // One engine frame: each enabled behaviour on an active object gets Update, then the coroutines go on.
        internal static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                if (behaviour != null && behaviour.enabled && behaviour.gameObject != null && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.SendMessageToSelf("Update");
                }
            }
            foreach (Coroutine coroutine in Coroutine.running.ToArray())
            {
                if (Coroutine.running.Contains(coroutine))
                {
                    coroutine.Step();
                }
            }
        }
    }

    // Work that finishes later; the stand-in's operations finish when they start.
    public partial class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static partial class LayerMask
    {
        private static readonly string[] layerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int NameToLayer(string _layerName)
        {
            return Array.IndexOf(layerNames, _layerName);
        }

        public static string LayerToName(int _layer)
        {
            return _layer >= 0 && _layer < layerNames.Length ? layerNames[_layer] : "";
        }
    }

    public static partial class Time
    {
        // The stand-in's time is never scaled.
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
    }

    public enum PrimitiveType
    {
        Cube = 3
    }

    public static partial class Resources
    {
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        // The engine's built-in asset of that name, made once.
        public static T GetBuiltinResource<T>(string _path) where T : Object, new()
        {
            if (!builtin.TryGetValue(_path, out Object asset))
            {
                asset = new T { name = System.IO.Path.GetFileNameWithoutExtension(_path) };
                builtin[_path] = asset;
            }
            return (T)asset;
        }
    }
}
