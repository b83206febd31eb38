// Stand-in for 7 Days to Die: an entity's path navigator and path (GamePath), and the traversal rule for paths that break no blocks.
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;

namespace GamePath
{
    // Plans and follows an entity's path.
    public partial class PathNavigate
    {
        private PathEntity currentPath;
        private bool planning;

        public bool isPlanningPath()
        {
            return planning;
        }

        public PathEntity getPath()
        {
            return currentPath;
        }

        // A planned path replaces the one being followed, and planning is over.
        public void setPath(PathEntity _path)
        {
            currentPath = _path;
            planning = false;
        }
    }

    // A planned path as a list of points, with the index of the next point to reach.
    public partial class PathEntity
    {
        public readonly List<Vector3> points = new List<Vector3>();
        public int currentPathIndex;

        public bool HasPoints()
        {
            return points.Count > 0;
        }

        public bool isFinished()
        {
            return currentPathIndex >= points.Count;
        }

        public Vector3 GetEndPos()
        {
            return points.Count > 0 ? points[points.Count - 1] : Vector3.zero;
        }

        public int NodeCountRemaining()
        {
            return System.Math.Max(0, points.Count - currentPathIndex);
        }
    }

    // Lets a path use only nodes and connections whose tag the path allows, so it never goes through blocks it would have to break.
    public partial class TraversalProviderNoBreak : ITraversalProvider
    {
        public bool CanTraverseConnection(Path _path, Connection _connection)
        {
            return _connection.node != null && !_connection.node.Destroyed && IsTagEnabled(_path, _connection.tag);
        }

        public bool CanTraverse(Path _path, GraphNode _node, int _gridDirection)
        {
            return _node != null && !_node.Destroyed && IsTagEnabled(_path, _node.Tag);
        }

        // No cost on top of the distance.
        public uint GetTraversalCost(Path _path, GraphNode _node)
        {
            return 0;
        }

        private static bool IsTagEnabled(Path _path, uint _tag)
        {
            return _path == null || ((_path.enabledTags >> (int)_tag) & 1) != 0;
        }
    }
}
