// Stand-in for 7 Days to Die: the local player's camera, the scene's main camera, at the player's eyes and looking where the player looks.
using UnityEngine;

public partial class EntityPlayerLocal
{
    internal Camera playerCamera;

    // Made with the player's model; it follows the player's head and look each time the model follows the entity.
    internal void SyncPlayerCamera()
    {
        if (playerCamera == null)
        {
            var cameraObject = new GameObject("Camera") { tag = "MainCamera" };
            playerCamera = cameraObject.AddComponent<Camera>();
        }
        playerCamera.transform.position = getHeadPosition() - Origin.position;
        playerCamera.transform.rotation = Quaternion.LookRotation(GetLookVector());
    }
}
