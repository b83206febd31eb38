/*
 * Drives the DTIO drone command features end to end inside a running test game: the radial menu
 * entries, the tactical panel canvas and its buttons, and the command runtime that checks panel
 * intents. The constructor starts the game, saves the player's position, backpack and toolbelt,
 * then clears them; Dispose clears again and writes the saved state back, so each test starts from
 * an empty player at Spot. Helpers deploy drones, open the panel through the radial as a player
 * would, click named UI objects and advance the game with TestGame.Tick so commands and UI updates
 * land before the asserts. Commands are checked either through card clicks or by sending
 * DTIOOperationPanelIntent objects straight to DTIOTacticalPanelCommandRuntime and collecting what
 * CommandResultReceived raises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DroneTurretInteractionOverhaul;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// 002 DTIO drone command and control: the radial entries, the tactical panel and its server commands.
// Each test stands the player at x,z 30000 with an empty backpack and a fleet of its own, and puts all back afterwards.
public class DtioCommandTests : IDisposable
{
    /// <summary>
    /// Fixed test location: Deploy offsets drones from it along x, and the range test moves the
    /// player 20 units along x from it.
    /// </summary>
    private static readonly Vector3 Spot = new Vector3(30000f, 60f, 30000f);

    /// <summary>
    /// Saved before Reset empties the player and written back in Dispose after the final Reset.
    /// </summary>
    private readonly Vector3 savedPosition;
    private readonly ItemStack[] savedBag;
    private readonly ItemStack[] savedBelt;

    public DtioCommandTests()
    {
        // Started first, because everything below reads the player through GameManager and
        // DtioWorld.
        TestGame.Start();
        savedPosition = Player.position;
        // Taken before Reset runs, so Dispose can put back what the player carried before this
        // test.
        savedBag = ItemStack.Clone(Player.bag.GetSlots());
        savedBelt = ItemStack.Clone(Player.inventory.GetSlots());
        // Reset runs before the player is moved, so panels, windows or drones left by an earlier
        // test cannot affect this one.
        Reset();
        Player.position = Spot;
    }

    public void Dispose()
    {
        // Reset first removes this test's drones and empties the slots, then the saved stacks are
        // written over the empty slots.
        Reset();
        Player.position = savedPosition;
        Player.bag.SetSlots(savedBag);
        Player.inventory.SetSlots(savedBelt);
    }

    private static World World => GameManager.Instance.World;

    private static EntityPlayerLocal Player => DtioWorld.Player;

    private static LocalPlayerUI UI => Player.PlayerUI;

    // No panel, no window, no drone of the player's left from elsewhere, an empty backpack and toolbelt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Reset()
    {
        DTIOOperationPanelSessionController.Close("test-reset");
        // One tick lets the panel close take effect before the modal windows are closed.
        TestGame.Tick(1);
        UI.windowManager.CloseAllOpenModalWindows();
        // ToList takes a copy, so removing owned entities inside the loop does not change the
        // sequence being enumerated.
        foreach (OwnedEntityData owned in Player.GetOwnedEntities(EntityClass.junkDroneClass).ToList())
        {
            // Both the ownership record and the world entity are removed, so neither an owner link
            // nor a drone is left behind.
            Player.RemoveOwnedEntity(owned.Id);
            World.RemoveEntity(owned.Id, EnumRemoveEntityReason.Despawned);
        }
        // New arrays of the same length keep each container's slot count while emptying every
        // slot.
        Player.bag.SetSlots(ItemStack.CreateArray(Player.bag.GetSlots().Length));
        Player.inventory.SetSlots(ItemStack.CreateArray(Player.inventory.GetSlots().Length));
    }

    // A drone deployed beside the player; the first deploy of a drone with no power core opens the panel, closed here.
    private static EntityDrone Deploy(float _dx = 3f)
    {
        // The drone spawns one unit above Spot and _dx units along x: the default 3 keeps it
        // close, tests pass 40 for a far drone or -3 for a second one.
        EntityDrone drone = DtioWorld.DeployDrone(Spot + new Vector3(_dx, 1f, 0f));
        // Two ticks let the deploy and any startup panel it opens finish before the panel is
        // closed.
        TestGame.Tick(2);
        DTIOOperationPanelSessionController.Close("test-deploy");
        return drone;
    }

    private static void Give(string _item, int _count)
    {
        // Asserted so a test fails at once if the bag cannot take the stack, instead of failing
        // later on a wrong count.
        Assert.True(Player.bag.AddItem(new ItemStack(ItemClass.GetItem(_item), _count)));
    }

    private static int Count(string _item)
    {
        ItemValue value = ItemClass.GetItem(_item);
        // Counts the bag and the toolbelt together, so the result does not depend on which
        // container an item lands in.
        return Player.bag.GetItemCount(value) + Player.inventory.GetItemCount(value);
    }

    private static XUiC_Radial Radial()
    {
        // A new radial bound to the player's xui; each test fills it through SetCurrentEntityData,
        // SetupMenuData or SetupQuickActionsMenu.
        return new XUiC_Radial { xui = UI.xui };
    }

    private static GameObject Canvas()
    {
        // Passing true includes inactive objects, which is needed because tests look up the canvas
        // after the panel has closed and deactivated it.
        return UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true)
            .Select(b => b.gameObject)
            .First(g => g.name == "DTIO_TacticalPanelCanvas");
    }

    private static GameObject Find(GameObject _root, string _name)
    {
        // Inactive children are searched too, so hidden cards and modals are still found; First
        // throws when the name is absent, which fails the test.
        return _root.GetComponentsInChildren<Transform>(true).First(t => t.gameObject.name == _name).gameObject;
    }

    private static string TextOf(GameObject _root, string _name)
    {
        return Find(_root, _name).GetComponent<Text>().text;
    }

    private static void Click(GameObject _root, string _button)
    {
        // Invokes the button's listeners directly, then ticks once so the click reaches the panel.
        Find(_root, _button).GetComponent<Button>().onClick.Invoke();
        TestGame.Tick(1);
    }

    // Opens the panel on the drone from its radial, as the player does.
    private static GameObject OpenPanel(EntityDrone _drone)
    {
        XUiC_Radial radial = Radial();
        // The radial is bound to this drone and the player, then command 9221 is sent; two ticks
        // later the panel must be open.
        radial.SetCurrentEntityData(World, _drone, Player);
        radial.commandHandler(radial, 9221, radial.context);
        TestGame.Tick(2);
        Assert.True(DTIOOperationPanelSessionController.IsOpen);
        // Only the first card is returned; ThePanelShowsOneCardForEachOwnedDrone shows a second
        // drone gets DroneCard1.
        return Find(Canvas(), "DroneCard0");
    }

    // The GUI cancel action (Esc on a pad or the keyboard's GUI set) pressed for one frame.
    private static void PressCancel()
    {
        // The cast holds only while the panel or startup modal has a PlayerActionsGUI set on top,
        // as TacticalPanelShowsTheDroneCardAndEscHandsInputBack asserts.
        PlayerAction cancel = ((PlayerActionsGUI)UI.ActionSetManager.Top).Cancel;
        // Held for exactly one tick and then cleared, so the cancel counts as a single press and
        // is not still pressed in later tests.
        cancel.WasPressed = true;
        TestGame.Tick(1);
        cancel.WasPressed = false;
    }

    /// <summary>
    /// Index into the played sounds list; SoundsSince skips that many entries to return only sounds
    /// played after the index was read.
    /// </summary>
    private static int SoundsPlayed => Audio.Manager.PlayedSounds.Count;

    private static List<string> SoundsSince(int _from)
    {
        return Audio.Manager.PlayedSounds.Skip(_from).Select(h => h.soundGroupName).ToList();
    }

    [Fact]
    public void DroneRadialOffersDtioEntriesAndTakeReturnsTheDrone()
    {
        EntityDrone drone = Deploy();
        XUiC_Radial radial = Radial();

        radial.SetCurrentEntityData(World, drone, Player);
        // 9225 is filtered out because that entry appears only with the AI perk, leaving exactly
        // 9221, 9222, 9223, 9224 and 9226 in that order.
        Assert.Equal(new[] { 9221, 9222, 9223, 9224, 9226 }, radial.menuItem.Select(e => e.CommandIndex).Where(c => c != 9225).ToArray());

        // Command 9226 takes the drone back: it leaves the world and one gunBotT3JunkDrone item
        // reaches the emptied player.
        radial.commandHandler(radial, 9226, radial.context);
        Assert.Null(World.GetEntity(drone.entityId));
        Assert.Equal(1, Count("gunBotT3JunkDrone"));
    }

    [Fact]
    public void MainAndQuickRadialsOfferTheTacticalPanelOnlyToAnOwner()
    {
        XUiC_Radial radial = Radial();
        // With no drone owned yet, the main radial has no 9201 entry; it appears once Deploy has
        // given the player one.
        radial.SetupMenuData();
        Assert.DoesNotContain(radial.menuItem, e => e.CommandIndex == 9201);

        EntityDrone drone = Deploy();
        radial.SetupMenuData();
        Assert.Contains(radial.menuItem, e => e.CommandIndex == 9201);
        // Selecting 9201 opens the tactical panel after two ticks.
        radial.commandHandler(radial, 9201, radial.context);
        TestGame.Tick(2);
        Assert.True(DTIOOperationPanelSessionController.IsOpen);

        radial.SetupQuickActionsMenu(Player);
        // The quick actions radial holds exactly 9211 and 9212, in that order.
        Assert.Equal(new[] { 9211, 9212 }, radial.menuItem.Select(e => e.CommandIndex).ToArray());
    }

    [Fact]
    public void RadialRenameOpensItsWindowAndAutoLootNeedsTheAiPerk()
    {
        EntityDrone drone = Deploy();
        XUiC_Radial radial = Radial();
        radial.SetCurrentEntityData(World, drone, Player);
        // Without the perk, the auto-loot entry 9225 is left off the drone radial.
        Assert.DoesNotContain(radial.menuItem, e => e.CommandIndex == 9225);

        radial.commandHandler(radial, 9224, radial.context);
        Assert.True(UI.windowManager.IsWindowOpen("dtio_drone_rename"));
        UI.windowManager.CloseAllOpenModalWindows();

        // Sending 9225 anyway does not open the window; the locked tooltip is shown instead.
        radial.commandHandler(radial, 9225, radial.context);
        Assert.False(UI.windowManager.IsWindowOpen("dtio_drone_autoloot"));
        Assert.Equal(Localization.Get("dtioAutoLootLocked"), GameManager.lastTooltip);

        // The perk level is saved and restored in finally, since Dispose puts back only position
        // and slots, not progression.
        ProgressionValue perk = Player.Progression.GetProgressionValue("perkDTIOArtificialIntelligence");
        int level = perk.Level;
        try
        {
            perk.Level = 1;
            // The radial is rebuilt after raising the level so its entry list reflects the perk.
            radial.SetCurrentEntityData(World, drone, Player);
            radial.commandHandler(radial, 9225, radial.context);
            Assert.Contains(radial.menuItem, e => e.CommandIndex == 9225);
            Assert.True(UI.windowManager.IsWindowOpen("dtio_drone_autoloot"));
        }
        finally
        {
            perk.Level = level;
        }
    }

    [Fact]
    public void QuickRecallBringsAFarDroneBesideItsOwner()
    {
        // Deployed 40 units along x; after the recall it must be within 6 units of the player.
        EntityDrone drone = Deploy(40f);
        XUiC_Radial radial = Radial();
        radial.SetupQuickActionsMenu(Player);

        // 9212 is the quick recall entry; two ticks let the drone be moved.
        radial.commandHandler(radial, 9212, radial.context);
        TestGame.Tick(2);

        Assert.True((drone.position - Player.position).magnitude < 6f);
    }

    [Fact]
    public void TakeIsRefusedWhileTheDroneCarriesCargo()
    {
        EntityDrone drone = Deploy();
        // One item in the drone's own bag is enough to block taking it back.
        drone.bag.AddItem(new ItemStack(ItemClass.GetItem("resourceRepairKit"), 1));
        XUiC_Radial radial = Radial();
        radial.SetCurrentEntityData(World, drone, Player);

        radial.commandHandler(radial, 9226, radial.context);

        // The same drone object is still in the world and no drone item was handed to the player.
        Assert.Same(drone, World.GetEntity(drone.entityId));
        Assert.Equal(0, Count("gunBotT3JunkDrone"));
        Assert.Equal(Localization.Get("dtioTacticalTakeBlockedCargo"), GameManager.lastTooltip);
    }

    [Fact]
    public void TacticalPanelShowsTheDroneCardAndEscHandsInputBack()
    {
        EntityDrone drone = Deploy();
        // Health 40 and one repair kit give known card values: HP 40 / 100 and CARGO 1 / 32; no
        // core is installed, so POWER reads 0/3, and no ammo is loaded, so AMMO ends in 0.
        drone.Health = 40;
        drone.bag.AddItem(new ItemStack(ItemClass.GetItem("resourceRepairKit"), 1));
        GameObject card = OpenPanel(drone);

        Assert.Equal(DTIODroneRenameRuntime.GetDisplayName(drone), TextOf(card, "DroneName"));
        Assert.Contains("40 / 100", TextOf(card, "MetricHP"));
        Assert.Contains("0/3", TextOf(card, "MetricPOWER"));
        Assert.Contains("1 / 32", TextOf(card, "MetricCARGO"));
        Assert.EndsWith(" 0", TextOf(card, "MetricAMMO"));
        Assert.True(Find(Canvas(), "AutoLootRoot").activeInHierarchy);
        // The panel's input set is kept so that, after cancel, the test can check another set is
        // back on top.
        PlayerActionSet panelInput = UI.ActionSetManager.Top;
        Assert.IsType<PlayerActionsGUI>(panelInput);
        // While open, the panel forces the cursor on and hides the crosshair; the cancel press
        // must undo both.
        Assert.True(GameManager.Instance.GetCursorEnabledOverride());
        Assert.False(UI.GetComponentInChildren<NGuiWdwInGameHUD>(true).showCrosshair);

        PressCancel();

        Assert.False(DTIOOperationPanelSessionController.IsOpen);
        // The canvas object still exists but is deactivated.
        Assert.False(Canvas().activeSelf);
        Assert.NotSame(panelInput, UI.ActionSetManager.Top);
        Assert.False(GameManager.Instance.GetCursorEnabledOverride());
        Assert.True(UI.GetComponentInChildren<NGuiWdwInGameHUD>(true).showCrosshair);
    }

    [Fact]
    public void FirstDeployWithoutACoreShowsTheStartupModalAndLeavingItTakesTheDroneBack()
    {
        // Deployed directly, not through Deploy, so the startup panel that opens on a first deploy
        // without a power core stays open.
        EntityDrone drone = DtioWorld.DeployDrone(Spot + new Vector3(3f, 1f, 0f));
        TestGame.Tick(2);
        Assert.True(DTIOOperationPanelSessionController.IsOpen);
        Assert.True(Find(Canvas(), "StartupPowerModal").activeInHierarchy);

        // Cancelling the startup modal without installing a core removes the drone and returns its
        // item to the player.
        PressCancel();

        Assert.False(DTIOOperationPanelSessionController.IsOpen);
        Assert.Null(World.GetEntity(drone.entityId));
        Assert.Equal(1, Count("gunBotT3JunkDrone"));
    }

    [Fact]
    public void TabClosesThePanel()
    {
        OpenPanel(Deploy());

        // The key is released in finally, so a failing tick does not leave Tab held for later
        // tests.
        Input.PressKey(KeyCode.Tab);
        try
        {
            TestGame.Tick(1);
        }
        finally
        {
            Input.ReleaseKey(KeyCode.Tab);
        }

        Assert.False(DTIOOperationPanelSessionController.IsOpen);
    }

    [Fact]
    public void CardRepairSpendsOneKitAndHealsTheHull()
    {
        EntityDrone drone = Deploy();
        // Half health leaves room to heal; one kit is then expected to bring the hull back to
        // full.
        drone.Health = drone.GetMaxHealth() / 2;
        Give("resourceRepairKit", 2);
        GameObject card = OpenPanel(drone);
        // Read after the panel opens, so only sounds caused by the repair click are checked.
        int sounds = SoundsPlayed;

        Click(card, "MaintenanceRepair");
        // Two more ticks let the repair be applied and the card update before the asserts.
        TestGame.Tick(2);

        Assert.Equal(drone.GetMaxHealth(), drone.Health);
        Assert.Equal(1, Count("resourceRepairKit"));
        Assert.Contains("dtio_ui_repair", SoundsSince(sounds));
    }

    // A repair intent as the card sends it, for the drone's current revision.
    private static DTIOOperationPanelIntent RepairIntent(EntityDrone _drone, long _revision)
    {
        // New Guids go in the first and third places on every call, so each intent is distinct
        // unless the same object is sent twice, as the replay test does.
        return new DTIOOperationPanelIntent(Guid.NewGuid(), Guid.Empty, Guid.NewGuid(), 1, _drone.entityId, Player.entityId, _revision,
            DTIOOperationPanelCommandType.RepairDrone, new DTIOEmptyOperationPanelPayload(DTIOOperationPanelCommandType.RepairDrone));
    }

    private static List<DTIOOperationPanelResult> Results(Action _send)
    {
        var results = new List<DTIOOperationPanelResult>();
        Action<DTIOOperationPanelResult> onResult = results.Add;
        // Gathers every result raised while _send runs; the handler is detached in finally so
        // later results do not reach this list.
        DTIOTacticalPanelCommandRuntime.CommandResultReceived += onResult;
        try
        {
            _send();
        }
        finally
        {
            DTIOTacticalPanelCommandRuntime.CommandResultReceived -= onResult;
        }
        // Callers apply Single, so each request must raise exactly one result.
        return results;
    }

    [Fact]
    public void ARepairResultCarriesTheKitTheRevisionAndTheReasonAndItsReplayIsNotAppliedAgain()
    {
        EntityDrone drone = Deploy();
        Give("resourceRepairKit", 2);
        // Read before the first request; an accepted command raises it by one.
        long revision = DTIOOperationPanelAuthorityRuntime.GetRevision(drone);
        DTIOOperationPanelIntent intent = RepairIntent(drone, revision);

        // Health is set to 30 before each send, so still being 30 after the replay shows the
        // repeated intent did not heal again.
        drone.Health = 30;
        DTIOOperationPanelResult first = Results(() => DTIOTacticalPanelCommandRuntime.Request(drone, Player, intent)).Single();
        drone.Health = 30;
        // The very same intent object is sent a second time.
        DTIOOperationPanelResult replay = Results(() => DTIOTacticalPanelCommandRuntime.Request(drone, Player, intent)).Single();

        Assert.Equal(DTIOOperationPanelResultCode.Accepted, first.ResultCode);
        Assert.Equal("dtioTacticalRepairApplied", first.LocalizedReasonKey);
        Assert.Equal("resourceRepairKit", first.ConsumedInventoryItemName);
        Assert.Equal(1, first.ConsumedInventoryItemCount);
        // For example, revision r before gives r + 1 both in the result's stamp and in the runtime
        // afterwards; the replay leaves it at r + 1.
        Assert.Equal(revision + 1, first.AuthorityStamp.AuthorityRevision);
        Assert.Equal(revision + 1, DTIOOperationPanelAuthorityRuntime.GetRevision(drone));
        // The replay returns the first result object itself instead of applying the repair again.
        Assert.Same(first, replay);
        Assert.Equal(30, drone.Health);
        // Two kits were given and only the first request spent one.
        Assert.Equal(1, Count("resourceRepairKit"));
    }

    [Fact]
    public void RepairIsRefusedForAStaleRevisionOutOfRangeOrWithoutAKit()
    {
        EntityDrone drone = Deploy();
        drone.Health = 30;
        long revision = DTIOOperationPanelAuthorityRuntime.GetRevision(drone);

        // First request: no kit in the bag, so ResourceUnavailable with the kit-missing reason.
        DTIOOperationPanelResult noKit = Results(() => DTIOTacticalPanelCommandRuntime.Request(drone, Player, RepairIntent(drone, revision))).Single();
        Give("resourceRepairKit", 1);
        // A kit is now present, but revision + 5 does not match the drone's revision, so
        // StaleRevision.
        DTIOOperationPanelResult stale = Results(() => DTIOTacticalPanelCommandRuntime.Request(drone, Player, RepairIntent(drone, revision + 5))).Single();
        // The player moves 20 units along x while the drone sits about 3 units along x from Spot,
        // leaving them roughly 17 apart, which is out of range even with the right revision.
        Player.position = Spot + new Vector3(20f, 0f, 0f);
        DTIOOperationPanelResult far = Results(() => DTIOTacticalPanelCommandRuntime.Request(drone, Player, RepairIntent(drone, revision))).Single();

        Assert.Equal(DTIOOperationPanelResultCode.ResourceUnavailable, noKit.ResultCode);
        Assert.Equal("dtioTacticalRepairKitMissing", noKit.LocalizedReasonKey);
        Assert.Equal(DTIOOperationPanelResultCode.StaleRevision, stale.ResultCode);
        Assert.Equal(DTIOOperationPanelResultCode.OutOfRange, far.ResultCode);
        // None of the three refusals healed the drone, spent the kit or raised the revision.
        Assert.Equal(30, drone.Health);
        Assert.Equal(1, Count("resourceRepairKit"));
        Assert.Equal(revision, DTIOOperationPanelAuthorityRuntime.GetRevision(drone));
    }

    [Fact]
    public void CardInstallsABatteryIntoACoreSlotAndRemovesItAgain()
    {
        EntityDrone drone = Deploy();
        Give("carBattery", 1);
        GameObject card = OpenPanel(drone);

        // Picks core slot 1, then the first battery option, then installs; POWER goes from 0/3 to
        // 1/3 and the snapshot's PowerCores[1] fills.
        Click(card, "PowerCore1");
        Click(card, "BatteryOption0");
        Click(card, "InstallPowerCore");
        TestGame.Tick(2);

        Assert.Equal(0, Count("carBattery"));
        Assert.Contains("1/3", TextOf(card, "MetricPOWER"));
        Assert.True(DTIODroneVirtualStoreRuntime.TryGetSnapshot(drone, out DTIOVirtualStoreSnapshot store));
        Assert.False(store.PowerCores[1].Empty);

        // Removal returns the battery to the player and drops POWER back to 0/3.
        Click(card, "RemovePowerCore");
        TestGame.Tick(2);

        Assert.Equal(1, Count("carBattery"));
        Assert.Contains("0/3", TextOf(card, "MetricPOWER"));
    }

    [Fact]
    public void CardInstallsAndUninstallsAModuleAndTheDroneReloadsItsMods()
    {
        EntityDrone drone = Deploy();
        Give("modDTIODroneMachineGunWeaponMod", 1);
        GameObject card = OpenPanel(drone);

        // Opening Modules and choosing the first option puts the mod into modification slot 0 of
        // the drone's item.
        Click(card, "Modules");
        Click(card, "ModuleOption0");
        TestGame.Tick(2);

        Assert.Equal(0, Count("modDTIODroneMachineGunWeaponMod"));
        Assert.Equal("modDTIODroneMachineGunWeaponMod", drone.OriginalItemValue.Modifications[0].ItemClass.GetItemName());
        // The drone's weapon list follows its mods: one weapon after the install, none after the
        // removal.
        Assert.Single(drone.GetInstalledWeapons());

        // Clicking the filled slot uninstalls the module and returns it to the player.
        Click(card, "ModuleSlot0");
        TestGame.Tick(2);

        Assert.Equal(1, Count("modDTIODroneMachineGunWeaponMod"));
        Assert.True(drone.OriginalItemValue.Modifications[0].IsEmpty());
        Assert.Empty(drone.GetInstalledWeapons());
    }

    // A drone whose item carries the machine gun module, loaded as the game loads a drone's mods.
    private static EntityDrone DeployGunDrone()
    {
        EntityDrone drone = Deploy();
        // Slot 0 is set directly on the item, then LoadMods has the drone pick up the weapon, as
        // happens after a card install in the module test.
        drone.OriginalItemValue.Modifications[0] = ItemClass.GetItem("modDTIODroneMachineGunWeaponMod");
        drone.LoadMods();
        return drone;
    }

    [Fact]
    public void CardLoadsBackpackAmmoAtTheChosenRatioAndUnloadsItBack()
    {
        EntityDrone drone = DeployGunDrone();
        Give("ammo762mmBulletBall", 100);
        GameObject card = OpenPanel(drone);

        Click(card, "Reload");
        Click(card, "AmmoOption0");
        // A ratio of 0.5 on 100 rounds moves 50 into the drone and leaves 50 with the player.
        Find(card, "ReloadRatio").GetComponent<Slider>().value = 0.5f;
        Click(card, "TransferAmmo");
        TestGame.Tick(2);

        Assert.Equal(50, Count("ammo762mmBulletBall"));
        Assert.Contains("50", TextOf(card, "MetricAMMO"));

        // Unloading returns all 50 rounds, so the player is back to 100.
        Click(card, "UnloadAmmo");
        TestGame.Tick(2);

        Assert.Equal(100, Count("ammo762mmBulletBall"));
    }

    [Fact]
    public void PreferredAmmoIsKeptAndIncompatibleAmmoIsRefused()
    {
        EntityDrone drone = DeployGunDrone();
        Give("ammo762mmBulletBall", 10);
        Give("ammo9mmBulletBall", 10);
        GameObject card = OpenPanel(drone);

        Click(card, "Reload");
        // After clicking AmmoPriority0, the snapshot's preferred ammo is asserted to be
        // ammo762mmBulletBall.
        Click(card, "AmmoPriority0");
        TestGame.Tick(2);
        long revision = DTIOOperationPanelAuthorityRuntime.GetRevision(drone);
        // A direct request to move ammo9mmBulletBall, with 1f and 10 as its other arguments, skips
        // the card; it is rejected as incompatible and none of the 10 rounds leaves the player.
        var intent = new DTIOOperationPanelIntent(Guid.NewGuid(), Guid.Empty, Guid.NewGuid(), 1, drone.entityId, Player.entityId, revision,
            DTIOOperationPanelCommandType.TransferCompatibleAmmo, new DTIOTransferCompatibleAmmoPayload("ammo9mmBulletBall", 1f, 10));
        DTIOOperationPanelResult refused = Results(() => DTIOTacticalPanelCommandRuntime.Request(drone, Player, intent)).Single();

        Assert.True(DTIODroneVirtualStoreRuntime.TryGetSnapshot(drone, out DTIOVirtualStoreSnapshot store));
        Assert.Equal("ammo762mmBulletBall", store.PreferredAmmoItemName);
        Assert.Equal(DTIOOperationPanelResultCode.Rejected, refused.ResultCode);
        Assert.Equal("dtioTacticalAmmoIncompatible", refused.LocalizedReasonKey);
        Assert.Equal(10, Count("ammo9mmBulletBall"));
    }

    [Fact]
    public void DialogRenameActionOpensTheWindowForTheDroneTheRadialTalkedTo()
    {
        EntityDrone drone = Deploy();
        XUiC_Radial radial = Radial();
        radial.SetCurrentEntityData(World, drone, Player);
        // Command 9222 records the drone the radial is talking to; the dialog action with ID
        // dtio_drone_rename then opens the rename window for that drone and not the trader window.
        radial.commandHandler(radial, 9222, radial.context);

        new DialogActionTrader { ID = "dtio_drone_rename" }.PerformAction(Player);

        Assert.True(UI.windowManager.IsWindowOpen("dtio_drone_rename"));
        Assert.Same(drone, DTIODroneRenameRuntime.GetPendingDrone(Player));
        Assert.False(UI.windowManager.IsWindowOpen("trader"));
    }

    [Fact]
    public void InstallingACoreFromTheStartupModalKeepsTheDroneWhenThePanelCloses()
    {
        Give("carBattery", 1);
        EntityDrone drone = DtioWorld.DeployDrone(Spot + new Vector3(3f, 1f, 0f));
        TestGame.Tick(2);
        // The modal object is kept so it can be checked after it hides.
        GameObject modal = Find(Canvas(), "StartupPowerModal");

        // Chooses the first core and battery listed in the modal and installs; three ticks let the
        // install finish and the modal close.
        Click(modal, "StartupCore0");
        Click(modal, "StartupBattery0");
        Click(modal, "StartupInstall");
        TestGame.Tick(3);

        Assert.False(modal.activeSelf);
        // With a core installed, the drone stays when the panel closes, unlike cancelling the
        // modal without one, and the store marks the startup prompt acknowledged.
        PressCancel();
        Assert.False(DTIOOperationPanelSessionController.IsOpen);
        Assert.Same(drone, World.GetEntity(drone.entityId));
        Assert.Equal(0, Count("carBattery"));
        Assert.True(DTIODroneVirtualStoreRuntime.TryGetSnapshot(drone, out DTIOVirtualStoreSnapshot store));
        Assert.True(store.StartupPromptAcknowledged);
    }

    [Fact]
    public void ACardCommandTheServerRefusesPlaysTheRejectedSound()
    {
        EntityDrone drone = Deploy();
        // No kit is given and Reset emptied both containers, so the repair is refused and health
        // stays 30.
        drone.Health = 30;
        GameObject card = OpenPanel(drone);
        int sounds = SoundsPlayed;

        Click(card, "MaintenanceRepair");
        TestGame.Tick(2);

        Assert.Equal(30, drone.Health);
        Assert.Contains("dtio_ui_rejected", SoundsSince(sounds));
    }

    [Fact]
    public void TheTacticalEntryKeepsItsOwnIconSizeWhenSelectedAndReset()
    {
        EntityDrone drone = Deploy();
        XUiC_Radial radial = Radial();
        radial.SetCurrentEntityData(World, drone, Player);
        XUiC_RadialEntry tactical = radial.menuItem.Single(e => e.CommandIndex == 9221);
        XUiC_RadialEntry rename = radial.menuItem.Single(e => e.CommandIndex == 9224);

        // Selected, the tactical entry scales to 0.92 while the rename entry grows to 1.15.
        radial.SelectionEffect(tactical, true);
        radial.SelectionEffect(rename, true);
        Assert.Equal(0.92f, tactical.ViewComponent.UiTransform.localScale.x, 3);
        Assert.Equal(1.15f, rename.ViewComponent.UiTransform.localScale.x, 3);

        // After a reset the tactical entry goes to 0.8, not the 1 the rename entry returns to.
        radial.ResetIconsScale();
        Assert.Equal(0.8f, tactical.ViewComponent.UiTransform.localScale.x, 3);
        Assert.Equal(1f, rename.ViewComponent.UiTransform.localScale.x, 3);
    }

    [Fact]
    public void ThePanelShowsOneCardForEachOwnedDrone()
    {
        EntityDrone first = Deploy(3f);
        // A second drone 3 units on the other side of Spot; the panel opened from the first shows
        // two cards and leaves DroneCard2 inactive.
        Deploy(-3f);

        OpenPanel(first);

        Assert.True(Find(Canvas(), "DroneCard0").activeSelf);
        Assert.True(Find(Canvas(), "DroneCard1").activeSelf);
        Assert.False(Find(Canvas(), "DroneCard2").activeSelf);
    }
}
