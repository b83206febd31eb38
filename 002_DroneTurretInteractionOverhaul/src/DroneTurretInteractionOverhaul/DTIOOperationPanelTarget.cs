/*
 * A small immutable value names what an operation-panel session is bound to: a target kind, the
 * target entity and its owner. Equality and the hash code both use all three fields. Two targets
 * therefore match only when kind, entity and owner are all the same, which lets the struct serve
 * as a dictionary key or as a check for a changed binding.
 */
using System;
using System.Globalization;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// What an operation-panel session is bound to: the kind of target, its entity and the local player who owns it.
    /// Built by DTIOOperationPanelTargetResolver; default(DTIOOperationPanelTarget) is the empty, invalid target.
    /// </summary>
    public struct DTIOOperationPanelTarget : IEquatable<DTIOOperationPanelTarget>
    {
        public readonly DTIOOperationPanelTargetKind Kind;
        public readonly int EntityId;
        public readonly int OwnerEntityId;

        public DTIOOperationPanelTarget(DTIOOperationPanelTargetKind kind, int entityId, int ownerEntityId)
        {
            Kind = kind;
            EntityId = entityId;
            OwnerEntityId = ownerEntityId;
        }

        public bool IsValid
        {
            // Validity needs a kind other than None and non-negative entity and owner ids, so a
            // negative id marks an unset side.
            get { return Kind != DTIOOperationPanelTargetKind.None && EntityId >= 0 && OwnerEntityId >= 0; }
        }

        public bool Equals(DTIOOperationPanelTarget other)
        {
            return Kind == other.Kind && EntityId == other.EntityId && OwnerEntityId == other.OwnerEntityId;
        }

        public override bool Equals(object obj)
        {
            return obj is DTIOOperationPanelTarget && Equals((DTIOOperationPanelTarget)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // This is the usual multiply-by-397-and-xor hash combine. unchecked lets the
                // multiplication wrap on overflow instead of throwing.
                int hash = (int)Kind;
                hash = hash * 397 ^ EntityId;
                hash = hash * 397 ^ OwnerEntityId;
                return hash;
            }
        }

        public override string ToString()
        {
            // For example, entity 42 owned by 7 prints as the kind's name followed by :42@7. The
            // invariant culture keeps the digits the same on every locale.
            return Kind + ":" + EntityId.ToString(CultureInfo.InvariantCulture) + "@" + OwnerEntityId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
