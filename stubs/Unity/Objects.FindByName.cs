// Stand-in for the Unity engine: finding an active game object by its name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GameObject
    {
        // Every game object made so far, held weakly so that dropped objects can go.
        internal static readonly List<WeakReference<GameObject>> created = new List<WeakReference<GameObject>>();

        // The first active, not destroyed game object with that name, or null.
        public static GameObject Find(string _name)
        {
            created.RemoveAll(r => !r.TryGetTarget(out GameObject _));
            foreach (WeakReference<GameObject> reference in created)
            {
                if (reference.TryGetTarget(out GameObject go) && go != null && go.name == _name && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }
    }
}
