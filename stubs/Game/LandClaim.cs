// Stand-in for 7 Days to Die: the land-claim bounds helpers and preview cube, and the lock manager.
using System.Collections.Generic;
using UnityEngine;

public static partial class LandClaimBoundsHelper
{
    private static readonly Dictionary<Vector3, Transform> helpers = new Dictionary<Vector3, Transform>();

    // The helper object that shows a land claim's bounds at a position, made on first use.
    public static Transform GetBoundsHelper(Vector3 _worldPos)
    {
        if (!helpers.TryGetValue(_worldPos, out Transform t))
        {
            t = new GameObject("LandClaimBoundsHelper").transform;
            t.position = _worldPos;
            helpers[_worldPos] = t;
        }
        return t;
    }

    public static void RemoveBoundsHelper(Vector3 _worldPos)
    {
        helpers.Remove(_worldPos);
    }

    public static bool HasBoundsHelper(Vector3 _worldPos)
    {
        return helpers.ContainsKey(_worldPos);
    }
}

public partial class RenderDisplacedCube
{
    private BlockValue focusTransformBlockValue;
    private GameObject cachedLandClaimBoundary;

    // The placement preview of a land-claim-like block, sized to its claim.
    public void GenerateLandClaimPreview(BlockValue _blockValue)
    {
        focusTransformBlockValue = _blockValue;
        if (cachedLandClaimBoundary == null)
        {
            cachedLandClaimBoundary = new GameObject("LandClaimBoundary");
        }
        cachedLandClaimBoundary.transform.localScale = Vector3.one;
    }

    public GameObject Boundary => cachedLandClaimBoundary;
}

public partial class LockManager
{
    private readonly Dictionary<Vector3i, int> locks = new Dictionary<Vector3i, int>();

    public bool LockRequestLocal(Vector3i _pos, int _entityId)
    {
        if (locks.TryGetValue(_pos, out int owner) && owner != _entityId)
        {
            return false;
        }
        locks[_pos] = _entityId;
        return true;
    }

    public bool LockRequestLocal(TileEntity _te, int _entityId)
    {
        return LockRequestLocal(_te.ToWorldPos(), _entityId);
    }
}
