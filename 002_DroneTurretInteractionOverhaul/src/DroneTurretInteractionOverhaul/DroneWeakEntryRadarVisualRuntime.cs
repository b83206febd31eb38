/*
 * Draws the rays and probes of a scan as colored line meshes, for the local player only, and keeps
 * them briefly on screen. A caller runs BeginScan, feeds geometry through the Add methods and
 * ShowSelection, then calls CompleteScan, or CancelScan on failure. The shared collecting flag is
 * true only between a successful BeginScan and the end of the scan, and every add method checks it
 * first. CompleteScan uploads one line mesh per category, and the game update handler hides them
 * once the lifetime has passed, so only the latest scan is shown. A console command turns the
 * feature on or off; turning it off, world shutdown and game shutdown all destroy the objects.
 */
using System;
using System.Collections.Generic;
using Audio;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Host-local, bounded visual projection of the adaptive weak-entry scan.
    /// This system has no network path and is structurally disabled on dedicated servers.
    /// </summary>
    internal static class DTIODroneWeakEntryRadarVisualRuntime
    {
        internal const string EvidenceSession = "DTIO-RADAR-GROUP-SMOKE-1.2.16-20260806";
        /// <summary>
        /// How long the latest completed scan stays visible, in game time seconds; after that
        /// OnGameUpdate hides every bucket.
        /// </summary>
        private const float VisualLifetimeSeconds = 2.4f;
        private const float RadarRayOpacity = 0.20f;
        /// <summary>
        /// Indexed by BucketKind; its length of 14 equals BucketKind.Count. Slots are null until
        /// EnsureVisuals fills them and again after ClearVisuals.
        /// </summary>
        private static readonly VisualBucket[] Buckets = new VisualBucket[14];
        /// <summary>
        /// Guards Register so that repeated calls add the event handlers only once.
        /// </summary>
        private static bool registered;
        private static bool enabled = false;
        /// <summary>
        /// True only between a BeginScan that passed its checks and the matching CompleteScan or
        /// CancelScan. It is reset by SetEnabled and ClearVisuals.
        /// </summary>
        private static bool collecting;
        /// <summary>
        /// Game time at which the shown meshes are hidden. Zero means nothing is pending.
        /// </summary>
        private static float expiresAt;
        /// <summary>
        /// Parent of all bucket objects. It is created lazily by the first accepted BeginScan and
        /// destroyed by ClearVisuals.
        /// </summary>
        private static GameObject root;

        internal static void Register()
        {
            if (registered) return;
            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Radar("visual-registered", "session=" + EvidenceSession + " enabled=" + enabled + " lifetime=" + VisualLifetimeSeconds + " rayOpacity=" + RadarRayOpacity + " hostLocalOnly=True dedicated=False legend=parent-cyan,coarse-blue,refine-orange,tangent-magenta,frontier-teal,meeting-white-red,shortcut-lime-gray,selected-green");
        }

        /// <summary>
        /// Any toggle cancels collection in progress. Disabling also destroys every mesh, material
        /// and object; enabling creates nothing until the next BeginScan.
        /// </summary>
        internal static void SetEnabled(bool value)
        {
            enabled = value;
            collecting = false;
            if (!enabled) ClearVisuals();
            DTIOLog.Radar("visual-toggle", "session=" + EvidenceSession + " enabled=" + enabled);
        }

        internal static string BuildStatusReport()
        {
            return "DTIO weak-entry radar visual enabled=" + enabled +
                    " lifetime=" + VisualLifetimeSeconds.ToString("0.###") + "s" +
                    " rayOpacity=" + RadarRayOpacity.ToString("0.00") +
                    " hostLocalOnly=true legend=parent-cyan,coarse-blue,refine-orange,tangent-magenta,frontier-teal,meeting-white-red,shortcut-lime-gray,selected-green";
        }

        /// <summary>
        /// Clears collecting before the checks, so a rejected scan (disabled, dedicated server, or
        /// not the primary player's scan) leaves every add call as a no-op. An accepted scan
        /// empties each bucket's buffers, but the meshes already uploaded stay visible until
        /// CompleteScan replaces them.
        /// </summary>
        internal static void BeginScan(EntityPlayer owner)
        {
            collecting = false;
            if (!enabled || GameManager.IsDedicatedServer || !IsLocalOwner(owner)) return;
            EnsureVisuals();
            for (int i = 0; i < (int)BucketKind.Count; i++) Buckets[i].BeginScan();
            collecting = true;
        }

        /// <summary>
        /// The ray adders differ only in the bucket they target. Each one draws the segment and,
        /// when hit is true, also marks the end point in the shared Hit bucket.
        /// </summary>
        internal static void AddParentRay(Vector3 start, Vector3 end, bool hit) { AddRay(BucketKind.ParentRay, start, end, hit); }

        internal static void AddChildRay(Vector3 start, Vector3 end, bool hit) { AddRay(BucketKind.ChildRay, start, end, hit); }

        internal static void AddCoarseRay(Vector3 start, Vector3 end, bool hit) { AddRay(BucketKind.CoarseRay, start, end, hit); }

        internal static void AddRefinementRay(Vector3 start, Vector3 end, bool hit) { AddRay(BucketKind.RefinementRay, start, end, hit); }

        internal static void AddTangentRay(Vector3 start, Vector3 end, bool hit) { AddRay(BucketKind.TangentRay, start, end, hit); }

        internal static void AddEscapeRay(Vector3 start, Vector3 end, bool hit) { AddRay(BucketKind.EscapeRay, start, end, hit); }

        internal static void AddConeAxis(Vector3 start, Vector3 end)
        {
            if (collecting) Buckets[(int)BucketKind.ConeAxis].AddLine(ToLocal(start), ToLocal(end));
        }

        internal static void AddFrontierEdge(Vector3 start, Vector3 end)
        {
            if (collecting) Buckets[(int)BucketKind.FrontierEdge].AddLine(ToLocal(start), ToLocal(end));
        }

        /// <summary>
        /// The same probe goes to one of two buckets, so clear and blocked results get separate
        /// colors.
        /// </summary>
        internal static void AddMeetingProbe(Vector3 start, Vector3 end, bool clear)
        {
            if (!collecting) return;
            BucketKind kind = clear ? BucketKind.MeetingClear : BucketKind.MeetingBlocked;
            Buckets[(int)kind].AddLine(ToLocal(start), ToLocal(end));
        }

        internal static void AddShortcutProbe(Vector3 start, Vector3 end, bool clear)
        {
            if (!collecting) return;
            BucketKind kind = clear ? BucketKind.ShortcutClear : BucketKind.ShortcutBlocked;
            Buckets[(int)kind].AddLine(ToLocal(start), ToLocal(end));
        }

        internal static void AddSelectedSegment(Vector3 start, Vector3 end)
        {
            if (collecting) Buckets[(int)BucketKind.Selected].AddLine(ToLocal(start), ToLocal(end));
        }

        /// <summary>
        /// Adds only the aim cross, half extent 0.16, without the route lines that ShowSelection
        /// draws.
        /// </summary>
        internal static void AddSelectedAim(Vector3 aimPoint)
        {
            if (!collecting) return;
            VisualBucket selected = Buckets[(int)BucketKind.Selected];
            selected.AddCross(ToLocal(aimPoint), 0.16f);
        }

        /// <summary>
        /// Draws the chosen route as two segments, origin to anchor and anchor to exterior, plus
        /// the aim cross, all in the Selected bucket.
        /// </summary>
        internal static void ShowSelection(Vector3 origin, Vector3 anchor, Vector3 exterior, Vector3 aimPoint)
        {
            if (!collecting) return;
            VisualBucket selected = Buckets[(int)BucketKind.Selected];
            selected.AddLine(ToLocal(origin), ToLocal(anchor));
            selected.AddLine(ToLocal(anchor), ToLocal(exterior));
            selected.AddCross(ToLocal(aimPoint), 0.16f);
        }

        /// <summary>
        /// Uploads every bucket and starts the lifetime. For example, completing at Time.time 100
        /// sets expiresAt to 102.4. The logged duration uses realtimeSinceStartup, so it measures
        /// the upload itself and is independent of time scale.
        /// </summary>
        internal static void CompleteScan()
        {
            if (!collecting) return;
            collecting = false;
            float beginTime = Time.realtimeSinceStartup;
            int vertexCount = 0, visibleBuckets = 0, dropped = 0;
            for (int i = 0; i < (int)BucketKind.Count; i++)
            {
                // Complete returns the bucket's vertex count, so the totals reflect what was
                // uploaded, with capped lines counted separately as dropped.
                int count = Buckets[i].Complete();
                vertexCount += count;
                dropped += Buckets[i].DroppedLines;
                if (count > 0) visibleBuckets++;
            }
            expiresAt = Time.time + VisualLifetimeSeconds;
            DTIOLog.Radar("visual-complete", "session=" + EvidenceSession + " vertices=" + vertexCount + " visibleBuckets=" + visibleBuckets + " droppedLines=" + dropped + " uploadDurationMs=" + ((Time.realtimeSinceStartup - beginTime) * 1000f).ToCultureInvariantString("0.###") + " latestScanOnly=True lifetime=" + VisualLifetimeSeconds);
        }

        /// <summary>
        /// Stops collection and empties the pending buffers without uploading them. Meshes from the
        /// previous completed scan stay as they were until their expiry.
        /// </summary>
        internal static void CancelScan()
        {
            collecting = false;
            // If no visuals were ever created, the bucket slots are null and there is nothing to
            // reset.
            if (root == null) return;
            for (int i = 0; i < (int)BucketKind.Count; i++) Buckets[i].BeginScan();
            DTIOLog.Radar("visual-cancelled", "session=" + EvidenceSession + " reason=scan-exception latestScanOnly=True");
        }

        private static void AddRay(BucketKind kind, Vector3 start, Vector3 end, bool hit)
        {
            if (!collecting) return;
            Vector3 localStart = ToLocal(start), localEnd = ToLocal(end);
            Buckets[(int)kind].AddLine(localStart, localEnd);
            // Hit markers are small crosses, half extent 0.10, centered on the ray's end point.
            if (hit) Buckets[(int)BucketKind.Hit].AddCross(localEnd, 0.10f);
        }

        /// <summary>
        /// Converts a world point to an offset from Origin.position. The root keeps its default
        /// transform, so mesh vertices are these offsets directly.
        /// </summary>
        private static Vector3 ToLocal(Vector3 world) { return world - Origin.position; }

        /// <summary>
        /// Returns false when there is no game manager, world, primary player or owner. Otherwise
        /// it compares entity ids, so only scans owned by the primary player are drawn.
        /// </summary>
        private static bool IsLocalOwner(EntityPlayer owner)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal localPlayer = world != null ? world.GetPrimaryPlayer() : null;
            return owner != null && localPlayer != null && owner.entityId == localPlayer.entityId;
        }

        /// <summary>
        /// Creates the root and all fourteen buckets at once, the first time or after ClearVisuals.
        /// The order of assignments does not matter because each one targets its own index.
        /// </summary>
        private static void EnsureVisuals()
        {
            if (root != null) return;
            root = new GameObject("DTIO_WeakEntry_Radar_Visual");
            // DontSave keeps these runtime objects out of saved scenes; they are destroyed
            // explicitly in ClearVisuals.
            root.hideFlags = HideFlags.DontSave;
            Buckets[(int)BucketKind.ParentRay] = new VisualBucket(root.transform, "parent-rays", new Color(0.05f, 0.95f, 1f, RadarRayOpacity));
            Buckets[(int)BucketKind.ChildRay] = new VisualBucket(root.transform, "child-rays", new Color(1f, 0.72f, 0.04f, RadarRayOpacity));
            Buckets[(int)BucketKind.CoarseRay] = new VisualBucket(root.transform, "adaptive-coarse-rays", new Color(0.08f, 0.55f, 1f, 0.30f));
            Buckets[(int)BucketKind.RefinementRay] = new VisualBucket(root.transform, "adaptive-refinement-rays", new Color(1f, 0.34f, 0.02f, 0.62f));
            Buckets[(int)BucketKind.TangentRay] = new VisualBucket(root.transform, "tangent-visibility-rays", new Color(0.95f, 0.16f, 0.92f, 0.48f));
            Buckets[(int)BucketKind.EscapeRay] = new VisualBucket(root.transform, "escape-rays", new Color(0.92f, 0.22f, 1f, RadarRayOpacity));
            Buckets[(int)BucketKind.ConeAxis] = new VisualBucket(root.transform, "cone-axes", new Color(1f, 1f, 1f, RadarRayOpacity));
            Buckets[(int)BucketKind.Hit] = new VisualBucket(root.transform, "first-hits", new Color(1f, 0.08f, 0.03f, 1f));
            Buckets[(int)BucketKind.FrontierEdge] = new VisualBucket(root.transform, "accepted-frontier-edges", new Color(0.02f, 0.86f, 0.78f, 0.72f));
            Buckets[(int)BucketKind.MeetingClear] = new VisualBucket(root.transform, "frontier-meeting-clear", new Color(1f, 1f, 1f, 0.82f));
            Buckets[(int)BucketKind.MeetingBlocked] = new VisualBucket(root.transform, "frontier-meeting-blocked", new Color(1f, 0.08f, 0.08f, 0.48f));
            Buckets[(int)BucketKind.ShortcutClear] = new VisualBucket(root.transform, "route-shortcut-clear", new Color(0.45f, 1f, 0.12f, 0.62f));
            Buckets[(int)BucketKind.ShortcutBlocked] = new VisualBucket(root.transform, "route-shortcut-blocked", new Color(0.55f, 0.55f, 0.55f, 0.26f));
            Buckets[(int)BucketKind.Selected] = new VisualBucket(root.transform, "selected-route", new Color(0.12f, 1f, 0.18f, 1f));
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // Nothing happens while no scan is pending or before expiry. Resetting expiresAt to
            // zero makes the hide run once per completed scan.
            if (root == null || expiresAt <= 0f || Time.time < expiresAt) return;
            expiresAt = 0f;
            for (int i = 0; i < (int)BucketKind.Count; i++) Buckets[i].Hide();
        }

        /// <summary>
        /// Sets each slot to null after disposing it, so the next accepted BeginScan goes through
        /// EnsureVisuals and builds fresh buckets.
        /// </summary>
        private static void ClearVisuals()
        {
            collecting = false; expiresAt = 0f;
            if (root == null) return;
            for (int i = 0; i < (int)BucketKind.Count; i++)
            {
                if (Buckets[i] != null)
                {
                    Buckets[i].Dispose();
                    Buckets[i] = null;
                }
            }
            GameObject.Destroy(root);
            root = null;
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data) { ClearVisuals(); }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data) { ClearVisuals(); }

        /// <summary>
        /// One line mesh, with its own renderer and material, for one category of geometry.
        /// Vertices collect on the CPU during a scan and are uploaded by Complete.
        /// </summary>
        private sealed class VisualBucket
        {
            /// <summary>
            /// Allows up to 1200 lines per bucket per scan, well under the 65535 vertices that the
            /// 16-bit index format can address.
            /// </summary>
            private const int MaximumVertices = 2400;
            private readonly GameObject gameObject;
            private readonly Mesh mesh;
            private readonly Material material;
            private readonly MeshRenderer renderer;
            /// <summary>
            /// Every two consecutive vertices form one line, and indices holds their positions in
            /// pairs.
            /// </summary>
            private readonly List<Vector3> vertices = new List<Vector3>(320);
            private readonly List<int> indices = new List<int>(320);
            /// <summary>
            /// Lines rejected by the vertex cap since the last BeginScan; CompleteScan logs the
            /// total.
            /// </summary>
            internal int DroppedLines { get; private set; }

            internal VisualBucket(Transform parent, string name, Color color)
            {
                gameObject = new GameObject("DTIO_WeakEntry_Radar_" + name);
                gameObject.hideFlags = HideFlags.DontSave;
                gameObject.transform.SetParent(parent, false);
                MeshFilter filter = gameObject.AddComponent<MeshFilter>();
                renderer = gameObject.AddComponent<MeshRenderer>();
                mesh = new Mesh();
                mesh.name = "DTIO_WeakEntry_Radar_Mesh_" + name;
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt16;
                filter.sharedMesh = mesh;
                material = CreateMaterial(color);
                renderer.sharedMaterial = material;
            }

            internal void AddLine(Vector3 start, Vector3 end)
            {
                // The cap test counts both vertices of the line. At 2398 vertices a line still
                // fits and brings the count to 2400; every later line is counted as dropped.
                if (vertices.Count + 2 > MaximumVertices) { DroppedLines++; return; }
                int baseIndex = vertices.Count;
                vertices.Add(start); vertices.Add(end);
                indices.Add(baseIndex); indices.Add(baseIndex + 1);
            }

            /// <summary>
            /// Resets the buffers and the drop counter but leaves the uploaded mesh and the
            /// renderer state alone.
            /// </summary>
            internal void BeginScan()
            {
                vertices.Clear();
                indices.Clear();
                DroppedLines = 0;
            }

            /// <summary>
            /// Draws three axis-aligned segments through the center, each twice the half extent
            /// long. Near the cap, some of them may be dropped: at 2396 vertices only the first two
            /// fit.
            /// </summary>
            internal void AddCross(Vector3 center, float halfExtent)
            {
                AddLine(center - Vector3.right * halfExtent, center + Vector3.right * halfExtent);
                AddLine(center - Vector3.up * halfExtent, center + Vector3.up * halfExtent);
                AddLine(center - Vector3.forward * halfExtent, center + Vector3.forward * halfExtent);
            }

            /// <summary>
            /// Clears the mesh first, so an empty scan leaves no stale geometry, and disables the
            /// renderer in that case. Bounds are recalculated so culling follows the new lines.
            /// </summary>
            internal int Complete()
            {
                mesh.Clear(false);
                if (vertices.Count == 0) { renderer.enabled = false; return 0; }
                mesh.SetVertices(vertices);
                mesh.SetIndices(indices, MeshTopology.Lines, 0, false);
                mesh.RecalculateBounds();
                renderer.enabled = true;
                return vertices.Count;
            }

            internal void Hide() { renderer.enabled = false; }

            /// <summary>
            /// The mesh and material were created in code, so they are destroyed separately from
            /// the game object. The material can be null when no shader was found.
            /// </summary>
            internal void Dispose()
            {
                GameObject.Destroy(mesh);
                if (material != null) GameObject.Destroy(material);
                GameObject.Destroy(gameObject);
            }

            /// <summary>
            /// Tries two built-in shaders in turn and returns null if neither is found. The blend
            /// values are Unity's SrcAlpha and OneMinusSrcAlpha, which gives alpha transparency,
            /// with depth writes and culling off and the overlay render queue of 4000.
            /// </summary>
            private static Material CreateMaterial(Color color)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (shader == null) return null;
                Material result = new Material(shader);
                result.hideFlags = HideFlags.DontSave;
                result.SetOverrideTag("RenderType", "Transparent");
                result.SetInt("_SrcBlend", 5); result.SetInt("_DstBlend", 10); result.SetInt("_ZWrite", 0);
                result.SetInt("_Cull", 0); result.renderQueue = 4000;
                // The color is set on whichever tint property the chosen shader exposes, so the
                // same color works with either shader.
                if (result.HasProperty("_Color")) result.SetColor("_Color", color);
                if (result.HasProperty("_TintColor")) result.SetColor("_TintColor", color);
                return result;
            }
        }

        /// <summary>
        /// The numeric values index Buckets; Count is the number of real kinds and bounds every
        /// loop over the buckets.
        /// </summary>
        private enum BucketKind : byte
        {
            ParentRay, ChildRay, CoarseRay, RefinementRay, TangentRay, EscapeRay,
            ConeAxis, Hit, FrontierEdge, MeetingClear, MeetingBlocked, ShortcutClear,
            ShortcutBlocked, Selected, Count
        }
    }

    public sealed class ConsoleCmdDTIOWeakEntryRadarVisual : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new string[] { "dtioradar" }; }

        public override string getDescription() { return "Toggle the DTIO weak-entry radar ray visual."; }

        public override string getHelp() { return "Usage: dtioradar on|off|status"; }

        /// <summary>
        /// With no argument the command reports status. Arguments are trimmed and lowercased, and
        /// on/1/true and off/0/false are synonyms. Any other value prints an error followed by the
        /// usage line.
        /// </summary>
        public override void Execute(List<string> parameters, CommandSenderInfo senderInfo)
        {
            string action = parameters != null && parameters.Count > 0
                ? (parameters[0] ?? string.Empty).Trim().ToLowerInvariant()
                : "status";
            if (action == "on" || action == "1" || action == "true")
            {
                DTIODroneWeakEntryRadarVisualRuntime.SetEnabled(true);
                Output(DTIODroneWeakEntryRadarVisualRuntime.BuildStatusReport());
                return;
            }
            if (action == "off" || action == "0" || action == "false")
            {
                DTIODroneWeakEntryRadarVisualRuntime.SetEnabled(false);
                Output(DTIODroneWeakEntryRadarVisualRuntime.BuildStatusReport());
                return;
            }
            if (action == "status")
            {
                Output(DTIODroneWeakEntryRadarVisualRuntime.BuildStatusReport());
                return;
            }
            Output("Unknown dtioradar argument: " + action);
            Output(getHelp());
        }
    }
}
