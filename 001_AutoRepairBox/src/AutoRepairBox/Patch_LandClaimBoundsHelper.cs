using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(LandClaimBoundsHelper), "GetBoundsHelper")]
public class Patch_LandClaimBoundsHelper_GetBoundsHelper
{
    // Postfix runs after GetBoundsHelper returns
    public static void Postfix(Vector3 _worldPos, ref Transform __result)
    {
        if (__result != null)
        {
            // World.toBlock converts this world position into chunk-local coordinates for
            // chunk.GetBlock.
            Vector3i blockPos = new Vector3i(_worldPos);

            // Find the chunk and block at this position
            Chunk chunk = (Chunk)GameManager.Instance.World.GetChunkFromWorldPos(blockPos);
            if (chunk != null)
            {
                BlockValue blockValue = chunk.GetBlock(World.toBlock(blockPos));

                // Check if this is our Auto-Repair box
                if (!blockValue.isair && blockValue.Block != null &&
                    blockValue.Block.Properties.Values.ContainsKey("IsAutoRepair"))
                {
                    // Force the bounds helper to use 41 (41*41 is the correct size for repair box)
                    float size = 41f;
                    __result.localScale = new Vector3(size, size, size);
                }
            }
        }
    }
}
