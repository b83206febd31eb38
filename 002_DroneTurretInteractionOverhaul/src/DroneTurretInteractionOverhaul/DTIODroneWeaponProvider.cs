/*
 * Defines the immutable data types passed between the drone weapon core and weapon providers: API
 * version info, a weapon descriptor, a registration request and its result, per-provider status,
 * an execution outcome, and contexts for instance creation, targeting and shot preparation. Each
 * type sets its values once in its constructor and exposes them through private-set properties, so
 * nothing outside the type can change them afterwards. Null strings become empty strings, incoming
 * lists are copied into read-only wrappers, and ItemValue arguments are stored as a Clone() and
 * handed out as a further Clone() on each read. Types with internal or private constructors can
 * only be built inside this assembly, while registrations and descriptors are built by providers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Version and capability flags reported to providers; the internal constructor means only this
    /// assembly can create one.
    /// </summary>
    public sealed class DTIODroneWeaponApiInfoV1
    {
        internal DTIODroneWeaponApiInfoV1(
            int apiMajor,
            int apiMinor,
            DTIODroneWeaponCapabilitiesV1 supportedCapabilities)
        {
            ApiMajor = apiMajor;
            ApiMinor = apiMinor;
            SupportedCapabilities = supportedCapabilities;
        }

        public int ApiMajor { get; private set; }
        public int ApiMinor { get; private set; }
        public DTIODroneWeaponCapabilitiesV1 SupportedCapabilities { get; private set; }
    }

    /// <summary>
    /// Immutable weapon descriptor. The compatible ammo list is copied on construction.
    /// </summary>
    public sealed class DTIODroneWeaponDescriptorV1
    {
        /// <summary>
        /// Wraps a private copy rather than the caller's list, so later edits to the list passed in
        /// do not show up here.
        /// </summary>
        private readonly ReadOnlyCollection<string> compatibleAmmoItems;

        public DTIODroneWeaponDescriptorV1(
            string weaponTypeId,
            string modifierItemName,
            DTIODroneWeaponDeliveryFamilyV1 deliveryFamily,
            DTIODroneWeaponAuthorizationKindV1 authorizationKind,
            DTIODroneWeaponCapabilitiesV1 capabilities,
            int exactAmmoCost,
            int tacticalAmmoReferenceCapacity,
            string hudAmmoIcon,
            IList<string> compatibleAmmoItems)
        {
            // Null strings are normalized to empty so consumers can compare ids and names without
            // null checks.
            WeaponTypeId = weaponTypeId ?? string.Empty;
            ModifierItemName = modifierItemName ?? string.Empty;
            DeliveryFamily = deliveryFamily;
            AuthorizationKind = authorizationKind;
            Capabilities = capabilities;
            ExactAmmoCost = exactAmmoCost;
            TacticalAmmoReferenceCapacity = tacticalAmmoReferenceCapacity;
            HudAmmoIcon = hudAmmoIcon ?? string.Empty;
            // Copies entry by entry: a null list gives an empty collection, and null entries
            // become empty strings, e.g. {"ammoA", null} is stored as {"ammoA", ""}.
            List<string> copiedItems = new List<string>();
            if (compatibleAmmoItems != null)
            {
                for (int index = 0; index < compatibleAmmoItems.Count; ++index)
                    copiedItems.Add(compatibleAmmoItems[index] ?? string.Empty);
            }

            this.compatibleAmmoItems = new ReadOnlyCollection<string>(copiedItems);
        }

        public string WeaponTypeId { get; private set; }
        public string ModifierItemName { get; private set; }
        public DTIODroneWeaponDeliveryFamilyV1 DeliveryFamily { get; private set; }
        public DTIODroneWeaponAuthorizationKindV1 AuthorizationKind { get; private set; }
        public DTIODroneWeaponCapabilitiesV1 Capabilities { get; private set; }
        public int ExactAmmoCost { get; private set; }
        public int TacticalAmmoReferenceCapacity { get; private set; }
        public string HudAmmoIcon { get; private set; }
        /// <summary>
        /// Typed as IList, but the ReadOnlyCollection underneath throws NotSupportedException on
        /// Add, Remove or indexer writes.
        /// </summary>
        public IList<string> CompatibleAmmoItems { get { return compatibleAmmoItems; } }
    }

    /// <summary>
    /// Bundles a provider id, the minimum API minor it needs, required capability flags, its
    /// descriptor and a factory; only ProviderId is normalized, so Descriptor and ProviderFactory
    /// may be null.
    /// </summary>
    public sealed class DTIODroneWeaponRegistrationV1
    {
        public DTIODroneWeaponRegistrationV1(
            string providerId,
            int minimumApiMinor,
            DTIODroneWeaponCapabilitiesV1 requiredCapabilities,
            DTIODroneWeaponDescriptorV1 descriptor,
            IDTIODroneWeaponProviderFactoryV1 providerFactory)
        {
            ProviderId = providerId ?? string.Empty;
            // Stored as given with no range check.
            MinimumApiMinor = minimumApiMinor;
            RequiredCapabilities = requiredCapabilities;
            Descriptor = descriptor;
            ProviderFactory = providerFactory;
        }

        public string ProviderId { get; private set; }
        public int MinimumApiMinor { get; private set; }
        public DTIODroneWeaponCapabilitiesV1 RequiredCapabilities { get; private set; }
        public DTIODroneWeaponDescriptorV1 Descriptor { get; private set; }
        public IDTIODroneWeaponProviderFactoryV1 ProviderFactory { get; private set; }
    }

    public sealed class DTIODroneWeaponRegistrationResultV1
    {
        /// <summary>
        /// Read-only copy of the provider ids reported as conflicting with a registration.
        /// </summary>
        private readonly ReadOnlyCollection<string> conflictingProviderIds;

        internal DTIODroneWeaponRegistrationResultV1(
            DTIODroneWeaponRegistrationStatusV1 status,
            string diagnosticCode,
            string message,
            IList<string> conflictingProviderIds)
        {
            Status = status;
            DiagnosticCode = diagnosticCode ?? string.Empty;
            Message = message ?? string.Empty;
            // Copies the list wholesale, so unlike the descriptor's ammo list, null entries are
            // kept as null; a null list gives an empty collection.
            List<string> copied = conflictingProviderIds != null
                ? new List<string>(conflictingProviderIds)
                : new List<string>();
            this.conflictingProviderIds = new ReadOnlyCollection<string>(copied);
        }

        public DTIODroneWeaponRegistrationStatusV1 Status { get; private set; }
        public string DiagnosticCode { get; private set; }
        public string Message { get; private set; }
        public IList<string> ConflictingProviderIds { get { return conflictingProviderIds; } }
    }

    /// <summary>
    /// Snapshot of one provider's registration state with its counts.
    /// </summary>
    public sealed class DTIODroneWeaponProviderStatusV1
    {
        internal DTIODroneWeaponProviderStatusV1(
            string providerId,
            DTIODroneWeaponRegistrationStatusV1 status,
            int registrationCount,
            int conflictCount)
        {
            ProviderId = providerId ?? string.Empty;
            Status = status;
            // Negative counts are clamped, so -3 is stored as 0; positive values pass through
            // unchanged.
            RegistrationCount = Math.Max(0, registrationCount);
            ConflictCount = Math.Max(0, conflictCount);
        }

        public string ProviderId { get; private set; }
        public DTIODroneWeaponRegistrationStatusV1 Status { get; private set; }
        public int RegistrationCount { get; private set; }
        public int ConflictCount { get; private set; }
    }

    /// <summary>
    /// The private constructor means results come only from the three factory methods below, each
    /// fixing the status.
    /// </summary>
    public sealed class DTIOWeaponExecutionResultV1
    {
        private DTIOWeaponExecutionResultV1(
            DTIODroneWeaponExecutionStatusV1 status,
            string diagnosticCode)
        {
            Status = status;
            DiagnosticCode = diagnosticCode ?? string.Empty;
        }

        public DTIODroneWeaponExecutionStatusV1 Status { get; private set; }
        public string DiagnosticCode { get; private set; }

        public static DTIOWeaponExecutionResultV1 Executed()
        {
            // Success carries an empty diagnostic code.
            return new DTIOWeaponExecutionResultV1(DTIODroneWeaponExecutionStatusV1.Executed, string.Empty);
        }

        public static DTIOWeaponExecutionResultV1 Rejected(string diagnosticCode)
        {
            // Status for a call that was refused before any irreversible effect, with the reason
            // in the diagnostic code.
            return new DTIOWeaponExecutionResultV1(
                DTIODroneWeaponExecutionStatusV1.RejectedBeforeIrreversibleEffect,
                diagnosticCode);
        }

        /// <summary>
        /// Status for a call that went ahead but failed, as distinct from a rejection.
        /// </summary>
        public static DTIOWeaponExecutionResultV1 CommittedFailure(string diagnosticCode)
        {
            return new DTIOWeaponExecutionResultV1(
                DTIODroneWeaponExecutionStatusV1.CommittedExecutionFailed,
                diagnosticCode);
        }
    }

    public sealed class DTIOWeaponInstanceContextV1
    {
        /// <summary>
        /// Holds a clone of the item given to the constructor, never the caller's instance.
        /// </summary>
        private readonly ItemValue weaponModItem;

        internal DTIOWeaponInstanceContextV1(
            string providerId,
            string weaponTypeId,
            int droneId,
            int ownerId,
            ItemValue weaponModItem)
        {
            ProviderId = providerId ?? string.Empty;
            WeaponTypeId = weaponTypeId ?? string.Empty;
            DroneId = droneId;
            OwnerId = ownerId;
            // A null item is replaced by ItemValue.None.
            this.weaponModItem = weaponModItem != null ? weaponModItem.Clone() : ItemValue.None;
        }

        public string ProviderId { get; private set; }
        public string WeaponTypeId { get; private set; }
        public int DroneId { get; private set; }
        public int OwnerId { get; private set; }

        /// <summary>
        /// Returns a fresh Clone() on each call, so callers can change the returned item without
        /// touching the stored copy; a null field yields ItemValue.None.
        /// </summary>
        public ItemValue CreateWeaponModItemClone()
        {
            return weaponModItem == null ? ItemValue.None : weaponModItem.Clone();
        }
    }

    /// <summary>
    /// Plain values for judging one target candidate; Vector3 is a struct, so positions are copied
    /// by value.
    /// </summary>
    public sealed class DTIOWeaponTargetingContextV1
    {
        internal DTIOWeaponTargetingContextV1(
            int droneId,
            int ownerId,
            int candidateId,
            UnityEngine.Vector3 dronePosition,
            UnityEngine.Vector3 candidatePosition,
            float coreMaximumRange)
        {
            DroneId = droneId;
            OwnerId = ownerId;
            CandidateId = candidateId;
            DronePosition = dronePosition;
            CandidatePosition = candidatePosition;
            CoreMaximumRange = coreMaximumRange;
        }

        public int DroneId { get; private set; }
        public int OwnerId { get; private set; }
        public int CandidateId { get; private set; }
        public UnityEngine.Vector3 DronePosition { get; private set; }
        public UnityEngine.Vector3 CandidatePosition { get; private set; }
        /// <summary>
        /// Stored unchanged, with no clamp or sign check.
        /// </summary>
        public float CoreMaximumRange { get; private set; }
    }

    public sealed class DTIOShotPreparationContextV1
    {
        private readonly ItemValue weaponModItem;

        /// <summary>
        /// Same pattern as the instance context, plus an id for this preparation, a target id, an
        /// origin and a requested aim point.
        /// </summary>
        internal DTIOShotPreparationContextV1(
            long preparationId,
            string providerId,
            string weaponTypeId,
            int droneId,
            int ownerId,
            int targetId,
            UnityEngine.Vector3 origin,
            UnityEngine.Vector3 requestedAimPoint,
            ItemValue weaponModItem)
        {
            PreparationId = preparationId;
            ProviderId = providerId ?? string.Empty;
            WeaponTypeId = weaponTypeId ?? string.Empty;
            DroneId = droneId;
            OwnerId = ownerId;
            TargetId = targetId;
            Origin = origin;
            RequestedAimPoint = requestedAimPoint;
            // The item is cloned on entry, as in the instance context, and null becomes
            // ItemValue.None.
            this.weaponModItem = weaponModItem != null ? weaponModItem.Clone() : ItemValue.None;
        }

        public long PreparationId { get; private set; }
        public string ProviderId { get; private set; }
        public string WeaponTypeId { get; private set; }
        public int DroneId { get; private set; }
        public int OwnerId { get; private set; }
        public int TargetId { get; private set; }
        public UnityEngine.Vector3 Origin { get; private set; }
        public UnityEngine.Vector3 RequestedAimPoint { get; private set; }

        /// <summary>
        /// Each call returns a new clone of the stored item, so a caller's changes never reach the
        /// stored copy.
        /// </summary>
        public ItemValue CreateWeaponModItemClone()
        {
            return weaponModItem == null ? ItemValue.None : weaponModItem.Clone();
        }
    }
}
