using UnityEngine;

namespace DroneTurretInteractionOverhaul {
    public static partial class DTIODroneAutoLootRuntime {
        private sealed partial class LootCandidate {
            // The container's centre in the world: a loot bag's own position, or the
            // centre of the container block (the point the scan measures its radius to).
            public Vector3 GetWorldPosition() {
                if (EntityLoot != null) {
                    return EntityLoot.position;
                }
                // Block positions name the block's minimum corner, so adding 0.5 on every axis
                // gives its centre.
                return Position.ToVector3() + Vector3.one * 0.5f;
            }
        }
    }
}
