/*
 * Pure geometry checks with no shared state, built on fixed distance thresholds. They test whether
 * a target is in player-contact range and whether an airspace should be recentered. They also give
 * lateral lane offsets for four directions with five candidates each, and pack one chosen
 * candidate per direction into a 16-bit value. The last check reduces two integer grid sides to a
 * single horizontal unit axis.
 */
using System;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOGeometryPolicyKernel
    {
        /// <summary>
        /// Contact is a vertical cylinder: horizontal distance at most 2.25 and vertical gap at
        /// most 1.25, both bounds inclusive.
        /// </summary>
        internal const float PlayerContactHorizontalRadius = 2.25f;
        internal const float PlayerContactVerticalTolerance = 1.25f;
        internal const float AirspaceVerticalRecenterDistance = 1.5f;
        /// <summary>
        /// Kept squared so the horizontal recenter test compares against a distance of 10 without
        /// taking a square root.
        /// </summary>
        internal const float AirspaceHorizontalRecenterDistanceSq = 100f;
        internal const int PlayerFaceLaneCandidateCount = 5;

        internal static bool IsPlayerTargetContactWithinRange(
            float deltaX,
            float deltaY,
            float deltaZ)
        {
            // Example: deltas (1.5, 0.5, 1.5) give 4.5, which is at most 5.0625, and |0.5| is at
            // most 1.25, so the result is true. Deltas (2, 0, 1.5) give 6.25, so the result is
            // false.
            float horizontalSq = deltaX * deltaX + deltaZ * deltaZ;
            return horizontalSq <= PlayerContactHorizontalRadius * PlayerContactHorizontalRadius &&
                   Math.Abs(deltaY) <= PlayerContactVerticalTolerance;
        }

        internal static bool ShouldRecenterAirspace(
            float deltaX,
            float deltaY,
            float deltaZ)
        {
            // The vertical bound is inclusive (exactly 1.5 recenters) while the horizontal one is
            // strict (a distance of exactly 10 does not).
            return Math.Abs(deltaY) >= AirspaceVerticalRecenterDistance ||
                   deltaX * deltaX + deltaZ * deltaZ > AirspaceHorizontalRecenterDistanceSq;
        }

        internal static bool TryGetPlayerFaceLaneOffset(
            byte direction,
            int candidateIndex,
            out float offsetX,
            out float offsetZ)
        {
            // Outputs are zeroed first, so rejected input leaves a (0, 0) offset along with the
            // false result.
            offsetX = 0f;
            offsetZ = 0f;
            if (direction >= 4 || candidateIndex < 0 || candidateIndex >= PlayerFaceLaneCandidateCount)
                return false;

            float laneOffset;
            switch (candidateIndex)
            {
                case 0: laneOffset = 0f; break;
                case 1: laneOffset = -0.18f; break;
                case 2: laneOffset = 0.18f; break;
                case 3: laneOffset = -0.28f; break;
                default: laneOffset = 0.28f; break;
            }

            // Directions 0 and 1 shift along Z and directions 2 and 3 along X. Candidates go
            // centre, then alternate sides at 0.18 and then 0.28.
            if (direction <= 1) offsetZ = laneOffset;
            else offsetX = laneOffset;
            return true;
        }

        internal static ushort SetPlayerFaceLaneWitness(
            ushort packed,
            byte direction,
            int candidateIndex)
        {
            if (direction >= 4 || candidateIndex < 0 || candidateIndex >= PlayerFaceLaneCandidateCount)
                return packed;

            // Each direction owns 3 bits, so four directions use the low 12 bits. The stored value
            // is index + 1, so 0 means no witness. Example: direction 2, candidate 3 gives shift
            // 6, clears bits 6 to 8 and writes 4 << 6 = 256.
            int shift = direction * 3;
            int mask = 7 << shift;
            int witnessValue = candidateIndex + 1;
            return (ushort)((packed & ~mask) | (witnessValue << shift));
        }

        internal static int GetPlayerFaceLaneWitness(ushort packed, byte direction)
        {
            if (direction >= 4) return -1;
            int value = (packed >> (direction * 3)) & 7;
            // An empty slot and a stored candidate 0 both read back as 0. Only an out-of-range
            // direction returns -1.
            return value == 0 ? 0 : value - 1;
        }

        internal static bool TryResolveHorizontalPortalAxis(
            int sideAX,
            int sideAZ,
            int sideBX,
            int sideBZ,
            out int axisX,
            out int axisZ)
        {
            int deltaX = sideBX - sideAX;
            int deltaZ = sideBZ - sideAZ;
            // Picks the dominant axis, with ties going to X. Example: A(0,0), B(3,-3) gives (1,0).
            // Identical sides give (0,0) and false.
            if (Math.Abs(deltaX) >= Math.Abs(deltaZ) && deltaX != 0)
            {
                axisX = deltaX > 0 ? 1 : -1;
                axisZ = 0;
                return true;
            }

            if (deltaZ != 0)
            {
                axisX = 0;
                axisZ = deltaZ > 0 ? 1 : -1;
                return true;
            }

            axisX = 0;
            axisZ = 0;
            return false;
        }
    }
}
