/*
 * Runs the drone medic logic on both server and client. It tracks which player each drone may heal
 * through expiring authorization tokens and per-target claims. It queues manual heal requests from
 * local or network callers and decides whether a heal-beam fire uses a custom treatment item or
 * falls back to vanilla healing. Confirmed player hits are reviewed a few seconds later and become
 * short-lived activity categories that pick combat protocols. The server works out each owner's
 * fleet cooldown and sends it as a projection package, which the client shows through the vanilla
 * cooldown buff and CVars refreshed from OnGameUpdate. Register must run first to hook the update
 * and shutdown events and map both net packages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneMedicRuntime
    {
        /// <summary>
        /// Preferred slot in NetPackageManager.PackageMappings for the heal request package;
        /// EnsurePackageRegistered uses it only when it is in range and empty, otherwise it takes
        /// the highest free slot.
        /// </summary>
        public const int PreferredPackageId = 32061;
        /// <summary>
        /// Preferred mapping slot for the cooldown projection package, with the same fallback rule
        /// as PreferredPackageId.
        /// </summary>
        public const int PreferredCooldownProjectionPackageId = 32072;
        /// <summary>
        /// Custom treatment item class names. Bag lookups, CountHealingItems and
        /// GetTreatmentPresentation all match them by exact ordinal comparison.
        /// </summary>
        public const string TraumaNanogelItemName = "itemDTIODroneTraumaNanogel";
        public const string OsteoFoamItemName = "itemDTIODroneOsteoFoam";
        public const string SeptiPurgeItemName = "itemDTIODroneSeptiPurge";
        public const string PanaceaItemName = "itemDTIODronePanacea";
        public const string CombatStimItemName = "itemDTIODroneCombatStim";
        public const string BallisticSerumItemName = "itemDTIODroneBallisticSerum";
        public const string KineticSerumItemName = "itemDTIODroneKineticSerum";
        public const string IndustrialCatalystItemName = "itemDTIODroneIndustrialCatalyst";
        /// <summary>
        /// Protocol buffs added to the target after a protocol treatment fires. Protocol selection
        /// skips a protocol whose buff the target already carries, so it is not applied again while
        /// active.
        /// </summary>
        public const string CombatStimBuffName = "buffDTIODroneCombatStim";
        public const string BallisticSerumBuffName = "buffDTIODroneBallisticSerum";
        public const string KineticSerumBuffName = "buffDTIODroneKineticSerum";
        public const string IndustrialCatalystBuffName = "buffDTIODroneIndustrialCatalyst";
        /// <summary>
        /// Signal buffs read from the target during selection: the running signal selects the
        /// kinetic serum, and the industrial signal selects the industrial catalyst ahead of any
        /// recorded combat activity.
        /// </summary>
        public const string RunningSignalBuffName = "buffDTIODroneRunningActivitySignal";
        public const string IndustrialActivitySignalBuffName = "buffDTIODroneIndustrialActivitySignal";
        /// <summary>
        /// Keys under which the two package types are added to NetPackageManager.knownPackageTypes
        /// before any id mapping is attempted.
        /// </summary>
        private const string PackageTypeName = "NetPackageDTIODroneHealRequest";
        private const string CooldownProjectionPackageTypeName = "NetPackageDTIODroneMedicCooldownProjection";
        /// <summary>
        /// Vanilla cooldown buff. The server keeps it off a target during a suppressed heal fire,
        /// and the client adds it to the local owner to show the fleet cooldown projection.
        /// </summary>
        private const string HealCooldownBuffName = "buffJunkDroneHealCooldownEffect";
        /// <summary>
        /// Both CVars receive the same rounded-up remaining seconds in
        /// UpdateClientCooldownProjection, so the cooldown buff shows the projected time.
        /// </summary>
        private const string HealCooldownDurationCVar = "$DroneHealCooldownDuration";
        private const string HealCooldownDisplayCVar = ".DroneHealCooldownDisplay";
        /// <summary>
        /// Seconds of Time.realtimeSinceStartup between client CVar refreshes while a projection is
        /// active.
        /// </summary>
        private const float ClientCooldownRefreshInterval = 0.2f;
        /// <summary>
        /// Game-time seconds between server republications for an owner whose fleet is still
        /// cooling down.
        /// </summary>
        private const float ServerCooldownProjectionHeartbeat = 1f;
        /// <summary>
        /// Lifetime of a queued manual request in game seconds. TryPrepareGunTaskHeal also passes
        /// it as the search value to GetNearestHealTargetInRange for automatic targets.
        /// </summary>
        private const float ManualRequestLifetime = 15f;
        /// <summary>
        /// Lifetime shared by authorization tokens and heal-target claims. Each renewal of one also
        /// renews the other, so a claim lasts as long as the token that holds it.
        /// </summary>
        private const float AuthorizedHealLifetime = 20f;
        /// <summary>
        /// How long a stored melee or ranged classification stays usable for T5 protocol selection.
        /// </summary>
        private const float RecentActivityLifetime = 8f;
        /// <summary>
        /// Delay between a damaging hit and the review that checks for post-hit combat evidence and
        /// the item then held.
        /// </summary>
        private const float CombatReviewDelay = 3f;
        /// <summary>
        /// Sound group that is actually played or reported once a marked treatment sound name has
        /// been intercepted.
        /// </summary>
        private const string TreatmentSoundGroup = "drone_healeffect";
        /// <summary>
        /// Prefix of the pseudo sound name that carries a pitch shift from
        /// PlayCustomTreatmentEffects to the two intercept methods.
        /// </summary>
        private const string TreatmentSoundMarkerPrefix = "dtio_treatment_pitch:";

        /// <summary>
        /// Particle ids compared in ApplyTreatmentParticleTint so that only heal beam and heal
        /// player effects are recoloured.
        /// </summary>
        private static readonly int HealBeamParticleId = ParticleEffect.ToId("drone_heal_beam");
        private static readonly int HealPlayerParticleId = ParticleEffect.ToId("drone_heal_player");
        /// <summary>
        /// Buffs that count as treatable trauma for the Trauma Nanogel. Abrasion is skipped when
        /// its treated buff is also present.
        /// </summary>
        private static readonly string[] TraumaBuffNames = new string[]
        {
            "buffInjuryBleeding",
            "buffInjuryAbrasion",
            "buffLaceration",
            "buffLegSprained",
            "buffArmSprained",
            "buffInjuryConcussion",
            "buffInternalBleeding"
        };
        /// <summary>
        /// Buffs that make a target a Panacea candidate. Any single match is enough, but the drone
        /// must also pass the battery check in HasPanaceaEnergy.
        /// </summary>
        private static readonly string[] PanaceaConditionBuffNames = new string[]
        {
            "buffRadiation01",
            "buffRadiation03",
            "buffRadiationPool",
            "buffTwitchRadiation",
            "buffIsOnFire",
            "buffInjuryBleeding",
            "buffFatigued",
            "buffDysentery01Untreated",
            "buffDysentery01UntreatedDiarrhea"
        };

        /// <summary>
        /// Set once by Register, so repeated calls do not add the event handlers twice.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Cached mapping results. EnsureNetPackageRegistered rewrites them on each call, and a
        /// true value makes later checks return early.
        /// </summary>
        private static bool registeredNetPackage;
        private static bool registeredCooldownProjectionPackage;
        /// <summary>
        /// Last issued authorization token. It wraps back to 1, so 0 is never issued and always
        /// means failure.
        /// </summary>
        private static int nextAuthorizationToken;
        /// <summary>
        /// Keyed by drone entity id. A drone holds at most one pending manual request, and a newer
        /// request overwrites the older one.
        /// </summary>
        private static readonly Dictionary<int, ManualHealRequest> ManualRequests = new Dictionary<int, ManualHealRequest>();
        /// <summary>
        /// Drone entity id to token to authorization. A drone's inner map is removed as soon as it
        /// becomes empty, so an existing entry always holds at least one token.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, AuthorizedHealTarget>> AuthorizedHealTargets =
            new Dictionary<int, Dictionary<int, AuthorizedHealTarget>>();
        /// <summary>
        /// Keyed by target entity id, so at most one drone holds a live claim on a given player at
        /// a time.
        /// </summary>
        private static readonly Dictionary<int, HealTargetClaim> HealTargetClaims = new Dictionary<int, HealTargetClaim>();
        /// <summary>
        /// Scratch list for expired tokens so that removals happen after the dictionary enumeration
        /// has finished.
        /// </summary>
        private static readonly List<int> ExpiredAuthorizationTokens = new List<int>();
        /// <summary>
        /// Keyed by player entity id. Each entry is written by StoreActivity and read by
        /// TrySelectT5Protocol until it expires.
        /// </summary>
        private static readonly Dictionary<int, RecentMedicalActivity> RecentActivities = new Dictionary<int, RecentMedicalActivity>();
        /// <summary>
        /// Keyed by attacker entity id. A player has at most one pending review, and it keeps its
        /// original ReviewAt while later hits update only its target.
        /// </summary>
        private static readonly Dictionary<int, PendingCombatActivity> PendingCombatActivities = new Dictionary<int, PendingCombatActivity>();
        private static readonly List<int> PendingCombatReviewBuffer = new List<int>();
        /// <summary>
        /// Tags tested in ClassifyActivity in the order tool, ranged, melee.
        /// </summary>
        private static readonly FastTags<TagGroup.Global> ToolItemTag = FastTags<TagGroup.Global>.Parse("tool");
        private static readonly FastTags<TagGroup.Global> RangedItemTag = FastTags<TagGroup.Global>.Parse("ranged");
        private static readonly FastTags<TagGroup.Global> MeleeItemTag = FastTags<TagGroup.Global>.Parse("melee");
        /// <summary>
        /// Client projection state covers one owner at a time. The deadline uses
        /// realtimeSinceStartup, so it follows wall time rather than scaled game time.
        /// </summary>
        private static bool clientCooldownProjectionActive;
        private static int clientCooldownProjectionOwnerId = -1;
        private static float clientCooldownProjectionDeadline;
        private static float nextClientCooldownRefreshAt;
        /// <summary>
        /// Server projection state: owners whose fleet is still cooling, and the next game time
        /// each should be republished.
        /// </summary>
        private static readonly HashSet<int> ServerCooldownProjectionOwners = new HashSet<int>();
        private static readonly Dictionary<int, float> NextServerCooldownProjectionAt = new Dictionary<int, float>();
        private static readonly List<int> CooldownProjectionOwnerBuffer = new List<int>();
        /// <summary>
        /// Earliest game time at which UpdateServerCooldownProjections scans owners again; 0 means
        /// no scan is scheduled.
        /// </summary>
        private static float nextServerCooldownProjectionScanAt;
        /// <summary>
        /// Earliest ReviewAt among pending combat entries; 0 means none is recorded and the next
        /// update scans everything.
        /// </summary>
        private static float nextPendingCombatReviewAt;

        /// <summary>
        /// Per-thread flag, true only between BeginHealFireCooldownBuffSuppression and the matching
        /// End call.
        /// </summary>
        [ThreadStatic]
        private static bool suppressVanillaHealCooldownBuff;

        /// <summary>
        /// Stores the drone entity id plus 1, so 0 means no drone and a drone whose id is 0 can
        /// still be marked.
        /// </summary>
        [ThreadStatic]
        private static int forcedVanillaFallbackDroneToken;

        /// <summary>
        /// Captured before a hit resolves. CompleteConfirmedCombatHit compares TargetHealthBefore
        /// with the target's health afterwards to see whether damage landed.
        /// </summary>
        internal struct ConfirmedCombatHitState
        {
            internal bool IsValid;
            internal int AttackerEntityId;
            internal int TargetEntityId;
            internal EntityAlive Target;
            internal int TargetHealthBefore;
        }

        /// <summary>
        /// A class rather than a struct, so BeginAuthorizedHealTarget can extend ExpiresAt in place
        /// while enumerating the dictionary.
        /// </summary>
        private sealed class AuthorizedHealTarget
        {
            public int TargetEntityId;
            public float ExpiresAt;
            public string Source;
        }

        /// <summary>
        /// Records which drone holds a target and until when. Claims are renewed alongside tokens
        /// and released when no token for that target remains.
        /// </summary>
        private sealed class HealTargetClaim
        {
            public int DroneEntityId;
            public float ExpiresAt;
        }

        /// <summary>
        /// Before and after values taken around a heal fire. LogHealFire compares them;
        /// CaptureHealSnapshot does not set the two trailing flags.
        /// </summary>
        public struct HealSnapshot
        {
            public int DroneEntityId;
            public int TargetEntityId;
            public int Health;
            public float MedicalRegeneration;
            public bool HasProcessConsumables;
            public bool HasHealHealth;
            public int HealingItems;
            public bool CooldownProjectionCommitted;
            public bool CooldownBuffSuppressionStarted;
        }

        /// <summary>
        /// Holds a drone's creationTime while BeginHealWeaponEquip has it set to zero, so
        /// EndHealWeaponEquip can restore it.
        /// </summary>
        public struct HealWeaponEquipState
        {
            public EntityDrone Drone;
            public float CreationTime;
        }

        private struct ManualHealRequest
        {
            public int TargetEntityId;
            public int RequesterEntityId;
            public float ExpiresAt;
            public string Source;
        }

        /// <summary>
        /// Category of the item a player holds. Only Melee and Ranged are ever stored as recent
        /// activity.
        /// </summary>
        internal enum MedicalActivityCategory : byte
        {
            None,
            Tool,
            Melee,
            Ranged
        }

        private struct PendingCombatActivity
        {
            public int TargetEntityId;
            public float ReviewAt;
        }

        private struct RecentMedicalActivity
        {
            public MedicalActivityCategory Category;
            public float ExpiresAt;
        }

        /// <summary>
        /// Safe to call more than once. Package mapping runs before the handlers are hooked, so the
        /// log line reports the outcome of both registrations.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            EnsureNetPackageRegistered();
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Medic("register", "requestPackageRegistered=" + registeredNetPackage
                + " cooldownProjectionPackageRegistered=" + registeredCooldownProjectionPackage);
        }

        /// <summary>
        /// Captures a hit only on the server, only for harmful attack modes with ownedEntityId -1,
        /// and only when a player strikes another living entity. If any check fails or an exception
        /// occurs, it returns the default state, whose IsValid is false, and the caller must still
        /// pass that state to CompleteConfirmedCombatHit.
        /// </summary>
        internal static ConfirmedCombatHitState BeginConfirmedCombatHit(
            WorldRayHitInfo hitInfo,
            int attackerEntityId,
            ItemActionAttack.EnumAttackMode attackMode,
            int ownedEntityId)
        {
            ConfirmedCombatHitState state = default;
            try
            {
                ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
                if (!DTIOEnvironment.RuntimeEnabled
                    || connectionManager == null
                    || !connectionManager.IsServer
                    || attackMode == ItemActionAttack.EnumAttackMode.RealNoHarm
                    || ownedEntityId != -1
                    || hitInfo == null
                    || GameManager.Instance == null
                    || GameManager.Instance.World == null)
                {
                    return state;
                }

                EntityPlayer attacker = GameManager.Instance.World.GetEntity(attackerEntityId) as EntityPlayer;
                EntityAlive target = ItemActionAttack.GetEntityFromHit(hitInfo) as EntityAlive;
                // Excludes self-hits and targets that were already dead before the hit.
                if (attacker == null || target == null || target == attacker || target.IsDead())
                {
                    return state;
                }

                state.IsValid = true;
                state.AttackerEntityId = attacker.entityId;
                state.TargetEntityId = target.entityId;
                state.Target = target;
                state.TargetHealthBefore = target.Health;
            }
            catch (Exception exception)
            {
                DTIOLog.Medic("combat-hit-capture-failed", "error=" + exception.Message);
            }

            return state;
        }

        /// <summary>
        /// Queues activity only when health actually dropped. For example, 100 before and 85 after
        /// gives 15, which is queued; 100 before and 100 after gives 0, which is ignored.
        /// Exceptions are logged and swallowed so hit processing continues.
        /// </summary>
        internal static void CompleteConfirmedCombatHit(ConfirmedCombatHitState state)
        {
            try
            {
                if (!state.IsValid || state.Target == null || state.TargetHealthBefore - state.Target.Health <= 0)
                {
                    return;
                }

                QueueCombatActivity(state.AttackerEntityId, state.TargetEntityId);
            }
            catch (Exception exception)
            {
                DTIOLog.Medic("combat-hit-resolve-failed", "error=" + exception.Message);
            }
        }

        /// <summary>
        /// While a review is still pending, a new hit only retargets it. For example, a hit at t=10
        /// sets ReviewAt to 13, and a hit at t=12 keeps 13 but records the new target. Once
        /// ReviewAt has passed but before the review has run, a new hit starts a fresh 3-second
        /// window.
        /// </summary>
        private static void QueueCombatActivity(int playerEntityId, int targetEntityId)
        {
            if (PendingCombatActivities.TryGetValue(playerEntityId, out PendingCombatActivity existing)
                && Time.time < existing.ReviewAt)
            {
                existing.TargetEntityId = targetEntityId;
                PendingCombatActivities[playerEntityId] = existing;
                return;
            }

            PendingCombatActivities[playerEntityId] = new PendingCombatActivity
            {
                TargetEntityId = targetEntityId,
                ReviewAt = Time.time + CombatReviewDelay
            };
            // Keeps the shared schedule at the earliest due time, so the update gate never skips
            // an entry that is due sooner.
            if (nextPendingCombatReviewAt <= 0f
                || PendingCombatActivities[playerEntityId].ReviewAt < nextPendingCombatReviewAt)
            {
                nextPendingCombatReviewAt = PendingCombatActivities[playerEntityId].ReviewAt;
            }
        }

        /// <summary>
        /// Gated by nextPendingCombatReviewAt, so most frames return early. The first pass collects
        /// due players and recomputes the earliest time among entries not yet due. The second pass
        /// reviews the due players after the enumeration ends, because the dictionary is modified
        /// during the review.
        /// </summary>
        private static void UpdatePendingCombatActivities()
        {
            if (PendingCombatActivities.Count == 0)
            {
                nextPendingCombatReviewAt = 0f;
                return;
            }

            float now = Time.time;
            if (nextPendingCombatReviewAt > 0f && now < nextPendingCombatReviewAt)
            {
                return;
            }

            // A null world makes every due entry fail the player lookup below, so those entries
            // are dropped without storing any activity.
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            PendingCombatReviewBuffer.Clear();
            nextPendingCombatReviewAt = 0f;
            foreach (KeyValuePair<int, PendingCombatActivity> entry in PendingCombatActivities)
            {
                if (now >= entry.Value.ReviewAt)
                {
                    PendingCombatReviewBuffer.Add(entry.Key);
                    continue;
                }

                if (nextPendingCombatReviewAt <= 0f || entry.Value.ReviewAt < nextPendingCombatReviewAt)
                {
                    nextPendingCombatReviewAt = entry.Value.ReviewAt;
                }
            }

            for (int i = 0; i < PendingCombatReviewBuffer.Count; i++)
            {
                int playerEntityId = PendingCombatReviewBuffer[i];
                if (!PendingCombatActivities.TryGetValue(playerEntityId, out PendingCombatActivity pending))
                {
                    continue;
                }

                // Removed before the checks, so each due entry is reviewed exactly once whatever
                // the outcome.
                PendingCombatActivities.Remove(playerEntityId);
                EntityPlayer player = world != null ? world.GetEntity(playerEntityId) as EntityPlayer : null;
                // HasPostHitCombatEvidence decides whether the hit led to continued combat;
                // without that evidence, nothing is stored.
                if (player == null
                    || player.IsDead()
                    || !DTIOTacticalProximityObservationRuntime.HasPostHitCombatEvidence(
                        world,
                        player,
                        pending.TargetEntityId))
                {
                    continue;
                }

                // Classified from the item held at review time, not at hit time. Tool and None
                // results are discarded.
                MedicalActivityCategory category = ClassifyCurrentHeldActivity(player);
                if (category == MedicalActivityCategory.Melee || category == MedicalActivityCategory.Ranged)
                {
                    StoreActivity(playerEntityId, category);
                }
            }
        }

        private static MedicalActivityCategory ClassifyCurrentHeldActivity(EntityPlayer player)
        {
            ItemClass item = player != null && player.inventory != null ? player.inventory.holdingItem : null;
            return ClassifyActivity(item);
        }

        private static void StoreActivity(int playerEntityId, MedicalActivityCategory category)
        {
            RecentActivities[playerEntityId] = new RecentMedicalActivity
            {
                Category = category,
                ExpiresAt = Time.time + RecentActivityLifetime
            };
        }

        /// <summary>
        /// Test order decides mixed tags: an item tagged both tool and ranged counts as Tool, and
        /// one tagged both ranged and melee counts as Ranged.
        /// </summary>
        private static MedicalActivityCategory ClassifyActivity(ItemClass item)
        {
            if (item == null)
            {
                return MedicalActivityCategory.None;
            }

            if (item.ItemTags.Test_AnySet(ToolItemTag))
            {
                return MedicalActivityCategory.Tool;
            }

            if (item.ItemTags.Test_AnySet(RangedItemTag))
            {
                return MedicalActivityCategory.Ranged;
            }

            if (item.ItemTags.Test_AnySet(MeleeItemTag))
            {
                return MedicalActivityCategory.Melee;
            }

            return MedicalActivityCategory.None;
        }

        /// <summary>
        /// True while the drone has an unexpired manual request, or an unexpired authorization
        /// whose source is local-server or net-request. Reading the request also prunes it when
        /// expired. Expired authorizations are only skipped here; IsAuthorizedHealTarget is what
        /// removes them.
        /// </summary>
        public static bool IsManualHealPriorityActive(EntityDrone drone)
        {
            if (drone == null)
            {
                return false;
            }

            if (TryGetManualHealRequest(drone, out ManualHealRequest request))
            {
                return true;
            }

            if (!AuthorizedHealTargets.TryGetValue(drone.entityId, out Dictionary<int, AuthorizedHealTarget> targets))
            {
                return false;
            }

            foreach (AuthorizedHealTarget target in targets.Values)
            {
                if (Time.time <= target.ExpiresAt && IsManualHealSource(target.Source))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a positive token on success and 0 when the target is ineligible, does not need
        /// healing, or is claimed by another drone. An existing authorization with the same target
        /// and the same source is reused and extended. A different source for the same target gets
        /// its own token, and the shared claim stays until all of those tokens are gone.
        /// </summary>
        public static int BeginAuthorizedHealTarget(EntityDrone drone, EntityAlive target, string source)
        {
            if (!CanStartHealTarget(drone, target)
                || !TryAcquireHealTargetClaim(drone, target))
            {
                return 0;
            }

            if (!AuthorizedHealTargets.TryGetValue(drone.entityId, out Dictionary<int, AuthorizedHealTarget> targets))
            {
                targets = new Dictionary<int, AuthorizedHealTarget>();
                AuthorizedHealTargets[drone.entityId] = targets;
            }

            // A null source is stored as "none", so later ordinal comparisons and logs always see
            // a string.
            string safeSource = source ?? "none";
            foreach (KeyValuePair<int, AuthorizedHealTarget> entry in targets)
            {
                AuthorizedHealTarget existing = entry.Value;
                if (existing.TargetEntityId == target.entityId
                    && string.Equals(existing.Source, safeSource, StringComparison.Ordinal))
                {
                    existing.ExpiresAt = Time.time + AuthorizedHealLifetime;
                    RenewHealTargetClaim(drone, target);
                    return entry.Key;
                }
            }

            // A new token is issued only after the claim has been taken, so every stored token has
            // a matching claim entry.
            int token = NextAuthorizationToken();
            targets[token] = new AuthorizedHealTarget
            {
                TargetEntityId = target.entityId,
                ExpiresAt = Time.time + AuthorizedHealLifetime,
                Source = safeSource
            };
            DTIOLog.Medic("target-authorized",
                "drone=" + drone.entityId
                + " target=" + target.entityId
                + " token=" + token
                + " source=" + safeSource);
            return token;
        }

        /// <summary>
        /// When the drone's live manual request targets this entity, the request is consumed and
        /// its source carried into the authorization, which keeps IsManualHealPriorityActive true.
        /// Otherwise the authorization is tagged vanilla-heal-target.
        /// </summary>
        public static int BeginVanillaHealTarget(EntityDrone drone, EntityAlive target)
        {
            if (TryGetManualHealRequest(drone, out ManualHealRequest request)
                && target != null
                && request.TargetEntityId == target.entityId)
            {
                ManualRequests.Remove(drone.entityId);
                return BeginAuthorizedHealTarget(drone, target, request.Source);
            }

            return BeginAuthorizedHealTarget(drone, target, "vanilla-heal-target");
        }

        /// <summary>
        /// On the server and on hosts that own the dictionary, this prunes the drone's expired
        /// tokens, releasing claims no longer referenced, and reports whether a live token matches
        /// the target. Eligibility is checked first, so an ineligible target is refused even if a
        /// token exists.
        /// </summary>
        public static bool IsAuthorizedHealTarget(EntityDrone drone, EntityAlive target)
        {
            if (!IsEligibleHealTarget(drone, target))
            {
                return false;
            }

            if (AuthorizedHealTargets.TryGetValue(drone.entityId, out Dictionary<int, AuthorizedHealTarget> targets))
            {
                bool matches = false;
                ExpiredAuthorizationTokens.Clear();
                foreach (KeyValuePair<int, AuthorizedHealTarget> entry in targets)
                {
                    if (Time.time > entry.Value.ExpiresAt)
                    {
                        ExpiredAuthorizationTokens.Add(entry.Key);
                    }
                    else if (entry.Value.TargetEntityId == target.entityId)
                    {
                        matches = true;
                    }
                }

                // Removal is deferred until after enumeration. Releasing a claim checks the tokens
                // left afterwards, so a claim survives while another live token still names the
                // same target.
                for (int i = 0; i < ExpiredAuthorizationTokens.Count; i++)
                {
                    int token = ExpiredAuthorizationTokens[i];
                    if (targets.TryGetValue(token, out AuthorizedHealTarget expired))
                    {
                        targets.Remove(token);
                        ReleaseHealTargetClaimIfUnused(
                            drone,
                            expired.TargetEntityId,
                            targets);
                    }
                }
                ExpiredAuthorizationTokens.Clear();

                // Drops the empty inner map to keep the invariant that stored maps are non-empty.
                if (targets.Count == 0)
                {
                    AuthorizedHealTargets.Remove(drone.entityId);
                }

                if (matches)
                {
                    return true;
                }
            }

            // Remote clients do not own the authorization dictionary. Preserve
            // the synchronized heal-action/visual state without granting the
            // server's prepared target to any and every AI drone.
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return connectionManager != null
                && !connectionManager.IsServer
                && (drone.GetState() == EntityDrone.State.Heal
                    || drone.transitionState == EntityDrone.State.Heal
                    || drone.healWeapon.targetNeedsHealing(target));
        }

        /// <summary>
        /// Ignores null drones, tokens of 0 or below, and unknown tokens, so calling it twice with
        /// the same token is harmless. The source in the log falls back to the authorization's own
        /// source.
        /// </summary>
        public static void EndAuthorizedHealTarget(EntityDrone drone, int authorizationToken, string source)
        {
            if (drone == null || authorizationToken <= 0)
            {
                return;
            }

            if (!AuthorizedHealTargets.TryGetValue(drone.entityId, out Dictionary<int, AuthorizedHealTarget> targets)
                || !targets.TryGetValue(authorizationToken, out AuthorizedHealTarget target))
            {
                return;
            }

            targets.Remove(authorizationToken);
            // The claim is released only when no other token on this drone still targets the same
            // entity.
            ReleaseHealTargetClaimIfUnused(drone, target.TargetEntityId, targets);
            if (targets.Count == 0)
            {
                AuthorizedHealTargets.Remove(drone.entityId);
            }

            DTIOLog.Medic("target-released",
                "drone=" + drone.entityId
                + " target=" + target.TargetEntityId
                + " token=" + authorizationToken
                + " source=" + (source ?? target.Source ?? "none"));
        }

        /// <summary>
        /// Removes the drone's whole map first, then releases each target's claim;
        /// ReleaseHealTargetClaim leaves claims alone when another drone holds them.
        /// </summary>
        public static void ClearAuthorizedHealTargets(EntityDrone drone, string source)
        {
            if (drone == null)
            {
                return;
            }

            if (!AuthorizedHealTargets.TryGetValue(drone.entityId, out Dictionary<int, AuthorizedHealTarget> targets))
            {
                return;
            }

            int count = targets.Count;
            AuthorizedHealTargets.Remove(drone.entityId);
            foreach (AuthorizedHealTarget target in targets.Values)
            {
                ReleaseHealTargetClaim(drone.entityId, target.TargetEntityId);
            }
            DTIOLog.Medic("target-cleared-all",
                "drone=" + drone.entityId
                + " tokens=" + count
                + " source=" + (source ?? "none"));
        }

        /// <summary>
        /// Wraps at int.MaxValue: the call after that returns 1, never 0 or a negative value.
        /// </summary>
        private static int NextAuthorizationToken()
        {
            nextAuthorizationToken = nextAuthorizationToken >= int.MaxValue ? 1 : nextAuthorizationToken + 1;
            return nextAuthorizationToken;
        }

        /// <summary>
        /// The target must be a living player, and the drone must have a heal weapon and be allowed
        /// to run the Medical behaviour. The player must then be the owner, a player the drone
        /// belongs to, or a registered party member while ally healing is on.
        /// </summary>
        private static bool IsEligibleHealTarget(EntityDrone drone, EntityAlive target)
        {
            EntityPlayer player = target as EntityPlayer;
            if (player == null
                || player.IsDead()
                || drone == null
                || drone.healWeapon == null
                || !DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Medical,
                    out _))
            {
                return false;
            }

            return drone.Owner == player
                || drone.belongsToPlayerId(player.entityId)
                || (drone.IsHealingAllies
                    && drone.registeredPartyMembers != null
                    && drone.registeredPartyMembers.Contains(player.entityId));
        }

        /// <summary>
        /// Starting a heal needs eligibility plus the heal weapon's own need check. The need check
        /// is not repeated when an existing authorization is only confirmed.
        /// </summary>
        private static bool CanStartHealTarget(EntityDrone drone, EntityAlive target)
        {
            return IsEligibleHealTarget(drone, target)
                && drone.healWeapon.targetNeedsHealing(target);
        }

        /// <summary>
        /// An expired claim is discarded, and a live claim held by another drone blocks the
        /// request. Otherwise the caller's claim is written or renewed for AuthorizedHealLifetime.
        /// </summary>
        private static bool TryAcquireHealTargetClaim(EntityDrone drone, EntityAlive target)
        {
            if (HealTargetClaims.TryGetValue(target.entityId, out HealTargetClaim claim))
            {
                if (Time.time > claim.ExpiresAt)
                {
                    HealTargetClaims.Remove(target.entityId);
                }
                else if (claim.DroneEntityId != drone.entityId)
                {
                    return false;
                }
            }

            RenewHealTargetClaim(drone, target);
            return true;
        }

        private static void RenewHealTargetClaim(EntityDrone drone, EntityAlive target)
        {
            HealTargetClaims[target.entityId] = new HealTargetClaim
            {
                DroneEntityId = drone.entityId,
                ExpiresAt = Time.time + AuthorizedHealLifetime
            };
        }

        /// <summary>
        /// Scans the remaining authorizations so that a target still referenced by another token
        /// keeps its claim.
        /// </summary>
        private static void ReleaseHealTargetClaimIfUnused(
            EntityDrone drone,
            int targetEntityId,
            Dictionary<int, AuthorizedHealTarget> authorizations)
        {
            foreach (AuthorizedHealTarget authorization in authorizations.Values)
            {
                if (authorization.TargetEntityId == targetEntityId)
                {
                    return;
                }
            }

            ReleaseHealTargetClaim(drone.entityId, targetEntityId);
        }

        /// <summary>
        /// Removes the claim only when this drone holds it, so one drone cannot free another
        /// drone's claim.
        /// </summary>
        private static void ReleaseHealTargetClaim(int droneEntityId, int targetEntityId)
        {
            if (HealTargetClaims.TryGetValue(targetEntityId, out HealTargetClaim claim)
                && claim.DroneEntityId == droneEntityId)
            {
                HealTargetClaims.Remove(targetEntityId);
            }
        }

        /// <summary>
        /// Always permits the fire when the runtime is disabled or on non-server peers. On the
        /// server, the target must be alive and be the drone's current attack target, and it must
        /// pass IsAuthorizedHealTarget, which also prunes expired tokens. The weapon must be able
        /// to fire, and the target must still need healing.
        /// </summary>
        public static bool CanCommitHealFire(DroneWeapons.HealBeamWeapon weapon, EntityAlive target)
        {
            if (!DTIOEnvironment.RuntimeEnabled)
            {
                return true;
            }

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || !connectionManager.IsServer)
            {
                return true;
            }

            EntityDrone drone = weapon != null ? weapon.entity as EntityDrone : null;
            return drone != null
                && target != null
                && !target.IsDead()
                && drone.GetAttackTarget() == target
                && IsAuthorizedHealTarget(drone, target)
                && weapon.canFire()
                && weapon.targetNeedsHealing(target);
        }

        /// <summary>
        /// Returns whether the flag was set. Callers pass that value to
        /// EndHealFireCooldownBuffSuppression, so a call that did not start suppression never
        /// clears a flag set elsewhere.
        /// </summary>
        public static bool BeginHealFireCooldownBuffSuppression()
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (!DTIOEnvironment.RuntimeEnabled
                || connectionManager == null
                || !connectionManager.IsServer)
            {
                return false;
            }

            suppressVanillaHealCooldownBuff = true;
            return true;
        }

        public static void EndHealFireCooldownBuffSuppression(bool started)
        {
            if (started)
            {
                suppressVanillaHealCooldownBuff = false;
            }
        }

        /// <summary>
        /// Compares buff names case-insensitively, so any casing of the vanilla cooldown buff name
        /// is suppressed while the flag is set.
        /// </summary>
        public static bool ShouldSuppressVanillaHealCooldownBuff(string buffName)
        {
            return suppressVanillaHealCooldownBuff
                && string.Equals(buffName, HealCooldownBuffName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves the owner from the firing drone. Only a drone whose Owner is a player
        /// publishes, and only on the server with the runtime enabled.
        /// </summary>
        public static void PublishFleetCooldownProjection(
            DroneWeapons.HealBeamWeapon sourceWeapon,
            string source)
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            EntityDrone sourceDrone = sourceWeapon != null ? sourceWeapon.entity as EntityDrone : null;
            EntityPlayer owner = sourceDrone != null ? sourceDrone.Owner as EntityPlayer : null;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (!DTIOEnvironment.RuntimeEnabled
                || connectionManager == null
                || !connectionManager.IsServer
                || owner == null
                || world == null)
            {
                return;
            }

            PublishFleetCooldownProjectionForOwner(world, owner, source);
        }

        /// <summary>
        /// Computes the fleet state and updates the heartbeat registry: active owners are
        /// republished every ServerCooldownProjectionHeartbeat, and inactive owners are removed and
        /// sent 0. Package registration is retried before sending, and a host whose owner is the
        /// local player also applies the value directly.
        /// </summary>
        private static void PublishFleetCooldownProjectionForOwner(
            World world,
            EntityPlayer owner,
            string source)
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (world == null
                || owner == null
                || connectionManager == null
                || !connectionManager.IsServer)
            {
                return;
            }

            bool active = TryResolveFleetCooldownProjection(
                world,
                owner.entityId,
                out float remaining,
                out int earliestDroneId,
                out int cooldownDroneCount);
            if (!active)
            {
                remaining = 0f;
                ServerCooldownProjectionOwners.Remove(owner.entityId);
                NextServerCooldownProjectionAt.Remove(owner.entityId);
            }
            else
            {
                ServerCooldownProjectionOwners.Add(owner.entityId);
                float nextAt = Time.time + ServerCooldownProjectionHeartbeat;
                NextServerCooldownProjectionAt[owner.entityId] = nextAt;
                // Brings the global scan time forward when it is stale or later than this owner's
                // next heartbeat, so the new owner is not missed.
                if (nextServerCooldownProjectionScanAt <= Time.time || nextAt < nextServerCooldownProjectionScanAt)
                {
                    nextServerCooldownProjectionScanAt = nextAt;
                }
            }

            EnsureNetPackageRegistered();
            // A listen-server host's own player gets no network copy of its own value, so the
            // projection is applied in-process as well.
            if (!GameManager.IsDedicatedServer && owner is EntityPlayerLocal)
            {
                ApplyClientCooldownProjection(owner.entityId, remaining);
            }

            if (registeredCooldownProjectionPackage)
            {
                NetPackageDTIODroneMedicCooldownProjection package =
                    NetPackageManager.GetPackage<NetPackageDTIODroneMedicCooldownProjection>()
                        .Setup(owner.entityId, remaining);
                // Addressed through the owner's entity id, so only that player's client receives
                // the projection.
                connectionManager.SendPackage(package, false, owner.entityId);
            }

            DTIOLog.Medic("cooldown-projection-sent",
                "owner=" + owner.entityId
                + " active=" + active
                + " remaining=" + Format(remaining)
                + " earliestDrone=" + earliestDroneId
                + " coolingDrones=" + cooldownDroneCount
                + " source=" + (source ?? "none"));
        }

        /// <summary>
        /// Considers only living, loaded drones that belong to the owner and carry a heal weapon
        /// and at least one healing item. A single ready drone, with remaining time of 0 or less,
        /// ends the scan as inactive because the fleet can heal now. For example, drones at 4.2 s
        /// and 9 s give 4.2 s with a count of 2, while 4.2 s and 0 s give false.
        /// </summary>
        private static bool TryResolveFleetCooldownProjection(
            World world,
            int ownerEntityId,
            out float remainingSeconds,
            out int earliestDroneEntityId,
            out int coolingDroneCount)
        {
            remainingSeconds = float.MaxValue;
            earliestDroneEntityId = -1;
            coolingDroneCount = 0;
            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(world);
            for (int i = 0; i < drones.Count; i++)
            {
                EntityDrone candidate = drones[i];
                if (candidate == null
                    || candidate.IsDead()
                    || candidate.IsMarkedForUnload()
                    || !candidate.belongsToPlayerId(ownerEntityId)
                    || candidate.healWeapon == null
                    || CountHealingItems(candidate) <= 0)
                {
                    continue;
                }

                float remaining = candidate.healWeapon.TimeRemaning;
                if (remaining <= 0f)
                {
                    remainingSeconds = 0f;
                    earliestDroneEntityId = candidate.entityId;
                    return false;
                }

                coolingDroneCount++;
                if (remaining < remainingSeconds)
                {
                    remainingSeconds = remaining;
                    earliestDroneEntityId = candidate.entityId;
                }
            }

            // No qualifying cooling drone means no projection; the outputs are reset so the caller
            // sends 0.
            if (coolingDroneCount == 0 || remainingSeconds == float.MaxValue)
            {
                remainingSeconds = 0f;
                earliestDroneEntityId = -1;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears any previous projection first, which also resets server heartbeat bookkeeping on
        /// a host. A value of 0 or less only clears it. A positive value adds the cooldown buff and
        /// writes the CVars at once through UpdateClientCooldownProjection.
        /// </summary>
        public static void ApplyClientCooldownProjection(int ownerEntityId, float remainingSeconds)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal owner = world != null ? world.GetEntity(ownerEntityId) as EntityPlayerLocal : null;
            if (owner == null || owner.Buffs == null)
            {
                return;
            }

            ClearClientCooldownProjection(owner);
            if (remainingSeconds <= 0f)
            {
                DTIOLog.Medic("cooldown-projection-applied", "owner=" + ownerEntityId + " active=false");
                return;
            }

            clientCooldownProjectionActive = true;
            clientCooldownProjectionOwnerId = ownerEntityId;
            clientCooldownProjectionDeadline = Time.realtimeSinceStartup + remainingSeconds;
            // Resetting the refresh time lets the immediate update below write the CVars without
            // waiting for the interval.
            nextClientCooldownRefreshAt = 0f;
            owner.Buffs.AddBuff(HealCooldownBuffName);
            UpdateClientCooldownProjection();
            DTIOLog.Medic("cooldown-projection-applied",
                "owner=" + ownerEntityId
                + " active=true remaining=" + Format(remainingSeconds));
        }

        /// <summary>
        /// Server-only work runs first, then the client projection refresh runs on every peer,
        /// including a host.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer)
            {
                UpdatePendingCombatActivities();
                UpdateServerCooldownProjections();
            }

            UpdateClientCooldownProjection();
        }

        /// <summary>
        /// With no active owners the scan schedule is reset. With the runtime disabled or no world,
        /// all owners are dropped. Otherwise a scan runs at most once per heartbeat and republishes
        /// only owners whose own next time has passed.
        /// </summary>
        private static void UpdateServerCooldownProjections()
        {
            if (ServerCooldownProjectionOwners.Count == 0)
            {
                nextServerCooldownProjectionScanAt = 0f;
                return;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (!DTIOEnvironment.RuntimeEnabled || world == null)
            {
                ServerCooldownProjectionOwners.Clear();
                NextServerCooldownProjectionAt.Clear();
                return;
            }

            float now = Time.time;
            if (now < nextServerCooldownProjectionScanAt)
            {
                return;
            }

            nextServerCooldownProjectionScanAt = now + ServerCooldownProjectionHeartbeat;
            CooldownProjectionOwnerBuffer.Clear();
            // Owners are collected into a buffer because publishing adds to or removes from
            // ServerCooldownProjectionOwners.
            foreach (int ownerEntityId in ServerCooldownProjectionOwners)
            {
                if (!NextServerCooldownProjectionAt.TryGetValue(ownerEntityId, out float nextAt) || now >= nextAt)
                {
                    CooldownProjectionOwnerBuffer.Add(ownerEntityId);
                }
            }

            for (int i = 0; i < CooldownProjectionOwnerBuffer.Count; i++)
            {
                int ownerEntityId = CooldownProjectionOwnerBuffer[i];
                // Owners whose entity is gone or no longer a player are dropped without sending
                // anything.
                if (!(world.GetEntity(ownerEntityId) is EntityPlayer owner))
                {
                    ServerCooldownProjectionOwners.Remove(ownerEntityId);
                    NextServerCooldownProjectionAt.Remove(ownerEntityId);
                    continue;
                }

                PublishFleetCooldownProjectionForOwner(world, owner, "server-heartbeat");
            }
            CooldownProjectionOwnerBuffer.Clear();
        }

        /// <summary>
        /// Refreshes every ClientCooldownRefreshInterval, or at once when the deadline has passed.
        /// The shown seconds are rounded up with a floor of 1: 0.3 s shows 1, and 4.01 s shows 5.
        /// </summary>
        private static void UpdateClientCooldownProjection()
        {
            if (!clientCooldownProjectionActive)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            float remaining = clientCooldownProjectionDeadline - now;
            if (remaining > 0f && now < nextClientCooldownRefreshAt)
            {
                return;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal owner = world != null
                ? world.GetEntity(clientCooldownProjectionOwnerId) as EntityPlayerLocal
                : null;
            // If the local owner is gone, projecting stops without touching any buff, since there
            // is no entity to remove it from.
            if (owner == null || owner.Buffs == null)
            {
                clientCooldownProjectionActive = false;
                clientCooldownProjectionOwnerId = -1;
                return;
            }

            if (remaining <= 0f)
            {
                ClearClientCooldownProjection(owner);
                return;
            }

            nextClientCooldownRefreshAt = now + ClientCooldownRefreshInterval;
            // The buff is re-added when it has expired or been removed, so the display lasts until
            // the projected deadline.
            if (!owner.Buffs.HasBuff(HealCooldownBuffName))
            {
                owner.Buffs.AddBuff(HealCooldownBuffName);
            }

            float displaySeconds = Mathf.Max(1f, Mathf.Ceil(remaining));
            owner.SetCVar(HealCooldownDurationCVar, displaySeconds);
            owner.SetCVar(HealCooldownDisplayCVar, displaySeconds);
        }

        /// <summary>
        /// Resets client projection fields and the server heartbeat registry together, then removes
        /// the cooldown buff only if it is present.
        /// </summary>
        private static void ClearClientCooldownProjection(EntityPlayerLocal owner)
        {
            clientCooldownProjectionActive = false;
            clientCooldownProjectionOwnerId = -1;
            clientCooldownProjectionDeadline = 0f;
            nextClientCooldownRefreshAt = 0f;
            ServerCooldownProjectionOwners.Clear();
            NextServerCooldownProjectionAt.Clear();
            CooldownProjectionOwnerBuffer.Clear();
            nextServerCooldownProjectionScanAt = 0f;

            if (owner != null && owner.Buffs != null && owner.Buffs.HasBuff(HealCooldownBuffName))
            {
                owner.Buffs.RemoveBuff(HealCooldownBuffName);
            }
        }

        /// <summary>
        /// True when any of the eight custom items is in the drone's bag, whatever the target
        /// needs. Exceptions count as no item.
        /// </summary>
        public static bool HasCustomTreatmentItem(DroneWeapons.HealBeamWeapon weapon)
        {
            try
            {
                if (!DTIOEnvironment.RuntimeEnabled)
                {
                    return false;
                }

                EntityDrone drone = weapon != null ? weapon.entity as EntityDrone : null;
                return TryFindBagTreatment(drone, CombatStimItemName, out _)
                    || TryFindBagTreatment(drone, BallisticSerumItemName, out _)
                    || TryFindBagTreatment(drone, KineticSerumItemName, out _)
                    || TryFindBagTreatment(drone, IndustrialCatalystItemName, out _)
                    || TryFindBagTreatment(drone, PanaceaItemName, out _)
                    || TryFindBagTreatment(drone, SeptiPurgeItemName, out _)
                    || TryFindBagTreatment(drone, OsteoFoamItemName, out _)
                    || TryFindBagTreatment(drone, TraumaNanogelItemName, out _);
            }
            catch (Exception exception)
            {
                DTIOLog.Medic("custom-treatment-fallback", "phase=item-probe error=" + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// True when TrySelectCustomTreatment would pick an item for this target. An exception
        /// counts as no custom need.
        /// </summary>
        public static bool NeedsCustomTreatment(DroneWeapons.HealBeamWeapon weapon, EntityAlive target)
        {
            try
            {
                return TrySelectCustomTreatment(weapon, target, out _, out _, out _);
            }
            catch (Exception exception)
            {
                DTIOLog.Medic("custom-treatment-fallback", "phase=target-probe error=" + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Matches the per-thread token against this drone's id plus 1, so only the drone whose
        /// last custom attempt failed reports a forced fallback.
        /// </summary>
        public static bool IsForcedVanillaFallback(DroneWeapons.HealBeamWeapon weapon)
        {
            EntityDrone drone = weapon != null ? weapon.entity as EntityDrone : null;
            return drone != null && forcedVanillaFallbackDroneToken == drone.entityId + 1;
        }

        /// <summary>
        /// Clears the token only when it belongs to this weapon's drone, leaving another drone's
        /// mark in place.
        /// </summary>
        public static void ClearForcedVanillaFallback(DroneWeapons.HealBeamWeapon weapon)
        {
            if (IsForcedVanillaFallback(weapon))
            {
                forcedVanillaFallbackDroneToken = 0;
            }
        }

        /// <summary>
        /// Sets the drone's creationTime to 0 for the duration of the equip and returns the old
        /// value. When the runtime is off, the drone is missing or creationTime is already 0, it
        /// returns a state with a null Drone, which makes EndHealWeaponEquip a no-op.
        /// </summary>
        public static HealWeaponEquipState BeginHealWeaponEquip(DroneWeapons.HealBeamWeapon weapon)
        {
            HealWeaponEquipState state = new HealWeaponEquipState();
            EntityDrone drone = weapon != null ? weapon.entity as EntityDrone : null;
            if (!DTIOEnvironment.RuntimeEnabled || drone == null || drone.creationTime == 0f)
            {
                return state;
            }

            state.Drone = drone;
            state.CreationTime = drone.creationTime;
            drone.creationTime = 0f;
            return state;
        }

        public static void EndHealWeaponEquip(HealWeaponEquipState state)
        {
            if (state.Drone != null)
            {
                state.Drone.creationTime = state.CreationTime;
            }
        }

        /// <summary>
        /// Returns true when a custom treatment was used and false to let vanilla healing fire.
        /// Vanilla priority wins, then an item is selected. A one-count stack of it is held in
        /// inventory slot 0, and its second action is run as a use-other on the target. Each
        /// failure before commit clears the held item, undoes any debit and marks a forced vanilla
        /// fallback.
        /// </summary>
        public static bool TryHandleCustomTreatmentFire(DroneWeapons.HealBeamWeapon weapon, EntityAlive target)
        {
            EntityDrone drone = null;
            ItemValue originalItem = null;
            string selectedItemName = "none";
            string protocolBuffName = null;
            bool debited = false;
            bool committed = false;
            float capacityConsumed = 0f;
            try
            {
                if (!DTIOEnvironment.RuntimeEnabled
                    || weapon == null
                    || target == null
                    || HasVanillaTreatmentPriority(weapon, target))
                {
                    return false;
                }

                if (!TrySelectCustomTreatment(weapon, target, out selectedItemName, out originalItem, out protocolBuffName))
                {
                    return false;
                }

                drone = weapon.entity as EntityDrone;
                if (drone == null || drone.inventory == null || drone.bag == null || originalItem == null || originalItem.ItemClass == null)
                {
                    MarkForcedVanillaFallback(weapon);
                    LogCustomTreatmentFallback(drone, target, selectedItemName, "runtime-or-item-missing", null);
                    return false;
                }

                // The held stack is a separate one-count stack built from the bag item; the bag is
                // debited on its own later, only after the action gate passes.
                ItemStack temporaryStack = new ItemStack(originalItem.Clone(), 1);
                drone.inventory.SetItem(0, temporaryStack);
                drone.inventory.SetHoldingItemIdx(0);
                drone.inventory.ForceHoldingItemUpdate();

                // The item's second action, at index 1, is used, and its data must be
                // FeedInventoryData so that a target entity can be set.
                ItemAction action = drone.inventory.holdingItem != null && drone.inventory.holdingItem.Actions != null && drone.inventory.holdingItem.Actions.Length > 1
                    ? drone.inventory.holdingItem.Actions[1]
                    : null;
                ItemActionUseOther.FeedInventoryData actionData = drone.inventory.holdingItemData != null
                        && drone.inventory.holdingItemData.actionData != null
                        && drone.inventory.holdingItemData.actionData.Count > 1
                    ? drone.inventory.holdingItemData.actionData[1] as ItemActionUseOther.FeedInventoryData
                    : null;
                if (action == null || actionData == null)
                {
                    ClearTemporaryTreatmentItem(drone);
                    MarkForcedVanillaFallback(weapon);
                    LogCustomTreatmentFallback(drone, target, selectedItemName, "action-missing", null);
                    return false;
                }

                actionData.TargetEntity = target;
                // The gate runs before any debit, so a refused treatment costs nothing.
                if (!action.CanExecute(actionData))
                {
                    ClearTemporaryTreatmentItem(drone);
                    MarkForcedVanillaFallback(weapon);
                    LogCustomTreatmentFallback(drone, target, selectedItemName, "action-gate", null);
                    return false;
                }

                // A return other than 1 means the bag no longer holds the item picked a moment
                // ago, so nothing is consumed.
                if (drone.bag.DecItem(originalItem, 1) != 1)
                {
                    ClearTemporaryTreatmentItem(drone);
                    MarkForcedVanillaFallback(weapon);
                    LogCustomTreatmentFallback(drone, target, selectedItemName, "debit-race", null);
                    return false;
                }
                debited = true;

                if (string.Equals(selectedItemName, PanaceaItemName, StringComparison.Ordinal))
                {
                    // Panacea also costs 10% of battery capacity. If the battery cannot pay, the
                    // bag item is added back before falling back to vanilla.
                    if (!DTIODroneBatteryRuntime.TryConsumeCapacityPercent(
                        drone,
                        0.1f,
                        false,
                        out capacityConsumed))
                    {
                        debited = !drone.bag.AddItem(new ItemStack(originalItem.Clone(), 1));
                        ClearTemporaryTreatmentItem(drone);
                        MarkForcedVanillaFallback(weapon);
                        LogCustomTreatmentFallback(drone, target, selectedItemName, "panacea-energy-race", null);
                        return false;
                    }
                }

                // The action runs twice, with false and then true. Both calls happen before
                // committed is set, so an exception in either is rolled back as pre-commit.
                action.ExecuteAction(actionData, false);
                action.ExecuteAction(actionData, true);
                if (!string.IsNullOrEmpty(protocolBuffName))
                {
                    // The protocol buff is added only for protocol treatments; condition
                    // treatments leave protocolBuffName null.
                    target.Buffs.AddBuff(protocolBuffName, -1, true);
                }
                // From here on, the item and its effects have been applied, so later errors must
                // not refund or fall back.
                committed = true;

                weapon.target = target;
                // The weapon's cooldown is started the same way as for a vanilla fire.
                weapon.RefreshCooldown();
                try
                {
                    // Visual and sound failures are logged but do not change the result of a
                    // treatment that has already been applied.
                    PlayCustomTreatmentEffects(weapon, drone, target, selectedItemName);
                }
                catch (Exception exception)
                {
                    DTIOLog.Medic("custom-treatment-visual-failed",
                        "drone=" + drone.entityId
                        + " target=" + target.entityId
                        + " item=" + selectedItemName
                        + " error=" + exception.Message);
                }

                DTIOLog.Medic("custom-treatment-fired",
                    "drone=" + drone.entityId
                    + " target=" + target.entityId
                    + " item=" + selectedItemName);
                return true;
            }
            catch (Exception exception)
            {
                // After commit, an exception is logged and still reported as handled, so vanilla
                // does not heal a second time.
                if (committed)
                {
                    LogCustomTreatmentFallback(drone, target, selectedItemName, "post-commit-error-original-suppressed", exception);
                    return true;
                }

                // Pre-commit rollback: clear the held item, return the debited item to the bag if
                // possible, return any battery energy consumed, then mark the vanilla fallback.
                ClearTemporaryTreatmentItem(drone);
                if (debited && drone != null && drone.bag != null && originalItem != null
                    && !drone.bag.AddItem(new ItemStack(originalItem.Clone(), 1)))
                {
                    DTIOLog.Medic("custom-treatment-refund-failed",
                        "drone=" + drone.entityId
                        + " item=" + selectedItemName);
                }
                if (capacityConsumed > 0f && drone != null)
                {
                    DTIODroneBatteryRuntime.AddExternalEnergy(drone, capacityConsumed, true);
                }
                LogCustomTreatmentFallback(drone, target, selectedItemName, "pre-commit-exception", exception);
                MarkForcedVanillaFallback(weapon);
                return false;
            }
        }

        /// <summary>
        /// True only when the coordinator allows task runtime and the drone is in Heal or
        /// transitioning to Heal.
        /// </summary>
        public static bool IsHealOperationActive(EntityDrone drone)
        {
            return DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone)
                && (drone.GetState() == EntityDrone.State.Heal
                    || drone.transitionState == EntityDrone.State.Heal);
        }

        /// <summary>
        /// Unequips the heal weapon once no heal is in progress, but only if it is the drone's
        /// active weapon.
        /// </summary>
        public static void ClearCompletedHealWeapon(EntityDrone drone)
        {
            if (drone == null || IsHealOperationActive(drone) || drone.healWeapon == null)
            {
                return;
            }

            if (drone.activeWeapon == drone.healWeapon)
            {
                drone.SetActiveWeapon(null);
            }
        }

        /// <summary>
        /// Returns true when the request was fully handled or rejected here, and false when the
        /// caller should continue its own heal path. Drones without a ready heal weapon and item,
        /// or already healing, return false at once. A host or server queues a manual heal for the
        /// owner. Without a dedicated gun it returns false so vanilla proceeds; with one it returns
        /// true and TryPrepareGunTaskHeal picks the request up.
        /// </summary>
        public static bool HandleHealRequest(EntityDrone drone)
        {
            if (drone == null
                || drone.healWeapon == null
                || !drone.healWeapon.hasHealingItem()
                || !drone.healWeapon.canFire()
                || drone.GetState() == EntityDrone.State.Heal)
            {
                return false;
            }

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // A missing ConnectionManager is treated like a server, so single-player paths queue
            // locally.
            if (connectionManager == null || connectionManager.IsServer)
            {
                EntityAlive localOwner = drone.Owner;
                if (localOwner == null)
                {
                    DTIOLog.Medic("manual-local-rejected", "drone=" + drone.entityId + " reason=owner-missing");
                    return true;
                }

                if (!DTIODroneGunRuntime.HasDedicatedGunWeapon(drone))
                {
                    QueueManualHeal(drone, localOwner, localOwner.entityId, "local-server");
                    return false;
                }

                QueueManualHeal(drone, localOwner, localOwner.entityId, "local-server");
                return true;
            }

            EntityAlive clientOwner = drone.Owner;
            if (clientOwner == null || !drone.belongsToPlayerId(clientOwner.entityId))
            {
                DTIOLog.Medic("manual-client-rejected", "drone=" + drone.entityId + " reason=owner-mismatch");
                return true;
            }

            // A client sends the drone id and its own owner id; the server accepts only requests
            // where target and sender match.
            EnsureNetPackageRegistered();
            NetPackageDTIODroneHealRequest package = NetPackageManager
                .GetPackage<NetPackageDTIODroneHealRequest>()
                .Setup(drone.entityId, clientOwner.entityId);
            connectionManager.SendToServer(package);
            DTIOLog.Medic("manual-client-send",
                "drone=" + drone.entityId + " target=" + clientOwner.entityId);
            return true;
        }

        /// <summary>
        /// Players may request heals only for themselves: the requested target must equal the
        /// sender. The drone must belong to the sender, be allowed to run the Medical behaviour,
        /// and have a ready heal weapon with an item. Without a dedicated gun, the server queues
        /// the request and starts the vanilla heal at once. Otherwise it only queues it for the gun
        /// task.
        /// </summary>
        public static void ProcessServerRequest(int droneEntityId, int requestedTargetEntityId, int senderEntityId)
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (connectionManager == null || !connectionManager.IsServer || world == null)
            {
                return;
            }

            if (senderEntityId < 0 || requestedTargetEntityId != senderEntityId)
            {
                DTIOLog.Medic("manual-server-rejected",
                    "drone=" + droneEntityId
                    + " sender=" + senderEntityId
                    + " requestedTarget=" + requestedTargetEntityId
                    + " reason=sender-target-mismatch");
                return;
            }

            EntityDrone drone = world.GetEntity(droneEntityId) as EntityDrone;
            EntityAlive target = world.GetEntity(senderEntityId) as EntityAlive;
            if (drone == null
                || target == null
                || target.IsDead()
                || !drone.belongsToPlayerId(senderEntityId)
                || !DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Medical,
                    out _))
            {
                DTIOLog.Medic("manual-server-rejected",
                    "drone=" + droneEntityId + " sender=" + senderEntityId + " reason=missing-dead-or-not-owned");
                return;
            }

            if (drone.healWeapon == null || !drone.healWeapon.hasHealingItem() || !drone.healWeapon.canFire())
            {
                DTIOLog.Medic("manual-server-rejected",
                    "drone=" + droneEntityId + " target=" + senderEntityId + " reason=weapon-item-or-cooldown");
                return;
            }

            if (!DTIODroneGunRuntime.HasDedicatedGunWeapon(drone))
            {
                DTIOLog.Medic("manual-server-vanilla",
                    "drone=" + droneEntityId + " target=" + senderEntityId);
                QueueManualHeal(drone, target, senderEntityId, "net-request");
                drone.healTargetServer(target, true);
                return;
            }

            QueueManualHeal(drone, target, senderEntityId, "net-request");
        }

        /// <summary>
        /// Server-only preparation of a heal inside the gun task. It uses the live manual request
        /// if there is one, otherwise the nearest target that can be healed and needs medical care.
        /// It then authorizes the target, sets it as attack target, equips the heal weapon and
        /// moves to Heal. Outputs are reset first, so a false return leaves a null target and token
        /// 0.
        /// </summary>
        public static bool TryPrepareGunTaskHeal(
            EntityDrone drone,
            out EntityAlive target,
            out string source,
            out int authorizationToken)
        {
            target = null;
            source = "none";
            authorizationToken = 0;
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                drone,
                DTIODroneBehaviorOwner.Medical,
                out _))
            {
                return false;
            }

            if (drone == null || drone.healWeapon == null)
            {
                return false;
            }

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || !connectionManager.IsServer || !drone.healWeapon.canFire())
            {
                return false;
            }

            // Reading the request first prunes it if expired, so hasManualRequest reflects only
            // live requests.
            bool hasManualRequest = TryGetManualHealRequest(drone, out ManualHealRequest manualRequest);
            if (drone.IsOnTeleportCooldown() || !drone.CanAttack)
            {
                return false;
            }

            // The lock check applies only to automatic heals of owned drones; a manual request
            // skips it.
            if (!hasManualRequest
                && drone.Owner
                && LockManager.Instance.IsLockedServer(drone, 0))
            {
                return false;
            }

            if (hasManualRequest)
            {
                World manualWorld = GameManager.Instance != null ? GameManager.Instance.World : null;
                target = manualWorld != null
                    ? manualWorld.GetEntity(manualRequest.TargetEntityId) as EntityAlive
                    : null;
                source = manualRequest.Source;
                // An invalid manual target discards the request, so it is not retried.
                if (target == null
                    || target.IsDead()
                    || !drone.belongsToPlayerId(target.entityId)
                    || !drone.healWeapon.targetNeedsHealing(target))
                {
                    ManualRequests.Remove(drone.entityId);
                    DTIOLog.Medic("manual-invalid",
                        "drone=" + drone.entityId
                        + " target=" + manualRequest.TargetEntityId
                        + " reason=target-or-need");
                    target = null;
                    return false;
                }
            }
            else
            {
                target = drone.GetNearestHealTargetInRange(ManualRequestLifetime);
                source = "automatic-gun-bridge";
                if (target == null
                    || !drone.TargetCanBeHealed(target)
                    || !drone.IsTargetInNeedOfMedical(target))
                {
                    target = null;
                    return false;
                }
            }

            authorizationToken = BeginAuthorizedHealTarget(drone, target, source);
            // A token of 0 means the target was not eligible, did not need healing or was claimed
            // by another drone.
            if (authorizationToken == 0)
            {
                DTIOLog.Medic("prepare-rejected",
                    "drone=" + drone.entityId
                    + " target=" + target.entityId
                    + " source=" + source
                    + " reason=heal-target-not-authorized");
                return false;
            }
            drone.SetAttackTarget(target, 1200);
            // The attack target is read back because SetAttackTarget may not keep it; on refusal,
            // the new authorization is released.
            if (!drone.GetAttackTarget())
            {
                EndAuthorizedHealTarget(drone, authorizationToken, "prepare-target-rejected");
                authorizationToken = 0;
                DTIOLog.Medic("prepare-rejected",
                    "drone=" + drone.entityId
                    + " target=" + target.entityId
                    + " source=" + source
                    + " reason=attack-target-rejected");
                return false;
            }

            // The manual request is consumed only after the attack target was accepted, so earlier
            // refusals keep it until it expires.
            if (hasManualRequest)
            {
                ManualRequests.Remove(drone.entityId);
            }

            drone.SetActiveWeapon(drone.healWeapon);
            if (!DTIODroneBehaviorCoordinator.TryTransitionState(
                drone,
                DTIODroneBehaviorOwner.Medical,
                EntityDrone.State.Heal,
                true,
                "medic-prepare-" + source))
            {
                return false;
            }
            DTIOLog.Medic("prepare",
                "drone=" + drone.entityId
                + " target=" + target.entityId
                + " source=" + source
                + " health=" + target.Health + "/" + Format(target.Stats.Health.ModifiedMax)
                + " medReg=" + Format(target.GetCVar("medicalRegHealthAmount")));
            return true;
        }

        /// <summary>
        /// Missing drone or target values appear as -1 for ids and health, so the before and after
        /// log stays readable.
        /// </summary>
        public static HealSnapshot CaptureHealSnapshot(DroneWeapons.HealBeamWeapon weapon, EntityAlive target)
        {
            EntityDrone drone = weapon != null ? weapon.entity as EntityDrone : null;
            return new HealSnapshot
            {
                DroneEntityId = drone != null ? drone.entityId : -1,
                TargetEntityId = target != null ? target.entityId : -1,
                Health = target != null ? target.Health : -1,
                MedicalRegeneration = target != null ? target.GetCVar("medicalRegHealthAmount") : 0f,
                HasProcessConsumables = target != null && target.Buffs.HasBuff("buffProcessConsumables"),
                HasHealHealth = target != null && target.Buffs.HasBuff("buffHealHealth"),
                HealingItems = CountHealingItems(drone)
            };
        }

        /// <summary>
        /// Takes the after-snapshot itself; the caller supplies the before-snapshot taken around
        /// the same fire.
        /// </summary>
        public static void LogHealFire(HealSnapshot before, DroneWeapons.HealBeamWeapon weapon, EntityAlive target)
        {
            HealSnapshot after = CaptureHealSnapshot(weapon, target);
            DTIOLog.Medic("fire",
                "drone=" + after.DroneEntityId
                + " target=" + after.TargetEntityId
                + " health=" + before.Health + "->" + after.Health
                + " medReg=" + Format(before.MedicalRegeneration) + "->" + Format(after.MedicalRegeneration)
                + " process=" + before.HasProcessConsumables + "->" + after.HasProcessConsumables
                + " healBuff=" + before.HasHealHealth + "->" + after.HasHealHealth
                + " healingItems=" + before.HealingItems + "->" + after.HealingItems);
        }

        /// <summary>
        /// Logs only use-other gates run by a drone-held item with a target entity; every other
        /// case returns silently.
        /// </summary>
        public static void LogUseOtherCanExecute(ItemActionData actionData, bool result)
        {
            ItemActionUseOther.FeedInventoryData feedData = actionData as ItemActionUseOther.FeedInventoryData;
            EntityDrone drone = actionData != null && actionData.invData != null
                ? actionData.invData.holdingEntity as EntityDrone
                : null;
            if (drone == null || feedData == null || feedData.TargetEntity == null)
            {
                return;
            }

            string itemName = actionData.invData.itemValue != null && actionData.invData.itemValue.ItemClass != null
                ? actionData.invData.itemValue.ItemClass.Name
                : "none";
            DTIOLog.Medic("use-other-gate",
                "drone=" + drone.entityId
                + " target=" + feedData.TargetEntity.entityId
                + " item=" + itemName
                + " result=" + result);
        }

        /// <summary>
        /// Overwrites any earlier request for the same drone and restarts the 15-second lifetime.
        /// </summary>
        private static void QueueManualHeal(EntityDrone drone, EntityAlive target, int requesterEntityId, string source)
        {
            ManualHealRequest request = new ManualHealRequest
            {
                TargetEntityId = target.entityId,
                RequesterEntityId = requesterEntityId,
                ExpiresAt = Time.time + ManualRequestLifetime,
                Source = source
            };
            ManualRequests[drone.entityId] = request;
            DTIOLog.Medic("manual-queued",
                "drone=" + drone.entityId
                + " target=" + target.entityId
                + " requester=" + requesterEntityId
                + " source=" + source);
        }

        /// <summary>
        /// Expired requests are removed and logged on read, so callers never see a stale target.
        /// </summary>
        private static bool TryGetManualHealRequest(EntityDrone drone, out ManualHealRequest request)
        {
            request = default;
            if (drone == null || !ManualRequests.TryGetValue(drone.entityId, out request))
            {
                return false;
            }

            if (Time.time > request.ExpiresAt)
            {
                ManualRequests.Remove(drone.entityId);
                DTIOLog.Medic("manual-expired",
                    "drone=" + drone.entityId + " target=" + request.TargetEntityId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only these two sources count as manual for IsManualHealPriorityActive; automatic and
        /// vanilla sources do not.
        /// </summary>
        private static bool IsManualHealSource(string source)
        {
            return string.Equals(source, "local-server", StringComparison.Ordinal)
                || string.Equals(source, "net-request", StringComparison.Ordinal);
        }

        /// <summary>
        /// Sums stack counts for four vanilla medical items and the eight custom items. For
        /// example, a bandage stack of 3 and one nanogel give 4. A drone with no bag counts 0,
        /// which excludes it from fleet cooldown resolution.
        /// </summary>
        private static int CountHealingItems(EntityDrone drone)
        {
            if (drone == null || drone.bag == null || drone.bag.GetSlots() == null)
            {
                return 0;
            }

            int count = 0;
            foreach (ItemStack stack in drone.bag.GetSlots())
            {
                if (stack == null || stack.IsEmpty() || stack.itemValue == null || stack.itemValue.ItemClass == null)
                {
                    continue;
                }

                string name = stack.itemValue.ItemClass.Name;
                if (name == "medicalAloeCream"
                    || name == "medicalBandage"
                    || name == "medicalFirstAidBandage"
                    || name == "medicalFirstAidKit"
                    || name == TraumaNanogelItemName
                    || name == OsteoFoamItemName
                    || name == SeptiPurgeItemName
                    || name == PanaceaItemName
                    || name == CombatStimItemName
                    || name == BallisticSerumItemName
                    || name == KineticSerumItemName
                    || name == IndustrialCatalystItemName)
                {
                    count += stack.count;
                }
            }

            return count;
        }

        /// <summary>
        /// Picks the first match in a fixed priority order: untreated infection, broken limb,
        /// trauma, Panacea condition with enough battery, running protocol, then T5 protocol. A
        /// condition without its item in the bag falls through to the next check. Only living
        /// players are treated.
        /// </summary>
        private static bool TrySelectCustomTreatment(
            DroneWeapons.HealBeamWeapon weapon,
            EntityAlive target,
            out string itemName,
            out ItemValue itemValue,
            out string protocolBuffName)
        {
            itemName = null;
            itemValue = null;
            protocolBuffName = null;
            if (!DTIOEnvironment.RuntimeEnabled
                || weapon == null
                || target == null
                || target.IsDead()
                || !(target is EntityPlayer))
            {
                return false;
            }

            EntityDrone drone = weapon.entity as EntityDrone;
            if (drone == null)
            {
                return false;
            }

            if (HasUntreatedInfection(target) && TryFindBagTreatment(drone, SeptiPurgeItemName, out itemValue))
            {
                itemName = SeptiPurgeItemName;
                return true;
            }

            if (HasBrokenLimb(target) && TryFindBagTreatment(drone, OsteoFoamItemName, out itemValue))
            {
                itemName = OsteoFoamItemName;
                return true;
            }

            if (HasTreatableTrauma(target) && TryFindBagTreatment(drone, TraumaNanogelItemName, out itemValue))
            {
                itemName = TraumaNanogelItemName;
                return true;
            }

            if (HasPanaceaCondition(target)
                && HasPanaceaEnergy(drone)
                && TryFindBagTreatment(drone, PanaceaItemName, out itemValue))
            {
                itemName = PanaceaItemName;
                return true;
            }

            if (TrySelectRunningProtocol(target, out string protocolItemName, out string selectedProtocolBuffName)
                && TryFindBagTreatment(drone, protocolItemName, out itemValue))
            {
                itemName = protocolItemName;
                protocolBuffName = selectedProtocolBuffName;
                return true;
            }

            if (TrySelectT5Protocol(target, out protocolItemName, out selectedProtocolBuffName)
                && TryFindBagTreatment(drone, protocolItemName, out itemValue))
            {
                itemName = protocolItemName;
                protocolBuffName = selectedProtocolBuffName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires the running signal, and fails when the kinetic serum buff is already active, so
        /// the serum is not reapplied.
        /// </summary>
        private static bool TrySelectRunningProtocol(
            EntityAlive target,
            out string itemName,
            out string buffName)
        {
            itemName = null;
            buffName = null;
            if (target == null)
            {
                return false;
            }

            if (!target.Buffs.HasBuff(RunningSignalBuffName))
            {
                return false;
            }

            itemName = KineticSerumItemName;
            buffName = KineticSerumBuffName;
            return !target.Buffs.HasBuff(buffName);
        }

        /// <summary>
        /// Needs at least 10% of capacity, with a tolerance of 0.001. For capacity 200, the
        /// threshold is 20, and a remaining 19.9995 still passes.
        /// </summary>
        private static bool HasPanaceaEnergy(EntityDrone drone)
        {
            return DTIODroneBatteryRuntime.TryGetBatteryStatus(drone, out DTIODroneBatteryRuntime.DroneBatteryStatus status)
                && status.HasBattery
                && status.Remaining + 0.001f
                    >= status.Capacity * 0.1f;
        }

        private static bool HasPanaceaCondition(EntityAlive target)
        {
            if (target == null)
            {
                return false;
            }

            for (int i = 0; i < PanaceaConditionBuffNames.Length; i++)
            {
                if (target.Buffs.HasBuff(PanaceaConditionBuffNames[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The industrial signal wins over recorded activity. Otherwise an unexpired melee record
        /// selects the combat stim and a ranged record the ballistic serum. Other categories,
        /// expired records or an already active protocol buff give false. Expired records are only
        /// skipped here, not removed.
        /// </summary>
        private static bool TrySelectT5Protocol(
            EntityAlive target,
            out string itemName,
            out string buffName)
        {
            itemName = null;
            buffName = null;
            if (target == null)
            {
                return false;
            }

            if (target.Buffs.HasBuff(IndustrialActivitySignalBuffName))
            {
                itemName = IndustrialCatalystItemName;
                buffName = IndustrialCatalystBuffName;
            }
            else if (RecentActivities.TryGetValue(target.entityId, out RecentMedicalActivity recentActivity)
                && Time.time <= recentActivity.ExpiresAt)
            {
                switch (recentActivity.Category)
                {
                    case MedicalActivityCategory.Melee:
                        itemName = CombatStimItemName;
                        buffName = CombatStimBuffName;
                        break;
                    case MedicalActivityCategory.Ranged:
                        itemName = BallisticSerumItemName;
                        buffName = BallisticSerumBuffName;
                        break;
                }
            }

            return !string.IsNullOrEmpty(itemName)
                && !string.IsNullOrEmpty(buffName)
                && !target.Buffs.HasBuff(buffName);
        }

        /// <summary>
        /// Returns true when vanilla healing should handle this target. Because &amp;&amp; binds
        /// tighter than ||, the internal bleeding test reads as: (max unchanged and health below
        /// max minus the weapon threshold) or health below 67% of modified max, and in both cases
        /// no medical regeneration. For example, a max of 100 and health 60 qualify, since 60 is
        /// below 67. Such targets need a bandage or kit, or a regeneration item when also bleeding.
        /// </summary>
        private static bool HasVanillaTreatmentPriority(DroneWeapons.HealBeamWeapon weapon, EntityAlive target)
        {
            if (weapon == null || target == null || target.IsDead())
            {
                return false;
            }

            bool hasFirstAidBandage = weapon.hasItem(DroneWeapons.HealBeamWeapon.HealItemType.MedkitFirstAidBandage);
            bool hasFirstAidKit = weapon.hasItem(DroneWeapons.HealBeamWeapon.HealItemType.MedkitFirstAidKit);
            bool hasRegeneration = weapon.hasItem(DroneWeapons.HealBeamWeapon.HealItemType.MedkitRegeneration);
            bool vanillaNeedsHealing = target.IsAlive()
                && !target.Buffs.HasBuff("buffHealHealth")
                && target.GetCVar("medicalRegHealthAmount") == 0f
                && target.Health < target.Stats.Health.ModifiedMax;
            float vanillaMaxHealth = target.GetMaxHealth();
            float modifiedMax = target.Stats.Health.ModifiedMax;
            bool vanillaHasInternalBleeding = (vanillaMaxHealth == modifiedMax
                    && target.Health < vanillaMaxHealth - weapon.HealDamageThreshold
                    || target.Health < modifiedMax * 0.67f)
                && target.GetCVar("medicalRegHealthAmount") == 0f;
            bool vanillaHasLegacyBleeding = target.Buffs.HasBuff("buffInjuryBleeding");

            if (vanillaHasInternalBleeding || vanillaNeedsHealing)
            {
                return hasFirstAidBandage || hasFirstAidKit || vanillaHasLegacyBleeding && hasRegeneration;
            }

            // Without healing need, vanilla keeps priority only for bleeding, and then any of the
            // three items will do.
            return vanillaHasLegacyBleeding && (hasRegeneration || hasFirstAidBandage || hasFirstAidKit);
        }

        /// <summary>
        /// Counts as untreated only when the infection buff is present and the cure counter is 0 or
        /// less.
        /// </summary>
        private static bool HasUntreatedInfection(EntityAlive target)
        {
            return target != null
                && target.Buffs.HasBuff("buffInfectionMain")
                && target.GetCVar("$infectionCureCounter") <= 0f;
        }

        private static bool HasBrokenLimb(EntityAlive target)
        {
            return target != null
                && (target.Buffs.HasBuff("buffLegBroken") || target.Buffs.HasBuff("buffArmBroken"));
        }

        /// <summary>
        /// True on the first trauma buff present, except that an abrasion already marked as treated
        /// does not count.
        /// </summary>
        private static bool HasTreatableTrauma(EntityAlive target)
        {
            if (target == null)
            {
                return false;
            }

            for (int i = 0; i < TraumaBuffNames.Length; i++)
            {
                string buffName = TraumaBuffNames[i];
                if (!target.Buffs.HasBuff(buffName))
                {
                    continue;
                }

                if (buffName == "buffInjuryAbrasion" && target.Buffs.HasBuff("buffInjuryAbrasionTreated"))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the ItemValue of the first non-empty stack whose class name matches exactly; the
        /// caller debits the bag separately.
        /// </summary>
        private static bool TryFindBagTreatment(EntityDrone drone, string itemName, out ItemValue itemValue)
        {
            itemValue = null;
            if (drone == null || drone.bag == null || drone.bag.GetSlots() == null)
            {
                return false;
            }

            foreach (ItemStack stack in drone.bag.GetSlots())
            {
                if (stack == null || stack.IsEmpty() || stack.itemValue == null || stack.itemValue.ItemClass == null
                    || !string.Equals(stack.itemValue.ItemClass.Name, itemName, StringComparison.Ordinal))
                {
                    continue;
                }

                itemValue = stack.itemValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Empties inventory slot 0 and forces a holding update so the temporary treatment item is
        /// no longer held.
        /// </summary>
        private static void ClearTemporaryTreatmentItem(EntityDrone drone)
        {
            if (drone == null || drone.inventory == null)
            {
                return;
            }

            drone.inventory.SetItem(0, ItemStack.Empty);
            drone.inventory.ForceHoldingItemUpdate();
        }

        /// <summary>
        /// Stores the drone id plus 1; a null weapon or drone stores 0, which clears any mark.
        /// </summary>
        private static void MarkForcedVanillaFallback(DroneWeapons.HealBeamWeapon weapon)
        {
            EntityDrone drone = weapon != null ? weapon.entity as EntityDrone : null;
            forcedVanillaFallbackDroneToken = drone != null ? drone.entityId + 1 : 0;
        }

        private static void LogCustomTreatmentFallback(
            EntityDrone drone,
            EntityAlive target,
            string itemName,
            string reason,
            Exception error)
        {
            DTIOLog.Medic("custom-treatment-fallback",
                "drone=" + (drone != null ? drone.entityId : -1)
                + " target=" + (target != null ? target.entityId : -1)
                + " item=" + (itemName ?? "none")
                + " reason=" + reason
                + (error != null ? " error=" + error.Message : string.Empty));
        }

        /// <summary>
        /// The beam effect carries the treatment tint and a marker sound name, so receivers can
        /// tint the particles and intercept the sound. The target effect is built without colour
        /// and then tinted. On a server it is sent to clients and also spawned locally unless the
        /// server is dedicated.
        /// </summary>
        private static void PlayCustomTreatmentEffects(
            DroneWeapons.HealBeamWeapon weapon,
            EntityDrone drone,
            EntityAlive target,
            string itemName)
        {
            GetTreatmentPresentation(itemName, out Color treatmentColor, out float pitchShift);
            // For example, a pitch shift of -0.1 gives the marker name
            // "dtio_treatment_pitch:-0.100".
            string markedSoundName = TreatmentSoundMarkerPrefix
                + pitchShift.ToString("0.000", CultureInfo.InvariantCulture);
            ParticleEffect beamEffect = new ParticleEffect(
                "drone_heal_beam",
                drone.position,
                Quaternion.LookRotation(target.getHeadPosition() - drone.position),
                1f,
                treatmentColor,
                markedSoundName,
                drone.transform,
                1f);
            Transform clonedBeam = weapon.SpawnDroneParticleEffect(
                beamEffect,
                drone.entityId,
                DroneWeapons.NetPackageDroneParticleEffect.cActionType.Play);
            // Display time is set only where a beam instance exists and rendering happens.
            if (clonedBeam != null && !GameManager.IsDedicatedServer)
            {
                clonedBeam.GetComponent<DroneBeamParticle>().SetDisplayTime(weapon.actionTime);
            }

            ParticleEffect playerEffect = new ParticleEffect(
                "drone_heal_player",
                Vector3.zero,
                Quaternion.identity,
                1f,
                Color.clear,
                null,
                target.transform);
            playerEffect.color = treatmentColor;

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null && connectionManager.IsServer)
            {
                connectionManager.SendPackage(NetPackageManager
                    .GetPackage<NetPackageParticleEffect>()
                    .Setup(playerEffect, target.entityId, false, false));
                if (!GameManager.IsDedicatedServer)
                {
                    GameManager.Instance.SpawnParticleEffectClient(playerEffect, target.entityId);
                }
            }
        }

        /// <summary>
        /// Maps each custom item to a beam tint and pitch shift. The final branch covers the
        /// industrial catalyst and any unlisted name.
        /// </summary>
        private static void GetTreatmentPresentation(string itemName, out Color color, out float pitchShift)
        {
            if (string.Equals(itemName, TraumaNanogelItemName, StringComparison.Ordinal))
            {
                color = new Color(0.12f, 0.88f, 1.00f, 1.00f);
                pitchShift = 0.03f;
            }
            else if (string.Equals(itemName, OsteoFoamItemName, StringComparison.Ordinal))
            {
                color = new Color(0.70f, 0.86f, 1.00f, 1.00f);
                pitchShift = -0.10f;
            }
            else if (string.Equals(itemName, SeptiPurgeItemName, StringComparison.Ordinal))
            {
                color = new Color(0.30f, 1.00f, 0.32f, 1.00f);
                pitchShift = 0.08f;
            }
            else if (string.Equals(itemName, PanaceaItemName, StringComparison.Ordinal))
            {
                color = new Color(0.86f, 0.38f, 1.00f, 1.00f);
                pitchShift = -0.14f;
            }
            else if (string.Equals(itemName, CombatStimItemName, StringComparison.Ordinal))
            {
                color = new Color(1.00f, 0.16f, 0.05f, 1.00f);
                pitchShift = -0.04f;
            }
            else if (string.Equals(itemName, BallisticSerumItemName, StringComparison.Ordinal))
            {
                color = new Color(0.12f, 0.42f, 1.00f, 1.00f);
                pitchShift = 0.12f;
            }
            else if (string.Equals(itemName, KineticSerumItemName, StringComparison.Ordinal))
            {
                color = new Color(0.14f, 1.00f, 0.68f, 1.00f);
                pitchShift = 0.16f;
            }
            else
            {
                color = new Color(1.00f, 0.70f, 0.04f, 1.00f);
                pitchShift = -0.16f;
            }
        }

        /// <summary>
        /// Recolours only heal beam and heal player effects whose colour alpha is above 0.001, so
        /// untinted effects keep their look. Start colours take the tint and keep their alpha.
        /// Colour-over-lifetime and colour-by-speed gradients become white, so they do not tint
        /// twice. Particle renderer materials go white, other renderers take the tint, emission
        /// uses 65% of the tint, and every child light takes the tint.
        /// </summary>
        internal static void ApplyTreatmentParticleTint(ParticleEffect effect, Transform root)
        {
            if (effect == null || root == null || effect.color.a <= 0.001f
                || effect.ParticleId != HealBeamParticleId
                    && effect.ParticleId != HealPlayerParticleId)
            {
                return;
            }

            Color tint = effect.color;
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem.MainModule main = systems[i].main;
                main.startColor = TintGradient(main.startColor, tint);

                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = systems[i].colorOverLifetime;
                if (colorOverLifetime.enabled)
                {
                    colorOverLifetime.color = TintGradient(colorOverLifetime.color, Color.white);
                }

                ParticleSystem.ColorBySpeedModule colorBySpeed = systems[i].colorBySpeed;
                if (colorBySpeed.enabled)
                {
                    colorBySpeed.color = TintGradient(colorBySpeed.color, Color.white);
                }
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Particle system renderers already get the tint through startColor, so their
                // material is set to white to avoid tinting twice.
                Color materialColor = renderers[i].GetComponent<ParticleSystem>() != null ? Color.white : tint;
                foreach (Material runtimeMaterial in renderers[i].materials)
                {
                    if (runtimeMaterial == null)
                    {
                        continue;
                    }

                    if (runtimeMaterial.HasProperty("_Color"))
                    {
                        runtimeMaterial.SetColor("_Color", materialColor);
                    }
                    if (runtimeMaterial.HasProperty("_TintColor"))
                    {
                        runtimeMaterial.SetColor("_TintColor", materialColor);
                    }
                    if (runtimeMaterial.HasProperty("_EmissionColor"))
                    {
                        runtimeMaterial.SetColor("_EmissionColor", tint * 0.65f);
                    }
                }
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = tint;
            }
        }

        /// <summary>
        /// Keeps each mode's alpha while replacing its colour. For example, a Color mode with alpha
        /// 0.5 becomes the tint at alpha 0.5. The default branch rebuilds from the single gradient
        /// for the remaining modes.
        /// </summary>
        private static ParticleSystem.MinMaxGradient TintGradient(ParticleSystem.MinMaxGradient source, Color tint)
        {
            switch (source.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(WithAlpha(tint, source.color.a));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(
                        WithAlpha(tint, source.colorMin.a),
                        WithAlpha(tint, source.colorMax.a));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        TintGradientKeys(source.gradientMin, tint),
                        TintGradientKeys(source.gradientMax, tint));
                default:
                    return new ParticleSystem.MinMaxGradient(TintGradientKeys(source.gradient, tint));
            }
        }

        /// <summary>
        /// Builds a flat two-key gradient in the tint but keeps the source alpha keys; a null
        /// source gets fully opaque alpha.
        /// </summary>
        private static Gradient TintGradientKeys(Gradient source, Color tint)
        {
            Gradient gradient = new Gradient();
            GradientAlphaKey[] alphaKeys = source != null
                ? source.alphaKeys
                : new GradientAlphaKey[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f)
                };
            gradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(WithAlpha(tint, 1f), 0f),
                    new GradientColorKey(WithAlpha(tint, 1f), 1f)
                },
                alphaKeys);
            return gradient;
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// A return of true tells the caller to continue with normal handling. For a marked name,
        /// the treatment sound group is played at the marker's pitch, clamped to the range -0.18 to
        /// 0.18, and true is returned in result when a handle was obtained.
        /// </summary>
        internal static bool InterceptTreatmentSoundClient(
            int entityId,
            Vector3 position,
            string soundName,
            float volumeScale,
            ref bool result)
        {
            if (!TryParseTreatmentSoundMarker(soundName, out float pitchShift))
            {
                return true;
            }

            Audio.Handle handle = Audio.Manager.Play(position, TreatmentSoundGroup, entityId, true, volumeScale);
            if (handle != null)
            {
                handle.SetPitch(Mathf.Clamp(pitchShift, -0.18f, 0.18f));
            }
            result = handle != null;
            return false;
        }

        /// <summary>
        /// For a marked name, the AI director hears the real sound group rather than the marker
        /// text, and the call reports success without playing anything on the server.
        /// </summary>
        internal static bool InterceptTreatmentSoundServer(
            int entityId,
            Vector3 position,
            string soundName,
            float volumeScale,
            ref bool result)
        {
            if (!TryParseTreatmentSoundMarker(soundName, out _))
            {
                return true;
            }

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager != null
                && connectionManager.IsServer
                && GameManager.Instance != null
                && GameManager.Instance.World != null
                && GameManager.Instance.World.aiDirector != null)
            {
                GameManager.Instance.World.aiDirector.OnSoundPlayedAtPosition(
                    entityId,
                    position,
                    TreatmentSoundGroup,
                    volumeScale);
            }

            result = true;
            return false;
        }

        /// <summary>
        /// Parses the suffix with the invariant culture, matching the "0.000" invariant formatting
        /// used to build the marker.
        /// </summary>
        private static bool TryParseTreatmentSoundMarker(string soundName, out float pitchShift)
        {
            pitchShift = 0f;
            return !string.IsNullOrEmpty(soundName)
                && soundName.StartsWith(TreatmentSoundMarkerPrefix, StringComparison.Ordinal)
                && float.TryParse(
                    soundName.Substring(TreatmentSoundMarkerPrefix.Length),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out pitchShift);
        }

        /// <summary>
        /// Both packages are attempted on every call even if the first fails. The result is true
        /// only when both are mapped.
        /// </summary>
        private static bool EnsureNetPackageRegistered()
        {
            registeredNetPackage = EnsurePackageRegistered(
                typeof(NetPackageDTIODroneHealRequest),
                PackageTypeName,
                PreferredPackageId,
                registeredNetPackage);
            registeredCooldownProjectionPackage = EnsurePackageRegistered(
                typeof(NetPackageDTIODroneMedicCooldownProjection),
                CooldownProjectionPackageTypeName,
                PreferredCooldownProjectionPackageId,
                registeredCooldownProjectionPackage);
            return registeredNetPackage && registeredCooldownProjectionPackage;
        }

        /// <summary>
        /// Adds the name-to-type entry first. A cached success or an existing id returns true, and
        /// tables that are not ready return false. A KeyNotFoundException falls through silently to
        /// mapping. The preferred slot is used when it is in range and empty, otherwise the highest
        /// empty slot found scanning downward. Success is confirmed by reading the id back.
        /// </summary>
        private static bool EnsurePackageRegistered(
            Type packageType,
            string packageTypeName,
            int preferredPackageId,
            bool alreadyRegistered)
        {
            try
            {
                if (!NetPackageManager.knownPackageTypes.ContainsKey(packageTypeName))
                {
                    NetPackageManager.knownPackageTypes.Add(packageTypeName, packageType);
                }

                if (alreadyRegistered)
                {
                    return true;
                }

                if (NetPackageManager.PackageMappings == null
                    || NetPackageManager.packageClassToPackageId == null)
                {
                    return false;
                }

                if (NetPackageManager.GetPackageId(packageType) >= 0)
                {
                    return true;
                }
            }
            catch (KeyNotFoundException)
            {
            }
            catch (Exception exception)
            {
                DTIOLog.Medic("package-check-failed", "type=" + packageTypeName + " error=" + exception.Message);
            }

            try
            {
                Type[] mappings = NetPackageManager.PackageMappings;
                int id = preferredPackageId >= 0
                    && preferredPackageId < mappings.Length
                    && mappings[preferredPackageId] == null
                        ? preferredPackageId
                        : -1;
                if (id < 0)
                {
                    for (int i = mappings.Length - 1; i >= 0; i--)
                    {
                        if (mappings[i] == null)
                        {
                            id = i;
                            break;
                        }
                    }
                }

                if (id < 0)
                {
                    return false;
                }

                NetPackageManager.AddPackageMapping(id, packageType);
                bool registered = NetPackageManager.GetPackageId(packageType) >= 0;
                DTIOLog.Medic("package-map",
                    "type=" + packageTypeName
                    + " id=" + id.ToString(CultureInfo.InvariantCulture)
                    + " registered=" + registered);
                return registered;
            }
            catch (Exception exception)
            {
                DTIOLog.Medic("package-map-failed", "type=" + packageTypeName + " error=" + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Formats with at most three decimals in the invariant culture: 4.25 gives "4.25", 1/3
        /// gives "0.333" and 2 gives "2".
        /// </summary>
        private static string Format(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            ResetProtocolActivity();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            ResetProtocolActivity();
        }

        /// <summary>
        /// Clears combat activity, pending reviews, the suppression flag and client projection
        /// fields when the world or game shuts down.
        /// </summary>
        private static void ResetProtocolActivity()
        {
            RecentActivities.Clear();
            PendingCombatActivities.Clear();
            PendingCombatReviewBuffer.Clear();
            nextPendingCombatReviewAt = 0f;
            suppressVanillaHealCooldownBuff = false;
            clientCooldownProjectionActive = false;
            clientCooldownProjectionOwnerId = -1;
            clientCooldownProjectionDeadline = 0f;
            nextClientCooldownRefreshAt = 0f;
        }
    }
}
