/*
 * Carries every drone auto-loot network message in one package type, where the message-type byte
 * decides what the shared fields mean. Senders fill the fields through one of the Setup methods.
 * write and read serialize them in a fixed order: byte, int, int, bool, string. ProcessPackage
 * then branches on the message type and on whether this peer is the server. Requests, pre-locks
 * and prospector quest leases are acted on only by the server, while broadcasts, HUD text, loot
 * status, battery repair and coin counts are applied only on clients.
 */
using System.Globalization;
using UnityEngine.Scripting;

namespace DroneTurretInteractionOverhaul
{
    [Preserve]
    public class NetPackageDTIODroneAutoLoot : NetPackage
    {
        /// <summary>
        /// Selects which branch of ProcessPackage runs and how the other fields are interpreted; it
        /// goes on the wire as a single byte, so the enum must stay within byte range.
        /// </summary>
        private DTIODroneAutoLootMessageType messageType;
        private int playerEntityId;
        private int droneEntityId;
        /// <summary>
        /// General-purpose flag: the auto-loot on/off state for state messages, the paused value
        /// for pre-lock messages, and the lease flag for prospector quest messages.
        /// </summary>
        private bool enabled;
        /// <summary>
        /// Text whose meaning depends on messageType, such as a target list, mode name, HUD text,
        /// loot phase, container position string or coin count; each Setup coalesces null to empty
        /// so write always gets a string.
        /// </summary>
        private string payload = "";

        /// <summary>
        /// Both directions are needed because clients send requests to the server and the server
        /// sends broadcasts back to clients.
        /// </summary>
        public override NetPackageDirection PackageDirection => NetPackageDirection.Both;

        /// <summary>
        /// Generic setup for messages whose type the caller chooses; targets becomes the payload
        /// unchanged.
        /// </summary>
        public NetPackageDTIODroneAutoLoot SetupState(DTIODroneAutoLootMessageType messageType, int playerEntityId, int droneEntityId, bool enabled, string targets)
        {
            this.messageType = messageType;
            this.playerEntityId = playerEntityId;
            this.droneEntityId = droneEntityId;
            this.enabled = enabled;
            payload = targets ?? string.Empty;
            return this;
        }

        /// <summary>
        /// droneEntityId is set to -1 because this message concerns a container, not a drone. The
        /// position is encoded as invariant-culture text so the server can parse it in any locale:
        /// position (10, 64, -5) with source "open" becomes "10|64|-5|open".
        /// </summary>
        public NetPackageDTIODroneAutoLoot SetupOwnerContainerInteractionPreLock(int playerEntityId, Vector3i containerPosition, bool paused, string source)
        {
            messageType = DTIODroneAutoLootMessageType.RequestOwnerLootInteractionPreLock;
            this.playerEntityId = playerEntityId;
            droneEntityId = -1;
            enabled = paused;
            payload =
                containerPosition.x.ToString(CultureInfo.InvariantCulture) + "|" +
                containerPosition.y.ToString(CultureInfo.InvariantCulture) + "|" +
                containerPosition.z.ToString(CultureInfo.InvariantCulture) + "|" +
                (source ?? string.Empty);
            return this;
        }

        /// <summary>
        /// enabled is forced to false because a HUD message carries only text.
        /// </summary>
        public NetPackageDTIODroneAutoLoot SetupHudMessage(int playerEntityId, int droneEntityId, string message)
        {
            messageType = DTIODroneAutoLootMessageType.HudMessage;
            this.playerEntityId = playerEntityId;
            this.droneEntityId = droneEntityId;
            enabled = false;
            payload = message ?? string.Empty;
            return this;
        }

        /// <summary>
        /// The loot phase travels as the payload, and enabled is forced to false.
        /// </summary>
        public NetPackageDTIODroneAutoLoot SetupLootStatus(int playerEntityId, int droneEntityId, string phase)
        {
            messageType = DTIODroneAutoLootMessageType.LootStatus;
            this.playerEntityId = playerEntityId;
            this.droneEntityId = droneEntityId;
            enabled = false;
            payload = phase ?? string.Empty;
            return this;
        }

        /// <summary>
        /// Must read fields in exactly the order and widths that write emits them; otherwise every
        /// later field is misaligned.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            messageType = (DTIODroneAutoLootMessageType)reader.ReadByte();
            playerEntityId = reader.ReadInt32();
            droneEntityId = reader.ReadInt32();
            enabled = reader.ReadBoolean();
            payload = reader.ReadString();
        }

