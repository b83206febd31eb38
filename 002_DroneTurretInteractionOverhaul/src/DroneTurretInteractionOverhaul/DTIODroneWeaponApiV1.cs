/*
 * Keeps a process-wide registry that lets external weapon providers attach drone weapons, and
 * defines the shot snapshot those weapons receive. DTIODroneWeaponApiV1 is the public facade and
 * forwards every call to DTIODroneWeaponRegistryV1. A registration is validated and fingerprinted
 * outside the lock, then recorded as a claim under the shared Sync lock, where it is checked
 * against six built-in reservations and all earlier claims. Freezing turns the claims into two
 * lookup tables that hold only entries whose weapon type id and modifier item name are each
 * claimed once. After that, TryResolveExternal answers lookups and no further registration is
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Immutable snapshot of an authorized external weapon shot.
    /// </summary>
    public sealed class DTIOAuthorizedShotContextV1
    {
        /// <summary>
        /// Private item fields stay hidden so that callers only ever get the Clone() results
        /// returned by the accessor methods below, never these references.
        /// </summary>
        private readonly ItemValue weaponModItem;
        private readonly ItemValue payloadItem;

        /// <summary>
        /// Internal so that only this assembly can build a context; the constructor turns null
        /// strings into empty strings and null items into ItemValue.None.
        /// </summary>
        internal DTIOAuthorizedShotContextV1(
            long shotId,
            long combatAuthorityRevision,
            long ammoRevision,
            string providerId,
            string weaponTypeId,
            string weaponFingerprint,
            int droneId,
            int ownerId,
            int targetId,
            UnityEngine.Vector3 muzzle,
            UnityEngine.Vector3 authorizedAimPoint,
            UnityEngine.Vector3 authorizedDirection,
            DTIODroneWeaponAuthorizationKindV1 authorizationKind,
            ItemValue weaponModItem,
            ItemValue payloadItem)
        {
            ShotId = shotId;
            CombatAuthorityRevision = combatAuthorityRevision;
            AmmoRevision = ammoRevision;
            ProviderId = providerId ?? string.Empty;
            WeaponTypeId = weaponTypeId ?? string.Empty;
            WeaponFingerprint = weaponFingerprint ?? string.Empty;
            DroneId = droneId;
            OwnerId = ownerId;
            TargetId = targetId;
            Muzzle = muzzle;
            AuthorizedAimPoint = authorizedAimPoint;
            AuthorizedDirection = authorizedDirection;
            AuthorizationKind = authorizationKind;
            // Stores a Clone() of the caller's item rather than the caller's reference, so changes
            // the caller makes to its own instance later do not reach the snapshot.
            this.weaponModItem = weaponModItem != null ? weaponModItem.Clone() : ItemValue.None;
            this.payloadItem = payloadItem != null ? payloadItem.Clone() : ItemValue.None;
        }

        public long ShotId { get; private set; }
        public long CombatAuthorityRevision { get; private set; }
        public long AmmoRevision { get; private set; }
        public string ProviderId { get; private set; }
        public string WeaponTypeId { get; private set; }
        public string WeaponFingerprint { get; private set; }
        public int DroneId { get; private set; }
        public int OwnerId { get; private set; }
        public int TargetId { get; private set; }
        public UnityEngine.Vector3 Muzzle { get; private set; }
        public UnityEngine.Vector3 AuthorizedAimPoint { get; private set; }
        public UnityEngine.Vector3 AuthorizedDirection { get; private set; }
        public DTIODroneWeaponAuthorizationKindV1 AuthorizationKind { get; private set; }

        /// <summary>
        /// Returns a new Clone() on each call, so two calls hand out two separate values and none
        /// of them is the stored field.
        /// </summary>
        public ItemValue CreateWeaponModItemClone()
        {
            return weaponModItem == null ? ItemValue.None : weaponModItem.Clone();
        }

        /// <summary>
        /// Same pattern as the weapon mod accessor: null yields ItemValue.None, otherwise a fresh
        /// Clone() of the stored payload item.
        /// </summary>
        public ItemValue CreatePayloadItemClone()
        {
            return payloadItem == null ? ItemValue.None : payloadItem.Clone();
        }
    }

    /// <summary>
    /// Public DTIO Drone Weapon API ABI v1.
    /// </summary>
    public static class DTIODroneWeaponApiV1
    {
        /// <summary>
        /// With ApiMinor at 0, the check in TryCreateEntry accepts only registrations whose
        /// MinimumApiMinor is exactly 0.
        /// </summary>
        public const int ApiMajor = 1;
        public const int ApiMinor = 0;
        public const string ExternalWeaponIdProperty = "DTIOExternalWeaponId";
        /// <summary>
        /// Flags outside this set are refused both in a registration's RequiredCapabilities and in
        /// a descriptor's Capabilities.
        /// </summary>
        public const DTIODroneWeaponCapabilitiesV1 SupportedCapabilities =
            DTIODroneWeaponCapabilitiesV1.TargetingProfile |
            DTIODroneWeaponCapabilitiesV1.OneShot |
            DTIODroneWeaponCapabilitiesV1.ContinuousSession |
            DTIODroneWeaponCapabilitiesV1.HitscanDelivery |
            DTIODroneWeaponCapabilitiesV1.ProjectileDelivery |
            DTIODroneWeaponCapabilitiesV1.BeamDelivery |
            DTIODroneWeaponCapabilitiesV1.ExactAmmoCost |
            DTIODroneWeaponCapabilitiesV1.PresentationProfile;

        /// <summary>
        /// Builds a new info object from the three constants on each call.
        /// </summary>
        public static DTIODroneWeaponApiInfoV1 GetApiInfo()
        {
            return new DTIODroneWeaponApiInfoV1(ApiMajor, ApiMinor, SupportedCapabilities);
        }

        /// <summary>
        /// Registration must run before the world registry is frozen.
        /// Registration rejects malformed data and ambiguous conflicts; an equivalent repeated registration is
        /// reported as already registered. Both ambiguous claimants are disabled for the active world.
        /// </summary>
        public static bool TryRegister(DTIODroneWeaponRegistrationV1 registration, out DTIODroneWeaponRegistrationResultV1 result)
        {
            return DTIODroneWeaponRegistryV1.TryRegister(registration, out result);
        }

        /// <summary>
        /// Returns false for an empty id or a provider with no recorded claims; see the registry
        /// method for how conflicts are counted.
        /// </summary>
        public static bool TryGetProviderStatus(string providerId, out DTIODroneWeaponProviderStatusV1 status)
        {
            return DTIODroneWeaponRegistryV1.TryGetProviderStatus(providerId, out status);
        }

        /// <summary>
        /// Reads the flag under the registry lock, so the value matches whatever FreezeForWorld
        /// last committed.
        /// </summary>
        public static bool IsFrozen
        {
            get { return DTIODroneWeaponRegistryV1.IsFrozen; }
        }

        /// <summary>
        /// Internal: freezing is done by this assembly, and it also happens implicitly on the first
        /// TryResolveExternal call.
        /// </summary>
        internal static void FreezeForWorld()
        {
            DTIODroneWeaponRegistryV1.FreezeForWorld();
        }

        /// <summary>
        /// Only entries that passed freezing without conflict and are not built-in reservations can
        /// be returned here.
        /// </summary>
        internal static bool TryResolveExternal(string weaponTypeId, string modifierItemName, out DTIODroneWeaponRegistryEntryV1 entry)
        {
            return DTIODroneWeaponRegistryV1.TryResolveExternal(weaponTypeId, modifierItemName, out entry);
        }
    }

    /// <summary>
    /// One claim on a weapon type id and modifier item name pair; built-in reservations leave
    /// Descriptor and ProviderFactory unset.
    /// </summary>
    internal sealed class DTIODroneWeaponRegistryEntryV1
    {
        internal string ProviderId;
        internal string WeaponTypeId;
        internal string ModifierItemName;
        internal string OwnerAssemblyName;
        internal string OwnerAssemblyVersion;
        internal string FactoryTypeName;
        internal string Fingerprint;
        /// <summary>
        /// True only for the six entries added by the static constructor; these block external use
        /// of their item names but are never resolved.
        /// </summary>
        internal bool IsBuiltInReservation;
        internal DTIODroneWeaponDescriptorV1 Descriptor;
        internal IDTIODroneWeaponProviderFactoryV1 ProviderFactory;
    }

    /// <summary>
    /// All mutable state is static and guarded by Sync; claims are only ever added, never removed,
    /// so a conflict stays in place for the rest of the process.
    /// </summary>
    internal static class DTIODroneWeaponRegistryV1
    {
        /// <summary>
        /// Cap on ProviderId and WeaponTypeId length; item names have their own larger cap below.
        /// </summary>
        private const int MaximumIdentifierLength = 160;
        private const int MaximumItemNameLength = 256;
        private const int MaximumAmmoItems = 64;
        private const int MaximumExactAmmoCost = 1000;

        /// <summary>
        /// Guards every collection and the frozen flag; Monitor locks are reentrant, so LogBounded
        /// can take it again while TryRegister already holds it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds claims in insertion order, with built-ins first; FreezeForWorld and
        /// TryGetProviderStatus scan this list.
        /// </summary>
        private static readonly List<DTIODroneWeaponRegistryEntryV1> Claims = new List<DTIODroneWeaponRegistryEntryV1>();
        /// <summary>
        /// Lists of claims per key; a list longer than one marks every entry in it as conflicting.
        /// Keys use ordinal comparison, so "modA" and "moda" are different keys.
        /// </summary>
        private static readonly Dictionary<string, List<DTIODroneWeaponRegistryEntryV1>> ClaimsByWeaponTypeId =
            new Dictionary<string, List<DTIODroneWeaponRegistryEntryV1>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, List<DTIODroneWeaponRegistryEntryV1>> ClaimsByModifierItemName =
            new Dictionary<string, List<DTIODroneWeaponRegistryEntryV1>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by providerId, weaponTypeId and fingerprint joined with newlines, to detect an
        /// identical repeat registration.
        /// </summary>
        private static readonly Dictionary<string, DTIODroneWeaponRegistryEntryV1> ClaimsByProviderFingerprint =
            new Dictionary<string, DTIODroneWeaponRegistryEntryV1>(StringComparer.Ordinal);
        /// <summary>
        /// Filled only by FreezeForWorld and holding only conflict-free entries; TryResolveExternal
        /// reads nothing else.
        /// </summary>
        private static readonly Dictionary<string, DTIODroneWeaponRegistryEntryV1> FrozenByWeaponTypeId =
            new Dictionary<string, DTIODroneWeaponRegistryEntryV1>(StringComparer.Ordinal);
        private static readonly Dictionary<string, DTIODroneWeaponRegistryEntryV1> FrozenByModifierItemName =
            new Dictionary<string, DTIODroneWeaponRegistryEntryV1>(StringComparer.Ordinal);
        /// <summary>
        /// Remembers which diagnostic keys have already been logged, so each distinct key is
        /// written at most once per process.
        /// </summary>
        private static readonly HashSet<string> LoggedDiagnosticKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set once by FreezeForWorld and never reset here; after that TryRegister refuses
        /// everything.
        /// </summary>
        private static bool frozen;

        /// <summary>
        /// Reserves the built-in weapons before any external registration runs, so their item names
        /// are already claimed by "dtio.core".
        /// </summary>
        static DTIODroneWeaponRegistryV1()
        {
            AddBuiltInReservation("dtio.builtin.machinegun", "modDTIODroneMachineGunWeaponMod");
            AddBuiltInReservation("dtio.builtin.smg", "modDTIODroneSMGWeaponMod");
            AddBuiltInReservation("dtio.builtin.shotgun", "modDTIODroneShotgunWeaponMod");
            AddBuiltInReservation("dtio.builtin.sniper", "modDTIODroneSniperWeaponMod");
            AddBuiltInReservation("dtio.builtin.launcher", "modDTIODroneLauncherWeaponMod");
            AddBuiltInReservation("dtio.builtin.laser", "modDTIODroneLaserWeaponMod");
        }

        /// <summary>
        /// Checked by TryRegister under the same lock, so a registration cannot slip in after
        /// freezing.
        /// </summary>
        internal static bool IsFrozen
        {
            get { lock (Sync) { return frozen; } }
        }

        /// <summary>
        /// Returns true for Accepted and AlreadyRegistered; returns false for invalid input, a
        /// frozen registry, a built-in item, or a conflict, even when the conflicting claim has
        /// been recorded.
        /// </summary>
        internal static bool TryRegister(DTIODroneWeaponRegistrationV1 registration, out DTIODroneWeaponRegistrationResultV1 result)
        {
            result = null;
            string diagnosticCode;
            string message;
            DTIODroneWeaponRegistryEntryV1 entry;
            DTIODroneWeaponRegistrationStatusV1 validationStatus;
            // Validation and hashing run before the lock is taken, so malformed input never
            // touches shared state.
            if (!TryCreateEntry(registration, out entry, out validationStatus, out diagnosticCode, out message))
            {
                result = Result(validationStatus, diagnosticCode, message, null);
                LogBounded(diagnosticCode + ":" + SafeProviderId(registration), message);
                return false;
            }

            // Everything from the frozen check to AddClaim happens under one lock, so two
            // registrations cannot both see an empty slot.
            lock (Sync)
            {
                // Checked only after validation, so a malformed registration sent after freezing
                // reports its validation error rather than RegistryFrozen.
                if (frozen)
                {
                    result = Result(DTIODroneWeaponRegistrationStatusV1.RegistryFrozen, "registry-frozen",
                        "DTIO weapon registry is frozen for the active process.", null);
                    LogBounded("registry-frozen:" + entry.ProviderId, result.Message);
                    return false;
                }

                List<DTIODroneWeaponRegistryEntryV1> builtInCandidates;
                // Refused only when the sole claim on this item is a built-in one. External ids
                // cannot start with "dtio.builtin.", so a type id clash with a built-in cannot
                // reach this point.
                if (ClaimsByModifierItemName.TryGetValue(entry.ModifierItemName, out builtInCandidates)
                    && builtInCandidates.Count == 1 && builtInCandidates[0].IsBuiltInReservation)
                {
                    result = Result(DTIODroneWeaponRegistrationStatusV1.InvalidRegistration, "reserved-built-in-identity",
                        "External providers cannot claim a built-in DTIO modifier item.", null);
                    LogBounded("reserved-built-in-identity:" + entry.ModifierItemName, result.Message);
                    return false;
                }

                // The fingerprint already covers provider, type and item; keying on provider and
                // type as well lets a repeat be matched in one lookup.
                string exactKey = entry.ProviderId + "\n" + entry.WeaponTypeId + "\n" + entry.Fingerprint;
                DTIODroneWeaponRegistryEntryV1 existing;
                // An identical repeat is not added again, so it cannot create a self-conflict; it
                // only reports the state of the earlier claim.
                if (ClaimsByProviderFingerprint.TryGetValue(exactKey, out existing))
                {
                    List<string> existingConflicts = GetConflictingProviderIds(existing);
                    // If the earlier claim has since been matched by another claimant, the repeat
                    // reports Conflict and returns false, but logs nothing.
                    if (HasClaimConflict(existing))
                    {
                        result = Result(DTIODroneWeaponRegistrationStatusV1.Conflict, "registration-conflict",
                            BuildConflictMessage(existing, existingConflicts), existingConflicts);
                        return false;
                    }
                    // Example: the same provider registers the same descriptor from the same
                    // assembly version twice with no rival; the second call returns true with
                    // AlreadyRegistered.
                    result = Result(DTIODroneWeaponRegistrationStatusV1.AlreadyRegistered, "already-registered",
                        "Equivalent DTIO weapon registration is already present.", null);
                    return true;
                }

                // The claim is recorded before the conflict check, so a losing claimant still
                // occupies its keys and disables the earlier claimant too.
                AddClaim(entry, exactKey);
                List<string> conflictingProviderIds = GetConflictingProviderIds(entry);
                // Example: provider A claims type "a.gun" with item "modX", then provider B claims
                // "b.gun" with "modX"; the "modX" list now has two entries, B gets Conflict
                // listing both ids, and A is now conflicting as well.
                if (HasClaimConflict(entry))
                {
                    result = Result(DTIODroneWeaponRegistrationStatusV1.Conflict, "registration-conflict",
                        BuildConflictMessage(entry, conflictingProviderIds), conflictingProviderIds);
                    LogBounded("registration-conflict:" + entry.WeaponTypeId + ":" + entry.ModifierItemName, result.Message);
                    return false;
                }

                result = Result(DTIODroneWeaponRegistrationStatusV1.Accepted, "accepted",
                    "DTIO weapon registration accepted.", null);
                return true;
            }
        }

        /// <summary>
        /// Status reflects all claims made by this provider, including rejected conflicting ones,
        /// since claims are never removed.
        /// </summary>
        internal static bool TryGetProviderStatus(string providerId, out DTIODroneWeaponProviderStatusV1 status)
        {
            status = null;
            if (string.IsNullOrEmpty(providerId))
            {
                return false;
            }
            lock (Sync)
            {
                int count = 0;
                int conflicts = 0;
                // Linear scan over every claim; a claim counts as conflicting if its type id or
                // item name is claimed more than once.
                for (int i = 0; i < Claims.Count; i++)
                {
                    DTIODroneWeaponRegistryEntryV1 claim = Claims[i];
                    if (string.Equals(claim.ProviderId, providerId, StringComparison.Ordinal))
                    {
                        count++;
                        if (HasClaimConflict(claim))
                        {
                            conflicts++;
                        }
                    }
                }
                if (count == 0)
                {
                    return false;
                }
                // Example: a provider with three claims, one of them sharing an item name with
                // another provider, gets Conflict with count 3 and conflicts 1.
                status = new DTIODroneWeaponProviderStatusV1(providerId,
                    conflicts > 0 ? DTIODroneWeaponRegistrationStatusV1.Conflict : DTIODroneWeaponRegistrationStatusV1.Accepted,
                    count, conflicts);
                return true;
            }
        }

        /// <summary>
        /// Idempotent: only the first call builds the frozen tables; later calls return at once.
        /// </summary>
        internal static void FreezeForWorld()
        {
            lock (Sync)
            {
                // Without this early return, a second call would rebuild the tables from claims
                // that cannot change once the registry is frozen.
                if (frozen)
                {
                    return;
                }
                FrozenByWeaponTypeId.Clear();
                FrozenByModifierItemName.Clear();
                // Built-in reservations are unique too and are copied in; TryResolveExternal
                // filters them out later.
                for (int i = 0; i < Claims.Count; i++)
                {
                    DTIODroneWeaponRegistryEntryV1 entry = Claims[i];
                    // Both keys must be unique; an entry that clashes on only one of them is still
                    // left out.
                    if (GetClaimCount(ClaimsByWeaponTypeId, entry.WeaponTypeId) == 1
                        && GetClaimCount(ClaimsByModifierItemName, entry.ModifierItemName) == 1)
                    {
                        FrozenByWeaponTypeId[entry.WeaponTypeId] = entry;
                        FrozenByModifierItemName[entry.ModifierItemName] = entry;
                    }
                }
                frozen = true;
            }
        }

        /// <summary>
        /// Both names must point to the same frozen entry, so a weapon type id paired with another
        /// provider's item name does not resolve.
        /// </summary>
        internal static bool TryResolveExternal(string weaponTypeId, string modifierItemName,
            out DTIODroneWeaponRegistryEntryV1 entry)
        {
            entry = null;
            if (string.IsNullOrEmpty(weaponTypeId) || string.IsNullOrEmpty(modifierItemName))
            {
                return false;
            }
            // Resolution freezes the registry if nothing has done so yet, so the first lookup
            // closes registration.
            FreezeForWorld();
            lock (Sync)
            {
                DTIODroneWeaponRegistryEntryV1 byType;
                DTIODroneWeaponRegistryEntryV1 byItem;
                // Example: type "a.gun" maps to entry E1 while item "modB" maps to E2; the
                // ReferenceEquals check fails and the result is false.
                if (!FrozenByWeaponTypeId.TryGetValue(weaponTypeId, out byType)
                    || !FrozenByModifierItemName.TryGetValue(modifierItemName, out byItem)
                    || !object.ReferenceEquals(byType, byItem)
                    || byType.IsBuiltInReservation
                    || byType.ProviderFactory == null)
                {
                    return false;
                }
                entry = byType;
                return true;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure; status and code stay
        /// InvalidRegistration unless the API or capability checks fail.
        /// </summary>
        private static bool TryCreateEntry(DTIODroneWeaponRegistrationV1 registration,
            out DTIODroneWeaponRegistryEntryV1 entry,
            out DTIODroneWeaponRegistrationStatusV1 status,
            out string diagnosticCode,
            out string message)
        {
            entry = null;
            // Defaults match the null-registration case, so the first early return needs no
            // assignments.
            status = DTIODroneWeaponRegistrationStatusV1.InvalidRegistration;
            diagnosticCode = "invalid-registration";
            message = "Registration is null.";
            if (registration == null)
            {
                return false;
            }
            if (registration.Descriptor == null)
            {
                message = "Weapon descriptor is required.";
                return false;
            }
            if (registration.ProviderFactory == null)
            {
                message = "Provider factory is required.";
                return false;
            }
            // "dtio.core" is the provider id of the built-in reservations and cannot be used
            // externally.
            if (!IsValidIdentifier(registration.ProviderId) || string.Equals(registration.ProviderId, "dtio.core", StringComparison.Ordinal))
            {
                message = "ProviderId is invalid or reserved.";
                return false;
            }
            // The "dtio.builtin." prefix is kept for built-in type ids, so external type ids never
            // collide with them.
            if (!IsValidIdentifier(registration.Descriptor.WeaponTypeId)
                || registration.Descriptor.WeaponTypeId.StartsWith("dtio.builtin.", StringComparison.Ordinal))
            {
                message = "WeaponTypeId is invalid or reserved.";
                return false;
            }
            if (!IsValidItemName(registration.Descriptor.ModifierItemName))
            {
                message = "ModifierItemName is invalid.";
                return false;
            }
            // Negative values and values above the current minor are both refused; right now only
            // 0 passes.
            if (registration.MinimumApiMinor < 0 || registration.MinimumApiMinor > DTIODroneWeaponApiV1.ApiMinor)
            {
                status = DTIODroneWeaponRegistrationStatusV1.IncompatibleApi;
                diagnosticCode = "incompatible-api";
                message = "Provider requires a newer DTIO weapon API minor version.";
                return false;
            }
            // Required flags must be supported by the API and also declared by the descriptor.
            // Example: requiring OneShot|BeamDelivery while the descriptor lacks BeamDelivery
            // fails the second test.
            if ((registration.RequiredCapabilities & ~DTIODroneWeaponApiV1.SupportedCapabilities) != 0
                || (((long)registration.RequiredCapabilities) & ~((long)registration.Descriptor.Capabilities)) != 0)
            {
                status = DTIODroneWeaponRegistrationStatusV1.IncompatibleCapabilities;
                diagnosticCode = "incompatible-capabilities";
                message = "Provider capabilities are unsupported or absent from the descriptor.";
                return false;
            }
            // On failure, IsValidDescriptor has already set the message, and status and code
            // remain InvalidRegistration.
            if (!IsValidDescriptor(registration.Descriptor, out message))
            {
                return false;
            }

            // Owner assembly name, version and factory type come from the factory object itself,
            // not from caller-supplied strings.
            Type factoryType = registration.ProviderFactory.GetType();
            System.Reflection.AssemblyName assemblyName = factoryType.Assembly.GetName();
            entry = new DTIODroneWeaponRegistryEntryV1
            {
                ProviderId = registration.ProviderId,
                WeaponTypeId = registration.Descriptor.WeaponTypeId,
                ModifierItemName = registration.Descriptor.ModifierItemName,
                OwnerAssemblyName = assemblyName.Name ?? string.Empty,
                OwnerAssemblyVersion = assemblyName.Version != null ? assemblyName.Version.ToString() : string.Empty,
                FactoryTypeName = factoryType.FullName ?? factoryType.Name,
                IsBuiltInReservation = false,
                Descriptor = registration.Descriptor,
                ProviderFactory = registration.ProviderFactory
            };
            // The fingerprint needs the assembly fields filled in above, so it is computed last.
            entry.Fingerprint = BuildFingerprint(registration, entry);
            return true;
        }

        /// <summary>
        /// Checks the descriptor's internal consistency; it runs only after the identifier, item
        /// name, API and capability checks have passed.
        /// </summary>
        private static bool IsValidDescriptor(DTIODroneWeaponDescriptorV1 descriptor, out string message)
        {
            message = string.Empty;
            // DirectLine is the only authorization kind accepted in v1.
            if (descriptor.AuthorizationKind != DTIODroneWeaponAuthorizationKindV1.DirectLine)
            {
                message = "AuthorizationKind is not supported by ABI v1.";
                return false;
            }
            DTIODroneWeaponCapabilitiesV1 requiredDeliveryCapability;
            // Maps each delivery family to the capability flag it needs; Beam and ContinuousBeam
            // share BeamDelivery, and an undefined enum value is refused.
            switch (descriptor.DeliveryFamily)
            {
                case DTIODroneWeaponDeliveryFamilyV1.Hitscan:
                    requiredDeliveryCapability = DTIODroneWeaponCapabilitiesV1.HitscanDelivery; break;
                case DTIODroneWeaponDeliveryFamilyV1.Projectile:
                    requiredDeliveryCapability = DTIODroneWeaponCapabilitiesV1.ProjectileDelivery; break;
                case DTIODroneWeaponDeliveryFamilyV1.Beam:
                case DTIODroneWeaponDeliveryFamilyV1.ContinuousBeam:
                    requiredDeliveryCapability = DTIODroneWeaponCapabilitiesV1.BeamDelivery; break;
                default:
                    message = "DeliveryFamily is invalid.";
                    return false;
            }
            // The descriptor must declare its family's delivery flag and nothing outside
            // SupportedCapabilities.
            if ((descriptor.Capabilities & requiredDeliveryCapability) == 0
                || (descriptor.Capabilities & ~DTIODroneWeaponApiV1.SupportedCapabilities) != 0)
            {
                message = "Descriptor delivery capabilities are inconsistent.";
                return false;
            }
            // ContinuousBeam additionally needs ContinuousSession; plain Beam does not.
            if (descriptor.DeliveryFamily == DTIODroneWeaponDeliveryFamilyV1.ContinuousBeam
                && (descriptor.Capabilities & DTIODroneWeaponCapabilitiesV1.ContinuousSession) == 0)
            {
                message = "ContinuousBeam requires ContinuousSession.";
                return false;
            }
            // Cost must lie in 1..1000 and the ExactAmmoCost flag must be set, so every accepted
            // descriptor declares that flag.
            if (descriptor.ExactAmmoCost < 1 || descriptor.ExactAmmoCost > MaximumExactAmmoCost
                || (descriptor.Capabilities & DTIODroneWeaponCapabilitiesV1.ExactAmmoCost) == 0)
            {
                message = "ExactAmmoCost is invalid or not declared as a capability.";
                return false;
            }
            if (descriptor.TacticalAmmoReferenceCapacity < 0)
            {
                message = "TacticalAmmoReferenceCapacity cannot be negative.";
                return false;
            }
            // A null or empty list is refused, and so is one with more than 64 entries.
            if (descriptor.CompatibleAmmoItems == null || descriptor.CompatibleAmmoItems.Count == 0
                || descriptor.CompatibleAmmoItems.Count > MaximumAmmoItems)
            {
                message = "CompatibleAmmoItems must contain 1..64 exact item names.";
                return false;
            }
            // Ordinal duplicate check: "ammoA" twice is refused, but "ammoA" and "AmmoA" are both
            // allowed.
            HashSet<string> ammoNames = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < descriptor.CompatibleAmmoItems.Count; i++)
            {
                string ammoName = descriptor.CompatibleAmmoItems[i];
                if (!IsValidItemName(ammoName) || !ammoNames.Add(ammoName))
                {
                    message = "CompatibleAmmoItems contains an invalid or duplicate item name.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Length 1..160, letters, digits, '.', '_' or '-'.
        /// </summary>
        private static bool IsValidIdentifier(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > MaximumIdentifierLength)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII.
                bool valid = char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-';
                if (!valid)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Length 1..256 with no whitespace or control characters; other punctuation is allowed.
        /// </summary>
        private static bool IsValidItemName(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > MaximumItemNameLength)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                // Rejecting whitespace also rules out leading or trailing spaces that would make
                // visually equal names differ.
                if (char.IsWhiteSpace(value[i]) || char.IsControl(value[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Hashes every registration field that defines behaviour, plus the owner assembly
        /// identity; changing any of them, even the assembly version, gives a new fingerprint and
        /// so a new, conflicting claim on the same type id.
        /// </summary>
        private static string BuildFingerprint(DTIODroneWeaponRegistrationV1 registration, DTIODroneWeaponRegistryEntryV1 entry)
        {
            // Starts with a capacity of 512 characters; the builder grows if the fields need more.
            System.Text.StringBuilder canonical = new System.Text.StringBuilder(512);
            AppendCanonical(canonical, registration.ProviderId);
            AppendCanonical(canonical, registration.MinimumApiMinor.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendCanonical(canonical, ((long)registration.RequiredCapabilities).ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendCanonical(canonical, entry.WeaponTypeId);
            AppendCanonical(canonical, entry.ModifierItemName);
            AppendCanonical(canonical, ((byte)registration.Descriptor.DeliveryFamily).ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendCanonical(canonical, ((byte)registration.Descriptor.AuthorizationKind).ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendCanonical(canonical, ((long)registration.Descriptor.Capabilities).ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendCanonical(canonical, registration.Descriptor.ExactAmmoCost.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendCanonical(canonical, registration.Descriptor.TacticalAmmoReferenceCapacity.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendCanonical(canonical, registration.Descriptor.HudAmmoIcon);
            // Ammo names are hashed in list order, so reordering the same names changes the
            // fingerprint.
            for (int i = 0; i < registration.Descriptor.CompatibleAmmoItems.Count; i++)
            {
                AppendCanonical(canonical, registration.Descriptor.CompatibleAmmoItems[i]);
            }
            // Built from the factory's assembly, so the same descriptor loaded from a different
            // build counts as different.
            AppendCanonical(canonical, entry.OwnerAssemblyName);
            AppendCanonical(canonical, entry.OwnerAssemblyVersion);
            AppendCanonical(canonical, entry.FactoryTypeName);

            // SHA-256 over the UTF-8 bytes of the canonical string.
            using (SHA256 hash = SHA256.Create())
            {
                byte[] bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString()));
                // BitConverter yields dash-separated uppercase hex; removing the dashes leaves 64
                // hex characters for the 32-byte hash.
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Each field is written as its length, a colon, the value and a bar, so field boundaries
        /// cannot shift between fields.
        /// </summary>
        private static void AppendCanonical(System.Text.StringBuilder builder, string value)
        {
            string safeValue = value ?? string.Empty;
            // Example: fields "ab","c" give "2:ab|1:c|" and fields "a","bc" give "1:a|2:bc|", so
            // they differ; a null value is written as "0:|", the same as an empty string.
            builder.Append(safeValue.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(safeValue).Append('|');
        }

        /// <summary>
        /// Built-in entries use a synthetic fingerprint instead of a hash and have no factory or
        /// descriptor.
        /// </summary>
        private static void AddBuiltInReservation(string weaponTypeId, string modifierItemName)
        {
            DTIODroneWeaponRegistryEntryV1 entry = new DTIODroneWeaponRegistryEntryV1
            {
                ProviderId = "dtio.core",
                WeaponTypeId = weaponTypeId,
                ModifierItemName = modifierItemName,
                OwnerAssemblyName = "DroneTurretInteractionOverhaul",
                OwnerAssemblyVersion = string.Empty,
                FactoryTypeName = string.Empty,
                Fingerprint = "builtin:" + weaponTypeId,
                IsBuiltInReservation = true
            };
            // Uses the same key layout as TryRegister, provider, type and fingerprint joined with
            // newlines.
            AddClaim(entry, "dtio.core\n" + weaponTypeId + "\n" + entry.Fingerprint);
        }

        /// <summary>
        /// Writes one entry to all four claim structures; callers hold Sync, apart from the static
        /// constructor, which runs before any other access.
        /// </summary>
        private static void AddClaim(DTIODroneWeaponRegistryEntryV1 entry, string providerFingerprintKey)
        {
            Claims.Add(entry);
            AddToClaims(ClaimsByWeaponTypeId, entry.WeaponTypeId, entry);
            AddToClaims(ClaimsByModifierItemName, entry.ModifierItemName, entry);
            // Assignment, not Add, so an existing key is overwritten; TryRegister checks this key
            // before calling.
            ClaimsByProviderFingerprint[providerFingerprintKey] = entry;
        }

        /// <summary>
        /// Creates the per-key list on first use, then appends; duplicates in one list are what
        /// HasClaimConflict detects.
        /// </summary>
        private static void AddToClaims(Dictionary<string, List<DTIODroneWeaponRegistryEntryV1>> claims,
            string key, DTIODroneWeaponRegistryEntryV1 entry)
        {
            List<DTIODroneWeaponRegistryEntryV1> list;
            if (!claims.TryGetValue(key, out list))
            {
                list = new List<DTIODroneWeaponRegistryEntryV1>();
                claims[key] = list;
            }
            list.Add(entry);
        }

        /// <summary>
        /// Returns 0 for a key that was never claimed.
        /// </summary>
        private static int GetClaimCount(Dictionary<string, List<DTIODroneWeaponRegistryEntryV1>> claims, string key)
        {
            List<DTIODroneWeaponRegistryEntryV1> list;
            return claims.TryGetValue(key, out list) ? list.Count : 0;
        }

        /// <summary>
        /// Collects providers that share either the type id or the item name, including the entry's
        /// own provider, deduplicated and sorted ordinally so the message is stable.
        /// </summary>
        private static List<string> GetConflictingProviderIds(DTIODroneWeaponRegistryEntryV1 entry)
        {
            HashSet<string> providers = new HashSet<string>(StringComparer.Ordinal);
            List<DTIODroneWeaponRegistryEntryV1> typeClaims;
            if (ClaimsByWeaponTypeId.TryGetValue(entry.WeaponTypeId, out typeClaims))
            {
                AddProviders(typeClaims, providers);
            }
            List<DTIODroneWeaponRegistryEntryV1> itemClaims;
            if (ClaimsByModifierItemName.TryGetValue(entry.ModifierItemName, out itemClaims))
            {
                AddProviders(itemClaims, providers);
            }
            // Copies the set into a list so it can be sorted; HashSet order is undefined.
            List<string> providerList = new List<string>(providers);
            providerList.Sort(StringComparer.Ordinal);
            return providerList;
        }

        /// <summary>
        /// True when either key has more than one claim, whether the other claim comes from another
        /// provider or from the same provider with a different fingerprint.
        /// </summary>
        private static bool HasClaimConflict(DTIODroneWeaponRegistryEntryV1 entry)
        {
            return GetClaimCount(ClaimsByWeaponTypeId, entry.WeaponTypeId) > 1
                || GetClaimCount(ClaimsByModifierItemName, entry.ModifierItemName) > 1;
        }

        /// <summary>
        /// Adds each entry's provider id to the set; the set drops repeats, so a provider listed
        /// under both keys appears once.
        /// </summary>
        private static void AddProviders(IList<DTIODroneWeaponRegistryEntryV1> entries, ISet<string> providers)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                providers.Add(entries[i].ProviderId);
            }
        }

        /// <summary>
        /// Names the contested type id and item name and lists the providers in the order they were
        /// passed in.
        /// </summary>
        private static string BuildConflictMessage(DTIODroneWeaponRegistryEntryV1 entry, IList<string> providers)
        {
            return "Conflicting DTIO weapon registration id=" + entry.WeaponTypeId
                + " item=" + entry.ModifierItemName + " providers=" + string.Join(",", new List<string>(providers).ToArray())
                + ". No claimant will be selected.";
        }

        /// <summary>
        /// Small factory so every exit of TryRegister builds its result the same way.
        /// </summary>
        private static DTIODroneWeaponRegistrationResultV1 Result(DTIODroneWeaponRegistrationStatusV1 status,
            string code, string message, IList<string> conflicts)
        {
            return new DTIODroneWeaponRegistrationResultV1(status, code, message, conflicts);
        }

        /// <summary>
        /// Gives a printable key part when the registration itself is null; a null ProviderId just
        /// adds nothing after the colon.
        /// </summary>
        private static string SafeProviderId(DTIODroneWeaponRegistrationV1 registration)
        {
            return registration == null ? "null" : registration.ProviderId;
        }

        /// <summary>
        /// Logs a message only the first time its key is seen; the set check is done under Sync,
        /// the write itself outside the lock.
        /// </summary>
        private static void LogBounded(string key, string message)
        {
            bool firstTime;
            lock (Sync)
            {
                // HashSet.Add returns false for a key already present, which suppresses repeat
                // logging; a null key shares the empty-string slot.
                firstTime = LoggedDiagnosticKeys.Add(key ?? string.Empty);
            }
            if (firstTime)
            {
                // Any exception thrown by logging is swallowed, so a logging failure never changes
                // the registration result.
                try { Log.Warning("[DTIO WeaponAPI v1] " + (message ?? string.Empty)); } catch { }
            }
        }
    }
}
