// Stand-in for the Unity engine: UnityEngine.Scripting, whose Preserve attribute keeps code from being stripped.
using System;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public partial class PreserveAttribute : Attribute
    {
    }
}
