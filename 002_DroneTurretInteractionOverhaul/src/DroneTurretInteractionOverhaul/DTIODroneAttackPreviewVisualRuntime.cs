/*
 * Marks what the local player's firing drones are attacking: for each target it draws a faint
 * route line, a short data pulse sliding along it, and a red diamond on the target's chest.
 * UpdateFleet filters HUD snapshots and creates or refreshes one visual per target id with an
 * expiry time. It then destroys every visual whose target was absent from that call. A driver
 * component on the shared root calls Tick every frame, and each visual redraws itself until it
 * expires. The dictionary, the root object and the shared material are static, and Clear tears all
 * of them down; they are rebuilt lazily on next use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIODroneAttackPreviewVisualRuntime
    {
        internal const string EvidenceSession = "DTIO-ATTACK-ROUTE-VISUAL-1.1.112-20260802";
        /// <summary>
        /// A visual keeps drawing for 0.45 s after its last refresh, then hides but is not
        /// destroyed.
        /// </summary>
        private const float RefreshGraceSeconds = 0.45f;
        private const float RouteWidth = 0.009f;
        private const float DataPulseWidth = 0.014f;
        private const float DiamondWidth = 0.018f;
        private const float DataPulseSpeed = 4.5f;
        private const float DataPulseLength = 0.72f;

        /// <summary>
        /// Keyed by target entity id, so drones firing at the same target share one visual.
        /// </summary>
        private static readonly Dictionary<int, TargetVisual> Visuals =
            new Dictionary<int, TargetVisual>();
        /// <summary>
        /// Scratch collections are kept in static fields and cleared on each call instead of being
        /// allocated.
        /// </summary>
        private static readonly HashSet<int> RefreshedTargetIds = new HashSet<int>();
        private static readonly List<int> StaleTargetIds = new List<int>();
        private static GameObject root;
        private static Material lineMaterial;

        internal static void UpdateFleet(List<DTIODroneHudSnapshot> snapshots)
        {
            // On a dedicated server, or with a null list, everything is torn down.
            if (GameManager.IsDedicatedServer || snapshots == null)
            {
                Clear();
                return;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            if (world == null || player == null || player.IsDead())
            {
                Clear();
                return;
            }

            RefreshedTargetIds.Clear();
            // Every visual refreshed in this call gets the same expiry.
            float expiresAt = Time.time + RefreshGraceSeconds;
            for (int index = 0; index < snapshots.Count; index++)
            {
                DTIODroneHudSnapshot snapshot = snapshots[index];
                EntityDrone drone = snapshot != null ? snapshot.Drone : null;
                // Only local, non-remote, firing drones owned by the primary player with a
                // positive target id and a visible attack-range preview qualify.
                if (snapshot == null ||
                    snapshot.IsRemote ||
                    drone == null ||
                    snapshot.CombatState != DTIODroneHudCombatState.Firing ||
                    snapshot.CombatTargetEntityId <= 0 ||
                    !drone.belongsToPlayerId(player.entityId) ||
                    !DTIOTurretZoneTriggerRuntime.IsDroneAttackRangePreviewVisible(drone))
                    continue;

                int targetId = snapshot.CombatTargetEntityId;
                EntityAlive target = world.GetEntity(targetId) as EntityAlive;
                // Add fails for a target id already seen in this call, so only the first
                // qualifying drone's route is shown for that target.
                if (target == null || target.IsDead() || target.IsMarkedForUnload() ||
                    !RefreshedTargetIds.Add(targetId))
                    continue;

                TargetVisual visual = GetOrCreate(targetId);
                visual?.Refresh(drone, target, expiresAt);
            }

            // Stale ids are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            StaleTargetIds.Clear();
            foreach (KeyValuePair<int, TargetVisual> pair in Visuals)
            {
                if (!RefreshedTargetIds.Contains(pair.Key))
                    StaleTargetIds.Add(pair.Key);
            }

            // A target missing from this call is destroyed at once, so the grace period only
            // bridges the gap between calls.
            for (int index = 0; index < StaleTargetIds.Count; index++)
                DestroyVisual(StaleTargetIds[index]);
        }

        internal static void Tick(float now)
        {
            foreach (TargetVisual visual in Visuals.Values)
                visual?.Update(now);
        }

        /// <summary>
        /// Destroying the root also removes every child line; the material is destroyed separately
        /// because it is not part of the hierarchy.
        /// </summary>
        internal static void Clear()
        {
            foreach (TargetVisual visual in Visuals.Values)
                visual?.Dispose();
            Visuals.Clear();
            RefreshedTargetIds.Clear();
            StaleTargetIds.Clear();
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
                root = null;
            }
            if (lineMaterial != null)
            {
                UnityEngine.Object.Destroy(lineMaterial);
                lineMaterial = null;
            }
        }

        /// <summary>
        /// Reuses the stored visual unless its Root has been destroyed; in that case a new
        /// hierarchy replaces the entry.
        /// </summary>
        private static TargetVisual GetOrCreate(int targetEntityId)
        {
            TargetVisual visual;
            if (Visuals.TryGetValue(targetEntityId, out visual) &&
                visual != null && visual.Root != null)
                return visual;

            EnsureRoot();
            if (root == null)
                return null;

            GameObject targetRoot = new GameObject(
                "DTIO_AttackPreview_Target_" + targetEntityId);
            targetRoot.hideFlags = HideFlags.DontSave;
            targetRoot.transform.SetParent(root.transform, false);
            // The route is nearly transparent (alpha 0.11), the pulse is brighter, and the diamond
            // is a red closed loop.
            LineRenderer route = CreateLine(targetRoot.transform, "confirmed_navigation_route",
                RouteWidth, new Color(0.12f, 0.82f, 1f, 0.11f), false);
            LineRenderer dataPulse = CreateLine(targetRoot.transform, "data_pulse",
                DataPulseWidth, new Color(0.42f, 0.96f, 1f, 0.54f), false);
            LineRenderer diamond = CreateLine(targetRoot.transform, "target_diamond",
                DiamondWidth, new Color(1f, 0.14f, 0.10f, 0.78f), true);
            visual = new TargetVisual(targetRoot, route, dataPulse, diamond);
            Visuals[targetEntityId] = visual;
            return visual;
        }

        /// <summary>
        /// The root carries the driver, so Tick only runs while the root exists.
        /// </summary>
        private static void EnsureRoot()
        {
            if (root != null)
                return;
            root = new GameObject("DTIO_AttackPreviewVisuals");
            root.hideFlags = HideFlags.DontSave;
            root.AddComponent<DTIODroneAttackPreviewAnimationDriver>();
        }

        /// <summary>
        /// Lines start with no positions, so nothing draws until Update fills them; View alignment
        /// makes them face the camera.
        /// </summary>
        private static LineRenderer CreateLine(Transform parent, string name, float width,
            Color color, bool loop)
        {
            GameObject child = new GameObject(name);
            child.hideFlags = HideFlags.DontSave;
            child.transform.SetParent(parent, false);
            LineRenderer renderer = child.AddComponent<LineRenderer>();
            renderer.useWorldSpace = true;
            renderer.loop = loop;
            renderer.positionCount = 0;
            renderer.widthMultiplier = width;
            renderer.startColor = color;
            renderer.endColor = color;
            renderer.numCornerVertices = 0;
            renderer.numCapVertices = 0;
            renderer.alignment = LineAlignment.View;
            renderer.textureMode = LineTextureMode.Stretch;
            // This can be null when neither shader is found.
            renderer.sharedMaterial = GetLineMaterial();
            return renderer;
        }

        /// <summary>
        /// A missing shader is not cached, so every later call retries Shader.Find.
        /// </summary>
        private static Material GetLineMaterial()
        {
            if (lineMaterial != null)
                return lineMaterial;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
                shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null)
                return null;
            lineMaterial = new Material(shader);
            lineMaterial.hideFlags = HideFlags.DontSave;
            lineMaterial.SetOverrideTag("RenderType", "Transparent");
            // Standard alpha blending with no depth writes, ZTest Always and the Overlay queue
            // lets the lines draw over scene geometry.
            lineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            lineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            lineMaterial.SetInt("_ZWrite", 0);
            lineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            lineMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
            if (lineMaterial.HasProperty("_Color")) lineMaterial.SetColor("_Color", Color.white);
            if (lineMaterial.HasProperty("_TintColor")) lineMaterial.SetColor("_TintColor", Color.white);
            return lineMaterial;
        }

        private static void DestroyVisual(int targetEntityId)
        {
            TargetVisual visual;
            if (Visuals.TryGetValue(targetEntityId, out visual) && visual != null)
                visual.Dispose();
            // The entry is removed even when the stored value is null.
            Visuals.Remove(targetEntityId);
        }

        /// <summary>
        /// Tries the radar's confirmed route first, then the pursuit executor's active route, then
        /// the fleet directive's route proof for this target. Only the last source is checked here
        /// for at least two points; Refresh ignores the result and renders whatever the list holds.
        /// </summary>
        private static bool TryCopyCombatRoute(EntityDrone drone, int targetEntityId,
            List<Vector3> output)
        {
            if (DTIODroneWeakEntryRadarRuntime.TryCopyConfirmedCombatRoute(
                    drone, targetEntityId, output))
                return true;
            if (DTIODronePursuitExecutor.TryCopyActiveCombatRoute(
                    drone, targetEntityId, output))
                return true;

            // The list is cleared before the fallback so that a partial copy from an earlier
            // source cannot mix with directive points.
            output.Clear();
            DTIOFleetDirective directive;
            if (!DTIODroneFleetCoordinatorRuntime.TryGetDirective(drone, out directive) ||
                directive == null ||
                directive.Family != DTIOFleetTaskFamily.Combat ||
                directive.SubjectEntityId != targetEntityId ||
                directive.RouteProof == null)
                return false;

            AppendRoutePoint(output, directive.RouteProof.StartWorld);
            for (int index = 0; index < directive.RouteProof.PointCount; index++)
                AppendRoutePoint(output, directive.RouteProof.GetPoint(index));
            return output.Count >= 2;
        }

        /// <summary>
        /// Skips a point within 0.1 units of the previous one (squared distance 0.01): (0,0,0)
        /// followed by (0.05,0,0) gives 0.0025, so the second point is dropped.
        /// </summary>
        private static void AppendRoutePoint(List<Vector3> output, Vector3 point)
        {
            if (output.Count == 0 ||
                (output[output.Count - 1] - point).sqrMagnitude > 0.01f)
                output.Add(point);
        }

        private sealed class TargetVisual
        {
            internal readonly GameObject Root;
            private readonly LineRenderer route;
            private readonly LineRenderer dataPulse;
            private readonly LineRenderer diamond;
            /// <summary>
            /// Route points in world coordinates, with cumulativeLengths running in parallel for
            /// distance-based lookup.
            /// </summary>
            private readonly List<Vector3> routeWorld = new List<Vector3>(32);
            private readonly List<float> cumulativeLengths = new List<float>(32);
            private EntityDrone drone;
            private EntityAlive target;
            private float totalRouteLength;
            private float expiresAt;
            /// <summary>
            /// The max-value sentinel makes the first Update after a refresh rewrite the route
            /// positions.
            /// </summary>
            private Vector3 lastOrigin = new Vector3(
                float.MaxValue, float.MaxValue, float.MaxValue);

            internal TargetVisual(GameObject rootObject, LineRenderer routeRenderer,
                LineRenderer dataPulseRenderer, LineRenderer diamondRenderer)
            {
                Root = rootObject;
                route = routeRenderer;
                dataPulse = dataPulseRenderer;
                diamond = diamondRenderer;
            }

            internal void Refresh(EntityDrone sourceDrone, EntityAlive targetEntity,
                float expiration)
            {
                drone = sourceDrone;
                target = targetEntity;
                expiresAt = expiration;
                // The route is copied again on every refresh, and lastOrigin is reset so the line
                // is rewritten even if Origin has not moved.
                TryCopyCombatRoute(sourceDrone, targetEntity.entityId, routeWorld);
                RebuildRouteLengths();
                lastOrigin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Root.SetActive(true);
            }

            internal void Update(float now)
            {
                // After expiry or target death the renderers are only hidden; destruction is left
                // to UpdateFleet or Clear.
                if (Root == null || drone == null || target == null ||
                    now > expiresAt || target.IsDead() || target.IsMarkedForUnload())
                {
                    SetRenderersEnabled(false);
                    return;
                }

                Camera cam = Camera.main;
                if (cam == null)
                {
                    SetRenderersEnabled(false);
                    return;
                }

                // Positions are offset by Origin.position, and the viewport test and every
                // SetPosition call use that same offset space.
                Vector3 targetLocal = target.getChestPosition() - Origin.position;
                Vector3 viewport = cam.WorldToViewportPoint(targetLocal);
                // Allows a 5% margin past each screen edge and requires the point to be more than
                // 0.05 in front of the camera.
                bool onScreen = viewport.z > 0.05f && viewport.x >= -0.05f &&
                    viewport.x <= 1.05f && viewport.y >= -0.05f && viewport.y <= 1.05f;
                if (!onScreen)
                {
                    SetRenderersEnabled(false);
                    return;
                }

                SetRenderersEnabled(true);
                // Route points are rewritten only after a refresh or when Origin has moved more
                // than 0.01 units (squared 0.0001).
                if (routeWorld.Count >= 2 &&
                    (lastOrigin - Origin.position).sqrMagnitude > 0.0001f)
                    UpdateRouteGeometry();

                if (routeWorld.Count >= 2 && totalRouteLength > 0.01f)
                {
                    // The pulse moves at 4.5 units/s, offset by entityId times 0.31 so different
                    // targets are out of phase. For a route of length 10 at now = 2 with id 0,
                    // start is 9 and end is min(10, 9.72) = 9.72. Near the end the pulse is
                    // clamped, not wrapped, so it gets shorter.
                    float start = Mathf.Repeat(
                        now * DataPulseSpeed + target.entityId * 0.31f,
                        totalRouteLength);
                    float end = Mathf.Min(totalRouteLength, start + DataPulseLength);
                    dataPulse.positionCount = 2;
                    dataPulse.SetPosition(0, GetPointAtDistance(start) - Origin.position);
                    dataPulse.SetPosition(1, GetPointAtDistance(end) - Origin.position);
                }

                float distance = Vector3.Distance(cam.transform.position, targetLocal);
                // The diamond scales with distance: 30 units gives 0.36, under 15 clamps to 0.18,
                // over 45 clamps to 0.54.
                float size = Mathf.Clamp(distance * 0.012f, 0.18f, 0.54f);
                // Oscillates between 0.88 and 1.0 of the size.
                float pulse = 0.94f + Mathf.Sin(now * 5.5f) * 0.06f;
                Vector3 up = cam.transform.up * (size * pulse);
                Vector3 right = cam.transform.right * (size * pulse);
                // The four corners lie in the camera plane (top, right, bottom, left), and loop
                // closes the shape.
                diamond.positionCount = 4;
                diamond.SetPosition(0, targetLocal + up);
                diamond.SetPosition(1, targetLocal + right);
                diamond.SetPosition(2, targetLocal - up);
                diamond.SetPosition(3, targetLocal - right);
            }

            internal void Dispose()
            {
                if (Root != null)
                    UnityEngine.Object.Destroy(Root);
            }

            /// <summary>
            /// The route and pulse are shown only when a usable route exists; the diamond does not
            /// depend on it.
            /// </summary>
            private void SetRenderersEnabled(bool value)
            {
                bool routeEnabled = value && routeWorld.Count >= 2 &&
                    totalRouteLength > 0.01f;
                route.enabled = routeEnabled;
                dataPulse.enabled = routeEnabled;
                diamond.enabled = value;
            }

            /// <summary>
            /// cumulativeLengths[i] is the distance from point 0 to point i: points (0,0,0),
            /// (3,0,0) and (3,4,0) give 0, 3 and 7.
            /// </summary>
            private void RebuildRouteLengths()
            {
                cumulativeLengths.Clear();
                totalRouteLength = 0f;
                for (int index = 0; index < routeWorld.Count; index++)
                {
                    if (index > 0)
                        totalRouteLength += Vector3.Distance(
                            routeWorld[index - 1], routeWorld[index]);
                    cumulativeLengths.Add(totalRouteLength);
                }
            }

            private void UpdateRouteGeometry()
            {
                route.positionCount = routeWorld.Count;
                for (int index = 0; index < routeWorld.Count; index++)
                    route.SetPosition(index, routeWorld[index] - Origin.position);
                lastOrigin = Origin.position;
            }

            /// <summary>
            /// Scans for the first cumulative length at or above the distance and interpolates
            /// inside that segment. With the route above, distance 5 picks index 2, t = (5-3)/4 =
            /// 0.5, and returns (3,2,0). Distances past the end return the last point, and
            /// zero-length segments use t = 0.
            /// </summary>
            private Vector3 GetPointAtDistance(float distance)
            {
                if (routeWorld.Count == 0)
                    return Vector3.zero;
                if (distance <= 0f || totalRouteLength <= 0.01f)
                    return routeWorld[0];

                for (int index = 1; index < cumulativeLengths.Count; index++)
                {
                    if (distance > cumulativeLengths[index])
                        continue;
                    float segmentStart = cumulativeLengths[index - 1];
                    float segmentLength = cumulativeLengths[index] - segmentStart;
                    float t = segmentLength > 0.001f
                        ? (distance - segmentStart) / segmentLength
                        : 0f;
                    return Vector3.Lerp(routeWorld[index - 1], routeWorld[index], t);
                }

                return routeWorld[routeWorld.Count - 1];
            }
        }
    }

    /// <summary>
    /// Lives on the shared root and forwards each frame's Time.time to Tick.
    /// </summary>
    public sealed class DTIODroneAttackPreviewAnimationDriver : MonoBehaviour
    {
        private void Update()
        {
            DTIODroneAttackPreviewVisualRuntime.Tick(Time.time);
        }
    }
}
