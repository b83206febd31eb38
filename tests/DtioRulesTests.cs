using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DroneTurretInteractionOverhaul;
using UnityEngine;
using Xunit;

// 002 DTIO drone rules: deploy limit, follow and collision, interaction hold, condition alerts,
// AI perk and smart chips, module quality, player safety and stealth, each from its own trigger.
// This file's spot of the world is x,z around 60000.
public class DtioRulesTests : IDisposable
{
    private const string AiPerk = "perkDTIOArtificialIntelligence";
    private static readonly Vector3 Spot = new Vector3(60000f, 60f, 60000f);
    private readonly List<Entity> spawned = new List<Entity>();
    /// <summary>
    /// State of the shared local player, saved here and put back in Dispose, since tests change it.
    /// </summary>
    private readonly List<OwnedEntityData> ownedBefore;
    private readonly Vector3 playerPosBefore;
    private readonly Vector3 playerRotBefore;
    private readonly int aiLevelBefore;
    private readonly int turretsLevelBefore;
    private readonly ItemStack slotBefore;
    private readonly int holdingBefore;

    public DtioRulesTests()
    {
        TestGame.Start();
        EntityPlayerLocal player = DtioWorld.Player;
        playerPosBefore = player.position;
        playerRotBefore = player.rotation;
        aiLevelBefore = player.Progression.GetProgressionValue(AiPerk).Level;
        turretsLevelBefore = player.Progression.GetProgressionValue("perkTurrets").Level;
        slotBefore = player.inventory.GetItem(0).Clone();
        holdingBefore = player.inventory.holdingItemIdx;
        // Drones the player already owns from other tests; tests that need none drop them, and
        // Dispose gives them back.
        ownedBefore = player.GetOwnedEntities(EntityClass.junkDroneClass);
        // Every test starts at Spot with rotation zero, which LookAt and the repair helper build
        // on.
        player.position = Spot;
        player.rotation = Vector3.zero;
    }

