using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneDoorBreachAuthorizationRuntime
    {
        /// <summary>
        /// Turns one closed-door contact of the target's cavity into a barrier:
        /// the door must be crossed straight through (its contact axis parallel
        /// to the door's own axis), its far side must lie outside the cavity,
        /// and a free exterior hold point must exist in front of it. The door's
        /// capability (open, breach or hard blocked) comes from ClassifyDoor.
        /// </summary>
        private static bool TryBuildBarrierFromContact(
            World world,
            CavityObservation observation,
            DoorContact contact,
            out DTIODirectDoorBarrier barrier,
            out DTIODirectDoorScanRejectReason rejectionReason)
        {
            // barrier is set to default up front so every rejecting return leaves it empty. Each
            // rejecting path sets rejectionReason itself.
            barrier = default(DTIODirectDoorBarrier);
            BlockValue contactValue = world.GetBlock(contact.ContactCell);
            Vector3i master;
            BlockValue masterValue;
            // The contact cell may be any cell of a multi-block door. Everything below works on
            // the resolved master cell and its value. Air or a missing Block means there is
            // nothing to classify.
            if (!DTIODoorTraversalAuthority.TryResolveDoorBlock(
                    world, contact.ContactCell, contactValue, out master, out masterValue)
                || masterValue.isair || masterValue.Block == null)
            {
                rejectionReason = DTIODirectDoorScanRejectReason.NoDoorCandidate;
                return false;
            }
            if (DTIODoorTraversalAuthority.IsDoorOpen(world, master, masterValue))
            {
                rejectionReason = DTIODirectDoorScanRejectReason.DoorOpen;
                return false;
            }

            // The signed axis points from the door into the target's cavity.
            Vector3i interiorAxis = contact.InteriorCell - contact.ContactCell;
            Vector3i doorAxis;
            // Only a one-cell step along X or Z passes. A diagonal or vertical step is rejected
            // with the same reason as a door whose own axis runs across the contact.
            if (!IsHorizontalUnitAxis(interiorAxis))
            {
                rejectionReason = DTIODirectDoorScanRejectReason.TangentialDoorContact;
                return false;
            }
            // On failure, TryResolveUnsignedDoorAxis has already set rejectionReason. The axis is
            // unsigned, so the parallel test must accept either sign.
            if (!TryResolveUnsignedDoorAxis(masterValue, out doorAxis, out rejectionReason))
            {
                return false;
            }
            if (!IsParallelAxis(interiorAxis, doorAxis))
            {
                rejectionReason = DTIODirectDoorScanRejectReason.TangentialDoorContact;
                return false;
            }
            // This is one step against interiorAxis, the cell on the door's far side. If the
            // cavity's seed layer already holds it, both sides connect without the door, so the
            // door is no barrier.
            Vector3i exteriorCell = contact.ContactCell - interiorAxis;
            if (observation.ContainsCellOnSeedLayer(exteriorCell))
            {
                rejectionReason = DTIODirectDoorScanRejectReason.DoorSidesAlreadyConnected;
                return false;
            }

            Vector3 axis = interiorAxis.ToVector3();
            // The door center is the middle of the contact cell; cell (10,4,7) gives
            // (10.5,4.5,7.5). The hold-point search starts DoorHoldClearance outside it, heading
            // away from the cavity. The passage point lies DoorPassageClearance inside it.
            Vector3 doorCenter = contact.ContactCell.ToVector3() + Vector3.one * 0.5f;
            Vector3 exteriorPoint;
            if (!TryResolveExteriorHoldPoint(
                    world, observation, master,
                    doorCenter - axis * DoorHoldClearance, -axis,
                    out exteriorPoint, out rejectionReason))
            {
                return false;
            }

            string evidence;
            bool breachRoleEligible;
            // ClassifyDoor runs only after every geometric check passes. Its returned state, not a
            // bool, tells open, breach or hard-blocked apart.
            DTIODirectDoorBarrierState state = ClassifyDoor(
                world, master, masterValue, out evidence, out breachRoleEligible);
            barrier = new DTIODirectDoorBarrier(
                state,
                master,
                contact.ContactCell,
                exteriorPoint,
                doorCenter + axis * DoorPassageClearance,
                doorCenter,
                axis,
                observation.Revision,
                masterValue.Block.GetBlockName(),
                GetRemainingHealth(masterValue),
                breachRoleEligible,
                evidence);
            rejectionReason = DTIODirectDoorScanRejectReason.None;
            return true;
        }
    }
}
