/*
 * Mod entry point that the game calls through IModApi. InitMod runs environment detection first
 * and returns right away when the runtime is disabled, so no recorder, patches or feature runtimes
 * are registered. Otherwise it registers the sampling recorder, records one evidence line that
 * describes the build configuration, registers the world entity registry and the sound runtimes,
 * applies the Harmony patches, and then calls Register on each feature runtime in a fixed
 * sequence. It ends with a "runtime registered." record.
 */
using HarmonyLib;

namespace DroneTurretInteractionOverhaul
{
    public class DTIO_ModApi : IModApi
    {
        /// <summary>
        /// Everything after detection happens in this one call; the method keeps no state of its
        /// own between calls.
        /// </summary>
        public void InitMod(Mod _modInstance)
        {
            // Must run first because RuntimeEnabled is read on the next line.
            DTIOEnvironment.Detect(_modInstance);
            // The early return means a disabled runtime leaves no hooks, patches or recorder
            // behind.
            if (!DTIOEnvironment.RuntimeEnabled) return;

            // Registers the recorder before the first Evidence call below.
            DTIOSamplingRecorderRuntime.Register(_modInstance);
            // Always recorded, but written to the game log only when DiagnosticLoggingEnabled is
            // set, which defaults to false.
            DTIOLog.Evidence("bootstrap owner=standalone version=1.2.6.4 release=public-1.2.6.4-v3.2-b9-deployment-candidate internal-lineage=1.1.114 baseline=1.1.109 behavior-baseline=1.1.96 " +
                "game=v3.2-b9 compatibility=itemvalue-activated-bool-frozen-managed logging=all-diagnostics-default-off entity-index=world-lifecycle-typed topology=local-connected-radius " +
                "radar=non-streaming-atomic-conditional-direction-exact-meeting-incremental-lower-bound " +
                "radar-voxel-budget=2048 radar-profile=available-default-off scan-frequency=1.25s scan-order=owner-round-robin " +
                "geometry=node-arena-parent-id-pre-novelty-validated-edges-exact-meeting-index activity-box=40x6x40 blocked-target-vertical-band=6 " +
                "execution=gameupdate-single-tick engagement-identity=owner-drone-family-subject aggressive-session=policy-gated-release-on-exit " +
                "fire=fresh-commit hit-identity=canonical-proxy-block-unknown-fail-closed recovery=engagement-ledger breach-fallback=three-committed-shots " +
                "door=authorized-portal-open-door-segment-skip-immediate-rescan station=boundary-tolerant-latched-fallback defensive=direct-clear-fire-no-air-entry-correction visual=radar-debug-lines-default-off-console-toggle attack-preview=firing-only-diamond-confirmed-route-data-pulse-range-data-ring-stock-targetbar threat-scan=eye-origin-left-right-gradient-volume-spotlight-no-edge combat-audio=drone-spatial-infection-in-head " +
                "loot=three-state-conservative-invasive-spoils-entity-only-planar-talent-radius-vertical-2.1-body-centered-chunk-y-index-lock-filter-policy-suspended-materialization-owner-round-budget-distinct-container-first-scarcity-slot-fallback-autoscan-1.5s ammo-service=host-authoritative-transfer-and-unload-to-backpack-transactional module-ui=settle-vanilla-drag-stack-before-tactical-and-cargo-projection-dynamic-options-weapon-support-projection search-semantics=complete-then-commit-no-provisional-prefix hud=combat-route-confirmed-threat-search-custom-avatar-and-name-color-specter-width-80-percent " +
                "dialogue=fleet-state-10s-angular-state-color-infection cargo-alert=80-percent-crossing-95-percent-each-transfer hull-alert=below-20-entry-at-or-below-5-repeat-20s " +
                "emergency-recovery=server-authoritative-five-repair-kits-or-discard drone-identity=host-authoritative-itemvalue-name-avatar-avatar-color-name-color-revision " +
                "infection-display=vanilla-percent-cvar ui-calibration=external-universal-tool");

            DTIOWorldEntityRegistry.Register();

            DTIOUISoundRuntime.Register(_modInstance);
            DTIODroneCombatSoundRuntime.Register(_modInstance);

            // EnsurePatched ignores repeat calls, so calling InitMod again does not patch twice;
            // the Register calls below have no such guard shown here.
            DTIOHarmonyBootstrap.EnsurePatched();

            // These Register calls run in the order listed, and this method adds no dependency
            // handling between them, so any change to the order changes startup order.
            DTIOTurretZoneTriggerRuntime.Register();
            DTIOMedicalMovementTriggerRuntime.Register();
            DTIOTurretRuntime.Register();
            DTIOPlayerReachabilityFieldRuntime.Register();
            DTIOPlayerReachabilityDebugVisualRuntime.Register();
            DTIOAirspaceRuntime.Register();
            DTIOAirspaceUltrasoundDebugVisualRuntime.Register();
            DTIODroneWeakEntryRadarVisualRuntime.Register();
            DTIODroneTacticalContextRuntime.Register();
            DTIODroneCombatPresentationSyncRuntime.Register();
            DTIODroneFleetCoordinatorRuntime.Register();
            DTIODronePursuitExecutor.Register();
            DTIODroneCombatPolicyRuntime.Register();
            DTIOTacticalPanelCommandRuntime.Register();
            DTIODroneEmergencyRecoveryRuntime.Register();
            DTIODroneGunRuntime.Register();
            DTIODroneMedicRuntime.Register();
            DTIODroneProspectorRuntime.Register();
            DTIODroneBehaviorCoordinator.Register();
            DTIODroneInteractionLeaseRuntime.Register();
            DTIODroneCollisionTuner.Register();
            DTIODroneComfortRuntime.Register();
            DTIOMultiplayerDiagnostics.Register();
            DTIODroneQuickRadialRuntime.Register();
            DTIODroneRenameRuntime.Register();
            DTIODroneAutoLootRuntime.Register();
            DTIODroneConditionAlertRuntime.Register();
            DTIOArtificialIntelligenceRuntime.Register();
            DTIOModuleQualityRuntime.Register();
            DTIODroneVirtualStoreRuntime.Register();
            DTIODroneBatteryRuntime.Register();
            DTIODroneBaseLogisticsRuntime.Register();
            DTIODroneDeployLimitRuntime.Register();
            DTIODronePresentationRuntime.Register();
            DTIOOperationPanelSessionController.Register();
            DTIODroneUnityHudRuntime.Register();

            // Goes through Out, so it is recorded but not written to the game log.
            DTIOLog.Out("runtime registered.");
        }
    }
}
