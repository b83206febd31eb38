/*
 * Holds shared animation timings and an RGBA colour palette for a tactical panel UI. Every member
 * is fixed once set, so callers read these values directly and nothing changes at run time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOTacticalPanelTheme
    {
        /// <summary>
        /// Timings are const floats, so each use has the value built in.
        /// </summary>
        internal const float OpenDuration = 0.18f;
        internal const float DrawerDuration = 0.21f;
        internal const float SwitchDuration = 0.16f;
        internal const float SelectionDuration = 0.18f;
        internal const float RenameDuration = 0.18f;
        internal const float EntryDuration = 0.24f;
        internal const float EntryCardStagger = 0.08f;
        /// <summary>
        /// Color cannot be const, so palette entries are static readonly. Components run red,
        /// green, blue, alpha from 0 to 1; Scrim's 0.82 alpha leaves 18% of what lies behind
        /// visible.
        /// </summary>
        internal static readonly Color Scrim = new Color(0.002f, 0.006f, 0.009f, 0.82f);
        internal static readonly Color Shell = new Color(0.008f, 0.031f, 0.039f, 0.985f);
        internal static readonly Color Header = new Color(0.016f, 0.043f, 0.055f, 0.98f);
        internal static readonly Color Card = new Color(0.027f, 0.071f, 0.086f, 0.9f);
        internal static readonly Color CardFocused = new Color(0.039f, 0.122f, 0.137f, 0.96f);
        internal static readonly Color Well = new Color(0.008f, 0.024f, 0.031f, 0.78f);
        internal static readonly Color Drawer = new Color(0.012f, 0.063f, 0.078f, 0.985f);
        /// <summary>
        /// Accent colours from Cyan through Red are fully opaque, unlike the translucent background
        /// tones above.
        /// </summary>
        internal static readonly Color Cyan = new Color(0.180f, 0.850f, 0.860f, 1.000f);
        internal static readonly Color Blue = new Color(0.180f, 0.600f, 0.920f, 1.000f);
        internal static readonly Color Green = new Color(0.350f, 0.940f, 0.490f, 1.000f);
        internal static readonly Color Magenta = new Color(0.790f, 0.310f, 0.960f, 1.000f);
        internal static readonly Color Red = new Color(0.940f, 0.370f, 0.400f, 1.000f);
        internal static readonly Color Text = new Color(0.90f, 0.97f, 1.00f, 1.00f);
        internal static readonly Color Muted = new Color(0.55f, 0.70f, 0.74f, 1.00f);
        internal static readonly Color Dim = new Color(0.31f, 0.42f, 0.45f, 1.00f);
        /// <summary>
        /// Track is pure black, so its 0.46 alpha alone sets how much it darkens.
        /// </summary>
        internal static readonly Color Track = new Color(0f, 0f, 0f, 0.46f);
        internal static readonly Color Button = new Color(0.035f, 0.095f, 0.112f, 1f);
        /// <summary>
        /// Raises each RGB channel over Button, e.g. green 0.095 to 0.205, keeping alpha 1.
        /// </summary>
        internal static readonly Color ButtonSelected = new Color(0.075f, 0.205f, 0.225f, 1f);
    }
}
