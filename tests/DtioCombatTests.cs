using System;
using System.Collections.Generic;
using System.Linq;
using DroneTurretInteractionOverhaul;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

// 002 DTIO combat AI: drones with weapon mods against zombies, in the world around x,z 70000.
public class DtioCombatTests
{
    private const string MachineGun = "modDTIODroneMachineGunWeaponMod";
    private const string Ammo762 = "ammo762mmBulletBall";

    private readonly ITestOutputHelper output;

    public DtioCombatTests(ITestOutputHelper _output)
    {
        output = _output;
        TestGame.Start();
    }

    // The player stands at a spot of the 70000 area; what the scene spawns leaves the world when it ends, and the player goes back.
    private sealed class Scene : IDisposable
    {
        public readonly World World = TestGame.Start().World;
        public readonly EntityPlayerLocal Player = DtioWorld.Player;
        public readonly Vector3 Origin;
        private readonly Vector3 playerBefore;
        private readonly List<Entity> spawned = new List<Entity>();

        public Scene(float _x, float _z)
        {
            // Boxes in these tests use y 59 as their floor, so a zombie at offset y 0 stands on it
            // inside the box.
            Origin = new Vector3(_x, 60f, _z);
            playerBefore = Player.position;
            Player.position = Origin;
        }

        // A drone placed by the player with the weapon mod installed; then, as the tactical panel's buttons do, a car battery from the backpack goes into its first core slot
        // and the rounds from the backpack into its virtual ammo (what does not fit leaves the backpack too).
        public EntityDrone Drone(Vector3 _offset, string _weaponMod, string _ammo, int _rounds)
        {
            ItemValue item = ItemClass.GetItem("gunBotT3JunkDrone");
            item.Modifications = new[] { ItemClass.GetItem(_weaponMod) };
            // The id is read before the spawn packet is sent, because the drone that packet spawns
            // takes this id; reading it afterwards would point past the drone.
            int id = EntityFactory.nextEntityID;
            SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkDroneClass, Origin + _offset, Vector3.zero, item, Player.entityId));
            var drone = (EntityDrone)World.GetEntity(id);
            spawned.Add(drone);

