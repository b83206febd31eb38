// Stand-in for 7 Days to Die: the voxel raycast through the world's blocks and colliders, the hit record it fills, block and collider tags, the world origin, chunk keys and the unit block steps.
using System;
using UnityEngine;

public partial class WorldRayHitInfo
{
    public WorldRayHitInfo Clone()
    {
        return (WorldRayHitInfo)MemberwiseClone();
    }

    internal void Clear()
    {
        bHitValid = false;
        tag = null;
        transform = null;
        hitCollider = null;
        hit = default(HitInfoDetails);
    }
}

// Casts rays through the world: blocks cell by cell, and the colliders of the physics scene.
public static partial class Voxel
{
    // What the last raycast hit.
    public static WorldRayHitInfo voxelRayHitInfo = new WorldRayHitInfo();

    // The last collider hit, when the ray hit a collider before any block.
    public static RaycastHit phyxRaycastHit;

    public static bool Raycast(World _world, Ray _ray, float _distance, bool _bHitTransparentBlocks, bool _bHitNotCollidableBlocks)
    {
        return Raycast(_world, _ray, _distance, ~0, 0, 0f);
    }

    // The nearest hit along the ray within the distance: a non-air block, or a collider on the given layers.
    public static bool Raycast(World _world, Ray _ray, float _distance, int _layerMask, int _hitMask, float _sphereRadius)
    {
        voxelRayHitInfo.Clear();
        phyxRaycastHit = default(RaycastHit);
        Vector3 dir = _ray.direction.normalized;
        bool blockHit = RaycastBlocks(_world, _ray.origin, dir, _distance, out Vector3i blockPos, out BlockFace face, out float blockDist);
        var hits = new RaycastHit[64];
        int count = Physics.SphereCastNonAlloc(_ray.origin, _sphereRadius, dir, hits, _distance, _layerMask, QueryTriggerInteraction.Ignore);
        int nearest = -1;
        for (int i = 0; i < count; i++)
        {
            if (nearest < 0 || hits[i].distance < hits[nearest].distance)
            {
                nearest = i;
            }
        }
        if (nearest >= 0 && (!blockHit || hits[nearest].distance < blockDist))
        {
            phyxRaycastHit = hits[nearest];
            Collider collider = phyxRaycastHit.collider;
            voxelRayHitInfo.bHitValid = true;
            voxelRayHitInfo.hitCollider = collider;
            voxelRayHitInfo.transform = collider.transform;
            voxelRayHitInfo.tag = collider.gameObject.tag;
            voxelRayHitInfo.hit.pos = phyxRaycastHit.point;
            voxelRayHitInfo.hit.blockPos = World.worldToBlockPos(phyxRaycastHit.point);
            voxelRayHitInfo.hit.distanceSq = phyxRaycastHit.distance * phyxRaycastHit.distance;
            return true;
        }
        if (!blockHit)
        {
            return false;
        }
        voxelRayHitInfo.bHitValid = true;
        voxelRayHitInfo.tag = "T_Block";
        voxelRayHitInfo.hit.blockPos = blockPos;
        voxelRayHitInfo.hit.blockValue = _world.GetBlock(blockPos);
        voxelRayHitInfo.hit.blockFace = face;
        voxelRayHitInfo.hit.pos = _ray.origin + dir * blockDist;
        voxelRayHitInfo.hit.distanceSq = blockDist * blockDist;
        return true;
    }

    // Walks the unit cells the ray passes through, in order, until a non-air block; face is the side the ray entered by.
    private static bool RaycastBlocks(World _world, Vector3 _origin, Vector3 _dir, float _distance, out Vector3i _pos, out BlockFace _face, out float _hitDist)
    {
        var cell = World.worldToBlockPos(_origin);
        int stepX = Math.Sign(_dir.x), stepY = Math.Sign(_dir.y), stepZ = Math.Sign(_dir.z);
        float tDeltaX = stepX != 0 ? Math.Abs(1f / _dir.x) : float.PositiveInfinity;
        float tDeltaY = stepY != 0 ? Math.Abs(1f / _dir.y) : float.PositiveInfinity;
        float tDeltaZ = stepZ != 0 ? Math.Abs(1f / _dir.z) : float.PositiveInfinity;
        float tMaxX = stepX > 0 ? (cell.x + 1 - _origin.x) * tDeltaX : (stepX < 0 ? (_origin.x - cell.x) * tDeltaX : float.PositiveInfinity);
        float tMaxY = stepY > 0 ? (cell.y + 1 - _origin.y) * tDeltaY : (stepY < 0 ? (_origin.y - cell.y) * tDeltaY : float.PositiveInfinity);
        float tMaxZ = stepZ > 0 ? (cell.z + 1 - _origin.z) * tDeltaZ : (stepZ < 0 ? (_origin.z - cell.z) * tDeltaZ : float.PositiveInfinity);
        float t = 0f;
        _face = BlockFace.None;
        while (t <= _distance)
        {
            if (!_world.GetBlock(cell).isair)
            {
                _pos = cell;
                _hitDist = t;
                return true;
            }
            if (tMaxX <= tMaxY && tMaxX <= tMaxZ)
            {
                t = tMaxX;
                tMaxX += tDeltaX;
                cell.x += stepX;
                _face = stepX > 0 ? BlockFace.West : BlockFace.East;
            }
            else if (tMaxY <= tMaxZ)
            {
                t = tMaxY;
                tMaxY += tDeltaY;
                cell.y += stepY;
                _face = stepY > 0 ? BlockFace.Bottom : BlockFace.Top;
            }
            else
            {
                t = tMaxZ;
                tMaxZ += tDeltaZ;
                cell.z += stepZ;
                _face = stepZ > 0 ? BlockFace.South : BlockFace.North;
            }
        }
        _pos = default(Vector3i);
        _hitDist = 0f;
        return false;
    }
}

// The world's floating origin: world positions are shown relative to it.
public partial class Origin : MonoBehaviour
{
    public static Vector3 position;
}

public static partial class GameUtils
{
    // A collider of a block or of the terrain carries a "T_" tag.
    public static bool IsBlockOrTerrain(Collider _collider)
    {
        return _collider != null && IsBlockOrTerrain(_collider.gameObject.tag);
    }
}

public partial struct Vector3i
{
    public static Vector3i up => new Vector3i(0, 1, 0);

    public static Vector3i down => new Vector3i(0, -1, 0);
}

public static partial class WorldChunkCache
{
    // A chunk's key: its x in the high half, its z in the low half.
    public static long MakeChunkKey(int _x, int _z)
    {
        return ((long)_x << 32) | (uint)_z;
    }
}
