using System;
using System.Collections.Generic;
using System.Linq;
using DroneTurretInteractionOverhaul;
using UnityEngine;
using Xunit;

// 002 DTIO drone behaviours, each run from its own trigger in the game that the loader started.
// This file's spot of the world is x,z around 50000.
public class DtioBehaviourTests : IDisposable
{
    private const string AiPerk = "perkDTIOArtificialIntelligence";
    private const string RunningSignal = "buffDTIODroneRunningActivitySignal";
    /// <summary>
    /// Not readonly, because UseFreshChunks and the drone bag test move it. xUnit builds a new
    /// instance for each test, so a move lasts only for that test.
    /// </summary>
    private Vector3 Spot = new Vector3(50000f, 60f, 50000f);
    private readonly List<EntityDrone> drones = new List<EntityDrone>();
    private readonly List<Vector3i> placed = new List<Vector3i>();
    private readonly Vector3 playerPosBefore;
    private readonly int aiLevelBefore;

    public DtioBehaviourTests()
    {
        TestGame.Start();
        EntityPlayerLocal player = DtioWorld.Player;
        // The tests change the player's position and AI level; Dispose puts both back.
        playerPosBefore = player.position;
        aiLevelBefore = player.Progression.GetProgressionValue(AiPerk).Level;
        player.position = Spot;
    }

