/*
 * Draws three short glowing arcs that chase each other around a flat horizontal ring. Initialize
 * builds one child LineRenderer per arc. SetGeometry supplies the ring's centre and radius and
 * arms the component. Update then repositions every arc each frame from Time.time, so nothing
 * moves until a positive radius has been set.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public sealed class DTIOAttackRangeDataFlowRuntime : MonoBehaviour
    {
        private const int PulseCount = 3;
        private const int PulseSegments = 12;
        private const float PulseArcDegrees = 34f;
        private const float PulseSpeedDegrees = 92f;
        /// <summary>
        /// Entries stay null until Initialize runs, and Update skips null entries.
        /// </summary>
        private readonly LineRenderer[] pulses = new LineRenderer[PulseCount];
        private Vector3 center;
        private float radius;
        private bool ready;

        internal void Initialize(Material material, float width)
        {
            for (int index = 0; index < pulses.Length; index++)
            {
                GameObject child = new GameObject("data_flow_" + index);
                child.hideFlags = HideFlags.DontSave;
                child.transform.SetParent(transform, false);
                LineRenderer line = child.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = PulseSegments;
                // Arcs are drawn 1.45 times the width passed in.
                line.startWidth = width * 1.45f;
                line.endWidth = width * 1.45f;
                line.numCornerVertices = 0;
                line.numCapVertices = 0;
                line.sharedMaterial = material;
                line.colorGradient = CreatePulseGradient();
                pulses[index] = line;
            }
        }

        internal void SetGeometry(Vector3 worldCenter, float ringRadius)
        {
            center = worldCenter;
            radius = ringRadius;
            // A zero or negative radius leaves the component idle rather than collapsing the arcs
            // onto the centre.
            ready = radius > 0f;
        }

        private void Update()
        {
            if (!ready)
                return;
            float baseAngle = Time.time * PulseSpeedDegrees;
            for (int pulseIndex = 0; pulseIndex < pulses.Length; pulseIndex++)
            {
                LineRenderer line = pulses[pulseIndex];
                if (line == null)
                    continue;
                // The arcs sit 360/3 = 120 degrees apart: at Time.time = 1 the base angle is 92,
                // so they start at 92, 212 and 332 degrees.
                float start = baseAngle + pulseIndex * (360f / PulseCount);
                for (int segment = 0; segment < PulseSegments; segment++)
                {
                    // The 12 points take t from 0 to 1, and the last point uses t = 1, so each arc
                    // spans exactly 34 degrees.
                    float t = segment / (float)(PulseSegments - 1);
                    float angle = (start + PulseArcDegrees * t) * Mathf.Deg2Rad;
                    // Every point stays at center.y, so the ring lies in the XZ plane in world
                    // coordinates.
                    line.SetPosition(segment, new Vector3(
                        center.x + Mathf.Cos(angle) * radius,
                        center.y,
                        center.z + Mathf.Sin(angle) * radius));
                }
            }
        }

        private static Gradient CreatePulseGradient()
        {
            Gradient gradient = new Gradient();
            // Alpha is 0 at both ends and peaks at 0.46 near 0.58, so each arc fades in and out
            // along its own length.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.08f, 0.62f, 1f), 0f),
                    new GradientColorKey(new Color(0.48f, 0.96f, 1f), 0.62f),
                    new GradientColorKey(new Color(0.08f, 0.62f, 1f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.46f, 0.58f),
                    new GradientAlphaKey(0f, 1f),
                });
            return gradient;
        }
    }
}
