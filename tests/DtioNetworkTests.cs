using System;
using System.Collections.Generic;
using System.Linq;
using DroneTurretInteractionOverhaul;
using UnityEngine;
using Xunit;

// 002 DTIO's network packages: each registered by its runtime, and the tactical command's request and result
// travelling client -> server -> client through the wire (write, read back, process), around x,z 20000.
public class DtioNetworkTests
{
    /// <summary>
    /// Kept far from the rules tests' spot around x,z 60000, so players and drones of the two files
    /// start well apart.
    /// </summary>
    private static readonly Vector3 Home = new Vector3(20000f, 60f, 20040f);

    public DtioNetworkTests()
    {
        TestGame.Start();
    }

    private static World World => GameManager.Instance.World;

    private static ConnectionManager Connection => SingletonMonoBehaviour<ConnectionManager>.Instance;

    // A second player, connected as a client of this server.
    private static ClientInfo JoinClient(string _name, Vector3 _pos)
    {
        // The player takes the next free id and advances the counter, so a drone deployed
        // afterwards gets the id after it.
        var player = new EntityPlayer { entityId = EntityFactory.nextEntityID++, position = _pos };
        World.SpawnEntityInWorld(player);
        return Connection.AddClient(player.entityId, _name);
    }

    private static void Leave(ClientInfo _client, EntityDrone _drone)
    {
        Connection.DisconnectClient(_client);
        World.RemoveEntity(_drone.entityId, EnumRemoveEntityReason.Despawned);
        World.RemoveEntity(_client.entityId, EnumRemoveEntityReason.Despawned);
    }

