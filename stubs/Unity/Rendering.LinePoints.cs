// Stand-in for the Unity engine: reading back the points of a line.
namespace UnityEngine
{
    public partial class LineRenderer
    {
        public Vector3 GetPosition(int _index)
        {
            return positions[_index];
        }
    }
}
