/*
 * Carries drone and turret panel commands between client and server, and defines the immutable
 * value types they travel in. On the client an intent is flattened into a request package whose
 * arguments become one semicolon-separated string. On the server that package rebuilds the intent,
 * sets the sender's entity id as owner, passes it to
 * DTIOTacticalPanelCommandRuntime.ApplyIntentOnServer and sends the outcome back to that sender as
 * a result package. The client side of the result package rebuilds the result, mirrors its
 * inventory changes and publishes it. Each payload class pairs a command type with an IsValid
 * check, and the intent's own IsValid depends on both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Client-to-server request. read and write must keep the same field order, and only the
    /// payload text changes shape with the command type.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class NetPackageDTIOTacticalPanelCommandRequest : NetPackage
    {
        private Guid operationId;
        private Guid batchId;
        private Guid sessionId;
        private long clientSequence;
        private int targetEntityId;
        /// <summary>
        /// Authority revision the client expects the target to be at;
        /// DTIOOperationPanelIntent.IsValid reports false for a negative value.
        /// </summary>
        private long expectedRevision;
        private DTIOOperationPanelCommandType commandType;
        /// <summary>
        /// Encoded command arguments built by Setup and parsed back by DecodePayload; it starts
        /// empty so write never sees an unset string.
        /// </summary>
        private string payload = string.Empty;

        public override NetPackageDirection PackageDirection
        {
            get { return NetPackageDirection.ToServer; }
        }

        /// <summary>
        /// Copies the header fields, then tries each known payload type with `as` in a fixed order,
        /// and the first match chooses the text format. A null payload, or a type with no branch
        /// here such as DTIOSetCombatPolicyPayload or DTIOEmptyOperationPanelPayload, encodes as an
        /// empty string.
        /// </summary>
        public NetPackageDTIOTacticalPanelCommandRequest Setup(DTIOOperationPanelIntent intent)
        {
            operationId = intent.OperationId;
            batchId = intent.BatchId;
            sessionId = intent.SessionId;
            clientSequence = intent.ClientSequence;
            targetEntityId = intent.TargetEntityId;
            expectedRevision = intent.ExpectedAuthorityRevision;
            commandType = intent.CommandType;

            DTIOTransferCompatibleAmmoPayload transferPayload = intent.Payload as DTIOTransferCompatibleAmmoPayload;
            DTIOSetAutoLootEnabledPayload autoLootPayload = intent.Payload as DTIOSetAutoLootEnabledPayload;
            DTIOApplyLootRuleSetPayload rulePayload = intent.Payload as DTIOApplyLootRuleSetPayload;
            DTIODroneModulePayload modulePayload = intent.Payload as DTIODroneModulePayload;
            DTIOPowerCorePayload coreRequestPayload = intent.Payload as DTIOPowerCorePayload;
            DTIOUnloadVirtualAmmoPayload unloadRequestPayload = intent.Payload as DTIOUnloadVirtualAmmoPayload;
            DTIOSetPreferredAmmoPayload preferredRequestPayload =
                intent.Payload as DTIOSetPreferredAmmoPayload;
            // Format is name;ratio;count, so name "A", ratio 0.5 and count 30 give "A;0.5;30". The
            // "R" format with the invariant culture keeps a dot as the decimal mark on any client
            // locale and lets the float round-trip exactly.
            if (transferPayload != null)
            {
                payload = transferPayload.ItemName + ";" +
                    transferPayload.RequestedRatio.ToString("R", CultureInfo.InvariantCulture) + ";" +
                    transferPayload.ClientEstimatedCount.ToString(CultureInfo.InvariantCulture);
            }
            else if (autoLootPayload != null)
            {
                // One character flag; DecodePayload treats only the exact text "1" as enabled, so
                // any other text reads as disabled.
                payload = autoLootPayload.Enabled ? "1" : "0";
            }
            else if (rulePayload != null)
            {
                // Rule sets use the runtime's serializer, and the server reverses this with
                // DeserializeRuleSet.
                payload = DTIOTacticalPanelCommandRuntime.SerializeRuleSet(rulePayload.RuleSet);
            }
            else if (modulePayload != null)
            {
                // Format is name;quality;slot. DecodePayload needs exactly three parts and parses
                // the last two with the invariant culture.
                payload = modulePayload.ItemName + ";" + modulePayload.Quality.ToString() + ";" +
                    modulePayload.SlotIndex.ToString();
            }
            else if (coreRequestPayload != null)
            {
                // Five fields in the order source kind, source slot, expected item type, seed,
                // core slot. For example "1;4;120;77;0" decodes to kind 1, slot 4, item type 120,
                // seed 77 and core slot 0. DecodePayload rejects any other part count.
                payload = coreRequestPayload.SourceKind.ToString() + ";" +
                    coreRequestPayload.SourceSlot.ToString() + ";" +
                    coreRequestPayload.ExpectedItemType.ToString() + ";" +
                    coreRequestPayload.ExpectedSeed.ToString() + ";" +
                    coreRequestPayload.CoreSlot.ToString();
            }
            else if (unloadRequestPayload != null)
            {
                // Format is name;count, for example "A;20". The decoder needs exactly two parts
                // and an integer count.
                payload = unloadRequestPayload.ItemName + ";" +
                    unloadRequestPayload.Count.ToString();
            }
            else if (preferredRequestPayload != null)
            {
                // Format is weapon;ammo. A name that contains a semicolon splits into more than
                // two parts, and the decoder then falls back to two empty names.
                payload = preferredRequestPayload.WeaponItemName + ";" +
                    preferredRequestPayload.AmmoItemName;
            }
            else
            {
                payload = string.Empty;
            }

            return this;
        }

        /// <summary>
        /// Reads the fields in the same order write emits them; changing one method without the
        /// other shifts every later field.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            operationId = StreamUtils.ReadGuid(reader);
            batchId = StreamUtils.ReadGuid(reader);
            sessionId = StreamUtils.ReadGuid(reader);
            clientSequence = reader.ReadInt64();
            targetEntityId = reader.ReadInt32();
            expectedRevision = reader.ReadInt64();
            // The command type travels as one byte, so its values must fit in 0 to 255. A byte
            // that matches no branch in DecodePayload decodes to a null payload.
            commandType = (DTIOOperationPanelCommandType)reader.ReadByte();
            payload = reader.ReadString();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            StreamUtils.Write(writer, operationId);
            StreamUtils.Write(writer, batchId);
            StreamUtils.Write(writer, sessionId);
            writer.ReadWrite(clientSequence);
            writer.ReadWrite(targetEntityId);
            writer.ReadWrite(expectedRevision);
            writer.ReadWrite((byte)commandType);
            // A null payload is written as an empty string so the writer always gets a string.
            writer.ReadWrite(payload ?? string.Empty);
        }

        /// <summary>
        /// Handles the request where it arrives. It returns without replying when this process is
        /// not the server or the sender is unknown. Otherwise it always sends exactly one result
        /// back, whatever the result code.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            ConnectionManager connections = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connections == null || !connections.IsServer || Sender == null)
            {
                return;
            }

            // Decoded before the intent is built, because the intent is immutable and takes its
            // payload only through the constructor.
            IDTIOOperationPanelIntentPayload decodedPayload = DecodePayload();
            // The owner comes from the connection's Sender entity id; the package has no owner
            // field of its own.
            DTIOOperationPanelIntent intent = new DTIOOperationPanelIntent(
                operationId,
                batchId,
                sessionId,
                clientSequence,
                targetEntityId,
                Sender.entityId,
                expectedRevision,
                commandType,
                decodedPayload);
            DTIOOperationPanelResult result =
                DTIOTacticalPanelCommandRuntime.ApplyIntentOnServer(
                    Sender.entityId,
                    intent,
                    "dedicated-request",
                    Sender);
            // The reply is addressed to the sending entity's id alone.
            connections.SendPackage(
                NetPackageManager.GetPackage<NetPackageDTIOTacticalPanelCommandResult>()
                    .Setup(result),
                false,
                Sender.entityId);
        }

        public override int GetLength()
        {
            return 0;
        }

        /// <summary>
        /// Each branch reverses one Setup format. In the branches with a fixed part count, text
        /// that will not parse gives a payload with empty or default fields whose IsValid is false,
        /// instead of null. Command types with no branch, such as SetCombatPolicy, OpenDroneStorage
        /// or RecallDrone, return null, which makes the rebuilt intent's IsValid false.
        /// </summary>
        private IDTIOOperationPanelIntentPayload DecodePayload()
        {
            if (commandType == DTIOOperationPanelCommandType.TransferCompatibleAmmo)
            {
                // StringSplitOptions.None keeps empty parts, so "A;;5" still has three parts and
                // fails only when the ratio is parsed. A name that contains a semicolon gives more
                // than three parts and takes the fallback.
                string[] parts = (payload ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.None);
                float ratio;
                int count;
                if (parts.Length == 3 &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out ratio) &&
                    int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                {
                    return new DTIOTransferCompatibleAmmoPayload(parts[0], ratio, count);
                }

                // Fallback: an empty name and a ratio of 0 make
                // DTIOTransferCompatibleAmmoPayload.IsValid false.
                return new DTIOTransferCompatibleAmmoPayload(string.Empty, 0f, 0);
            }

            if (commandType == DTIOOperationPanelCommandType.SetAutoLootEnabled)
            {
                // Ordinal comparison, so "1" means enabled and anything else, including "true" or
                // an empty string, means disabled.
                return new DTIOSetAutoLootEnabledPayload(string.Equals(payload, "1", StringComparison.Ordinal));
            }

            if (commandType == DTIOOperationPanelCommandType.ApplyLootRuleSet)
            {
                return new DTIOApplyLootRuleSetPayload(
                    DTIOTacticalPanelCommandRuntime.DeserializeRuleSet(payload));
            }

            // Repair takes no arguments, so any payload text is ignored.
            if (commandType == DTIOOperationPanelCommandType.RepairDrone)
            {
                return new DTIOEmptyOperationPanelPayload(DTIOOperationPanelCommandType.RepairDrone);
            }

            if (commandType == DTIOOperationPanelCommandType.InstallPowerCore ||
                commandType == DTIOOperationPanelCommandType.RemovePowerCore)
            {
                string[] parts = (payload ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.None);
                int sourceKind;
                int sourceSlot;
                int expectedItemType;
                ushort seed;
                int coreSlot;
                // The seed parses as ushort, so a value above 65535 or a negative one fails the
                // whole decode and selects the fallback.
                if (parts.Length == 5 &&
                    int.TryParse(parts[0], out sourceKind) &&
                    int.TryParse(parts[1], out sourceSlot) &&
                    int.TryParse(parts[2], out expectedItemType) &&
                    ushort.TryParse(parts[3], out seed) &&
                    int.TryParse(parts[4], out coreSlot))
                {
                    return new DTIOPowerCorePayload(
                        commandType,
                        sourceKind,
                        sourceSlot,
                        expectedItemType,
                        seed,
                        coreSlot);
                }

                // Fallback: a CoreSlot of -1 falls outside the 0 to 2 range in
                // DTIOPowerCorePayload.IsValid, so both install and remove are invalid.
                return new DTIOPowerCorePayload(
                    commandType,
                    0,
                    -1,
                    0,
                    0,
                    -1);
            }

            if (commandType == DTIOOperationPanelCommandType.UnloadVirtualAmmo)
            {
                string[] parts = (payload ?? string.Empty)
                    .Split(new[] { ';' }, StringSplitOptions.None);
                int count;
                // A negative count parses here, but the constructor clamps it to 0, so IsValid
                // still reports false.
                if (parts.Length != 2 || !int.TryParse(parts[1], out count))
                {
                    return new DTIOUnloadVirtualAmmoPayload(string.Empty, 0);
                }

                return new DTIOUnloadVirtualAmmoPayload(parts[0], count);
            }

            if (commandType == DTIOOperationPanelCommandType.SetPreferredAmmo)
            {
                string[] parts = (payload ?? string.Empty).Split(new[] { ';' },
                    StringSplitOptions.None);
                // The weapon and ammo names are not checked here; the constructor trims them and
                // IsValid requires both to be non-empty.
                return parts.Length == 2
                    ? new DTIOSetPreferredAmmoPayload(parts[0], parts[1])
                    : new DTIOSetPreferredAmmoPayload(string.Empty, string.Empty);
            }

            if (commandType == DTIOOperationPanelCommandType.AcknowledgeStartupPrompt)
            {
                return new DTIOEmptyOperationPanelPayload(
                    DTIOOperationPanelCommandType.AcknowledgeStartupPrompt);
            }

            if (commandType == DTIOOperationPanelCommandType.InstallDroneModule ||
                commandType == DTIOOperationPanelCommandType.UninstallDroneModule)
            {
                string[] parts = (payload ?? string.Empty)
                    .Split(new[] { ';' }, StringSplitOptions.None);
                int quality;
                int slotIndex;
                if (parts.Length == 3 &&
                    int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out quality) &&
                    int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out slotIndex))
                {
                    // Only uninstall keeps the parsed slot; install forces -1.
                    // DTIODroneModulePayload.CommandType derives its type from the sign of the
                    // slot, so "A;2;1" becomes slot 1 for uninstall and -1 for install. A negative
                    // slot sent with uninstall is clamped to -1, reads as install, and fails the
                    // intent's command-type match.
                    return new DTIODroneModulePayload(
                        parts[0],
                        quality,
                        commandType == DTIOOperationPanelCommandType.UninstallDroneModule
                            ? slotIndex
                            : -1);
                }

                return new DTIODroneModulePayload(string.Empty, 0, -1);
            }

            // Unmatched command types yield no payload, and DTIOOperationPanelIntent.IsValid then
            // reports false.
            return null;
        }
    }

    /// <summary>
    /// Server-to-client reply. It carries every field of DTIOOperationPanelResult except the
    /// authority stamp, of which only the revision is sent.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class NetPackageDTIOTacticalPanelCommandResult : NetPackage
    {
        private Guid operationId;
        private Guid batchId;
        private int targetEntityId;
        private DTIOOperationPanelResultCode resultCode;
        private string reasonKey = string.Empty;
        private long authorityRevision;
        private string consumedInventoryItemName = string.Empty;
        private int consumedInventoryItemCount;
        private string returnedInventoryItemName = string.Empty;
        private int returnedInventoryItemQuality;
        private int returnedInventoryItemCount;
        private int consumedSourceKind;
        private int consumedSourceSlot;
        private int consumedItemType;
        /// <summary>
        /// The seed travels as an unsigned 16-bit value, matching reader.ReadUInt16 in read.
        /// </summary>
        private ushort consumedItemSeed;
        private string returnedInventoryItemData = string.Empty;

        public override NetPackageDirection PackageDirection
        {
            get { return NetPackageDirection.ToClient; }
        }

        /// <summary>
        /// Of the authority stamp, only AuthorityRevision survives; the schema version, projection
        /// sequence and generation ticks are rebuilt on the receiving side.
        /// </summary>
        public NetPackageDTIOTacticalPanelCommandResult Setup(DTIOOperationPanelResult result)
        {
            operationId = result.OperationId;
            batchId = result.BatchId;
            targetEntityId = result.TargetEntityId;
            resultCode = result.ResultCode;
            reasonKey = result.LocalizedReasonKey;
            authorityRevision = result.AuthorityStamp.AuthorityRevision;
            consumedInventoryItemName = result.ConsumedInventoryItemName;
            consumedInventoryItemCount = result.ConsumedInventoryItemCount;
            returnedInventoryItemName = result.ReturnedInventoryItemName;
            returnedInventoryItemQuality = result.ReturnedInventoryItemQuality;
            returnedInventoryItemCount = result.ReturnedInventoryItemCount;
            consumedSourceKind = result.ConsumedSourceKind;
            consumedSourceSlot = result.ConsumedSourceSlot;
            consumedItemType = result.ConsumedItemType;
            consumedItemSeed = result.ConsumedItemSeed;
            returnedInventoryItemData = result.ReturnedInventoryItemData;
            return this;
        }

        /// <summary>
        /// The field order must match write exactly, including the ushort seed read as two bytes
        /// before the trailing data string.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            operationId = StreamUtils.ReadGuid(reader);
            batchId = StreamUtils.ReadGuid(reader);
            targetEntityId = reader.ReadInt32();
            resultCode = (DTIOOperationPanelResultCode)reader.ReadByte();
            reasonKey = reader.ReadString();
            authorityRevision = reader.ReadInt64();
            consumedInventoryItemName = reader.ReadString();
            consumedInventoryItemCount = reader.ReadInt32();
            returnedInventoryItemName = reader.ReadString();
            returnedInventoryItemQuality = reader.ReadInt32();
            returnedInventoryItemCount = reader.ReadInt32();
            consumedSourceKind = reader.ReadInt32();
            consumedSourceSlot = reader.ReadInt32();
            consumedItemType = reader.ReadInt32();
            consumedItemSeed = reader.ReadUInt16();
            returnedInventoryItemData = reader.ReadString();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            StreamUtils.Write(writer, operationId);
            StreamUtils.Write(writer, batchId);
            writer.ReadWrite(targetEntityId);
            writer.ReadWrite((byte)resultCode);
            writer.ReadWrite(reasonKey ?? string.Empty);
            writer.ReadWrite(authorityRevision);
            writer.ReadWrite(consumedInventoryItemName ?? string.Empty);
            writer.ReadWrite(consumedInventoryItemCount);
            writer.ReadWrite(returnedInventoryItemName ?? string.Empty);
            writer.ReadWrite(returnedInventoryItemQuality);
            writer.ReadWrite(returnedInventoryItemCount);
            writer.ReadWrite(consumedSourceKind);
            writer.ReadWrite(consumedSourceSlot);
            writer.ReadWrite(consumedItemType);
            writer.ReadWrite(consumedItemSeed);
            writer.ReadWrite(returnedInventoryItemData ?? string.Empty);
        }

        /// <summary>
        /// Rebuilds the stamp as authoritative with the sent revision, a projection sequence of 0
        /// and the local UTC clock as its generation time. Because the constructor clamps
        /// authoritative revisions, a -1 sent from a non-authoritative server stamp arrives as
        /// authoritative revision 0.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            DTIOOperationPanelAuthorityStamp stamp = new DTIOOperationPanelAuthorityStamp(
                DTIOOperationPanelAuthorityStamp.CurrentSchemaVersion,
                true,
                authorityRevision,
                0L,
                DateTime.UtcNow.Ticks);
            DTIOOperationPanelResult result = new DTIOOperationPanelResult(
                operationId,
                batchId,
                targetEntityId,
                resultCode,
                reasonKey,
                stamp,
                consumedInventoryItemName,
                consumedInventoryItemCount,
                returnedInventoryItemName,
                returnedInventoryItemQuality,
                returnedInventoryItemCount,
                consumedSourceKind,
                consumedSourceSlot,
                consumedItemType,
                consumedItemSeed,
                returnedInventoryItemData);
            // If mirroring the inventory change fails, the result becomes a ServerError with a
            // mismatch reason key. The replacement keeps the ids and the stamp, but its consumed
            // and returned inventory fields fall back to their constructor defaults.
            if (!DTIOTacticalPanelCommandRuntime.ApplyRemoteClientInventoryDelta(world, result))
            {
                result = new DTIOOperationPanelResult(
                    operationId,
                    batchId,
                    targetEntityId,
                    DTIOOperationPanelResultCode.ServerError,
                    "dtioTacticalInventoryMirrorMismatch",
                    stamp);
            }
            // Publishes on both paths, so each received result reaches the runtime exactly once.
            DTIOTacticalPanelCommandRuntime.PublishResult(result);
        }

        public override int GetLength()
        {
            return 0;
        }
    }

    /// <summary>
    /// Immutable view of one panel target's live state; a null display name is stored as an empty
    /// string.
    /// </summary>
    public struct DTIOOperationPanelSnapshot
    {
        public readonly DTIOOperationPanelTarget Target;
        public readonly int Revision;
        public readonly string DisplayName;
        public readonly bool IsOn;
        public readonly int MagazineAmmo;
        public readonly int MagazineCapacity;
        public readonly int StoredAmmo;
        public readonly bool Reloading;
        public readonly float ReloadProgress;
        public readonly float ReloadDuration;
        public readonly bool NetworkAuthoritative;

        public DTIOOperationPanelSnapshot(
            DTIOOperationPanelTarget target,
            int revision,
            string displayName,
            bool isOn,
            int magazineAmmo,
            int magazineCapacity,
            int storedAmmo,
            bool reloading,
            float reloadProgress,
            float reloadDuration,
            bool networkAuthoritative)
        {
            Target = target;
            Revision = revision;
            DisplayName = displayName ?? string.Empty;
            IsOn = isOn;
            MagazineAmmo = magazineAmmo;
            MagazineCapacity = magazineCapacity;
            StoredAmmo = storedAmmo;
            Reloading = reloading;
            ReloadProgress = reloadProgress;
            ReloadDuration = reloadDuration;
            NetworkAuthoritative = networkAuthoritative;
        }

        /// <summary>
        /// Ignores Revision, so two snapshots that differ only in revision compare equal. The
        /// reload floats match within 0.001: progress 0.5 against 0.5004 is equal, against 0.502 it
        /// is not.
        /// </summary>
        public bool ContentEquals(DTIOOperationPanelSnapshot other)
        {
            return Target.Equals(other.Target)
                && string.Equals(DisplayName, other.DisplayName, StringComparison.Ordinal)
                && IsOn == other.IsOn
                && MagazineAmmo == other.MagazineAmmo
                && MagazineCapacity == other.MagazineCapacity
                && StoredAmmo == other.StoredAmmo
                && Reloading == other.Reloading
                && Math.Abs(ReloadProgress - other.ReloadProgress) < 0.001f
                && Math.Abs(ReloadDuration - other.ReloadDuration) < 0.001f
                && NetworkAuthoritative == other.NetworkAuthoritative;
        }
    }

    /// <summary>
    /// Marks how authoritative a panel projection is; the constructor clamps every input so that
    /// each constructed stamp keeps the rules below.
    /// </summary>
    public struct DTIOOperationPanelAuthorityStamp : IEquatable<DTIOOperationPanelAuthorityStamp>
    {
        public const int CurrentSchemaVersion = 1;
        public const long UnknownAuthorityRevision = -1L;

        public readonly int SchemaVersion;
        public readonly bool IsAuthoritative;
        public readonly long AuthorityRevision;
        public readonly long ProjectionSequence;
        public readonly long GeneratedAtServerTicks;

        public DTIOOperationPanelAuthorityStamp(
            int schemaVersion,
            bool isAuthoritative,
            long authorityRevision,
            long projectionSequence,
            long generatedAtServerTicks)
        {
            // The schema version is raised to at least CurrentSchemaVersion, so 0 becomes 1 and 3
            // stays 3.
            SchemaVersion = Math.Max(CurrentSchemaVersion, schemaVersion);
            IsAuthoritative = isAuthoritative;
            // A non-authoritative stamp always gets revision -1, whatever was passed: (false, 7)
            // gives -1, while (true, -3) gives 0.
            AuthorityRevision = isAuthoritative
                ? Math.Max(0L, authorityRevision)
                : UnknownAuthorityRevision;
            // Negative sequence and tick values clamp to 0.
            ProjectionSequence = Math.Max(0L, projectionSequence);
            GeneratedAtServerTicks = Math.Max(0L, generatedAtServerTicks);
        }

        /// <summary>
        /// For stamps built by the constructor this equals IsAuthoritative, because authoritative
        /// revisions are never below 0.
        /// </summary>
        public bool CanIssueRevisionCheckedCommand
        {
            get { return IsAuthoritative && AuthorityRevision >= 0L; }
        }

        public bool Equals(DTIOOperationPanelAuthorityStamp other)
        {
            return SchemaVersion == other.SchemaVersion
                && IsAuthoritative == other.IsAuthoritative
                && AuthorityRevision == other.AuthorityRevision
                && ProjectionSequence == other.ProjectionSequence
                && GeneratedAtServerTicks == other.GeneratedAtServerTicks;
        }

        /// <summary>
        /// Compares only the schema, the authority flag and the revision. Two projections of the
        /// same revision with different sequence or tick values are equal here but not under
        /// Equals.
        /// </summary>
        public bool AuthorityEquals(DTIOOperationPanelAuthorityStamp other)
        {
            return SchemaVersion == other.SchemaVersion
                && IsAuthoritative == other.IsAuthoritative
                && AuthorityRevision == other.AuthorityRevision;
        }
    }

    /// <summary>
    /// Combat policy argument. DecodePayload has no branch for SetCombatPolicy, so this payload
    /// does not survive the request package and the server intent gets a null payload.
    /// </summary>
    public sealed class DTIOSetCombatPolicyPayload : IDTIOOperationPanelIntentPayload
    {
        public readonly DTIODroneCombatPolicy Policy;

        public DTIOSetCombatPolicyPayload(DTIODroneCombatPolicy policy)
        {
            Policy = policy;
        }

        public DTIOOperationPanelCommandType CommandType
        {
            get { return DTIOOperationPanelCommandType.SetCombatPolicy; }
        }

        public bool IsValid
        {
            get 
            {
                // The policy is checked through its byte value, so only 1, 2 and 3 are valid; 0
                // and anything above 3 are rejected.
                int val = (byte)Policy;
                return val >= 1 && val <= 3;
            }
        }
    }

    /// <summary>
    /// Asks for a share of a compatible ammo item to be transferred, together with the client's own
    /// estimate of the count.
    /// </summary>
    public sealed class DTIOTransferCompatibleAmmoPayload : IDTIOOperationPanelIntentPayload
    {
        public readonly string ItemName;
        public readonly float RequestedRatio;
        public readonly int ClientEstimatedCount;

        public DTIOTransferCompatibleAmmoPayload(
            string itemName,
            float requestedRatio,
            int clientEstimatedCount)
        {
            ItemName = (itemName ?? string.Empty).Trim();
            RequestedRatio = requestedRatio;
            // A negative client estimate is stored as 0.
            ClientEstimatedCount = Math.Max(0, clientEstimatedCount);
        }

        public DTIOOperationPanelCommandType CommandType
        {
            get { return DTIOOperationPanelCommandType.TransferCompatibleAmmo; }
        }

        public bool IsValid
        {
            get
            {
                // The ratio must lie in (0, 1]: 0.5 and 1 pass, 0 and 1.2 fail, and NaN fails both
                // comparisons. The name is checked after trimming, so a whitespace-only name is
                // invalid.
                return ItemName.Length > 0 && RequestedRatio > 0f && RequestedRatio <= 1f;
            }
        }
    }

    /// <summary>
    /// One payload type serves both install and remove; CommandType returns the stored Action, so
    /// it must match the intent's command type.
    /// </summary>
    public sealed class DTIOPowerCorePayload : IDTIOOperationPanelIntentPayload
    {
        public readonly DTIOOperationPanelCommandType Action;
        public readonly int SourceKind;
        public readonly int SourceSlot;
        public readonly int ExpectedItemType;
        public readonly ushort ExpectedSeed;
        public readonly int CoreSlot;

        public DTIOPowerCorePayload(
            DTIOOperationPanelCommandType action,
            int sourceKind,
            int sourceSlot,
            int expectedItemType,
            ushort expectedSeed,
            int coreSlot)
        {
            Action = action;
            SourceKind = sourceKind;
            SourceSlot = sourceSlot;
            ExpectedItemType = expectedItemType;
            ExpectedSeed = expectedSeed;
            CoreSlot = coreSlot;
        }

        public DTIOOperationPanelCommandType CommandType
        {
            get { return Action; }
        }

        public bool IsValid
        {
            get
            {
                // Both actions need a core slot from 0 to 2, for example 0 or 2 but not 3 or -1.
                if (CoreSlot < 0 || CoreSlot >= 3)
                {
                    return false;
                }
                // Remove needs nothing beyond a valid core slot. Install also needs SourceKind 1
                // or 2, a non-negative SourceSlot and a positive ExpectedItemType, so (Install, 1,
                // 4, 120, seed, 0) is valid and (Install, 3, 4, 120, seed, 0) is not. Any other
                // Action is invalid.
                return Action == DTIOOperationPanelCommandType.RemovePowerCore ||
                    (Action == DTIOOperationPanelCommandType.InstallPowerCore &&
                        (SourceKind == 1 || SourceKind == 2) &&
                        SourceSlot >= 0 &&
                        ExpectedItemType > 0);
            }
        }
    }

    /// <summary>
    /// Unloads a count of one stored ammo item; the name is trimmed and the count clamped before
    /// IsValid checks them.
    /// </summary>
    public sealed class DTIOUnloadVirtualAmmoPayload : IDTIOOperationPanelIntentPayload
    {
        public readonly string ItemName;
        public readonly int Count;

        public DTIOUnloadVirtualAmmoPayload(string itemName, int count)
        {
            ItemName = (itemName ?? string.Empty).Trim();
            // Negative counts clamp to 0, which IsValid then rejects.
            Count = Math.Max(0, count);
        }

        public DTIOOperationPanelCommandType CommandType
        {
            get { return DTIOOperationPanelCommandType.UnloadVirtualAmmo; }
        }

        public bool IsValid
        {
            get { return ItemName.Length > 0 && Count > 0; }
        }
    }

    /// <summary>
    /// Pairs a weapon item with the ammo item it should prefer.
    /// </summary>
    public sealed class DTIOSetPreferredAmmoPayload : IDTIOOperationPanelIntentPayload
    {
        public readonly string WeaponItemName;
        public readonly string AmmoItemName;

        public DTIOSetPreferredAmmoPayload(string weaponItemName, string ammoItemName)
        {
            // Trimming makes whitespace-only names empty, which fails IsValid.
            WeaponItemName = (weaponItemName ?? string.Empty).Trim();
            AmmoItemName = (ammoItemName ?? string.Empty).Trim();
        }

        public DTIOOperationPanelCommandType CommandType
        {
            get { return DTIOOperationPanelCommandType.SetPreferredAmmo; }
        }

        public bool IsValid
        {
            get { return WeaponItemName.Length > 0 && AmmoItemName.Length > 0; }
        }
    }

    /// <summary>
    /// Install or uninstall of a drone module; the sign of SlotIndex alone decides which command
    /// this payload stands for.
    /// </summary>
    public sealed class DTIODroneModulePayload : IDTIOOperationPanelIntentPayload
    {
        public readonly string ItemName;
        public readonly int Quality;
        public readonly int SlotIndex;

        public DTIODroneModulePayload(string itemName, int quality, int slotIndex)
        {
            ItemName = (itemName ?? string.Empty).Trim();
            // Clamping maps any negative slot to -1, the install case: slot -5 becomes -1 and the
            // payload reads as InstallDroneModule.
            Quality = Math.Max(0, quality);
            SlotIndex = Math.Max(-1, slotIndex);
        }

        public DTIOOperationPanelCommandType CommandType
        {
            get
            {
                return SlotIndex < 0
                    ? DTIOOperationPanelCommandType.InstallDroneModule
                    : DTIOOperationPanelCommandType.UninstallDroneModule;
            }
        }

        public bool IsValid
        {
            get
            {
                // Because Quality is clamped to 0 or more, the bracketed clause holds for every
                // instance, and validity rests on a non-empty trimmed item name.
                return ItemName.Length > 0 && (SlotIndex >= 0 || Quality >= 0);
            }
        }
    }

    /// <summary>
    /// Toggles auto-loot; every value is valid.
    /// </summary>
    public sealed class DTIOSetAutoLootEnabledPayload : IDTIOOperationPanelIntentPayload
    {
        public readonly bool Enabled;

        public DTIOSetAutoLootEnabledPayload(bool enabled)
        {
            Enabled = enabled;
        }

        public DTIOOperationPanelCommandType CommandType
        {
            get { return DTIOOperationPanelCommandType.SetAutoLootEnabled; }
        }

        public bool IsValid
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Payload for commands that take no arguments. It carries only its command type, which also
    /// settles whether it is valid.
    /// </summary>
    public sealed class DTIOEmptyOperationPanelPayload : IDTIOOperationPanelIntentPayload
    {
        private readonly DTIOOperationPanelCommandType commandType;

        public DTIOEmptyOperationPanelPayload(DTIOOperationPanelCommandType commandType)
        {
            this.commandType = commandType;
        }

        public DTIOOperationPanelCommandType CommandType
        {
            get { return commandType; }
        }

        public bool IsValid
        {
            get
            {
                // Only these seven command types count as valid; built with any other type, such
                // as SetAutoLootEnabled, the payload is rejected.
                return commandType == DTIOOperationPanelCommandType.RepairDrone ||
                    commandType == DTIOOperationPanelCommandType.OpenDroneStorage ||
                    commandType == DTIOOperationPanelCommandType.RecallDrone ||
                    commandType == DTIOOperationPanelCommandType.TakeDrone ||
                    commandType == DTIOOperationPanelCommandType.AcknowledgeStartupPrompt ||
                    commandType == DTIOOperationPanelCommandType.EmergencyRepairDrone ||
                    commandType == DTIOOperationPanelCommandType.DiscardDamagedDrone;
            }
        }
    }

    /// <summary>
    /// Loot rule set carried by DTIOApplyLootRuleSetPayload. Its schema version is never below 1,
    /// and its three name lists are stored as read-only collections.
    /// </summary>
    public sealed class DTIOLootRuleSetContract
    {
        public readonly int SchemaVersion;
        public readonly DTIOLootDefaultBehavior DefaultBehavior;
        public readonly ReadOnlyCollection<string> CategoryGates;
        public readonly ReadOnlyCollection<string> ExactIncludes;
        public readonly ReadOnlyCollection<string> ExactBlacklist;

        public DTIOLootRuleSetContract(
            int schemaVersion,
            DTIOLootDefaultBehavior defaultBehavior,
            IEnumerable<string> categoryGates,
            IEnumerable<string> exactIncludes,
            IEnumerable<string> exactBlacklist)
        {
            SchemaVersion = Math.Max(1, schemaVersion);
            DefaultBehavior = defaultBehavior;
            CategoryGates = DTIOOperationPanelContractUtility.FreezeStrings(categoryGates);
            ExactIncludes = DTIOOperationPanelContractUtility.FreezeStrings(exactIncludes);
            ExactBlacklist = DTIOOperationPanelContractUtility.FreezeStrings(exactBlacklist);
        }

        public bool HasConflicts
        {
            get
            {
                // A conflict is any name that appears in both the exact includes and the exact
                // blacklist; the category gates take no part. DTIOApplyLootRuleSetPayload.IsValid
                // rejects rule sets with conflicts.
                return DTIOOperationPanelContractUtility.HasOverlap(ExactIncludes, ExactBlacklist);
            }
        }

        /// <summary>
        /// Returns false for null; otherwise compares the schema, the default behaviour and all
        /// three lists through the utility's SequenceEquals.
        /// </summary>
        public bool ContentEquals(DTIOLootRuleSetContract other)
        {
            return other != null
                && SchemaVersion == other.SchemaVersion
                && DefaultBehavior == other.DefaultBehavior
                && DTIOOperationPanelContractUtility.SequenceEquals(CategoryGates, other.CategoryGates)
                && DTIOOperationPanelContractUtility.SequenceEquals(ExactIncludes, other.ExactIncludes)
                && DTIOOperationPanelContractUtility.SequenceEquals(ExactBlacklist, other.ExactBlacklist);
        }
    }

    public sealed class DTIOApplyLootRuleSetPayload : IDTIOOperationPanelIntentPayload
    {
        public readonly DTIOLootRuleSetContract RuleSet;

        public DTIOApplyLootRuleSetPayload(DTIOLootRuleSetContract ruleSet)
        {
            RuleSet = ruleSet;
        }

        public DTIOOperationPanelCommandType CommandType
        {
            get { return DTIOOperationPanelCommandType.ApplyLootRuleSet; }
        }

        /// <summary>
        /// A null rule set, for example one the deserializer could not produce, and a conflicting
        /// one both make this payload invalid.
        /// </summary>
        public bool IsValid
        {
            get { return RuleSet != null && !RuleSet.HasConflicts; }
        }
    }

    /// <summary>
    /// One panel command as the server checks it, with a header (operation, batch, session,
    /// sequence, target, owner, expected revision), a command type and a typed payload.
    /// </summary>
    public sealed class DTIOOperationPanelIntent
    {
        public readonly Guid OperationId;
        public readonly Guid BatchId;
        public readonly Guid SessionId;
        public readonly long ClientSequence;
        public readonly int TargetEntityId;
        public readonly int OwnerEntityId;
        public readonly long ExpectedAuthorityRevision;
        public readonly DTIOOperationPanelCommandType CommandType;
        public readonly IDTIOOperationPanelIntentPayload Payload;

        public DTIOOperationPanelIntent(
            Guid operationId,
            Guid batchId,
            Guid sessionId,
            long clientSequence,
            int targetEntityId,
            int ownerEntityId,
            long expectedAuthorityRevision,
            DTIOOperationPanelCommandType commandType,
            IDTIOOperationPanelIntentPayload payload)
        {
            OperationId = operationId;
            BatchId = batchId;
            SessionId = sessionId;
            // Negative client sequences are stored as 0.
            ClientSequence = Math.Max(0L, clientSequence);
            TargetEntityId = targetEntityId;
            OwnerEntityId = ownerEntityId;
            ExpectedAuthorityRevision = expectedAuthorityRevision;
            CommandType = commandType;
            Payload = payload;
        }

        /// <summary>
        /// Requires non-empty operation and session ids, non-negative target, owner and expected
        /// revision, a command type other than None, and a payload whose own type matches and whose
        /// IsValid holds. BatchId may be empty. For example, an InstallDroneModule intent with a
        /// module payload at slot 2 fails, because that payload reports UninstallDroneModule.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return OperationId != Guid.Empty &&
                    SessionId != Guid.Empty &&
                    TargetEntityId >= 0 &&
                    OwnerEntityId >= 0 &&
                    ExpectedAuthorityRevision >= 0L &&
                    CommandType != DTIOOperationPanelCommandType.None &&
                    Payload != null &&
                    Payload.CommandType == CommandType &&
                    Payload.IsValid;
            }
        }
    }

    /// <summary>
    /// Outcome of one operation. The inventory fields describe what was consumed from and returned
    /// to the player so that the client can mirror the change.
    /// </summary>
    public sealed class DTIOOperationPanelResult
    {
        public readonly Guid OperationId;
        public readonly Guid BatchId;
        public readonly int TargetEntityId;
        public readonly DTIOOperationPanelResultCode ResultCode;
        public readonly string LocalizedReasonKey;
        public readonly DTIOOperationPanelAuthorityStamp AuthorityStamp;
        public readonly string ConsumedInventoryItemName;
        public readonly int ConsumedInventoryItemCount;
        public readonly string ReturnedInventoryItemName;
        public readonly int ReturnedInventoryItemQuality;
        public readonly int ReturnedInventoryItemCount;
        public readonly int ConsumedSourceKind;
        public readonly int ConsumedSourceSlot;
        public readonly int ConsumedItemType;
        public readonly ushort ConsumedItemSeed;
        public readonly string ReturnedInventoryItemData;

        /// <summary>
        /// The defaults describe a result with no inventory change: empty names, zero counts and a
        /// consumed source slot of -1. The short form used for the mismatch error relies on them.
        /// </summary>
        public DTIOOperationPanelResult(
            Guid operationId,
            Guid batchId,
            int targetEntityId,
            DTIOOperationPanelResultCode resultCode,
            string localizedReasonKey,
            DTIOOperationPanelAuthorityStamp authorityStamp,
            string consumedInventoryItemName = "",
            int consumedInventoryItemCount = 0,
            string returnedInventoryItemName = "",
            int returnedInventoryItemQuality = 0,
            int returnedInventoryItemCount = 0,
            int consumedSourceKind = 0,
            int consumedSourceSlot = -1,
            int consumedItemType = 0,
            ushort consumedItemSeed = 0,
            string returnedInventoryItemData = "")
        {
            OperationId = operationId;
            BatchId = batchId;
            TargetEntityId = targetEntityId;
            ResultCode = resultCode;
            LocalizedReasonKey = localizedReasonKey ?? string.Empty;
            AuthorityStamp = authorityStamp;
            ConsumedInventoryItemName = consumedInventoryItemName ?? string.Empty;
            // Counts and quality clamp to 0, and null strings become empty, so the result package
            // never writes null or negative amounts for these fields.
            ConsumedInventoryItemCount = Math.Max(0, consumedInventoryItemCount);
            ReturnedInventoryItemName = returnedInventoryItemName ?? string.Empty;
            ReturnedInventoryItemQuality = Math.Max(0, returnedInventoryItemQuality);
            ReturnedInventoryItemCount = Math.Max(0, returnedInventoryItemCount);
            ConsumedSourceKind = consumedSourceKind;
            ConsumedSourceSlot = consumedSourceSlot;
            ConsumedItemType = consumedItemType;
            ConsumedItemSeed = consumedItemSeed;
            ReturnedInventoryItemData =
                returnedInventoryItemData ?? string.Empty;
        }

        /// <summary>
        /// True only for the Accepted code; every other code, including ServerError, counts as not
        /// accepted.
        /// </summary>
        public bool Accepted
        {
            get { return ResultCode == DTIOOperationPanelResultCode.Accepted; }
        }
    }
}
