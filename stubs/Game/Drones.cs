// Stand-in for 7 Days to Die: drones (EntityDrone) and their weapons.
public partial class EntityDrone : EntityAlive
{
    // The item the drone was deployed from; picking it up gives this value back.
    public ItemValue OriginalItemValue;
}

namespace DroneWeapons
{
    public partial class Weapon
    {
    }
}
