/*
 * Keeps at most one debug route per drone entity id and redraws them as world-space line meshes,
 * grouped by colour into three buckets. ShowProof, ShowExecutionProof and RefreshExecutionProof
 * record or extend a route only for the local player's drones while Enabled is true, stamping an
 * expiry time; HideExecutionProof removes one at once. OnGameUpdate, hooked up once by Register,
 * sweeps expired routes when something changed or when a quarter second has passed, and rebuilds
 * every bucket mesh from scratch only when the dirty flag is set. The root and meshes are created
 * on the first draw and destroyed when no routes remain, when Enabled turns off, or on world or
 * game shutdown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Host-local debug lines for the player-reachability routes that
    /// DTIODroneNavigationRuntime plans and executes: a planned proof in blue,
    /// the proof a drone is executing in green, and its join segment in yellow.
    /// It draws only for the local owner and only while the AIR/player-region
    /// observer (dtiosonar) is on; it has no network path.
    /// </summary>
    internal static class DTIOPlayerReachabilityDebugVisualRuntime
    {
        /// <summary>
        /// Tag written into the registration log line.
        /// </summary>
        internal const string EvidenceSession = "DTIO-REACHABILITY-ROUTE-VISUAL-1.2.6.4";

        /// <summary>
        /// A planned route lingers for 3 s unless it is replaced. An executing route lasts 2 s
        /// unless RefreshExecutionProof keeps pushing its expiry forward.
        /// </summary>
        private const float PlannedLifetimeSeconds = 3f;
        private const float ExecutionLifetimeSeconds = 2f;
        /// <summary>
        /// Minimum gap between expiry sweeps while nothing is dirty. A change sets dirty, which
        /// skips the wait.
        /// </summary>
        private const float RefreshIntervalSeconds = 0.25f;
        /// <summary>
        /// Half-length of each axis line in a waypoint cross, so a cross spans 0.16 world units on
        /// each of its three axes.
        /// </summary>
        private const float WaypointCrossSize = 0.08f;

        /// <summary>
        /// One drone's route: its points, whether it is executing (which picks the green or blue
        /// bucket), an optional join segment, and the Time.time at which it expires.
        /// </summary>
        private sealed class RouteVisual
        {
            internal int OwnerEntityId;
            internal readonly List<Vector3> Points = new List<Vector3>(32);
            internal bool Executing;
            internal bool HasJoin;
            internal Vector3 JoinStart;
            internal Vector3 JoinEnd;
            internal float ExpiresAt;
        }

        private static readonly Dictionary<int, RouteVisual> Routes = new Dictionary<int, RouteVisual>();
        /// <summary>
        /// Scratch list reused every sweep. Keys cannot be removed from Routes while it is being
        /// enumerated, so expired keys are gathered here first.
        /// </summary>
        private static readonly List<int> ExpiredRoutes = new List<int>();
        /// <summary>
        /// Indexed by the bucket constants below. The entries are null until EnsureVisuals runs and
        /// become null again after ClearVisuals.
        /// </summary>
        private static readonly LineBucket[] Buckets = new LineBucket[3];
        private static bool registered;
        /// <summary>
        /// Set whenever the drawn set of routes changes. OnGameUpdate rebuilds the meshes only
        /// while it is set.
        /// </summary>
        private static bool dirty;
        private static float nextRefreshAt;
        private static GameObject root;

        private const int PlannedBucket = 0;
        private const int ExecutionBucket = 1;
        private const int JoinBucket = 2;

        internal static bool Enabled
        {
            // False on a dedicated server, which has no local player to draw for.
            get { return DTIOAirspaceUltrasoundDebugVisualRuntime.Enabled && !GameManager.IsDedicatedServer; }
        }

        internal static void Register()
        {
            // The flag stops the three handlers from being registered twice.
            if (registered)
            {
                return;
            }

            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Airspace("[DTIO Reachability Visual] registered session=" + EvidenceSession +
                " hostLocalOnly=True toggle=dtiosonar legend=planned-blue,executing-green,join-yellow");
        }

        /// <summary>
        /// Records a planned route. It replaces an earlier plan for the same drone, or an executing
        /// route whose time has run out.
        /// </summary>
        internal static void ShowProof(EntityPlayer owner, DTIORouteProof proof)
        {
            if (!Accepts(owner, proof))
            {
                return;
            }

            RouteVisual visual = GetOrCreate(proof.DroneEntityId);
            if (visual.Executing && Time.time < visual.ExpiresAt)
            {
                // The drone is still flying its previous proof; a new plan
                // replaces it only once execution starts.
                return;
            }

            Fill(visual, owner, proof);
            // A plan carries no join segment, so any earlier join is dropped.
            visual.Executing = false;
            visual.HasJoin = false;
            visual.ExpiresAt = Time.time + PlannedLifetimeSeconds;
            dirty = true;
        }

        /// <summary>
        /// Always overwrites the drone's route, even one that is still executing, and moves it to
        /// the green bucket. A null joinProof removes the yellow segment.
        /// </summary>
        internal static void ShowExecutionProof(EntityPlayer owner, DTIORouteProof proof, DTIORouteJoinProof joinProof)
        {
            if (!Accepts(owner, proof))
            {
                return;
            }

            RouteVisual visual = GetOrCreate(proof.DroneEntityId);
            Fill(visual, owner, proof);
            visual.Executing = true;
            visual.HasJoin = joinProof != null;
            if (joinProof != null)
            {
                visual.JoinStart = joinProof.StartWorld;
                visual.JoinEnd = joinProof.EndWorld;
            }
            visual.ExpiresAt = Time.time + ExecutionLifetimeSeconds;
            dirty = true;
        }

        /// <summary>
        /// Keeps an executing route alive. With no stored route, it starts one without a join. When
        /// the stored route is still a plan or has a different point count, the points are
        /// refilled. Otherwise only the expiry moves, so no mesh rebuild is requested.
        /// </summary>
        internal static void RefreshExecutionProof(EntityPlayer owner, DTIORouteProof proof)
        {
            if (!Accepts(owner, proof))
            {
                return;
            }

            RouteVisual visual;
            if (!Routes.TryGetValue(proof.DroneEntityId, out visual) || visual == null)
            {
                ShowExecutionProof(owner, proof, null);
                return;
            }

            // Only the point count is compared; points are not checked one by one.
            if (!visual.Executing || visual.Points.Count != proof.PointCount)
            {
                Fill(visual, owner, proof);
                // Fill does not touch HasJoin or the join ends, so an earlier join segment stays
                // as it was.
                visual.Executing = true;
                dirty = true;
            }
            visual.ExpiresAt = Time.time + ExecutionLifetimeSeconds;
        }

        internal static void HideExecutionProof(int droneEntityId)
        {
            // Sets dirty only when a route was actually removed, so an unknown id does not trigger
            // a rebuild.
            if (Routes.Remove(droneEntityId))
            {
                dirty = true;
            }
        }

        /// <summary>
        /// Rejects a null or empty proof, a disabled toggle, and any owner other than the world's
        /// primary player. This also guarantees a non-null owner for Fill.
        /// </summary>
        private static bool Accepts(EntityPlayer owner, DTIORouteProof proof)
        {
            return proof != null && proof.PointCount > 0 && Enabled && IsLocalOwner(owner);
        }

        private static RouteVisual GetOrCreate(int droneEntityId)
        {
            RouteVisual visual;
            if (!Routes.TryGetValue(droneEntityId, out visual) || visual == null)
            {
                visual = new RouteVisual();
                Routes[droneEntityId] = visual;
            }
            return visual;
        }

        /// <summary>
        /// Copies the proof's points into the route's reused list and records the owner's entity
        /// id.
        /// </summary>
        private static void Fill(RouteVisual visual, EntityPlayer owner, DTIORouteProof proof)
        {
            visual.OwnerEntityId = owner.entityId;
            visual.Points.Clear();
            for (int index = 0; index < proof.PointCount; index++)
            {
                visual.Points.Add(proof.GetPoint(index));
            }
        }

        private static bool IsLocalOwner(EntityPlayer owner)
        {
            // Returns false while there is no game manager, world or primary player, for example
            // before the local player has spawned.
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal primary = world != null ? world.GetPrimaryPlayer() : null;
            return owner != null && primary != null && owner.entityId == primary.entityId;
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // Returns at once when there is nothing to draw and nothing to destroy, so the handler
            // costs little while unused.
            if (Routes.Count == 0 && root == null)
            {
                return;
            }

            if (!Enabled)
            {
                // Turning the toggle off drops every route and destroys the meshes. After that,
                // the first check returns early again.
                Routes.Clear();
                ClearVisuals();
                return;
            }

            if (Time.time < nextRefreshAt && !dirty)
            {
                return;
            }
            nextRefreshAt = Time.time + RefreshIntervalSeconds;

            // Expiry uses the same Time.time the Show methods stamped. A null entry counts as
            // expired.
            ExpiredRoutes.Clear();
            foreach (KeyValuePair<int, RouteVisual> pair in Routes)
            {
                if (pair.Value == null || Time.time >= pair.Value.ExpiresAt)
                {
                    ExpiredRoutes.Add(pair.Key);
                }
            }
            for (int index = 0; index < ExpiredRoutes.Count; index++)
            {
                Routes.Remove(ExpiredRoutes[index]);
                dirty = true;
            }

            // When nothing changed and nothing expired, the existing meshes stay as they are.
            if (!dirty)
            {
                return;
            }
            dirty = false;
            if (Routes.Count == 0)
            {
                // With no routes left, the whole root is destroyed instead of keeping empty
                // meshes; the next route recreates it.
                ClearVisuals();
                return;
            }

            EnsureVisuals();
            // Every bucket is rebuilt from zero, so a route removed since the last draw is simply
            // not added back.
            for (int index = 0; index < Buckets.Length; index++)
            {
                Buckets[index].Begin();
            }
            foreach (KeyValuePair<int, RouteVisual> pair in Routes)
            {
                RouteVisual visual = pair.Value;
                LineBucket bucket = Buckets[visual.Executing ? ExecutionBucket : PlannedBucket];
                for (int index = 0; index < visual.Points.Count; index++)
                {
                    // Each world point is offset by Origin.position before it enters the mesh. The
                    // root stays at its default position, so this offset is the only translation
                    // applied.
                    Vector3 local = visual.Points[index] - Origin.position;
                    // From the second point on, a segment joins each point to the previous one,
                    // and every point gets a cross. For example, 3 points give 2 segments and 3
                    // crosses: 11 lines, or 22 vertices.
                    if (index > 0)
                    {
                        bucket.AddLine(visual.Points[index - 1] - Origin.position, local);
                    }
                    bucket.AddCross(local, WaypointCrossSize);
                }
                if (visual.HasJoin)
                {
                    Buckets[JoinBucket].AddLine(visual.JoinStart - Origin.position, visual.JoinEnd - Origin.position);
                }
            }
            for (int index = 0; index < Buckets.Length; index++)
            {
                Buckets[index].Complete();
            }
        }

        private static void EnsureVisuals()
        {
            if (root != null)
            {
                return;
            }

            root = new GameObject("DTIO_Reachability_Route_Visual");
            // DontSave keeps these debug objects out of saved scenes.
            root.hideFlags = HideFlags.DontSave;
            Buckets[PlannedBucket] = new LineBucket(root.transform, "planned", new Color(0.15f, 0.45f, 1f, 0.85f));
            Buckets[ExecutionBucket] = new LineBucket(root.transform, "executing", new Color(0.12f, 1f, 0.25f, 0.95f));
            Buckets[JoinBucket] = new LineBucket(root.transform, "join", new Color(1f, 0.85f, 0.05f, 0.95f));
        }

        private static void ClearVisuals()
        {
            dirty = false;
            if (root == null)
            {
                return;
            }

            for (int index = 0; index < Buckets.Length; index++)
            {
                if (Buckets[index] != null)
                {
                    Buckets[index].Dispose();
                    Buckets[index] = null;
                }
            }
            UnityEngine.Object.Destroy(root);
            root = null;
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Routes.Clear();
            ClearVisuals();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Routes.Clear();
            ClearVisuals();
        }

        /// <summary>
        /// One mesh of line segments in a single colour. Begin clears the buffers, AddLine and
        /// AddCross append to them, and Complete uploads the result.
        /// </summary>
        private sealed class LineBucket
        {
            private readonly GameObject gameObject;
            private readonly Mesh mesh;
            private readonly Material material;
            private readonly MeshRenderer renderer;
            private readonly List<Vector3> vertices = new List<Vector3>(256);
            private readonly List<int> indices = new List<int>(256);

            internal LineBucket(Transform parent, string name, Color color)
            {
                gameObject = new GameObject("DTIO_Reachability_" + name);
                gameObject.hideFlags = HideFlags.DontSave;
                gameObject.transform.SetParent(parent, false);
                MeshFilter filter = gameObject.AddComponent<MeshFilter>();
                renderer = gameObject.AddComponent<MeshRenderer>();
                mesh = new Mesh();
                mesh.name = "DTIO_Reachability_Mesh_" + name;
                // 32-bit indices let one bucket pass 65535 vertices. Each waypoint alone adds 6
                // vertices for its cross.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                filter.sharedMesh = mesh;
                // The material comes from the airspace visual's factory, and Dispose destroys it
                // along with the mesh.
                material = DTIOAirspaceUltrasoundDebugVisualRuntime.VisualBucket.CreateMaterial(color);
                renderer.sharedMaterial = material;
            }

            internal void Begin()
            {
                vertices.Clear();
                indices.Clear();
            }

            internal void AddLine(Vector3 start, Vector3 end)
            {
                // Each line adds two vertices and indexes them as one pair, which is the layout
                // the Lines topology expects.
                int baseIndex = vertices.Count;
                vertices.Add(start);
                vertices.Add(end);
                indices.Add(baseIndex);
                indices.Add(baseIndex + 1);
            }

            internal void AddCross(Vector3 center, float halfExtent)
            {
                AddLine(center - Vector3.right * halfExtent, center + Vector3.right * halfExtent);
                AddLine(center - Vector3.up * halfExtent, center + Vector3.up * halfExtent);
                AddLine(center - Vector3.forward * halfExtent, center + Vector3.forward * halfExtent);
            }

            internal void Complete()
            {
                mesh.Clear(false);
                // An empty bucket turns its renderer off instead of drawing an empty mesh. This is
                // common for the join bucket when no route has a join.
                if (vertices.Count == 0)
                {
                    renderer.enabled = false;
                    return;
                }
                mesh.SetVertices(vertices);
                // Bounds are not computed here because RecalculateBounds runs on the next line.
                mesh.SetIndices(indices, MeshTopology.Lines, 0, false);
                mesh.RecalculateBounds();
                renderer.enabled = true;
            }

            internal void Dispose()
            {
                UnityEngine.Object.Destroy(mesh);
                if (material != null)
                    UnityEngine.Object.Destroy(material);
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
