// Stand-in for the Unity engine: the Object, GameObject, Component and Transform members DTIO uses (hide flags, destroy, tags, layers, components, parents) and colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        public HideFlags hideFlags;

        // A destroyed game object goes inactive; a destroyed component leaves its game object.
        public static void Destroy(Object _obj)
        {
            _obj?.MarkDestroyed();
            if (_obj is GameObject go)
            {
                go.SetActive(false);
            }
            else if (_obj is Component c && c.gameObject != null)
            {
                c.gameObject.components.Remove(c);
            }
        }
    }

    public partial class GameObject
    {
        internal readonly List<Component> components = new List<Component>();

        public string tag = "Untagged";
        public int layer;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            return component;
        }
    }

    public partial class Component
    {
        public string tag => gameObject.tag;

        public bool CompareTag(string _tag)
        {
            return gameObject.tag == _tag;
        }

        // The first T on this object or on the objects above it.
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (Component c in t.gameObject.components)
                {
                    if (c is T found)
                    {
                        return found;
                    }
                }
            }
            return null;
        }
    }

    public partial class Transform
    {
        public Transform parent { get => parentTransform; set => Reparent(value, true); }

        public void SetParent(Transform _parent, bool _worldPositionStays)
        {
            Reparent(_parent, _worldPositionStays);
        }
    }

    public partial class Collider : Component
    {
    }
}
