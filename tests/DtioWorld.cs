using UnityEngine;

// DTIO's world in tests: drones deployed as the game deploys them, through the turret spawn package.
public static class DtioWorld
{
    public static EntityPlayerLocal Player => TestGame.Start().World.GetPrimaryPlayer();

    public static EntityDrone DeployDrone(Vector3 _pos)
    {
        World world = TestGame.Start().World;
        ItemValue item = ItemClass.GetItem("gunBotT3JunkDrone");
        // The drone is looked up by the id the factory hands out next, so it is read before the
        // spawn is sent.
        int before = EntityFactory.nextEntityID;
        SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(new NetPackageTurretSpawn().Setup(EntityClass.junkDroneClass, _pos, Vector3.zero, item, Player.entityId));
        return (EntityDrone)world.GetEntity(before);
    }
}
