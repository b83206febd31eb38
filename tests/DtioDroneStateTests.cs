using System;
using System.Collections.Generic;
using System.Linq;
using DroneTurretInteractionOverhaul;
using UnityEngine;
using Xunit;

// 002 DTIO drone state and presentation, around x,z 40000.
public class DtioDroneStateTests
{
    /// <summary>
    /// Drones, turrets and zombies here stay apart from the console tests around x,z 20000; the
    /// combat tests move further out, to x,z 45000.
    /// </summary>
    private static readonly Vector3 Home = new Vector3(40000f, 60f, 40000f);

    public DtioDroneStateTests()
    {
        TestGame.Start();
        DtioWorld.Player.position = Home;
    }

    private static World World => TestGame.Start().World;

    private static ConnectionManager Connection => SingletonMonoBehaviour<ConnectionManager>.Instance;

    // A drone deployed by the owner through the spawn package, with a machine gun, one core and ammo.
    private static EntityDrone DeployArmed(EntityPlayer _owner, Vector3 _pos, int _rounds)
    {
        // The weapon mod is set on the item before the spawn, so the drone is built with its
        // machine gun.
        ItemValue item = ItemClass.GetItem("gunBotT3JunkDrone");
        item.Modifications = new[] { ItemClass.GetItem("modDTIODroneMachineGunWeaponMod") };
        EntityDrone drone = Deploy(_owner, _pos, item);
        // The core and the ammo go in through one transaction, committed before the using block
        // ends.
        using (DTIODroneVirtualStoreRuntime.VirtualStoreTransaction tx = DTIODroneVirtualStoreRuntime.BeginTransaction(drone))
        {
            tx.InstallPowerCore(ItemClass.GetItem("carBattery"), 0, out _);
            tx.AddAmmo(ItemClass.GetItem("ammo762mmBulletBall"), _rounds);
            tx.Commit(true);
        }
        return drone;
    }