        public override void write(PooledBinaryWriter writer)
        {
            // Base package data is written before this package's own fields.
            base.write(writer);
            writer.ReadWrite((byte)messageType);
            writer.ReadWrite(playerEntityId);
            writer.ReadWrite(droneEntityId);
            writer.ReadWrite(enabled);
            writer.ReadWrite(payload);
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // A missing ConnectionManager is treated as not being the server, so server-only
            // branches do nothing.
            bool isServer = connectionManager != null && connectionManager.IsServer;

            if (messageType == DTIODroneAutoLootMessageType.RequestState)
            {
                if (!isServer)
                {
                    return;
                }

                // The entity id of the connection the package arrived on is preferred over the id
                // the package itself claims; playerEntityId is only a fallback when Sender is
                // null.
                int senderEntityId = Sender != null ? Sender.entityId : playerEntityId;
                DTIODroneAutoLootRuntime.ApplyStateOnServer(droneEntityId, senderEntityId, enabled, payload, "net-request");
                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.BroadcastState)
            {
                // Clients apply the server's broadcast; the server ignores this type so it does
                // not re-apply its own state.
                if (!isServer)
                {
                    DTIODroneAutoLootRuntime.ApplyStateBroadcast(droneEntityId, playerEntityId, enabled, payload);
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.RequestMode)
            {
                if (isServer)
                {
                    int senderEntityId = Sender != null ? Sender.entityId : playerEntityId;
                    DTIODroneAutoLootRuntime.ApplyModeOnServer(droneEntityId, senderEntityId, payload, "net-request");
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.BroadcastMode)
            {
                if (!isServer)
                {
                    DTIODroneAutoLootRuntime.ApplyModeBroadcast(droneEntityId, playerEntityId, payload);
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.RequestInteraction)
            {
                if (isServer)
                {
                    int senderEntityId = Sender != null ? Sender.entityId : playerEntityId;
                    DTIODroneAutoLootRuntime.ApplyInteractionStateOnServer(droneEntityId, senderEntityId, enabled, payload);
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.RequestOwnerLootInteractionPreLock)
            {
                if (isServer)
                {
                    int senderEntityId = Sender != null ? Sender.entityId : playerEntityId;
                    Vector3i containerPosition;
                    string source;
                    // A payload that fails to parse is dropped without applying any lock.
                    if (DTIODroneAutoLootRuntime.TryParseOwnerContainerInteractionPreLockPayload(payload, out containerPosition, out source))
                    {
                        DTIODroneAutoLootRuntime.ApplyOwnerLootInteractionPreLockOnServer(senderEntityId, containerPosition, enabled, source);
                    }
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.ProspectorQuestState)
            {
                if (isServer)
                {
                    // Here enabled is the quest lease flag, and the requesting player comes from
                    // Sender when available.
                    DTIODroneProspectorRuntime.ApplyQuestLeaseOnServer(Sender != null ? Sender.entityId : playerEntityId, droneEntityId, enabled);
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.BroadcastInteraction)
            {
                if (!isServer)
                {
                    DTIODroneAutoLootRuntime.ApplyInteractionStateBroadcast(droneEntityId, playerEntityId, enabled, payload);
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.BroadcastInteractionHold)
            {
                if (!isServer)
                {
                    // Unlike the other calls, this runtime method takes the player id before the
                    // drone id.
                    DTIODroneInteractionLeaseRuntime.ApplyBroadcast(playerEntityId, droneEntityId, enabled, payload);
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.HudMessage)
            {
                if (!isServer)
                {
                    DTIODroneAutoLootRuntime.ShowHudMessageBroadcast(droneEntityId, playerEntityId, payload);
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.LootStatus)
            {
                if (!isServer)
                {
                    DTIODroneAutoLootRuntime.ApplyLootStatusBroadcast(droneEntityId, playerEntityId, payload);
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.BatteryRepair)
            {
                if (!isServer)
                {
                    DTIODroneBatteryRuntime.ApplyRepairPackage(playerEntityId, droneEntityId, payload);
                }

                return;
            }

            if (messageType == DTIODroneAutoLootMessageType.ProspectorCoins)
            {
                int coinCount;
                // The coin count is parsed from the payload as an invariant integer, so "25"
                // becomes 25; a non-numeric payload, or any coin package arriving on the server,
                // is ignored.
                if (!isServer && int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out coinCount))
                {
                    DTIODroneProspectorRuntime.ApplyCoinPackage(playerEntityId, coinCount);
                }
            }
        }

        public override int GetLength()
        {
            return 0;
        }
    }
}
