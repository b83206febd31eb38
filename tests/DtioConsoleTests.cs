/*
 * Runs DTIO console commands through SdtdConsole.ExecuteSync in a started test game and checks
 * both the printed lines and the side effects: the test kit bundle, capture sessions written to
 * disk, the radar, ultrasound and direct-follow switches, and the replies to bad arguments. A
 * module initializer points DTIO_CAPTURE_ROOT at a new temp folder before any test starts the
 * game, so capture sessions land there. The constructor only moves the player to Home; each test
 * undoes its own changes to the backpack, progression, drones, switches, the server flag or the
 * capture folder in a finally block, with helpers removing drones and any item entities dropped
 * along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DroneTurretInteractionOverhaul;
using UnityEngine;
using Xunit;

// 002 DTIO's console commands, each run from the game's console, around x,z 20000.
public class DtioConsoleTests
{
    /// <summary>
    /// Drones are deployed 3 units along x and 1.5 units up from here, and a dropped bundle is
    /// expected at exactly this point.
    /// </summary>
    private static readonly Vector3 Home = new Vector3(20000f, 60f, 20000f);

    // The capture recorder reads its root from DTIO_CAPTURE_ROOT when the mod starts, so the variable is set
    // as the test assembly loads, before any test starts the game; the capture test restores it.
    private static readonly string previousCaptureRoot = Environment.GetEnvironmentVariable("DTIO_CAPTURE_ROOT");
    /// <summary>
    /// A GUID without dashes gives each run its own folder, so sessions from other runs cannot mix
    /// in.
    /// </summary>
    private static readonly string captureRoot = Path.Combine(Path.GetTempPath(), "dtio-capture-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void SetCaptureRoot()
    {
        Environment.SetEnvironmentVariable("DTIO_CAPTURE_ROOT", captureRoot);
    }

    public DtioConsoleTests()
    {
        TestGame.Start();
        // Only the position is set here; anything else a test changes is restored by that test
        // itself.
        DtioWorld.Player.position = Home;
    }

    private static List<string> Run(string _line)
    {
        // Runs the line synchronously with a null sender and returns the lines the command
        // printed.
        return SdtdConsole.Instance.ExecuteSync(_line, null);
    }

    // The player's drone leaves the world and the player's owned entities.
    private static void Remove(EntityDrone _drone)
    {
        DtioWorld.Player.RemoveOwnedEntity(_drone.entityId);
        GameManager.Instance.World.RemoveEntity(_drone.entityId, EnumRemoveEntityReason.Despawned);
    }

    // The item stacks dropped into the world from the entity id on leave it.
    private static void RemoveDroppedSince(int _firstId)
    {
        World world = GameManager.Instance.World;
        // Every id handed out since _firstId is checked and only item entities are removed; drones
        // are removed separately through Remove.
        for (int id = _firstId; id < EntityFactory.nextEntityID; id++)
        {
            if (world.GetEntity(id) is EntityItem)
            {
                world.RemoveEntity(id, EnumRemoveEntityReason.Despawned);
            }
        }
    }

    private static int CountOf(ItemStack[] _slots, string _name)
    {
        // Sums across stacks, so batteries split over several stacks still add up to one total.
        return _slots.Where(s => !s.IsEmpty() && s.itemValue.ItemClass.Name == _name).Sum(s => s.count);
    }

    // The command puts the bundle in the player's bag; opening it hands out the kit, whose batteries the tactical panel installs, and raises the player to level 99.
    [Fact]
    public void TestKitGiveAndOpenHandsOutTheKitAndLevel()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        ItemStack[] backpack = player.bag.GetSlots();
        ItemStack[] saved = ItemStack.Clone(backpack);
        // Level, experience and the next entity id are saved so finally can undo the level 99 and
        // remove anything dropped.
        int level = player.Progression.Level;
        int toNext = player.Progression.ExpToNextLevel;
        int firstId = EntityFactory.nextEntityID;
        try
        {
            // The live slot array is emptied in place, so the bundle must land in it and be its
            // only non-empty stack.
            for (int i = 0; i < backpack.Length; i++)
            {
                backpack[i] = ItemStack.Empty.Clone();
            }
            Assert.Equal(new[] { "dtiotestkit: bundle added to inventory." }, Run("dtiotestkit give"));
            ItemStack bundle = backpack.Single(s => !s.IsEmpty());
            Assert.Equal("itemDTIOTestKitBundle", bundle.itemValue.ItemClass.Name);

            var open = Assert.IsType<ItemActionDTIOTestKitBundle>(bundle.itemValue.ItemClass.Actions[0]);
            // The bundle's first action opens it for the player, after which the bundle stack is
            // used up.
            Assert.True(open.ExecuteInstantAction(player, bundle, false, null));

            Assert.Equal(0, bundle.count);
            Assert.Equal(99, player.Progression.Level);
            Assert.Equal(3, CountOf(backpack, "gunBotT3JunkDrone"));
            Assert.Equal(9, CountOf(backpack, "carBattery"));
            // Every battery stack must have quality 6.
            Assert.All(backpack.Where(s => !s.IsEmpty() && s.itemValue.ItemClass.Name == "carBattery"), s => Assert.Equal(6, s.itemValue.Quality));
            Assert.Equal(1, CountOf(backpack, "modDTIODroneMachineGunWeaponMod"));
            Assert.Equal(20, CountOf(backpack, "itemDTIODroneTraumaNanogel"));
            Assert.Equal(6, backpack.Single(s => !s.IsEmpty() && s.itemValue.ItemClass.Name == "gunMGT3M60").itemValue.Quality);

            EntityDrone drone = DtioWorld.DeployDrone(Home + new Vector3(3f, 1.5f, 0f));
            int slot = Array.FindIndex(backpack, s => !s.IsEmpty() && s.itemValue.ItemClass.Name == "carBattery");
            // The payload names the backpack slot of the first battery with that item's type and
            // seed; the request must succeed, the battery count drops from 9 to 8 and the drone's
            // first power core fills.
            var payload = new DTIOPowerCorePayload(DTIOOperationPanelCommandType.InstallPowerCore, 2, slot, backpack[slot].itemValue.type, backpack[slot].itemValue.Seed, 0);
            Assert.True(DTIOTacticalPanelCommandRuntime.Request(drone, player, new DTIOOperationPanelIntent(Guid.NewGuid(), Guid.Empty, Guid.NewGuid(), 1, drone.entityId,
                player.entityId, DTIOOperationPanelAuthorityRuntime.GetRevision(drone), payload.CommandType, payload)));
            Assert.Equal(8, CountOf(backpack, "carBattery"));
            Assert.True(DTIODroneVirtualStoreRuntime.TryGetSnapshot(drone, out DTIOVirtualStoreSnapshot store) && !store.PowerCores[0].Empty);
            Remove(drone);
        }
        finally
        {
            // The saved stacks are copied back into the same live array the test edited.
            Array.Copy(saved, backpack, backpack.Length);
            player.Progression.Level = level;
            player.Progression.ExpToNextLevel = toNext;
            RemoveDroppedSince(firstId);
        }
    }

    // A capture session started, marked and stopped from the console writes its files under DTIO_CAPTURE_ROOT.
    [Fact]
    public void CaptureSessionWritesItsFilesUnderTheRoot()
    {
        EntityDrone drone = DtioWorld.DeployDrone(Home + new Vector3(3f, 1.5f, 0f));
        try
        {
            // The reply ends with the session folder, which lies under captureRoot and ends with
            // the name arguments joined by underscores, _warehouse_poi.
            string started = Run("dtiocapture start warehouse poi").Single();
            Assert.StartsWith("DTIO capture started: " + captureRoot, started);
            string session = started.Substring("DTIO capture started: ".Length);
            Assert.EndsWith("_warehouse_poi", session);
            // Twenty ticks give the recorder time to write frames, so the drone shows up in a
            // frame event.
            TestGame.Tick(20);
            Assert.Contains("active=True", Run("dtiocapture status").Single());
            Assert.Contains("session=" + Path.GetFileName(session), Run("dtiocapture mark door-open").Single());
            Assert.StartsWith("DTIO capture stopped: " + session, Run("dtiocapture stop").Single());

            // events.jsonl is checked for the start, the mark with its label and a frame listing
            // the drone by id; manifest.json must name the folder as sessionId and summary.json
            // the reason console.
            string[] events = File.ReadAllLines(Path.Combine(session, "events.jsonl"));
            Assert.Contains(events, e => e.Contains("\"kind\":\"capture_start\""));
            Assert.Contains(events, e => e.Contains("\"kind\":\"operator_mark\"") && e.Contains("door-open"));
            Assert.Contains(events, e => e.Contains("\"kind\":\"frame\"") && e.Contains("{\"id\":" + drone.entityId + ",\"type\":\"drone\""));
            Assert.Contains("\"sessionId\": \"" + Path.GetFileName(session) + "\"", File.ReadAllText(Path.Combine(session, "manifest.json")));
            Assert.Contains("\"reason\": \"console\"", File.ReadAllText(Path.Combine(session, "summary.json")));
        }
        finally
        {
            // Stop is sent again in case an assert failed mid-session; with no session running it
            // only prints that none is active.
            Run("dtiocapture stop");
            Remove(drone);
            if (Directory.Exists(captureRoot))
            {
                Directory.Delete(captureRoot, true);
            }
            // The variable goes back to what it held before the test assembly loaded.
            Environment.SetEnvironmentVariable("DTIO_CAPTURE_ROOT", previousCaptureRoot);
        }
    }

    // A full backpack gets the bundle dropped at the player's feet; the bundle opens only for the local player.
    [Fact]
    public void TestKitDropsOnAFullBackpackAndOpensOnlyForTheLocalPlayer()
    {
        EntityPlayerLocal player = DtioWorld.Player;
        ItemStack[] backpack = player.bag.GetSlots();
        ItemStack[] saved = ItemStack.Clone(backpack);
        int next = EntityFactory.nextEntityID;
        try
        {
            // Every slot holds 1000 cobblestones, so the bundle cannot fit in the backpack.
            for (int i = 0; i < backpack.Length; i++)
            {
                backpack[i] = new ItemStack(ItemClass.GetItem("resourceCobblestones"), 1000);
            }
            Assert.Equal(new[] { "dtiotestkit: inventory full; bundle dropped at player feet." }, Run("dtiotestkit give"));
            // The dropped bundle is the first entity created after next was read.
            var dropped = (EntityItem)GameManager.Instance.World.GetEntity(next);
            Assert.Equal("itemDTIOTestKitBundle", dropped.itemStack.itemValue.ItemClass.Name);
            Assert.Equal(Home, dropped.position);

            ItemStack bundle = dropped.itemStack;
            // A plain EntityPlayer, not the local player, given the next free id; opening the
            // bundle for it must fail and leave the count at 1.
            var stranger = new EntityPlayer { entityId = EntityFactory.nextEntityID++, position = Home };
            Assert.False(((ItemActionOpenBundle)bundle.itemValue.ItemClass.Actions[0]).ExecuteInstantAction(stranger, bundle, false, null));
            Assert.Equal(1, bundle.count);
        }
        finally
        {
            Array.Copy(saved, backpack, backpack.Length);
            RemoveDroppedSince(next);
        }
    }

    // The weak-entry radar visual switches on and off and reports its state.
    [Fact]
    public void RadarVisualSwitchesAndReports()
    {
        try
        {
            // Each reply starts with the enabled state and goes on with more status text; on and
            // status both report True.
            Assert.StartsWith("DTIO weak-entry radar visual enabled=True ", Run("dtioradar on").Single());
            Assert.StartsWith("DTIO weak-entry radar visual enabled=True ", Run("dtioradar status").Single());
            Assert.StartsWith("DTIO weak-entry radar visual enabled=False ", Run("dtioradar off").Single());
        }
        finally
        {
            // The radar is switched off whatever the asserts did, so later tests find it off.
            Run("dtioradar off");
        }
    }

    // Switched on, the ultrasound observer's update hook probes from the owner's following drone; off, it clears.
    [Fact]
    public void UltrasoundObserverRunsOnTicksOnceSwitchedOn()
    {
        EntityDrone drone = DtioWorld.DeployDrone(Home + new Vector3(3f, 1.5f, 0f));
        try
        {
            // dtiosonar and dtioultrasound drive the same switch, as their shared replies show.
            Assert.StartsWith("DTIO ultrasound enabled=True ", Run("dtiosonar on").Single());
            TestGame.Tick(5);
            string status = Run("dtioultrasound status").Single();
            // The probe id is the text after probeDrone= up to the next space, and that entity
            // must be a drone belonging to the player.
            int probe = int.Parse(status.Split(" probeDrone=")[1].Split(' ')[0]);
            Assert.Equal(DtioWorld.Player.entityId, ((EntityDrone)GameManager.Instance.World.GetEntity(probe)).belongsPlayerId);
            string off = Run("dtioultrasound off").Single();
            Assert.StartsWith("DTIO ultrasound enabled=False ", off);
            // Switching off resets the probe id to 0.
            Assert.Contains(" probeDrone=0 ", off);
        }
        finally
        {
            Run("dtiosonar off");
            Remove(drone);
        }
    }

    // The direct-follow switch turns DTIODroneDirectFollowRuntime off and on and reports it.
    [Fact]
    public void DirectFollowSwitchesAndReports()
    {
        try
        {
            // The static Enabled flag follows the command; finally sets it back to true for other
            // tests.
            Assert.StartsWith("CAF drone direct follow: enabled=False, ", Run("cafdronefollow off").Single());
            Assert.False(DTIODroneDirectFollowRuntime.Enabled);
            Assert.StartsWith("CAF drone direct follow: enabled=False, ", Run("cafdronefollow status").Single());
            Assert.StartsWith("CAF drone direct follow: enabled=True, ", Run("cafdronefollow on").Single());
            Assert.True(DTIODroneDirectFollowRuntime.Enabled);
        }
        finally
        {
            DTIODroneDirectFollowRuntime.Enabled = true;
        }
    }

    // A second start is refused while a session runs, and a client cannot start one.
    [Fact]
    public void CaptureRefusesASecondStartAndAClient()
    {
        ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
        try
        {
            // With IsServer false the start is refused; the flag is set back to true before the
            // real start.
            connection.IsServer = false;
            Assert.Equal("DTIO capture can only start on the server/Host.", Run("dtiocapture start").Single());
            connection.IsServer = true;
            string session = Run("dtiocapture start").Single().Substring("DTIO capture started: ".Length);
            // With no name given, the folder still ends in _poi.
            Assert.EndsWith("_poi", session);
            // A second start, even with a name, only reports the running session's path.
            Assert.Equal("DTIO capture is already active: " + session, Run("dtiocapture start again").Single());
        }
        finally
        {
            connection.IsServer = true;
            Run("dtiocapture stop");
            if (Directory.Exists(captureRoot))
            {
                Directory.Delete(captureRoot, true);
            }
        }
    }

    // A wrong argument gets the command's own error line and its help; a missing one means status.
    [Fact]
    public void WrongArgumentsGetTheCommandsErrorAndHelp()
    {
        // Each bad argument gives two lines, an error naming the command and the bad word, then
        // its usage; dtioultrasound answers as dtiosonar, and mark without a label counts as
        // unknown.
        Assert.Equal(new[] { "Unknown dtiotestkit argument: bogus", new DTIODebugStarterKitCommand().getHelp() }, Run("dtiotestkit bogus"));
        Assert.Equal(new[] { "Unknown dtiocapture argument: mark", "Usage: dtiocapture start [name] | stop | status | mark <label>" }, Run("dtiocapture mark"));
        Assert.Equal(new[] { "Unknown dtioradar argument: sideways", "Usage: dtioradar on|off|status" }, Run("dtioradar sideways"));
        Assert.Equal(new[] { "Unknown dtiosonar argument: loud", "Usage: dtiosonar on|off|status" }, Run("dtioultrasound loud"));
        Assert.Equal(new[] { "Unknown cafdronefollow argument: maybe", "Usage: cafdronefollow on|off|status" }, Run("cafdronefollow maybe"));
        // With no argument, dtiocapture and dtioradar print their status, and stop with no session
        // running prints that none is active.
        Assert.StartsWith("DTIO capture active=False ", Run("dtiocapture").Single());
        Assert.Equal("DTIO capture is not active.", Run("dtiocapture stop").Single());
        Assert.StartsWith("DTIO weak-entry radar visual enabled=False ", Run("dtioradar").Single());
    }
}
