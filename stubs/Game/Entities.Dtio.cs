// Stand-in for 7 Days to Die: the entity position and body points that DTIO reads.
using UnityEngine;

public partial class Entity
{
    public Vector3 position;

    // The body's height; a standing body until the entity sets its own.
    public float height = 1.8f;

    // The model follows the entity: its transform sits at the position, relative to the world's origin.
    internal void SyncTransformToPosition()
    {
        if (gameObject != null)
        {
            transform.position = position - Origin.position;
            (this as EntityPlayerLocal)?.SyncPlayerCamera();
        }
    }
}

public partial class EntityAlive
{
    // The chest sits at seven tenths of the body's height above its feet.
    public Vector3 getChestPosition()
    {
        return position + new Vector3(0f, height * 0.7f, 0f);
    }
}
