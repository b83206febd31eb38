/*
 * Draws a debug overlay of the local player's airspace once per second while enabled. It shows a
 * sphere of raycasts from a probe point, the owner's airspace snapshot through DrawSnapshot, and
 * recent target-contact and firing-position observations. Other code feeds observations through
 * ObservePlayerContact and ObserveFiringPosition into fixed ring buffers whose entries expire
 * after four seconds. Each refresh clears every line bucket with Begin, fills the buckets by
 * category and uploads their meshes with Complete. Register must run once to hook update and
 * shutdown events. Disabling or shutting down destroys the overlay objects and empties the
 * buffers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIOAirspaceUltrasoundDebugVisualRuntime
    {
        internal const string EvidenceSession = "DTIO-AIRSPACE-ULTRASOUND-OBSERVER-1.1.57.33-20260726";

        private const float RefreshIntervalSeconds = 1f;
        private const float ObservationLifetimeSeconds = 4f;
        private const float ScanRadius = 12f;
        private const float CellOverlayRadius = 12f;
        private const float CellOverlayRadiusSq = CellOverlayRadius * CellOverlayRadius;
        private const int StructuralLayerMask = 0x40010000;
        private const int RayDirectionCount = 128;
        /// <summary>
        /// RaycastNonAlloc stores at most this many hits per ray, in no guaranteed order, so
        /// DrawRawScan scans them for the nearest.
        /// </summary>
        private const int RayHitBufferSize = 16;
        private const int MaximumRenderedCells = 9000;
        /// <summary>
        /// When a ring buffer is full, a new observation overwrites slots in round-robin order.
        /// </summary>
        private const int MaximumContactObservations = 96;
        private const int MaximumFiringObservations = 96;

        /// <summary>
        /// Built once when the class initialises and reused by every scan, so each refresh casts
        /// along the same directions.
        /// </summary>
        private static readonly Vector3[] RayDirections = CreateRayDirections();
        private static readonly RaycastHit[] RayHits = new RaycastHit[RayHitBufferSize];
        private static readonly ContactObservation[] ContactObservations = new ContactObservation[MaximumContactObservations];
        private static readonly FiringObservation[] FiringObservations = new FiringObservation[MaximumFiringObservations];
        /// <summary>
        /// Indexed by casting a BucketKind. Entries are null until EnsureVisuals runs and again
        /// after ClearVisuals.
        /// </summary>
        private static readonly VisualBucket[] Buckets = new VisualBucket[(int)BucketKind.Count];
        private static bool registered;
        private static bool enabled;
        /// <summary>
        /// SetEnabled sets this to 0, so the next game update refreshes immediately.
        /// </summary>
        private static float nextRefreshAt;
        private static float nextSummaryAt;
        /// <summary>
        /// Ever-increasing counters. Taken modulo the buffer length, they pick the slot to
        /// overwrite when no matching entry exists.
        /// </summary>
        private static int nextContactSlot;
        private static int nextFiringSlot;
        /// <summary>
        /// Last probe drone and snapshot revisions, reported by BuildStatusReport and reset to 0 by
        /// ClearVisuals.
        /// </summary>
        private static int lastProbeDroneId;
        private static long lastTopologyRevision;
        private static long lastPermissionRevision;
        /// <summary>
        /// Parent of every bucket object. A non-null value means the overlay currently exists.
        /// </summary>
        private static GameObject root;

        internal static bool Enabled { get { return enabled; } }

        /// <summary>
        /// Repeat calls return at once, so the event handlers are attached only once. The observer
        /// stays off until SetEnabled(true).
        /// </summary>
        internal static void Register()
        {
            if (registered)
                return;
            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Combat("airspace-ultrasound-registered",
                "session=" + EvidenceSession + " enabled=false refresh=" + RefreshIntervalSeconds.ToString() +
                " radius=" + ScanRadius.ToString() + " rays=" + RayDirectionCount.ToString());
        }

        /// <summary>
        /// Zeroing both timers makes the next update refresh and log a summary at once. Disabling
        /// also destroys the overlay and forgets all observations, so turning it back on starts
        /// empty.
        /// </summary>
        internal static void SetEnabled(bool value)
        {
            enabled = value;
            nextRefreshAt = 0f;
            nextSummaryAt = 0f;
            if (!enabled)
            {
                ClearVisuals();
                ClearObservations();
            }
            DTIOLog.Combat("airspace-ultrasound-toggle",
                "session=" + EvidenceSession + " enabled=" + enabled);
        }

        /// <summary>
        /// Probe and revision values come from the last refresh. They read 0 before the first
        /// refresh and after the visuals are cleared.
        /// </summary>
        internal static string BuildStatusReport()
        {
            return "DTIO ultrasound enabled=" + enabled +
                " refresh=" + RefreshIntervalSeconds.ToString("0.###") + "s" +
                " radius=" + ScanRadius.ToString("0.###") + "m" +
                " rays=" + RayDirectionCount.ToString() +
                " probeDrone=" + lastProbeDroneId.ToString() +
                " topology=" + lastTopologyRevision.ToString() +
                " permission=" + lastPermissionRevision.ToString();
        }

        /// <summary>
        /// Ignored unless the observer is enabled and the owner is the local primary player. A
        /// report for the same target and cell reuses its active slot, so a repeated contact
        /// refreshes its data and expiry instead of filling the buffer.
        /// </summary>
        internal static void ObservePlayerContact(
            DTIOAirspaceOwnerView view,
            EntityPlayer owner,
            EntityAlive target,
            int contactIndex,
            int contactCount,
            DTIOPlayerTargetContact contact,
            DTIOAirspaceRouteState routeState)
        {
            if (!enabled || view == null || owner == null || target == null || !IsLocalOwner(owner))
                return;
            int slot = FindContactSlot(target.entityId, contact.Cell);
            DTIOAirspaceCell cell;
            // ComponentId is -1 when there is no snapshot or the cell is not in it.
            int componentId = view.Snapshot != null && view.Snapshot.TryGetCell(contact.Cell, out cell)
                ? cell.ComponentId
                : -1;
            ContactObservations[slot] = new ContactObservation
            {
                Active = true,
                OwnerEntityId = owner.entityId,
                TargetEntityId = target.entityId,
                ContactIndex = contactIndex,
                ContactCount = contactCount,
                Cell = contact.Cell,
                World = contact.World,
                ComponentId = componentId,
                RouteState = routeState,
                TopologyRevision = view.TopologyRevision,
                PermissionRevision = view.PermissionRevision,
                ExpiresAt = Time.time + ObservationLifetimeSeconds
            };
        }

        /// <summary>
        /// Entries are keyed by drone, target and candidate index. A null view is allowed and
        /// records both revisions as 0.
        /// </summary>
        internal static void ObserveFiringPosition(
            EntityPlayer owner,
            EntityDrone drone,
            EntityAlive target,
            DTIOAirspaceOwnerView view,
            string phase,
            int candidateIndex,
            Vector3 desired,
            Vector3 accepted,
            string routeState,
            string corridorState,
            bool selected)
        {
            if (!enabled || owner == null || drone == null || target == null || !IsLocalOwner(owner))
                return;
            int slot = FindFiringSlot(drone.entityId, target.entityId, candidateIndex);
            // routeState is compared with "Approved" case-sensitively. CorridorFailed marks an
            // approved route whose candidate was not selected, which DrawFiringObservations uses
            // to pick a bucket.
            FiringObservations[slot] = new FiringObservation
            {
                Active = true,
                OwnerEntityId = owner.entityId,
                DroneEntityId = drone.entityId,
                TargetEntityId = target.entityId,
                CandidateIndex = candidateIndex,
                Desired = desired,
                Accepted = accepted,
                RouteApproved = string.Equals(routeState, "Approved", StringComparison.Ordinal),
                Selected = selected,
                CorridorFailed = string.Equals(routeState, "Approved", StringComparison.Ordinal) && !selected,
                TopologyRevision = view != null ? view.TopologyRevision : 0L,
                PermissionRevision = view != null ? view.PermissionRevision : 0L,
                ExpiresAt = Time.time + ObservationLifetimeSeconds
            };
        }

        /// <summary>
        /// Runs every game update but does work at most once per RefreshIntervalSeconds, and only
        /// while enabled.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (!enabled || Time.time < nextRefreshAt)
                return;
            // The next refresh is scheduled before any early return, so a missing player is
            // checked only once per second.
            nextRefreshAt = Time.time + RefreshIntervalSeconds;

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal owner = world != null ? world.GetPrimaryPlayer() : null;
            // With no living local player the overlay is destroyed but observations are kept. The
            // next successful refresh rebuilds it through EnsureVisuals.
            if (owner == null || owner.IsDead())
            {
                ClearVisuals();
                return;
            }

            // EnsureVisuals must come before BeginBuckets, because the buckets exist only after it
            // runs.
            EnsureVisuals();
            BeginBuckets();
            Vector3 probe = ResolveProbeWorld(owner, out lastProbeDroneId);
            int rawHits = DrawRawScan(probe);
            DTIOAirspaceOwnerView view;
            DTIOAirspaceBuildState buildState;
            string detail;
            int airOnly = 0;
            int player = 0;
            int transit = 0;
            int portals = 0;
            // Without an owner view or snapshot, the snapshot layer is skipped and the revisions
            // read 0, but rays and observations are still drawn. buildState is logged either way.
            if (DTIOAirspaceRuntime.TryGetOwnerView(owner, out view, out buildState, out detail) &&
                view != null && view.Snapshot != null)
            {
                lastTopologyRevision = view.TopologyRevision;
                lastPermissionRevision = view.PermissionRevision;
                DrawSnapshot(view, probe, out airOnly, out player, out transit, out portals);
            }
            else
            {
                lastTopologyRevision = 0L;
                lastPermissionRevision = 0L;
            }
            int contacts = DrawContactObservations(owner.entityId);
            int fires = DrawFiringObservations(owner.entityId);
            // Complete runs on every bucket, including empty ones, which hides their renderers
            // rather than leaving old geometry visible.
            CompleteBuckets();
            // The summary log goes out at most every 5 seconds, while drawing continues every
            // second.
            if (Time.time >= nextSummaryAt)
            {
                nextSummaryAt = Time.time + 5f;
                DTIOLog.Combat("airspace-ultrasound-sample",
                    "session=" + EvidenceSession +
                    " owner=" + owner.entityId.ToString() +
                    " probeDrone=" + lastProbeDroneId.ToString() +
                    " probe=" + probe.ToString() +
                    " rayHits=" + rawHits.ToString() +
                    " airOnlyCells=" + airOnly.ToString() +
                    " playerCells=" + player.ToString() +
                    " portalTransitCells=" + transit.ToString() +
                    " portals=" + portals.ToString() +
                    " contacts=" + contacts.ToString() +
                    " firing=" + fires.ToString() +
                    " topologyRevision=" + lastTopologyRevision.ToString() +
                    " permissionRevision=" + lastPermissionRevision.ToString() +
                    " buildState=" + buildState.ToString());
            }
        }

        /// <summary>
        /// Physics and the overlay work in positions offset by Origin.position, so the probe is
        /// shifted first and all points drawn stay in that space. Each ray draws a line to its
        /// nearest hit, or to the full ScanRadius when nothing is hit. A cross marks each hit.
        /// Returns how many rays hit something.
        /// </summary>
        private static int DrawRawScan(Vector3 probeWorld)
        {
            Vector3 probeLocal = probeWorld - Origin.position;
            int hitRayCount = 0;
            VisualBucket lineBucket = Buckets[(int)BucketKind.RawRay];
            VisualBucket hitBucket = Buckets[(int)BucketKind.RawHit];
            for (int rayIndex = 0; rayIndex < RayDirections.Length; rayIndex++)
            {
                Vector3 direction = RayDirections[rayIndex];
                int count = Physics.RaycastNonAlloc(
                    probeLocal,
                    direction,
                    RayHits,
                    ScanRadius,
                    StructuralLayerMask,
                    QueryTriggerInteraction.Ignore);
                float nearest = ScanRadius;
                bool hasHit = false;
                // Bounds the loop by the buffer length as well as the reported count.
                int limit = Mathf.Min(count, RayHits.Length);
                for (int index = 0; index < limit; index++)
                {
                    RaycastHit hit = RayHits[index];
                    // Keeps only the smallest distance, skipping entries with no collider or a
                    // negative distance. For example, hits at 7.5 and 3.2 leave nearest at 3.2, so
                    // the line ends 3.2 m out. Because nearest starts at ScanRadius, a hit at
                    // exactly 12 counts as no hit.
                    if (hit.collider == null || hit.distance < 0f || hit.distance >= nearest)
                        continue;
                    nearest = hit.distance;
                    hasHit = true;
                }
                Vector3 end = probeLocal + direction * nearest;
                lineBucket.AddLine(probeLocal, end);
                if (hasHit)
                {
                    hitRayCount++;
                    hitBucket.AddCross(end, 0.1f);
                }
            }
            return hitRayCount;
        }

        /// <summary>
        /// Draws only active, unexpired entries for this owner. Expired entries are skipped, not
        /// cleared, until their slot is overwritten.
        /// </summary>
        private static int DrawContactObservations(int ownerEntityId)
        {
            int drawn = 0;
            for (int index = 0; index < ContactObservations.Length; index++)
            {
                ContactObservation contact = ContactObservations[index];
                if (!contact.Active || contact.OwnerEntityId != ownerEntityId ||
                    Time.time > contact.ExpiresAt)
                    continue;
                BucketKind kind;
                // Pending and StaleRevision share one bucket, and Rejected and NoStart share
                // another. Any state not listed falls to the unqueried bucket.
                switch (contact.RouteState)
                {
                    case DTIOAirspaceRouteState.Approved:
                        kind = BucketKind.ContactApproved;
                        break;
                    case DTIOAirspaceRouteState.Pending:
                    case DTIOAirspaceRouteState.StaleRevision:
                        kind = BucketKind.ContactPending;
                        break;
                    case DTIOAirspaceRouteState.Rejected:
                    case DTIOAirspaceRouteState.NoStart:
                        kind = BucketKind.ContactAbort;
                        break;
                    case DTIOAirspaceRouteState.NoRoute:
                        kind = BucketKind.ContactNoRoute;
                        break;
                    default:
                        kind = BucketKind.ContactUnqueried;
                        break;
                }
                // Lifted 0.32 m above the contact point, then shifted by Origin.position like all
                // overlay geometry.
                Vector3 local = contact.World + Vector3.up * 0.32f - Origin.position;
                Buckets[(int)kind].AddCross(local, 0.2f);
                drawn++;
            }
            return drawn;
        }

        private static int DrawFiringObservations(int ownerEntityId)
        {
            int drawn = 0;
            for (int index = 0; index < FiringObservations.Length; index++)
            {
                FiringObservation firing = FiringObservations[index];
                if (!firing.Active || firing.OwnerEntityId != ownerEntityId ||
                    Time.time > firing.ExpiresAt)
                    continue;
                // A selected candidate always counts as approved. Otherwise an approved route
                // means the corridor failed, and anything else means the route failed.
                BucketKind kind = firing.Selected
                    ? BucketKind.FiringApproved
                    : firing.CorridorFailed
                        ? BucketKind.FiringCorridorFailed
                        : BucketKind.FiringRouteFailed;
                // An Accepted value of exactly Vector3.zero is treated as unset, and the desired
                // point is drawn instead.
                Vector3 world = firing.Accepted != Vector3.zero ? firing.Accepted : firing.Desired;
                Vector3 local = world - Origin.position;
                Buckets[(int)kind].AddCross(local, 0.26f);
                drawn++;
            }
            return drawn;
        }

        /// <summary>
        /// Among the owner's drones that are alive, not marked for unload and in Follow order, it
        /// picks the lowest entityId, so the choice stays stable whatever the list order. For
        /// example, ids 42 and 17 give 17. With no such drone it probes 1.15 m above the player and
        /// reports drone id 0.
        /// </summary>
        private static Vector3 ResolveProbeWorld(EntityPlayerLocal owner, out int droneEntityId)
        {
            droneEntityId = 0;
            EntityDrone selected = null;
            DroneManager drones = DroneManager.Instance;
            List<EntityDrone> active = drones != null ? drones.dronesActive : null;
            if (active != null)
            {
                for (int index = 0; index < active.Count; index++)
                {
                    EntityDrone drone = active[index];
                    if (drone == null || drone.IsDead() || drone.IsMarkedForUnload() ||
                        drone.belongsPlayerId != owner.entityId ||
                        drone.OrderState != EntityDrone.Orders.Follow)
                        continue;
                    if (selected == null || drone.entityId < selected.entityId)
                        selected = drone;
                }
            }
            if (selected == null)
                return owner.position + Vector3.up * 1.15f;
            droneEntityId = selected.entityId;
            return selected.position + Vector3.up * 0.15f;
        }

        /// <summary>
        /// Compares entity ids with the world's primary player. Returns false when there is no game
        /// manager, world or primary player.
        /// </summary>
        private static bool IsLocalOwner(EntityPlayer owner)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal primary = world != null ? world.GetPrimaryPlayer() : null;
            return primary != null && owner.entityId == primary.entityId;
        }

        /// <summary>
        /// Scans every slot for an active entry with the same target and cell. Expired entries stay
        /// Active, so they can be reused too.
        /// </summary>
        private static int FindContactSlot(int targetEntityId, Vector3i cell)
        {
            for (int index = 0; index < ContactObservations.Length; index++)
            {
                if (ContactObservations[index].Active &&
                    ContactObservations[index].TargetEntityId == targetEntityId &&
                    ContactObservations[index].Cell == cell)
                    return index;
            }
            // With 96 slots, the 97th new key wraps to slot 0 and overwrites whatever is stored
            // there.
            return (nextContactSlot++ % ContactObservations.Length);
        }

        private static int FindFiringSlot(int droneEntityId, int targetEntityId, int candidateIndex)
        {
            for (int index = 0; index < FiringObservations.Length; index++)
            {
                if (FiringObservations[index].Active &&
                    FiringObservations[index].DroneEntityId == droneEntityId &&
                    FiringObservations[index].TargetEntityId == targetEntityId &&
                    FiringObservations[index].CandidateIndex == candidateIndex)
                    return index;
            }
            return (nextFiringSlot++ % FiringObservations.Length);
        }

        /// <summary>
        /// Builds the root and one bucket per BucketKind in a single pass, and only when the root
        /// is null. BeginBuckets and CompleteBuckets index every bucket without null checks, so
        /// each kind below Count must be created here.
        /// </summary>
        private static void EnsureVisuals()
        {
            if (root != null)
                return;
            root = new GameObject("DTIO_AIR_Ultrasound_Observer");
            // DontSave keeps these runtime objects out of scene saving.
            root.hideFlags = HideFlags.DontSave;
            CreateBucket(BucketKind.RawRay, "raw-rays", new Color(1f, 1f, 1f, 0.18f));
            CreateBucket(BucketKind.RawHit, "raw-hits", new Color(1f, 0.08f, 0.04f, 0.95f));
            CreateBucket(BucketKind.AirOnlyCell, "air-only-cells", new Color(0.10f, 0.45f, 1f, 0.55f));
            CreateBucket(BucketKind.PlayerCell, "player-cells", new Color(0.12f, 0.92f, 0.28f, 0.58f));
            CreateBucket(BucketKind.PlayerPortalTransit, "player-portal-transit", new Color(1f, 0.82f, 0.05f, 0.82f));
            CreateBucket(BucketKind.PortalOpen, "portal-open", new Color(0.08f, 1f, 0.25f, 0.95f));
            CreateBucket(BucketKind.PortalConditional, "portal-conditional", new Color(1f, 0.82f, 0.05f, 0.95f));
            CreateBucket(BucketKind.PortalBlocked, "portal-blocked", new Color(1f, 0.05f, 0.03f, 0.95f));
            CreateBucket(BucketKind.ContactApproved, "contact-approved", new Color(0.35f, 1f, 0.08f, 1f));
            CreateBucket(BucketKind.ContactPending, "contact-pending", new Color(1f, 0.8f, 0.02f, 1f));
            CreateBucket(BucketKind.ContactNoRoute, "contact-no-route", new Color(0.88f, 0.1f, 1f, 1f));
            CreateBucket(BucketKind.ContactUnqueried, "contact-unqueried", new Color(0.65f, 0.65f, 0.68f, 0.95f));
            CreateBucket(BucketKind.ContactAbort, "contact-abort", new Color(1f, 0.02f, 0.02f, 1f));
            CreateBucket(BucketKind.FiringApproved, "firing-approved", new Color(0.05f, 1f, 1f, 1f));
            CreateBucket(BucketKind.FiringRouteFailed, "firing-route-failed", new Color(0.62f, 0.10f, 1f, 1f));
            CreateBucket(BucketKind.FiringCorridorFailed, "firing-corridor-failed", new Color(1f, 0.38f, 0.02f, 1f));
        }

        private static void CreateBucket(BucketKind kind, string name, Color color)
        {
            Buckets[(int)kind] = new VisualBucket(root.transform, name, color);
        }

        private static void BeginBuckets()
        {
            for (int index = 0; index < (int)BucketKind.Count; index++)
                Buckets[index].Begin();
        }

        private static void CompleteBuckets()
        {
            for (int index = 0; index < (int)BucketKind.Count; index++)
                Buckets[index].Complete();
        }

        /// <summary>
        /// Spreads unit vectors evenly over a sphere. y steps in equal amounts from near +1 to near
        /// -1, the horizontal radius keeps each vector at unit length, and each index turns by the
        /// golden angle π(3−√5) so neighbours do not line up. For 128 rays, index 0 has y = 1 −
        /// 2·(0.5/128) = 0.9921875.
        /// </summary>
        private static Vector3[] CreateRayDirections()
        {
            Vector3[] directions = new Vector3[RayDirectionCount];
            float goldenAngle = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int index = 0; index < directions.Length; index++)
            {
                float y = 1f - (2f * ((index + 0.5f) / directions.Length));
                // Max stops a tiny negative from rounding reaching Sqrt.
                float radius = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                float angle = goldenAngle * index;
                directions[index] = new Vector3(
                    Mathf.Cos(angle) * radius,
                    y,
                    Mathf.Sin(angle) * radius);
            }
            return directions;
        }

        /// <summary>
        /// Zeroing the structs sets Active to false, which empties every slot. The counters restart
        /// at slot 0.
        /// </summary>
        private static void ClearObservations()
        {
            Array.Clear(ContactObservations, 0, ContactObservations.Length);
            Array.Clear(FiringObservations, 0, FiringObservations.Length);
            nextContactSlot = 0;
            nextFiringSlot = 0;
        }

        /// <summary>
        /// Disposes each bucket's mesh, material and object, then the root. Unity's Destroy takes
        /// effect at the end of the frame. The status values are reset even when there was no root.
        /// </summary>
        private static void ClearVisuals()
        {
            if (root != null)
            {
                for (int index = 0; index < (int)BucketKind.Count; index++)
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
            lastProbeDroneId = 0;
            lastTopologyRevision = 0L;
            lastPermissionRevision = 0L;
        }

        /// <summary>
        /// Both shutdown events run the same teardown, so the first one leaves the observer
        /// disabled and empty, and the second finds nothing to destroy.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            enabled = false;
            ClearVisuals();
            ClearObservations();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            enabled = false;
            ClearVisuals();
            ClearObservations();
        }

        /// <summary>
        /// Values double as indices into Buckets, and Count sizes that array and bounds every loop.
        /// A new kind must come before Count and needs a CreateBucket call in EnsureVisuals.
        /// </summary>
        private enum BucketKind : byte
        {
            RawRay = 0,
            RawHit = 1,
            AirOnlyCell = 2,
            PlayerCell = 3,
            PlayerPortalTransit = 4,
            PortalOpen = 5,
            PortalConditional = 6,
            PortalBlocked = 7,
            ContactApproved = 8,
            ContactPending = 9,
            ContactNoRoute = 10,
            ContactUnqueried = 11,
            ContactAbort = 12,
            FiringApproved = 13,
            FiringRouteFailed = 14,
            FiringCorridorFailed = 15,
            Count = 16
        }

        /// <summary>
        /// Stored in place in a fixed array. The default value, with Active false, marks an empty
        /// slot.
        /// </summary>
        private struct ContactObservation
        {
            internal bool Active;
            internal int OwnerEntityId;
            internal int TargetEntityId;
            internal int ContactIndex;
            internal int ContactCount;
            internal Vector3i Cell;
            internal Vector3 World;
            internal int ComponentId;
            internal DTIOAirspaceRouteState RouteState;
            internal long TopologyRevision;
            internal long PermissionRevision;
            internal float ExpiresAt;
        }

        private struct FiringObservation
        {
            internal bool Active;
            internal int OwnerEntityId;
            internal int DroneEntityId;
            internal int TargetEntityId;
            internal int CandidateIndex;
            internal Vector3 Desired;
            internal Vector3 Accepted;
            internal bool RouteApproved;
            internal bool Selected;
            internal bool CorridorFailed;
            internal long TopologyRevision;
            internal long PermissionRevision;
            internal float ExpiresAt;
        }

        /// <summary>
        /// Owns one child GameObject with a line-topology mesh and a material of a single colour.
        /// On each refresh, Begin clears the CPU-side lists, AddLine and AddCross append segments,
        /// and Complete uploads them to the mesh.
        /// </summary>
        internal sealed class VisualBucket
        {
            private readonly GameObject gameObject;
            private readonly Mesh mesh;
            private readonly Material material;
            private readonly MeshRenderer renderer;
            private readonly List<Vector3> vertices = new List<Vector3>(2048);
            private readonly List<int> indices = new List<int>(2048);

            internal VisualBucket(Transform parent, string name, Color color)
            {
                gameObject = new GameObject("DTIO_Ultrasound_" + name);
                gameObject.hideFlags = HideFlags.DontSave;
                gameObject.transform.SetParent(parent, false);
                MeshFilter filter = gameObject.AddComponent<MeshFilter>();
                renderer = gameObject.AddComponent<MeshRenderer>();
                mesh = new Mesh();
                mesh.name = "DTIO_Ultrasound_Mesh_" + name;
                // 32-bit indices lift Unity's default limit of 65,535 vertices per mesh.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                filter.sharedMesh = mesh;
                // CreateMaterial returns null when neither shader can be found.
                material = CreateMaterial(color);
                renderer.sharedMaterial = material;
            }

            internal void Begin()
            {
                vertices.Clear();
                indices.Clear();
            }

            internal void AddLine(Vector3 start, Vector3 end)
            {
                int baseIndex = vertices.Count;
                vertices.Add(start);
                vertices.Add(end);
                indices.Add(baseIndex);
                indices.Add(baseIndex + 1);
            }

            /// <summary>
            /// Three axis-aligned segments, each 2 × halfExtent long and crossing at the centre,
            /// adding 6 vertices.
            /// </summary>
            internal void AddCross(Vector3 center, float halfExtent)
            {
                AddLine(center - Vector3.right * halfExtent, center + Vector3.right * halfExtent);
                AddLine(center - Vector3.up * halfExtent, center + Vector3.up * halfExtent);
                AddLine(center - Vector3.forward * halfExtent, center + Vector3.forward * halfExtent);
            }

            /// <summary>
            /// The mesh is cleared first. An empty bucket then hides its renderer, and a filled one
            /// recalculates its bounds so culling uses the new extents.
            /// </summary>
            internal void Complete()
            {
                mesh.Clear(false);
                if (vertices.Count == 0)
                {
                    renderer.enabled = false;
                    return;
                }
                mesh.SetVertices(vertices);
                mesh.SetIndices(indices, MeshTopology.Lines, 0, false);
                mesh.RecalculateBounds();
                renderer.enabled = true;
            }

            /// <summary>
            /// The material is checked because CreateMaterial can return null.
            /// </summary>
            internal void Dispose()
            {
                UnityEngine.Object.Destroy(mesh);
                if (material != null)
                    UnityEngine.Object.Destroy(material);
                UnityEngine.Object.Destroy(gameObject);
            }

            /// <summary>
            /// Tries two built-in shaders in turn and returns null if neither exists. Blend, ZWrite
            /// and Cull are set by property name and matter only to a shader that reads them. The
            /// overlay render queue draws after ordinary geometry. The colour goes to whichever of
            /// _Color and _TintColor the shader has.
            /// </summary>
            internal static Material CreateMaterial(Color color)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                    shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (shader == null)
                    return null;
                Material material = new Material(shader);
                material.hideFlags = HideFlags.DontSave;
                material.SetOverrideTag("RenderType", "Transparent");
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
                if (material.HasProperty("_Color"))
                    material.SetColor("_Color", color);
                if (material.HasProperty("_TintColor"))
                    material.SetColor("_TintColor", color);
                return material;
            }
        }
    }
}
