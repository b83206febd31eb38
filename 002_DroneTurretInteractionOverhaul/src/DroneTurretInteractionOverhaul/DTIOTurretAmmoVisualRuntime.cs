/*
 * Each game update on a client, the runtime rebuilds the set of gauges at most ten times a second
 * and redraws the existing ones every frame. Refresh keeps the shared Gauges dictionary, keyed by
 * turret entity id, in step with the junk turrets in range. It creates gauges through GetOrCreate,
 * disposes the rest, and has Gauge.SetData cache the latest position and snapshot values.
 * UpdateGeometry then draws from that cache using the current camera. Clear runs on world or game
 * shutdown, or when the local player is missing or dead, and destroys every gauge, the shared root
 * object and the shared material.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // Shows players the ammo of deployed junk turrets: a small gauge that faces the
    // camera above each junk turret near the local player, filled by the magazine
    // (ammo / capacity), with a second bar for the reload from the ammo backpack. The values
    // come from DTIOTurretAmmoSyncRuntime.ResolveVisualSnapshot: the server's snapshot on a
    // client, the turret itself on the host.
    public static class DTIOTurretAmmoVisualRuntime
    {
        /// <summary>
        /// Seconds between rebuilds of the gauge set; geometry is still redrawn on every frame
        /// between them.
        /// </summary>
        private const float RefreshInterval = 0.1f;
        /// <summary>
        /// Metres from the local player; Refresh compares it squared, so 16 becomes 256.
        /// </summary>
        private const float VisibleRange = 16f;
        private const float GaugeHeight = 1.15f;
        /// <summary>
        /// Full track length; the ammo and reload bars are drawn as fractions of it, e.g. a
        /// fraction of 0.7 of 0.6 gives a 0.42 long fill.
        /// </summary>
        private const float GaugeLength = 0.6f;
        private const float GaugeWidth = 0.045f;
        private const float ReloadWidth = 0.02f;
        private const float ReloadOffset = 0.06f;

        private static readonly Color TrackColor = new Color(0.05f, 0.07f, 0.08f, 0.55f);
        private static readonly Color AmmoGood = new Color(0.24f, 0.9f, 0.42f, 0.9f);
        private static readonly Color AmmoWarn = new Color(1f, 0.78f, 0.18f, 0.9f);
        private static readonly Color AmmoLow = new Color(1f, 0.2f, 0.12f, 0.9f);
        private static readonly Color ReloadColor = new Color(0.35f, 0.85f, 1f, 0.9f);

        /// <summary>
        /// One gauge per turret entity id; an entry whose Root was destroyed is replaced by
        /// GetOrCreate.
        /// </summary>
        private static readonly Dictionary<int, Gauge> Gauges = new Dictionary<int, Gauge>();
        private static readonly HashSet<int> SeenTurretIds = new HashSet<int>();
        private static readonly List<int> StaleTurretIds = new List<int>();
        private static GameObject root;
        private static Material lineMaterial;
        private static bool registered;
        /// <summary>
        /// Zero means no refresh since start or since the last Clear, which forces an immediate
        /// refresh.
        /// </summary>
        private static float lastRefreshTime;

        public static void Register()
        {
            if (registered)
            {
                return;
            }

            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            registered = true;
            DTIOLog.Turret("ammo-visual", "registered range=" + VisibleRange.ToString("0.#", CultureInfo.InvariantCulture));
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (GameManager.IsDedicatedServer)
            {
                return;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            // Without a living local player all gauges are removed, so none linger over a death or
            // while there is no world.
            if (world == null || player == null || player.IsDead())
            {
                Clear();
                return;
            }

            float now = Time.time;
            // Example: after a refresh at 3.00 s, a frame at 3.05 s skips Refresh and one at 3.10
            // s runs it; a value of 0 or less lets the first frame after Clear run at once.
            if (lastRefreshTime <= 0f || now - lastRefreshTime >= RefreshInterval)
            {
                lastRefreshTime = now;
                Refresh(world, player);
            }

            // Geometry follows the camera every frame even when Refresh is skipped, so the bars
            // keep facing the view; a null camera hides them in UpdateGeometry.
            Camera cam = Camera.main;
            foreach (Gauge gauge in Gauges.Values)
            {
                gauge.UpdateGeometry(cam);
            }
        }

        private static void Refresh(World world, EntityPlayerLocal player)
        {
            SeenTurretIds.Clear();
            float rangeSq = VisibleRange * VisibleRange;
            List<EntityTurret> turrets = DTIOWorldEntityRegistry.GetTurrets(world);
            for (int i = 0; i < turrets.Count; i++)
            {
                EntityTurret turret = turrets[i];
                // Only living junk turrets that are not being picked up or unloaded and that lie
                // within range keep a gauge; all others become stale below.
                if (!DTIOTurretRuntime.IsJunkTurret(turret) ||
                    turret.PickedUpWaitingToDelete ||
                    turret.IsMarkedForUnload() ||
                    turret.IsDead() ||
                    (turret.position - player.position).sqrMagnitude > rangeSq)
                {
                    continue;
                }

                Gauge gauge = GetOrCreate(turret.entityId);
                if (gauge == null)
                {
                    continue;
                }

                SeenTurretIds.Add(turret.entityId);
                // The snapshot supplies the ammo, capacity and reload values that SetData turns
                // into bar fractions and a colour.
                gauge.SetData(turret, DTIOTurretAmmoSyncRuntime.ResolveVisualSnapshot(turret));
            }

            // Stale ids are collected first and removed in a second loop because the dictionary
            // cannot change while it is enumerated; a turret that comes back into range gets a new
            // gauge.
            StaleTurretIds.Clear();
            foreach (KeyValuePair<int, Gauge> pair in Gauges)
            {
                if (!SeenTurretIds.Contains(pair.Key))
                {
                    StaleTurretIds.Add(pair.Key);
                }
            }

            for (int i = 0; i < StaleTurretIds.Count; i++)
            {
                Gauge gauge;
                if (Gauges.TryGetValue(StaleTurretIds[i], out gauge) && gauge != null)
                {
                    gauge.Dispose();
                }
                Gauges.Remove(StaleTurretIds[i]);
            }
        }

        /// <summary>
        /// An empty magazine gives 0, which hides the fill; ammo with a capacity of 0 or less shows
        /// a full bar; otherwise, e.g. 7 of 10, gives 0.7, clamped to at most 1.
        /// </summary>
        private static float GetAmmoFraction(DTIOTurretAmmoSnapshot snapshot)
        {
            if (snapshot.Ammo <= 0)
            {
                return 0f;
            }

            return snapshot.Capacity > 0 ? Mathf.Clamp01((float)snapshot.Ammo / snapshot.Capacity) : 1f;
        }

        private static Color AmmoColor(float fraction)
        {
            // Thresholds are inclusive: 2/10 = 0.2 is red, 0.5 is yellow, and anything above 0.5
            // is green.
            if (fraction <= 0.2f)
            {
                return AmmoLow;
            }

            return fraction <= 0.5f ? AmmoWarn : AmmoGood;
        }

        private static Gauge GetOrCreate(int turretEntityId)
        {
            Gauge gauge;
            // Comparing Root with null also catches a GameObject that Unity has already destroyed,
            // so such an entry is rebuilt and overwritten.
            if (Gauges.TryGetValue(turretEntityId, out gauge) && gauge != null && gauge.Root != null)
            {
                return gauge;
            }

            if (root == null)
            {
                // The shared parent is made lazily, and DontSave keeps it out of saved scenes;
                // Clear destroys it and, with it, every child.
                root = new GameObject("DTIO_TurretAmmoVisuals");
                root.hideFlags = HideFlags.DontSave;
            }

            GameObject gaugeRoot = new GameObject("DTIO_TurretAmmo_" + turretEntityId.ToString(CultureInfo.InvariantCulture));
            gaugeRoot.hideFlags = HideFlags.DontSave;
            gaugeRoot.transform.SetParent(root.transform, false);
            LineRenderer track = CreateLine(gaugeRoot.transform, "track", GaugeWidth, TrackColor);
            LineRenderer fill = CreateLine(gaugeRoot.transform, "ammo", GaugeWidth * 0.7f, AmmoGood);
            LineRenderer reload = CreateLine(gaugeRoot.transform, "reload", ReloadWidth, ReloadColor);
            gauge = new Gauge(gaugeRoot, track, fill, reload);
            Gauges[turretEntityId] = gauge;
            return gauge;
        }

        private static LineRenderer CreateLine(Transform parent, string name, float width, Color color)
        {
            GameObject child = new GameObject(name);
            child.hideFlags = HideFlags.DontSave;
            child.transform.SetParent(parent, false);
            LineRenderer renderer = child.AddComponent<LineRenderer>();
            // Positions are world-space points set by SetLine; with a positionCount of zero,
            // nothing draws until the first UpdateGeometry.
            renderer.useWorldSpace = true;
            renderer.loop = false;
            renderer.positionCount = 0;
            renderer.widthMultiplier = width;
            renderer.startColor = color;
            renderer.endColor = color;
            renderer.numCornerVertices = 0;
            renderer.numCapVertices = 0;
            renderer.alignment = LineAlignment.View;
            renderer.textureMode = LineTextureMode.Stretch;
            // Every line shares the one cached material; when no shader was found, this assigns
            // null.
            renderer.sharedMaterial = GetLineMaterial();
            return renderer;
        }

        private static Material GetLineMaterial()
        {
            if (lineMaterial != null)
            {
                return lineMaterial;
            }

            // The material is built once and cached; if neither shader exists, nothing is cached,
            // so each new line tries again.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            }
            if (shader == null)
            {
                return null;
            }

            lineMaterial = new Material(shader);
            lineMaterial.hideFlags = HideFlags.DontSave;
            // Alpha blending with depth writes off in the transparent queue lets the translucent
            // colours blend over the scene.
            lineMaterial.SetOverrideTag("RenderType", "Transparent");
            lineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            lineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            lineMaterial.SetInt("_ZWrite", 0);
            lineMaterial.renderQueue = 3000;
            if (lineMaterial.HasProperty("_Color"))
            {
                lineMaterial.SetColor("_Color", Color.white);
            }
            if (lineMaterial.HasProperty("_TintColor"))
            {
                lineMaterial.SetColor("_TintColor", Color.white);
            }
            return lineMaterial;
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Clear();
        }

        private static void Clear()
        {
            // With nothing to release it returns early, which keeps the per-frame call cheap while
            // the player is dead or absent.
            if (Gauges.Count == 0 && root == null && lineMaterial == null)
            {
                return;
            }

            foreach (Gauge gauge in Gauges.Values)
            {
                if (gauge != null)
                {
                    gauge.Dispose();
                }
            }

            Gauges.Clear();
            SeenTurretIds.Clear();
            StaleTurretIds.Clear();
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
            // Resetting the timer makes the next update with a living player refresh immediately.
            lastRefreshTime = 0f;
        }

        /// <summary>
        /// Holds one turret's three line renderers and the values cached by SetData; UpdateGeometry
        /// reads only this cache, so a gauge shows the last refresh's data until the next one.
        /// </summary>
        private sealed class Gauge
        {
            internal readonly GameObject Root;
            private readonly LineRenderer track;
            private readonly LineRenderer fill;
            private readonly LineRenderer reload;
            private Vector3 anchorWorld;
            private float ammoFraction;
            private bool reloading;
            private float reloadProgress;

            internal Gauge(GameObject gaugeRoot, LineRenderer trackRenderer, LineRenderer fillRenderer, LineRenderer reloadRenderer)
            {
                Root = gaugeRoot;
                track = trackRenderer;
                fill = fillRenderer;
                reload = reloadRenderer;
            }

            internal void SetData(EntityTurret turret, DTIOTurretAmmoSnapshot snapshot)
            {
                // The anchor is recomputed on each refresh, so a moving turret's gauge follows it
                // in steps at the refresh rate.
                anchorWorld = turret.position + Vector3.up * GaugeHeight;
                ammoFraction = GetAmmoFraction(snapshot);
                reloading = snapshot.Reloading;
                // Clamped to 0..1 because it is used directly as the Lerp factor for the reload
                // bar.
                reloadProgress = Mathf.Clamp01(snapshot.ReloadProgress);
                Color color = AmmoColor(ammoFraction);
                fill.startColor = color;
                fill.endColor = color;
            }

            internal void UpdateGeometry(Camera cam)
            {
                if (Root == null)
                {
                    return;
                }

                // The camera test and all line points use this point, which is the anchor minus
                // Origin.position.
                Vector3 center = anchorWorld - Origin.position;
                // Viewport z is the distance in front of the camera, so a gauge behind or almost
                // at the camera (z ≤ 0.05) is hidden entirely.
                if (cam == null || cam.WorldToViewportPoint(center).z <= 0.05f)
                {
                    SetEnabled(false, false, false);
                    return;
                }

                // Half the length along the camera's right axis: the track runs 0.3 to either side
                // of the centre, and the bars grow from the screen-left end.
                Vector3 right = cam.transform.right * (GaugeLength * 0.5f);
                Vector3 start = center - right;
                SetLine(track, start, center + right);
                if (ammoFraction > 0f)
                {
                    SetLine(fill, start, Vector3.Lerp(start, center + right, ammoFraction));
                }

                bool showReload = reloading && reloadProgress > 0f;
                if (showReload)
                {
                    Vector3 down = cam.transform.up * ReloadOffset;
                    SetLine(reload, start - down, Vector3.Lerp(start, center + right, reloadProgress) - down);
                }

                // The fill and reload renderers keep their old points when disabled, so only these
                // flags decide what is shown.
                SetEnabled(true, ammoFraction > 0f, showReload);
            }

            internal void Dispose()
            {
                if (Root != null)
                {
                    UnityEngine.Object.Destroy(Root);
                }
            }

            private void SetEnabled(bool trackEnabled, bool fillEnabled, bool reloadEnabled)
            {
                track.enabled = trackEnabled;
                fill.enabled = fillEnabled;
                reload.enabled = reloadEnabled;
            }

            private static void SetLine(LineRenderer line, Vector3 from, Vector3 to)
            {
                line.positionCount = 2;
                line.SetPosition(0, from);
                line.SetPosition(1, to);
            }
        }
    }
}
