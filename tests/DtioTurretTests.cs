/*
 * Exercises the mod's turrets in a running test game: the ammo backpack kept as a text payload in
 * the turret item's metadata, how it is opened, filtered, reloaded from and synced, and the zone
 * triggers and range rings declared in item XML. The static constructor starts the game once and
 * loads three test turret items. Each test instance saves the player's position and toolbelt slot
 * 0. Dispose closes the bag window, removes every entity id recorded in made and restores both.
 * Helpers place turrets through the spawn package, spawn zombies and players, open bags through
 * radials, capture log messages and measure ring lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using Xunit;

// DTIO's turrets, in the world around x,z 80000: the junk turret's ammo backpack, zone triggers and range rings.
// Each test removes the entities it made and gives the player back its place and toolbelt slot.
public class DtioTurretTests : IDisposable
{
    /// <summary>
    /// Metadata key on a turret ItemValue holding the bag payload; TurretWithBag writes it and Bag
    /// reads it.
    /// </summary>
    private const string BagKey = "DTIO_TurretAmmoBackpack";
    /// <summary>
    /// The payload as the tests see it: a versioned prefix, then nine semicolon-separated slots,
    /// "-" for empty or letter:count for a filled slot (R regular, A armour-piercing, S shell,
    /// going by the stacks the tests add). All nine empty is what a fully drained bag is expected
    /// to read.
    /// </summary>
    private const string EmptyBag = "DTIO_TURRET_AMMO_V1|-;-;-;-;-;-;-;-;-";

    /// <summary>
    /// Shared by every test, since it is set once in the static constructor.
    /// </summary>
    private static readonly World world;

    // Turret items of the tests, whose XML declares zone triggers, loaded as the game loads items.xml.
    private static readonly ItemValue zoneTurret;

    /// <summary>
    /// Ids of turrets, zombies and players a test creates; Dispose despawns each one, so a test
    /// does not leave entities in the shared world.
    /// </summary>
    private readonly List<int> made = new List<int>();
    private readonly Vector3 playerWasAt;
    private readonly ItemStack slotWas;

    // Runs before the first test of the class: the game is started and the test items loaded.
    static DtioTurretTests()
    {
        world = TestGame.Start().World;
        zoneTurret = LoadZoneTurrets();
    }

    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so these values are
    /// captured fresh before every test. Slot 0 is kept as a clone because HoldTurret replaces it.
    /// </summary>
    public DtioTurretTests()
    {
        playerWasAt = Player.position;
        slotWas = Player.inventory.GetItem(0).Clone();
    }

    public void Dispose()
    {
        // Several tests leave the bag window open, so it is closed before their entities are
        // removed.
        Player.PlayerUI.windowManager.Close(XUiC_BagStorageWindowGroup.ID);
        foreach (int id in made)
        {
            world.RemoveEntity(id, EnumRemoveEntityReason.Despawned);
        }
        Player.position = playerWasAt;
        Player.inventory.SetItem(0, slotWas);
    }

    private static EntityPlayerLocal Player => DtioWorld.Player;

    private static ItemValue LoadZoneTurrets()
    {
        // Three items: a turret with enter, stay, exit and layer-change triggers at range 6; one
        // with a stay trigger on the "ring" zone at range 8, capped at 2 layers and aimed only at
        // zombie-tagged targets; and one whose enter trigger has a 1 second enter_delay at range
        // 5.
        GameConfig.LoadItems(XElement.Parse(@"
<items>
  <item name=""dtioTestZoneTurret"">
    <property name=""Tags"" value=""turret"" />
    <effect_group>
      <triggered_effect trigger=""onDTIOTurretZoneEnter"" action=""ModifyCVar"" target=""other"" cvar=""testZoneEntered"" operation=""add"" value=""1"" range=""6"" />
      <triggered_effect trigger=""onDTIOTurretZoneStay"" action=""ModifyCVar"" target=""other"" cvar=""testZoneStayed"" operation=""add"" value=""1"" range=""6"" stay_interval=""0.5"" />
      <triggered_effect trigger=""onDTIOTurretZoneExit"" action=""ModifyCVar"" target=""other"" cvar=""testZoneLeft"" operation=""add"" value=""1"" range=""6"" />
      <triggered_effect trigger=""onDTIOTurretZoneLayerChanged"" action=""ModifyCVar"" target=""other"" cvar=""testZoneLayerChanges"" operation=""add"" value=""1"" range=""6"" />
    </effect_group>
  </item>
  <item name=""dtioTestLayerTurret"">
    <effect_group>
      <triggered_effect trigger=""onDTIOTurretZoneStay"" zone=""ring"" action=""ModifyCVar"" target=""other"" cvar=""testRingStayed"" operation=""add"" value=""1"" range=""8"" max_layers=""2"" target_tags=""zombie"" stay_interval=""0"" />
    </effect_group>
  </item>
  <item name=""dtioTestDelayTurret"">
    <effect_group>
      <triggered_effect trigger=""onDTIOTurretZoneEnter"" action=""ModifyCVar"" target=""other"" cvar=""testDelayedEnter"" operation=""add"" value=""1"" range=""5"" enter_delay=""1"" />
    </effect_group>
  </item>
</items>"));
        // Only the first item is cached; tests fetch the other two by name.
        return ItemClass.GetItem("dtioTestZoneTurret");
    }

    // The player stands at the spot and holds a fresh junk turret in toolbelt slot 0.
    private static EntityPlayerLocal HoldTurret(Vector3 _spot)
    {
        EntityPlayerLocal player = Player;
        player.position = _spot;
        // A new stack each time, so bag metadata written by an earlier test is not carried into
        // the next one.
        player.inventory.SetItem(0, new ItemStack(ItemClass.GetItem("gunBotT2JunkTurret"), 1));
        player.inventory.SetHoldingItemIdx(0);
        return player;
    }

    // The item is placed as the game places it, through the turret spawn package.
    private EntityTurret Place(ItemValue _item, Vector3 _pos, int _owner)
    {
        // The id is read before the package is sent, because the code relies on the spawn taking
        // EntityFactory.nextEntityID; the turret is then looked up by that id. It is recorded in
        // made before the cast, so Dispose removes it even if the cast fails.
        int id = EntityFactory.nextEntityID;
        SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkTurretClass, _pos, Vector3.zero, _item, _owner));
        made.Add(id);
        return (EntityTurret)world.GetEntity(id);
    }

    private EntityAlive SpawnZombie(Vector3 _pos)
    {
        Entity zombie = EntityFactory.CreateEntity(EntityClass.zombieClass, _pos);
        world.SpawnEntityInWorld(zombie);
        made.Add(zombie.entityId);
        return (EntityAlive)zombie;
    }

    // Another player, standing at the position.
    private EntityPlayer SpawnPlayer(string _name, Vector3 _pos)
    {
        // The player does not go through EntityFactory, so it takes and advances nextEntityID
        // itself; this keeps later Place calls from reading an id that is already in use.
        EntityPlayer other = new GameObject(_name).AddComponent<EntityPlayer>();
        other.entityId = EntityFactory.nextEntityID++;
        other.position = _pos;
        world.SpawnEntityInWorld(other);
        made.Add(other.entityId);
        return other;
    }

    // A junk turret item whose ammo bag holds what the payload says, as a saved one does.
    private static ItemValue TurretWithBag(string _payload)
    {
        ItemValue item = ItemClass.GetItem("gunBotT2JunkTurret");
        item.SetMetadata(BagKey, _payload);
        return item;
    }

    private static ItemStack Ammo(string _name, int _count)
    {
        return new ItemStack(ItemClass.GetItem(_name), _count);
    }

    private static string Bag(ItemValue _item)
    {
        // Returns null when the key is absent, so a payload assertion fails instead of throwing.
        return _item.TryGetMetadata(BagKey, out string payload) ? payload : null;
    }

    private static XUiC_BagContainer BagWindow(EntityPlayerLocal _player)
    {
        return ((XUiC_BagStorageWindowGroup)_player.PlayerUI.xui.FindWindowGroupByName(XUiC_BagStorageWindowGroup.ID)).containerWindow;
    }

    // The player picks the ammo backpack entry (9109) of the held turret's ammo radial.
    private static XUiC_BagContainer OpenHeldBag(EntityPlayerLocal _player)
    {
        // The held item's first action fills the radial. Single throws unless exactly one entry
        // has command index 9109. The handler is then run with that entry, as a player's pick
        // would be.
        var radial = new XUiC_Radial { xui = _player.PlayerUI.xui };
        ((ItemActionAttack)_player.inventory.holdingItem.Actions[0]).SetupRadial(radial, _player);
        radial.commandHandler(radial, radial.menuItem.Single(e => e.CommandIndex == 9109).CommandIndex, radial.context);
        return BagWindow(_player);
    }

    // The entries of the entity's radial (its enabled activation commands), by command id.
    private static Dictionary<string, XUiC_RadialEntry> EntityRadial(XUiC_Radial _radial, Entity _entity, EntityPlayerLocal _player)
    {
        // Each entry's CommandIndex indexes the entity's activation command array, so the
        // dictionary is keyed by command id. A command that is not offered is simply absent, and a
        // duplicate id would make ToDictionary throw.
        _radial.SetCurrentEntityData(world, _entity, _player);
        EntityActivationCommand[] commands = _entity.GetActivationCommands();
        return _radial.menuItem.ToDictionary(e => commands[e.CommandIndex].commandId);
    }

    private static List<string> CaptureLog(Action _action)
    {
        var lines = new List<string>();
        // Records messages of every log type, not just errors, so tests can look for warnings and
        // rejection notices.
        Action<string, string, LogType> onLog = (msg, trace, type) => lines.Add(msg);
        Log.LogCallbacks += onLog;
        try
        {
            _action();
        }
        finally
        {
            Log.LogCallbacks -= onLog;
        }
        return lines;
    }

    // The colour of the ammo bar in the gauge that players see above the turret.
    private static Color AmmoBarColor(EntityTurret _turret)
    {
        GameObject gauge = GameObject.Find("DTIO_TurretAmmo_" + _turret.entityId);
        // The true argument includes inactive children; Single requires exactly one line named
        // "ammo" under the gauge.
        return gauge.GetComponentsInChildren<LineRenderer>(true).Single(l => l.gameObject.name == "ammo").startColor;
    }

    // The centre and radius of a closed ring line: the mean of its points, and their distance from it.
    private static (Vector3 center, float radius) Ring(LineRenderer _line)
    {
        Vector3 sum = Vector3.zero;
        // The last point is skipped because a closed ring repeats its first point at the end. For
        // a square drawn with 5 points, only the first 4 are summed and divided by 4, so the
        // shared corner is not counted twice.
        for (int i = 0; i < _line.positionCount - 1; i++)
        {
            sum += _line.GetPosition(i);
        }
        Vector3 center = sum / (_line.positionCount - 1);
        // The radius is measured to point 0 only, so it presumes the points lie evenly on a
        // circle.
        return (center, (_line.GetPosition(0) - center).magnitude);
    }

    // The junk turret's ammo backpack.
    [Fact]
    public void HeldTurretRadialOpensItsAmmoBagAndThePlacedTurretReloadsFromIt()
    {
        // Each test uses its own x coordinate, at least 100 apart, so turrets and zones from
        // different tests stay out of each other's ranges.
        var spot = new Vector3(80000f, 60f, 80000f);
        EntityPlayerLocal player = HoldTurret(spot);
        XUiC_BagContainer bag = OpenHeldBag(player);
        // Nine slots, matching the nine fields of the payload.
        Assert.Equal(9, bag.Bag.SlotCount);
        Assert.True(bag.AddItem(Ammo("ammoJunkTurretRegular", 150)));
        // Adding to the open bag immediately rewrites the held item's metadata.
        Assert.Equal("DTIO_TURRET_AMMO_V1|R:150;-;-;-;-;-;-;-;-", Bag(player.inventory.holdingItemItemValue));
        player.PlayerUI.windowManager.Close(XUiC_BagStorageWindowGroup.ID);

        EntityTurret turret = Place(player.inventory.holdingItemItemValue, spot + new Vector3(2f, 0f, 0f), player.entityId);
        TestGame.Tick(60);

        // The 150 rounds carried from the held item are split on reload: the test expects 100 in
        // the magazine and 150 - 100 = 50 left in the bag.
        Assert.Equal(100, turret.AmmoCount);
        Assert.Equal("DTIO_TURRET_AMMO_V1|R:50;-;-;-;-;-;-;-;-", Bag(turret.OriginalItemValue));
    }

    [Fact]
    public void PlacedTurretAmmoBagOpensForItsOwnerOnlyAndTheTurretWaitsWhileItIsOpen()
    {
        var spot = new Vector3(80300f, 60f, 80000f);
        EntityPlayerLocal player = HoldTurret(spot);
        // The owner id is offset by 1000 so this turret belongs to someone other than the player,
        // and its radial must not offer the ammo storage command.
        EntityTurret theirs = Place(ItemClass.GetItem("gunBotT2JunkTurret"), spot + new Vector3(-2f, 0f, 0f), player.entityId + 1000);
        EntityTurret mine = Place(ItemClass.GetItem("gunBotT2JunkTurret"), spot + new Vector3(2f, 0f, 0f), player.entityId);
        var radial = new XUiC_Radial { xui = player.PlayerUI.xui };
        Assert.False(EntityRadial(radial, theirs, player).ContainsKey("dtio_turret_ammo_storage"));

        XUiC_RadialEntry entry = EntityRadial(radial, mine, player)["dtio_turret_ammo_storage"];
        radial.commandHandler(radial, entry.CommandIndex, radial.context);
        Assert.True(BagWindow(player).AddItem(Ammo("ammoJunkTurretAP", 60)));
        TestGame.Tick(60);

        // While the bag window is open the turret does not reload: after 60 ticks the magazine is
        // still 0 and the 60 AP rounds remain in the bag.
        Assert.Equal(0, mine.AmmoCount);
        Assert.Equal("DTIO_TURRET_AMMO_V1|A:60;-;-;-;-;-;-;-;-", Bag(mine.OriginalItemValue));

        player.PlayerUI.windowManager.Close(XUiC_BagStorageWindowGroup.ID);
        TestGame.Tick(60);

        // Once the window is closed, the next ticks load all 60 rounds, change the selected ammo
        // index and empty the bag.
        Assert.Equal(60, mine.AmmoCount);
        Assert.Equal(2, mine.OriginalItemValue.SelectedAmmoTypeIndex);
        Assert.Equal(EmptyBag, Bag(mine.OriginalItemValue));
    }

    [Fact]
    public void AmmoBagTakesOnlyJunkTurretAmmoWhetherAddedSwappedOrStashed()
    {
        EntityPlayerLocal player = HoldTurret(new Vector3(80400f, 60f, 80000f));
        XUiC_BagContainer bag = OpenHeldBag(player);
        // Wood is refused through AddItem.
        Assert.False(bag.AddItem(new ItemStack(ItemClass.GetItem("resourceWood"), 10)));

        XUiC_ItemStack slot = bag.GetItemStackControllers()[0];
        XUiC_DragAndDropWindow drag = player.PlayerUI.xui.DragAndDropWindow;
        drag.CurrentStack = new ItemStack(ItemClass.GetItem("resourceWood"), 10);
        slot.SwapItem();
        // Wood dropped onto a slot by drag and drop is refused as well, and the slot stays empty;
        // the AP rounds swapped in next are accepted.
        Assert.True(slot.ItemStack.IsEmpty());
        drag.CurrentStack = Ammo("ammoJunkTurretAP", 20);
        slot.SwapItem();

        var backpack = new XUiC_ItemStackGrid { xui = player.PlayerUI.xui };
        backpack.AddChild(new XUiC_ItemStack());
        backpack.AddChild(new XUiC_ItemStack());
        backpack.SetStacks(new[] { new ItemStack(ItemClass.GetItem("resourceWood"), 5), Ammo("ammoJunkTurretShell", 30) });
        // Stashing from a two-slot grid moves the shells into the bag and leaves the wood behind.
        XUiM_LootContainer.StashItems(backpack, bag.Bag);

        XUiC_ItemStack[] left = backpack.GetItemStackControllers();
        Assert.Equal(5, left[0].ItemStack.count);
        // The wood that stays behind must not be left locked.
        Assert.Equal(XUiC_ItemStack.StackLockTypes.None, left[0].stackLockType);
        Assert.True(left[1].ItemStack.IsEmpty());
        // The AP rounds from the swap sit in slot 0 and the stashed shells in the next free slot.
        Assert.Equal("DTIO_TURRET_AMMO_V1|A:20;S:30;-;-;-;-;-;-;-", Bag(player.inventory.holdingItemItemValue));
    }

    [Fact]
    public void ServerRefusesAClientBagUpdateHoldingOtherItems()
    {
        var spot = new Vector3(80500f, 60f, 80000f);
        Player.position = spot;
        EntityTurret turret = Place(TurretWithBag("DTIO_TURRET_AMMO_V1|-;R:40;-;-;-;-;-;-;-"), spot + new Vector3(2f, 0f, 0f), Player.entityId);
        TestGame.Tick(3);
        // The forged bag matches the turret's real slot 1 but adds wood in slot 0, so the whole
        // update must be rejected, not only the wood.
        var forged = new Bag(9);
        forged.SetSlot(0, new ItemStack(ItemClass.GetItem("resourceWood"), 50));
        forged.SetSlot(1, Ammo("ammoJunkTurretRegular", 40));

        List<string> log = CaptureLog(() => SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(new NetPackageBag().Setup(turret.entityId, forged)));

        Assert.Contains(log, l => l.Contains("Rejected invalid turret ammo backpack update for entity " + turret.entityId));
        Assert.True(turret.bag.GetSlots()[0].IsEmpty());
        // The turret's bag and its metadata are left exactly as they were before the update.
        Assert.Equal("DTIO_TURRET_AMMO_V1|-;R:40;-;-;-;-;-;-;-", Bag(turret.OriginalItemValue));
    }

    [Fact]
    public void ReloadTakesAnotherAmmoTypeWhenTheSelectedOneIsMissingAndLoadsWhatIsLeft()
    {
        var spot = new Vector3(80600f, 60f, 80000f);
        Player.position = spot;
        // Only shells are stored, in slot 2; the reload still takes them even though they are not
        // the selected type.
        EntityTurret turret = Place(TurretWithBag("DTIO_TURRET_AMMO_V1|-;-;S:30;-;-;-;-;-;-"), spot + new Vector3(2f, 0f, 0f), Player.entityId);
        TestGame.Tick(60);

        Assert.Equal(30, turret.AmmoCount);
        Assert.Equal(1, turret.OriginalItemValue.SelectedAmmoTypeIndex);
        // All 30 shells fit, so the bag ends empty.
        Assert.Equal(EmptyBag, Bag(turret.OriginalItemValue));
    }

    [Fact]
    public void BagMetadataWithAnOverfullStackIsDiscarded()
    {
        var spot = new Vector3(80700f, 60f, 80000f);
        Player.position = spot;
        EntityTurret turret = null;
        List<string> log = CaptureLog(() =>
        {
            // The stack of 301 is overfull, so the whole payload is dropped with a log line, not
            // just that one slot.
            turret = Place(TurretWithBag("DTIO_TURRET_AMMO_V1|R:301;-;-;-;-;-;-;-;-"), spot + new Vector3(2f, 0f, 0f), Player.entityId);
            TestGame.Tick(60);
        });

        Assert.Contains(log, l => l.Contains("Ignored unknown turret ammo backpack metadata item."));
        Assert.Equal(0, turret.AmmoCount);
        // The discarded metadata is replaced by the empty payload, and nothing reaches the
        // magazine.
        Assert.Equal(EmptyBag, Bag(turret.OriginalItemValue));
    }

    [Fact]
    public void ClientsNearTheTurretSeeTheServersAmmoCountThroughTheSnapshot()
    {
        var spot = new Vector3(80800f, 60f, 80000f);
        Player.position = spot;
        EntityPlayer remote = SpawnPlayer("dtioTurretClientPlayer", spot + new Vector3(0f, 0f, 5f));
        ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
        // Registering a ClientInfo for the remote player makes the server queue packages for it,
        // so its pending queue can be searched for the snapshot.
        var client = new ClientInfo { entityId = remote.entityId };
        connection.Clients.List.Add(client);
        try
        {
            EntityTurret turret = Place(TurretWithBag("DTIO_TURRET_AMMO_V1|R:150;-;-;-;-;-;-;-;-"), spot + new Vector3(2f, 0f, 0f), Player.entityId);
            TestGame.Tick(60);
            // Last takes the most recent snapshot queued during the 60 ticks.
            NetPackage snapshot = client.pendingPackages.Last(p => p.GetType().Name == "NetPackageDTIOTurretAmmoSnapshot");

            // Now a client: the game does not sync the turret's magazine, so the client's own copy shows it empty.
            connection.IsServer = false;
            turret.AmmoCount = 0;
            TestGame.Tick(4);
            // With the local count at 0, the gauge's ammo bar is expected to be mostly red.
            Assert.True(AmmoBarColor(turret).r > 0.9f);

            snapshot.ProcessPackage(world, GameManager.Instance);
            TestGame.Tick(4);
            Color full = AmmoBarColor(turret);
            // After the snapshot is applied, the same bar is expected to be green, showing the
            // server's count.
            Assert.True(full.g > 0.85f && full.r < 0.3f);
        }
        finally
        {
            // Restored in finally, so later tests run as the server and without the extra client,
            // even when an assertion fails.
            connection.IsServer = true;
            connection.Clients.List.Remove(client);
        }
    }

    [Fact]
    public void ClientBagFollowsTheServersTurretSyncExceptWhileItsPlayerHasItOpen()
    {
        var spot = new Vector3(81200f, 60f, 80000f);
        EntityPlayerLocal player = HoldTurret(spot);
        EntityTurret turret = Place(ItemClass.GetItem("gunBotT2JunkTurret"), spot + new Vector3(2f, 0f, 0f), player.entityId);
        TestGame.Tick(3);
        var radial = new XUiC_Radial { xui = player.PlayerUI.xui };
        XUiC_RadialEntry entry = EntityRadial(radial, turret, player)["dtio_turret_ammo_storage"];
        // Opening the placed turret's bag through its radial before switching to client mode means
        // the sync below arrives while the window is open.
        radial.commandHandler(radial, entry.CommandIndex, radial.context);
        ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
        connection.IsServer = false;
        try
        {
            NetPackageTurretSync sync = new NetPackageTurretSync().Setup(turret.entityId, -1, true, TurretWithBag("DTIO_TURRET_AMMO_V1|R:40;-;-;-;-;-;-;-;-"));
            sync.ProcessPackage(world, GameManager.Instance);
            // While the player has the bag open, the incoming sync does not overwrite it, so slot
            // 0 stays empty.
            Assert.True(turret.bag.GetSlots()[0].IsEmpty());

            player.PlayerUI.windowManager.Close(XUiC_BagStorageWindowGroup.ID);
            // The same package is applied again after the window closes, and this time the 40
            // rounds land in slot 0.
            sync.ProcessPackage(world, GameManager.Instance);
            Assert.Equal(40, turret.bag.GetSlots()[0].count);
        }
        finally
        {
            connection.IsServer = true;
        }
    }

    // Zone triggers and range rings.
    [Fact]
    public void ZoneTriggersRunTheirActionsAndSetTheZoneCVarsAsAnEntityEntersStaysAndLeaves()
    {
        var spot = new Vector3(80100f, 60f, 80000f);
        Player.position = spot;
        EntityTurret turret = Place(zoneTurret, spot + new Vector3(2f, 0f, 0f), Player.entityId);
        // The zombie is 4 units from the turret, inside the trigger range of 6.
        EntityAlive zombie = SpawnZombie(spot + new Vector3(6f, 0f, 0f));
        TestGame.Tick(30);

        Assert.Equal(1f, zombie.Buffs.GetCustomVar("testZoneEntered"));
        // The stay count depends on how many 0.5 second intervals pass in 30 ticks, so a range is
        // checked instead of an exact value.
        Assert.InRange(zombie.Buffs.GetCustomVar("testZoneStayed"), 2f, 3f);
        // Going from no covering turret to one counts as one layer change; the zone cvars also
        // record the layer count and the turret's id as the last source.
        Assert.Equal(1f, zombie.Buffs.GetCustomVar("testZoneLayerChanges"));
        Assert.Equal(1f, zombie.Buffs.GetCustomVar("dtioTurretZoneLayers"));
        Assert.Equal(turret.entityId, zombie.Buffs.GetCustomVar("dtioTurretZoneLastSource"));

        // Moving the zombie to 18 units from the turret puts it outside range 6.
        zombie.position = spot + new Vector3(20f, 0f, 0f);
        TestGame.Tick(10);

        Assert.Equal(1f, zombie.Buffs.GetCustomVar("testZoneLeft"));
        Assert.Equal(3f, zombie.Buffs.GetCustomVar("dtioTurretZoneEvent"));
        Assert.Equal(0f, zombie.Buffs.GetCustomVar("dtioTurretZoneLayers"));
        // Dropping back to zero layers is the second layer change; the test also expects
        // dtioTurretZoneEvent to read 3 after the exit.
        Assert.Equal(2f, zombie.Buffs.GetCustomVar("testZoneLayerChanges"));
    }

    [Fact]
    public void AttackRangeRingFollowsTheTurret()
    {
        var spot = new Vector3(80200f, 60f, 80000f);
        EntityPlayerLocal player = HoldTurret(spot);
        EntityTurret turret = Place(player.inventory.holdingItemItemValue, spot + new Vector3(2f, 0f, 0f), player.entityId);
        TestGame.Tick(10);
        // The ring object is found by a name that combines the turret id with the 20-unit default
        // range.
        LineRenderer line = GameObject.Find("DTIO_TurretZoneRing_" + turret.entityId + "_default-range_20").GetComponent<LineRenderer>();
        (Vector3 center, float radius) = Ring(line);
        // Compared to 2 decimal places, because the ring's points are floats.
        Assert.Equal(20f, radius, 2);
        // The ring is drawn 0.18 units above the turret's position.
        Assert.True((center - (turret.position + Vector3.up * 0.18f)).magnitude < 0.01f);

        turret.position += new Vector3(5f, 0f, 3f);
        TestGame.Tick(10);

        // After the turret moves by (5, 0, 3), the same LineRenderer is expected to be re-centred
        // within 10 ticks.
        Assert.True((Ring(line).center - (turret.position + Vector3.up * 0.18f)).magnitude < 0.01f);
    }

    [Fact]
    public void ZoneLayersCountEachCoveringTurretUpToMaxLayersAndOnlyTargetsWithTheTags()
    {
        var spot = new Vector3(80900f, 60f, 80000f);
        Player.position = spot + new Vector3(0f, 0f, -1f);
        // Three turrets, each 3 units from the spot and so all within range 8 of the zombie
        // standing there.
        foreach (Vector3 offset in new[] { new Vector3(3f, 0f, 0f), new Vector3(-3f, 0f, 0f), new Vector3(0f, 0f, 3f) })
        {
            Place(ItemClass.GetItem("dtioTestLayerTurret"), spot + offset, Player.entityId);
        }
        EntityAlive zombie = SpawnZombie(spot);
        EntityPlayer other = SpawnPlayer("dtioTurretZoneBystander", spot + new Vector3(1f, 0f, 0f));
        TestGame.Tick(10);

        // Three turrets cover the zombie, but max_layers of 2 caps both counts at 2.
        Assert.Equal(2f, zombie.Buffs.GetCustomVar("dtioTurretZoneLayers_ring"));
        Assert.Equal(2f, zombie.Buffs.GetCustomVar("dtioTurretZoneOwnerLayers_ring"));
        Assert.True(zombie.Buffs.GetCustomVar("testRingStayed") > 0f);
        // The bystander 1 unit from the spot is inside the range but not zombie-tagged, so its
        // cvar is never set and the default -1 comes back. The owning player is treated the same
        // way.
        Assert.Equal(-1f, other.Buffs.GetCustomVar("dtioTurretZoneLayers_ring", -1f));
        Assert.Equal(-1f, Player.Buffs.GetCustomVar("dtioTurretZoneLayers_ring", -1f));
        // The owner's cvar records the zombie as the last target.
        Assert.Equal(zombie.entityId, Player.Buffs.GetCustomVar("dtioTurretZoneLastTarget"));
    }

    [Fact]
    public void ZoneEnterWaitsUntilTheTargetStayedForTheEnterDelay()
    {
        var spot = new Vector3(81000f, 60f, 80000f);
        // The player stands 20 units away, outside the 5-unit range, so only the zombie is in the
        // zone.
        Player.position = spot + new Vector3(0f, 0f, -20f);
        Place(ItemClass.GetItem("dtioTestDelayTurret"), spot, Player.entityId);
        EntityAlive zombie = SpawnZombie(spot + new Vector3(3f, 0f, 0f));
        TestGame.Tick(10);
        // The zombie is 3 units away, inside the range, but after 10 ticks the enter_delay has not
        // yet passed.
        Assert.Equal(0f, zombie.Buffs.GetCustomVar("testDelayedEnter"));

        TestGame.Tick(30);

        // After 40 ticks in total the delay has passed, and the enter trigger fires once.
        Assert.Equal(1f, zombie.Buffs.GetCustomVar("testDelayedEnter"));
    }

    [Fact]
    public void ZoneTriggerWithoutARangeIsIgnoredWithAWarning()
    {
        var spot = new Vector3(81100f, 60f, 80000f);
        List<string> log = CaptureLog(() => GameConfig.LoadItems(XElement.Parse(@"
<items>
  <item name=""dtioTestNoRangeTurret"">
    <effect_group>
      <triggered_effect trigger=""onDTIOTurretZoneEnter"" action=""ModifyCVar"" target=""other"" cvar=""testNoRangeEnter"" operation=""add"" value=""1"" />
    </effect_group>
  </item>
</items>")));
        // The warning is logged when the items are loaded, not when the turret is placed.
        Assert.Contains(log, l => l.Contains("onDTIOTurretZoneEnter without a positive range is ignored"));

        Player.position = spot + new Vector3(0f, 0f, -20f);
        Place(ItemClass.GetItem("dtioTestNoRangeTurret"), spot, Player.entityId);
        EntityAlive zombie = SpawnZombie(spot + new Vector3(1f, 0f, 0f));
        TestGame.Tick(10);

        // Even with the zombie 1 unit away, no action runs and no zone event cvar is set, so the
        // trigger was dropped and not given some default range.
        Assert.Equal(0f, zombie.Buffs.GetCustomVar("testNoRangeEnter"));
        Assert.Equal(-1f, zombie.Buffs.GetCustomVar("dtioTurretZoneEvent", -1f));
    }
}
