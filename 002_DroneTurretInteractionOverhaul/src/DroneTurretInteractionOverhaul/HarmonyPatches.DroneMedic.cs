/*
 * Hooks the game's drone healing flow, buff adding, item attack hits, particle spawning and
 * particle sounds into DTIODroneMedicRuntime through Harmony prefixes, postfixes and finalizers.
 * It also defines the treatment item action and two network packets used by the runtime. A prefix
 * that returns false skips the original method, and a value set as __state in a prefix reaches the
 * matching postfix and finalizer. Finalizers run after the postfix or after a thrown exception and
 * hand the exception back, so begin/end pairs are closed even when the original throws. On a
 * normal return, the end calls run from both the postfix and the finalizer.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // ── Drone medic suppression hooks ───────────────────────────────────────
    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.HealRequest))]
    public static class Patch_DTIODroneMedic_EntityDrone_HealRequest
    {
        /// <summary>
        /// Returns false, skipping the vanilla HealRequest, whenever the runtime reports that it
        /// handled the request itself.
        /// </summary>
        private static bool Prefix(EntityDrone __instance)
        {
            return !DTIODroneMedicRuntime.HandleHealRequest(__instance);
        }
    }

    [HarmonyPatch(typeof(EntityDrone), "healTarget")]
    public static class Patch_DTIODroneMedic_EntityDrone_healTarget
    {
        /// <summary>
        /// The token returned by the runtime is carried to the postfix; 0 means nothing was
        /// started.
        /// </summary>
        private static void Prefix(EntityDrone __instance, EntityAlive target, out int __state)
        {
            __state = DTIODroneMedicRuntime.BeginVanillaHealTarget(__instance, target);
        }

        private static void Postfix(EntityDrone __instance, EntityAlive target, int __state)
        {
            // After the original has run, a started token is ended if the drone is not targeting
            // this entity. The casts make the comparison use Unity's object equality.
            if (__state != 0
                && (UnityEngine.Object)__instance.GetAttackTarget() != (UnityEngine.Object)target)
            {
                DTIODroneMedicRuntime.EndAuthorizedHealTarget(__instance, __state, "vanilla-heal-target-rejected");
            }
        }
    }

    [HarmonyPatch(typeof(EAIDroneItemModHealWeapon), "OnAttackExit")]
    public static class Patch_DTIODroneMedic_HealWeapon_OnAttackExit
    {
        private static void Postfix(EAIDroneItemModHealWeapon __instance)
        {
            // A null weapon instance passes a null drone.
            DTIODroneMedicRuntime.ClearCompletedHealWeapon(__instance != null ? __instance.drone : null);
        }
    }

    [HarmonyPatch(typeof(DroneWeapons.HealBeamWeapon), nameof(DroneWeapons.HealBeamWeapon.Equip))]
    public static class Patch_DTIODroneMedic_HealBeamWeapon_Equip
    {
        private static void Prefix(DroneWeapons.HealBeamWeapon __instance, out DTIODroneMedicRuntime.HealWeaponEquipState __state)
        {
            __state = DTIODroneMedicRuntime.BeginHealWeaponEquip(__instance);
        }

        private static void Postfix(DroneWeapons.HealBeamWeapon __instance, DTIODroneMedicRuntime.HealWeaponEquipState __state)
        {
            DTIODroneMedicRuntime.EndHealWeaponEquip(__state);
            DTIODroneMedicRuntime.PublishFleetCooldownProjection(__instance, "heal-module-equip");
        }

        /// <summary>
        /// Also runs on success, so EndHealWeaponEquip receives the same state twice on a normal
        /// return. It runs once if Equip throws, because the postfix is then skipped.
        /// </summary>
        private static Exception Finalizer(DTIODroneMedicRuntime.HealWeaponEquipState __state, Exception __exception)
        {
            DTIODroneMedicRuntime.EndHealWeaponEquip(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(DroneWeapons.HealBeamWeapon), nameof(DroneWeapons.HealBeamWeapon.Fire))]
    public static class Patch_DTIODroneMedic_HealBeamWeapon_Fire
    {
        /// <summary>
        /// The snapshot is taken first so the postfix and finalizer always receive one. If the fire
        /// cannot be committed, fire completion is still signalled before the original is skipped.
        /// A custom treatment fire also skips the original but marks the cooldown projection as
        /// committed. Only a vanilla fire starts cooldown buff suppression, which the postfix and
        /// finalizer end.
        /// </summary>
        private static bool Prefix(DroneWeapons.HealBeamWeapon __instance, EntityAlive _target, out DTIODroneMedicRuntime.HealSnapshot __state)
        {
            __state = DTIODroneMedicRuntime.CaptureHealSnapshot(__instance, _target);
            if (!DTIODroneMedicRuntime.CanCommitHealFire(__instance, _target))
            {
                __instance.InvokeFireComplete();
                return false;
            }
            if (DTIODroneMedicRuntime.TryHandleCustomTreatmentFire(__instance, _target))
            {
                __state.CooldownProjectionCommitted = true;
                return false;
            }

            __state.CooldownProjectionCommitted = true;
            __state.CooldownBuffSuppressionStarted = DTIODroneMedicRuntime.BeginHealFireCooldownBuffSuppression();
            return true;
        }

        private static void Postfix(DroneWeapons.HealBeamWeapon __instance, EntityAlive _target, DTIODroneMedicRuntime.HealSnapshot __state)
        {
            // Harmony runs this postfix even when the prefix skipped Fire, so it covers all three
            // prefix outcomes. The finally block clears the forced fallback even if logging or
            // publishing throws.
            try
            {
                DTIODroneMedicRuntime.EndHealFireCooldownBuffSuppression(__state.CooldownBuffSuppressionStarted);
                DTIODroneMedicRuntime.LogHealFire(__state, __instance, _target);
                if (__state.CooldownProjectionCommitted)
                {
                    DTIODroneMedicRuntime.PublishFleetCooldownProjection(__instance, "heal-fire-commit");
                }
            }
            finally
            {
                DTIODroneMedicRuntime.ClearForcedVanillaFallback(__instance);
            }
        }

        private static Exception Finalizer(DroneWeapons.HealBeamWeapon __instance, DTIODroneMedicRuntime.HealSnapshot __state, Exception __exception)
        {
            DTIODroneMedicRuntime.EndHealFireCooldownBuffSuppression(__state.CooldownBuffSuppressionStarted);
            DTIODroneMedicRuntime.ClearForcedVanillaFallback(__instance);
            return __exception;
        }
    }

    // Skips the vanilla heal cooldown buff while a heal fire suppresses it.
    [HarmonyPatch(typeof(EntityBuffs), "AddBuff", new Type[] { typeof(string), typeof(int), typeof(bool), typeof(bool), typeof(float) })]
    public static class Patch_DTIODroneMedic_EntityBuffs_AddBuff
    {
        // While suppression is active, the matching buff is not added, but callers are told it was
        // Added.
        private static bool Prefix(string _name, ref EntityBuffs.BuffStatus __result)
        {
            if (!DTIODroneMedicRuntime.ShouldSuppressVanillaHealCooldownBuff(_name))
            {
                return true;
            }

            __result = EntityBuffs.BuffStatus.Added;
            return false;
        }
    }

    // A false result is turned true only when a custom treatment item is available
    // and the vanilla fallback is not forced; a true result is left unchanged.
    [HarmonyPatch(typeof(DroneWeapons.HealBeamWeapon), "hasSupportedHealingItem")]
    public static class Patch_DTIODroneMedic_HealBeamWeapon_hasSupportedHealingItem
    {
        private static void Postfix(DroneWeapons.HealBeamWeapon __instance, ref bool __result)
        {
            if (!__result && !DTIODroneMedicRuntime.IsForcedVanillaFallback(__instance))
            {
                __result = DTIODroneMedicRuntime.HasCustomTreatmentItem(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(DroneWeapons.HealBeamWeapon), "targetCanBeHealed")]
    public static class Patch_DTIODroneMedic_HealBeamWeapon_targetCanBeHealed
    {
        /// <summary>
        /// Same widening as hasSupportedHealingItem: a false check becomes true when the target
        /// needs custom treatment, unless the vanilla fallback is forced.
        /// </summary>
        private static void Postfix(DroneWeapons.HealBeamWeapon __instance, EntityAlive _target, ref bool __result)
        {
            if (!__result && !DTIODroneMedicRuntime.IsForcedVanillaFallback(__instance))
            {
                __result = DTIODroneMedicRuntime.NeedsCustomTreatment(__instance, _target);
            }
        }
    }

    [HarmonyPatch(typeof(DroneWeapons.HealBeamWeapon), "isTargetInNeedOfMedical")]
    public static class Patch_DTIODroneMedic_HealBeamWeapon_isTargetInNeedOfMedical
    {
        /// <summary>
        /// Same rule as targetCanBeHealed, applied to the medical-need check.
        /// </summary>
        private static void Postfix(DroneWeapons.HealBeamWeapon __instance, EntityAlive _target, ref bool __result)
        {
            if (!__result && !DTIODroneMedicRuntime.IsForcedVanillaFallback(__instance))
            {
                __result = DTIODroneMedicRuntime.NeedsCustomTreatment(__instance, _target);
            }
        }
    }

    [HarmonyPatch(typeof(DroneWeapons.HealBeamWeapon), "targetNeedsHealing")]
    public static class Patch_DTIODroneMedic_HealBeamWeapon_targetNeedsHealing
    {
        /// <summary>
        /// Same rule again, applied to the healing-need check.
        /// </summary>
        private static void Postfix(DroneWeapons.HealBeamWeapon __instance, EntityAlive _target, ref bool __result)
        {
            if (!__result && !DTIODroneMedicRuntime.IsForcedVanillaFallback(__instance))
            {
                __result = DTIODroneMedicRuntime.NeedsCustomTreatment(__instance, _target);
            }
        }
    }

    // ── Treatment item action ──────────────────────────────────────────────
    // Executes only when held by a drone and targeting a living player.
    [UnityEngine.Scripting.Preserve]
    public sealed class ItemActionDTIODroneTreatment : ItemActionUseOther
    {
        /// <summary>
        /// The cast gives null for any other data type. The base check is reached only after the
        /// drone and living-player checks pass.
        /// </summary>
        public override bool CanExecute(ItemActionData actionData)
        {
            var data = actionData as ItemActionUseOther.FeedInventoryData;
            return (actionData?.invData?.holdingEntity as EntityDrone) != null
                && data != null
                && data.TargetEntity is EntityPlayer t
                && t.IsAlive()
                && base.CanExecute(actionData);
        }
    }

    // ── Drone heal request transport ──────────────────────────────────
    // Client-to-server only.
    [UnityEngine.Scripting.Preserve]
    public class NetPackageDTIODroneHealRequest : NetPackage
    {
        /// <summary>
        /// Entity ids of the drone and the heal target, filled by Setup on the sender and by read
        /// on the receiver.
        /// </summary>
        private int droneEntityId;
        private int targetEntityId;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;

        public NetPackageDTIODroneHealRequest Setup(int droneEntityId, int targetEntityId)
        {
            this.droneEntityId = droneEntityId;
            this.targetEntityId = targetEntityId;
            return this;
        }

        /// <summary>
        /// Reads the two ids in the same order that write sends them after the base data.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            this.droneEntityId = reader.ReadInt32();
            this.targetEntityId = reader.ReadInt32();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.ReadWrite(this.droneEntityId);
            writer.ReadWrite(this.targetEntityId);
        }

        /// <summary>
        /// Passes the sending connection's entity id, or -1 when the packet has no sender, to the
        /// runtime along with the two ids.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            int senderEntityId = Sender != null ? Sender.entityId : -1;
            DTIODroneMedicRuntime.ProcessServerRequest(this.droneEntityId, this.targetEntityId, senderEntityId);
        }

        /// <summary>
        /// Two 4-byte ints.
        /// </summary>
        public override int GetLength() => 8;
    }

    // ── Drone medic cooldown projection ──────────────────────────────────
    // Server-to-client snapshot of the remaining heal cooldown.
    [UnityEngine.Scripting.Preserve]
    public class NetPackageDTIODroneMedicCooldownProjection : NetPackage
    {
        private int ownerEntityId;
        private float remainingSeconds;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;

        public NetPackageDTIODroneMedicCooldownProjection Setup(int ownerEntityId, float remainingSeconds)
        {
            this.ownerEntityId = ownerEntityId;
            // Negative remaining time is clamped to zero before sending.
            this.remainingSeconds = Mathf.Max(0f, remainingSeconds);
            return this;
        }

        public override void read(PooledBinaryReader reader)
        {
            this.ownerEntityId = reader.ReadInt32();
            this.remainingSeconds = reader.ReadSingle();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.ReadWrite(this.ownerEntityId);
            writer.ReadWrite(this.remainingSeconds);
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            // Ignored where the connection manager reports a server, so only clients apply the
            // projection; a missing manager still lets it apply.
            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (cm != null && cm.IsServer)
            {
                return;
            }

            DTIODroneMedicRuntime.ApplyClientCooldownProjection(this.ownerEntityId, this.remainingSeconds);
        }

        /// <summary>
        /// A 4-byte int and a 4-byte float.
        /// </summary>
        public override int GetLength() => 8;
    }

    [HarmonyPatch(typeof(ItemActionUseOther),nameof(ItemActionUseOther.CanExecute))]
    public static class Patch_DTIODroneMedic_ItemActionUseOther_CanExecute
    {
        private static void Postfix(ItemActionData _actionData, ref bool __result)
        {
            // Observes only; the result is left unchanged.
            DTIODroneMedicRuntime.LogUseOtherCanExecute(_actionData, __result);
        }
    }

    [HarmonyPatch(typeof(ItemActionAttack),nameof(ItemActionAttack.Hit))]
    public static class Patch_DTIODroneMedic_ItemActionAttack_Hit
    {
        private static void Prefix(WorldRayHitInfo hitInfo,
                                   int _attackerEntityId,
                                   ItemActionAttack.EnumAttackMode _attackMode,
                                   int ownedEntityId,
                                   out DTIODroneMedicRuntime.ConfirmedCombatHitState __state)
        {
            // State from the prefix is handed to the postfix, which completes the hit after the
            // original Hit has run.
            __state = DTIODroneMedicRuntime.BeginConfirmedCombatHit(
                hitInfo, _attackerEntityId, _attackMode, ownedEntityId);
        }

        private static void Postfix(DTIODroneMedicRuntime.ConfirmedCombatHitState __state)
        {
            DTIODroneMedicRuntime.CompleteConfirmedCombatHit(__state);
        }
    }

    [HarmonyPatch(typeof(ParticleEffect), nameof(ParticleEffect.SpawnParticleEffect))]
    public static class Patch_DTIODroneMedic_ParticleEffect_Spawn
    {
        private static void Postfix(ParticleEffect _pe, Transform __result)
        {
            // Receives the transform returned by the original spawn.
            DTIODroneMedicRuntime.ApplyTreatmentParticleTint(_pe, __result);
        }
    }

    [HarmonyPatch(typeof(ParticleEffect), "PlaySoundInClient")]
    public static class Patch_DTIODroneMedic_ParticleEffect_PlaySoundInClient
    {
        private static bool Prefix(int entityId, Vector3 position, string soundName, float volumeScale, ref bool __result)
        {
            // The runtime's return value decides whether the vanilla client sound plays; when it
            // returns false, __result is whatever the runtime set.
            return DTIODroneMedicRuntime.InterceptTreatmentSoundClient(entityId, position, soundName, volumeScale, ref __result);
        }
    }

    [HarmonyPatch(typeof(ParticleEffect), "PlaySoundInServer")]
    public static class Patch_DTIODroneMedic_ParticleEffect_PlaySoundInServer
    {
        private static bool Prefix(int entityId, Vector3 position, string soundName, float volumeScale, ref bool __result)
        {
            // Server-side counterpart with the same contract.
            return DTIODroneMedicRuntime.InterceptTreatmentSoundServer(entityId, position, soundName, volumeScale, ref __result);
        }
    }
}
