// Stand-in for 7 Days to Die: how far a player has moved over the ground, counted each tick (a jump of more than 10 m in one tick is a teleport, not a walk).
using UnityEngine;

public partial class EntityPlayer
{
    private const float TeleportStep = 10f;
    private Vector3 lastWalkPosition;
    private bool walkTracked;

    public override void OnUpdateEntity()
    {
        base.OnUpdateEntity();
        Vector3 step = position - lastWalkPosition;
        step.y = 0f;
        if (walkTracked && step.magnitude <= TeleportStep)
        {
            distanceWalked += step.magnitude;
        }
        lastWalkPosition = position;
        walkTracked = true;
    }
}
