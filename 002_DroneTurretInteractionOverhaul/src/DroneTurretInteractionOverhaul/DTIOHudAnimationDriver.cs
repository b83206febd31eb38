/*
 * Each frame, this Unity component passes unscaled frame time to the drone HUD animation tick, so
 * changes to timeScale do not slow the animations.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public sealed class DTIOHudAnimationDriver : MonoBehaviour
    {
        private void Update()
        {
            DTIODroneUnityHudRuntime.TickAnimations(Time.unscaledDeltaTime);
        }
    }
}
