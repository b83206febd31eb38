// Stand-in for 7 Days to Die: an owned entity kept as its data (as a saved player's owned drones are read back).
public partial class EntityAlive
{
    public void AddOwnedEntity(OwnedEntityData _entityData)
    {
        if (_entityData != null && !HasOwnedEntity(_entityData.Id))
        {
            ownedEntities.Add(_entityData);
        }
    }
}
