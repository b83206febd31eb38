// Stand-in for Unity: finding the loaded behaviours of a type, and keys held down on the keyboard.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        // Every live behaviour of that type; those on inactive objects only when asked for.
        public static T[] FindObjectsOfType<T>(bool _includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (MonoBehaviour behaviour in MonoBehaviour.live)
            {
                if (behaviour is T t && (_includeInactive || (behaviour.gameObject != null && behaviour.gameObject.activeInHierarchy)))
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    public static partial class Input
    {
        // The key goes down and stays down until it is released.
        public static void PressKey(KeyCode _key)
        {
            keysDown.Add(_key);
        }

        public static void ReleaseKey(KeyCode _key)
        {
            keysDown.Remove(_key);
        }
    }
}
