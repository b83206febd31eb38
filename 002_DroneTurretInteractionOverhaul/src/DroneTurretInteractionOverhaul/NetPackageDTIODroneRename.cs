/*
 * Carries a drone's name, avatar, colours and revision in one package that travels both ways. A
 * client fills it with SetupRequest; the server's ProcessPackage passes it to
 * DTIODroneRenameRuntime.ApplyIdentityOnServer under the connected sender's id. A package filled
 * with SetupBroadcast is applied only on clients, through ApplyIdentityBroadcast with its
 * revision. read and write must keep the same field order, and messageType decides which of the
 * two paths ProcessPackage takes.
 */
using UnityEngine.Scripting;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Carries a drone identity (name, avatar, colours) between a client and the server:
    /// a client asks the server to rename its drone, and the server broadcasts the
    /// identity it applied, with its revision, to every client.
    /// </summary>
    [Preserve]
    public class NetPackageDTIODroneRename : NetPackage
    {
        /// <summary>
        /// Sent as a single byte, so every message type value has to fit in 0-255.
        /// </summary>
        private DTIODroneRenameMessageType messageType;
        private int playerEntityId;
        private int droneEntityId;
        /// <summary>
        /// Starts empty, and Setup and write both turn null into empty, so a null name never
        /// reaches the writer.
        /// </summary>
        private string customName = string.Empty;
        private int avatarId;
        private int avatarColorRgb;
        private int nameColorRgb;
        /// <summary>
        /// Only the broadcast path passes it on; a request's revision is read but not handed to the
        /// server-side apply.
        /// </summary>
        private int revision;

        /// <summary>
        /// Both request and broadcast use this one class, so the direction alone cannot tell them
        /// apart; messageType does.
        /// </summary>
        public override NetPackageDirection PackageDirection => NetPackageDirection.Both;

        public NetPackageDTIODroneRename SetupRequest(
            int playerEntityId,
            int droneEntityId,
            string customName,
            int avatarId,
            int avatarColorRgb,
            int nameColorRgb,
            int revision)
        {
            return Setup(
                DTIODroneRenameMessageType.RequestRename,
                playerEntityId,
                droneEntityId,
                customName,
                avatarId,
                avatarColorRgb,
                nameColorRgb,
                revision);
        }

        public NetPackageDTIODroneRename SetupBroadcast(
            int playerEntityId,
            int droneEntityId,
            string customName,
            int avatarId,
            int avatarColorRgb,
            int nameColorRgb,
            int revision)
        {
            return Setup(
                DTIODroneRenameMessageType.BroadcastRename,
                playerEntityId,
                droneEntityId,
                customName,
                avatarId,
                avatarColorRgb,
                nameColorRgb,
                revision);
        }

        /// <summary>
        /// Returns this so that a pooled package can be filled and sent in one expression.
        /// </summary>
        private NetPackageDTIODroneRename Setup(
            DTIODroneRenameMessageType messageType,
            int playerEntityId,
            int droneEntityId,
            string customName,
            int avatarId,
            int avatarColorRgb,
            int nameColorRgb,
            int revision)
        {
            this.messageType = messageType;
            this.playerEntityId = playerEntityId;
            this.droneEntityId = droneEntityId;
            this.customName = customName ?? string.Empty;
            this.avatarId = avatarId;
            this.avatarColorRgb = avatarColorRgb;
            this.nameColorRgb = nameColorRgb;
            this.revision = revision;
            return this;
        }

        /// <summary>
        /// Reads the fields in exactly the order write writes them: the type byte, the player and
        /// drone ids, the name, then four ints; a new field must be added at the same place in both
        /// methods.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            messageType = (DTIODroneRenameMessageType)reader.ReadByte();
            playerEntityId = reader.ReadInt32();
            droneEntityId = reader.ReadInt32();
            customName = reader.ReadString();
            avatarId = reader.ReadInt32();
            avatarColorRgb = reader.ReadInt32();
            nameColorRgb = reader.ReadInt32();
            revision = reader.ReadInt32();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.ReadWrite((byte)messageType);
            writer.ReadWrite(playerEntityId);
            writer.ReadWrite(droneEntityId);
            writer.ReadWrite(customName ?? string.Empty);
            writer.ReadWrite(avatarId);
            writer.ReadWrite(avatarColorRgb);
            writer.ReadWrite(nameColorRgb);
            writer.ReadWrite(revision);
        }

        public override void ProcessPackage(World world, GameManager callbacks)
        {
            // With no ConnectionManager the side counts as a client, so requests are dropped and
            // broadcasts are applied.
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            bool isServer = connectionManager != null && connectionManager.IsServer;

            if (messageType == DTIODroneRenameMessageType.RequestRename)
            {
                if (!isServer)
                {
                    return;
                }

                // The server checks ownership against the connected sender, not the payload.
                int senderEntityId = Sender != null ? Sender.entityId : playerEntityId;
                // When Sender is null, the playerEntityId from the payload is used as the owner to
                // check instead.
                DTIODroneRenameRuntime.ApplyIdentityOnServer(
                    droneEntityId,
                    senderEntityId,
                    customName,
                    avatarId,
                    avatarColorRgb,
                    nameColorRgb,
                    "net-request");
                return;
            }

            // Any message type other than the two handled here falls through and does nothing.
            if (messageType == DTIODroneRenameMessageType.BroadcastRename)
            {
                // The server skips its own broadcast; only clients apply the identity.
                if (!isServer)
                {
                    DTIODroneRenameRuntime.ApplyIdentityBroadcast(
                        droneEntityId,
                        playerEntityId,
                        customName,
                        avatarId,
                        avatarColorRgb,
                        nameColorRgb,
                        revision);
                }
            }
        }

        public override int GetLength()
        {
            return 0;
        }
    }
}