    public void Dispose()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        foreach (Entity entity in spawned)
        {
            // Ownership is dropped before the entity is removed and before the saved drones are
            // given back, so the owned list ends as it began.
            player.RemoveOwnedEntity(entity.entityId);
            GameManager.Instance.World.RemoveEntity(entity.entityId, EnumRemoveEntityReason.Despawned);
        }
        foreach (OwnedEntityData owned in ownedBefore)
        {
            player.AddOwnedEntity(owned);
        }
        player.Progression.GetProgressionValue(AiPerk).Level = aiLevelBefore;
        player.Progression.GetProgressionValue("perkTurrets").Level = turretsLevelBefore;
        player.inventory.SetItem(0, slotBefore);
        player.inventory.SetHoldingItemIdx(holdingBefore);
        player.position = playerPosBefore;
        player.rotation = playerRotBefore;
    }

    // The player owns none of the drones that other tests deployed (they come back when the test ends).
    private void StartWithNoDrones()
    {
        foreach (OwnedEntityData owned in ownedBefore)
        {
            DtioWorld.Player.RemoveOwnedEntity(owned.Id);
        }
    }

    private EntityDrone Deploy(Vector3 _offset)
    {
        EntityDrone drone = DtioWorld.DeployDrone(Spot + _offset);
        spawned.Add(drone);
        return drone;
    }

    private EntityEnemy SpawnZombie(Vector3 _offset)
    {
        var zombie = (EntityEnemy)EntityFactory.CreateEntity(EntityClass.zombieClass, Spot + _offset);
        GameManager.Instance.World.SpawnEntityInWorld(zombie);
        spawned.Add(zombie);
        return zombie;
    }

    private static string Hud(EntityDrone _drone)
    {
        return DTIODroneAutoLootRuntime.TryGetHudMessage(_drone, out string message) ? message : null;
    }

    // The player places the held drone item in front of them (press, then release); the drone it spawned, if any.
    private EntityDrone PlaceHeldDrone()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        // A placed drone takes the next free id; if placing is refused, that id holds no
        // EntityDrone and the result is null.
        int before = EntityFactory.nextEntityID;
        // The third argument is false for the press and true for the release; placing takes both.
        player.inventory.holdingItem.ExecuteAction(0, player.inventory.holdingItemData, false, player.PlayerUI.playerInput);
        player.inventory.holdingItem.ExecuteAction(0, player.inventory.holdingItemData, true, player.PlayerUI.playerInput);
        var drone = GameManager.Instance.World.GetEntity(before) as EntityDrone;
        if (drone != null)
        {
            spawned.Add(drone);
        }
        return drone;
    }

    // The player places three drones from the drone item, each with its own map marker; a fourth is refused with xuiMaxDeployedDronesReached.
    [Fact]
    public void DeployLimitIsThreeDronesEachWithItsOwnMarker()
    {
        StartWithNoDrones();
        EntityPlayerLocal player = DtioWorld.Player;
        // Four items: three placed, the fourth refused, so one stays in the slot.
        player.inventory.SetItem(0, new ItemStack(ItemClass.GetItem("gunBotT3JunkDrone"), 4));
        player.inventory.SetHoldingItemIdx(0);
        EntityDrone[] drones = { PlaceHeldDrone(), PlaceHeldDrone(), PlaceHeldDrone() };
        // Two ticks so the markers exist before they are read.
        TestGame.Tick(2);

        Assert.Null(PlaceHeldDrone());
        Assert.Equal(Localization.Get("xuiMaxDeployedDronesReached"), GameManager.lastTooltip);
        Assert.Equal(1, player.inventory.GetItem(0).count);
        // Markers are read before another tick and compared after it: the same objects must stay,
        // not be made anew.
        NavObject[] markers = drones.Select(d => d.NavObject).ToArray();
        TestGame.Tick(1);
        // Three distinct markers, none null: no two drones share one.
        Assert.Equal(3, markers.Where(n => n != null).Distinct().Count());
        Assert.All(drones, d => Assert.Same(d, d.NavObject.TrackedEntity));
        Assert.Equal(markers, drones.Select(d => d.NavObject).ToArray());
    }

    // A player that hits a drone does not become its revenge target, and a drone cannot take a player as its attack target; a zombie still can.
    [Fact]
    public void DroneNeverTargetsAPlayerButStillTargetsAZombie()
    {
        EntityDrone drone = Deploy(new Vector3(3f, 1f, 0f));
        EntityEnemy zombie = SpawnZombie(new Vector3(6f, 0f, 0f));

        // Both the player's hit and the attack order must be ignored; the zombie's below must both
        // be kept.
        drone.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Piercing, DtioWorld.Player.entityId), 5, false);
        drone.SetAttackTarget(DtioWorld.Player, 1200);
        Assert.Null(drone.GetRevengeTarget());
        Assert.Null(drone.GetAttackTarget());

        drone.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Piercing, zombie.entityId), 5, false);
        drone.SetAttackTarget(zombie, 1200);
        Assert.Same(zombie, drone.GetRevengeTarget());
        Assert.Same(zombie, drone.GetAttackTarget());
    }

    // The XML action VPCLoseEnemyTargets makes the enemies in range drop the player and lowers the player's detection for its duration.
    [Fact]
    public void StealthActionClearsEnemiesInRangeAndLowersDetectionForItsDuration()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityEnemy near = SpawnZombie(new Vector3(5f, 0f, 0f));
        // At 40 m, outside range 10, so it keeps the player as its target.
        EntityEnemy far = SpawnZombie(new Vector3(40f, 0f, 0f));
        near.SetAttackTarget(player, 1200);
        far.SetAttackTarget(player, 1200);
        MinEffectController effects = MinEffectController.ParseXml(XElement.Parse(
            "<item><effect_group><triggered_effect trigger=\"onSelfBuffUpdate\" action=\"VPCLoseEnemyTargets\" range=\"10\" duration=\"2\" detect_scale=\"0.25\"/></effect_group></item>"));
        float detectBefore = player.DetectUsScale(near);

        effects.FireEvent(MinEventTypes.onSelfBuffUpdate, new MinEventParams { Self = player });

        Assert.Null(near.GetAttackTarget());
        Assert.Same(player, far.GetAttackTarget());
        // Detection must drop to a quarter, compared to three decimal places.
        Assert.Equal(detectBefore * 0.25f, player.DetectUsScale(near), 3);
        // 2.5 s passes the 2 s duration with margin; the tick count comes from frame time, e.g.
        // 0.02 s per frame gives 125 ticks.
        TestGame.Tick(Mathf.CeilToInt(2.5f / Time.deltaTime));
        Assert.Equal(detectBefore, player.DetectUsScale(near), 3);
    }

    // The hull alert comes below 20 %, the critical one at 5 % or less, and the critical one repeats every 20 s.
    [Fact]
    public void HullAlertsAtTwentyAndFivePercentAndCriticalRepeats()
    {
        EntityDrone drone = Deploy(new Vector3(0f, 1f, 3f));
        int max = drone.GetMaxHealth();
        // 15 % of max health: below the 20 % alert and above the 5 % critical one.
        drone.Health = (int)(max * 0.15f);
        // Just over a second of game time before the HUD is read.
        TestGame.Tick(Mathf.CeilToInt(1.1f / Time.deltaTime));
        // Only the text before the first placeholder is compared, since the message is formatted
        // with values.
        Assert.Contains(Localization.Get("dtioDroneHullLowWarning").Split('{')[0], Hud(drone));

        // 4 % of max health for the critical alert, but never under 2 HP, because a drone at 1 HP
        // enters damage shutdown instead.
        drone.Health = Math.Max(2, (int)(max * 0.04f));
        TestGame.Tick(Mathf.CeilToInt(1.1f / Time.deltaTime));
        Assert.Contains(Localization.Get("dtioDroneHullCriticalWarning").Split('{')[0], Hud(drone));
    }

    // Another player's drone carries no map marker on this client.
    [Fact]
    public void AnotherPlayersDroneHasNoMarkerHere()
    {
        StartWithNoDrones();
        // A player other than the local one; the spawn package below names it as the drone's
        // owner.
        var other = new EntityPlayer { entityId = EntityFactory.nextEntityID++, position = Spot + new Vector3(4f, 0f, 4f) };
        GameManager.Instance.World.SpawnEntityInWorld(other);
        spawned.Add(other);
        int before = EntityFactory.nextEntityID;
        SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkDroneClass, Spot + new Vector3(4f, 1f, 5f), Vector3.zero, ItemClass.GetItem("gunBotT3JunkDrone"), other.entityId));
        var drone = (EntityDrone)GameManager.Instance.World.GetEntity(before);
        spawned.Add(drone);
        TestGame.Tick(2);

        Assert.Null(drone.NavObject);
        Assert.True(EntityDrone.IsValidForLocalPlayer());
    }

    // While its owner talks to it the drone holds still and auto-loot waits; when the owner is done it is free again.
    [Fact]
    public void DroneHoldsStillWhileItsOwnerUsesIt()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = Deploy(new Vector3(3f, 1f, 0f));
        drone.setOrders(EntityDrone.Orders.Follow);
        TestGame.Tick(2);

        drone.startDialog(player);
        Vector3 held = drone.position;
        // The owner walks 20 m off, which would move a following drone; it must stay where it was.
        player.position = Spot + new Vector3(0f, 0f, 20f);
        TestGame.Tick(40);

        Assert.True(DTIODroneAutoLootRuntime.IsInteractionPaused(drone));
        Assert.Equal(held, drone.position);
        Assert.Equal(EntityDrone.State.Idle, drone.GetState());

        drone.stopInteraction();
        Assert.False(DTIODroneAutoLootRuntime.IsInteractionPaused(drone));
    }

    // At 1 HP the drone shuts down and every behaviour but the damage shutdown is refused.
    [Fact]
    public void DroneAtOneHitPointEntersDamageShutdown()
    {
        EntityDrone drone = Deploy(new Vector3(-3f, 1f, 0f));
        // Health - 1 leaves exactly 1 HP.
        drone.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Piercing), drone.Health - 1, false);
        TestGame.Tick(2);

        Assert.Equal(EntityDrone.State.Shutdown, drone.GetState());
        Assert.False(DTIODroneBehaviorCoordinator.CanRunBehavior(drone, DTIODroneBehaviorOwner.PlayerCommand, out string reason));
        Assert.Equal("damage-shutdown", reason);
    }

    // One motion lease per drone; a higher owner takes it over, a lower one waits until it lapses.
    [Fact]
    public void MotionLeaseGoesByOwnerPriority()
    {
        EntityDrone drone = Deploy(new Vector3(0f, 1f, -3f));
        // AutoLoot yields to Combat, Battery cannot take the lease from Combat, and PlayerCommand
        // can. The 1 is the lease length, one second going by the tick below.
        Assert.True(DTIODroneBehaviorCoordinator.TryAcquireMotionLease(drone, DTIODroneBehaviorOwner.AutoLoot, 1, "loot", "test"));
        Assert.True(DTIODroneBehaviorCoordinator.TryAcquireMotionLease(drone, DTIODroneBehaviorOwner.Combat, 1, "pursue", "test"));
        Assert.False(DTIODroneBehaviorCoordinator.TryAcquireMotionLease(drone, DTIODroneBehaviorOwner.Battery, 1, "dock", "test"));
        Assert.True(DTIODroneBehaviorCoordinator.TryAcquireMotionLease(drone, DTIODroneBehaviorOwner.PlayerCommand, 1, "recall", "test"));

        // One second of ticks lets the PlayerCommand lease lapse, so even the lower Comfort owner
        // gets it.
        TestGame.Tick(Mathf.CeilToInt(1f / Time.deltaTime));
        Assert.True(DTIODroneBehaviorCoordinator.TryAcquireMotionLease(drone, DTIODroneBehaviorOwner.Comfort, 1, "park", "test"));
    }

    // The player holds the item in the first toolbelt slot and presses its first action.
    private static void UseHeld(string _item, int _count)
    {
        EntityPlayerLocal player = DtioWorld.Player;
        player.inventory.SetItem(0, new ItemStack(ItemClass.GetItem(_item), _count));
        player.inventory.SetHoldingItemIdx(0);
        player.inventory.holdingItem.ExecuteAction(0, player.inventory.holdingItemData, false, player.PlayerUI.playerInput);
        TestGame.Tick(1);
    }

    // Reading a T1 smart chip with Robotics Inventor at its top raises the AI perk to 1, uses the chip, and grows the owner's drone bag.
    [Fact]
    public void ReadingSmartChipRaisesAiLevelAndGrowsDroneBag()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        // Level 5 is Robotics Inventor at its top; the AI perk starts at 0, so a T1 chip fits the
        // next level.
        player.Progression.GetProgressionValue("perkTurrets").Level = 5;
        player.Progression.GetProgressionValue(AiPerk).Level = 0;
        EntityDrone drone = Deploy(new Vector3(2f, 1f, 2f));
        TestGame.Tick(1);
        int slotsBefore = drone.bag.GetSlots().Length;

        // Two chips held, so using one shows as a count of 1.
        UseHeld("itemDTIOSmartChipT1", 2);

        Assert.Equal(1, player.Progression.GetProgressionValue(AiPerk).Level);
        Assert.Equal(1, player.inventory.GetItem(0).count);
        // AI level 1 adds five slots to the drone's bag.
        Assert.Equal(slotsBefore + 5, drone.bag.GetSlots().Length);
        Assert.Equal(string.Format(Localization.Get("dtioSmartChipUpgradeSuccess"), 1), GameManager.lastTooltip);
    }

    // A chip is refused without Robotics Inventor at its top, and a chip of the wrong tier is refused; neither is used up.
    [Theory]
    [InlineData(4, "itemDTIOSmartChipT1", "dtioSmartChipRequiresRoboticsInventor")]
    [InlineData(5, "itemDTIOSmartChipT2", "dtioSmartChipWrongTier")]
    public void SmartChipIsRefusedWithoutRoboticsInventorOrOutOfTier(int _turrets, string _chip, string _key)
    {
        EntityPlayerLocal player = DtioWorld.Player;
        player.Progression.GetProgressionValue("perkTurrets").Level = _turrets;
        player.Progression.GetProgressionValue(AiPerk).Level = 0;

        UseHeld(_chip, 1);

        Assert.Equal(0, player.Progression.GetProgressionValue(AiPerk).Level);
        Assert.Equal(1, player.inventory.GetItem(0).count);
        // Formatted with 1 as the success message is; text without a placeholder stays as it is.
        Assert.Equal(string.Format(Localization.Get(_key), 1), GameManager.lastTooltip);
    }

    // On a client, buying the AI perk's next level in the skills window uses a chip of that tier from the backpack and tells the server.
    [Fact]
    public void BuyingAiPerkUsesChipAndSendsSkillLevelToServer()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        player.Progression.GetProgressionValue("perkTurrets").Level = 5;
        ProgressionValue ai = player.Progression.GetProgressionValue(AiPerk);
        ai.Level = 1;
        ItemValue chip = ItemClass.GetItem("itemDTIOSmartChipT2");
        player.bag.AddItem(new ItemStack(chip, 1));
        // A row for buying level 2 of the AI perk, which takes a T2 chip.
        var row = new XUiC_SkillPerkLevel { xui = player.PlayerUI.xui, CurrentSkill = ai, Level = 2 };
        var buy = new XUiController();
        buy.ViewComponent.ID = "btnBuy";
        row.AddChild(buy);
        row.Init();
        ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
        // Queue length now, so only this test's packages are dropped afterwards.
        int pending = cm.pendingToServer.Count;
        Assert.True(ai.CanPurchase(player, 2));

        // As a client the purchase must go to the server as a package; restored in finally even if
        // Pressed throws.
        cm.IsServer = false;
        try
        {
            buy.Pressed(0);
        }
        finally
        {
            cm.IsServer = true;
        }

        Assert.Equal(2, ai.Level);
        Assert.Equal(0, player.bag.GetItemCount(chip));
        var sent = Assert.IsType<NetPackageEntitySetSkillLevelServer>(cm.pendingToServer.Last());
        cm.pendingToServer.RemoveRange(pending, cm.pendingToServer.Count - pending);
        Assert.Equal((player.entityId, AiPerk, 2), (sent.entityId, sent.skill, sent.level));
        // Level 3 cannot be bought: the only chip added has been used.
        Assert.False(ai.CanPurchase(player, 3));
    }

    // The crafting list shows the AI level a drone recipe needs.
    [Fact]
    public void RecipeListShowsAiLevelThatUnlocksIt()
    {
        DtioWorld.Player.Progression.GetProgressionValue(AiPerk).Level = 2;
        var unlock = new RecipeUnlockData { Perk = new ProgressionClass { Name = AiPerk } };
        // The player's AI level over the level the recipe needs: 2 of 3, then 2 of 6.
        Assert.Equal("2/3", unlock.GetLevel(DtioWorld.Player, "modDTIODroneShotgunWeaponMod"));
        Assert.Equal("2/6", unlock.GetLevel(DtioWorld.Player, "modDTIODroneGunShockKit"));
    }

    // A T1 power core (a car battery) in the drone's first core slot.
    private static void InstallCore(EntityDrone _drone)
    {
        using (DTIODroneVirtualStoreRuntime.VirtualStoreTransaction tx = DTIODroneVirtualStoreRuntime.BeginTransaction(_drone))
        {
            tx.InstallPowerCore(ItemClass.GetItem("carBattery"), 0, out _);
            tx.Commit(true);
        }
    }

    // The damage left on a cobblestone block hit for 90 after the player repairs it once with a claw hammer (repair 40).
    private int DamageLeftAfterOneRepair(Vector3i _block)
    {
        EntityPlayerLocal player = DtioWorld.Player;
        World world = GameManager.Instance.World;
        world.SetBlockRPC(_block, Block.GetBlockValue("cobblestoneBlock"));
        BlockValue bv = world.GetBlock(_block);
        bv.Block.DamageBlock(world, _block, bv, 90);
        // Feet 1.1 m below the block's base and 1.5 m short of it on z; with rotation zero the
        // player faces +z, straight at it.
        player.position = new Vector3(_block.x + 0.5f, _block.y - 1.6f + 0.5f, _block.z - 1.5f);
        player.inventory.SetItem(0, new ItemStack(ItemClass.GetItem("meleeToolRepairT1ClawHammer"), 1));
        player.inventory.SetHoldingItemIdx(0);
        // Action 1 is the hammer's repair.
        player.inventory.holdingItem.ExecuteAction(1, player.inventory.holdingItemData, false, player.PlayerUI.playerInput);
        int left = world.GetBlock(_block).damage;
        // Back to air, so the next call places a fresh block.
        world.SetBlockRPC(_block, BlockValue.Air);
        return left;
    }

    // A powered drone with a tier 3 repair module speeds its owner's repairs by half (0.3 to 0.8 over tiers 1 to 6).
    [Fact]
    public void RepairModuleTierSpeedsOwnersRepairs()
    {
        var block = new Vector3i(60010, 61, 60010);
        // Repair 40 on 90 damage leaves 50.
        Assert.Equal(50, DamageLeftAfterOneRepair(block));

        ItemValue item = ItemClass.GetItem("gunBotT3JunkDrone");
        ItemValue module = ItemClass.GetItem("modDTIODroneRepairModule");
        // Quality is the module's tier: 0.3 at tier 1, rising by 0.1 per tier, so 0.5 at tier 3
        // and 0.8 at tier 6.
        module.Quality = 3;
        item.Modifications = new[] { module };
        int before = EntityFactory.nextEntityID;
        SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkDroneClass, Spot + new Vector3(8f, 1f, 8f), Vector3.zero, item, DtioWorld.Player.entityId));
        var drone = (EntityDrone)GameManager.Instance.World.GetEntity(before);
        spawned.Add(drone);
        // The bonus needs power, so a core goes in before the check.
        InstallCore(drone);
        TestGame.Tick(Mathf.CeilToInt(0.5f / Time.deltaTime));

        // Repair 40 × 1.5 = 60 on 90 damage leaves 30.
        Assert.Equal(30, DamageLeftAfterOneRepair(block));
    }

    // The player looks straight at the entity's middle.
    private static void LookAt(Entity _entity)
    {
        EntityPlayerLocal player = DtioWorld.Player;
        Vector3 to = (_entity.position - player.getHeadPosition()).normalized;
        // Pitch is the negated arcsine of the upward part, so looking up gives a negative pitch;
        // yaw 0 faces +z and 90 faces +x.
        player.rotation = new Vector3(-(float)Math.Asin(to.y) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f);
    }

    private EntityDrone DeployFollowing(Vector3 _offset)
    {
        EntityDrone drone = Deploy(_offset);
        InstallCore(drone);
        drone.setOrders(EntityDrone.Orders.Follow);
        return drone;
    }

    // A following drone flies straight at its owner, passable on the way, then parks solid beside the idle owner.
    [Fact]
    public void DroneFliesStraightToOwnerPassableThenParksBesideIdleOwner()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = DeployFollowing(new Vector3(12f, 1f, 0f));

        // After 0.3 s it is in flight: passable, and between 1 and 9 m from the owner along x
        // after setting out from 12 m.
        TestGame.Tick(Mathf.CeilToInt(0.3f / Time.deltaTime));
        Assert.Equal(EntityDrone.State.Follow, drone.GetState());
        Assert.True(drone.interactionCollider.isTrigger);
        Assert.InRange(drone.position.x - Spot.x, 1f, 9f);

        TestGame.Tick(Mathf.CeilToInt(3f / Time.deltaTime));
        Assert.Equal(EntityDrone.State.Idle, drone.GetState());
        Assert.False(drone.interactionCollider.isTrigger);
        Assert.True(DTIODroneInteractionLeaseRuntime.IsHeld(drone));
        Vector3 beside = drone.position - player.position;
        beside.y = 0f;
        // Parked 1 to 2 m from the owner, height left out.
        Assert.InRange(beside.magnitude, 1f, 2f);
    }

    // A following drone the walking owner looks at stays passable for under a second, then stops and turns solid;
    // once the owner looks away and walks on 20 m, it follows again.
    [Fact]
    public void LookingAtFollowingDroneForASecondMakesItSolid()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        EntityDrone drone = DeployFollowing(new Vector3(3f, 1f, 0f));
        TestGame.Tick(Mathf.CeilToInt(0.5f / Time.deltaTime));
        Func<float, bool> walkLooking = (_seconds) =>
        {
            for (int i = 0; i < Mathf.CeilToInt(_seconds / Time.deltaTime); i++)
            {
                // 0.03 m per tick while looking at the drone, so the owner keeps walking.
                player.position += new Vector3(0.03f, 0f, 0f);
                LookAt(drone);
                TestGame.Tick(1);
            }
            return drone.interactionCollider.isTrigger;
        };

        // After 0.6 s of looking it is still passable; by 1.2 s it has stopped and turned solid.
        Assert.True(walkLooking(0.6f));
        Assert.Equal(EntityDrone.State.Follow, drone.GetState());
        Assert.False(walkLooking(0.6f));
        Assert.Equal(EntityDrone.State.Idle, drone.GetState());

        // Yaw -90 faces -x, away from the drone; 134 steps of 0.15 m along z make about 20 m.
        player.rotation = new Vector3(0f, -90f, 0f);
        for (int i = 0; i < 134; i++)
        {
            player.position += new Vector3(0f, 0f, 0.15f);
            TestGame.Tick(1);
        }
        Assert.Equal(EntityDrone.State.Follow, drone.GetState());
        Assert.True((drone.position - player.position).magnitude < 5f);
    }

    // The critical hull alert comes back every 20 s while the hull stays at 5 % or less; a hull back at 20 % gives none.
    [Fact]
    public void CriticalHullAlertRepeatsEveryTwentySecondsAndStopsOnRecovery()
    {
        EntityDrone drone = Deploy(new Vector3(0f, 1f, -3f));
        drone.Health = Math.Max(2, (int)(drone.GetMaxHealth() * 0.04f));
        TestGame.Tick(Mathf.CeilToInt(1.1f / Time.deltaTime));
        Assert.NotNull(Hud(drone));

        // About 18.1 s since the first alert: it has left the HUD and the next is not yet due.
        TestGame.Tick(Mathf.CeilToInt(17f / Time.deltaTime));
        Assert.Null(Hud(drone));
        // About 21.1 s: the 20 s repeat has come.
        TestGame.Tick(Mathf.CeilToInt(3f / Time.deltaTime));
        Assert.Contains(Localization.Get("dtioDroneHullCriticalWarning").Split('{')[0], Hud(drone));

        // Max health / 5 is 20 %, no longer below the alert line.
        drone.Health = drone.GetMaxHealth() / 5;
        TestGame.Tick(Mathf.CeilToInt(25f / Time.deltaTime));
        Assert.Null(Hud(drone));
    }

    // After an auto-loot the owner is told about the cargo once it crosses 80 %, and each time it is at 95 % or more.
    [Theory]
    [InlineData(28, null)]
    [InlineData(29, "Cargo 30/37 (81%).")]
    [InlineData(35, "Cargo 36/37 (97%).")]
    public void CargoAlertAtEightyAndNinetyFivePercentAfterLoot(int _filledSlots, string _alert)
    {
        EntityPlayerLocal player = DtioWorld.Player;
        player.Progression.GetProgressionValue(AiPerk).Level = 1;
        // Each case at its own spot, 100 m along x per filled slot, so cases stay apart.
        Vector3 area = new Vector3(100f * _filledSlots, 0f, 200f);
        player.position = Spot + area;
        EntityDrone drone = Deploy(area + new Vector3(1f, 1f, 0f));
        InstallCore(drone);
        TestGame.Tick(Mathf.CeilToInt(2.5f / Time.deltaTime));
        // 37 bag slots at AI level 1, and one loot fills one more: 28 gives 29/37, 78 %, no alert;
        // 29 gives 30/37, 81 %; 35 gives 36/37, 97 %.
        Assert.Equal(37, drone.bag.SlotCount);
        for (int i = 0; i < _filledSlots; i++)
        {
            drone.bag.AddItem(new ItemStack(ItemClass.GetItem("resourceCobblestones"), 1000));
        }
        var pos = new Vector3i(Spot + area + new Vector3(5f, 0f, 0f));
        GameManager.Instance.World.SetBlockRPC(pos, Block.GetBlockValue("cntCardboardBox"));
        ((TileEntityComposite)GameManager.Instance.World.GetTileEntity(pos)).Owner = Platform.PlatformManager.InternalLocalUserIdentifier;

        DTIODroneAutoLootRuntime.OpenAutoLootWindow(drone, player, player.PlayerUI);
        XUiController window = player.PlayerUI.xui.FindWindowGroupByName(DTIODroneAutoLootRuntime.WindowGroupId);
        var search = (XUiC_TextInput)window.GetChildById("txtAutoLootSearch");
        // Search for resourceWood, pick the first result, press the mode button, turn auto-loot on
        // and close the window.
        search.Text = "resourceWood";
        search.TriggerOnChangeHandler(false);
        window.GetChildById("btnAutoLootResult0").Pressed(0);
        window.GetChildById("btnAutoLootMode").Pressed(0);
        window.GetChildById("btnAutoLootToggle").Pressed(0);
        window.GetChildById("btnAutoLootClose").Pressed(0);
        // Ticks until the drone has one more filled slot, giving up after 400.
        for (int i = 0; i < 400 && drone.bag.GetSlots().Count(st => !st.IsEmpty()) == _filledSlots; i++)
        {
            TestGame.Tick(1);
        }
        // The box is removed before the checks, so a failing check does not leave it in the world.
        GameManager.Instance.World.SetBlockRPC(pos, BlockValue.Air);

        Assert.Equal(_filledSlots + 1, drone.bag.GetSlots().Count(st => !st.IsEmpty()));
        if (_alert == null)
        {
            // Under 80 % only the plain pickup message shows.
            Assert.StartsWith("Picked up ", Hud(drone));
        }
        else
        {
            Assert.Equal(_alert, Hud(drone));
        }
    }

    // XML written for CAF ("VPCLoseEnemyTargets, <CAF assembly>") runs DTIO's action when CAF is absent; all="true" reaches past the range.
    [Fact]
    public void CafNamedStealthActionRunsDtiosAndAllReachesEveryEnemy()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        // 60 m away, well past range 10, yet all="true" still reaches it.
        EntityEnemy far = SpawnZombie(new Vector3(60f, 0f, 0f));
        far.SetAttackTarget(player, 1200);
        MinEffectController effects = MinEffectController.ParseXml(XElement.Parse(
            "<item><effect_group><triggered_effect trigger=\"onSelfBuffUpdate\" action=\"VPCLoseEnemyTargets, CAFRobotics\" range=\"10\" all=\"true\"/></effect_group></item>"));
        float detectBefore = player.DetectUsScale(far);

        effects.FireEvent(MinEventTypes.onSelfBuffUpdate, new MinEventParams { Self = player });

        Assert.Null(far.GetAttackTarget());
        // No detect_scale is given, so detection stays as it was.
        Assert.Equal(detectBefore, player.DetectUsScale(far), 3);
    }

    // The bonus goes by the module's tier (tier 6: 0.8, crafting takes 1/1.8 of the time), and only while the drone has power.
    [Fact]
    public void RepairSupportFollowsModuleTierAndNeedsPower()
    {
        ItemValue item = ItemClass.GetItem("gunBotT3JunkDrone");
        ItemValue module = ItemClass.GetItem("modDTIODroneRepairModule");
        module.Quality = 6;
        item.Modifications = new[] { module };
        int before = EntityFactory.nextEntityID;
        SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkDroneClass, Spot + new Vector3(-8f, 1f, 8f), Vector3.zero, item, DtioWorld.Player.entityId));
        var drone = (EntityDrone)GameManager.Instance.World.GetEntity(before);
        spawned.Add(drone);
        TestGame.Tick(Mathf.CeilToInt(0.5f / Time.deltaTime));
        // Without a core the module gives nothing: 18 s stays 18 s.
        Assert.Equal(18f, EffectManager.GetValue(PassiveEffects.CraftTime, null, 18f, DtioWorld.Player), 3);

        InstallCore(drone);
        TestGame.Tick(Mathf.CeilToInt(0.5f / Time.deltaTime));
        // Tier 6 gives 0.8: 18 / 1.8 = 10 s.
        Assert.Equal(10f, EffectManager.GetValue(PassiveEffects.CraftTime, null, 18f, DtioWorld.Player), 3);
    }
}