    // The client's drone, deployed through the spawn package.
    private static EntityDrone DeployFor(ClientInfo _client)
    {
        Entity owner = World.GetEntity(_client.entityId);
        // The spawned drone takes the next free id, read here before the send, so
        // GetEntity(before) finds it.
        int before = EntityFactory.nextEntityID;
        Connection.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkDroneClass, owner.position + new Vector3(2f, 1.5f, 0f), Vector3.zero, ItemClass.GetItem("gunBotT3JunkDrone"), owner.entityId));
        return (EntityDrone)World.GetEntity(before);
    }

    private static DTIOOperationPanelIntent AcknowledgeIntent(EntityDrone _drone, int _owner)
    {
        var type = DTIOOperationPanelCommandType.AcknowledgeStartupPrompt;
        // The intent carries the drone's current revision; an accepted command moves the revision
        // up by one.
        return new DTIOOperationPanelIntent(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, _drone.entityId, _owner, DTIOOperationPanelAuthorityRuntime.GetRevision(_drone), type, new DTIOEmptyOperationPanelPayload(type));
    }

    // The client's panel requests the command (this process playing the client), the server takes the request
    // from that client's connection, and the client processes the result that the server sent back to it.
    private static DTIOOperationPanelResult RoundTrip(ClientInfo _client, EntityDrone _drone, DTIOOperationPanelIntent _intent)
    {
        DTIOOperationPanelResult result = null;
        Action<DTIOOperationPanelResult> onResult = r => result = r;
        DTIOTacticalPanelCommandRuntime.CommandResultReceived += onResult;
        // Only packages queued from here on belong to this round; earlier ones are left in place
        // and never removed.
        int sentBefore = Connection.pendingToServer.Count;
        try
        {
            // Emptied so that Single() below finds just the result of this request.
            _client.pendingPackages.Clear();
            // As a client, Request has to queue the command for the server; exactly one new
            // package must appear.
            Connection.IsServer = false;
            Assert.True(DTIOTacticalPanelCommandRuntime.Request(_drone, (EntityPlayer)World.GetEntity(_intent.OwnerEntityId), _intent));
            NetPackage request = Assert.IsType<NetPackageDTIOTacticalPanelCommandRequest>(Connection.pendingToServer.Skip(sentBefore).Single());

            Connection.IsServer = true;
            // Handing over this client makes it the package's sender, which the server takes as
            // the requester.
            Connection.ProcessPackageFromClient(_client, request);

            Connection.IsServer = false;
            // Processing the result on the client raises CommandResultReceived and so fills
            // result.
            _client.pendingPackages.OfType<NetPackageDTIOTacticalPanelCommandResult>().Single().ProcessPackage(World, GameManager.Instance);
        }
        finally
        {
            // Restored even when an assertion fails, so later tests find a server, no queued
            // request and no leftover handler.
            Connection.IsServer = true;
            Connection.pendingToServer.RemoveRange(sentBefore, Connection.pendingToServer.Count - sentBefore);
            DTIOTacticalPanelCommandRuntime.CommandResultReceived -= onResult;
        }
        // Null if no result was processed.
        return result;
    }

    // The tactical panel's command over the network: the request reaches the server with its sender, changes the drone, and the result comes back.
    [Fact]
    public void TacticalCommandRequestAndResultMakeTheRoundTrip()
    {
        ClientInfo client = JoinClient("networkPilot", Home);
        EntityDrone drone = DeployFor(client);
        try
        {
            long revision = DTIOOperationPanelAuthorityRuntime.GetRevision(drone);
            Assert.True(DTIODroneVirtualStoreRuntime.TryGetSnapshot(drone, out DTIOVirtualStoreSnapshot before));
            Assert.False(before.StartupPromptAcknowledged);

            DTIOOperationPanelResult result = RoundTrip(client, drone, AcknowledgeIntent(drone, client.entityId));

            Assert.Equal(DTIOOperationPanelResultCode.Accepted, result.ResultCode);
            Assert.Equal("dtioTacticalStartupAcknowledged", result.LocalizedReasonKey);
            Assert.Equal(drone.entityId, result.TargetEntityId);
            // One accepted command advances the authority revision by exactly one.
            Assert.Equal(revision + 1, result.AuthorityStamp.AuthorityRevision);
            Assert.True(DTIODroneVirtualStoreRuntime.TryGetSnapshot(drone, out DTIOVirtualStoreSnapshot after));
            Assert.True(after.StartupPromptAcknowledged);
        }
        finally
        {
            Leave(client, drone);
        }
    }

    // The server takes the owner from the package's sender: another client's request for the drone is refused, and the drone stays as it was.
    [Fact]
    public void ServerRefusesAnotherClientsRequestForTheDrone()
    {
        ClientInfo owner = JoinClient("networkOwner", Home + new Vector3(0f, 0f, 10f));
        ClientInfo stranger = JoinClient("networkStranger", Home + new Vector3(0f, 0f, 14f));
        EntityDrone drone = DeployFor(owner);
        try
        {
            long revision = DTIOOperationPanelAuthorityRuntime.GetRevision(drone);
            stranger.pendingPackages.Clear();
            // The intent names the real owner, but the package comes from the stranger's
            // connection, and the server goes by the sender.
            Connection.ProcessPackageFromClient(stranger, new NetPackageDTIOTacticalPanelCommandRequest().Setup(AcknowledgeIntent(drone, owner.entityId)));

            DTIOOperationPanelResult result = null;
            Action<DTIOOperationPanelResult> onResult = r => result = r;
            DTIOTacticalPanelCommandRuntime.CommandResultReceived += onResult;
            stranger.pendingPackages.OfType<NetPackageDTIOTacticalPanelCommandResult>().Single().ProcessPackage(World, GameManager.Instance);
            DTIOTacticalPanelCommandRuntime.CommandResultReceived -= onResult;

            Assert.Equal(DTIOOperationPanelResultCode.NotOwner, result.ResultCode);
            // The refusal goes only to the sender; the owner gets no result.
            Assert.Empty(owner.pendingPackages.OfType<NetPackageDTIOTacticalPanelCommandResult>());
            Assert.Equal(revision, DTIOOperationPanelAuthorityRuntime.GetRevision(drone));
            Assert.True(DTIODroneVirtualStoreRuntime.TryGetSnapshot(drone, out DTIOVirtualStoreSnapshot store));
            Assert.False(store.StartupPromptAcknowledged);
        }
        finally
        {
            Leave(owner, drone);
            // The stranger has no drone, so Leave does not fit; it is disconnected and removed by
            // hand.
            Connection.DisconnectClient(stranger);
            World.RemoveEntity(stranger.entityId, EnumRemoveEntityReason.Despawned);
        }
    }

    // Each NetPackageDTIO* class has its id, given by the runtime that sends it when the mod started, and the id maps back to it.
    [Fact]
    public void EveryDtioPackageIsRegisteredByItsRuntime()
    {
        Type[] packages = ModManager.LoadedMods.Single(m => m.Name == "DroneTurretInteractionOverhaul").MainAssembly.GetTypes()
            .Where(t => typeof(NetPackage).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
        // Fourteen package types in the mod's assembly; adding or removing one means changing this
        // count.
        Assert.Equal(14, packages.Length);
        // Each type's id must map back to that very type, so no two packages share an id.
        Assert.All(packages, t => Assert.Same(t, NetPackageManager.PackageMappings[NetPackageManager.GetPackageId(t)]));
    }
}
