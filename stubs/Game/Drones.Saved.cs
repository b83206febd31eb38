// Stand-in for 7 Days to Die: a drone's saved data, kept in the creation data of an unloaded drone and read back when the drone is spawned again.
using System.IO;

public partial class EntityCreationData
{
    // The entity's own saved data (what its Write wrote), or null.
    public byte[] entityData;
}

public partial class EntityDrone
{
    // Reads what Write wrote. The name, the drone's item and its bag are taken; the id, owner, position,
    // orders and health come from the creation data that the drone is spawned from.
    public void Read(BinaryReader _br)
    {
        _br.ReadInt32();
        _br.ReadInt32();
        _br.ReadInt32();
        _br.ReadInt32();
        _br.ReadInt32();
        _br.ReadSingle();
        _br.ReadSingle();
        _br.ReadSingle();
        EntityName = _br.ReadString();
        OriginalItemValue = new ItemValue();
        OriginalItemValue.Read(_br);
        var slots = new ItemStack[_br.ReadInt32()];
        for (int i = 0; i < slots.Length; i++)
        {
            var item = new ItemValue();
            item.Read(_br);
            slots[i] = new ItemStack(item, _br.ReadInt32());
        }
        bag.SetSlots(slots);
    }
}

public partial class DroneManager
{
    private static byte[] SaveDrone(EntityDrone _drone)
    {
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream))
            {
                _drone.Write(writer, false);
            }
            return stream.ToArray();
        }
    }
}
