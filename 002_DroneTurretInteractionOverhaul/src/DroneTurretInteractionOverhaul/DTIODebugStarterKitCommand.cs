/*
 * Provides a console command and a matching item action that together hand out a test loadout.
 * Running the command with no argument, or with give or grant, puts one bundle item into the
 * primary local player's inventory, or drops it at the player's feet if the inventory refuses it.
 * Opening that bundle goes through the item action: it checks that the player has an XUi
 * inventory, then lets the base bundle action run. Only when the base action reports success does
 * it grant both item tables and raise the player's level toward 99. Each step reports to the
 * console and by tooltip, counting created stacks, dropped overflow and unknown item names.
 */
using System;
using System.Collections.Generic;

namespace DroneTurretInteractionOverhaul
{
#pragma warning disable IDE1006
    [UnityEngine.Scripting.Preserve]
    public sealed class ItemActionDTIOTestKitBundle : ItemActionOpenBundle
    {
        /// <summary>
        /// The inventory check comes before the base call, so when it fails the base bundle action
        /// is never run and false is returned. Contents are granted only after the base call
        /// returns true, and that same result is passed back to the caller.
        /// </summary>
        public override bool ExecuteInstantAction(EntityAlive entity, ItemStack stack, bool isHeldItem, XUiC_ItemStack stackController)
        {
            // Any entity that is not the local player becomes null here, and HasPlayerInventory
            // then rejects it.
            EntityPlayerLocal player = entity as EntityPlayerLocal;
            if (!DTIODebugStarterKitCommand.HasPlayerInventory(player)) {
                DTIODebugStarterKitCommand.NotifyInventoryUnavailable(player);
                return false;
            }

            bool opened = base.ExecuteInstantAction(entity, stack, isHeldItem, stackController);
            if (opened) {
                DTIODebugStarterKitCommand.GrantBundleContents(player);
            }
            return opened;
        }
    }
#pragma warning restore IDE1006

    public sealed class DTIODebugStarterKitCommand : ConsoleCmdAbstract
    {
        private const string CommandName = "dtiotestkit";
        internal const string BundleItemName = "itemDTIOTestKitBundle";
        /// <summary>
        /// This is only a goal: RaisePlayerLevel also stops at Progression.MaxLevel and after 150
        /// steps, so the level actually reached can be lower.
        /// </summary>
        private const int TargetPlayerLevel = 99;
        /// <summary>
        /// Used only to force the carBattery entry's quality; every other entry takes its quality
        /// from the table.
        /// </summary>
        private const int T6Quality = 6;
        private const int AmmunitionCount = 2000;
        private const int CafMaterialCount = 100;

        /// <summary>
        /// One table entry. For items with quality, Count is the number of separate one-item
        /// stacks. For items without quality, it is the size of one stack. Quality goes to
        /// CreateItemValue, and Category appears only in the text of the dropped list.
        /// </summary>
        private sealed class KitItem
        {
            public readonly string Name;
            public readonly int Count;
            public readonly int Quality;
            public readonly string Category;

            public KitItem(string name, int count, int quality, string category)
            {
                Name = name;
                Count = count;
                Quality = quality;
                Category = category;
            }
        }

