// Stand-in for 7 Days to Die: the loot container entity (EntityLootContainer), such as a dropped backpack, which goes away once it is emptied.
public partial class EntityLootContainer : Entity
{
    // Removes the container from the world.
    public void KillLootContainer()
    {
        if (world != null && !IsMarkedForUnload())
        {
            world.RemoveEntity(entityId, EnumRemoveEntityReason.Killed);
        }
    }
}
