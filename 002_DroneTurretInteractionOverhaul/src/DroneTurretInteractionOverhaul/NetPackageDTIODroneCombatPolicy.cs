/*
 * Keeps a drone's combat policy in step between client and server. After a drone loads its mods, a
 * Harmony postfix projects its vanilla attack mode through the runtime. A client sends a request
 * package with the drone id, the policy and optional operation data. The server applies it through
 * the runtime. For panel operations, the server sends a result package back to the requester, and
 * the receiving client republishes it locally. A read-only candidate record for aggressive raid
 * targeting sits alongside, and a negative volume id marks it invalid.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Runs after LoadMods has finished, so the attack mode is projected from the drone's state
    /// once its mods are in place.
    /// </summary>
    [HarmonyPatch(typeof(EntityDrone), "LoadMods")]
    public static class Patch_DTIODroneCombatPolicy_LoadMods
    {
        [HarmonyPostfix]
        public static void Postfix(EntityDrone __instance)
        {
            DTIODroneCombatPolicyRuntime.ProjectVanillaAttackMode(__instance);
        }
    }

    [Preserve]
    public class NetPackageDTIODroneCombatPolicyRequest : NetPackage
    {
        private int droneEntityId;
        private DTIODroneCombatPolicy policy;
        /// <summary>
        /// The id-only Setup writes -1 here, and the intent-based Setup replaces it with the
        /// intent's expected revision.
        /// </summary>
        private long expectedAuthorityRevision = -1L;
        /// <summary>
        /// An empty operation id selects the plain apply path in ProcessPackage, which sends no
        /// result back.
        /// </summary>
        private Guid operationId = Guid.Empty;
        private Guid batchId = Guid.Empty;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;
        /// <summary>
        /// Clears the operation, batch and revision fields so that a request built this way is
        /// always handled as a plain, unacknowledged apply.
        /// </summary>
        public NetPackageDTIODroneCombatPolicyRequest Setup(int droneEntityId, DTIODroneCombatPolicy policy)
        {
            this.droneEntityId = droneEntityId;
            this.policy = policy;
            this.operationId = Guid.Empty;
            this.batchId = Guid.Empty;
            this.expectedAuthorityRevision = -1L;
            return this;
        }

        public NetPackageDTIODroneCombatPolicyRequest Setup(DTIOOperationPanelIntent intent, DTIODroneCombatPolicy policy)
        {
            this.droneEntityId = intent.TargetEntityId;
            this.policy = policy;
            this.operationId = intent.OperationId;
            this.batchId = intent.BatchId;
            this.expectedAuthorityRevision = intent.ExpectedAuthorityRevision;
            return this;
        }

        /// <summary>
        /// Field order must mirror write exactly after the base header: int id, policy byte,
        /// operation guid, batch guid, long revision.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            droneEntityId = reader.ReadInt32();
            // The policy travels as a single byte, so only enum values that fit in a byte survive
            // the round trip.
            policy = (DTIODroneCombatPolicy)reader.ReadByte();
            operationId = StreamUtils.ReadGuid(reader);
            batchId = StreamUtils.ReadGuid(reader);
            expectedAuthorityRevision = reader.ReadInt64();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.ReadWrite(droneEntityId);
            writer.ReadWrite((byte)policy);
            StreamUtils.Write(writer, operationId);
            StreamUtils.Write(writer, batchId);
            writer.ReadWrite(expectedAuthorityRevision);
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // The package is ignored anywhere but the server, and also when the sender is unknown,
            // because the sender's entity id is passed on as the requester.
            if (connectionManager == null || !connectionManager.IsServer || Sender == null)
            {
                return;
            }

            // This path covers requests built by the id-only Setup. The policy is applied directly
            // and no result package is returned.
            if (operationId == Guid.Empty)
            {
                DTIODroneCombatPolicyRuntime.ApplyPolicyOnServer(droneEntityId, Sender.entityId, policy, "net-request");
                return;
            }

            // Panel requests carry the expected authority revision and the ids, so the runtime's
            // result can be matched to the original operation.
            DTIOOperationPanelResult result = DTIODroneCombatPolicyRuntime.ApplyPolicyIntentOnServer(
                droneEntityId,
                Sender.entityId,
                policy,
                expectedAuthorityRevision,
                operationId,
                batchId,
                "panel-net-request"
            );
            NetPackageDTIODroneCombatPolicyResult response = NetPackageManager
                .GetPackage<NetPackageDTIODroneCombatPolicyResult>()
                .Setup(result);
            // The reply is addressed only to the requesting sender's entity id.
            connectionManager.SendPackage(response, _onlyClientsAttachedToAnEntity: false, Sender.entityId);
        }

        public override int GetLength() => 0;
    }

    [Preserve]
    public class NetPackageDTIODroneCombatPolicyResult : NetPackage
    {
        private Guid operationId = Guid.Empty;
        private Guid batchId = Guid.Empty;
        private int droneEntityId;
        private DTIOOperationPanelResultCode resultCode;
        /// <summary>
        /// Starts as an empty string, and both Setup and write map null to empty, so the string
        /// write always has a value.
        /// </summary>
        private string reasonKey = string.Empty;
        private long authorityRevision;

        public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;

        public NetPackageDTIODroneCombatPolicyResult Setup(DTIOOperationPanelResult result)
        {
            operationId = result.OperationId;
            batchId = result.BatchId;
            droneEntityId = result.TargetEntityId;
            resultCode = result.ResultCode;
            reasonKey = result.LocalizedReasonKey ?? string.Empty;
            // Only the revision from the authority stamp is sent. The client rebuilds the other
            // stamp fields when the package arrives.
            authorityRevision = result.AuthorityStamp.AuthorityRevision;
            return this;
        }

        /// <summary>
        /// Field order must mirror write: two guids, int id, result byte, reason string, long
        /// revision.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            operationId = StreamUtils.ReadGuid(reader);
            batchId = StreamUtils.ReadGuid(reader);
            droneEntityId = reader.ReadInt32();
            resultCode = (DTIOOperationPanelResultCode)reader.ReadByte();
            reasonKey = reader.ReadString();
            authorityRevision = reader.ReadInt64();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            StreamUtils.Write(writer, operationId);
            StreamUtils.Write(writer, batchId);
            writer.ReadWrite(droneEntityId);
            writer.ReadWrite((byte)resultCode);
            writer.ReadWrite(reasonKey ?? string.Empty);
            writer.ReadWrite(authorityRevision);
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            // The revision comes from the server. The other stamp fields are filled in locally
            // with fixed values and the client's current UTC ticks, so the timestamp marks when
            // the result was received, not when the server produced it.
            DTIOOperationPanelAuthorityStamp stamp = new DTIOOperationPanelAuthorityStamp(
                1,
                true,
                authorityRevision,
                0,
                DateTime.UtcNow.Ticks
            );
            // Hands the rebuilt result to the runtime, using the same operation and batch ids the
            // request carried.
            DTIODroneCombatPolicyRuntime.PublishPolicyResult(new DTIOOperationPanelResult(
                operationId,
                batchId,
                droneEntityId,
                resultCode,
                reasonKey,
                stamp
            ));
        }

        public override int GetLength() => 0;
    }

    /// <summary>
    /// An immutable snapshot of one possible raid target: where it was triggered, where the player
    /// and flight endpoints lie, the player's bounds and how far it is from the owner.
    /// </summary>
    internal struct DTIOAggressiveRaidCandidate
    {
        internal DTIOAggressiveRaidCandidate(
            int volumeId,
            int groupId,
            DTIOAggressiveRaidTriggerSourceKind triggerSourceKind,
            int triggerSourceId,
            bool isPriority,
            DTIOPlayerReachabilityState reachability,
            Vector3 playerEndpointWorld,
            Vector3 flightEndpointWorld,
            Vector3 triggerPointWorld,
            Vector3 playerMinimumWorld,
            Vector3 playerMaximumWorld,
            Vector3 playerFeetOffset,
            float ownerDistanceSqr,
            string reason)
        {
            VolumeId = volumeId;
            GroupId = groupId;
            TriggerSourceKind = triggerSourceKind;
            TriggerSourceId = triggerSourceId;
            IsPriority = isPriority;
            Reachability = reachability;
            PlayerEndpointWorld = playerEndpointWorld;
            FlightEndpointWorld = flightEndpointWorld;
            TriggerPointWorld = triggerPointWorld;
            PlayerMinimumWorld = playerMinimumWorld;
            PlayerMaximumWorld = playerMaximumWorld;
            PlayerFeetOffset = playerFeetOffset;
            OwnerDistanceSqr = ownerDistanceSqr;
            // A null reason is stored as empty, so readers never get a null Reason.
            Reason = reason ?? string.Empty;
        }

        internal readonly int VolumeId;
        internal readonly int GroupId;
        internal readonly DTIOAggressiveRaidTriggerSourceKind TriggerSourceKind;
        internal readonly int TriggerSourceId;
        internal readonly bool IsPriority;
        internal readonly DTIOPlayerReachabilityState Reachability;
        internal readonly Vector3 PlayerEndpointWorld;
        internal readonly Vector3 FlightEndpointWorld;
        internal readonly Vector3 TriggerPointWorld;
        internal readonly Vector3 PlayerMinimumWorld;
        internal readonly Vector3 PlayerMaximumWorld;
        internal readonly Vector3 PlayerFeetOffset;
        /// <summary>
        /// Kept as a squared distance, so comparisons need no square root and must use squared
        /// thresholds.
        /// </summary>
        internal readonly float OwnerDistanceSqr;
        internal readonly string Reason;

        /// <summary>
        /// Any negative volume id, such as -1, makes the candidate invalid.
        /// </summary>
        internal bool IsValid => VolumeId >= 0;
    }
}
