/*
 * Runs a drone's gun combat task on the server, and the same task can switch in place to a heal
 * "medic override" mode. CanExecute checks a chain of gates in order and logs the first one that
 * fails. On success it sets the attack target and active weapon and takes the Combat Attack-state
 * lease. Continue hands control to ContinueMedicOverride while the medic fields are set. Otherwise
 * it rechecks the gates, may retarget, renews the lease and branches on combat policy before
 * rotating and firing. OnAttackExit, Reset and ClearGunTask share the teardown of timers, path,
 * lease and medic fields.
 */
using System;
using UnityEngine;
using DroneWeapons;

namespace DroneTurretInteractionOverhaul
{
    public class DTIODroneItemModGunWeapon : EAIDroneItemTask
    {
        /// <summary>
        /// Seconds between the heal-work checks in Continue. For example, a check at Time.time 10.0
        /// sets the next allowed check to 10.2, however often Continue runs.
        /// </summary>
        private const float MedicInterruptCheckInterval = 0.2f;

        /// <summary>
        /// True while this task is healing instead of shooting. Only TryBeginMedicOverride sets it,
        /// and OnAttackExit clears it.
        /// </summary>
        private bool medicOverride;
        /// <summary>
        /// Heal target stored from TryPrepareGunTaskHeal. ContinueMedicOverride aborts when it
        /// becomes null or dead.
        /// </summary>
        private EntityAlive medicTarget;
        private string medicSource;
        /// <summary>
        /// Token handed out by TryPrepareGunTaskHeal. OnAttackExit passes it to
        /// EndAuthorizedHealTarget, so it must survive until exit and is zeroed only afterwards.
        /// </summary>
        private int medicAuthorizationToken;
        /// <summary>
        /// Time.time at or after which Continue may look for heal work. Zero, as set by
        /// ClearGunTask and OnAttackExit, makes the next Continue check at once.
        /// </summary>
        private float nextMedicInterruptCheckAt;

        /// <summary>
        /// The gates run in a fixed order, and the first failing gate logs its reason and returns
        /// false. Only the healing-yield, behavior and battery gates also clear the active-attack
        /// flag.
        /// </summary>
        public override bool CanExecute()
        {
            if (!base.CanExecute())
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "canExecute", "base");
                return false;
            }

