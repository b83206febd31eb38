/*
 * Declares the state of AutoLootView, a sealed class nested in the static
 * DTIOTacticalPanelUnityView. It holds readonly references to Unity UI objects: GameObjects,
 * CanvasGroups, Images, Texts, RectTransforms, Buttons, an InputField and a ScrollRect. It also
 * holds writable floats, bools and one DTIOOperationPanelCommandState value. Because the class is
 * partial, its other parts share these fields. Those other parts also hold the only constructors
 * that may set the readonly ones.
 */
using DroneTurretInteractionOverhaul;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    public static partial class DTIOTacticalPanelUnityView
    {
        private sealed partial class AutoLootView
        {
            /// <summary>
            /// None of these readonly references has an initializer, so each one stays null until a
            /// constructor of this class assigns it. After that the field can't be pointed at
            /// another object, but the Unity object it refers to can still be changed through it.
            /// </summary>
            private readonly GameObject root;
            private readonly CanvasGroup entryGroup;
            private readonly Image rootImage;
            private readonly GameObject normalCornerWedge;
            private readonly GameObject aggressiveDecorRoot;
            private readonly Text autoLootTitle;
            private readonly Text autoLootSub;
            private readonly Image autoLootHeaderRail;
            private readonly Image protocolRing;
            private readonly GameObject protocolControlsRoot;
            private readonly GameObject aggressiveLockRoot;
            private readonly Text aggressiveLockState;
            private readonly Text protocolState;
            private readonly Text radius;
            private readonly Text buffer;
            private readonly Text ruleState;
            private readonly Text ruleSummary;
            private readonly Text editingTarget;
            private readonly Text categoryTargetCount;
            private readonly Text itemTargetCount;
            private readonly Text blockedItemCount;
            private readonly RectTransform bufferFill;
            private readonly RectTransform ringRect;
            private readonly RectTransform protocolRadarSweepRect;
            private readonly RectTransform protocolRadarPulseRect;
            private readonly Image protocolRadarSweep;
            private readonly Image protocolRadarContacts;
            private readonly Image protocolRadarPulse;
            private readonly GameObject overviewContent;
            private readonly CanvasGroup ruleDrawerGroup;
            private readonly RectTransform ruleDrawerRect;
            private readonly RectTransform ruleButtonRect;
            private readonly Image ruleButtonImage;
            private readonly Text drawerState;
            private readonly Text drawerSummary;
            private readonly Text drawerButtonLabel;
            private readonly Button protocolToggleButton;
            private readonly Image protocolToggleVisual;
            private readonly RectTransform protocolToggleKnob;
            private readonly Image protocolToggleKnobImage;
            private readonly RectTransform strategyToggleKnob;
            private readonly Image strategyToggleKnobImage;
            private readonly GameObject strategyInfoRoot;
            private readonly CanvasGroup strategyInfoGroup;
            private readonly RectTransform strategyInfoRect;
            private readonly Text strategyInfoText;
            private readonly InputField searchInput;
            private readonly Text defaultButtonLabel;
            private readonly Button defaultButton;
            private readonly Button applyRulesButton;
            private readonly Text ruleFeedback;
            private readonly Text exactSummary;
            private readonly ScrollRect searchResultsScroll;
            /// <summary>
            /// The fields from here on can be written at any time, not only during construction.
            /// Class fields start at their default values: each bool starts false and each float
            /// starts at 0 until code in another part of the class sets it.
            /// </summary>
            private bool drawerTarget;
            private float drawerProgress;
            private float protocolToggleTarget;
            private float protocolToggleProgress;
            private float strategyToggleTarget;
            private float strategyToggleProgress;
            private float strategyInfoProgress;
            private float strategyInfoVisibleUntil;
            private float protocolRadarPhase;
            private float entryElapsed;
            private bool entryAnimating;
            private bool commandSoundStateInitialized;
            private bool aggressiveLocked;
            /// <summary>
            /// With no initializer, this field also starts at the default value of
            /// DTIOOperationPanelCommandState.
            /// </summary>
            private DTIOOperationPanelCommandState previousCommandState;
        }
    }
}