        /// <summary>
        /// Granted before CafItems. A name with no item definition is recorded as missing and
        /// skipped rather than stopping the grant, so the table can name items that a given install
        /// lacks.
        /// </summary>
        private static readonly KitItem[] KitItems = new[] {
            new KitItem("gunBotT3JunkDrone", 3, 6, "DTIO drones"),
            new KitItem("carBattery", 9, 6, "DTIO batteries"),
            new KitItem("modDTIODroneMachineGunWeaponMod", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneSMGWeaponMod", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneShotgunWeaponMod", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneSniperWeaponMod", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneLauncherWeaponMod", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneLaserWeaponMod", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneGunRapidCyclerKit", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneGunStabilizerKit", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneGunHeavyBarrelKit", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneGunIncendiaryKit", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneGunImpactDriverKit", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneSolarPanel", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneBloodMoonConverter", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneRepairModule", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneGunShockKit", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneGunAdvancedRapidCyclerKit", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneGunAdvancedHeavyBarrelKit", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneGunAdvancedStabilizerKit", 1, 6, "DTIO modules"),
            new KitItem("modDTIODroneAdvancedCargoModule", 1, 6, "DTIO modules"),
            new KitItem("modRoboticDroneMedicMod", 1, 6, "drone medical module"),
            new KitItem("modDTIODroneProspectorModule", 1, 0, "DTIO support module"),
            new KitItem("itemDTIODroneTraumaNanogel", 20, 0, "DTIO drone medicine"),
            new KitItem("itemDTIODroneOsteoFoam", 10, 0, "DTIO drone medicine"),
            new KitItem("itemDTIODronePanacea", 10, 0, "DTIO drone medicine"),
            new KitItem("itemDTIODroneCombatStim", 10, 0, "DTIO drone medicine"),
            new KitItem("itemDTIODroneBallisticSerum", 10, 0, "DTIO drone medicine"),
            new KitItem("itemDTIODroneKineticSerum", 10, 0, "DTIO drone medicine"),
            new KitItem("itemDTIODroneIndustrialCatalyst", 10, 0, "DTIO drone medicine"),
            new KitItem("itemDTIODroneSeptiPurge", 10, 0, "DTIO drone medicine"),
            new KitItem("gunMGT3M60", 1, 6, "T6 weapons"),
            new KitItem("gunMGT2TacticalAR", 1, 6, "T6 weapons"),
            new KitItem("gunHandgunT3SMG5", 1, 6, "T6 weapons"),
            new KitItem("gunHandgunT2Magnum44", 1, 6, "T6 weapons"),
            new KitItem("gunHandgunT3DesertVulture", 1, 6, "T6 weapons"),
            new KitItem("gunShotgunT3AutoShotgun", 1, 6, "T6 weapons"),
            new KitItem("gunRifleT3SniperRifle", 1, 6, "T6 weapons"),
            new KitItem("gunExplosivesT3RocketLauncher", 1, 6, "T6 weapons"),
            new KitItem("meleeToolAxeT2SteelAxe", 1, 6, "T6 weapons"),
            new KitItem("meleeWpnSledgeT3SteelSledgehammer", 1, 6, "T6 weapons"),
            new KitItem("meleeToolAxeT3Chainsaw", 1, 6, "T6 weapons"),
            new KitItem("meleeToolPickT3Auger", 1, 6, "T6 weapons"),
            new KitItem("meleeToolSalvageT3ImpactDriver", 1, 6, "T6 weapons"),
            new KitItem("meleeToolPickT2SteelPickaxe", 1, 6, "T6 weapons"),
            new KitItem("meleeToolShovelT2SteelShovel", 1, 6, "T6 weapons"),
            new KitItem("meleeWpnBladeT3Machete", 1, 6, "T6 weapons"),
            new KitItem("meleeWpnClubT3SteelClub", 1, 6, "T6 weapons"),
            new KitItem("meleeWpnSpearT3SteelSpear", 1, 6, "T6 weapons"),
            new KitItem("meleeWpnKnucklesT3SteelKnuckles", 1, 6, "T6 weapons"),
            new KitItem("meleeWpnBatonT2StunBaton", 1, 6, "T6 weapons"),
            new KitItem("meleeToolRepairT3Nailgun", 1, 6, "T6 weapons"),
            new KitItem("ammo762mmBulletBall", AmmunitionCount, 0, "ammunition"),
            new KitItem("ammo9mmBulletBall", AmmunitionCount, 0, "ammunition"),
            new KitItem("ammo44MagnumBulletBall", AmmunitionCount, 0, "ammunition"),
            new KitItem("ammoShotgunShell", AmmunitionCount, 0, "ammunition"),
            new KitItem("ammoShotgunSlug", AmmunitionCount, 0, "ammunition"),
            new KitItem("ammoShotgunBreachingSlug", AmmunitionCount, 0, "ammunition"),
            new KitItem("ammoRocketHE", AmmunitionCount, 0, "ammunition"),
            new KitItem("ammoJunkTurretRegular", AmmunitionCount, 0, "ammunition"),
            new KitItem("ammoGasCan", AmmunitionCount, 0, "ammunition")
        };

        /// <summary>
        /// Granted after KitItems, into the same created, missing and dropped counters.
        /// </summary>
        private static readonly KitItem[] CafItems = new[] {
            new KitItem("resourceCAFChaosForgeStone", CafMaterialCount, 0, "CAF materials"),
            new KitItem("resourceCAFLockingHammer", CafMaterialCount, 0, "CAF materials"),
            new KitItem("resourceCAFTemperingCatalyst", CafMaterialCount, 0, "CAF materials"),
            new KitItem("resourceCAFVoidForgeCore", CafMaterialCount, 0, "CAF materials"),
            new KitItem("resourceCAFExtractionPrism", CafMaterialCount, 0, "CAF materials"),
            new KitItem("resourceCAFEngravingCrystal", CafMaterialCount, 0, "CAF materials"),
            new KitItem("resourceCAFAffixDust", CafMaterialCount, 0, "CAF materials"),
            new KitItem("cafAffixStation", 1, 0, "CAF workbench")
        };

        public override string[] getCommands()
        {
            return new[] { CommandName };
        }

        public override string getDescription()
        {
            return "Give one DTIO test kit bundle to the primary player.";
        }

        public override string getHelp()
        {
            return "Usage: dtiotestkit\nGives one openable test kit bundle. Opening it creates the available T6 DTIO loadout, optional CAF supplies, and raises the player to level 99.";
        }

        /// <summary>
        /// The primary player is checked before the argument is read, so even help prints nothing
        /// useful without a player. The first argument is trimmed and lower-cased, so " GIVE "
        /// counts as give. A null first argument becomes empty and is reported as unknown. Any
        /// further arguments are ignored.
        /// </summary>
        public override void Execute(List<string> parameters, CommandSenderInfo senderInfo)
        {
            EntityPlayerLocal player = GetPrimaryPlayer();
            if (player == null) {
                Output("dtiotestkit: primary player is not available.");
                return;
            }

            if (parameters != null && parameters.Count > 0) {
                string action = (parameters[0] ?? string.Empty).Trim().ToLowerInvariant();
                if (action == "help" || action == "?") {
                    Output(getHelp());
                    return;
                }
                if (action != "give" && action != "grant") {
                    Output("Unknown dtiotestkit argument: " + action);
                    Output(getHelp());
                    return;
                }
            }

            GiveBundle(player);
        }

        /// <summary>
        /// All four links must be non-null. Every granting path calls this before it touches
        /// PlayerInventory, because each of those paths dereferences the whole chain.
        /// </summary>
        internal static bool HasPlayerInventory(EntityPlayerLocal player)
        {
            return player != null && player.PlayerUI != null && player.PlayerUI.xui != null && player.PlayerUI.xui.PlayerInventory != null;
        }

        /// <summary>
        /// The console line is always written. The tooltip needs a non-null player.
        /// </summary>
        internal static void NotifyInventoryUnavailable(EntityPlayerLocal player)
        {
            string message = DTIOLocalization.Get("dtioTestKitInventoryUnavailable");
            Output("dtiotestkit: " + message);
            if (player != null) {
                GameManager.ShowTooltip(player, message);
            }
        }

        /// <summary>
        /// The inventory is checked again here even though the item action already checked it.
        /// Items are granted first and the level is raised afterwards. The summary reports created
        /// stacks, not item units.
        /// </summary>
        internal static void GrantBundleContents(EntityPlayerLocal player)
        {
            if (!HasPlayerInventory(player)) {
                NotifyInventoryUnavailable(player);
                return;
            }

            List<string> missing = new List<string>();
            List<string> dropped = new List<string>();
            int created = 0;
            GrantItems(player, KitItems, missing, dropped, ref created);
            GrantItems(player, CafItems, missing, dropped, ref created);
            // Read before RaisePlayerLevel so the summary can show the change, for example
            // "12->99". It is 0 when the player has no Progression.
            int previousLevel = player.Progression != null ? player.Progression.Level : 0;
            int playerLevel = RaisePlayerLevel(player, TargetPlayerLevel);
            string opened = DTIOLocalization.Format(
                "dtioTestKitOpened",
                created,
                previousLevel,
                playerLevel);
            Output("dtiotestkit bundle-open: created=" + created + " dropped=" + dropped.Count + " missing=" + missing.Count + " level=" + previousLevel + "->" + playerLevel + ".");
            GameManager.ShowTooltip(player, opened);
            if (missing.Count > 0) {
                Output("dtiotestkit missing item definitions: " + string.Join(", ", missing.ToArray()));
                GameManager.ShowTooltip(
                    player,
                    DTIOLocalization.Format("dtioTestKitMissingItems", missing.Count));
            }
            if (dropped.Count > 0) {
                Output("dtiotestkit overflow dropped at player feet: " + string.Join(", ", dropped.ToArray()));
                GameManager.ShowTooltip(player,
                    DTIOLocalization.Format("dtioTestKitOverflowDropped", dropped.Count));
            }
        }

        private static void GiveBundle(EntityPlayerLocal player)
        {
            if (!HasPlayerInventory(player)) {
                NotifyInventoryUnavailable(player);
                return;
            }

            // An unknown name gives a value whose type equals ItemValue.None.type, and that is
            // treated as a missing definition.
            ItemValue bundleValue = ItemClass.CreateItemValue(BundleItemName);
            if (bundleValue == null || bundleValue.type == ItemValue.None.type) {
                Output("dtiotestkit: bundle item definition is missing: " + BundleItemName);
                GameManager.ShowTooltip(player,
                    DTIOLocalization.Get("dtioTestKitBundleMissing"));
                return;
            }

            ItemStack bundle = new ItemStack(bundleValue, 1);
            // On a false result the same one-item stack is dropped at the player's position with
            // zero velocity.
            if (player.PlayerUI.xui.PlayerInventory.AddItemNoPartial(bundle, false)) {
                Output("dtiotestkit: bundle added to inventory.");
                GameManager.ShowTooltip(player,
                    DTIOLocalization.Get("dtioTestKitBundleGranted"));
                return;
            }

            // Without a world or game manager the bundle is neither added nor dropped, and only
            // the console is told.
            if (player.world != null && player.world.gameManager != null) {
                player.world.gameManager.ItemDropServer(bundle, player.GetPosition(), UnityEngine.Vector3.zero, -1);
                Output("dtiotestkit: inventory full; bundle dropped at player feet.");
                GameManager.ShowTooltip(player,
                    DTIOLocalization.Get("dtioTestKitBundleDropped"));
            }
            else {
                Output("dtiotestkit: inventory rejected the bundle and the world drop service is unavailable.");
            }
        }

        /// <summary>
        /// Walks one table in order and adds to the shared missing and dropped lists and the
        /// created counter. Each entry is resolved by name, built stack by stack, and added to the
        /// inventory, with any remainder dropped.
        /// </summary>
        private static void GrantItems(EntityPlayerLocal player, KitItem[] items, List<string> missing, List<string> dropped, ref int created)
        {
            if (!HasPlayerInventory(player)) {
                return;
            }

            for (int i = 0; i < items.Length; i++) {
                KitItem item = items[i];
                // A null class means the name is unknown. It is recorded once, and the loop moves
                // on to the next entry.
                ItemClass itemClass = ItemClass.GetItemClass(item.Name, false);
                if (itemClass == null) {
                    missing.Add(item.Name);
                    continue;
                }

                // Worked example: a quality entry with Count 3 gives three stacks of one, each
                // built from its own CreateItemValue. A non-quality entry with Count 2000 gives
                // one stack of 2000. Math.Max keeps a quality entry with Count 0 at one stack.
                int stackCount = itemClass.HasQuality ? Math.Max(1, item.Count) : 1;
                int singleStackCount = itemClass.HasQuality ? 1 : item.Count;
                bool missingSource = false;

                for (int stackIndex = 0; stackIndex < stackCount; stackIndex++) {
                    // A new ItemValue is created for each stack, so the stacks share no value
                    // object.
                    ItemValue value = ItemClass.CreateItemValue(item.Name, item.Quality);
                    // A failed creation stops the remaining stacks of this entry. The name is
                    // added to missing once, after the loop.
                    if (value == null || value.type == ItemValue.None.type) {
                        missingSource = true;
                        break;
                    }
                    if (itemClass.HasQuality) {
                        value.MaxDurabilityModifier = 1f;
                    }
                    // The battery gets quality 6, zero use and a durability modifier of 1 whether
                    // or not its class has quality, overriding what CreateItemValue produced.
                    if (string.Equals(item.Name, "carBattery", StringComparison.Ordinal)) {
                        value.Quality = T6Quality;
                        value.UseTimes = 0f;
                        value.MaxDurabilityModifier = 1f;
                    }

                    ItemStack stack = new ItemStack(value, singleStackCount);
                    bool added = player.PlayerUI.xui.PlayerInventory.AddItem(stack, false);
                    // The counter rises for every stack attempted, including those that overflow
                    // and get dropped.
                    created += 1;
                    // AddItem can leave part of the stack unadded in stack.count. That remainder
                    // is read before the drop call and recorded in the form "ammo9mmBulletBall
                    // x500 (ammunition)".
                    if (!added && stack.count > 0) {
                        int overflowCount = stack.count;
                        if (player.world != null && player.world.gameManager != null) {
                            player.world.gameManager.ItemDropServer(
                                stack,
                                player.GetPosition(),
                                UnityEngine.Vector3.zero,
                                -1);
                        }
                        dropped.Add(item.Name + " x" + overflowCount + " (" + item.Category + ")");
                    }
                }

                if (missingSource) {
                    missing.Add(item.Name);
                }
            }
        }

        /// <summary>
        /// Each step adds exactly the XP needed for the next level plus any deficit, so one step
        /// usually means one level. A player at level 12 needs about 87 steps to reach 99. The
        /// method returns the level reached, or 0 when there is no Progression.
        /// </summary>
        private static int RaisePlayerLevel(EntityPlayerLocal player, int targetLevel)
        {
            if (player.Progression == null) {
                return 0;
            }

            Progression progression = player.Progression;
            int guard = 0;
            // The guard is incremented only after both level tests pass, because of short-circuit
            // evaluation. That caps the loop at 150 AddLevelExp calls even if a step gains no
            // level.
            while (progression.Level < targetLevel && progression.Level < Progression.MaxLevel && guard++ < 150) {
                long expRequired = progression.ExpToNextLevel;
                if (progression.ExpDeficit > 0) {
                    expRequired += progression.ExpDeficit;
                }
                // The clamp to at least 1 keeps each step adding some XP. The cap at int.MaxValue
                // keeps the long-to-int cast below from wrapping.
                if (expRequired < 1L) {
                    expRequired = 1L;
                }
                if (expRequired > int.MaxValue) {
                    expRequired = int.MaxValue;
                }
                progression.AddLevelExp((int)expRequired, "_xpOther", Progression.XPTypes.Debug, false, false, -1, null);
            }
            return progression.Level;
        }

        /// <summary>
        /// Returns null while no game or world is loaded, and Execute reports that case to the
        /// console.
        /// </summary>
        private static EntityPlayerLocal GetPrimaryPlayer()
        {
            if (GameManager.Instance == null || GameManager.Instance.World == null) {
                return null;
            }
            return GameManager.Instance.World.GetPrimaryPlayer();
        }
    }
}
