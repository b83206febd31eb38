/*
 * Tests that drive the auto repair box through a started game. Each test places blocks in one
 * shared static World, moves the game on with TestGame.Tick and then checks the results: block
 * damage, the station's RepairQueue in the static AutoRepairManager.ActiveStations, the storage
 * slots, the tooltip left in GameManager.lastTooltip, and the bounds helpers. Because the world,
 * the stations and SkyManager.bloodMoonVisible outlive a single test, any global state a test
 * changes is put back before the test ends.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// 001_AutoRepairBox, loaded through the mod loader. Each test uses its own spot of the world, far from the others.
public class AutoRepairBoxTests
{
    /// <summary>
    /// The world comes from the game started when the class is first used, and every test shares
    /// it.
    /// </summary>
    private static readonly World world = TestGame.Start().World;

    private static EntityPlayerLocal Player => world.GetPrimaryPlayer();

    // The mod's types are there once the game has loaded the mods.
    public AutoRepairBoxTests()
    {
        TestGame.Start();
    }

    private static Vector3i Place(Vector3i _pos, string _block)
    {
        // Returning the position lets a test place a block and keep its coordinates in one line.
        world.SetBlockRPC(_pos, Block.GetBlockValue(_block));
        return _pos;
    }

    // A repair box, registered as a station by its first storage tick.
    private static TEFeatureStorage PlaceBox(Vector3i _pos)
    {
        Place(_pos, "autoRepairBox");
        TestGame.Tick(1);
        // The box's tile entity is a composite. The tests fill its storage feature directly rather
        // than through the player.
        return ((TileEntityComposite)world.GetTileEntity(_pos)).GetFeature<TEFeatureStorage>();
    }

    private static void Damage(Vector3i _pos, int _amount)
    {
        BlockValue bv = world.GetBlock(_pos);
        // The amount may be negative: Damage(box, -1) further down takes back a single point of
        // damage.
        bv.Block.DamageBlock(world, _pos, bv, _amount);
    }

    private static bool Activate(Vector3i _pos, string _command)
    {
        BlockValue bv = world.GetBlock(_pos);
        return bv.Block.OnBlockActivated(_command, world, _pos, bv, Player);
    }

    [Fact]
    public void DamagedBlocksWithinTheRadiusAreQueued()
    {
        var box = new Vector3i(1000, 50, 1000);
        PlaceBox(box);
        // The offset (20, 20, -20) is a corner of the 41-wide cube around the box. "outside" sits
        // 21 blocks away on x, which is one past that cube.
        Vector3i edge = Place(new Vector3i(1020, 70, 980), "woodFrameBlock");
        Vector3i outside = Place(new Vector3i(1021, 50, 1000), "woodFrameBlock");
        Vector3i terrain = Place(new Vector3i(1000, 49, 1005), "terrDirt");
        // Glass is damaged too but is expected to stay out of the queue. Terrain dirt is expected
        // to stay out as well.
        Vector3i noRepairItems = Place(new Vector3i(1003, 50, 1000), "glassBlock");
        foreach (Vector3i pos in new[] { edge, outside, terrain, noRepairItems })
        {
            Damage(pos, 50);
        }
        // A second hit on a block that is already queued must not add it again, so the queue holds
        // edge exactly once.
        Damage(edge, 10);

        Assert.Equal(new[] { edge }, AutoRepairManager.ActiveStations[box].RepairQueue.ToArray());
    }

    [Fact]
    public void StorageTicksRepairWithTheMaterialsTheDamageNeeds()
    {
        var box = new Vector3i(2000, 50, 2000);
        TEFeatureStorage storage = PlaceBox(box);
        Vector3i wall = Place(new Vector3i(2002, 50, 2000), "woodFrameBlock");
        Damage(wall, 250);

        TestGame.Tick(100);
        // With an empty box, 100 ticks leave the wall at 250 damage and still queued.
        Assert.Equal(250, world.GetBlock(wall).damage);
        Assert.Single(AutoRepairManager.ActiveStations[box].RepairQueue);

        // Half of the wood frame's 500 hit points need half of its 10 wood.
        storage.items[3] = new ItemStack(ItemClass.GetItem("resourceWood"), 7);
        TestGame.Tick(100);
        Assert.Equal(0, world.GetBlock(wall).damage);
        // The repair takes 5 of the 7 wood and leaves 2 in the slot.
        Assert.Equal(2, storage.items[3].count);
        Assert.Empty(AutoRepairManager.ActiveStations[box].RepairQueue);
    }

    [Fact]
    public void RepairsStopUnderTheBloodMoonAndWaitTheIntervalBetweenRounds()
    {
        var box = new Vector3i(3000, 50, 3000);
        TEFeatureStorage storage = PlaceBox(box);
        storage.items[0] = new ItemStack(ItemClass.GetItem("resourceWood"), 100);
        Vector3i a = Place(new Vector3i(3001, 50, 3000), "woodFrameBlock");
        Vector3i b = Place(new Vector3i(3002, 50, 3000), "woodFrameBlock");
        Damage(a, 100);
        Damage(b, 100);

        // The flag is static, so the finally block clears it even if a tick throws; otherwise it
        // would stop repairs in other tests.
        SkyManager.bloodMoonVisible = true;
        try
        {
            TestGame.Tick(100);
        }
        finally
        {
            SkyManager.bloodMoonVisible = false;
        }
        // No repair happens during any of the 100 blood-moon ticks.
        Assert.Equal(100, world.GetBlock(a).damage);

        // One block a round; the next round comes RepairIntervalSeconds (2 s, 40 ticks; the clock is a float) later.
        TestGame.Tick(1);
        // The first tick after the blood moon already repairs a, because the 40-tick wait ran out
        // during the blocked ticks.
        Assert.Equal(0, world.GetBlock(a).damage);
        TestGame.Tick(30);
        // This is 31 ticks after the round that fixed a, still short of the 40-tick interval.
        Assert.Equal(100, world.GetBlock(b).damage);
        TestGame.Tick(12);
        // At 43 ticks the interval has passed, with 3 ticks to spare for rounding in the float
        // clock.
        Assert.Equal(0, world.GetBlock(b).damage);
    }

    [Fact]
    public void TakeRefusesADamagedOrFilledBoxElsePicksItUp()
    {
        var box = new Vector3i(4000, 50, 4000);
        TEFeatureStorage storage = PlaceBox(box);
        BlockActivationCommand[] cmds = world.GetBlock(box).Block.GetBlockActivationCommands(world, world.GetBlock(box), box, Player);
        Assert.Equal(new[] { "open", "take", "show_bounds", "hide_bounds", "check_resources", "scan_area" }, cmds.Select(c => c.text));
        // hide_bounds, at index 3, is disabled until the bounds are shown;
        // BoundsCheckAndScanCommands checks it is enabled after show_bounds.
        Assert.Equal(new[] { true, true, true, false, true, true }, cmds.Select(c => c.enabled));

        Damage(box, 1);
        // One point of damage is enough to refuse take, and the refusal reason goes to the
        // tooltip.
        Assert.False(Activate(box, "take"));
        Assert.Equal(Localization.Get("autoRepairDamaged"), GameManager.lastTooltip);
        Damage(box, -1);

        storage.items[0] = new ItemStack(ItemClass.GetItem("resourceWood"), 1);
        Assert.False(Activate(box, "take"));
        Assert.Equal(Localization.Get("autoRepairNotEmpty"), GameManager.lastTooltip);
        storage.items[0] = ItemStack.Empty.Clone();

        // An undamaged, empty box is taken: the block turns to air and exactly one box lands in
        // the player's bag.
        Assert.True(Activate(box, "take"));
        Assert.True(world.GetBlock(box).isair);
        Assert.Contains(Player.bag.GetSlots(), s => s.itemValue.ItemClass?.Name == "autoRepairBox" && s.count == 1);
    }

    [Fact]
    public void BoundsCheckAndScanCommands()
    {
        var box = new Vector3i(5000, 50, 5000);
        PlaceBox(box);
        Assert.True(Activate(box, "show_bounds"));
        Assert.True(LandClaimBoundsHelper.GetBoundsHelper(box.ToVector3()).gameObject.activeSelf);
        Assert.True(world.GetBlock(box).Block.GetBlockActivationCommands(world, world.GetBlock(box), box, Player)[3].enabled);
        Assert.True(Activate(box, "hide_bounds"));
        Assert.False(LandClaimBoundsHelper.GetBoundsHelper(box.ToVector3()).gameObject.activeSelf);

        Activate(box, "check_resources");
        // Nothing in this spot is queued yet, so the check reports nothing pending.
        Assert.Equal(Localization.Get("autoRepairNoPending"), GameManager.lastTooltip);

        // Damage that happened before the box was there is found by a scan.
        AutoRepairManager.UnregisterStation(box);
        // The wall at offset (5, -5, 10) and the rock at (-10, 10, 0) both lie within 20 blocks on
        // every axis, so the scan counts 2.
        Vector3i wall = Place(new Vector3i(5005, 45, 5010), "woodFrameBlock");
        Vector3i rock = Place(new Vector3i(4990, 60, 5000), "cobblestoneBlock");
        Damage(wall, 10);
        Damage(rock, 10);
        Activate(box, "scan_area");
        Assert.Equal(string.Format(Localization.Get("autoRepairScanResult"), 2), GameManager.lastTooltip);

        Activate(box, "check_resources");
        Assert.StartsWith(Localization.Get("autoRepairResourcesNeeded"), GameManager.lastTooltip);
        Assert.Contains("Wood", GameManager.lastTooltip);
        // The tooltip names the material for each block type in the queue: wood for the frame and
        // cobblestone rocks for the cobblestone block.
        Assert.Contains("Cobblestone Rocks", GameManager.lastTooltip);
    }

    [Fact]
    public void LandClaimHelperAndPreviewOfABoxSpanItsRadius()
    {
        // There is no tick here, so the station is not registered; the helper's size depends only
        // on the block placed.
        Vector3i box = Place(new Vector3i(6000, 50, 6000), "autoRepairBox");
        Vector3i wall = Place(new Vector3i(6010, 50, 6000), "woodFrameBlock");
        // 41 = 20 blocks on each side plus the box's own block. An ordinary block such as the wall
        // gets a unit helper.
        Assert.Equal(new Vector3(41, 41, 41), LandClaimBoundsHelper.GetBoundsHelper(box.ToVector3()).localScale);
        Assert.Equal(Vector3.one, LandClaimBoundsHelper.GetBoundsHelper(wall.ToVector3()).localScale);

        var cube = new RenderDisplacedCube();
        cube.GenerateLandClaimPreview(world.GetBlock(box));
        // The placement preview's boundary uses the same 41-block span for the box, and a unit
        // size for the wall.
        Assert.Equal(new Vector3(41, 41, 41), cube.Boundary.transform.localScale);
        cube.GenerateLandClaimPreview(world.GetBlock(wall));
        Assert.Equal(Vector3.one, cube.Boundary.transform.localScale);
    }

    [Fact]
    public void DestroyedBoxStopsBeingAStation()
    {
        var box = new Vector3i(7000, 50, 7000);
        PlaceBox(box);
        Assert.True(AutoRepairManager.ActiveStations.ContainsKey(box));
        // Replacing the box with air unregisters it at once, without a tick.
        world.SetBlockRPC(box, BlockValue.Air);
        Assert.False(AutoRepairManager.ActiveStations.ContainsKey(box));
    }

    [Fact]
    public void TestReflectionListsTheLockRequestLocalOverloads()
    {
        TestReflection.Run();
        string[] lines = File.ReadAllLines("refl_out.txt");
        // The file is deleted before the assertions, so a failing assertion does not leave it
        // behind for the next run.
        File.Delete("refl_out.txt");
        string[] overloads = typeof(LockManager).GetMethods().Where(m => m.Name == "LockRequestLocal").Select(m => m.ToString()).ToArray();
        // This guards against a vacuous pass, in which no overloads are found and the file is
        // empty too.
        Assert.NotEmpty(overloads);
        // The file must hold one line per public LockRequestLocal overload, written as
        // MethodInfo.ToString gives it and in GetMethods order.
        Assert.Equal(overloads, lines);
    }
}
