/*
 * Shows a brief translucent cone sweep and blue spot light reaching from a local player's drone
 * toward its combat target when that drone enters the threat-searching state. UpdateFleet reads
 * HUD snapshots and tracks each owned drone's previous combat state to catch that transition. It
 * rate-limits pulses per target and spawns ScanPulse objects under a shared root. That root
 * carries DTIODroneThreatScanAnimationDriver, whose per-frame Tick rebuilds each pulse's mesh and
 * light and disposes pulses that expire or lose their target. Clear destroys the pulses, the root
 * and the shared material and forgets all tracked state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIODroneThreatScanVisualRuntime
    {
        internal const string EvidenceSession = "DTIO-THREAT-CONE-SCAN-1.1.112-20260802";
        /// <summary>
        /// Lifetime of one pulse; Update turns its age into a progress value from 0 to 1 over this
        /// span.
        /// </summary>
        private const float EffectDurationSeconds = 0.95f;
        /// <summary>
        /// Minimum gap between pulses aimed at the same target, whichever drone triggers them.
        /// </summary>
        private const float TargetPulseCooldownSeconds = 3f;
        /// <summary>
        /// Axial reach of the sweep band, growing from 0.35 m to 7.5 m out from the eye.
        /// </summary>
        private const float MinimumDistance = 0.35f;
        private const float MaximumDistance = 7.5f;
        /// <summary>
        /// Half the cone's opening. The band's radius at any axial distance is that distance times
        /// tan(28°) ≈ 0.53, and the spot light's full angle is twice this value.
        /// </summary>
        private const float ConeHalfAngleDegrees = 28f;
        /// <summary>
        /// Peak sideways swing of the cone axis around world up during one pulse.
        /// </summary>
        private const float SweepYawDegrees = 24f;
        private const float ScanLightIntensity = 0.58f;
        /// <summary>
        /// Each gradient layer is a ring of 28 vertices; six rings from the inner to the outer edge
        /// make 168 vertices per pulse.
        /// </summary>
        private const int RingSegments = 28;
        private const int GradientLayers = 6;
        /// <summary>
        /// Last seen combat state of each owned drone, used to detect the change into
        /// ThreatSearching.
        /// </summary>
        private static readonly Dictionary<int, DTIODroneHudCombatState> PreviousStateByDrone = new Dictionary<int, DTIODroneHudCombatState>();
        private static readonly Dictionary<int, float> NextTargetPulseAt = new Dictionary<int, float>();
        private static readonly HashSet<int> SeenDroneIds = new HashSet<int>();
        /// <summary>
        /// Scratch list of drone ids to forget, needed because a dictionary cannot be changed while
        /// its keys are enumerated.
        /// </summary>
        private static readonly List<int> StaleDroneIds = new List<int>();
        private static readonly List<ScanPulse> ActivePulses = new List<ScanPulse>();

        private static GameObject root;
        /// <summary>
        /// Shared by all pulse renderers; created on first use and destroyed in Clear.
        /// </summary>
        private static Material surfaceMaterial;

        /// <summary>
        /// Any frame without a living local player or a snapshot list tears everything down. Only
        /// non-remote snapshots of drones owned by the local player count. A pulse spawns only on
        /// the frame a drone switches into ThreatSearching with a positive target id, the target's
        /// cooldown has elapsed, and the target is alive and not unloading. A drone that stays in
        /// that state spawns nothing more.
        /// </summary>
        internal static void UpdateFleet(List<DTIODroneHudSnapshot> snapshots)
        {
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
            SeenDroneIds.Clear();
            // Time.time is also the clock the driver passes to Tick, so pulse start times and
            // ticks share one time base.
            float now = Time.time;
            for (int i = 0; i < snapshots.Count; i++)
            {
                DTIODroneHudSnapshot snapshot = snapshots[i];
                EntityDrone drone = snapshot != null ? snapshot.Drone : null;
                if (snapshot == null || snapshot.IsRemote || drone == null || !drone.belongsToPlayerId(player.entityId))
                {
                    continue;
                }
                SeenDroneIds.Add(drone.entityId);
                DTIODroneHudCombatState previous;
                // A drone not yet tracked gets the enum's default value as its previous state.
                PreviousStateByDrone.TryGetValue(drone.entityId, out previous);
                if (snapshot.CombatState == DTIODroneHudCombatState.ThreatSearching &&
                    previous != DTIODroneHudCombatState.ThreatSearching &&
                    snapshot.CombatTargetEntityId > 0)
                {
                    float nextAllowed;
                    if (!NextTargetPulseAt.TryGetValue(snapshot.CombatTargetEntityId, out nextAllowed) || now >= nextAllowed)
                    {
                        EntityAlive target = world.GetEntity(snapshot.CombatTargetEntityId) as EntityAlive;
                        if (target != null && !target.IsDead() && !target.IsMarkedForUnload())
                        {
                            Spawn(drone, target, now);
                            // Example: a pulse at 10.0 s blocks further pulses at that target,
                            // from any drone, until 13.0 s.
                            NextTargetPulseAt[snapshot.CombatTargetEntityId] = now + TargetPulseCooldownSeconds;
                        }
                    }
                }
                PreviousStateByDrone[drone.entityId] = snapshot.CombatState;
            }
            // Drones missing from this update lose their remembered state, so their next
            // appearance is compared against the default state again.
            StaleDroneIds.Clear();
            foreach (int droneId in PreviousStateByDrone.Keys)
            {
                if (!SeenDroneIds.Contains(droneId))
                {
                    StaleDroneIds.Add(droneId);
                }
            }
            for (int i = 0; i < StaleDroneIds.Count; i++)
            {
                PreviousStateByDrone.Remove(StaleDroneIds[i]);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the pulse that shifts into the freed slot. A
        /// pulse whose Update returns false is disposed and removed.
        /// </summary>
        internal static void Tick(float now)
        {
            for (int i = ActivePulses.Count - 1; i >= 0; i--)
            {
                ScanPulse pulse = ActivePulses[i];
                if (pulse == null || !pulse.Update(now))
                {
                    if (pulse != null)
                    {
                        pulse.Dispose();
                    }
                    ActivePulses.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Destroying the root also removes any pulse objects still under it; the next spawn
        /// creates the material again.
        /// </summary>
        internal static void Clear()
        {
            for (int i = 0; i < ActivePulses.Count; i++)
            {
                if (ActivePulses[i] != null)
                {
                    ActivePulses[i].Dispose();
                }
            }
            ActivePulses.Clear();
            PreviousStateByDrone.Clear();
            NextTargetPulseAt.Clear();
            SeenDroneIds.Clear();
            StaleDroneIds.Clear();
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
                root = null;
            }
            DestroyMaterial(ref surfaceMaterial);
        }

        private static void Spawn(EntityDrone drone, EntityAlive target, float now)
        {
            EnsureRoot();
            if (root == null)
            {
                return;
            }
            ActivePulses.Add(new ScanPulse(root.transform, drone, target, now));
        }

        private static void EnsureRoot()
        {
            if (root != null)
            {
                return;
            }
            root = new GameObject("DTIO_ThreatConeScans");
            root.hideFlags = HideFlags.DontSave;
            // Ties ticking to the root's existence, so ticks stop once Clear destroys it.
            root.AddComponent<DTIODroneThreatScanAnimationDriver>();
        }

        private static Material GetSurfaceMaterial()
        {
            if (surfaceMaterial == null)
            {
                surfaceMaterial = CreateMaterial("DTIO_ThreatConeScanSurface");
            }
            return surfaceMaterial;
        }

        /// <summary>
        /// Tries two built-in shaders and returns null if neither is found. The material is set to
        /// alpha-blend, skip depth writes and disable culling, so the band shows from both inside
        /// and outside the cone. It draws at queue 3100, after the standard transparent queue of
        /// 3000. White tint colours leave the vertex colours to set hue and alpha.
        /// </summary>
        private static Material CreateMaterial(string name)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            }
            if (shader == null)
            {
                return null;
            }
            Material material = new Material(shader);
            material.name = name;
            material.hideFlags = HideFlags.DontSave;
            material.SetOverrideTag("RenderType", "Transparent");
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            material.renderQueue = 3100;
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", Color.white);
            }
            return material;
        }

        private static void DestroyMaterial(ref Material material)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
                material = null;
            }
        }

        /// <summary>
        /// Uncapped conical sweep from the drone's eye. Positions are stored in a floating-origin local
        /// space and recomputed from live transforms each frame.
        /// </summary>
        private sealed class ScanPulse
        {
            private readonly GameObject pulseRoot;
            private readonly Mesh mesh;
            private readonly Light scanLight;
            private readonly EntityDrone drone;
            private readonly EntityAlive target;
            private readonly float startedAt;
            /// <summary>
            /// Reused every frame and reassigned to the mesh. Vertices are in layer-major order, so
            /// the index is layer × 28 + segment.
            /// </summary>
            private readonly Vector3[] vertices = new Vector3[GradientLayers * RingSegments];
            private readonly Color[] colors = new Color[GradientLayers * RingSegments];

            /// <summary>
            /// The mesh starts with all vertices at zero until the first Update fills them, and the
            /// light starts dark.
            /// </summary>
            internal ScanPulse(Transform parent, EntityDrone sourceDrone, EntityAlive targetEntity, float startTime)
            {
                drone = sourceDrone;
                target = targetEntity;
                startedAt = startTime;
                pulseRoot = new GameObject("DTIO_ThreatConeScanPulse");
                pulseRoot.hideFlags = HideFlags.DontSave;
                pulseRoot.transform.SetParent(parent, false);
                MeshFilter meshFilter = pulseRoot.AddComponent<MeshFilter>();
                MeshRenderer meshRenderer = pulseRoot.AddComponent<MeshRenderer>();
                mesh = new Mesh();
                mesh.name = "DTIO_ThreatConeScanBand";
                mesh.hideFlags = HideFlags.DontSave;
                mesh.MarkDynamic();
                meshFilter.sharedMesh = mesh;
                meshRenderer.sharedMaterial = DTIODroneThreatScanVisualRuntime.GetSurfaceMaterial();
                mesh.vertices = vertices;
                mesh.colors = colors;
                // Topology is fixed; only positions and colours change per frame.
                mesh.triangles = BuildTriangles();

                GameObject lightObject = new GameObject("scan_light");
                lightObject.hideFlags = HideFlags.DontSave;
                lightObject.transform.SetParent(pulseRoot.transform, false);
                scanLight = lightObject.AddComponent<Light>();
                scanLight.type = LightType.Spot;
                scanLight.color = new Color(0.1f, 0.56f, 1.0f, 1.0f);
                scanLight.spotAngle = ConeHalfAngleDegrees * 2f;
                scanLight.range = MinimumDistance;
                scanLight.intensity = 0f;
                scanLight.shadows = LightShadows.None;
                scanLight.renderMode = LightRenderMode.Auto;
            }

            /// <summary>
            /// Returns false, so Tick disposes the pulse, once its lifetime ends, the drone
            /// reference is null, or the target is gone, dead or unloading.
            /// </summary>
            internal bool Update(float now)
            {
                float age = now - startedAt;
                if (age < 0f || age >= EffectDurationSeconds || pulseRoot == null || drone == null || target == null || target.IsDead() || target.IsMarkedForUnload())
                {
                    return false;
                }
                // Cubic ease-out makes the band shoot out quickly and slow near full reach.
                // Visibility stays at 1 until 55% of the lifetime, then fades smoothly to 0.
                // Example at age 0.475 s: progress 0.5, eased 0.875, radius 0.35 + 0.875 × 7.15 ≈
                // 6.61 m, thickness 0.66 m, inner edge ≈ 5.95 m, visibility 1.
                float progress = Mathf.Clamp01(age / EffectDurationSeconds);
                float eased = 1f - Mathf.Pow(1f - progress, 3f);
                float visibility = 1f - Mathf.SmoothStep(0.55f, 1.0f, progress);
                float radius = Mathf.Lerp(MinimumDistance, MaximumDistance, eased);
                float thickness = Mathf.Lerp(0.24f, 0.72f, eased);
                float innerRadius = Mathf.Max(0.08f, radius - thickness);
                float outerTan = Mathf.Tan(ConeHalfAngleDegrees * Mathf.Deg2Rad);
                float innerTan = Mathf.Tan(ConeHalfAngleDegrees * Mathf.Deg2Rad);
                // Radial radius scales with axial distance, so the band lies on the cone surface.
                // At the example's 6.61 m, the outer ring's radius is about 3.5 m.
                float outerRadialRadius = radius * outerTan;
                float innerRadialRadius = innerRadius * innerTan;
                // Eye and target positions are world coordinates; subtracting Origin.position
                // turns them into scene positions for the vertices and the light.
                Vector3 origin = Origin.position;
                Vector3 eye = ResolveEyeWorld(drone);
                Vector3 toTarget = target.getChestPosition() - eye;
                // A target within 0.1 m of the eye gives no usable direction, so the drone's
                // forward is used instead, or world forward when there is no transform.
                if (toTarget.sqrMagnitude < 0.01f)
                {
                    toTarget = drone.transform != null ? drone.transform.forward : Vector3.forward;
                }
                toTarget.Normalize();
                // One full sine cycle per pulse: the axis swings 24° one way by a quarter of the
                // lifetime, returns to centre at half, swings 24° the other way at three quarters
                // and is back at the end.
                Quaternion sweepRotation = Quaternion.AngleAxis(-Mathf.Sin(progress * Mathf.PI * 2f) * SweepYawDegrees, Vector3.up);
                Vector3 axis = sweepRotation * toTarget;
                // Crossing the axis with a nearly parallel reference gives a near-zero vector, so
                // a steep axis switches the reference to forward. u and w then form an orthonormal
                // pair perpendicular to the axis.
                Vector3 reference = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.92f ? Vector3.forward : Vector3.up;
                Vector3 u = Vector3.Cross(reference, axis).normalized;
                Vector3 w = Vector3.Cross(axis, u).normalized;
                for (int layer = 0; layer < GradientLayers; layer++)
                {
                    float layerProgress = layer / (float)(GradientLayers - 1);
                    float layerAxial = Mathf.Lerp(innerRadius, radius, layerProgress);
                    float layerRadialRadius = Mathf.Lerp(innerRadialRadius, outerRadialRadius, layerProgress);
                    // Alpha is zero on the inner and outer rings and peaks near 0.23 on the two
                    // middle rings, giving a soft-edged band that the fade then scales down.
                    float layerAlpha = Mathf.Sin(layerProgress * Mathf.PI) * 0.24f * visibility;
                    for (int segment = 0; segment < RingSegments; segment++)
                    {
                        float angle = (segment / (float)RingSegments) * Mathf.PI * 2f;
                        Vector3 radial = u * Mathf.Cos(angle) + w * Mathf.Sin(angle);
                        int vertexIndex = layer * RingSegments + segment;
                        // Written directly in scene space, which relies on the pulse and the
                        // shared root keeping the identity transform they are created with.
                        vertices[vertexIndex] = eye + axis * layerAxial + radial * layerRadialRadius - origin;
                        colors[vertexIndex] = new Color(0.1f, 0.64f, 1.0f, layerAlpha);
                    }
                }
                mesh.vertices = vertices;
                mesh.colors = colors;
                // Bounds must follow the moving vertices, or the renderer can cull the band
                // wrongly.
                mesh.RecalculateBounds();
                // The light fades in over the first 12% of the pulse, then follows the band's
                // fade, and its range tracks the band's outer reach.
                float lightEntry = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / 0.12f));
                scanLight.transform.position = eye - origin;
                scanLight.transform.rotation = Quaternion.LookRotation(axis, w);
                scanLight.range = radius;
                scanLight.intensity = ScanLightIntensity * visibility * lightEntry;
                return true;
            }

            /// <summary>
            /// Destroys the mesh explicitly, because a script-created mesh is not destroyed with
            /// its GameObject. The light lives under pulseRoot and is destroyed along with it.
            /// </summary>
            internal void Dispose()
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
                if (pulseRoot != null)
                {
                    UnityEngine.Object.Destroy(pulseRoot);
                }
            }

            /// <summary>
            /// Joins each ring to the next with two triangles per segment, wrapping the last
            /// segment back to the first: 5 × 28 × 6 = 840 indices.
            /// </summary>
            private static int[] BuildTriangles()
            {
                int[] triangles = new int[(GradientLayers - 1) * RingSegments * 6];
                int cursor = 0;
                for (int layer = 0; layer < GradientLayers - 1; layer++)
                {
                    for (int segment = 0; segment < RingSegments; segment++)
                    {
                        int next = (segment + 1) % RingSegments;
                        int current = layer * RingSegments + segment;
                        int currentNext = layer * RingSegments + next;
                        int upper = (layer + 1) * RingSegments + segment;
                        int upperNext = (layer + 1) * RingSegments + next;
                        triangles[cursor++] = current;
                        triangles[cursor++] = upper;
                        triangles[cursor++] = upperNext;
                        triangles[cursor++] = current;
                        triangles[cursor++] = upperNext;
                        triangles[cursor++] = currentNext;
                    }
                }
                return triangles;
            }

            /// <summary>
            /// Uses the drone's head transform, looking it up by name and caching it on the drone
            /// when unset. Transform positions are converted to world coordinates by adding
            /// Origin.position. Without a head, the eye is placed 0.28 m above the entity position.
            /// </summary>
            private static Vector3 ResolveEyeWorld(EntityDrone source)
            {
                if (source == null)
                {
                    return Vector3.zero;
                }
                Transform eye = source.head;
                if (eye == null && source.transform != null)
                {
                    eye = source.transform.FindInChilds("Head", false);
                    if (eye != null)
                    {
                        source.head = eye;
                    }
                }
                if (eye != null)
                {
                    return eye.position + Origin.position;
                }
                return source.position + Vector3.up * 0.28f;
            }
        }
    }

    /// <summary>
    /// Lives on the shared root and advances all pulses every frame.
    /// </summary>
    public sealed class DTIODroneThreatScanAnimationDriver : MonoBehaviour
    {
        private void Update()
        {
            DTIODroneThreatScanVisualRuntime.Tick(Time.time);
        }
    }
}
