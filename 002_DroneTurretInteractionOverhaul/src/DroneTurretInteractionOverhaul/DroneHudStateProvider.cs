/*
 * Builds one HUD row per drone owned by the local player, refilling a list the caller passes in.
 * Collect reads the owner's roster into a static buffer. Drones that are not loaded get a remote
 * placeholder row. Loaded drones get an ammo readout, a status chosen by priority in
 * BuildDroneStatus, an auto-loot dialogue message and a bubble tone. The combat state comes from
 * ResolveCombatPresentation and goes into the status, then into the combat dialogue observer and
 * the tone. DroneBuffer and AmmoBuffer are static and shared by every call, so two Collect runs
 * must not overlap; Reset clears them along with the related caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// One HUD row. Remote rows set only name, avatar, colours, status, expression "none" and
    /// IsRemote, and every other field keeps its default, so Drone and AmmoText are null there.
    /// </summary>
    public sealed class DTIODroneHudSnapshot
    {
        public EntityDrone Drone;
        public string DroneName;
        public int AvatarId;
        public int AvatarColorRgb;
        public int NameColorRgb;
        /// <summary>
        /// Empty when the repair icon replaces the count, and "-" when the drone has neither a
        /// weapon nor a repair module. Otherwise it holds the formatted count, such as "42" or
        /// "999+".
        /// </summary>
        public string AmmoText;
        /// <summary>
        /// Null when no icon applies, which happens for a loaded drone with no weapon and no repair
        /// module.
        /// </summary>
        public string AmmoIconFile;
        /// <summary>
        /// True for shut-down or disabled drones and for drones with only a repair module; AmmoText
        /// is then empty.
        /// </summary>
        public bool RepairIconOnly;
        public Color AmmoColor;
        public string StatusText;
        public Color StatusColor;
        public string Expression;
        public string DialogueText;
        /// <summary>
        /// True when the HUD message was reported as an error.
        /// </summary>
        public bool DialogueIsError;

        /// <summary>
        /// Visual tone of the dialogue bubble, resolved from the message flags
        /// and the combat state.
        /// </summary>
        internal DTIODroneHudDialogueTone DialogueTone;

        /// <summary>
        /// Keeps the enum default unless the status came from the attack or threat branch of
        /// BuildDroneStatus. This holds even when a higher-priority status, such as an empty
        /// battery, hides a live fight.
        /// </summary>
        internal DTIODroneHudCombatState CombatState;
        /// <summary>
        /// Target id from the combat presentation. It is -1 for a raid with no resolved target and
        /// 0 when no presentation was attached.
        /// </summary>
        internal int CombatTargetEntityId;

        /// <summary>
        /// Filled only for loaded drones; remote rows keep the struct default.
        /// </summary>
        public DTIODroneBatteryRuntime.DroneBatteryStatus BatteryStatus;
        public bool IsRemote;
    }

    public static class DTIODroneHudStateProvider
    {
        /// <summary>
        /// Icon files picked by Collect: the wrench for shut-down or repair-only drones, the
        /// launcher for launcher weapons and the bullets for every other weapon kind.
        /// </summary>
        public const string RepairIconFile = "dtio_player_hud_repair_wrench.png";
        public const string AmmoIconFile = "dtio_player_hud_ammo_bullets.png";
        public const string LauncherIconFile = "dtio_player_hud_launcher.png";

        /// <summary>
        /// Собирает снимки HUD для дронов игрока.
        /// output переиспользуется вызывающим кодом и очищается в начале.
        /// </summary>
        public static void Collect(EntityPlayerLocal player, List<DTIODroneHudSnapshot> output)
        {
            // Cleared first so the caller can pass in the same list each time; a null player
            // leaves it empty.
            output.Clear();
            if (player == null)
            {
                return;
            }

            // Fills the shared static DroneBuffer, and rows are added in the order that buffer
            // lists the drones.
            DTIODroneRecallRuntime.CollectOwnedDrones(player, DroneBuffer);
            for (int rosterIndex = 0; rosterIndex < DroneBuffer.Count; rosterIndex++)
            {
                DTIODroneRosterEntry entry = DroneBuffer[rosterIndex];
                if (!entry.IsLoaded)
                {
                    // Дрон не загружен: строка остаётся с именем и аватаром из
                    // реестра и удалённым статусом.
                    output.Add(new DTIODroneHudSnapshot
                    {
                        DroneName = TrimName(entry.DisplayName),
                        AvatarId = entry.AvatarId,
                        AvatarColorRgb = entry.AvatarColorRgb,
                        NameColorRgb = entry.NameColorRgb,
                        StatusText = DTIOLocalization.Get("dtioHudRemote"),
                        StatusColor = StatusRemote,
                        Expression = "none",
                        IsRemote = true
                    });
                    continue;
                }

                EntityDrone drone = entry.Drone;
                bool hasWeapon = DTIODroneGunRuntime.TryGetInstalledWeaponMod(drone, out ItemValue weaponMod);
                bool hasRepair = DTIODroneBatteryRuntime.HasRepairModule(drone);
                // The success flag is not checked; the out value is stored in the row as it comes
                // back.
                DTIODroneBatteryRuntime.TryGetBatteryStatus(drone, out DTIODroneBatteryRuntime.DroneBatteryStatus batteryStatus);
                // -1 marks a count that was never taken, and it survives only when there is no
                // weapon. BuildDroneStatus reads ammo only when hasWeapon is true, so an unarmed
                // drone never shows "ammo missing".
                int ammoCount = -1;
                string ammoText = "-";
                string ammoIconFile = null;
                bool repairIconOnly = false;
                Color ammoColor = StatusIdle;
                // Shutdown is tested before the weapon, so an armed but disabled drone shows the
                // wrench instead of its ammo. BuildDroneStatus runs the same test, which keeps the
                // icon and the status text in step.
                if (DTIODroneBehaviorCoordinator.IsDamageShutdown(drone) || drone.GetState() == EntityDrone.State.Disabled)
                {
                    ammoText = string.Empty;
                    ammoIconFile = RepairIconFile;
                    repairIconOnly = true;
                    ammoColor = IconWhite;
                }
                else if (hasWeapon)
                {
                    // Loads the mod's ammo entries into the shared AmmoBuffer, which is then
                    // handed to CountDroneAmmo.
                    DTIODroneGunRuntime.ReadAmmoItems(weaponMod, AmmoBuffer);
                    ammoCount = DTIODroneGunRuntime.CountDroneAmmo(drone, AmmoBuffer);
                    DTIODroneGunRuntime.DroneWeaponKind weaponKind = DTIODroneGunRuntime.ReadWeaponKind(weaponMod);
                    ammoColor = AmmoStatusColor(weaponKind, ammoCount);
                    ammoIconFile = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Launcher ? LauncherIconFile : AmmoIconFile;
                    ammoText = FormatAmmo(ammoCount);
                }
                else if (hasRepair)
                {
                    // Только ремонтный модуль: вместо счётчика показывается значок ремонта.
                    ammoText = string.Empty;
                    ammoIconFile = RepairIconFile;
                    repairIconOnly = true;
                    ammoColor = IconWhite;
                }

                // The same ammoCount feeds the status, so the red readout and the "ammo missing"
                // text come from one number.
                DroneHudStatus droneStatus = BuildDroneStatus(drone, weaponMod, hasWeapon, ammoCount);
                // Called for every loaded drone on every Collect, including non-combat statuses
                // whose state and target are at their defaults.
                DTIODroneCombatDialogueRuntime.Observe(
                    player,
                    drone,
                    droneStatus.CombatState,
                    droneStatus.TargetEntityId,
                    droneStatus.OpenableDoorRoute);
                // Сообщение автолута для пузыря диалога, если оно есть.
                string dialogueText;
                bool dialogueIsError;
                bool dialogueIsCritical;
                // When the call fails, the out values are reset explicitly so that a missing
                // message resolves to the None tone.
                if (!DTIODroneAutoLootRuntime.TryGetHudMessage(drone, out dialogueText, out dialogueIsError, out dialogueIsCritical))
                {
                    dialogueText = null;
                    dialogueIsError = false;
                    dialogueIsCritical = false;
                }

                DTIODroneHudDialogueTone dialogueTone = ResolveDialogueTone(
                    droneStatus.CombatState,
                    dialogueText,
                    dialogueIsError,
                    dialogueIsCritical);

                // Loaded rows take their name from the rename runtime, while the avatar and
                // colours still come from the roster entry.
                output.Add(new DTIODroneHudSnapshot
                {
                    Drone = drone,
                    DroneName = TrimName(DTIODroneRenameRuntime.GetDisplayName(drone)),
                    AvatarId = entry.AvatarId,
                    AvatarColorRgb = entry.AvatarColorRgb,
                    NameColorRgb = entry.NameColorRgb,
                    AmmoText = ammoText,
                    AmmoIconFile = ammoIconFile,
                    RepairIconOnly = repairIconOnly,
                    AmmoColor = ammoColor,
                    StatusText = droneStatus.Text,
                    StatusColor = droneStatus.Color,
                    Expression = droneStatus.Expression,
                    DialogueText = dialogueText,
                    DialogueIsError = dialogueIsError,
                    DialogueTone = dialogueTone,
                    CombatState = droneStatus.CombatState,
                    CombatTargetEntityId = droneStatus.TargetEntityId,
                    BatteryStatus = batteryStatus,
                    IsRemote = false
                });
            }
        }

        /// <summary>
        /// Clears both shared buffers, the recall identity cache and the combat dialogue state;
        /// Collect never calls it.
        /// </summary>
        public static void Reset()
        {
            DroneBuffer.Clear();
            AmmoBuffer.Clear();
            DTIODroneRecallRuntime.ResetIdentityCache();
            DTIODroneCombatDialogueRuntime.Reset();
        }

        /// <summary>
        /// Определяет тон пузыря: критический, ошибка, атака, угроза или
        /// информационный, в зависимости от флагов сообщения и боевого состояния.
        /// </summary>
        private static DTIODroneHudDialogueTone ResolveDialogueTone(
            DTIODroneHudCombatState combatState,
            string dialogueText,
            bool dialogueIsError,
            bool dialogueIsCritical)
        {
            // The checks run in priority order and the first match wins. With no text the tone is
            // None even if flags are set; critical beats error, and error beats any combat state.
            // Example: an error message while Firing gives Error, not Attack; no flags and a
            // non-combat state give Info.
            if (string.IsNullOrEmpty(dialogueText))
            {
                return DTIODroneHudDialogueTone.None;
            }
            if (dialogueIsCritical)
            {
                return DTIODroneHudDialogueTone.Critical;
            }
            if (dialogueIsError)
            {
                return DTIODroneHudDialogueTone.Error;
            }
            if (combatState == DTIODroneHudCombatState.RouteConfirmed ||
                combatState == DTIODroneHudCombatState.Firing)
            {
                return DTIODroneHudDialogueTone.Attack;
            }
            if (combatState == DTIODroneHudCombatState.ThreatSearching ||
                combatState == DTIODroneHudCombatState.RaidConfirmed)
            {
                return DTIODroneHudDialogueTone.Threat;
            }

            return DTIODroneHudDialogueTone.Info;
        }

        /// <summary>
        /// Thresholds depend on the weapon kind, and a count of zero or less is always low.
        /// Launcher: 1 is low, 2–3 warn, 4 and up good. Sniper: up to 3 low, 4–8 warn, 9 and up
        /// good. Any other kind: up to 20 low, 21–60 warn, 61 and up good, so 45 rounds gives
        /// AmmoWarn.
        /// </summary>
        private static Color AmmoStatusColor(DTIODroneGunRuntime.DroneWeaponKind weaponKind, int ammoCount)
        {
            if (ammoCount <= 0)
            {
                return AmmoLow;
            }

            if (weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Launcher)
            {
                if (ammoCount <= 1)
                {
                    return AmmoLow;
                }
                return ammoCount > 3 ? AmmoGood : AmmoWarn;
            }

            if (weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Sniper)
            {
                if (ammoCount <= 3)
                {
                    return AmmoLow;
                }
                return ammoCount > 8 ? AmmoGood : AmmoWarn;
            }

            if (ammoCount <= 20)
            {
                return AmmoLow;
            }

            return ammoCount > 60 ? AmmoGood : AmmoWarn;
        }

        /// <summary>
        /// Null or empty names become "Drone", and names of up to 18 characters are kept as they
        /// are. Longer names keep 17 characters plus a dot, so a 25-character name comes back 18
        /// characters long.
        /// </summary>
        private static string TrimName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "Drone";
            }

            return name.Length <= 18 ? name : name.Substring(0, 17) + ".";
        }

        private static string FormatAmmo(int ammoCount)
        {
            // Counts above 999 collapse to "999+", while 999 itself prints as "999".
            return ammoCount <= 999 ? ammoCount.ToString(CultureInfo.InvariantCulture) : "999+";
        }

        /// <summary>
        /// Walks a fixed priority list and returns the first match. The order is: null drone,
        /// shutdown, base logistics, missing battery, empty battery, healing, no ammo, attack,
        /// threat, loot, return or sleep, stay, quiet, near owner, follow, and finally idle. Only
        /// the attack and threat results carry combat data, so reordering these checks changes what
        /// reaches Observe and the dialogue tone.
        /// </summary>
        private static DroneHudStatus BuildDroneStatus(EntityDrone drone, ItemValue weaponMod, bool hasWeapon, int ammoCount)
        {
            if (drone == null)
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudIdle"), StatusIdle, "shy");
            }

            EntityDrone.State currentState = drone.GetState();
            if (DTIODroneBehaviorCoordinator.IsDamageShutdown(drone) || currentState == EntityDrone.State.Disabled)
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudShutdown"), StatusPowerEmpty, "shutdown");
            }

            // Only the charging, queued and unloading statuses end the walk here; any other
            // logistics status falls through to the battery checks.
            if (DTIODroneBaseLogisticsRuntime.TryGetHudStatus(drone, out DTIODroneBaseLogisticsRuntime.DroneLogisticsStatus logisticsStatus))
            {
                if (logisticsStatus == DTIODroneBaseLogisticsRuntime.DroneLogisticsStatus.Charging)
                {
                    return new DroneHudStatus(DTIOLocalization.Get("dtioHudCharging"), StatusCharging, "charging");
                }

                if (logisticsStatus == DTIODroneBaseLogisticsRuntime.DroneLogisticsStatus.WaitingForCharge)
                {
                    return new DroneHudStatus(DTIOLocalization.Get("dtioHudChargingQueued"), StatusChargeQueue, "none");
                }

                if (logisticsStatus == DTIODroneBaseLogisticsRuntime.DroneLogisticsStatus.Unloading)
                {
                    return new DroneHudStatus(DTIOLocalization.Get("dtioHudUnloading"), StatusUnloading, "none");
                }
            }

            // Queried again here instead of taken from Collect. The success flag is ignored, and
            // only HasBattery and HasCharge are read.
            DTIODroneBatteryRuntime.TryGetBatteryStatus(drone, out DTIODroneBatteryRuntime.DroneBatteryStatus batteryStatus);
            if (!batteryStatus.HasBattery)
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudBatteryRequired"), StatusPowerEmpty, "power");
            }

            if (!batteryStatus.HasCharge)
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudPowerDepleted"), StatusPowerEmpty, "power");
            }

            if (DTIODroneMedicRuntime.IsHealOperationActive(drone))
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudHealing"), StatusFollow, "heal");
            }

            // The hasWeapon guard keeps the -1 sentinel of an unarmed drone from reading as an
            // empty magazine.
            if (hasWeapon && ammoCount <= 0)
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudAmmoMissing"), AmmoLow, "panic");
            }

            // No weapon is resolved for unarmed drones, so outside a replicated client projection
            // they can show a target but never Firing.
            DroneWeapons.Weapon installedWeapon = hasWeapon ? ResolveInstalledWeapon(drone, weaponMod) : null;
            DroneHudCombatPresentation combatPresentation = ResolveCombatPresentation(drone, installedWeapon);
            if (combatPresentation.State == DTIODroneHudCombatState.RouteConfirmed ||
                combatPresentation.State == DTIODroneHudCombatState.Firing)
            {
                return new DroneHudStatus(
                    DTIOLocalization.Get("dtioHudAttacking"),
                    StatusAttack,
                    "attack",
                    combatPresentation);
            }
            // A raid directive and an unconfirmed target share the threat text, shown in the ammo
            // warning colour.
            if (combatPresentation.State == DTIODroneHudCombatState.ThreatSearching ||
                combatPresentation.State == DTIODroneHudCombatState.RaidConfirmed)
            {
                return new DroneHudStatus(
                    DTIOLocalization.Get("dtioHudThreatDetected"),
                    AmmoWarn,
                    "alert",
                    combatPresentation);
            }

            string lootStatus;
            // The loot text is used as returned, with no localization lookup here.
            if (DTIODroneAutoLootRuntime.TryGetLootStatus(drone, out lootStatus))
            {
                return new DroneHudStatus(lootStatus, StatusLoot, "happy");
            }

            // Возврат и спящий режим показываются как синхронизация.
            if (currentState == EntityDrone.State.Return || currentState == EntityDrone.State.Sleeper)
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudSynchronizing"), StatusFollow, "alert");
            }

            // An Idle state or a Stay order wins over quiet mode and the distance to the owner.
            if (currentState == EntityDrone.State.Idle || drone.OrderState == EntityDrone.Orders.Stay)
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudStay"), StatusIdle, "stay");
            }

            if (drone.isQuietMode)
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudQuiet"), StatusQuiet, "quiet");
            }

            // Within 4.5 units of the owner's chest (20.25 squared), a moving drone reads as
            // standby before the follow check is reached.
            if (IsNearOwner(drone, 4.5f))
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudStandby"), StatusIdle, "shy");
            }

            if (currentState == EntityDrone.State.Seek || drone.OrderState == EntityDrone.Orders.Follow)
            {
                return new DroneHudStatus(DTIOLocalization.Get("dtioHudFollowing"), StatusFollow, "happy");
            }

            return new DroneHudStatus(DTIOLocalization.Get("dtioHudIdle"), StatusIdle, "shy");
        }

        /// <summary>
        /// Resolves the combat state in three tiers: a replicated client projection if one exists,
        /// then a live target, then a raid directive. If none applies, it returns the default
        /// value, with the state at its enum default and target id 0.
        /// </summary>
        private static DroneHudCombatPresentation ResolveCombatPresentation(EntityDrone drone, DroneWeapons.Weapon weapon)
        {
            if (drone == null)
            {
                return default(DroneHudCombatPresentation);
            }

            // When a projection exists it is returned unchanged, which skips every local target
            // and weapon check.
            if (DTIODroneCombatPresentationSyncRuntime.TryGetClientProjection(
                drone,
                out DTIODroneHudCombatState replicatedState,
                out int replicatedTargetId,
                out bool replicatedOpenDoorRoute))
            {
                return new DroneHudCombatPresentation(replicatedState, replicatedTargetId, replicatedOpenDoorRoute);
            }

            EntityAlive target = drone.GetAttackTarget();
            DTIOFleetDirective directive;
            // If the drone's own target is missing, dead or being unloaded, the fleet's combat
            // directive is used instead. A failed lookup sets the target to null, because the out
            // call may have written one anyway.
            if (target == null || target.IsDead() || target.IsMarkedForUnload())
            {
                DTIOFleetCombatReadiness fleetReadiness;
                if (!DTIODroneFleetCoordinatorRuntime.TryGetCombatDirective(
                    drone,
                    out target,
                    out fleetReadiness))
                {
                    target = null;
                }
            }

            // Checked again because the target taken from the fleet was not validated.
            if (target != null && !target.IsDead() && !target.IsMarkedForUnload())
            {
                // Firing needs a resolved weapon that may shoot this target now, and it counts as
                // a confirmed route. Otherwise, a route confirmed by the weak-entry radar or the
                // pursuit executor gives RouteConfirmed, and a live target with neither gives
                // ThreatSearching.
                bool firingNow = weapon != null && DTIODroneGunRuntime.PermitsFireNow(drone, weapon, target);
                bool routeConfirmed = firingNow
                    || DTIODroneWeakEntryRadarRuntime.HasConfirmedCombatRoute(drone, target.entityId)
                    || DTIODronePursuitExecutor.HasConfirmedCombatFireRoute(drone, target.entityId);
                // The door flag is read for any live target, whichever of the three states was
                // chosen.
                bool openableDoorRoute = DTIODroneWeakEntryRadarRuntime.HasActiveOpenableDoorPlan(
                    drone,
                    target.entityId);
                return new DroneHudCombatPresentation(
                    firingNow
                        ? DTIODroneHudCombatState.Firing
                        : (routeConfirmed ? DTIODroneHudCombatState.RouteConfirmed : DTIODroneHudCombatState.ThreatSearching),
                    target.entityId,
                    openableDoorRoute);
            }

            // Reached only when there is no live target: a raid directive with a subject id of 0
            // or more shows as RaidConfirmed with target id -1.
            if (DTIODroneFleetCoordinatorRuntime.TryGetDirective(drone, out directive)
                && directive.Family == DTIOFleetTaskFamily.Raid
                && directive.SubjectEntityId >= 0)
            {
                return new DroneHudCombatPresentation(DTIODroneHudCombatState.RaidConfirmed, -1, false);
            }

            return default(DroneHudCombatPresentation);
        }

        /// <summary>
        /// Matches the mod's item name against the drone's weapons, first with an exact lookup and
        /// then with a case-insensitive scan of the installed list. It returns null when the name
        /// cannot be read or nothing matches.
        /// </summary>
        private static DroneWeapons.Weapon ResolveInstalledWeapon(EntityDrone drone, ItemValue weaponMod)
        {
            string weaponItemName = null;
            // Any exception while reading the item name is swallowed and treated as no name.
            try
            {
                weaponItemName = weaponMod != null && weaponMod.ItemClass != null
                    ? weaponMod.ItemClass.GetItemName()
                    : null;
            }
            catch
            {
                weaponItemName = null;
            }

            if (drone == null || string.IsNullOrEmpty(weaponItemName))
            {
                return null;
            }

            DroneWeapons.Weapon exactWeapon = drone.GetInstalledWeapon(weaponItemName);
            if (exactWeapon != null)
            {
                return exactWeapon;
            }

            List<DroneWeapons.Weapon> installedWeapons = drone.GetInstalledWeapons();
            if (installedWeapons == null)
            {
                return null;
            }

            for (int index = 0; index < installedWeapons.Count; index++)
            {
                DroneWeapons.Weapon installedWeapon = installedWeapons[index];
                if (installedWeapon != null
                    && string.Equals(installedWeapon.ItemName, weaponItemName, StringComparison.OrdinalIgnoreCase))
                {
                    return installedWeapon;
                }
            }

            return null;
        }

        private static bool IsNearOwner(EntityDrone drone, float distance)
        {
            EntityAlive owner = drone != null ? drone.Owner : null;
            if (owner != null)
            {
                // Compares squared lengths, which avoids a square root; a drone without an owner
                // is never near.
                return (owner.getChestPosition() - drone.position).sqrMagnitude <= distance * distance;
            }

            return false;
        }

        /// <summary>
        /// Status result. The three-argument constructor attaches the default combat presentation,
        /// so non-combat statuses report the default state and target id 0.
        /// </summary>
        private struct DroneHudStatus
        {
            public readonly string Text;
            public readonly Color Color;
            public readonly string Expression;
            public readonly DTIODroneHudCombatState CombatState;
            public readonly int TargetEntityId;
            public readonly bool OpenableDoorRoute;

            public DroneHudStatus(string text, Color color, string expression)
                : this(text, color, expression, default(DroneHudCombatPresentation))
            {
            }

            public DroneHudStatus(string text, Color color, string expression, DroneHudCombatPresentation combat)
            {
                Text = text;
                Color = color;
                Expression = expression;
                CombatState = combat.State;
                TargetEntityId = combat.TargetEntityId;
                OpenableDoorRoute = combat.OpenableDoorRoute;
            }
        }

        /// <summary>
        /// Combat state, target id and door-route flag, passed from ResolveCombatPresentation into
        /// DroneHudStatus.
        /// </summary>
        private struct DroneHudCombatPresentation
        {
            public readonly DTIODroneHudCombatState State;
            public readonly int TargetEntityId;
            public readonly bool OpenableDoorRoute;

            public DroneHudCombatPresentation(DTIODroneHudCombatState state, int targetEntityId, bool openableDoorRoute)
            {
                State = state;
                TargetEntityId = targetEntityId;
                OpenableDoorRoute = openableDoorRoute;
            }
        }

        /// <summary>
        /// Unity colours with RGBA components from 0 to 1; an alpha below 1 leaves the HUD element
        /// slightly see-through.
        /// </summary>
        private static readonly Color AmmoGood = new Color(0.24f, 0.9f, 0.42f, 0.95f);
        private static readonly Color AmmoWarn = new Color(1f, 0.78f, 0.18f, 0.95f);
        private static readonly Color AmmoLow = new Color(1f, 0.2f, 0.12f, 0.95f);
        private static readonly Color StatusFollow = new Color(0.4f, 0.86f, 1f, 0.92f);
        private static readonly Color StatusIdle = new Color(0.72f, 0.76f, 0.78f, 0.82f);
        private static readonly Color StatusAttack = new Color(1f, 0.38f, 0.16f, 0.96f);
        private static readonly Color StatusLoot = new Color(0.44f, 1f, 0.68f, 0.96f);
        private static readonly Color StatusCharging = new Color(0.2f, 0.7f, 1f, 0.98f);
        private static readonly Color StatusChargeQueue = new Color(0.4f, 0.82f, 1f, 0.94f);
        private static readonly Color StatusUnloading = new Color(0.4f, 1f, 0.66f, 0.96f);
        private static readonly Color StatusQuiet = new Color(0.58f, 0.62f, 0.66f, 0.78f);
        private static readonly Color StatusRemote = new Color(0.72f, 0.62f, 1f, 0.92f);
        private static readonly Color StatusPowerEmpty = new Color(1f, 0.16f, 0.1f, 0.98f);
        private static readonly Color IconWhite = new Color(1f, 1f, 1f, 0.94f);

        /// <summary>
        /// Reused by every Collect call instead of being allocated each time, so calls must not
        /// overlap; Reset clears both lists.
        /// </summary>
        private static readonly List<DTIODroneRosterEntry> DroneBuffer = new List<DTIODroneRosterEntry>();
        private static readonly List<string> AmmoBuffer = new List<string>();
    }
}