            if (!ConnectionManager.Instance.IsServer)
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "canExecute", "not-server");
                return false;
            }

            // Heal work is tried before the healing-yield and behavior-coordinator gates, so a
            // pending heal can take this task even when those gates would block combat. This path
            // returns true without acquiring the combat lease.
            if (DTIODroneBatteryRuntime.IsOperational(drone)
                && TryBeginMedicOverride())
            {
                return true;
            }

            string healingYieldReason;
            if (DTIODroneGunRuntime.ShouldYieldToVanillaHealing(
                    drone, out healingYieldReason))
            {
                DTIODroneGunRuntime.SetActiveAttack(drone, false);
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone, "canExecute", "yield-healing:" + healingYieldReason);
                return false;
            }

            string behaviorBlocker;
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone, DTIODroneBehaviorOwner.Combat, out behaviorBlocker))
            {
                DTIODroneGunRuntime.SetActiveAttack(drone, false);
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone, "canExecute", "behavior-" + behaviorBlocker);
                return false;
            }

            if (!DTIODroneBatteryRuntime.IsOperational(drone))
            {
                DTIODroneGunRuntime.SetActiveAttack(drone, false);
                DTIODroneGunRuntime.LogGunTaskGate(drone, "canExecute", "battery-empty");
                return false;
            }

            // During teleport cooldown, an existing path is dropped through OnAttackExit so the
            // drone does not resume a stale route.
            if (drone.IsOnTeleportCooldown())
            {
                if (currentPath.Count > 0)
                {
                    OnAttackExit();
                }
                DTIODroneGunRuntime.LogGunTaskGate(drone, "canExecute", "teleport-cooldown");
                return false;
            }

            if (!drone.CanAttack || !drone.CanInterruptFollow)
            {
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone,
                    "canExecute",
                    !drone.CanAttack ? "cannot-attack" : "cannot-interrupt-follow");
                return false;
            }

            var owner = drone.Owner;
            if (DTIODroneAutoLootRuntime.IsInteractionPaused(drone) ||
                (owner && drone.IsAttachedToVehicle(owner)))
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "canExecute", "owner-vehicle-or-interaction");
                return false;
            }

            var combatPolicy = DTIODroneCombatPolicyRuntime.GetPolicy(drone);
            // Sneaking by the owner blocks the task for every policy except Aggressive.
            if (combatPolicy != DTIODroneCombatPolicy.Aggressive && drone.IsOwnerSneaking())
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "canExecute", "owner-sneaking");
                return false;
            }

            var weapon = drone.GetInstalledWeapon(ItemKey);
            if (weapon == null)
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "canExecute", "no-installed-weapon:" + ItemKey);
                return false;
            }
            if (!weapon.canFire())
            {
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone,
                    "canExecute",
                    "weapon-cooldown:" + weapon.ItemName);
                return false;
            }
            if (!DTIODroneGunRuntime.HasDroneAmmo(drone, weapon))
            {
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone,
                    "canExecute",
                    "no-ammo:" + weapon.ItemName);
                return false;
            }

            var target = DTIODroneGunRuntime.FindGunTarget(drone, weapon);
            if (!target)
            {
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone,
                    "canExecute",
                    "no-target:" + weapon.ItemName);
                return false;
            }

            // The target is read back after being set, because the drone may refuse it; a refused
            // target ends the check here.
            drone.SetAttackTarget(target, 1200);
            if (!drone.GetAttackTarget())
            {
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone,
                    "canExecute",
                    "target-rejected:" + target.entityId);
                return false;
            }

            drone.SetActiveWeapon(weapon);
            // The lease is requested only after the target and weapon are set. On rejection the
            // target is cleared, so the drone does not keep a target without holding the Attack
            // state.
            if (!DTIODroneBehaviorCoordinator.TryAcquireStateLease(
                    drone,
                    DTIODroneBehaviorOwner.Combat,
                    EntityDrone.State.Attack,
                    true,
                    "gun-task-start"))
            {
                drone.SetAttackTarget(null, 0);
                DTIODroneGunRuntime.LogGunTaskGate(drone, "canExecute", "attack-state-rejected");
                return false;
            }

            DTIODroneGunRuntime.SetActiveAttack(drone, true);
            DTIODroneGunRuntime.LogGunTaskStart(drone, weapon, target);
            return true;
        }

        /// <summary>
        /// Returning true keeps the task running. The battery, behavior, vehicle, weapon, ammo,
        /// lost-target, lease and pursuit failures call ClearGunTask. The healing-yield, wakeup and
        /// cannot-interrupt-follow exits return false without clearing target or lease.
        /// </summary>
        public override bool Continue()
        {
            if (!drone || !ConnectionManager.Instance.IsServer)
            {
                return false;
            }

            if (medicOverride)
            {
                return ContinueMedicOverride();
            }

            // Rate-limited promotion for heal work that arrived mid-cycle.
            if (Time.time >= nextMedicInterruptCheckAt)
            {
                // The next check time is stored before the check runs, so a failed check still
                // waits the full interval.
                nextMedicInterruptCheckAt = Time.time + MedicInterruptCheckInterval;
                if (DTIODroneBatteryRuntime.IsOperational(drone)
                    && TryBeginMedicOverride())
                {
                    // The task is already running, so entry is re-run by hand. In medic mode this
                    // sets actionTimer from the heal weapon instead of the base gun entry.
                    OnAttackEnter();
                    return true;
                }
            }

            string healingYieldReason;
            if (DTIODroneGunRuntime.ShouldYieldToVanillaHealing(
                    drone, out healingYieldReason))
            {
                DTIODroneGunRuntime.SetActiveAttack(drone, false);
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone, "continue", "yield-healing:" + healingYieldReason);
                return false;
            }

            string behaviorBlocker;
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone, DTIODroneBehaviorOwner.Combat, out behaviorBlocker))
            {
                DTIODroneGunRuntime.SetActiveAttack(drone, false);
                ClearGunTask();
                return false;
            }

            if (!DTIODroneBatteryRuntime.IsOperational(drone))
            {
                DTIODroneGunRuntime.SetActiveAttack(drone, false);
                ClearGunTask();
                return false;
            }

            // While the wakeup animation plays, the task ends without clearing its target or
            // lease.
            if (drone.WakeupAnimTime > 0f)
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "continue", "wakeup");
                return false;
            }

            if (!drone.CanInterruptFollow)
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "continue", "cannot-interrupt-follow");
                return false;
            }

            var owner = drone.Owner;
            if (DTIODroneAutoLootRuntime.IsInteractionPaused(drone) ||
                (owner && drone.IsAttachedToVehicle(owner)))
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "continue", "owner-vehicle-or-interaction");
                ClearGunTask();
                return false;
            }

            var weapon = drone.GetInstalledWeapon(ItemKey);
            if (weapon == null)
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "continue", "no-installed-weapon:" + ItemKey);
                ClearGunTask();
                return false;
            }
            if (!DTIODroneGunRuntime.HasDroneAmmo(drone, weapon))
            {
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone,
                    "continue",
                    "no-ammo:" + weapon.ItemName);
                ClearGunTask();
                return false;
            }

            // Target validity and the policy's fire gate are evaluated before deciding whether to
            // retarget.
            var target = drone.GetAttackTarget();
            var combatPolicy = DTIODroneCombatPolicyRuntime.GetPolicy(drone);
            bool targetValid = DTIODroneCombatPolicyRuntime.IsTargetAllowedForPolicy(
                drone, target);
            bool weaponFireGatePasses = combatPolicy == DTIODroneCombatPolicy.Aggressive
                ? DTIODroneGunRuntime.PermitsFireNow(drone, weapon, target)
                : DTIODroneCombatPolicyRuntime.CanFireDefensiveTargetNow(
                    drone, weapon, target);
            // Retargeting happens when the target fails the policy. For Aggressive it also happens
            // when the target cannot be continued, and for other policies when the fire gate
            // fails. A valid defensive target that cannot be fired on now triggers FindGunTarget.
            // A failed Aggressive fire gate alone does not.
            if (!targetValid || (
                combatPolicy == DTIODroneCombatPolicy.Aggressive
                    ? !DTIODroneCombatPolicyRuntime.CanContinueAggressiveTarget(drone, target)
                    : !weaponFireGatePasses))
            {
                target = DTIODroneGunRuntime.FindGunTarget(drone, weapon);
                if (!target)
                {
                    DTIODroneGunRuntime.LogGunTaskGate(
                        drone,
                        "continue",
                        "target-lost:" + weapon.ItemName);
                    ClearGunTask();
                    return false;
                }

                drone.SetAttackTarget(target, 1200);
                // The fire gate is recomputed because the target may have changed.
                weaponFireGatePasses = combatPolicy == DTIODroneCombatPolicy.Aggressive
                    ? DTIODroneGunRuntime.PermitsFireNow(drone, weapon, target)
                    : DTIODroneCombatPolicyRuntime.CanFireDefensiveTargetNow(
                        drone, weapon, target);
            }

            // The lease is renewed on every Continue that gets this far. Losing it tears the
            // combat task down.
            if (!DTIODroneBehaviorCoordinator.TryRenewStateLease(
                    drone,
                    DTIODroneBehaviorOwner.Combat,
                    EntityDrone.State.Attack,
                    true,
                    "gun-task-continue"))
            {
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone, "continue", "attack-lease-rejected");
                ClearGunTask();
                return false;
            }

            drone.SetActiveWeapon(weapon);
            // Under Aggressive policy the earlier fire-gate result is replaced by the corridor
            // result. If the corridor cannot be evaluated, firing is blocked, but pursuit is still
            // applied with corridorAvailable false.
            if (combatPolicy == DTIODroneCombatPolicy.Aggressive)
            {
                DTIODroneFireCorridorResult pursuitCorridor;
                bool corridorAvailable =
                    DTIODroneGunRuntime.TryEvaluateFireCorridor(
                        drone, weapon, target, out pursuitCorridor);
                weaponFireGatePasses =
                    corridorAvailable && pursuitCorridor.PermitsFire;

                if (!DTIODroneCombatPolicyRuntime.TryApplyAggressivePursuit(
                        drone, weapon, target, corridorAvailable,
                        pursuitCorridor))
                {
                    DTIODroneGunRuntime.LogGunTaskGate(
                        drone, "continue", "pursuit-blocked:" + target.entityId);
                    ClearGunTask();
                    return false;
                }

                // Presentation is published before the early returns below, so the drone shows its
                // combat state even on ticks where it holds fire.
                DTIODroneGunRuntime.SetActiveAttack(drone, true);
                DTIODroneGunRuntime.PublishCombatPresentation(
                    drone, weapon, target, weaponFireGatePasses);
                // Each of these three returns keeps the task alive but skips rotation and firing
                // for this call.
                if (DTIODronePursuitExecutor.SuppressesCombatFireForEntryCorrection(
                        drone, target.entityId))
                {
                    return true;
                }

                if (DTIODroneWeakEntryRadarRuntime.SuppressesNormalTargetFire(
                        drone, target, pursuitCorridor))
                {
                    return true;
                }

                if (!weaponFireGatePasses)
                {
                    return true;
                }

                DTIODroneCombatPolicyRuntime.PrepareAggressiveTargetForFire(drone, target);
            }
            else
            {
                // A defensive drone that cannot fire may try an entry correction. If the
                // correction applies, the task continues without firing; otherwise it is cleared.
                // Both log entryReason.
                if (!weaponFireGatePasses)
                {
                    string entryReason;
                    if (DTIODronePursuitExecutor.TryApplyDefensiveCombatEntryCorrection(
                            drone, owner as EntityPlayer, target, weapon,
                            out entryReason))
                    {
                        DTIODroneGunRuntime.PublishCombatPresentation(
                            drone, weapon, target, false);
                        DTIODroneGunRuntime.LogGunTaskGate(
                            drone, "continue", entryReason);
                        return true;
                    }

                    DTIODroneGunRuntime.LogGunTaskGate(
                        drone, "continue", "defensive-fire-blocked:" + entryReason);
                    ClearGunTask();
                    return false;
                }

                // Combat follow toward the owner is applied only when the defensive fire gate
                // passes.
                DTIODroneDirectFollowRuntime.TryApplyCombatFollow(drone, owner);
                DTIODroneGunRuntime.PublishCombatPresentation(
                    drone, weapon, target, weaponFireGatePasses);
            }
            DTIODroneGunRuntime.RotateDroneTowardTarget(drone, target);
            // Firing waits for attackEnterTimer to reach zero. A weapon cooldown is logged only
            // after that timer has run out, so the entry delay itself is not logged as a cooldown.
            if (attackEnterTimer <= 0f && weapon.canFire())
            {
                weapon.Fire(target);
            }
            else if (attackEnterTimer <= 0f)
            {
                DTIODroneGunRuntime.LogGunTaskGate(
                    drone,
                    "continue",
                    "weapon-cooldown:" + weapon.ItemName);
            }
            DTIODroneGunRuntime.SetActiveAttack(drone, true);
            return true;
        }

        /// <summary>
        /// In gun mode the base entry runs unchanged. In medic mode actionTimer becomes TimeLength
        /// minus Cooldown, with a floor of 0.05. For example, 1.0 and 0.3 give 0.7, while a
        /// Cooldown of 1.2 gives 0.05. With no heal weapon it is 0.05.
        /// </summary>
        public override void OnAttackEnter()
        {
            if (!medicOverride)
            {
                base.OnAttackEnter();
                return;
            }

            var healWeapon = drone != null ? drone.healWeapon : null;
            actionTimer = healWeapon != null
                ? Mathf.Max(0.05f, healWeapon.TimeLength - healWeapon.Cooldown)
                : 0.05f;
            if (healWeapon != null)
            {
                healWeapon.PlayBark();
            }
            DTIOLog.Medic("task-enter", "drone="
                + (drone != null ? drone.entityId : -1) + " target="
                + (medicTarget != null ? medicTarget.entityId : -1) + " source="
                + (medicSource ?? "none") + " actionTime="
                + actionTimer.ToCultureInvariantString("0.###"));
        }

        public override void OnAttackExit()
        {
            // Medic state is copied first, because the fields are cleared below while the heal-end
            // call and the exit log still need them.
            bool yielded = medicOverride;
            EntityAlive priorTarget = medicTarget;
            int priorTargetId = priorTarget != null ? priorTarget.entityId : -1;
            string priorSource = medicSource;
            int priorToken = medicAuthorizationToken;

            // Only the medic path calls the base exit, clears the heal weapon and ends the heal
            // authorization. The gun path just resets timers, the discharge flag and the path. It
            // does not release the lease or clear the target, which ClearGunTask does.
            if (yielded)
            {
                base.OnAttackExit();
                DTIODroneMedicRuntime.ClearCompletedHealWeapon(drone);
                DTIODroneMedicRuntime.EndAuthorizedHealTarget(
                    drone, priorToken, "gun-medic-task-exit");
            }
            else
            {
                attackEnterTimer = attackEnterTime;
                actionTimer = 0f;
                attackExitTimer = 0f;
                weaponDischarged = false;
                currentPath.Clear();
            }

            medicOverride = false;
            medicTarget = null;
            medicSource = null;
            medicAuthorizationToken = 0;
            nextMedicInterruptCheckAt = 0f;

            if (yielded)
            {
                DTIOLog.Medic("task-exit", "drone="
                    + (drone != null ? drone.entityId : -1) + " target="
                    + priorTargetId + " source=" + (priorSource ?? "none"));
            }
        }

        /// <summary>
        /// In medic mode Reset only runs OnAttackExit. Otherwise it runs the base reset and then
        /// the full combat teardown.
        /// </summary>
        public override void Reset()
        {
            if (medicOverride)
            {
                OnAttackExit();
                return;
            }

            base.Reset();
            ClearGunTask();
        }

        /// <summary>
        /// Resets the entry, action and exit timers and the heal-check time, and drops the path. It
        /// tells the weapon runtime that combat stopped and releases the Combat lease.
        /// </summary>
        private void ClearGunTask()
        {
            attackEnterTimer = attackEnterTime;
            actionTimer = 0f;
            attackExitTimer = 0f;
            nextMedicInterruptCheckAt = 0f;
            currentPath.Clear();
            if (drone)
            {
                DTIODroneGunRuntime.SetActiveAttack(drone, false);
                DTIODroneGunRuntime.NotifyExternalWeaponLifecycle(
                    drone, DTIODroneWeaponLifecycleReasonV1.CombatStopped);
                bool releasedCombatLease =
                    DTIODroneBehaviorCoordinator.ReleaseStateLease(
                        drone, DTIODroneBehaviorOwner.Combat, "gun-task-clear");
                // Target and revenge target are kept while a heal operation is active, so combat
                // teardown does not wipe the heal target.
                if (!DTIODroneMedicRuntime.IsHealOperationActive(drone))
                {
                    drone.SetRevengeTarget(null);
                    drone.SetAttackTarget(null, 0);
                    // A fallback state is chosen only if this call actually released the lease and
                    // the drone is not in AttackExit or Item. A Stay order returns to Stay; any
                    // other order returns to Follow.
                    if (releasedCombatLease
                        && drone.GetState() != EntityDrone.State.AttackExit
                        && drone.GetState() != EntityDrone.State.Item)
                    {
                        var abandonmentReturnState = drone.OrderState == EntityDrone.Orders.Stay
                            ? EntityDrone.State.Stay
                            : EntityDrone.State.Follow;
                        DTIODroneBehaviorCoordinator.TryTransitionState(
                            drone,
                            DTIODroneBehaviorOwner.Combat,
                            abandonmentReturnState,
                            true,
                            "gun-task-clear");
                    }
                }
            }
        }

        /// <summary>
        /// Returns false and changes nothing when the medic runtime has no heal prepared. On
        /// success it releases the Combat lease and resets the gun timers and path, so the heal
        /// starts from a fresh entry timer. It also signals combat stopped.
        /// </summary>
        private bool TryBeginMedicOverride()
        {
            EntityAlive target;
            string source;
            int token;
            if (!DTIODroneMedicRuntime.TryPrepareGunTaskHeal(
                    drone, out target, out source, out token))
            {
                return false;
            }
            medicOverride = true;
            DTIODroneBehaviorCoordinator.ReleaseStateLease(
                drone, DTIODroneBehaviorOwner.Combat, "gun-medic-override");

            medicTarget = target;
            medicSource = source;
            medicAuthorizationToken = token;
            weaponDischarged = false;
            currentPath.Clear();
            attackEnterTimer = attackEnterTime;
            actionTimer = 0f;
            attackExitTimer = 0f;
            DTIODroneGunRuntime.SetActiveAttack(drone, false);
            DTIODroneGunRuntime.NotifyExternalWeaponLifecycle(
                drone, DTIODroneWeaponLifecycleReasonV1.CombatStopped);
            DTIOLog.Medic("task-start", "drone=" + drone.entityId + " target="
                + target.entityId + " source=" + source + " itemKey="
                + ItemKey);
            return true;
        }

        /// <summary>
        /// Drives one heal shot. The heal aborts if the target dies or vanishes, or if the heal
        /// weapon is gone. While the drone wakes, the task waits. A drifted attack target is
        /// reasserted.
        /// </summary>
        private bool ContinueMedicOverride()
        {
            if (medicTarget == null || medicTarget.IsDead() || drone.healWeapon == null)
            {
                DTIOLog.Medic("task-abort", "drone=" + drone.entityId
                    + " reason=target-or-weapon-lost");
                OnAttackExit();
                return false;
            }

            // Unlike the gun path, wakeup keeps the heal task alive and waits.
            if (drone.WakeupAnimTime > 0f)
            {
                return true;
            }

            var weapon = drone.healWeapon;
            if (drone.GetAttackTarget() != medicTarget)
            {
                drone.SetAttackTarget(medicTarget, 1200);
                if (drone.GetAttackTarget() != medicTarget)
                {
                    DTIOLog.Medic("task-abort", "drone=" + drone.entityId + " target="
                        + medicTarget.entityId + " reason=target-rejected");
                    OnAttackExit();
                    return false;
                }
            }

            drone.SetActiveWeapon(weapon);
            // The heal fires at most once per override: only after the entry timer runs out and
            // only while weaponDischarged is still false.
            if (attackEnterTimer <= 0f && !weaponDischarged)
            {
                Vector3 forward = drone.transform != null
                    ? drone.transform.forward : Vector3.forward;
                // The drone must reach an attack position within the heal weapon's range, using
                // its current facing or world forward, before a shot is tried.
                if (DoMoveIntoAtkPos(medicTarget, weapon.Range, forward, 0.1f, false, 0f)
                    && weapon.canFire())
                {
                    // A failed commit check ends the override without firing.
                    if (!DTIODroneMedicRuntime.CanCommitHealFire(weapon, medicTarget))
                    {
                        OnAttackExit();
                        return false;
                    }
                    weapon.Fire(medicTarget);
                    weaponDischarged = true;
                    ClearPath();
                    DTIOLog.Medic("task-fired", "drone=" + drone.entityId + " target="
                        + medicTarget.entityId + " source=" + (medicSource ?? "none"));
                }
            }
            else if (weaponDischarged && actionTimer <= 0f)
            {
                OnAttackExit();
                return false;
            }

            return true;
        }
    }
}
