// Stand-in for 7 Days to Die: lootable containers and sleeper volumes.
public partial interface ITileEntityLootable
{
    Vector3i ToWorldPos();
}

public partial class SleeperVolume
{
}
