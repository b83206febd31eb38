// Stand-in for 7 Days to Die: the drone's interaction collider, the solid box a player aims at to use the drone; it sits on
// Unity's Ignore Raycast layer (2), out of the way of weapon and sight rays.
using UnityEngine;

public partial class EntityDrone
{
    // The box is made when the drone first enters the world, and is active while the drone is in it.
    private void EnsureInteractionCollider()
    {
        if (interactionCollider != null)
        {
            interactionCollider.gameObject.SetActive(true);
            return;
        }
        if (gameObject == null)
        {
            return;
        }
        var box = new GameObject("InteractionCollider") { layer = 2 };
        box.transform.SetParent(transform, false);
        interactionCollider = box.AddComponent<BoxCollider>();
        interactionCollider.size = new Vector3(0.8f, 0.5f, 0.8f);
        interactionCollider.isTrigger = false;
    }
}