            Assert.True(Player.bag.AddItem(new ItemStack(ItemClass.GetItem("carBattery"), 1)));
            // AddItem may place the battery in any slot, so the slot is found by item name. The
            // install payload needs that slot and the item's type and seed.
            int slot = Array.FindIndex(Player.bag.GetSlots(), st => !st.IsEmpty() && st.itemValue.ItemClass.GetItemName() == "carBattery");
            ItemValue battery = Player.bag.GetSlots()[slot].itemValue;
            Panel(drone, new DTIOPowerCorePayload(DTIOOperationPanelCommandType.InstallPowerCore, 2, slot, battery.type, battery.Seed, 0));
            if (_rounds > 0)
            {
                ItemValue ammo = ItemClass.GetItem(_ammo);
                Assert.True(Player.bag.AddItem(new ItemStack(ammo, _rounds)));
                Panel(drone, new DTIOTransferCompatibleAmmoPayload(_ammo, 1f, _rounds));
                // This clears every stack of this ammo from the backpack, not just the rounds that
                // failed to transfer. Rounds() reads what the store really holds, which may be
                // less than _rounds.
                Player.bag.DecItem(ammo, Player.bag.GetItemCount(ammo));
            }
            return drone;
        }

        private void Panel(EntityDrone _drone, IDTIOOperationPanelIntentPayload _payload)
        {
            // The revision is read at every call, not cached, so the ammo intent carries the
            // drone's revision as it stands after the battery install.
            var intent = new DTIOOperationPanelIntent(Guid.NewGuid(), Guid.Empty, Guid.NewGuid(), 1, _drone.entityId, Player.entityId,
                DTIOOperationPanelAuthorityRuntime.GetRevision(_drone), _payload.CommandType, _payload);
            Assert.True(DTIOTacticalPanelCommandRuntime.Request(_drone, Player, intent));
        }

        // A zombie with the given health; one that the player shot at has the player as its revenge target.
        public EntityEnemy Zombie(Vector3 _offset, int _health, bool _attacksPlayer, bool _shotByPlayer)
        {
            var zombie = (EntityEnemy)EntityFactory.CreateEntity(EntityClass.zombieClass, Origin + _offset);
            // Max is set before Health so that a value above the default maximum is not held under
            // the old maximum.
            zombie.Stats.Health.Max = _health;
            zombie.Health = _health;
            World.SpawnEntityInWorld(zombie);
            spawned.Add(zombie);
            if (_attacksPlayer)
            {
                zombie.SetAttackTarget(Player, 1200);
            }
            if (_shotByPlayer)
            {
                zombie.SetRevengeTarget(Player);
            }
            return zombie;
        }

        // A closed box of the block (walls, floor and roof), empty inside.
        public void Box(Vector3i _min, Vector3i _max, string _block)
        {
            BlockValue wall = Block.GetBlockValue(_block);
            for (int x = _min.x; x <= _max.x; x++)
            {
                for (int y = _min.y; y <= _max.y; y++)
                {
                    for (int z = _min.z; z <= _max.z; z++)
                    {
                        // The shell is the outer layer on all six sides. Everything inside is set
                        // to air, which also clears any terrain there. For 70405..70409 that is a
                        // 5x5x5 box with a 3x3x3 hollow.
                        bool shell = x == _min.x || x == _max.x || y == _min.y || y == _max.y || z == _min.z || z == _max.z;
                        World.SetBlockRPC(new Vector3i(x, y, z), shell ? wall : BlockValue.Air);
                    }
                }
            }
        }

        public static int Rounds(EntityDrone _drone, string _ammo)
        {
            return DTIODroneVirtualStoreRuntime.CountAmmo(_drone, new List<string> { _ammo });
        }

        public void Dispose()
        {
            foreach (Entity e in spawned)
            {
                // Ownership is dropped for every spawned entity. Removal is skipped when the id no
                // longer resolves to this same entity, for example a drone a test has already
                // unloaded or a zombie that died.
                Player.RemoveOwnedEntity(e.entityId);
                if (World.GetEntity(e.entityId) == e)
                {
                    World.RemoveEntity(e.entityId, EnumRemoveEntityReason.Despawned);
                }
            }
            Player.position = playerBefore;
            // One tick lets the removals and the player's move back take effect before the next
            // test.
            TestGame.Tick(1);
        }
    }

    // The XML task DroneItemModGunWeapon runs as DTIODroneItemModGunWeapon; the drone shoots the zombie that attacks its owner, from its virtual ammo.
    [Fact]
    public void DroneGunShootsThreatFromVirtualAmmo()
    {
        using (var scene = new Scene(70000f, 70000f))
        {
            EntityDrone drone = scene.Drone(new Vector3(2f, 1.5f, 0f), MachineGun, Ammo762, 50);
            int loaded = Scene.Rounds(drone, Ammo762);
            EntityEnemy zombie = scene.Zombie(new Vector3(8f, 0f, 0f), 1000, true, false);

            TestGame.Tick(60);

            Assert.True(loaded > 0);
            // The XML task must be the one executing, through its DTIO class.
            Assert.Contains(drone.aiManager.tasks.GetExecutingTasks(), t => t.action is DTIODroneItemModGunWeapon);
            Assert.Same(zombie, drone.GetAttackTarget());
            Assert.True(zombie.Health < 1000, "zombie health " + zombie.Health);
            Assert.True(Scene.Rounds(drone, Ammo762) < loaded);
        }
    }

    // On the fleet tick each drone gets its own directive: two zombies that the owner shot at draw one aggressive drone each.
    [Fact]
    public void FleetSendsEachDroneAfterItsOwnTarget()
    {
        using (var scene = new Scene(70100f, 70000f))
        {
            EntityDrone first = scene.Drone(new Vector3(1f, 1.5f, 1f), MachineGun, Ammo762, 100);
            EntityDrone second = scene.Drone(new Vector3(1f, 1.5f, -1f), MachineGun, Ammo762, 100);
            Assert.True(DTIODroneCombatPolicyRuntime.RequestPolicy(first, scene.Player, DTIODroneCombatPolicy.Aggressive));
            Assert.True(DTIODroneCombatPolicyRuntime.RequestPolicy(second, scene.Player, DTIODroneCombatPolicy.Aggressive));
            EntityEnemy east = scene.Zombie(new Vector3(6f, 0f, 0f), 1000, false, true);
            EntityEnemy west = scene.Zombie(new Vector3(-6f, 0f, 0f), 1000, false, true);

            TestGame.Tick(60);

            Assert.NotNull(first.GetAttackTarget());
            Assert.NotNull(second.GetAttackTarget());
            // The two drones must have split the zombies rather than both taking the same one.
            Assert.NotSame(first.GetAttackTarget(), second.GetAttackTarget());
            Assert.True(east.Health < 1000 && west.Health < 1000, "east " + east.Health + " west " + west.Health);
        }
    }

    // Another mod's drone weapon (the API's provider side): every shot DTIO authorises is recorded and hurts the target; cancels and disposal are recorded too.
    private sealed class LanceFactory : IDTIODroneWeaponProviderFactoryV1
    {
        public readonly List<DTIOAuthorizedShotContextV1> Shots = new List<DTIOAuthorizedShotContextV1>();
        public readonly List<DTIODroneWeaponLifecycleReasonV1> Cancels = new List<DTIODroneWeaponLifecycleReasonV1>();
        public int Disposed;

        public IDTIODroneWeaponExecutorV1 Create(DTIOWeaponInstanceContextV1 _context)
        {
            return new Lance(this);
        }

        private sealed class Lance : IDTIODroneWeaponExecutorV1
        {
            private readonly LanceFactory factory;

            public Lance(LanceFactory _factory)
            {
                factory = _factory;
            }

            public bool TryPrepare(DTIOShotPreparationContextV1 _context, out string _diagnosticCode)
            {
                _diagnosticCode = string.Empty;
                return true;
            }

            public DTIOWeaponExecutionResultV1 ExecuteAuthorized(DTIOAuthorizedShotContextV1 _context)
            {
                factory.Shots.Add(_context);
                var target = (EntityAlive)GameManager.Instance.World.GetEntity(_context.TargetId);
                target.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Piercing), 40, false);
                return DTIOWeaponExecutionResultV1.Executed();
            }

            public void Cancel(DTIODroneWeaponLifecycleReasonV1 _reason)
            {
                factory.Cancels.Add(_reason);
            }

            public void Dispose()
            {
                factory.Disposed++;
            }
        }
    }

    private static DTIODroneWeaponRegistrationV1 LanceRegistration(string _providerId, string _weaponTypeId, string _itemName, LanceFactory _factory)
    {
        // ExactAmmoCost is required. A descriptor without it is refused as InvalidRegistration.
        DTIODroneWeaponCapabilitiesV1 caps = DTIODroneWeaponCapabilitiesV1.OneShot | DTIODroneWeaponCapabilitiesV1.HitscanDelivery | DTIODroneWeaponCapabilitiesV1.ExactAmmoCost;
        // The assertions below expect each shot to cost exactly 2 rounds and to deal 40 damage,
        // the same 40 that ExecuteAuthorized applies. Change these together.
        var descriptor = new DTIODroneWeaponDescriptorV1(_weaponTypeId, _itemName, DTIODroneWeaponDeliveryFamilyV1.Hitscan, DTIODroneWeaponAuthorizationKindV1.DirectLine, caps, 2, 40, string.Empty, new[] { "ammoTestLanceCell" });
        // The 0 is the API minor this provider requires. WeaponApiRefusesIncompatibleRegistrations
        // puts ApiMinor + 1 here to get IncompatibleApi.
        return new DTIODroneWeaponRegistrationV1(_providerId, 0, caps, descriptor, _factory);
    }

    // Another mod ships a weapon item (property DTIOExternalWeaponId) and registers its provider; a drone carrying it fires through DTIO's authorisation, paying the exact ammo cost,
    // the registry freezes once the world resolves a weapon, and unloading the drone shuts the weapon down.
    [Fact]
    public void ExternalWeaponFromAnotherModIsFiredThroughTheApi()
    {
        // The other mod: its Config/items.xml read by the loader, its provider registered from its code (this test).
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DtioExternalWeaponMod_" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "Config"));
        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "Config", "items.xml"),
            "<items><item name=\"modTestDroneLance\"><property name=\"Tags\" value=\"droneWeapon\" /><property name=\"DTIOExternalWeaponId\" value=\"test.lance\" /></item>" +
            "<item name=\"ammoTestLanceCell\"><property name=\"Stacknumber\" value=\"500\" /></item></items>");
        GameConfig.LoadModConfig(new Mod { Name = "DtioExternalWeaponTestMod", Path = dir });
        // The directory is only needed while LoadModConfig reads it. The items are already defined
        // when the drone is built from them below.
        System.IO.Directory.Delete(dir, true);
        var factory = new LanceFactory();
        // The provider must be registered before any world resolves a drone weapon. After that the
        // registry is frozen, and later registrations get RegistryFrozen, as asserted below.
        Assert.True(DTIODroneWeaponApiV1.TryRegister(LanceRegistration("test.lancemod", "test.lance", "modTestDroneLance", factory), out DTIODroneWeaponRegistrationResultV1 accepted));
        Assert.Equal(DTIODroneWeaponRegistrationStatusV1.Accepted, accepted.Status);

        using (var scene = new Scene(70200f, 70000f))
        {
            EntityDrone drone = scene.Drone(new Vector3(2f, 1.5f, 0f), "modTestDroneLance", "ammoTestLanceCell", 20);
            int loaded = Scene.Rounds(drone, "ammoTestLanceCell");
            EntityEnemy zombie = scene.Zombie(new Vector3(8f, 0f, 0f), 1000, true, false);

            TestGame.Tick(60);

            Assert.NotEmpty(factory.Shots);
            Assert.All(factory.Shots, shot => Assert.Equal(zombie.entityId, shot.TargetId));
            // Damage and ammo are checked exactly against the recorded shots. With 3 shots the
            // zombie is at 1000 - 120 = 880 and the store holds loaded - 6.
            Assert.Equal(1000 - 40 * factory.Shots.Count, zombie.Health);
            Assert.Equal(loaded - 2 * factory.Shots.Count, Scene.Rounds(drone, "ammoTestLanceCell"));
            Assert.True(DTIODroneWeaponApiV1.IsFrozen);
            Assert.False(DTIODroneWeaponApiV1.TryRegister(LanceRegistration("test.latecomer", "test.late", "modTestDroneLate", new LanceFactory()), out DTIODroneWeaponRegistrationResultV1 late));
            Assert.Equal(DTIODroneWeaponRegistrationStatusV1.RegistryFrozen, late.Status);

            // Unloading, not despawning, is the path that must dispose the executor. Exactly one
            // executor was created, so Disposed is 1. Scene.Dispose then skips this drone because
            // it is gone from the world.
            scene.World.RemoveEntity(drone.entityId, EnumRemoveEntityReason.Unloaded);
            Assert.Equal(1, factory.Disposed);
        }
    }

    // An aggressive drone (on the follow command, Wander) with no enemy about flies into the sleeper volume of a point of interest near its owner and wakes it,
    // with the owner west, east, south or north of the volume.
    [Theory]
    [InlineData(70000, 15, 0)]
    [InlineData(70100, -15, 0)]
    [InlineData(70200, 0, 15)]
    [InlineData(70300, 0, -15)]
    public void AggressiveDroneRaidsSleeperVolume(int _z, int _dx, int _dz)
    {
        using (var scene = new Scene(70300f, _z))
        {
            // The volume centre is 15 blocks from the owner along one axis. The volume spans ±3
            // around it, and the POI bounding box spans ±5.
            var centre = new Vector3i(70300 + _dx, 60, _z + _dz);
            var poi = new PrefabInstance { name = "test_cabin", boundingBoxPosition = centre + new Vector3i(-5, -2, -5), boundingBoxSize = new Vector3i(10, 8, 10) };
            var volume = new SleeperVolume { BoxMin = centre + new Vector3i(-3, 0, -3), BoxMax = centre + new Vector3i(3, 3, 3), groupId = 1, prefabInstance = poi };
            volume.spawnPointList.Add(centre);
            poi.sleeperVolumes.Add(volume);
            GameManager.Instance.GetDynamicPrefabDecorator().allPrefabs.Add(poi);
            scene.World.AddSleeperVolume(volume);
            EntityDrone drone = scene.Drone(new Vector3(1f, 1.5f, 0f), MachineGun, Ammo762, 50);
            Assert.True(DTIODroneCombatPolicyRuntime.RequestPolicy(drone, scene.Player, DTIODroneCombatPolicy.Aggressive));
            drone.setOrders(EntityDrone.Orders.Wander);

            // The owner's airspace is built over some frames first, then the drone flies its route.
            for (int i = 0; i < 1200 && volume.playerTouchedToUpdate == null; i++)
            {
                TestGame.Tick(1);
            }

            Assert.Same(scene.Player, volume.playerTouchedToUpdate);
            Assert.True(volume.isSpawning);
        }
    }

    // The fire corridor: a zombie walled in on every side (no door, no gap) is not shot by a Normal drone; rounds and blocks stay as they were.
    [Fact]
    public void NoShotWithoutClearFireCorridor()
    {
        using (var scene = new Scene(70400f, 70000f))
        {
            var boxMin = new Vector3i(70405, 59, 69998);
            var boxMax = new Vector3i(70409, 63, 70002);
            scene.Box(boxMin, boxMax, "cobblestoneBlock");
            EntityDrone drone = scene.Drone(new Vector3(1f, 1.5f, 0f), MachineGun, Ammo762, 50);
            int loaded = Scene.Rounds(drone, Ammo762);
            // x 70407.5, z 70000.5 is the centre of the hollow's middle column. The zombie is
            // closed in on every side.
            EntityEnemy zombie = scene.Zombie(new Vector3(7.5f, 0f, 0.5f), 1000, true, false);

            TestGame.Tick(60);

            Assert.Equal(1000, zombie.Health);
            Assert.True(loaded > 0);
            Assert.Equal(loaded, Scene.Rounds(drone, Ammo762));
            // This is the middle of the west wall, the wall facing the drone at x+1.
            Assert.Equal(0, scene.World.GetBlock(new Vector3i(boxMin.x, 61, 70000)).damage);
        }
    }

    // No friendly fire: rounds pass through a drone of the owner's that hovers in the line of fire, and hit the zombie behind it.
    [Fact]
    public void RoundsPassThroughFriendsInTheLineOfFire()
    {
        using (var scene = new Scene(70500f, 70000f))
        {
            EntityDrone shooter = scene.Drone(new Vector3(1f, 1.5f, 0f), MachineGun, Ammo762, 50);
            // This drone carries a solar panel and no rounds. It hovers at x+4, between the
            // shooter at x+1 and the zombie at x+8.
            EntityDrone friend = scene.Drone(new Vector3(4f, 1.5f, 0f), "modDTIODroneSolarPanel", Ammo762, 0);
            EntityEnemy zombie = scene.Zombie(new Vector3(8f, 0.3f, 0f), 1000, true, false);
            int friendHealth = friend.Health;

            TestGame.Tick(60);

            Assert.True(zombie.Health < 1000, "zombie health " + zombie.Health);
            Assert.Equal(friendHealth, friend.Health);
            Assert.Equal(friendHealth, scene.Player.Health);
        }
    }

    // Virtual ammo only: the panel refuses 9 mm rounds for the 7.62 machine gun, so the drone's store holds no compatible round; it does not fire and gets no combat directive.
    [Fact]
    public void NoCompatibleAmmoMeansNoFire()
    {
        using (var scene = new Scene(70600f, 70000f))
        {
            EntityDrone drone = scene.Drone(new Vector3(1f, 1.5f, 0f), MachineGun, "ammo9mmBulletBall", 50);
            EntityEnemy zombie = scene.Zombie(new Vector3(6f, 0f, 0f), 1000, true, false);

            TestGame.Tick(60);

            Assert.Equal(1000, zombie.Health);
            Assert.Null(drone.GetAttackTarget());
            // The drone must still have a directive, just not a combat one.
            Assert.True(DTIODroneFleetCoordinatorRuntime.TryGetDirective(drone, out DTIOFleetDirective directive));
            Assert.NotEqual(DTIOFleetTaskFamily.Combat, directive.Family);
        }
    }

    // The target hides in a closed steel box (too strong to breach) with one wood block in its side wall. The radar explores the box, then picks that block as
    // its breakable entry; the drone flies round to the block's outside and shoots it there, and after three committed shots at it the owner's drones fall back to a new scan.
    // Only the wood block takes damage; the steel and the zombie take none.
    [Fact]
    public void WeakEntryRadarBreachesWeakWall()
    {
        using (var scene = new Scene(75000f, 75000f))
        {
            var boxMin = new Vector3i(75005, 59, 74998);
            var boxMax = new Vector3i(75009, 63, 75002);
            scene.Box(boxMin, boxMax, "steelBlock");
            // The wood block sits in the middle of the +z wall: x and y are at the box centre, z
            // at boxMax.z.
            var weak = new Vector3i(75007, 61, 75002);
            scene.World.SetBlockRPC(weak, Block.GetBlockValue("woodFrameBlock"));
            EntityDrone drone = scene.Drone(new Vector3(1f, 1.5f, 0f), "modDTIODroneSMGWeaponMod", "ammo9mmBulletBall", 200);
            Assert.True(DTIODroneCombatPolicyRuntime.RequestPolicy(drone, scene.Player, DTIODroneCombatPolicy.Aggressive));
            EntityEnemy zombie = scene.Zombie(new Vector3(7.5f, 0f, 0.5f), 1000, true, false);

            var entries = new List<string>();
            var fallbacks = new List<string>();
            Vector3 droneAtFallback = Vector3.zero;
            Action<string, string, LogType> onLog = (msg, trace, type) =>
            {
                if (msg.Contains("phase=candidate ") && msg.Contains("candidateType=BreakableObstacle"))
                {
                    entries.Add(msg);
                }
                // Only the first fallback is kept. The drone's position is sampled at that moment
                // for the hold point check.
                if (msg.Contains("phase=fallback-block-rescan-triggered") && fallbacks.Count == 0)
                {
                    fallbacks.Add(msg);
                    droneAtFallback = drone.position;
                }
            };
            // The diagnostics flag is restored and the callback unhooked in finally, so a failing
            // tick leaves neither in place for later tests.
            bool radarLogBefore = DTIOLog.RadarDiagnosticsEnabled;
            Log.LogCallbacks += onLog;
            DTIOLog.RadarDiagnosticsEnabled = true;
            try
            {
                for (int i = 0; i < 3000 && fallbacks.Count == 0; i++)
                {
                    TestGame.Tick(1);
                }
            }
            finally
            {
                DTIOLog.RadarDiagnosticsEnabled = radarLogBefore;
                Log.LogCallbacks -= onLog;
            }

            Assert.NotEmpty(entries);
            // The first breakable candidate logged must already be the wood block, not a steel
            // wall block.
            Assert.Contains("block=" + weak, entries[0]);
            Assert.NotEmpty(fallbacks);
            Assert.Contains("block=" + weak + " committedShots=3", fallbacks[0]);
            // The drone fired from the plan's exterior hold point, outside the wood block.
            Assert.True(droneAtFallback.z > boxMax.z + 1f && Vector3.Distance(droneAtFallback, weak.ToVector3() + Vector3.one * 0.5f) < 2.5f, "drone at " + droneAtFallback);
            Assert.True(scene.World.GetBlock(weak).damage >= 24, "wood damage " + scene.World.GetBlock(weak).damage);
            Assert.Equal(0, SteelDamage(scene, boxMin, boxMax, weak));
            // The zombie is inside the box, so the breach must not have reached it by the time of
            // the fallback.
            Assert.Equal(1000, zombie.Health);
        }
    }

    private static int SteelDamage(Scene _scene, Vector3i _min, Vector3i _max, Vector3i _except)
    {
        int damage = 0;
        for (int x = _min.x; x <= _max.x; x++)
        {
            for (int y = _min.y; y <= _max.y; y++)
            {
                for (int z = _min.z; z <= _max.z; z++)
                {
                    var pos = new Vector3i(x, y, z);
                    // The wood block is left out because it is expected to take damage in the
                    // breach test.
                    damage += pos == _except ? 0 : _scene.World.GetBlock(pos).damage;
                }
            }
        }
        return damage;
    }

    // The breach refusals: a Normal drone does not take the breach path to a sealed-in target, and the breach policy never lets an Aggressive drone shoot a block
    // under a land claim (its radar rejects every wall block and only explores). Both leave the wood block of the same steel box whole.
    [Fact]
    public void WeakEntryBreachRefusedWithoutAggressionOrUnderClaim()
    {
        PersistentPlayerData owner = GameManager.Instance.GetPersistentPlayerList().GetPlayerDataFromEntityID(DtioWorld.Player.entityId);
        foreach (bool claimed in new[] { false, true })
        {
            // Each run uses its own x because Dispose removes entities but never blocks. A box
            // left by the first run stays in the world, so the second run must not overlap it.
            float x = claimed ? 75100f : 75050f;
            using (var scene = new Scene(x, 75000f))
            {
                var boxMin = new Vector3i((int)x + 5, 59, 74998);
                var boxMax = new Vector3i((int)x + 9, 63, 75002);
                scene.Box(boxMin, boxMax, "steelBlock");
                var weak = new Vector3i((int)x + 7, 61, 75002);
                scene.World.SetBlockRPC(weak, Block.GetBlockValue("woodFrameBlock"));
                // The claim lies inside the box at its centre column. It is only added to the
                // owner's claim list and is never placed as a block.
                var claim = new Vector3i((int)x + 7, 60, 75000);
                if (claimed)
                {
                    owner.LPBlocks.Add(claim);
                }
                try
                {
                    EntityDrone drone = scene.Drone(new Vector3(1f, 1.5f, 0f), "modDTIODroneSMGWeaponMod", "ammo9mmBulletBall", 200);
                    // Each run checks one refusal: the unclaimed run uses a Normal drone, the
                    // claimed run an Aggressive one.
                    Assert.True(DTIODroneCombatPolicyRuntime.RequestPolicy(drone, scene.Player, claimed ? DTIODroneCombatPolicy.Aggressive : DTIODroneCombatPolicy.Normal));
                    EntityEnemy zombie = scene.Zombie(new Vector3(7.5f, 0f, 0.5f), 1000, true, false);

                    TestGame.Tick(600);

                    Assert.Equal(0, scene.World.GetBlock(weak).damage);
                    Assert.Equal(0, SteelDamage(scene, boxMin, boxMax, weak));
                    Assert.Equal(1000, zombie.Health);
                }
                finally
                {
                    // This runs in finally so a claim does not outlive a failed assertion and
                    // block breaches in later tests.
                    owner.LPBlocks.Remove(claim);
                }
            }
        }
    }

    // No launcher self-splash: with the zombie by its owner the launcher does not fire; with the zombie farther off it fires, and the blast hurts the zombie but not the owner's drone parked beside it.
    [Fact]
    public void LauncherNeverSplashesItsOwnSide()
    {
        using (var scene = new Scene(70800f, 70000f))
        {
            EntityDrone drone = scene.Drone(new Vector3(1f, 1.5f, 0f), "modDTIODroneLauncherWeaponMod", "ammoRocketHE", 5);
            int loaded = Scene.Rounds(drone, "ammoRocketHE");
            // This zombie is only 2 blocks from the drone, close enough that the launcher must
            // hold fire.
            EntityEnemy close = scene.Zombie(new Vector3(3f, 0f, 0f), 1000, true, false);

            TestGame.Tick(60);

            Assert.Equal(1000, close.Health);
            Assert.True(loaded > 0);
            Assert.Equal(loaded, Scene.Rounds(drone, "ammoRocketHE"));
        }
        using (var scene = new Scene(70900f, 70000f))
        {
            EntityDrone drone = scene.Drone(new Vector3(1f, 1.5f, 0f), "modDTIODroneLauncherWeaponMod", "ammoRocketHE", 5);
            int loaded = Scene.Rounds(drone, "ammoRocketHE");
            // The parked drone is 2 blocks from the zombie at x+9. The Stay order keeps it there
            // within blast range.
            EntityDrone parked = scene.Drone(new Vector3(9f, 1.5f, 2f), "modDTIODroneSolarPanel", Ammo762, 0);
            parked.setOrders(EntityDrone.Orders.Stay);
            EntityEnemy zombie = scene.Zombie(new Vector3(9f, 0f, 0f), 1000, true, false);
            int parkedHealth = parked.Health;

            TestGame.Tick(60);

            Assert.True(zombie.Health < 1000, "zombie health " + zombie.Health);
            Assert.True(Scene.Rounds(drone, "ammoRocketHE") < loaded);
            Assert.Equal(parkedHealth, parked.Health);
        }
    }

    // The API's refusals come before any world state: a provider that needs a newer API minor, or whose descriptor declares no exact ammo cost, is refused.
    [Fact]
    public void WeaponApiRefusesIncompatibleRegistrations()
    {
        DTIODroneWeaponRegistrationV1 valid = LanceRegistration("test.refused", "test.refused", "modTestDroneRefused", new LanceFactory());
        var newerApi = new DTIODroneWeaponRegistrationV1(valid.ProviderId, DTIODroneWeaponApiV1.ApiMinor + 1, valid.RequiredCapabilities, valid.Descriptor, valid.ProviderFactory);
        DTIODroneWeaponCapabilitiesV1 noCost = DTIODroneWeaponCapabilitiesV1.OneShot | DTIODroneWeaponCapabilitiesV1.HitscanDelivery;
        var noCostDescriptor = new DTIODroneWeaponDescriptorV1("test.refused", "modTestDroneRefused", DTIODroneWeaponDeliveryFamilyV1.Hitscan, DTIODroneWeaponAuthorizationKindV1.DirectLine, noCost, 1, 10, string.Empty, new[] { "ammoTestLanceCell" });
        var noCostRegistration = new DTIODroneWeaponRegistrationV1("test.refused", 0, noCost, noCostDescriptor, new LanceFactory());

        Assert.False(DTIODroneWeaponApiV1.TryRegister(newerApi, out DTIODroneWeaponRegistrationResultV1 api));
        Assert.Equal(DTIODroneWeaponRegistrationStatusV1.IncompatibleApi, api.Status);
        Assert.False(DTIODroneWeaponApiV1.TryRegister(noCostRegistration, out DTIODroneWeaponRegistrationResultV1 cost));
        Assert.Equal(DTIODroneWeaponRegistrationStatusV1.InvalidRegistration, cost.Status);
        // Both refused registrations use the id test.refused. Neither may leave a provider behind.
        Assert.False(DTIODroneWeaponApiV1.TryGetProviderStatus("test.refused", out _));
    }

    // Only the Aggressive policy raids: a Normal drone beside the same kind of sleeper volume leaves it asleep, and a drone on the Stay order is kept out of combat.
    [Fact]
    public void OnlyAggressiveDronesRaidAndStayKeepsOutOfCombat()
    {
        using (var scene = new Scene(71000f, 70000f))
        {
            var poi = new PrefabInstance { name = "test_shed", boundingBoxPosition = new Vector3i(71010, 58, 69995), boundingBoxSize = new Vector3i(10, 8, 10) };
            var volume = new SleeperVolume { BoxMin = new Vector3i(71012, 60, 69997), BoxMax = new Vector3i(71018, 63, 70003), groupId = 1, prefabInstance = poi };
            volume.spawnPointList.Add(new Vector3i(71015, 60, 70000));
            poi.sleeperVolumes.Add(volume);
            GameManager.Instance.GetDynamicPrefabDecorator().allPrefabs.Add(poi);
            scene.World.AddSleeperVolume(volume);
            // No policy is requested for this drone, so the test depends on the default policy not
            // raiding.
            EntityDrone normal = scene.Drone(new Vector3(1f, 1.5f, 0f), MachineGun, Ammo762, 50);
            normal.setOrders(EntityDrone.Orders.Wander);

            TestGame.Tick(100);

            Assert.Null(volume.playerTouchedToUpdate);
            Assert.True(DTIODroneFleetCoordinatorRuntime.TryGetDirective(normal, out DTIOFleetDirective normalDirective));
            Assert.NotEqual(DTIOFleetTaskFamily.Raid, normalDirective.Family);

            // The drone is put on Stay before the zombie appears and starts attacking the owner.
            normal.setOrders(EntityDrone.Orders.Stay);
            EntityEnemy zombie = scene.Zombie(new Vector3(-6f, 0f, 0f), 1000, true, false);
            TestGame.Tick(40);

            Assert.Equal(1000, zombie.Health);
            Assert.True(DTIODroneFleetCoordinatorRuntime.TryGetDirective(normal, out DTIOFleetDirective stayDirective));
            Assert.NotEqual(DTIOFleetTaskFamily.Combat, stayDirective.Family);
        }
    }

    // Through a door: the target hides behind steel walls (too strong to breach) with a door that the owner may open; the radar picks the door, the drone passes it and opens it, and shoots neither door nor walls.
    [Fact]
    public void WeakEntryRadarOpensOwnersDoor()
    {
        using (var scene = new Scene(71100f, 70000f))
        {
            var boxMin = new Vector3i(71105, 59, 69998);
            var boxMax = new Vector3i(71109, 63, 70002);
            scene.Box(boxMin, boxMax, "steelBlock");
            var doorPos = new Vector3i(71105, 60, 70000);
            BlockValue door = Block.GetBlockValue("houseFrontDoor1_v1");
            scene.World.SetBlockRPC(doorPos, door);
            // The upper half's parent points one block down to the lower half, so the two blocks
            // form one two-high door.
            door.parent = new Vector3i(0, -1, 0);
            scene.World.SetBlockRPC(doorPos + new Vector3i(0, 1, 0), door);
            EntityDrone drone = scene.Drone(new Vector3(1f, 1.5f, 0f), MachineGun, Ammo762, 200);
            Assert.True(DTIODroneCombatPolicyRuntime.RequestPolicy(drone, scene.Player, DTIODroneCombatPolicy.Aggressive));
            EntityEnemy zombie = scene.Zombie(new Vector3(7.5f, 0f, 0.5f), 1000, true, false);

            // The loop stops once bit 1 of the lower door block's meta is set, which the assertion
            // below takes as open.
            for (int i = 0; i < 900 && (scene.World.GetBlock(doorPos).meta & 1) == 0; i++)
            {
                TestGame.Tick(1);
            }

            Assert.Equal(1, scene.World.GetBlock(doorPos).meta & 1);
            // This is the wall block just above the door, in the same west wall.
            Assert.Equal(0, scene.World.GetBlock(new Vector3i(boxMin.x, 62, 70000)).damage);
            Assert.Equal(0, scene.World.GetBlock(doorPos).damage);
        }
    }

    // Radar results are shared: the owner's second drone on the same walled-in target adopts the entry that the first drone's scan found.
    [Fact]
    public void WeakEntryResultIsSharedBetweenTheOwnersDrones()
    {
        using (var scene = new Scene(71200f, 70000f))
        {
            scene.Box(new Vector3i(71205, 59, 69998), new Vector3i(71209, 63, 70002), "steelBlock");
            BlockValue door = Block.GetBlockValue("houseFrontDoor1_v1");
            scene.World.SetBlockRPC(new Vector3i(71205, 60, 70000), door);
            door.parent = new Vector3i(0, -1, 0);
            scene.World.SetBlockRPC(new Vector3i(71205, 61, 70000), door);
            EntityDrone first = scene.Drone(new Vector3(1f, 1.5f, 1f), MachineGun, Ammo762, 200);
            EntityDrone second = scene.Drone(new Vector3(1f, 1.5f, -1f), MachineGun, Ammo762, 200);
            Assert.True(DTIODroneCombatPolicyRuntime.RequestPolicy(first, scene.Player, DTIODroneCombatPolicy.Aggressive));
            Assert.True(DTIODroneCombatPolicyRuntime.RequestPolicy(second, scene.Player, DTIODroneCombatPolicy.Aggressive));
            scene.Zombie(new Vector3(7.5f, 0f, 0.5f), 1000, true, false);

            var adopted = new List<string>();
            Action<string, string, LogType> onLog = (msg, trace, type) =>
            {
                if (msg.Contains("phase=shared-result-adopted"))
                {
                    adopted.Add(msg);
                }
            };
            bool radarLogBefore = DTIOLog.RadarDiagnosticsEnabled;
            Log.LogCallbacks += onLog;
            DTIOLog.RadarDiagnosticsEnabled = true;
            try
            {
                for (int i = 0; i < 600 && adopted.Count == 0; i++)
                {
                    TestGame.Tick(1);
                }
            }
            finally
            {
                DTIOLog.RadarDiagnosticsEnabled = radarLogBefore;
                Log.LogCallbacks -= onLog;
            }

            Assert.NotEmpty(adopted);
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(adopted[0], @" drone=(\d+) sourceDrone=(\d+) ");
            Assert.True(m.Success);
            // Either drone may be the adopter. The ids are sorted, so only the pair is compared.
            Assert.Equal(new[] { first.entityId, second.entityId }.OrderBy(id => id), new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value) }.OrderBy(id => id));
            Assert.Contains("candidateType=OpenableDoor", adopted[0]);
        }
    }
}
