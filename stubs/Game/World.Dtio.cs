// Stand-in for 7 Days to Die: world position helpers, the ray hit record, and finding the block or entity that a ray hit.
using System;
using UnityEngine;

public partial class World
{
    public static Vector3i worldToBlockPos(Vector3 _worldPos)
    {
        return new Vector3i((int)Math.Floor(_worldPos.x), (int)Math.Floor(_worldPos.y), (int)Math.Floor(_worldPos.z));
    }
}

public partial struct HitInfoDetails
{
    public Vector3i blockPos;
    public BlockValue blockValue;
    public UnityEngine.Vector3 pos;
    public BlockFace blockFace;
    public float distanceSq;
}

public partial class WorldRayHitInfo
{
    public bool bHitValid;
    public string tag;
    public Transform transform;
    public Collider hitCollider;
    public HitInfoDetails hit;
}

public static partial class GameUtils
{
    // Blocks and terrain carry the physics tags that start with "T_" (T_Block, T_Mesh, ...).
    public static bool IsBlockOrTerrain(string _tag)
    {
        return _tag != null && _tag.StartsWith("T_", StringComparison.Ordinal);
    }

    // A hit on a block's model: the block is the one just behind the hit point along the ray, or that cell's multi-block parent.
    public static bool FindMasterBlockForEntityModelBlock(World _world, Vector3 _dirNormalized, string _physicsTag, Vector3 _hitPointPos, Transform _hitTransform, WorldRayHitInfo _hitInfo)
    {
        Vector3i pos = World.worldToBlockPos(_hitPointPos + _dirNormalized * 0.01f);
        BlockValue bv = _world.GetBlock(pos);
        if (bv.ischild)
        {
            pos = pos + bv.parent;
            bv = _world.GetBlock(pos);
        }
        if (bv.isair)
        {
            return false;
        }
        _hitInfo.bHitValid = true;
        _hitInfo.tag = _physicsTag;
        _hitInfo.transform = _hitTransform;
        _hitInfo.hit.blockPos = pos;
        _hitInfo.hit.blockValue = bv;
        return true;
    }
}

// Sits on an entity's colliders and points back at the entity.
public partial class CollisionCallForward : MonoBehaviour
{
    public Entity Entity;

    public static Entity FindEntity(Transform _t)
    {
        return _t == null ? null : _t.GetComponentInParent<CollisionCallForward>()?.Entity;
    }
}

public partial class ItemActionAttack
{
    // The entity whose collider the ray hit, whatever its tag: through the collider's forwarder, else the entity above the hit transform.
    public static Entity FindHitEntityNoTagCheck(WorldRayHitInfo _hitInfo, out string _debugOutput)
    {
        Entity entity = CollisionCallForward.FindEntity(_hitInfo.transform);
        _debugOutput = "collision-forward";
        if (entity == null && _hitInfo.transform != null)
        {
            entity = _hitInfo.transform.GetComponentInParent<Entity>();
            _debugOutput = "parent";
        }
        if (entity == null)
        {
            _debugOutput = "none";
        }
        return entity;
    }
}
