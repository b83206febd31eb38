// Stand-in for 7 Days to Die: the drone manager, which keeps the drones in the world and the saved data of drones that are unloaded.
using System.Collections.Generic;
using System.IO;

public partial class DroneManager
{
    public static DroneManager Instance = new DroneManager();

    public readonly List<EntityDrone> dronesActive = new List<EntityDrone>();
    public readonly List<EntityCreationData> dronesUnloaded = new List<EntityCreationData>();

    // The drones as last saved: each active drone's data, then the unloaded drones' ids.
    internal byte[] savedData = new byte[0];

    internal void AddTrackedDrone(EntityDrone _drone)
    {
        if (!dronesActive.Contains(_drone))
        {
            dronesActive.Add(_drone);
        }
        dronesUnloaded.RemoveAll(d => d.id == _drone.entityId);
    }

    internal void RemoveTrackedDrone(EntityDrone _drone)
    {
        dronesActive.Remove(_drone);
    }

    // A drone whose chunk unloads is kept as its creation data until it is loaded again.
    internal void AddUnloadedDrone(EntityDrone _drone)
    {
        dronesUnloaded.RemoveAll(d => d.id == _drone.entityId);
        dronesUnloaded.Add(new EntityCreationData(_drone) { orderState = (int)_drone.OrderState, entityData = SaveDrone(_drone) });
    }

    public EntityDrone GetActiveDronesWithId(int _entityId)
    {
        return dronesActive.Find(d => d.entityId == _entityId);
    }

    public void RemoveActiveDrone(int _entityId)
    {
        dronesActive.RemoveAll(d => d.entityId == _entityId);
    }

    // Spawns the drone an unloaded record describes, at its position, with its owner and orders.
    public EntityDrone CreateDroneEntity(EntityCreationData _data, World _world)
    {
        var drone = new EntityDrone
        {
            entityId = _data.id,
            belongsPlayerId = _data.belongsPlayerId,
            position = _data.pos,
            OrderState = (EntityDrone.Orders)_data.orderState,
        };
        if (_data.stats != null && _data.stats.Health != null)
        {
            drone.Health = (int)_data.stats.Health.Value;
        }
        if (_data.entityData != null)
        {
            using (var reader = new BinaryReader(new MemoryStream(_data.entityData)))
            {
                drone.Read(reader);
            }
        }
        _world.SpawnEntityInWorld(drone);
        return drone;
    }

    public void TriggerSave()
    {
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(dronesActive.Count);
                foreach (EntityDrone drone in dronesActive)
                {
                    drone.Write(writer, false);
                }
                writer.Write(dronesUnloaded.Count);
                foreach (EntityCreationData data in dronesUnloaded)
                {
                    writer.Write(data.id);
                }
            }
            savedData = stream.ToArray();
        }
    }

    // The local player's map marks its drones: none for one that follows, its position for one that stays.
    public void UpdateWaypointsForPlayer(int _playerId)
    {
        World world = GameManager.Instance.World;
        if (!(world?.GetEntity(_playerId) is EntityPlayerLocal player))
        {
            return;
        }
        foreach (EntityDrone drone in dronesActive)
        {
            if (drone.belongsPlayerId == _playerId)
            {
                player.Waypoints.UpdateEntityDroneWayPoint(drone, drone.OrderState == EntityDrone.Orders.Follow, false);
            }
        }
    }
}
