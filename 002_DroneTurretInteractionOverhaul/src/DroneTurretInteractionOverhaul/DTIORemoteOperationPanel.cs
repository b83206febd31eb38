/*
 * Carries a drone emergency action from a client to the server and returns the outcome. Setup
 * copies the identifying fields out of an operation-panel intent. write serialises them after the
 * base header, and read restores them in the same order. On the server, ProcessPackage rebuilds
 * the intent with an empty payload, applies it through DTIODroneEmergencyRecoveryRuntime, and
 * sends the result package back to the sending entity.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using UnityEngine.Scripting;

namespace DroneTurretInteractionOverhaul
{
    [Preserve]
    public class NetPackageDTIODroneEmergencyActionRequest : NetPackage
    {
        private Guid operationId;
        private Guid batchId;
        private Guid sessionId;
        private long clientSequence;
        private int targetEntityId;
        private int ownerEntityId;
        private long expectedRevision;
        private DTIOOperationPanelCommandType commandType;

        public override NetPackageDirection PackageDirection { get { return NetPackageDirection.ToServer; } }
        public NetPackageDTIODroneEmergencyActionRequest Setup(DTIOOperationPanelIntent intent) { operationId = intent.OperationId; batchId = intent.BatchId; sessionId = intent.SessionId; clientSequence = intent.ClientSequence; targetEntityId = intent.TargetEntityId; ownerEntityId = intent.OwnerEntityId; expectedRevision = intent.ExpectedAuthorityRevision; commandType = intent.CommandType; return this; }
        /// <summary>
        /// Field order and widths must match write exactly: three Guids, an Int64, two Int32s, an
        /// Int64, then the command type as a single byte.
        /// </summary>
        public override void read(PooledBinaryReader reader) { operationId = StreamUtils.ReadGuid(reader); batchId = StreamUtils.ReadGuid(reader); sessionId = StreamUtils.ReadGuid(reader); clientSequence = reader.ReadInt64(); targetEntityId = reader.ReadInt32(); ownerEntityId = reader.ReadInt32(); expectedRevision = reader.ReadInt64(); commandType = (DTIOOperationPanelCommandType)reader.ReadByte(); }
        public override void write(PooledBinaryWriter writer) { base.write(writer); StreamUtils.Write(writer, operationId); StreamUtils.Write(writer, batchId); StreamUtils.Write(writer, sessionId); writer.ReadWrite(clientSequence); writer.ReadWrite(targetEntityId); writer.ReadWrite(ownerEntityId); writer.ReadWrite(expectedRevision); writer.ReadWrite((byte)commandType); }
        /// <summary>
        /// Does nothing off the server or without a known Sender; the sender's entity id, not the
        /// owner id from the package, is passed as the acting entity, and the result goes only to
        /// that sender.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks) { var connection = SingletonMonoBehaviour<ConnectionManager>.Instance; if (connection == null || !connection.IsServer || Sender == null) { return; } var intent = new DTIOOperationPanelIntent(operationId, batchId, sessionId, clientSequence, targetEntityId, ownerEntityId, expectedRevision, commandType, new DTIOEmptyOperationPanelPayload(commandType)); var result = DTIODroneEmergencyRecoveryRuntime.ApplyActionOnServer(Sender.entityId, intent, "dedicated-request", Sender); connection.SendPackage(NetPackageManager.GetPackage<NetPackageDTIOTacticalPanelCommandResult>().Setup(result), false, Sender.entityId); }
        public override int GetLength() { return 0; }
    }
}