    private static EntityDrone Deploy(EntityPlayer _owner, Vector3 _pos, ItemValue _item)
    {
        // The drone is looked up under the id that was next when the package was sent, so the
        // spawn has to run at once and create the drone first; otherwise the cast throws, or the
        // lookup returns null.
        int before = EntityFactory.nextEntityID;
        Connection.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkDroneClass, _pos, Vector3.zero, _item, _owner.entityId));
        return (EntityDrone)World.GetEntity(before);
    }

    // A second player, connected as a client of this server.
    private static ClientInfo JoinClient(string _name, Vector3 _pos)
    {
        // The id is taken by hand from nextEntityID, so later spawns cannot reuse it.
        var player = new EntityPlayer { entityId = EntityFactory.nextEntityID++, position = _pos };
        World.SpawnEntityInWorld(player);
        return Connection.AddClient(player.entityId, _name);
    }

    // The client leaves; its player and the drones and turrets it placed go with it.
    private static void Leave(ClientInfo _client)
    {
        Connection.DisconnectClient(_client);
        // ToList copies the matches first, because removing entities while walking
        // World.Entities.list would change the list under the loop.
        foreach (Entity placed in World.Entities.list.Where(e => e.belongsPlayerId == _client.entityId && (e is EntityDrone || e is EntityTurret)).ToList())
        {
            World.RemoveEntity(placed.entityId, EnumRemoveEntityReason.Despawned);
        }
        World.RemoveEntity(_client.entityId, EnumRemoveEntityReason.Despawned);
    }

    private static DTIOOperationPanelIntent Intent(EntityDrone _drone, int _owner, DTIOOperationPanelCommandType _type, IDTIOOperationPanelIntentPayload _payload)
    {
        // Each intent gets new GUIDs, so every call is a new operation; reusing one intent object,
        // as the policy test does, sends a replay.
        return new DTIOOperationPanelIntent(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, _drone.entityId, _owner, DTIOOperationPanelAuthorityRuntime.GetRevision(_drone), _type, _payload);
    }

    // A zombie with plenty of health; the target it goes for, if any.
    private static EntityEnemy SpawnZombie(Vector3 _pos, EntityAlive _target = null)
    {
        var zombie = (EntityEnemy)EntityFactory.CreateEntity(EntityClass.zombieClass, _pos);
        // A raised maximum and full health keep the zombie alive through the combat tests;
        // ThreatScanWhileSearchingThenAttackPreviewWhileFiring checks for damage as Health < 1000.
        zombie.Stats.Health.Max = 1000;
        zombie.Health = 1000;
        World.SpawnEntityInWorld(zombie);
        if (_target != null)
        {
            zombie.SetAttackTarget(_target, 1200);
        }
        return zombie;
    }

    // The player picks the drone up; its item comes out of the backpack slot it went into.
    private static ItemStack PickUp(EntityDrone _drone, EntityPlayer _player)
    {
        // The clone is taken first, so the new item can be found as the one slot that was empty
        // before and is filled after.
        ItemStack[] before = ItemStack.Clone(_player.bag.GetSlots());
        _drone.pickup(_player);
        ItemStack[] after = _player.bag.GetSlots();
        // Single throws if the item merged into an existing stack or did not reach the backpack.
        int slot = Enumerable.Range(0, after.Length).Single(i => before[i].IsEmpty() && !after[i].IsEmpty());
        ItemStack picked = after[slot].Clone();
        // The slot is emptied again, so repeated pickups do not fill the backpack over the run.
        _player.bag.SetSlot(slot, ItemStack.Empty.Clone());
        return picked;
    }

    // The lines the mod logs while the action runs.
    private static List<string> Logged(Action _action)
    {
        var lines = new List<string>();
        Action<string, string, LogType> onLog = (msg, trace, type) => lines.Add(msg);
        // Diagnostic logging is switched on only while the action runs; the finally block restores
        // the old setting and removes the handler even if the action throws.
        bool diagnostics = DTIOLog.DiagnosticLoggingEnabled;
        DTIOLog.DiagnosticLoggingEnabled = true;
        Log.LogCallbacks += onLog;
        try
        {
            _action();
        }
        finally
        {
            Log.LogCallbacks -= onLog;
            DTIOLog.DiagnosticLoggingEnabled = diagnostics;
        }
        return lines;
    }

    // What the drone used of its virtual store goes with its item when it is picked up, and comes back when it is deployed again.
    [Fact]
    public void VirtualStoreTravelsWithThePickedUpItem()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = DeployArmed(player, Home + new Vector3(2f, 1.5f, 0f), 40);
        // 100 energy is used here, so after redeploy the core holds Capacity - 100, compared to
        // two decimal places.
        DTIODroneVirtualStoreRuntime.TryConsumeEnergy(drone, 100f, false);

        ItemStack picked = PickUp(drone, player);
        Assert.True(picked.itemValue.TryGetMetadata(DTIODroneVirtualStoreRuntime.DataMetadataKey, out string payload) && payload.Length > 0);

        EntityDrone again = Deploy(player, Home + new Vector3(2f, 1.5f, 2f), picked.itemValue);
        Assert.True(DTIODroneVirtualStoreRuntime.TryGetSnapshot(again, out DTIOVirtualStoreSnapshot store));
        Assert.Equal(40, store.AmmoEntries.Single().Count);
        DTIOVirtualPowerCoreSnapshot core = store.PowerCores[0];
        Assert.Equal("carBattery", core.ItemName);
        Assert.Equal(core.Capacity - 100f, core.Remaining, 2);
        PickUp(again, player);
    }

    // A client's policy request package sets the policy in the drone's metadata, the result package answers, and LoadMods maps it onto the game's attack mode.
    [Fact]
    public void CombatPolicyPackageSetsPolicyAndAttackMode()
    {
        ClientInfo client = JoinClient("policyOwner", Home + new Vector3(0f, 0f, 20f));
        try
        {
            EntityPlayer owner = (EntityPlayer)World.GetEntity(client.entityId);
            EntityDrone drone = DeployArmed(owner, owner.position + new Vector3(2f, 1.5f, 0f), 10);
            EntityEnemy zombie = SpawnZombie(drone.position + new Vector3(4f, -1.5f, 0f));
            // Under its starting policy the drone picks no target, even with a zombie 4 m away.
            Assert.Null(drone.GetNearestEnemyInRange(drone.position));

            DTIOOperationPanelIntent intent = Intent(drone, owner.entityId, DTIOOperationPanelCommandType.SetCombatPolicy, new DTIOSetCombatPolicyPayload(DTIODroneCombatPolicy.Aggressive));
            DTIOOperationPanelResult result = SendPolicy(client, intent, DTIODroneCombatPolicy.Aggressive);

            Assert.Equal("dtioTacticalPolicyApplied", result.LocalizedReasonKey);
            Assert.True(drone.OriginalItemValue.TryGetMetadata(DTIODroneCombatPolicyRuntime.MetadataKey, out int policy));
            Assert.Equal(DTIODroneCombatPolicy.Aggressive, (DTIODroneCombatPolicy)policy);
            // Deployed again from its item, the drone's LoadMods maps the kept policy onto the game's attack mode.
            EntityDrone again = Deploy(owner, drone.position, PickUp(drone, owner).itemValue);
            // The same zombie, ignored before, is picked once the drone is redeployed with the
            // Aggressive policy stored in its item.
            Assert.Same(zombie, again.GetNearestEnemyInRange(again.position));
            World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Despawned);
        }
        finally
        {
            Leave(client);
        }
    }

    // A drone of the client's player shut down by damage (health 1, one tick), and the client's saved backpack holding repair kits.
    private static EntityDrone DamagedDroneOf(ClientInfo _client, int _kits)
    {
        var owner = (EntityPlayer)World.GetEntity(_client.entityId);
        EntityDrone drone = DeployArmed(owner, owner.position + new Vector3(2f, 1.5f, 0f), 10);
        owner.bag.AddItem(new ItemStack(ItemClass.GetItem("resourceRepairKit"), _kits));
        // The kits are counted from this saved player data, so the snapshot is taken after the
        // kits are added; the repair later takes them from it.
        _client.latestPlayerData = new PlayerDataFile { inventory = ItemStack.Clone(owner.inventory.GetSlots()), bag = owner.bag.Clone() };
        // Health 1 plus one tick puts the drone into its Shutdown state.
        drone.Health = 1;
        TestGame.Tick(1);
        return drone;
    }

    private static DTIOOperationPanelResult SendEmergencyAction(ClientInfo _client, EntityDrone _drone, DTIOOperationPanelCommandType _type, int _claimedOwner)
    {
        DTIOOperationPanelResult result = null;
        Action<DTIOOperationPanelResult> onResult = r => result = r;
        DTIOTacticalPanelCommandRuntime.CommandResultReceived += onResult;
        try
        {
            // Cleared so that Single below finds only the answer to this request.
            _client.pendingPackages.Clear();
            Connection.ProcessPackageFromClient(_client, new NetPackageDTIODroneEmergencyActionRequest().Setup(Intent(_drone, _claimedOwner, _type, new DTIOEmptyOperationPanelPayload(_type))));
            // Processing the answer on this side raises CommandResultReceived, which is how the
            // result reaches the local variable.
            _client.pendingPackages.OfType<NetPackageDTIOTacticalPanelCommandResult>().Single().ProcessPackage(World, GameManager.Instance);
        }
        finally
        {
            DTIOTacticalPanelCommandRuntime.CommandResultReceived -= onResult;
        }
        return result;
    }

    // The status package reports the shut-down drone and the kits; the action package repairs it for five repair kits.
    [Fact]
    public void EmergencyRepairThroughStatusAndActionPackages()
    {
        ClientInfo client = JoinClient("emergencyOwner", Home + new Vector3(0f, 0f, 40f));
        try
        {
            EntityDrone drone = DamagedDroneOf(client, 6);
            Assert.Equal(EntityDrone.State.Shutdown, drone.GetState());

            Connection.ProcessPackageFromClient(client, new NetPackageDTIODroneEmergencyStatusRequest().Setup(client.entityId));
            client.pendingPackages.OfType<NetPackageDTIODroneEmergencyStatusResult>().Single().ProcessPackage(World, GameManager.Instance);
            Assert.True(DTIODroneEmergencyRecoveryRuntime.TryGetStatus(drone.entityId, out DTIODroneEmergencyStatus status));
            Assert.True(status.Damaged);
            Assert.Equal(6, DTIODroneEmergencyRecoveryRuntime.GetKnownRepairKitCount(client.entityId));

            DTIOOperationPanelResult result = SendEmergencyAction(client, drone, DTIOOperationPanelCommandType.EmergencyRepairDrone, client.entityId);
            Assert.Equal("dtioTacticalEmergencyRepairApplied", result.LocalizedReasonKey);
            Assert.Equal(drone.GetMaxHealth(), drone.Health);
            Assert.NotEqual(EntityDrone.State.Shutdown, drone.GetState());
            // The repair costs five kits: 6 - 5 = 1 left.
            Assert.Equal(1, client.latestPlayerData.bag.GetItemCount(ItemClass.GetItem("resourceRepairKit")));
        }
        finally
        {
            Leave(client);
        }
    }

    // Fewer than five kits refuse the repair, another player's claim is refused, and a discard removes the drone from its owner.
    [Fact]
    public void EmergencyRecoveryRefusesShortKitsAndStrangersAndDiscards()
    {
        ClientInfo client = JoinClient("emergencyShort", Home + new Vector3(0f, 0f, 50f));
        ClientInfo stranger = JoinClient("emergencyStranger", Home + new Vector3(0f, 0f, 55f));
        try
        {
            EntityDrone drone = DamagedDroneOf(client, 4);
            // Four kits are fewer than five: the repair is refused, health stays 1 and all 4 kits
            // stay.
            Assert.Equal("dtioTacticalEmergencyRepairKitMissing", SendEmergencyAction(client, drone, DTIOOperationPanelCommandType.EmergencyRepairDrone, client.entityId).LocalizedReasonKey);
            Assert.Equal(1, drone.Health);
            Assert.Equal(4, client.latestPlayerData.bag.GetItemCount(ItemClass.GetItem("resourceRepairKit")));

            // The intent names the real owner, yet the request comes over the stranger's
            // connection and is refused as NotOwner.
            Assert.Equal(DTIOOperationPanelResultCode.NotOwner, SendEmergencyAction(stranger, drone, DTIOOperationPanelCommandType.DiscardDamagedDrone, client.entityId).ResultCode);
            Assert.Same(drone, World.GetEntity(drone.entityId));

            Assert.Equal("dtioTacticalEmergencyDroneDiscarded", SendEmergencyAction(client, drone, DTIOOperationPanelCommandType.DiscardDamagedDrone, client.entityId).LocalizedReasonKey);
            Assert.Null(World.GetEntity(drone.entityId));
            Assert.False(((EntityPlayer)World.GetEntity(client.entityId)).HasOwnedEntity(drone.entityId));
        }
        finally
        {
            Leave(client);
            Leave(stranger);
        }
    }

    // The owner walks 15 m east at 3 m/s, then stands a second.
    private static void WalkFifteenMetres(EntityPlayer _player)
    {
        // 100 ticks of 0.15 m make 15 m; if that takes 5 s at 3 m/s, the game runs 20 ticks a
        // second, so the 20 extra ticks are the second of standing.
        for (int i = 0; i < 100; i++)
        {
            _player.position += new Vector3(0.15f, 0f, 0f);
            TestGame.Tick(1);
        }
        TestGame.Tick(20);
    }

    // A recall brings the owner's drone beside the owner and sets it to follow; it comes along as the owner walks off.
    [Fact]
    public void RecallBringsDroneBesideOwner()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = DeployArmed(player, Home + new Vector3(40f, 1.5f, 0f), 10);
        // Stay keeps the drone 40 m off, so only the recall can bring it back.
        drone.setOrders(EntityDrone.Orders.Stay);

        List<string> log = Logged(() => DTIODroneRecallRuntime.RequestRecall(player, drone.entityId, "radial"));

        Assert.True((drone.position - player.position).magnitude < 4f);
        Assert.Equal(EntityDrone.State.ParentedToPlayer, drone.GetState());
        Assert.Contains(log, l => l.Contains("recall completed") && l.Contains("mode=active"));
        WalkFifteenMetres(player);
        Assert.True((drone.position - player.position).magnitude < 5f);
        PickUp(drone, player);
    }

    // A drone whose chunk unloaded is spawned again beside its owner; another client's recall package is refused.
    [Fact]
    public void RecallRespawnsUnloadedDroneAndRefusesOthers()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = DeployArmed(player, Home + new Vector3(60f, 1.5f, 0f), 10);
        ClientInfo stranger = JoinClient("recallStranger", Home + new Vector3(0f, 0f, 60f));
        try
        {
            List<string> log = Logged(() => Connection.ProcessPackageFromClient(stranger, new NetPackageDTIODroneRecall().Setup(player.entityId, drone.entityId, "radial")));
            Assert.Contains(log, l => l.Contains("recall rejected") && l.Contains("owner-validation-failed"));
            // The refused recall leaves the drone where it was, still more than 50 m from the
            // owner.
            Assert.True((drone.position - player.position).magnitude > 50f);

            // The name is set before the drone unloads, so the respawned drone shows whether its
            // name and its 10 rounds came back with it.
            DTIODroneRenameRuntime.RequestRename(drone, player, "Far Drone");
            World.RemoveEntity(drone.entityId, EnumRemoveEntityReason.Unloaded);
            log = Logged(() => DTIODroneRecallRuntime.RequestRecall(player, drone.entityId, "radial"));
            var back = World.GetEntity(drone.entityId) as EntityDrone;
            Assert.NotNull(back);
            Assert.True((back.position - player.position).magnitude < 4f);
            Assert.Equal("Far Drone", back.EntityName);
            Assert.Equal(10, DTIODroneVirtualStoreRuntime.CountAmmo(back, new List<string> { "ammo762mmBulletBall" }));
            Assert.Contains(log, l => l.Contains("recall completed") && l.Contains("mode=unloaded"));
            // After the respawn, the drone is no longer listed among the unloaded drones.
            Assert.DoesNotContain(DroneManager.Instance.dronesUnloaded, d => d.id == drone.entityId);
            WalkFifteenMetres(player);
            Assert.True((back.position - player.position).magnitude < 5f);
            PickUp(back, player);
        }
        finally
        {
            Leave(stranger);
        }
    }

    // The rename window sends the typed name; it is kept in the drone's item and shows on the picked-up item's stack and info window.
    [Fact]
    public void RenameWindowNamesDroneAndItsItemStack()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = DeployArmed(player, Home + new Vector3(2f, 1.5f, -4f), 10);
        DTIODroneRenameRuntime.OpenRenameWindow(drone, player, player.PlayerUI);
        XUiController window = player.PlayerUI.xui.FindWindowGroupByName(DTIODroneRenameRuntime.WindowGroupId);
        ((XUiC_TextInput)window.GetChildById("txtDroneName")).Text = "  Scout   One ";
        window.GetChildById("btnOk").Pressed(0);

        Assert.False(player.PlayerUI.windowManager.IsWindowOpen(DTIODroneRenameRuntime.WindowGroupId));
        Assert.Equal("Scout One", drone.EntityName);
        // The first rename gives revision 1.
        Assert.Equal(1, DTIODroneRenameRuntime.GetIdentity(drone).Revision);
        ItemStack picked = PickUp(drone, player);
        Assert.Equal("Scout One", new XUiC_ItemStack { ItemStack = picked }.ItemNameText);
        string shown = string.Empty;
        new XUiC_ItemInfoWindow { itemStack = picked }.GetBindingValueInternal(ref shown, "itemname");
        Assert.Equal("Scout One", shown);
    }

    // A name is cut to 32 characters, an unchanged name is applied again as a new revision, a rename package from a player who does not own the drone changes nothing, and an empty name with the editor's avatar and colours clears the custom name and keeps the new avatar and colours.
    [Fact]
    public void RenameClearsOnEmptyCutsLongNamesAndIgnoresStrangers()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = DeployArmed(player, Home + new Vector3(2f, 1.5f, -6f), 10);
        ClientInfo stranger = JoinClient("renameStranger", Home + new Vector3(0f, 0f, -20f));
        try
        {
            // 40 characters are cut to the first 32.
            DTIODroneRenameRuntime.RequestRename(drone, player, new string('x', 40));
            Assert.Equal(new string('x', 32), DTIODroneRenameRuntime.GetIdentity(drone).CustomName);
            // Sending the same 32-character name again still raises the revision, from 1 to 2.
            DTIODroneRenameRuntime.RequestRename(drone, player, new string('x', 32));
            Assert.Equal(2, DTIODroneRenameRuntime.GetIdentity(drone).Revision);

            Connection.ProcessPackageFromClient(stranger, new NetPackageDTIODroneRename().SetupRequest(stranger.entityId, drone.entityId, "Stolen", 1, 0xFF0000, 0xFF0000, 1));
            Assert.Equal(new string('x', 32), DTIODroneRenameRuntime.GetIdentity(drone).CustomName);

            // The empty name clears the name metadata, while avatar 3 and the colours are kept;
            // the last colour argument, 0x0000FF, becomes the name colour, and the revision goes
            // from 2 to 3.
            DTIODroneRenameRuntime.RequestIdentity(drone, player, "", 3, 0x00FF00, 0x0000FF);
            DTIODroneIdentityProfile identity = DTIODroneRenameRuntime.GetIdentity(drone);
            Assert.False(drone.OriginalItemValue.TryGetMetadata(DTIODroneRenameRuntime.MetadataKey, out string _));
            Assert.Equal(3, identity.AvatarId);
            Assert.Equal(0x0000FF, identity.NameColorRgb);
            Assert.Equal(3, identity.Revision);
        }
        finally
        {
            Leave(stranger);
            PickUp(drone, player);
        }
    }

    private static EntityTurret PlaceTurret(EntityPlayer _owner, Vector3 _pos)
    {
        // Same id rule as Deploy: the turret must be the first entity the spawn creates.
        int id = EntityFactory.nextEntityID;
        Connection.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkTurretClass, _pos, Vector3.zero, ItemClass.GetItem("gunBotT2JunkTurret"), _owner.entityId));
        return (EntityTurret)World.GetEntity(id);
    }

    // The player closes DTIO's panel and any modal window (a first deploy opens the tactical panel on the next tick).
    private static void CloseScreens(EntityPlayerLocal _player)
    {
        DTIOOperationPanelSessionController.Close("test-closes");
        _player.PlayerUI.windowManager.CloseAllOpenModalWindows();
    }

    // The player picks the activation command of the entity's radial menu.
    private static void PickRadialCommand(Entity _entity, EntityPlayerLocal _player, string _commandId)
    {
        // The radial is built with the player's xui, and its entries hold indexes into
        // GetActivationCommands, so the entry is found through its command id.
        var radial = new XUiC_Radial { xui = _player.PlayerUI.xui };
        radial.SetCurrentEntityData(World, _entity, _player);
        EntityActivationCommand[] commands = _entity.GetActivationCommands();
        XUiC_RadialEntry entry = radial.menuItem.Single(e => commands[e.CommandIndex].commandId == _commandId);
        // Calls the radial's handler directly, as a click on that entry would.
        radial.commandHandler(radial, entry.CommandIndex, radial.context);
    }

    private static string PanelText(GameObject _canvas, string _name)
    {
        // true includes inactive children, so labels on hidden parts of the canvas are found too.
        return _canvas.GetComponentsInChildren<UnityEngine.UI.Text>(true).Single(t => t.gameObject.name == _name).text;
    }

    // The turret's operation-panel command shows its magazine, and the panel's ammo button hands over to the turret's ammo bag.
    [Fact]
    public void TurretCommandOpensOperationPanelThatHandsOverToAmmoBag()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityTurret turret = PlaceTurret(player, Home + new Vector3(0f, 0f, -2f));
        // With 7 rounds set, the panel's magazine text has to start with "7".
        turret.AmmoCount = 7;
        CloseScreens(player);

        PickRadialCommand(turret, player, DTIOOperationPanelSessionController.ManageCommand);

        Assert.True(DTIOOperationPanelSessionController.IsOpen);
        GameObject canvas = GameObject.Find("DTIO_OperationPanelCanvas");
        Assert.NotNull(canvas);
        Assert.StartsWith("7", PanelText(canvas, "MagazineValue"));
        canvas.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.gameObject.name == "OpenAmmo").onClick.Invoke();
        // Pressing the ammo button closes DTIO's panel and opens the game's bag storage window in
        // its place.
        Assert.False(DTIOOperationPanelSessionController.IsOpen);
        Assert.True(player.PlayerUI.windowManager.IsWindowOpen(XUiC_BagStorageWindowGroup.ID));
        player.PlayerUI.windowManager.Close(XUiC_BagStorageWindowGroup.ID);
        World.RemoveEntity(turret.entityId, EnumRemoveEntityReason.Despawned);
    }

    // On game ticks the HUD shows a row for each of the player's drones with its name, battery, ammo and status, from the presentation runtime's snapshots.
    [Fact]
    public void HudRowsShowTheDronesSnapshots()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = DeployArmed(player, Home + new Vector3(2f, 1.5f, 3f), 25);
        DTIODroneRenameRuntime.RequestRename(drone, player, "Hud Drone");
        // One tick lets the first-deploy panel open so that it can be closed; the next 20 ticks
        // let the HUD build its rows.
        TestGame.Tick(1);
        CloseScreens(player);
        TestGame.Tick(20);

        var snapshots = new List<DTIODroneHudSnapshot>();
        DTIODronePresentationRuntime.CopySnapshots(snapshots);
        DTIODroneHudSnapshot mine = snapshots.Single(sn => sn.DroneName == "Hud Drone");
        Assert.Equal("25", mine.AmmoText);
        Assert.False(string.IsNullOrEmpty(mine.StatusText));
        GameObject row = GameObject.Find("DTIO_DroneHudRow0");
        Assert.NotNull(row);
        // Row 0 shows the first snapshot, which need not be this test's drone.
        Assert.Contains(row.GetComponentsInChildren<UnityEngine.UI.Text>(true), t => t.text == snapshots[0].DroneName);
        Assert.Contains(row.GetComponentsInChildren<UnityEngine.UI.Text>(true), t => t.text == snapshots[0].StatusText);
        PickUp(drone, player);
    }

    // A zombie going for the player puts the drone into combat; the combat presentation turns the drone's HUD status to the threat
    // or the attack, and the dialogue plays its machine cue from the drone's own audio source.
    [Fact]
    public void CombatPresentationTurnsHudStatusAndPlaysDroneCue()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = DeployArmed(player, Home + new Vector3(2f, 1.5f, 6f), 50);
        DTIODroneRenameRuntime.RequestRename(drone, player, "Combat Drone");
        TestGame.Tick(30);
        EntityEnemy zombie = SpawnZombie(drone.position + new Vector3(6f, -1.5f, 0f), player);

        var statuses = new HashSet<string>();
        var snapshots = new List<DTIODroneHudSnapshot>();
        // The status changes from tick to tick, so every status over 40 ticks is gathered, and
        // either the threat or the attack text is accepted.
        for (int i = 0; i < 40; i++)
        {
            TestGame.Tick(1);
            DTIODronePresentationRuntime.CopySnapshots(snapshots);
            statuses.UnionWith(snapshots.Where(sn => sn.DroneName == "Combat Drone").Select(sn => sn.StatusText));
        }

        Assert.Contains(statuses, st => st == Localization.Get("dtioHudAttacking") || st == Localization.Get("dtioHudThreatDetected"));
        // Single requires exactly one audio source on the drone; the cue must come from it and not
        // from another emitter.
        AudioSource emitter = drone.transform.GetComponentsInChildren<AudioSource>(true).Single();
        Assert.Contains(emitter.PlayedClips, c => c.name.StartsWith("dtio_machine_"));
        World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Despawned);
        PickUp(drone, player);
    }

    // The panel's open and close play their UI clips, and an infection warning plays the machine clip inside the player's head.
    [Fact]
    public void UiAndMachineCuesPlayTheirClips()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityTurret turret = PlaceTurret(player, Home + new Vector3(1f, 0f, -2f));
        TestGame.Tick(5);
        CloseScreens(player);
        // Only sounds played after this count are checked, so cues left by earlier tests do not
        // count.
        int before = Audio.Manager.PlayedSounds.Count;

        PickRadialCommand(turret, player, DTIOOperationPanelSessionController.ManageCommand);
        Assert.True(DTIOOperationPanelSessionController.IsOpen);
        DTIOOperationPanelSessionController.Close("audio-test");
        EntityDrone drone = DeployArmed(player, Home + new Vector3(2f, 1.5f, -8f), 10);
        // The infection display value is set back to 0 in the finally block, so later tests do not
        // get the warning.
        player.Buffs.SetCustomVar(".infectionDisplayPerc", 30f);
        try
        {
            TestGame.Tick(5);
        }
        finally
        {
            player.Buffs.SetCustomVar(".infectionDisplayPerc", 0f);
        }

        List<string> played = Audio.Manager.PlayedSounds.Skip(before).Select(h => h.soundGroupName).ToList();
        Assert.Contains("dtio_ui_panel_open", played);
        Assert.Contains("dtio_ui_panel_close", played);
        Assert.Contains("dtio_machine_infection_warning", played);
        PickUp(drone, player);
        World.RemoveEntity(turret.entityId, EnumRemoveEntityReason.Despawned);
    }

    private static DTIOOperationPanelResult SendPolicy(ClientInfo _client, DTIOOperationPanelIntent _intent, DTIODroneCombatPolicy _policy)
    {
        DTIOOperationPanelResult result = null;
        Action<DTIOOperationPanelResult> onResult = r => result = r;
        DTIODroneCombatPolicyRuntime.PolicyResultReceived += onResult;
        try
        {
            _client.pendingPackages.Clear();
            Connection.ProcessPackageFromClient(_client, new NetPackageDTIODroneCombatPolicyRequest().Setup(_intent, _policy));
            _client.pendingPackages.OfType<NetPackageDTIODroneCombatPolicyResult>().Single().ProcessPackage(World, GameManager.Instance);
        }
        finally
        {
            DTIODroneCombatPolicyRuntime.PolicyResultReceived -= onResult;
        }
        return result;
    }

    // Silent stops combat; a replayed operation answers again without a second change; a stale revision and another player are refused.
    [Fact]
    public void PolicyRequestsSilenceReplayAndRefuseStaleOrStranger()
    {
        ClientInfo client = JoinClient("policyRules", Home + new Vector3(0f, 0f, 30f));
        ClientInfo stranger = JoinClient("policyStranger", Home + new Vector3(0f, 0f, 35f));
        try
        {
            var owner = (EntityPlayer)World.GetEntity(client.entityId);
            EntityDrone drone = DeployArmed(owner, owner.position + new Vector3(2f, 1.5f, 0f), 10);
            long revision = DTIOOperationPanelAuthorityRuntime.GetRevision(drone);
            DTIOOperationPanelIntent silent = Intent(drone, owner.entityId, DTIOOperationPanelCommandType.SetCombatPolicy, new DTIOSetCombatPolicyPayload(DTIODroneCombatPolicy.Silent));

            // An accepted change raises the drone's revision by 1.
            Assert.Equal(DTIOOperationPanelResultCode.Accepted, SendPolicy(client, silent, DTIODroneCombatPolicy.Silent).ResultCode);
            Assert.False(DTIODroneCombatPolicyRuntime.AllowsCombat(drone));
            Assert.Equal(revision + 1, DTIOOperationPanelAuthorityRuntime.GetRevision(drone));
            // The same intent sent again is answered Accepted, while the revision stays at
            // revision + 1.
            Assert.Equal(DTIOOperationPanelResultCode.Accepted, SendPolicy(client, silent, DTIODroneCombatPolicy.Silent).ResultCode);
            Assert.Equal(revision + 1, DTIOOperationPanelAuthorityRuntime.GetRevision(drone));

            // This intent carries the revision from before the Silent change, so it is refused as
            // stale.
            var stale = new DTIOOperationPanelIntent(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 2, drone.entityId, owner.entityId, revision, DTIOOperationPanelCommandType.SetCombatPolicy, new DTIOSetCombatPolicyPayload(DTIODroneCombatPolicy.Aggressive));
            Assert.Equal("dtioTacticalPolicyStale", SendPolicy(client, stale, DTIODroneCombatPolicy.Aggressive).LocalizedReasonKey);
            DTIOOperationPanelIntent stolen = Intent(drone, stranger.entityId, DTIOOperationPanelCommandType.SetCombatPolicy, new DTIOSetCombatPolicyPayload(DTIODroneCombatPolicy.Aggressive));
            Assert.Equal(DTIOOperationPanelResultCode.NotOwner, SendPolicy(stranger, stolen, DTIODroneCombatPolicy.Aggressive).ResultCode);
            Assert.Equal(DTIODroneCombatPolicy.Silent, DTIODroneCombatPolicyRuntime.GetPolicy(drone));
        }
        finally
        {
            Leave(client);
            Leave(stranger);
        }
    }

    // The operation-panel entry shows only on the radial of the player's own turret.
    [Fact]
    public void TurretPanelEntryOnlyOnOwnTurret()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        ClientInfo stranger = JoinClient("turretStranger", Home + new Vector3(10f, 0f, -10f));
        try
        {
            EntityTurret theirs = PlaceTurret((EntityPlayer)World.GetEntity(stranger.entityId), Home + new Vector3(0f, 0f, -9f));
            var radial = new XUiC_Radial { xui = player.PlayerUI.xui };
            radial.SetCurrentEntityData(World, theirs, player);
            EntityActivationCommand[] commands = theirs.GetActivationCommands();
            Assert.Contains(commands, c => c.commandId == DTIOOperationPanelSessionController.ManageCommand);
            // The turret does offer the command, but the radial leaves its entry out for a player
            // who does not own the turret.
            Assert.DoesNotContain(radial.menuItem, e => commands[e.CommandIndex].commandId == DTIOOperationPanelSessionController.ManageCommand);
        }
        finally
        {
            Leave(stranger);
        }
    }

    // The combat presentation of a client's drone goes to that client as a package.
    [Fact]
    public void CombatPresentationOfClientsDroneIsSentToThatClient()
    {
        ClientInfo client = JoinClient("presentationOwner", Home + new Vector3(-30f, 0f, 0f));
        try
        {
            var owner = (EntityPlayer)World.GetEntity(client.entityId);
            EntityDrone drone = DeployArmed(owner, owner.position + new Vector3(2f, 1.5f, 0f), 50);
            EntityEnemy zombie = SpawnZombie(drone.position + new Vector3(6f, -1.5f, 0f), owner);

            TestGame.Tick(40);

            Assert.Contains(client.pendingPackages, p => p is NetPackageDTIODroneCombatPresentation);
            World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Despawned);
        }
        finally
        {
            Leave(client);
        }
    }

    // An aggressive drone sent after a zombie that the player shot at, far beyond its gun's reach, first searches for it: the HUD reads the threat
    // and the threat scan sweeps its lit cone from the drone toward the zombie. In reach, the drone fires, and with the attack-range preview switched on
    // at the panel's card the attack preview draws its diamond on the target in the player's view.
    [Fact]
    public void ThreatScanWhileSearchingThenAttackPreviewWhileFiring()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        // A spot 5000 m from Home in x and z, away from the entities of the other tests.
        Vector3 spot = new Vector3(45000f, 60f, 45000f);
        // The view is turned for the test and turned back at the end, because the attack preview
        // is drawn in the player's view.
        Vector3 lookBefore = player.rotation;
        player.position = spot;
        player.rotation = new Vector3(0f, 90f, 0f);
        EntityDrone drone = DeployArmed(player, spot + new Vector3(2f, 1.5f, 0f), 100);
        Assert.True(DTIODroneCombatPolicyRuntime.RequestPolicy(drone, player, DTIODroneCombatPolicy.Aggressive));
        PickTacticalCardButton(drone, player, "AttackRangePreview");
        TestGame.Tick(10);
        // 30 m away, beyond the gun's reach, so the drone first has to search for it.
        EntityEnemy zombie = SpawnZombie(spot + new Vector3(30f, 0f, 0f));
        zombie.SetRevengeTarget(player);

        // Waits at most 40 ticks for the threat status, then two more before the checks.
        for (int i = 0; i < 40 && HudStatus(drone) != Localization.Get("dtioHudThreatDetected"); i++)
        {
            TestGame.Tick(1);
        }
        TestGame.Tick(2);
        Assert.Equal(Localization.Get("dtioHudThreatDetected"), HudStatus(drone));
        Assert.True(GameObject.Find("DTIO_ThreatConeScanPulse").GetComponentInChildren<Light>(true).intensity > 0f);
        // While the drone is still searching, no attack preview exists for the target.
        Assert.Null(GameObject.Find("DTIO_AttackPreview_Target_" + zombie.entityId));

        // 120 ticks give the drone time to close in and fire.
        TestGame.Tick(120);
        Assert.Equal(Localization.Get("dtioHudAttacking"), HudStatus(drone));
        Assert.True(zombie.Health < 1000);
        LineRenderer diamond = GameObject.Find("DTIO_AttackPreview_Target_" + zombie.entityId).GetComponentsInChildren<LineRenderer>(true).Single(l => l.name == "target_diamond");
        Assert.True(diamond.enabled);
        // The diamond is drawn from 4 points.
        Assert.Equal(4, diamond.positionCount);

        player.rotation = lookBefore;
        World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Despawned);
        PickUp(drone, player);
        TestGame.Tick(200); // the combat dialogue's 10 s topic cooldown lapses before the next test
    }

    // Without the attack-range preview switched on at the panel, a firing drone draws no attack preview.
    [Fact]
    public void NoAttackPreviewUnlessSwitchedOnAtThePanel()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        // 100 m from the previous test's spot, so its zombie and drone are out of the way.
        Vector3 spot = new Vector3(45100f, 60f, 45000f);
        player.position = spot;
        EntityDrone drone = DeployArmed(player, spot + new Vector3(2f, 1.5f, 0f), 100);
        CloseScreens(player);
        EntityEnemy zombie = SpawnZombie(drone.position + new Vector3(6f, -1.5f, 0f), player);

        TestGame.Tick(40);

        Assert.Equal(Localization.Get("dtioHudAttacking"), HudStatus(drone));
        Assert.Null(GameObject.Find("DTIO_AttackPreview_Target_" + zombie.entityId));
        World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Despawned);
        PickUp(drone, player);
        TestGame.Tick(200); // the combat dialogue's 10 s topic cooldown lapses before the next test
    }

    // The drone's HUD status from the presentation runtime's last snapshots.
    private static string HudStatus(EntityDrone _drone)
    {
        var snapshots = new List<DTIODroneHudSnapshot>();
        DTIODronePresentationRuntime.CopySnapshots(snapshots);
        // Single matches by drone reference and throws unless the drone has exactly one snapshot.
        return snapshots.Single(sn => sn.Drone == _drone).StatusText;
    }

    // The player opens the tactical panel from the drone's radial, presses a button of its card and closes the panel.
    private static void PickTacticalCardButton(EntityDrone _drone, EntityPlayerLocal _player, string _button)
    {
        var radial = new XUiC_Radial { xui = _player.PlayerUI.xui };
        radial.SetCurrentEntityData(World, _drone, _player);
        radial.commandHandler(radial, 9221, radial.context);
        TestGame.Tick(2);
        // Searched with includeInactive, because GameObject.Find returns only active objects and
        // the canvas may be inactive.
        GameObject canvas = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true).Select(b => b.gameObject).First(g => g.name == "DTIO_TacticalPanelCanvas");
        canvas.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.gameObject.name == _button).onClick.Invoke();
        CloseScreens(_player);
    }
}
