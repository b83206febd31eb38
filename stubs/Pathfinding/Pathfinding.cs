// Stand-in for A* Pathfinding Project: the graph (the game's voxel grid), its nodes and connections, path requests (ABPath, ConstantPath) searched on the pathfinder's update, nearest-node queries and traversal providers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    // A position in thousandths of a world unit.
    public partial struct Int3
    {
        public const int Precision = 1000;

        public int x;
        public int y;
        public int z;

        public Int3(int _x, int _y, int _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        public static explicit operator Vector3(Int3 _ob)
        {
            return new Vector3(_ob.x / (float)Precision, _ob.y / (float)Precision, _ob.z / (float)Precision);
        }

        public static explicit operator Int3(Vector3 _ob)
        {
            return new Int3((int)Math.Round(_ob.x * Precision), (int)Math.Round(_ob.y * Precision), (int)Math.Round(_ob.z * Precision));
        }

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    // A way from one node to another: the node it leads to, with the tag and payload (a door, for one) that the graph gave it.
    public partial struct Connection
    {
        public GraphNode node;
        public uint tag;
        public object payload;
        // The grid direction of the step, or -1 for a connection off the grid.
        internal int gridDirection;
    }

    public abstract partial class GraphNode
    {
        private static int nextNodeIndex;

        internal readonly List<Connection> connections = new List<Connection>();

        public Int3 position;
        public uint Tag;

        protected GraphNode()
        {
            NodeIndex = ++nextNodeIndex;
        }

        public int NodeIndex { get; private set; }
        public bool Destroyed { get; internal set; }

        // Calls the action with each node this one connects to.
        public void GetConnections(Action<GraphNode> _action)
        {
            foreach (Connection connection in connections)
            {
                _action(connection.node);
            }
        }
    }

    public abstract partial class NavGraph
    {
        internal readonly List<GraphNode> nodes = new List<GraphNode>();
    }

    public partial class AstarData
    {
        public NavGraph[] graphs = new NavGraph[0];
    }

    // Which nodes a nearest-node query may give: by default any node whose tag is in the mask.
    public partial class NNConstraint
    {
        public int tags = -1;

        public static NNConstraint Default => new NNConstraint();

        internal bool Suitable(GraphNode _node)
        {
            return ((tags >> (int)_node.Tag) & 1) != 0;
        }
    }

    public partial struct NNInfo
    {
        public GraphNode node;
    }

    public enum PathCompleteState
    {
        NotCalculated = 0,
        Error = 1,
        Complete = 2,
        Partial = 3
    }

    public delegate void OnPathDelegate(Path _p);

    // Says which nodes and connections a path may use and what entering a node costs on top of the distance.
    public partial interface ITraversalProvider
    {
        bool CanTraverseConnection(Path _path, Connection _connection);

        bool CanTraverse(Path _path, GraphNode _node, int _gridDirection);

        uint GetTraversalCost(Path _path, GraphNode _node);
    }

    // A search request; the pathfinder fills in the result and calls the callback.
    public abstract partial class Path
    {
        protected OnPathDelegate callback;

        public int enabledTags = -1;
        public ITraversalProvider traversalProvider;
        // The game's flag for paths that may go through breakable blocks.
        public bool CanBreakBlocks = true;

        public List<Vector3> vectorPath = new List<Vector3>();

        public PathCompleteState CompleteState { get; protected set; }
        public string errorLog { get; private set; } = "";
        public bool error => CompleteState == PathCompleteState.Error;

        protected void FailWithError(string _msg)
        {
            errorLog += _msg;
            CompleteState = PathCompleteState.Error;
        }

        // Runs the search and reports it.
        internal void Calculate(AstarPath _pathfinder)
        {
            try
            {
                Search(_pathfinder);
            }
            catch (Exception e)
            {
                FailWithError(e.Message);
            }
            callback?.Invoke(this);
        }

        protected abstract void Search(AstarPath _pathfinder);

        internal bool CanEnter(GraphNode _node)
        {
            return !_node.Destroyed && ((enabledTags >> (int)_node.Tag) & 1) != 0;
        }

        // Whether the step along the connection may be taken, and its cost: distance in thousandths plus the provider's cost.
        internal bool TryStep(GraphNode _from, Connection _connection, out uint _cost)
        {
            _cost = 0;
            GraphNode to = _connection.node;
            if (to == null || !CanEnter(to))
            {
                return false;
            }
            if (traversalProvider != null)
            {
                bool allowed = _connection.gridDirection >= 0
                    ? traversalProvider.CanTraverse(this, to, _connection.gridDirection)
                    : traversalProvider.CanTraverseConnection(this, _connection);
                if (!allowed)
                {
                    return false;
                }
            }
            float distance = ((Vector3)to.position - (Vector3)_from.position).magnitude;
            _cost = (uint)Math.Round(distance * Int3.Precision) + (traversalProvider != null ? traversalProvider.GetTraversalCost(this, to) : 0);
            return true;
        }
    }

    // The cheapest path from the node nearest the start to the node nearest the end.
    public partial class ABPath : Path
    {
        internal Vector3 originalStartPoint;
        internal Vector3 originalEndPoint;
        internal GraphNode startNode;
        internal GraphNode endNode;
        public bool calculatePartial;

        public static ABPath Construct(Vector3 _start, Vector3 _end, OnPathDelegate _callback = null)
        {
            return new ABPath { originalStartPoint = _start, originalEndPoint = _end, callback = _callback };
        }

        protected override void Search(AstarPath _pathfinder)
        {
            var constraint = new NNConstraint { tags = enabledTags };
            startNode = _pathfinder.GetNearest(originalStartPoint, constraint).node;
            endNode = _pathfinder.GetNearest(originalEndPoint, constraint).node;
            if (startNode == null || endNode == null)
            {
                FailWithError("Couldn't find a node close to the " + (startNode == null ? "start" : "end") + " point");
                return;
            }
            Vector3 goal = (Vector3)endNode.position;
            var cost = new Dictionary<GraphNode, uint> { { startNode, 0 } };
            var parent = new Dictionary<GraphNode, GraphNode>();
            var closed = new HashSet<GraphNode>();
            var open = new PriorityQueue<GraphNode, float>();
            open.Enqueue(startNode, ((Vector3)startNode.position - goal).magnitude * Int3.Precision);
            GraphNode closest = startNode;
            float closestDistance = float.MaxValue;
            while (open.Count > 0)
            {
                GraphNode current = open.Dequeue();
                if (!closed.Add(current))
                {
                    continue;
                }
                float remaining = ((Vector3)current.position - goal).magnitude;
                if (remaining < closestDistance)
                {
                    closestDistance = remaining;
                    closest = current;
                }
                if (current == endNode)
                {
                    break;
                }
                foreach (Connection connection in current.connections)
                {
                    if (closed.Contains(connection.node) || !TryStep(current, connection, out uint step))
                    {
                        continue;
                    }
                    uint next = cost[current] + step;
                    if (!cost.TryGetValue(connection.node, out uint known) || next < known)
                    {
                        cost[connection.node] = next;
                        parent[connection.node] = current;
                        open.Enqueue(connection.node, next + ((Vector3)connection.node.position - goal).magnitude * Int3.Precision);
                    }
                }
            }
            GraphNode last = closed.Contains(endNode) ? endNode : (calculatePartial ? closest : null);
            if (last == null)
            {
                FailWithError("Searched all reachable nodes, but could not find target. This can happen if you have nodes with a different tag blocking the way to the goal.");
                return;
            }
            var nodes = new List<GraphNode>();
            for (GraphNode n = last; n != null; n = parent.TryGetValue(n, out GraphNode p) ? p : null)
            {
                nodes.Add(n);
            }
            nodes.Reverse();
            vectorPath = nodes.ConvertAll(n => (Vector3)n.position);
            CompleteState = last == endNode ? PathCompleteState.Complete : PathCompleteState.Partial;
        }
    }

    // Every node reachable from the start within the given cost.
    public partial class ConstantPath : Path
    {
        internal Vector3 originalStartPoint;
        public GraphNode startNode;
        internal int maxGScore;
        public List<GraphNode> allNodes = new List<GraphNode>();

        public static ConstantPath Construct(Vector3 _start, int _maxGScore, OnPathDelegate _callback = null)
        {
            return new ConstantPath { originalStartPoint = _start, maxGScore = _maxGScore, callback = _callback };
        }

        protected override void Search(AstarPath _pathfinder)
        {
            startNode = _pathfinder.GetNearest(originalStartPoint, new NNConstraint { tags = enabledTags }).node;
            if (startNode == null)
            {
                FailWithError("Could not find close node to the start point");
                return;
            }
            var cost = new Dictionary<GraphNode, uint> { { startNode, 0 } };
            var open = new PriorityQueue<GraphNode, uint>();
            var closed = new HashSet<GraphNode>();
            open.Enqueue(startNode, 0);
            var reached = new List<GraphNode>();
            while (open.Count > 0)
            {
                GraphNode current = open.Dequeue();
                if (!closed.Add(current))
                {
                    continue;
                }
                reached.Add(current);
                foreach (Connection connection in current.connections)
                {
                    if (closed.Contains(connection.node) || !TryStep(current, connection, out uint step))
                    {
                        continue;
                    }
                    uint next = cost[current] + step;
                    if (next <= (uint)Math.Max(0, maxGScore) && (!cost.TryGetValue(connection.node, out uint known) || next < known))
                    {
                        cost[connection.node] = next;
                        open.Enqueue(connection.node, next);
                    }
                }
            }
            allNodes = reached;
            vectorPath = reached.ConvertAll(n => (Vector3)n.position);
            CompleteState = PathCompleteState.Complete;
        }
    }
}

// The game's graph: one node per open voxel, each joined to its four horizontal grid neighbours and to the voxels above and below.
public partial class AstarVoxelGrid : Pathfinding.NavGraph
{
    public partial class VoxelNode : Pathfinding.GraphNode
    {
        // Grid directions: 0 is -z, 1 is +x, 2 is +z, 3 is -x.
        internal readonly VoxelNode[] neighbours = new VoxelNode[4];

        public Pathfinding.GraphNode GetNeighbourAlongDirection(int _direction)
        {
            return _direction >= 0 && _direction < 4 ? neighbours[_direction] : null;
        }
    }

    private static readonly Vector3[] gridSteps = { new Vector3(0f, 0f, -1f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f) };
    private readonly Dictionary<Pathfinding.Int3, VoxelNode> byPosition = new Dictionary<Pathfinding.Int3, VoxelNode>();

    // Adds a node for the voxel at the position (in whole units) and joins it to the nodes already beside it.
    internal VoxelNode AddNode(Vector3 _position, uint _tag)
    {
        var node = new VoxelNode { position = (Pathfinding.Int3)_position, Tag = _tag };
        byPosition[node.position] = node;
        nodes.Add(node);
        for (int direction = 0; direction < 4; direction++)
        {
            if (byPosition.TryGetValue((Pathfinding.Int3)(_position + gridSteps[direction]), out VoxelNode other) && !other.Destroyed)
            {
                node.neighbours[direction] = other;
                other.neighbours[(direction + 2) % 4] = node;
                node.connections.Add(new Pathfinding.Connection { node = other, gridDirection = direction });
                other.connections.Add(new Pathfinding.Connection { node = node, gridDirection = (direction + 2) % 4 });
            }
        }
        foreach (Vector3 step in new[] { Vector3.up, Vector3.down })
        {
            if (byPosition.TryGetValue((Pathfinding.Int3)(_position + step), out VoxelNode other) && !other.Destroyed)
            {
                node.connections.Add(new Pathfinding.Connection { node = other, gridDirection = -1 });
                other.connections.Add(new Pathfinding.Connection { node = node, gridDirection = -1 });
            }
        }
        return node;
    }
}

// The pathfinder: it holds the graphs and searches the paths asked of it on its next update.
public partial class AstarPath : MonoBehaviour
{
    private readonly LinkedList<Pathfinding.Path> queue = new LinkedList<Pathfinding.Path>();

    public static AstarPath active;

    public Pathfinding.AstarData data = new Pathfinding.AstarData();

    private void Awake()
    {
        active = this;
    }

    public static void StartPath(Pathfinding.Path _path, bool _pushToFront = false)
    {
        if (active == null)
        {
            throw new Exception("There is no AstarPath object in the scene or it has not been initialized yet");
        }
        if (_pushToFront)
        {
            active.queue.AddFirst(_path);
        }
        else
        {
            active.queue.AddLast(_path);
        }
    }

    // The closest node, in all graphs, that the constraint allows.
    public Pathfinding.NNInfo GetNearest(Vector3 _position, Pathfinding.NNConstraint _constraint)
    {
        var best = new Pathfinding.NNInfo();
        float bestDistance = float.MaxValue;
        // Every node of every graph is scanned, and the nearest allowed node wins however far away
        // it is. The A* Pathfinding Project's default constraint limits this to the pathfinder's
        // max nearest-node distance and gives no node beyond it. If no node is allowed, the
        // result's node stays null.
        foreach (Pathfinding.NavGraph graph in data.graphs)
        {
            foreach (Pathfinding.GraphNode node in graph.nodes)
            {
                if (node.Destroyed || (_constraint != null && !_constraint.Suitable(node)))
                {
                    continue;
                }
                Vector3 at = (Vector3)node.position;
                float distance = (at - _position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best.node = node;
                }
            }
        }
        return best;
    }

    // The paths asked for so far are searched and their callbacks called.
    private void Update()
    {
        // Every queued path is searched to the end within this one Update on the main thread, and
        // so is any path a callback queues during the loop. The A* Pathfinding Project instead
        // spreads searches over frames or worker threads.
        while (queue.Count > 0)
        {
            Pathfinding.Path path = queue.First.Value;
            queue.RemoveFirst();
            path.Calculate(this);
        }
    }
}
