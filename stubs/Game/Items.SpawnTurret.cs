// Stand-in for 7 Days to Die: placing a held turret or drone item, which the server spawns from the turret spawn package.
public partial class ItemActionSpawnTurret
{
    private void SpawnPlaced(ItemActionDataSpawnTurret _data, bool _place)
    {
        ItemValue item = _data.invData.itemValue;
        bool drone = item.ItemClass != null && item.ItemClass.HasAnyTags(EntityClass.droneTag);
        if (!_place || (drone && !EntityDrone.IsValidForLocalPlayer()))
        {
            return;
        }
        EntityAlive holder = _data.invData.holdingEntity;
        ConnectionManager.Instance.SendToServer(new NetPackageTurretSpawn().Setup(drone ? EntityClass.junkDroneClass : EntityClass.junkTurretClass, _data.Position, new UnityEngine.Vector3(0f, holder.rotation.y, 0f), item, holder.entityId));
        holder.inventory.DecHoldingItem(1);
    }
}
