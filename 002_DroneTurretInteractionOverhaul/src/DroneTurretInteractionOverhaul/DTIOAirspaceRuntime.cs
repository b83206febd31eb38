/*
 * Keeps one airspace record per player owner in a static map, created on demand by Touch whenever
 * a view or a route is asked for. On the server, OnGameUpdate advances each running builder by one
 * Step per frame. A successful build is published as a snapshot plus an owner view with resolved
 * portal states. While no build runs, those door states are re-checked every half second, and a
 * new view is issued only when some portal's state differs. A build in progress never replaces the
 * published view until Publish, so route queries keep using the old view meanwhile. Owners that
 * are missing, dead or idle for 15 seconds are dropped, and world or game shutdown clears all
 * state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Server-owned airspace of each drone owner. It builds the owner's local
    /// topology (DTIOAirspaceTopologyBuilder over DTIOAirspaceWorldReader) a
    /// few cells per frame, publishes it as an owner view with the owner's
    /// door permissions, and answers drone route queries through the shared
    /// DTIOAirspaceRoutePlanner. Every proof carries the topology and
    /// permission revisions it was planned on, so a proof stops being current
    /// as soon as either revision moves.
    /// </summary>
    internal static class DTIOAirspaceRuntime
    {
        /// <summary>
        /// Tag written into the registration log line.
        /// </summary>
        internal const string EvidenceSession = "DTIO-AIRSPACE-RUNTIME-1.2.6.4";

        /// <summary>
        /// Interval between portal permission re-checks; OnGameUpdate only refreshes permissions
        /// for an owner with no running builder.
        /// </summary>
        private const float PermissionRefreshSeconds = 0.5f;
        /// <summary>
        /// Compared with LastRequestedAt: an owner that nothing has touched for longer than this is
        /// removed at the next game update.
        /// </summary>
        private const float OwnerIdleReleaseSeconds = 15f;
        /// <summary>
        /// After an anchor failure or a failed build, Touch will not start another build until this
        /// much time has passed.
        /// </summary>
        private const float FailedBuildRetrySeconds = 1.5f;
        /// <summary>
        /// The request's expiry is its creation time plus this; IsProofCurrent separately checks
        /// the proof's own ExpiresAt.
        /// </summary>
        private const float RouteRequestLifetimeSeconds = 2f;
        /// <summary>
        /// Margin given to ContainsWorldPoint when testing both the drone's start and the goal
        /// against the snapshot window.
        /// </summary>
        private const float RequestCoverageMargin = 1.5f;
        /// <summary>
        /// Lower bound on the traversal provider's radius in ResolvePortalStates, which takes the
        /// larger of this and the topology radius.
        /// </summary>
        private const float OwnerAuthorityRadius = 20f;

        /// <summary>
        /// Mutable per-owner record. A non-null Builder means a build is running; Snapshot and View
        /// keep the last published result until that build publishes.
        /// </summary>
        private sealed class OwnerAirspace
        {
            internal readonly int OwnerEntityId;
            internal DTIOAirspaceTopologyBuilder Builder;
            internal Vector3 BuilderCenterWorld;
            /// <summary>
            /// Revision handed to the running builder, reported in diagnostics while no view exists
            /// yet.
            /// </summary>
            internal long BuilderTopologyRevision;
            internal DTIOAirspaceSnapshot Snapshot;
            internal DTIOAirspaceOwnerView View;
            internal DTIOAirspaceBuildState LastBuildState;
            internal string LastBuildDiagnostics;
            /// <summary>
            /// Centre of the last anchor cell chosen by StartBuild, passed back as a hint to the
            /// next anchor search.
            /// </summary>
            internal Vector3? PreviousAnchorWorld;
            /// <summary>
            /// Pre-incremented in StartBuild, so the first build gets revision 1 and each later
            /// build a higher one.
            /// </summary>
            internal long NextTopologyRevision;
            /// <summary>
            /// Bumped on every publish and on every permission change, so it never repeats for one
            /// owner, even across topology rebuilds.
            /// </summary>
            internal long PermissionRevision;
            internal float NextPermissionRefreshAt;
            internal float RetryBuildAt;
            internal float LastRequestedAt;
            /// <summary>
            /// Set when a portal's door identity no longer matches the snapshot; Touch then starts
            /// a new build.
            /// </summary>
            internal bool TopologyDirty;

            internal OwnerAirspace(int ownerEntityId)
            {
                OwnerEntityId = ownerEntityId;
                // These values stay in place until the first StartBuild changes them.
                LastBuildState = DTIOAirspaceBuildState.Pending;
                LastBuildDiagnostics = "airspace-not-started";
            }
        }

        /// <summary>
        /// Keyed by owner entity id; each entry is created by Touch and removed by OnGameUpdate or
        /// Clear.
        /// </summary>
        private static readonly Dictionary<int, OwnerAirspace> Owners = new Dictionary<int, OwnerAirspace>();
        /// <summary>
        /// Scratch list reused every update, because removing entries from Owners while enumerating
        /// it would throw.
        /// </summary>
        private static readonly List<int> StaleOwnerIds = new List<int>();
        private static readonly DTIOBlockSemanticClassifier Classifier = new DTIOBlockSemanticClassifier();
        private static readonly DTIOAirspacePortalResolver PortalResolver = new DTIOAirspacePortalResolver();
        private static readonly DTIOAirspaceRoutePlanner Planner = new DTIOAirspaceRoutePlanner();
        private static readonly DTIODroneMovementProfile DroneProfile = new DTIODroneMovementProfile();
        /// <summary>
        /// Reset to the default budget by Clear.
        /// </summary>
        private static DTIOAirspaceBudget budget = DTIOAirspaceBudget.CreateDefault();
        private static bool registered;
        /// <summary>
        /// Shared by all owners and pre-incremented, so the first request id is 1; Clear resets it
        /// to 0.
        /// </summary>
        private static long nextRequestId;

        internal static void Register()
        {
            // Handlers are attached only once; Clear does not reset this flag, so they stay
            // attached across worlds.
            if (registered)
            {
                return;
            }

            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Airspace("[DTIO Airspace] registered session=" + EvidenceSession +
                " radius=" + budget.TopologyRadius +
                " cellsPerFrame=" + budget.CellsPerFrame +
                " maxRouteExpansions=" + budget.MaxRouteExpansions);
        }

        /// <summary>
        /// Revisions of the owner's published view, without starting a build.
        /// </summary>
        internal static bool TryPeekOwnerRevisions(
            int ownerEntityId,
            out long topologyRevision,
            out long permissionRevision)
        {
            // Both revisions are 0 whenever false is returned.
            topologyRevision = 0L;
            permissionRevision = 0L;
            OwnerAirspace airspace;
            // Uses no Touch call, so peeking neither refreshes the idle timer nor starts a build.
            if (!Owners.TryGetValue(ownerEntityId, out airspace) ||
                airspace == null ||
                airspace.View == null)
            {
                return false;
            }

            topologyRevision = airspace.View.TopologyRevision;
            permissionRevision = airspace.View.PermissionRevision;
            return true;
        }

        /// <summary>
        /// The owner's current view. Asking keeps the owner's airspace alive
        /// and starts its first build.
        /// </summary>
        internal static bool TryGetOwnerView(
            EntityPlayer owner,
            out DTIOAirspaceOwnerView view,
            out DTIOAirspaceBuildState buildState,
            out string diagnostics)
        {
            // Defaults that are returned for a missing or dead owner or when no world is loaded.
            view = null;
            buildState = DTIOAirspaceBuildState.Failed;
            diagnostics = "owner-invalid";
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (owner == null || owner.IsDead() || world == null)
            {
                return false;
            }

            OwnerAirspace airspace = Touch(world, owner);
            view = airspace.View;
            // A running builder with an existing view means a rebuild is in progress while the old
            // view is still served.
            if (airspace.Builder != null)
            {
                // With a view, the last recorded step result is reported; with no view yet, the
                // state is forced to Pending.
                buildState = view != null ? airspace.LastBuildState : DTIOAirspaceBuildState.Pending;
                diagnostics = view != null
                    ? "airspace-view-ready rebuild-pending topology=" + view.TopologyRevision
                    : "airspace-building revision=" + airspace.BuilderTopologyRevision;
            }
            else
            {
                buildState = airspace.LastBuildState;
                diagnostics = view != null
                    ? "airspace-view-ready topology=" + view.TopologyRevision +
                      " permission=" + view.PermissionRevision
                    : airspace.LastBuildDiagnostics;
            }
            // True whenever any view exists, even while a newer build is still running.
            return view != null;
        }

        /// <summary>
        /// A proof is current while its owner's view still has the revisions it
        /// was planned on and the proof has not expired.
        /// </summary>
        internal static bool IsProofCurrent(EntityPlayer owner, DTIOAirspaceRouteProof proof)
        {
            // A proof planned for another owner is never current.
            if (owner == null || proof == null || proof.OwnerEntityId != owner.entityId)
            {
                return false;
            }

            OwnerAirspace airspace;
            if (!Owners.TryGetValue(owner.entityId, out airspace) ||
                airspace == null ||
                airspace.View == null)
            {
                return false;
            }

            // Refreshes the idle timer directly instead of through Touch, so a proof check never
            // starts a build.
            airspace.LastRequestedAt = Time.time;
            // Example: a proof planned at topology 3, permission 5 fails as soon as a door change
            // raises the view's permission revision to 6, even though the topology is unchanged.
            return airspace.View.TopologyRevision == proof.TopologyRevision &&
                airspace.View.PermissionRevision == proof.PermissionRevision &&
                Time.time <= proof.ExpiresAt;
        }

        internal static DTIOAirspaceRouteState TryPlanDroneRoute(
            EntityPlayer owner,
            EntityDrone drone,
            int targetEntityId,
            DTIOAirspaceRouteTaskKind taskKind,
            Vector3 goalWorld,
            float goalSearchRadius,
            out DTIOAirspaceRouteProof proof,
            out string diagnostics)
        {
            proof = null;
            diagnostics = "route-context-invalid";
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (owner == null || drone == null || world == null || owner.IsDead() ||
                drone.IsDead() || drone.IsMarkedForUnload())
            {
                return DTIOAirspaceRouteState.Rejected;
            }

            // Touch may start a first or recentred build, but this query still answers from the
            // view published before it.
            OwnerAirspace airspace = Touch(world, owner);
            DTIOAirspaceOwnerView view = airspace.View;
            // With no view, the answer is Pending while a build runs; otherwise it is Unmapped and
            // carries the last build diagnostics, for example an anchor failure waiting out its
            // retry delay.
            if (view == null || view.Snapshot == null)
            {
                if (airspace.Builder != null)
                {
                    diagnostics = "airspace-building revision=" + airspace.BuilderTopologyRevision;
                    return DTIOAirspaceRouteState.Pending;
                }
                diagnostics = "airspace-unmapped:" + airspace.LastBuildDiagnostics;
                return DTIOAirspaceRouteState.Unmapped;
            }

            DTIOAirspaceSnapshot snapshot = view.Snapshot;
            Vector3 startWorld = drone.position;
            // Both checks use the published snapshot, not the build in progress.
            bool centerStale = IsCenterStale(owner, snapshot);
            bool coversRequest = snapshot.ContainsWorldPoint(startWorld, RequestCoverageMargin) &&
                snapshot.ContainsWorldPoint(goalWorld, RequestCoverageMargin);
            // The policy kernel is told whether the window centre is stale and whether both
            // endpoints lie inside the window with the margin. When it refuses, the answer is
            // Pending if a build runs, else OutsideRadius.
            if (!DTIOAirspacePolicyKernel.CanServeActiveSnapshot(true, true, centerStale, coversRequest))
            {
                // Touch has already queued the recentred build.
                diagnostics = "airspace-recentering topology=" + view.TopologyRevision +
                    " start=" + startWorld + " goal=" + goalWorld;
                return airspace.Builder != null
                    ? DTIOAirspaceRouteState.Pending
                    : DTIOAirspaceRouteState.OutsideRadius;
            }

            float now = Time.time;
            // The request binds the view's exact revisions, so any proof planned from it can later
            // be checked against newer views.
            DTIOAirspaceRouteRequest request = new DTIOAirspaceRouteRequest(
                ++nextRequestId,
                owner.entityId,
                drone.entityId,
                targetEntityId,
                taskKind,
                DTIOAirspaceMovementProfileKind.Drone,
                startWorld,
                goalWorld,
                goalSearchRadius,
                false,
                view.TopologyRevision,
                view.PermissionRevision,
                now,
                now + RouteRequestLifetimeSeconds);
            DTIOAirspaceRouteState state = Planner.TryPlan(
                view,
                request,
                DroneProfile,
                budget,
                out proof,
                out diagnostics);
            // Only an approved plan hands back a proof; every other state returns null.
            if (state != DTIOAirspaceRouteState.Approved)
            {
                proof = null;
            }

            // Every query, approved or not, is recorded and traced with its request id, and with
            // proof id 0 when no proof exists.
            DTIOSamplingRecorderRuntime.RecordRouteQueryV3(view, request, state, proof, diagnostics);
            DTIOAirspaceDiagnostics.Record(
                "airspace",
                "route-query",
                drone.entityId + ":" + targetEntityId + ":" + taskKind,
                DTIOAirspaceDiagnostics.BuildTrace(
                    owner.entityId,
                    drone.entityId,
                    targetEntityId,
                    view.TopologyRevision,
                    view.PermissionRevision,
                    request.RequestId,
                    proof != null ? proof.RouteProofId : 0L),
                "state=" + state + " task=" + taskKind +
                    " start=" + startWorld + " goal=" + goalWorld +
                    " radius=" + goalSearchRadius + " diagnostics=" + diagnostics,
                1f);
            return state;
        }

        /// <summary>
        /// Single entry point that creates an owner record, keeps it alive and decides whether to
        /// start a build.
        /// </summary>
        private static OwnerAirspace Touch(World world, EntityPlayer owner)
        {
            OwnerAirspace airspace;
            if (!Owners.TryGetValue(owner.entityId, out airspace) || airspace == null)
            {
                airspace = new OwnerAirspace(owner.entityId);
                Owners[owner.entityId] = airspace;
            }

            airspace.LastRequestedAt = Time.time;
            // A build starts only when none is running and the retry delay has passed, and then
            // only when there is no snapshot yet, the topology is marked dirty, or the owner has
            // moved far enough from the window centre. RetryBuildAt starts at 0, so the first
            // build starts at once.
            if (airspace.Builder == null &&
                Time.time >= airspace.RetryBuildAt &&
                (airspace.Snapshot == null ||
                 airspace.TopologyDirty ||
                 IsCenterStale(owner, airspace.Snapshot)))
            {
                StartBuild(world, owner, airspace);
            }
            return airspace;
        }

        /// <summary>
        /// A missing owner or snapshot counts as stale; otherwise the policy kernel judges the
        /// owner's offset from the window centre.
        /// </summary>
        private static bool IsCenterStale(EntityPlayer owner, DTIOAirspaceSnapshot snapshot)
        {
            if (owner == null || snapshot == null)
            {
                return true;
            }

            Vector3 delta = owner.position - snapshot.WindowCenterWorld;
            return DTIOGeometryPolicyKernel.ShouldRecenterAirspace(delta.x, delta.y, delta.z);
        }

        /// <summary>
        /// Starts an incremental build centred on the owner's current position.
        /// </summary>
        private static void StartBuild(World world, EntityPlayer owner, OwnerAirspace airspace)
        {
            DTIOAirspaceColliderSnapshot colliders;
            string colliderDiagnostics;
            Vector3 center = owner.position;
            // A failed collider capture does not stop the build: it continues with null colliders,
            // and the log marks colliders as unavailable.
            if (!DTIOAirspaceColliderSnapshot.TryCapture(
                    world,
                    owner,
                    center,
                    budget.TopologyRadius,
                    out colliders,
                    out colliderDiagnostics))
            {
                colliders = null;
            }

            DTIOAirspaceWorldReader reader = new DTIOAirspaceWorldReader(Classifier, PortalResolver, colliders);
            Vector3i anchorCell;
            string anchorDiagnostics;
            // When no anchor is found, no builder is created and the revision counter is not
            // advanced; Touch retries after the delay.
            if (!reader.TryFindStableAnchor(world, owner, airspace.PreviousAnchorWorld, out anchorCell, out anchorDiagnostics))
            {
                airspace.LastBuildState = DTIOAirspaceBuildState.Failed;
                airspace.LastBuildDiagnostics = "airspace-anchor-failed:" + anchorDiagnostics;
                airspace.RetryBuildAt = Time.time + FailedBuildRetrySeconds;
                Log("build-anchor-failed", airspace, anchorDiagnostics);
                return;
            }

            // The revision is consumed only once a builder is actually created.
            long revision = ++airspace.NextTopologyRevision;
            airspace.PreviousAnchorWorld = anchorCell.ToVector3() + Vector3.one * 0.5f;
            airspace.BuilderCenterWorld = center;
            airspace.BuilderTopologyRevision = revision;
            airspace.Builder = new DTIOAirspaceTopologyBuilder(
                world,
                owner.entityId,
                center,
                anchorCell,
                revision,
                budget,
                reader);
            // Cleared when the build starts; StepBuild sets it again on publish if the new
            // snapshot's portals already fail the identity check.
            airspace.TopologyDirty = false;
            Log("build-started", airspace,
                "revision=" + revision + " anchor=" + anchorCell + " " + anchorDiagnostics +
                " colliders=" + (colliders != null ? colliderDiagnostics : "unavailable:" + colliderDiagnostics));
        }

        /// <summary>
        /// Per-frame driver; it does nothing off the server or while no owners exist.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (Owners.Count == 0)
            {
                return;
            }

            ConnectionManager connection = ConnectionManager.Instance;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (connection == null || !connection.IsServer || world == null)
            {
                return;
            }

            StaleOwnerIds.Clear();
            foreach (KeyValuePair<int, OwnerAirspace> pair in Owners)
            {
                OwnerAirspace airspace = pair.Value;
                EntityPlayer owner = world.GetEntity(pair.Key) as EntityPlayer;
                // Missing, non-player, dead or idle owners are collected here and removed after
                // the loop.
                if (airspace == null || owner == null || owner.IsDead() ||
                    Time.time - airspace.LastRequestedAt > OwnerIdleReleaseSeconds)
                {
                    StaleOwnerIds.Add(pair.Key);
                    continue;
                }

                // A running build takes priority: permissions are not refreshed for an owner
                // during its build.
                if (airspace.Builder != null)
                {
                    StepBuild(world, owner, airspace);
                }
                else if (airspace.View != null && Time.time >= airspace.NextPermissionRefreshAt)
                {
                    RefreshPermissions(world, owner, airspace);
                }
            }

            // Removal happens only after enumeration has finished.
            for (int index = 0; index < StaleOwnerIds.Count; index++)
            {
                Owners.Remove(StaleOwnerIds[index]);
            }
        }

        /// <summary>
        /// Advances one owner's builder by one step; each result, including Pending, is kept in
        /// LastBuildState.
        /// </summary>
        private static void StepBuild(World world, EntityPlayer owner, OwnerAirspace airspace)
        {
            DTIOAirspaceBuildState state = airspace.Builder.Step();
            airspace.LastBuildState = state;
            if (state == DTIOAirspaceBuildState.Pending)
            {
                return;
            }

            // A failed build discards the builder but keeps the previous snapshot and view, and
            // delays the next attempt.
            if (state == DTIOAirspaceBuildState.Failed)
            {
                airspace.Builder = null;
                airspace.LastBuildDiagnostics = "airspace-build-failed revision=" + airspace.BuilderTopologyRevision;
                airspace.RetryBuildAt = Time.time + FailedBuildRetrySeconds;
                Log("build-failed", airspace, airspace.LastBuildDiagnostics);
                return;
            }

            // Any state other than Pending or Failed is treated as finished and published.
            DTIOAirspaceSnapshot snapshot = airspace.Builder.Publish();
            airspace.Builder = null;
            airspace.Snapshot = snapshot;
            bool needsRebuild;
            // Portal states are resolved at once, so the new view never appears without
            // permissions; the permission revision still rises, keeping revisions unique.
            DTIOAirspacePortalState[] portalStates = ResolvePortalStates(world, owner, snapshot, out needsRebuild);
            airspace.PermissionRevision++;
            airspace.View = new DTIOAirspaceOwnerView(
                owner.entityId,
                snapshot.TopologyRevision,
                airspace.PermissionRevision,
                snapshot.StableAnchorCell,
                Time.time,
                snapshot,
                portalStates);
            // Starts the half-second refresh cycle for the new view.
            airspace.NextPermissionRefreshAt = Time.time + PermissionRefreshSeconds;
            // If any portal already fails its identity check, the next Touch starts another build.
            airspace.TopologyDirty = needsRebuild;
            airspace.LastBuildDiagnostics = "airspace-published state=" + state +
                " cells=" + snapshot.CellCount +
                " boundaries=" + snapshot.BoundaryFaceCount +
                " portals=" + snapshot.PortalCount;
            DTIOSamplingRecorderRuntime.RecordTopology(snapshot, airspace.View);
            Log("published", airspace,
                "topology=" + snapshot.TopologyRevision +
                " permission=" + airspace.PermissionRevision + " " + airspace.LastBuildDiagnostics +
                " frames=" + snapshot.Statistics.BuildFrames +
                " ms=" + snapshot.Statistics.BuildMilliseconds +
                " budgetExceeded=" + snapshot.Statistics.BudgetExceeded);
        }

        /// <summary>
        /// Re-reads door states on the current snapshot and issues a new view only when some state
        /// changed.
        /// </summary>
        private static void RefreshPermissions(World world, EntityPlayer owner, OwnerAirspace airspace)
        {
            // Scheduled first, so the next refresh is delayed even when nothing changes or the
            // early return is taken.
            airspace.NextPermissionRefreshAt = Time.time + PermissionRefreshSeconds;
            DTIOAirspaceSnapshot snapshot = airspace.Snapshot;
            if (snapshot == null || airspace.View == null)
            {
                return;
            }

            bool needsRebuild;
            DTIOAirspacePortalState[] portalStates = ResolvePortalStates(world, owner, snapshot, out needsRebuild);
            if (needsRebuild)
            {
                // A portal whose door identity changed cannot be patched by an
                // overlay: the topology itself is rebuilt.
                airspace.TopologyDirty = true;
            }

            bool changed = false;
            // Both arrays come from the same snapshot, so portal ids line up; the first difference
            // is enough.
            for (int portalId = 0; portalId < portalStates.Length; portalId++)
            {
                if (airspace.View.GetPortalState(portalId) != portalStates[portalId])
                {
                    changed = true;
                    break;
                }
            }
            if (!changed)
            {
                return;
            }

            // Same snapshot and topology, new permission revision. Example: topology 4, permission
            // 7 becomes topology 4, permission 8, so proofs planned at permission 7 stop being
            // current.
            airspace.PermissionRevision++;
            airspace.View = new DTIOAirspaceOwnerView(
                owner.entityId,
                snapshot.TopologyRevision,
                airspace.PermissionRevision,
                snapshot.StableAnchorCell,
                Time.time,
                snapshot,
                portalStates);
            Log("permission-changed", airspace,
                "topology=" + snapshot.TopologyRevision + " permission=" + airspace.PermissionRevision);
        }

        /// <summary>
        /// Classifies each portal of the snapshot from the live door block and the owner's door
        /// rights, and reports whether any portal needs a topology rebuild.
        /// </summary>
        private static DTIOAirspacePortalState[] ResolvePortalStates(
            World world,
            EntityPlayer owner,
            DTIOAirspaceSnapshot snapshot,
            out bool needsRebuild)
        {
            needsRebuild = false;
            DTIOAirspacePortalState[] states = new DTIOAirspacePortalState[snapshot.PortalCount];
            if (states.Length == 0)
            {
                return states;
            }

            // One provider serves all portals; it is given the owner position relative to Origin
            // and the owner's user id.
            DTIOPlayerNavigationTraversalProvider provider = new DTIOPlayerNavigationTraversalProvider(
                world,
                owner.position - Origin.position,
                Origin.position,
                Mathf.Max(OwnerAuthorityRadius, budget.TopologyRadius),
                DTIOPlayerNavigationCore.ResolveOwnerUserId(owner, world),
                null);
            for (int portalId = 0; portalId < states.Length; portalId++)
            {
                DTIOAirspacePortalDescriptor portal = snapshot.GetPortal(portalId);
                // A missing descriptor becomes a hard boundary without requesting a rebuild.
                if (portal == null)
                {
                    states[portalId] = DTIOAirspacePortalState.UnknownHardBoundary;
                    continue;
                }

                BlockValue current = world.GetBlock(portal.DoorPosition);
                Vector3i doorPosition = portal.DoorPosition;
                BlockValue doorValue = current;
                // The door counts as resolved only when the block is not air, it resolves to a
                // door block, and that block has a definition.
                bool doorResolved = !current.isair &&
                    DTIODoorTraversalAuthority.TryResolveDoorBlock(
                        world, portal.DoorPosition, current, out doorPosition, out doorValue) &&
                    doorValue.Block != null;
                // The identity check is an exact ordinal match between the resolved block name and
                // the name recorded in the portal.
                bool identityStable = doorResolved &&
                    string.Equals(doorValue.Block.GetBlockName(), portal.BlockName, System.StringComparison.Ordinal);
                // When the overlay cannot be used, an air block is reported Open and anything else
                // a hard boundary; either case marks the topology for rebuild.
                if (!DTIOAirspacePolicyKernel.CanUsePortalOverlay(
                        identityStable,
                        doorResolved,
                        true,
                        snapshot.HasPortalAtBlock(portal.DoorPosition)))
                {
                    states[portalId] = current.isair
                        ? DTIOAirspacePortalState.Open
                        : DTIOAirspacePortalState.UnknownHardBoundary;
                    needsRebuild = true;
                    continue;
                }

                // Checked in order: an open door is Open, a closed door the owner may open is
                // ConditionalOpen, and any other door is Blocked.
                if (DTIODoorTraversalAuthority.IsDoorOpen(world, doorPosition, doorValue))
                {
                    states[portalId] = DTIOAirspacePortalState.Open;
                }
                else if (provider.IsAuthorizedDoorBlock(doorPosition, doorValue))
                {
                    states[portalId] = DTIOAirspacePortalState.ConditionalOpen;
                }
                else
                {
                    states[portalId] = DTIOAirspacePortalState.Blocked;
                }
            }
            return states;
        }

        /// <summary>
        /// Diagnostic trace for owner-level events; the topology revision is 0 while no view has
        /// been published.
        /// </summary>
        private static void Log(string phase, OwnerAirspace airspace, string details)
        {
            DTIOAirspaceDiagnostics.Record(
                "airspace",
                phase,
                "owner:" + airspace.OwnerEntityId,
                DTIOAirspaceDiagnostics.BuildTrace(
                    airspace.OwnerEntityId,
                    -1,
                    -1,
                    airspace.View != null ? airspace.View.TopologyRevision : 0L,
                    airspace.PermissionRevision,
                    0L,
                    0L),
                details,
                1f);
        }

        /// <summary>
        /// Drops every owner, the shared classifier state, the budget and the request counter
        /// together.
        /// </summary>
        private static void Clear()
        {
            Owners.Clear();
            StaleOwnerIds.Clear();
            Classifier.Clear();
            budget = DTIOAirspaceBudget.CreateDefault();
            nextRequestId = 0L;
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Clear();
        }
    }
}
