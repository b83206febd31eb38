// Stand-in for 7 Days to Die: what an action aims at when it runs, the first block or collider along its holder's look ray within the action's Range.
using System.Globalization;

public abstract partial class ItemAction
{
    public virtual WorldRayHitInfo GetExecuteActionTarget(ItemActionData _actionData)
    {
        EntityAlive holder = _actionData?.invData?.holdingEntity;
        if (holder == null)
        {
            return null;
        }
        float range = float.TryParse(Properties.GetString("Range"), NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : 3f;
        return Voxel.Raycast(GameManager.Instance.World, holder.GetLookRay(), range, false, false) ? Voxel.voxelRayHitInfo.Clone() : new WorldRayHitInfo();
    }
}
