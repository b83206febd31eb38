using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(RenderDisplacedCube), "GenerateLandClaimPreview")]
public class Patch_RenderDisplacedCube_GenerateLandClaimPreview
{
    /// <summary>
    /// Resizes the placement preview to match the repair cube.
    /// </summary>
    public static void Postfix(RenderDisplacedCube __instance)
    {
        // Check if the current block being previewed is our Auto-Repair box
        var blockValue = Traverse.Create(__instance).Field("focusTransformBlockValue").GetValue<BlockValue>();

        if (blockValue.Block != null && blockValue.Block.Properties.Values.ContainsKey("IsAutoRepair"))
        {
            // Access the private field 'cachedLandClaimBoundary'
            var gameObject = Traverse.Create(__instance).Field("cachedLandClaimBoundary").GetValue<GameObject>();

            if (gameObject != null)
            {
                // Force scale to 41x41x41
                gameObject.transform.localScale = new Vector3(41, 41, 41);
            }
        }
    }
}
