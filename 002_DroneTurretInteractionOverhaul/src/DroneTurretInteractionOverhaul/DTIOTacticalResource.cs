/*
 * Tactical resources as byte bit flags, seven bits from State to Collision, combined with OR.
 */
using System;

namespace DroneTurretInteractionOverhaul
{
    [Flags]
    internal enum DTIOTacticalResource : byte
    {
        None = 0,
        State = 1 << 0,
        Motion = 1 << 1,
        Target = 1 << 2,
        Weapon = 1 << 3,
        Door = 1 << 4,
        Interaction = 1 << 5,
        Collision = 1 << 6
    }
}