    public void Dispose()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        player.Progression.GetProgressionValue(AiPerk).Level = aiLevelBefore;
        // Drones and placed blocks are taken away so the next test starts with an empty spot.
        foreach (EntityDrone drone in drones)
        {
            GameManager.Instance.World.RemoveEntity(drone.entityId, EnumRemoveEntityReason.Unloaded);
        }
        foreach (Vector3i pos in placed)
        {
            GameManager.Instance.World.SetBlockRPC(pos, BlockValue.Air);
        }
        player.position = playerPosBefore;
    }

    // A drone deployed through the spawn package from an item that holds the given mods.
    private EntityDrone Deploy(Vector3 _offset, params string[] _mods)
    {
        World world = GameManager.Instance.World;
        ItemValue item = ItemClass.GetItem("gunBotT3JunkDrone");
        item.Modifications = _mods.Select(m => ItemClass.GetItem(m)).ToArray();
        // The drone takes the next entity id. The package must be handled at once and nothing else
        // may take an id in between, or the lookup below finds the wrong entity.
        int before = EntityFactory.nextEntityID;
        SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkDroneClass, Spot + _offset, Vector3.zero, item, DtioWorld.Player.entityId));
        var drone = (EntityDrone)world.GetEntity(before);
        drones.Add(drone);
        return drone;
    }

    // Moves this test (and the player) to its own chunks east of the spot: auto-loot indexes a chunk's
    // containers the first time it scans the chunk, so each auto-loot test places its containers in fresh chunks.
    private void UseFreshChunks(int _area)
    {
        // 64 m per area keeps areas 1, 2 and 3 apart from each other and from the spot itself.
        Spot += new Vector3(64f * _area, 0f, 0f);
        DtioWorld.Player.position = Spot;
    }

    private static void SetAiLevel(int _level)
    {
        DtioWorld.Player.Progression.GetProgressionValue(AiPerk).Level = _level;
    }

    // The bag is the game's roboticDrone container (8x4) plus the AI bonus plus 8 a vanilla cargo mod.
    [Fact]
    public void CargoBagIsRoboticDroneContainerPlusAiBonusPlusCargoMod()
    {
        SetAiLevel(1);
        EntityDrone drone = Deploy(new Vector3(2f, 1f, 0f), "modRoboticDroneCargoMod");
        TestGame.Tick(50);
        // 32 + 5 + 8 = 45 slots at AI level 1.
        Assert.Equal(32 + 5 + 8, drone.bag.SlotCount);
    }

    // The advanced cargo module adds 100 at its base tier, and the bag stays within 180 slots.
    [Fact]
    public void CargoBagWithAdvancedModuleIsCappedAt180()
    {
        EntityDrone plain = Deploy(new Vector3(2f, 1f, 2f), "modDTIODroneAdvancedCargoModule");
        TestGame.Tick(50);
        // 32 + 100 = 132.
        Assert.Equal(32 + 100, plain.bag.SlotCount);

        SetAiLevel(6);
        // Level 6 and two cargo mods on top of the module. Whatever they add, the total is held at
        // 180.
        EntityDrone full = Deploy(new Vector3(2f, 1f, -2f), "modDTIODroneAdvancedCargoModule", "modRoboticDroneCargoMod", "modRoboticDroneCargoMod");
        TestGame.Tick(50);
        Assert.Equal(180, full.bag.SlotCount);
    }

    // Puts a carBattery power core with the given charge used into the drone's first core slot.
    private static void InstallCore(EntityDrone _drone, float _used)
    {
        ItemValue battery = ItemClass.GetItem("carBattery");
        // UseTimes is the charge used: 0 is a full 5000 core, 5000 an empty one.
        battery.UseTimes = _used;
        using (DTIODroneVirtualStoreRuntime.VirtualStoreTransaction tx = DTIODroneVirtualStoreRuntime.BeginTransaction(_drone))
        {
            tx.InstallPowerCore(battery, 0, out _);
            tx.Commit(true);
        }
    }

    private static float Charge(EntityDrone _drone)
    {
        // Asserting here makes a drone with no battery status fail the test instead of reading as
        // empty.
        Assert.True(DTIODroneBatteryRuntime.TryGetBatteryStatus(_drone, out DTIODroneBatteryRuntime.DroneBatteryStatus status));
        return status.Remaining;
    }

    // The owner opens the DTIO warehouse (160 slots) through its block; the looting window shows it in pages of 10 by 8,
    // turned with the DTIO pager, and a stack taken from the grid leaves the warehouse. A plain crate opens without the pager.
    [Fact]
    public void WarehouseIsShownInPagesOfTenByEight()
    {
        TEFeatureStorage storage = ((TileEntityComposite)Place("cntDTIODroneWarehouse", new Vector3(6f, 0f, 0f))).GetFeature<TEFeatureStorage>();
        storage.items[5] = new ItemStack(ItemClass.GetItem("resourceWood"), 5);
        // Slot 120 is on page 2, at index 120 - 80 = 40 of the 80 shown.
        storage.items[120] = new ItemStack(ItemClass.GetItem("resourceWood"), 7);
        Place("cntCardboardBox", new Vector3(-6f, 0f, 0f));
        GUIWindowManager windows = DtioWorld.Player.PlayerUI.windowManager;
        Func<float, bool> open = (_x) =>
        {
            var pos = new Vector3i(Spot + new Vector3(_x, 0f, 0f));
            BlockValue bv = GameManager.Instance.World.GetBlock(pos);
            return bv.Block.OnBlockActivated("open", GameManager.Instance.World, pos, bv, DtioWorld.Player);
        };

        Assert.True(open(6f));
        var group = (XUiC_LootWindowGroup)DtioWorld.Player.PlayerUI.xui.FindWindowGroupByName(XUiC_LootWindowGroup.ID);
        var label = (XUiV_Label)group.GetChildById("dtioLootPageLabel").ViewComponent;
        var view = (XUiV_Grid)group.lootContainer.ViewComponent;
        Assert.True(windows.IsWindowOpen(XUiC_LootWindowGroup.ID));
        // 160 slots in pages of 10 x 8 = 80 gives two pages.
        Assert.Equal((10, 8, "1 / 2"), (view.Columns, view.Rows, label.Text));
        Assert.Equal(5, group.lootContainer.GetItemStackControllers()[5].ItemStack.count);

        group.GetChildById("dtioLootPageNext").Pressed(0);
        Assert.Equal("2 / 2", label.Text);
        XUiC_ItemStack shown = group.lootContainer.GetItemStackControllers()[40];
        Assert.Equal((120, 7), (shown.SlotNumber, shown.ItemStack.count));
        XUiC_DragAndDropWindow hand = DtioWorld.Player.PlayerUI.xui.DragAndDropWindow;
        // Taking the stack into the hand must clear the warehouse slot.
        shown.HandleStackSwap();
        Assert.Equal(7, hand.CurrentStack.count);
        Assert.True(storage.items[120].IsEmpty());
        // Empties the hand so the wood does not carry into later tests.
        hand.CurrentStack = ItemStack.Empty.Clone();
        windows.Close(XUiC_LootWindowGroup.ID);
        // Closing the window must release the warehouse.
        Assert.False(storage.IsUserAccessing());

        Assert.True(open(-6f));
        // The cardboard box keeps its own 9-slot grid.
        Assert.Equal(9, group.lootContainer.GetItemStackControllers().Length);
        Assert.False(group.GetChildById("dtioLootPager").ViewComponent.IsVisible);
        windows.Close(XUiC_LootWindowGroup.ID);
    }

    // The drone's 132-slot bag, opened from its dialog, shows page 1 of 2 in the bag window's 10x8 grid, and
    // the DTIO pager's next and previous buttons turn the pages.
    [Fact]
    public void DroneBagOpensInPagesOfTenByEightTurnedByThePager()
    {
        // A fixed spot of its own, away from the 50000 spot the other tests use.
        Spot = new Vector3(55000f, 60f, 55000f);
        DtioWorld.Player.position = Spot;
        EntityDrone drone = Deploy(new Vector3(2f, 1f, 0f), "modDTIODroneAdvancedCargoModule");
        TestGame.Tick(50);
        // Slot 85 is index 5 on page 2 (85 - 80).
        drone.bag.SetSlot(85, new ItemStack(ItemClass.GetItem("resourceWood"), 5));

        drone.OpenStorageFromDialog(DtioWorld.Player);
        GUIWindowManager windows = DtioWorld.Player.PlayerUI.windowManager;
        try
        {
            var group = (XUiC_BagStorageWindowGroup)DtioWorld.Player.PlayerUI.xui.FindWindowGroupByName(XUiC_BagStorageWindowGroup.ID);
            var label = (XUiV_Label)group.GetChildById("dtioBagPageLabel").ViewComponent;
            Assert.Equal("1 / 2", label.Text);

            group.GetChildById("dtioBagPageNext").Pressed(0);
            Assert.Equal("2 / 2", label.Text);
            XUiC_ItemStack shown = group.containerWindow.GetItemStackControllers()[5];
            Assert.Equal((85, 5), (shown.SlotNumber, shown.ItemStack.count));

            group.GetChildById("dtioBagPagePrev").Pressed(0);
            Assert.Equal("1 / 2", label.Text);
        }
        finally
        {
            // Closed even on failure so the window does not stay open for later tests.
            windows.Close(XUiC_BagStorageWindowGroup.ID);
        }
    }

    // An empty core stops attacking and following, and the HUD row says the power is depleted.
    [Fact]
    public void EmptyBatteryStopsAttackAndFollowAndHudSaysPowerDepleted()
    {
        EntityDrone drone = Deploy(new Vector3(2f, 1f, 0f), "modRoboticDroneMedicMod");
        // Leaves 0.5 charge, which 60 ticks of idle drain use up.
        InstallCore(drone, 5000f - 0.5f);
        // The drone can still attack with only 0.5 left; only the empty core stops it.
        Assert.True(drone.CanAttack);
        TestGame.Tick(60);

        Assert.Equal(0f, Charge(drone), 2);
        Assert.False(drone.CanAttack);
        Assert.Equal(EntityDrone.Orders.Stay, drone.OrderState);
        var hud = new List<DTIODroneHudSnapshot>();
        DTIODronePresentationRuntime.CopySnapshots(hud);
        Assert.Equal("Power depleted", hud.Single(s => s.Drone == drone).StatusText);
    }

    // A T1 core holds 5000 and drains 50 a minute, five times that while the drone has a live attack target.
    [Fact]
    public void BatteryDrainsFiveTimesFasterWhileAttacking()
    {
        EntityDrone idle = Deploy(new Vector3(2f, 1f, 0f));
        EntityDrone fighting = Deploy(new Vector3(-2f, 1f, 0f));
        InstallCore(idle, 0f);
        InstallCore(fighting, 0f);
        // A bare enemy entity, removed again after the ticks.
        var zombie = new EntityEnemy { entityId = EntityFactory.nextEntityID++ };
        zombie.position = Spot + new Vector3(0f, 0f, 30f);
        GameManager.Instance.World.SpawnEntityInWorld(zombie);
        // The long duration keeps the target live for all 240 ticks.
        fighting.SetAttackTarget(zombie, 100000);
        TestGame.Tick(240);
        GameManager.Instance.World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Unloaded);

        float idleUsed = 5000f - Charge(idle);
        float fightUsed = 5000f - Charge(fighting);
        // 240 ticks is 12 s at 20 ticks a second, and 12 x 50 / 60 = 10 used. The range allows 10
        // to 13 s of drain.
        Assert.InRange(idleUsed, 50f / 60f * 10f, 50f / 60f * 13f);
        // Five times the idle use, to one decimal.
        Assert.Equal(5f * idleUsed, fightUsed, 1);
    }

    // The solar module charges by day only, the blood-moon converter on the blood-moon day only.
    [Fact]
    public void SolarChargesByDayAndConverterOnBloodMoonDay()
    {
        World world = GameManager.Instance.World;
        ulong timeBefore = world.worldTime;
        EntityDrone solar = Deploy(new Vector3(2f, 1f, 0f), "modDTIODroneSolarPanel");
        EntityDrone converter = Deploy(new Vector3(-2f, 1f, 0f), "modDTIODroneBloodMoonConverter");
        // Both cores start at 3000 of 5000.
        InstallCore(solar, 2000f);
        InstallCore(converter, 2000f);
        try
        {
            // Midday of the first day on the game's 24000-a-day clock.
            world.worldTime = 12000UL;
            TestGame.Tick(200);
            Assert.True(Charge(solar) > 3000f + 10f);
            // The converter does not charge by day, so it drains below its start.
            Assert.True(Charge(converter) < 3000f);

            float solarBefore = Charge(solar);
            float converterBefore = Charge(converter);
            // Day 7 at 23:00: night for the solar module, and the blood-moon day for the
            // converter.
            world.worldTime = 6 * 24000UL + 23000UL;
            TestGame.Tick(200);
            Assert.True(Charge(solar) < solarBefore);
            Assert.True(Charge(converter) > converterBefore + 20f);
        }
        finally
        {
            // Puts the world clock back even on failure.
            world.worldTime = timeBefore;
        }
    }

    // The repair module mends the owner's held weapon below half durability, paying 2000 charge.
    [Fact]
    public void RepairModuleMendsHeldWeaponForItsCharge()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        int slot = player.inventory.holdingItemIdx;
        ItemStack held = player.inventory.GetItem(slot);
        ItemValue pistol = ItemClass.GetItem("gunHandgunT1Pistol");
        // A worn pistol, which the drone must mend to 0 use.
        pistol.UseTimes = 250f;
        player.inventory.SetItem(slot, new ItemStack(pistol, 1));
        try
        {
            EntityDrone drone = Deploy(new Vector3(2f, 1f, 0f), "modDTIODroneRepairModule");
            InstallCore(drone, 0f);
            TestGame.Tick(40);
            Assert.Equal(0f, player.inventory.GetItem(slot).itemValue.UseTimes);
            // 2000 for the repair, plus up to 10 for idle drain over the 40 ticks (about 1.7).
            Assert.InRange(5000f - Charge(drone), 2000f, 2010f);
        }
        finally
        {
            // Gives the player back the item held before, even on failure.
            player.inventory.SetItem(slot, held);
        }
    }

    // Moves the player one metre east each tick.
    private static void Walk(int _metres)
    {
        for (int i = 0; i < _metres; i++)
        {
            DtioWorld.Player.position += new Vector3(1f, 0f, 0f);
            TestGame.Tick(1);
        }
    }

    // Runs the steps with the player carrying the game's status buff, whose appended onDTIOMoveDistance effect
    // (25 m running, Config/buffs.xml) adds the running signal buff.
    private static void WithMoveDistanceEffect(Action _steps)
    {
        EntityPlayerLocal player = DtioWorld.Player;
        FastTags<TagGroup.Global> movementBefore = player.CurrentMovementTag;
        player.Buffs.AddBuff("buffStatusCheck01");
        // One tick so the buff is on before the first step counts.
        TestGame.Tick(1);
        try
        {
            _steps();
        }
        finally
        {
            player.Buffs.RemoveBuff("buffStatusCheck01");
            // The signal buff and movement tag are reset too, since the steps may leave them set.
            player.Buffs.RemoveBuff(RunningSignal);
            player.CurrentMovementTag = movementBefore;
        }
    }

    // The XML move-distance effect runs each time the player has run its 25 m.
    [Fact]
    public void MoveDistanceEffectRunsEachTimePlayerRunsItsDistance()
    {
        WithMoveDistanceEffect(() =>
        {
            EntityBuffs buffs = DtioWorld.Player.Buffs;
            DtioWorld.Player.CurrentMovementTag = FastTags<TagGroup.Global>.Parse("running");
            // 20 m run is short of 25.
            Walk(20);
            Assert.False(buffs.HasBuff(RunningSignal));
            // 26 m passes 25.
            Walk(6);
            Assert.True(buffs.HasBuff(RunningSignal));

            // Once the effect has run, the count starts over, so another 26 m fires it again.
            buffs.RemoveBuff(RunningSignal);
            Walk(26);
            Assert.True(buffs.HasBuff(RunningSignal));
        });
    }

    // Distance run before the effect's buff is on does not count toward it.
    [Fact]
    public void MoveDistanceEffectCountsOnlyDistanceRunUnderItsBuff()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        FastTags<TagGroup.Global> movementBefore = player.CurrentMovementTag;
        player.CurrentMovementTag = FastTags<TagGroup.Global>.Parse("running");
        try
        {
            // Run before the buff is on; this distance must not count.
            Walk(20);
            WithMoveDistanceEffect(() =>
            {
                Walk(20);
                Assert.False(player.Buffs.HasBuff(RunningSignal));
                Walk(6);
                Assert.True(player.Buffs.HasBuff(RunningSignal));
            });
        }
        finally
        {
            player.CurrentMovementTag = movementBefore;
        }
    }

    // A step with other movement tags resets the distance run so far.
    [Fact]
    public void MoveDistanceEffectResetsWhenMovementDoesNotMatch()
    {
        WithMoveDistanceEffect(() =>
        {
            EntityPlayerLocal player = DtioWorld.Player;
            player.CurrentMovementTag = FastTags<TagGroup.Global>.Parse("running");
            Walk(20);
            // One walking step sets the count back to zero, so the next 20 m stay under 25.
            player.CurrentMovementTag = FastTags<TagGroup.Global>.Parse("walking");
            Walk(1);
            player.CurrentMovementTag = FastTags<TagGroup.Global>.Parse("running");
            Walk(20);
            Assert.False(player.Buffs.HasBuff(RunningSignal));
        });
    }

    // Places a block as the local player does; a composite tile entity is the player's own.
    private TileEntity Place(string _block, Vector3 _offset)
    {
        World world = GameManager.Instance.World;
        Vector3i pos = new Vector3i(Spot + _offset);
        world.SetBlockRPC(pos, Block.GetBlockValue(_block));
        placed.Add(pos);
        TileEntity te = world.GetTileEntity(pos);
        if (te is TileEntityComposite composite)
        {
            // Owning the tile entity as the local player lets the owner-only warehouse and station
            // behaviour apply.
            composite.Owner = Platform.PlatformManager.InternalLocalUserIdentifier;
        }
        return te;
    }

    // A charging station with its engines installed, switched on, with the fuel given.
    private TileEntityPowerSource PlaceChargingStation(Vector3 _offset, int _engines, int _fuel)
    {
        var station = (TileEntityPowerSource)Place("cntDTIODroneChargingStation", _offset);
        var generator = (PowerGenerator)station.GetPowerItem();
        // One slot per generator stack; slots past _engines stay empty.
        ItemStack[] slots = ItemStack.CreateArray(generator.Stacks.Length);
        for (int i = 0; i < _engines; i++)
        {
            slots[i] = new ItemStack(ItemClass.GetItem("smallEngine"), 1);
        }
        generator.SetSlots(slots);
        generator.IsOn = true;
        station.CurrentFuel = (ushort)_fuel;
        return station;
    }

    private static string HudMessage(EntityDrone _drone)
    {
        return DTIODroneAutoLootRuntime.TryGetHudMessage(_drone, out string message) ? message : null;
    }

    // By the owner's base the drone unloads its cargo into the warehouse, then charges at the station
    // until its core is full, burning a gas can for each 250 (a little over 1000 missing: five cans).
    [Fact]
    public void DroneUnloadsIntoWarehouseThenChargesAtStation()
    {
        var warehouse = (TileEntityComposite)Place("cntDTIODroneWarehouse", new Vector3(6f, 0f, 0f));
        TileEntityPowerSource station = PlaceChargingStation(new Vector3(-6f, 0f, 0f), 1, 10);
        EntityDrone drone = Deploy(new Vector3(0f, 2f, 2f));
        // 1000 of 5000 missing, plus whatever drains before charging starts.
        InstallCore(drone, 1000f);
        drone.bag.AddItem(new ItemStack(ItemClass.GetItem("resourceWood"), 40));

        TestGame.Tick(100);
        TEFeatureStorage storage = warehouse.GetFeature<TEFeatureStorage>();
        Assert.Equal(160, storage.items.Length);
        Assert.Equal(40, storage.items.Where(s => !s.IsEmpty()).Sum(s => s.count));
        Assert.True(drone.bag.GetSlots().All(s => s.IsEmpty()));

        // Allows up to 800 ticks for the charge to finish.
        for (int i = 0; i < 800 && HudMessage(drone) != "Charging complete."; i++)
        {
            TestGame.Tick(1);
        }
        Assert.Equal("Charging complete.", HudMessage(drone));
        Assert.Equal(5000f, Charge(drone), 1);
        // Just over 1000 missing at 250 per can takes five cans, leaving 10 - 5 = 5.
        Assert.Equal(10 - 5, station.CurrentFuel);
    }

    // A drone goes to charge only with its core at 90 % or less, and only while its owner is within
    // 30 m of the station.
    [Fact]
    public void ChargingNeedsCoreAtNinetyPercentAndOwnerWithin30m()
    {
        TileEntityPowerSource station = PlaceChargingStation(new Vector3(-6f, 0f, 0f), 1, 10);
        EntityDrone drone = Deploy(new Vector3(0f, 2f, 2f));
        // 4600 of 5000 is 92 %, above 90 %, so no fuel is burnt.
        InstallCore(drone, 400f);
        TestGame.Tick(100);
        Assert.Equal(10, station.CurrentFuel);

        InstallCore(drone, 1000f);
        // Now at 80 %, but the player stands 36 m from the station at -6.
        DtioWorld.Player.position = Spot + new Vector3(30f, 0f, 0f);
        TestGame.Tick(100);
        Assert.Equal(10, station.CurrentFuel);

        // Now 26 m from the station: charging starts and fuel burns.
        DtioWorld.Player.position = Spot + new Vector3(20f, 0f, 0f);
        TestGame.Tick(100);
        Assert.True(station.CurrentFuel < 10);
    }

    private static int Coins()
    {
        return DtioWorld.Player.bag.GetSlots()
            .Where(st => !st.IsEmpty() && st.itemValue.ItemClass.GetItemName() == "casinoCoin").Sum(st => st.count);
    }

    // Opens that many new cardboard boxes (game loot containers) through the loot manager, as the game does
    // when the player first opens each; returns the casino coins the player got.
    private int OpenNewContainers(int _count)
    {
        int before = Coins();
        for (int i = 0; i < _count; i++)
        {
            // Rows of 20 along x, starting 10 m north, one row further for each 20 boxes.
            var box = (TileEntityComposite)Place("cntCardboardBox", new Vector3(i % 20, 0f, 10f + i / 20));
            // Called as on a first open, which is when the prospector can add coins.
            GameManager.Instance.lootManager.LootContainerOpened(box.GetFeature<TEFeatureStorage>(), DtioWorld.Player.entityId, default(FastTags<TagGroup.Global>));
        }
        return Coins() - before;
    }

    // With a charged prospector drone, about one untouched container in ten gives the opener 100 casino coins.
    [Fact]
    public void ProspectorAddsCoinsToAboutOneContainerInTen()
    {
        EntityDrone drone = Deploy(new Vector3(2f, 1f, 0f), "modDTIODroneProspectorModule");
        InstallCore(drone, 0f);
        TestGame.Tick(2);

        int coins = OpenNewContainers(200);
        // Coins come only in hundreds.
        Assert.Equal(0, coins % 100);
        // 200 boxes at one in ten gives about 20 hits; 5 to 45 leaves room for chance.
        Assert.InRange(coins / 100, 5, 45);
    }

    // No coins without a prospector module, nor from a drone whose core is empty.
    [Fact]
    public void ProspectorNeedsModuleAndCharge()
    {
        EntityDrone plain = Deploy(new Vector3(2f, 1f, 0f));
        InstallCore(plain, 0f);
        EntityDrone empty = Deploy(new Vector3(-2f, 1f, 0f), "modDTIODroneProspectorModule");
        // 5000 used leaves the core empty.
        InstallCore(empty, 5000f);
        // Past the prospector's 0.25 s cache of who has an active prospector.
        TestGame.Tick(10);

        Assert.Equal(0, OpenNewContainers(100));
    }

    // While the owner has a charged prospector drone, the owner's loot respawn days count 1.3 times and
    // map encumbrance 0.7 times (the values the code applies to these two effects).
    [Fact]
    public void ProspectorScalesOwnersLootRespawnDaysAndMapEncumbrance()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        // Ticks past the 0.25 s cache so the baseline sees no prospector.
        TestGame.Tick(10);
        Assert.Equal(10f, EffectManager.GetValue(PassiveEffects.LootRespawnDays, null, 10f, player), 3);
        EntityDrone drone = Deploy(new Vector3(2f, 1f, 0f), "modDTIODroneProspectorModule");
        InstallCore(drone, 0f);
        TestGame.Tick(10);

        // 10 x 1.3 = 13, and below 10 x 0.7 = 7.
        Assert.Equal(13f, EffectManager.GetValue(PassiveEffects.LootRespawnDays, null, 10f, player), 3);
        Assert.Equal(7f, EffectManager.GetValue(PassiveEffects.MapEncumbrance, null, 10f, player), 3);
    }

    // While a quest container is to be fetched, the prospector shows its hologram and pays 3 % of its
    // core every 15 s; the hologram goes with the quest.
    [Fact]
    public void ProspectorShowsQuestHologramAndPaysBattery()
    {
        Vector3i target = new Vector3i(Spot + new Vector3(8f, 0f, 8f));
        Place("cntCardboardBox", new Vector3(8f, 0f, 8f));
        var quest = new Quest { CurrentState = Quest.QuestState.InProgress };
        quest.Objectives.Add(new ObjectiveFetchFromContainer { Phase = 1, CurrentValue = 2, lootContainerPos = target });
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone prospector = Deploy(new Vector3(2f, 1f, 0f), "modDTIODroneProspectorModule");
        // Same idle drain as the prospector, so the charge difference is the quest payment alone.
        EntityDrone reference = Deploy(new Vector3(-2f, 1f, 0f));
        InstallCore(prospector, 0f);
        InstallCore(reference, 0f);
        player.QuestJournal.quests.Add(quest);
        try
        {
            // 320 ticks is 16 s, one 15 s payment: 3 % of 5000 = 150.
            TestGame.Tick(320);
            Assert.NotNull(GameObject.Find("DTIO_Prospector_Hologram"));
            Assert.Equal(5000f * 0.03f, Charge(reference) - Charge(prospector), 0);
        }
        finally
        {
            // The quest is removed even on failure. The hologram must then be gone within 20
            // ticks.
            player.QuestJournal.quests.Remove(quest);
        }
        TestGame.Tick(20);
        Assert.Null(GameObject.Find("DTIO_Prospector_Hologram"));
    }

    // Opens the drone's dtio_drone_autoloot window as its owner, types the search, picks the first result,
    // switches the mode the given number of times, turns auto-loot on and closes the window.
    private static void SetAutoLootThroughWindow(EntityDrone _drone, string _search, int _modePresses)
    {
        EntityPlayerLocal player = DtioWorld.Player;
        DTIODroneAutoLootRuntime.OpenAutoLootWindow(_drone, player, player.PlayerUI);
        XUiController window = player.PlayerUI.xui.FindWindowGroupByName(DTIODroneAutoLootRuntime.WindowGroupId);
        var search = (XUiC_TextInput)window.GetChildById("txtAutoLootSearch");
        search.Text = _search;
        search.TriggerOnChangeHandler(false);
        window.GetChildById("btnAutoLootResult0").Pressed(0);
        for (int i = 0; i < _modePresses; i++)
        {
            // Each press moves the mode on: 0 presses leave Conservative, 1 gives Invasive, 2
            // gives Spoils.
            window.GetChildById("btnAutoLootMode").Pressed(0);
        }
        window.GetChildById("btnAutoLootToggle").Pressed(0);
        window.GetChildById("btnAutoLootClose").Pressed(0);
    }

    private static int CountOf(ItemStack[] _slots, string _item)
    {
        return _slots.Where(st => !st.IsEmpty() && st.itemValue.ItemClass.GetItemName() == _item).Sum(st => st.count);
    }

    // With AI level 1, rules set in the auto-loot window (wood, Invasive) send the drone to a container in
    // its radius; it takes the wood, pays 50 charge for the loot and says what it found.
    [Fact]
    public void AutoLootDroneTakesMatchingItemsFromContainerInRadius()
    {
        UseFreshChunks(1);
        SetAiLevel(1);
        EntityDrone drone = Deploy(new Vector3(1f, 1f, 0f));
        EntityDrone reference = Deploy(new Vector3(-1f, 1f, 0f));
        InstallCore(drone, 0f);
        InstallCore(reference, 0f);
        // 4 m from the drone, inside level 1's 8 m.
        var box = (TileEntityComposite)Place("cntCardboardBox", new Vector3(5f, 0f, 0f));
        TEFeatureStorage storage = box.GetFeature<TEFeatureStorage>();

        SetAutoLootThroughWindow(drone, "resourceWood", 1);
        Assert.True(DTIODroneAutoLootRuntime.IsEnabled(drone));
        Assert.Equal(DTIODroneAutoLootMode.Invasive, DTIODroneAutoLootRuntime.GetMode(drone));

        string found = null;
        for (int i = 0; i < 400 && CountOf(drone.bag.GetSlots(), "resourceWood") == 0; i++)
        {
            TestGame.Tick(1);
            // Keeps the first HUD message, the one that names the find.
            found = found ?? HudMessage(drone);
        }
        Assert.Equal(2, CountOf(drone.bag.GetSlots(), "resourceWood"));
        Assert.Equal(0, CountOf(storage.items, "resourceWood"));
        // The reference drone's idle drain cancels out, leaving the 50 paid for the loot.
        Assert.Equal(50f, Charge(reference) - Charge(drone), 0);
        Assert.StartsWith("Picked up ", found);
        Assert.EndsWith(" x2.", found);
    }

    // Below AI level 1 the auto-loot window does not open; the owner is told it is locked.
    [Fact]
    public void AutoLootIsRefusedBelowAiLevelOne()
    {
        SetAiLevel(0);
        EntityDrone drone = Deploy(new Vector3(1f, 1f, 0f));
        EntityPlayerLocal player = DtioWorld.Player;
        DTIODroneAutoLootRuntime.OpenAutoLootWindow(drone, player, player.PlayerUI);

        Assert.False(player.PlayerUI.windowManager.IsWindowOpen(DTIODroneAutoLootRuntime.WindowGroupId));
        Assert.Equal("Auto-loot needs Artificial Intelligence level 1.", GameManager.lastTooltip);
        Assert.False(DTIODroneAutoLootRuntime.IsEnabled(drone));
    }

    // The loot radius grows with the AI level (8 m at level 1, 12 m at level 3).
    [Fact]
    public void AutoLootRadiusGrowsWithAiLevel()
    {
        UseFreshChunks(2);
        SetAiLevel(1);
        EntityDrone drone = Deploy(new Vector3(1f, 1f, 0f));
        InstallCore(drone, 0f);
        // 10 m from the drone and 11 m from the player: beyond 8 m, within 12 m.
        var box = (TileEntityComposite)Place("cntCardboardBox", new Vector3(11f, 0f, 0f));
        SetAutoLootThroughWindow(drone, "resourceWood", 1);
        TestGame.Tick(100);
        Assert.Equal(0, CountOf(drone.bag.GetSlots(), "resourceWood"));

        SetAiLevel(3);
        // No new command is given; raising the level alone lets the drone reach the box.
        TestGame.Tick(200);
        Assert.Equal(2, CountOf(drone.bag.GetSlots(), "resourceWood"));
    }

    // Outside a POI, Conservative leaves fixed containers alone, and Spoils takes only from loot bags.
    [Fact]
    public void ConservativeAndSpoilsLeaveFixedContainersOutsidePoiAlone()
    {
        UseFreshChunks(3);
        SetAiLevel(1);
        EntityDrone conservative = Deploy(new Vector3(1f, 1f, 0f));
        EntityDrone spoils = Deploy(new Vector3(-1f, 1f, 0f));
        InstallCore(conservative, 0f);
        InstallCore(spoils, 0f);
        var box = (TileEntityComposite)Place("cntCardboardBox", new Vector3(4f, 0f, 0f));
        SetAutoLootThroughWindow(conservative, "resourceWood", 0);
        SetAutoLootThroughWindow(spoils, "resourceWood", 2);
        Assert.True(DTIODroneAutoLootRuntime.IsEnabled(conservative) && DTIODroneAutoLootRuntime.IsEnabled(spoils));
        Assert.Equal(DTIODroneAutoLootMode.Spoils, DTIODroneAutoLootRuntime.GetMode(spoils));

        TestGame.Tick(200);
        // Neither drone even opened the box.
        Assert.False(box.GetFeature<TEFeatureStorage>().bTouched);
        Assert.Equal(0, CountOf(conservative.bag.GetSlots(), "resourceWood") + CountOf(spoils.bag.GetSlots(), "resourceWood"));
    }

    // The owner asks the medic drone to heal (the request is queued); it treats the bleeding with its trauma
    // nanogel: the injury buff goes, the beam and player particles show and the owner's heal cooldown is set.
    [Fact]
    public void MedicDroneTreatsOwnerWithDtioMedicine()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = Deploy(new Vector3(1f, 1f, 0f), "modRoboticDroneMedicMod");
        InstallCore(drone, 0f);
        drone.bag.AddItem(new ItemStack(ItemClass.GetItem("itemDTIODroneTraumaNanogel"), 2));
        player.Buffs.AddBuff("buffInjuryBleeding");
        int particlesBefore = GameManager.Instance.spawnedParticleEffects.Count;
        var medicLog = new List<string>();
        Action<string, string, LogType> onLog = (msg, trace, type) => medicLog.Add(msg);
        Log.LogCallbacks += onLog;
        // Turns diagnostic logging on so the queued request shows in the log.
        DTIOLog.DiagnosticLoggingEnabled = true;
        try
        {
            drone.HealRequest();
            Assert.Contains(medicLog, l => l.Contains("phase=manual-queued drone=" + drone.entityId + " target=" + player.entityId));
            // Ticks until one of the two nanogels is used, at most 100 ticks.
            for (int i = 0; i < 100 && CountOf(drone.bag.GetSlots(), "itemDTIODroneTraumaNanogel") == 2; i++)
            {
                TestGame.Tick(1);
            }

            Assert.Equal(1, CountOf(drone.bag.GetSlots(), "itemDTIODroneTraumaNanogel"));
            Assert.False(player.Buffs.HasBuff("buffInjuryBleeding"));
            Assert.True(player.Buffs.HasBuff("buffJunkDroneHealCooldownEffect"));
            Assert.True(player.Buffs.GetCustomVar("$DroneHealCooldownDuration") > 0f);
            // Only effects spawned during this test are checked.
            Assert.Contains(GameManager.Instance.spawnedParticleEffects.Skip(particlesBefore),
                pe => pe.entityId == player.entityId && pe.effect.ParticleId == ParticleEffect.ToId("drone_heal_player"));
        }
        finally
        {
            Log.LogCallbacks -= onLog;
            DTIOLog.DiagnosticLoggingEnabled = false;
            player.Buffs.RemoveBuff("buffInjuryBleeding");
        }
    }

    // A client's heal request package is answered only with the sender's own drone; the treatment's
    // cooldown goes back to that client in the cooldown package.
    [Fact]
    public void MedicHealRequestPackageServesOnlyTheSendersDrone()
    {
        ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
        World world = GameManager.Instance.World;
        var remote = new EntityPlayer { entityId = EntityFactory.nextEntityID++, position = Spot + new Vector3(3f, 0f, 3f) };
        world.SpawnEntityInWorld(remote);
        ClientInfo client = connection.AddClient(remote.entityId, "medicClient");
        EntityDrone mine = Deploy(new Vector3(1f, 1f, 0f), "modRoboticDroneMedicMod");
        ItemValue medicDrone = ItemClass.GetItem("gunBotT3JunkDrone");
        medicDrone.Modifications = new[] { ItemClass.GetItem("modRoboticDroneMedicMod") };
        int theirsId = EntityFactory.nextEntityID;
        // Spawned through the client's own package, so the remote player owns this drone.
        connection.ProcessPackageFromClient(client, new NetPackageTurretSpawn().Setup(EntityClass.junkDroneClass, remote.position + new Vector3(1f, 1f, 0f), Vector3.zero, medicDrone, remote.entityId));
        var theirs = (EntityDrone)world.GetEntity(theirsId);
        drones.Add(theirs);
        InstallCore(mine, 0f);
        InstallCore(theirs, 0f);
        mine.bag.AddItem(new ItemStack(ItemClass.GetItem("itemDTIODroneTraumaNanogel"), 1));
        remote.Buffs.AddBuff("buffInjuryBleeding");
        try
        {
            // The sender asks for the local player's drone. It is refused: the bleeding and the
            // nanogel stay.
            connection.ProcessPackageFromClient(client, new NetPackageDTIODroneHealRequest().Setup(mine.entityId, remote.entityId));
            TestGame.Tick(40);
            Assert.True(remote.Buffs.HasBuff("buffInjuryBleeding"));
            Assert.Equal(1, CountOf(mine.bag.GetSlots(), "itemDTIODroneTraumaNanogel"));

            theirs.bag.AddItem(new ItemStack(ItemClass.GetItem("itemDTIODroneTraumaNanogel"), 1));
            // The sender's own drone treats it, and the cooldown goes back to that client.
            connection.ProcessPackageFromClient(client, new NetPackageDTIODroneHealRequest().Setup(theirs.entityId, remote.entityId));
            TestGame.Tick(40);
            Assert.False(remote.Buffs.HasBuff("buffInjuryBleeding"));
            Assert.Equal(0, CountOf(theirs.bag.GetSlots(), "itemDTIODroneTraumaNanogel"));
            Assert.Contains(client.pendingPackages, pkg => pkg is NetPackageDTIODroneMedicCooldownProjection);
        }
        finally
        {
            // Drops the client and its player even on failure; theirs is in drones, so Dispose
            // removes it.
            connection.DisconnectClient(client);
            world.RemoveEntity(remote.entityId, EnumRemoveEntityReason.Despawned);
        }
    }
}
