/*
 * Holds one drone's roster data: id, last-known position, name, avatar, colours and identity
 * revision; IsLoaded is true only while a live drone reference is attached.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public sealed class DTIODroneRosterEntry
    {
        public int EntityId;
        public EntityDrone Drone;
        public Vector3 Position;
        public string DisplayName;
        public int AvatarId;
        public int AvatarColorRgb;
        public int NameColorRgb;
        public int IdentityRevision;

        public bool IsLoaded
        {
            get
            {
                return Drone != null;
            }
        }
    }
}
