/*
 * Builds the auto-loot panel's complete Unity UI tree in one constructor. It creates the header,
 * an overview page (protocol dial with radar layers, on/off toggle, a three-mode strategy track, a
 * hidden aggressive-lock overlay, target counters, a buffer gauge and a six-row rule route list),
 * and a rule-editor drawer (eight category buttons, a search field, a default-behaviour button, 24
 * scrollable result rows, feedback text and an apply button). Every click is forwarded to
 * DTIOOperationPanelSessionController; this code creates and positions widgets and stores
 * references, and sets no loot state itself. The fixed array lengths declared here are the slot
 * counts that the construction loops walk.
 */
using System;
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
            /// One button and label per loot strategy; slot index i is cast to
            /// DTIODroneAutoLootMode i, so the array order must match modeKeys and the enum's
            /// underlying values 0, 1 and 2.
            /// </summary>
            private readonly Button[] strategyModeButtons = new Button[3];
            private readonly Text[] strategyModeLabels = new Text[3];
            /// <summary>
            /// Eight category slots, laid out as two columns by four rows in the drawer. A slot is
            /// created even if the runtime reports fewer categories; such a slot sends an empty
            /// token when clicked.
            /// </summary>
            private readonly Button[] categoryButtons = new Button[8];
            private readonly Text[] categoryLabels = new Text[8];
            private readonly Image[] categoryImages = new Image[8];
            private readonly RectTransform[] categoryRects = new RectTransform[8];
            private readonly RectTransform[] categoryIndicators = new RectTransform[8];
            private readonly Image[] categoryStateLayers = new Image[8];
            /// <summary>
            /// These four arrays are indexed in parallel with categoryButtons. The constructor
            /// never writes them, so they start at zero and false for every slot.
            /// </summary>
            private readonly float[] categorySelectionProgress = new float[8];
            private readonly float[] categorySelectionTargets = new float[8];
            private readonly float[] categoryPulse = new float[8];
            private readonly bool[] categoryStateInitialized = new bool[8];
            /// <summary>
            /// Six route rows in the overview list, spaced 22 px apart. The list panel is 134 px
            /// tall, which holds exactly these six rows.
            /// </summary>
            private readonly Text[] ruleRouteLabels = new Text[6];
            private readonly Image[] ruleRouteMarkers = new Image[6];
            /// <summary>
            /// Four arrays describe 24 search-result rows, matched by index. searchResultItems
            /// holds the item each row's Include and Blacklist buttons act on; a null or empty
            /// entry makes both buttons do nothing.
            /// </summary>
            private readonly Text[] searchResultLabels = new Text[24];
            private readonly Button[] includeButtons = new Button[24];
            private readonly Button[] blacklistButtons = new Button[24];
            private readonly string[] searchResultItems = new string[24];
            /// <summary>
            /// Starts at the theme's Dim colour, the same colour the toggle knob is created with
            /// below.
            /// </summary>
            private Color protocolToggleColorTarget = DTIOTacticalPanelTheme.Dim;
            private string lastRuleLogSignature = string.Empty;
            /// <summary>
            /// Starts at -2, not 0 or -1.
            /// </summary>
            private int lastEditingDroneId = -2;
            /// <summary>
            /// Starts empty, the same value as lastRuleLogSignature.
            /// </summary>
            private string renderedSearchQuery = string.Empty;

            /// <summary>
            /// Parents every widget under root. Later siblings draw on top of earlier ones in Unity
            /// UI, so creation order sets layering: the rule drawer is created after the overview
            /// content and covers it when visible. Coordinates are offsets from the parent's
            /// top-left, with negative y running down.
            /// </summary>
            internal AutoLootView(Transform parent, float x, float y)
            {
                root = CreatePanel("AutoLootRoot", parent, x, y, AutoLootWidth, ContentHeight,
                    new Color(0.027f, 0.042f, 0.047f, 0.98f));
                entryGroup = root.AddComponent<CanvasGroup>();
                rootImage = root.GetComponent<Image>();
                rootImage.sprite = autoLootSprite;
                // With a sprite, the image is nine-sliced and tinted white so the sprite's own
                // colours show. Without one, a plain dark fill stands in.
                rootImage.type = autoLootSprite != null ? Image.Type.Sliced : Image.Type.Simple;
                rootImage.color = autoLootSprite != null ? Color.white : new Color(0.012f, 0.055f, 0.063f, 0.94f);
                // The corner wedge exists only when its sprite loaded. SetAsFirstSibling moves it
                // behind every other child of root, including the header text created afterwards.
                if (autoLootWedgeSprite != null)
                {
                    Image wedge = CreateImage("AutoLootCornerWedge", root.transform, autoLootWedgeSprite, Color.white);
                    wedge.preserveAspect = true;
                    SetRect(wedge.rectTransform, 0f, 0f, 154f, 154f);
                    wedge.transform.SetAsFirstSibling();
                    normalCornerWedge = wedge.gameObject;
                }
                else
                {
                    // normalCornerWedge is left null whenever no wedge sprite is available.
                    normalCornerWedge = null;
                }
                // The two red diamonds are built up front but the container starts inactive, so
                // they stay invisible until something activates aggressiveDecorRoot.
                aggressiveDecorRoot = CreateRect("AutoLootAggressiveDecor", root.transform);
                Stretch(aggressiveDecorRoot.GetComponent<RectTransform>());
                CreateAggressiveDiamond(aggressiveDecorRoot.transform, "LeftDiamond", 16f, -17f);
                CreateAggressiveDiamond(aggressiveDecorRoot.transform, "RightDiamond", 398f, -17f);
                aggressiveDecorRoot.SetActive(false);
                autoLootTitle = CreateText("AutoLootHeader", root.transform, 26, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                SetRect(autoLootTitle.rectTransform, 22f, -31f, 350f, 36f);
                autoLootTitle.fontStyle = FontStyle.Bold;
                autoLootTitle.text = DTIOLocalization.Get("dtioTacticalAutoLootTitle");
                autoLootSub = CreateText("AutoLootSub", root.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(autoLootSub.rectTransform, 22f, -14f, 330f, 18f);
                autoLootSub.text = DTIOLocalization.Get("dtioTacticalAutoLootSubtitle");
                autoLootHeaderRail = CreateRail(root.transform, "AutoLootHeaderRail", 22f, -61f, 370f, 1f,
                    new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.26f))
                    .GetComponent<Image>();
                // overviewContent is stretched over root and holds every overview widget. Widgets
                // parented to root directly, such as the drawer trigger and rule drawer, are
                // outside it.
                overviewContent = CreateRect("AutoLootOverview", root.transform);
                Stretch(overviewContent.GetComponent<RectTransform>());
                editingTarget = CreateText("EditingTarget", overviewContent.transform, 10, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(editingTarget.rectTransform, 170f, -70f, 216f, 31f);
                editingTarget.fontSize = 14;
                editingTarget.fontStyle = FontStyle.Bold;
                // Best fit shrinks the editing-target text from 14 down to 10 points so long names
                // stay on one line in the 216 px box.
                ConfigureSingleLineBestFit(editingTarget, 10, 14);
                // If the scan-ring sprite is missing, the plain ring sprite is used instead.
                protocolRing = CreateImage("ProtocolDial18M", overviewContent.transform,
                    scanRingSprite != null ? scanRingSprite : ringSprite,
                    new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.52f));
                ringRect = protocolRing.rectTransform;
                // The ring, sweep, contacts and pulse all share the same centre (22, -82) and 132
                // px size, so they stack as layers of one dial, drawn in creation order.
                SetCenteredRect(ringRect, 22f, -82f, 132f, 132f);

                protocolRadarSweep = CreateImage("ProtocolRadarSweep", overviewContent.transform, radarSweepSprite,
                    new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.40f));
                SetCenteredRect(protocolRadarSweep.rectTransform, 22f, -82f, 132f, 132f);
                // The sweep and contacts images start disabled, while the pulse starts enabled
                // only if its sprite exists.
                protocolRadarSweep.enabled = false;
                protocolRadarSweepRect = protocolRadarSweep.rectTransform;

                protocolRadarContacts = CreateImage("ProtocolRadarContacts", overviewContent.transform,
                    radarContactsSprite, DTIOTacticalPanelTheme.Cyan);
                SetCenteredRect(protocolRadarContacts.rectTransform, 22f, -82f, 132f, 132f);
                protocolRadarContacts.enabled = false;

                protocolRadarPulse = CreateImage("ProtocolRadarPulse", overviewContent.transform, radarPulseSprite,
                    new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.34f));
                SetCenteredRect(protocolRadarPulse.rectTransform, 22f, -82f, 132f, 132f);
                protocolRadarPulse.enabled = radarPulseSprite != null;
                protocolRadarPulseRect = protocolRadarPulse.rectTransform;
                // The radius readout sits over the dial. 40 + 96/2 = 88, which is the ring's
                // horizontal centre if SetCenteredRect's x is the left edge of the 132 px ring.
                radius = CreateText("Radius", overviewContent.transform, 22, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleCenter);
                SetRect(radius.rectTransform, 40f, -121f, 96f, 48f);
                radius.fontStyle = FontStyle.Bold;
                // The protocol toggle, the strategy track and the strategy info drawer live under
                // their own stretched container. This lets the whole group be hidden together
                // without touching the dial or counters.
                protocolControlsRoot = CreateRect("AutoLootProtocolControls", overviewContent.transform);
                Stretch(protocolControlsRoot.GetComponent<RectTransform>());
                Text protocolKey = CreateText("ProtocolKey", protocolControlsRoot.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(protocolKey.rectTransform, 170f, -104f, 190f, 22f);
                protocolKey.text = DTIOLocalization.Get("dtioTacticalProtocolStateLabel");
                protocolState = CreateText("ProtocolState", protocolControlsRoot.transform, 18, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(protocolState.rectTransform, 170f, -130f, 118f, 30f);
                protocolState.fontSize = 15;
                protocolState.fontStyle = FontStyle.Bold;
                protocolToggleVisual = CreateImage("ProtocolToggleVisual", protocolControlsRoot.transform,
                    protocolOffSprite, Color.white);
                protocolToggleVisual.preserveAspect = false;
                SetRect(protocolToggleVisual.rectTransform, 300f, -128f, 74f, 34f);
                // The knob is a child of the toggle visual, so it moves with it. It is created at
                // the left (off) position, 4 px in, in the Dim colour.
                GameObject protocolKnob = CreatePanel("ProtocolToggleKnob", protocolToggleVisual.transform,
                    4f, -7f, 20f, 20f, DTIOTacticalPanelTheme.Dim);
                protocolToggleKnob = protocolKnob.GetComponent<RectTransform>();
                protocolToggleKnobImage = protocolKnob.GetComponent<Image>();
                // The click area (102×58) is larger than the 74×34 visual so the toggle is easy to
                // hit. The button's own cue is None because the handler picks the sound itself.
                protocolToggleButton = CreateTransparentButton("ProtocolToggle", protocolControlsRoot.transform,
                    286f, -113f, 102f, 58f, delegate
                    {
                        // The cue reflects the state being left: a target above 0.5 means the
                        // protocol is currently on, so ToggleOff plays, then the controller flips
                        // it.
                        DTIOUISoundRuntime.Play(protocolToggleTarget > 0.5f ? DTIOUISoundCue.ToggleOff : DTIOUISoundCue.ToggleOn);
                        DTIOOperationPanelSessionController.ToggleTacticalAutoLootProtocol();
                    }, DTIOUISoundCue.None);
                Text strategyKey = CreateText("LootStrategyKey", protocolControlsRoot.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(strategyKey.rectTransform, 170f, -169f, 82f, 36f);
                strategyKey.text = DTIOLocalization.Get("dtioTacticalLootStrategyLabel");
                // The track is 136 px wide, enough for three 44 px mode cells plus margins. The
                // knob starts at x=3, under mode 0.
                GameObject strategyTrackObject = CreatePanel("LootStrategyTrack", protocolControlsRoot.transform,
                    252f, -168f, 136f, 38f, DTIOTacticalPanelTheme.Well);
                strategyToggleKnobImage = CreateImage("LootStrategyKnob", strategyTrackObject.transform,
                    buttonActiveSprite, DTIOTacticalPanelTheme.ButtonSelected);
                strategyToggleKnobImage.type = buttonActiveSprite != null ? Image.Type.Sliced : Image.Type.Simple;
                strategyToggleKnob = strategyToggleKnobImage.rectTransform;
                SetRect(strategyToggleKnob, 3f, -3f, 43f, 32f);
                // Key order must match the mode enum: index 0 is conservative, 1 is invasive and 2
                // is spoils.
                string[] modeKeys =
                {
                    "dtioTacticalLootModeConservativeShort",
                    "dtioTacticalLootModeInvasiveShort",
                    "dtioTacticalLootModeSpoilsShort"
                };
                for (int modeIndex = 0; modeIndex < strategyModeButtons.Length; modeIndex++)
                {
                    // The loop variable is copied so each delegate keeps its own index instead of
                    // sharing the loop counter.
                    int captured = modeIndex;
                    DTIODroneAutoLootMode capturedMode = (DTIODroneAutoLootMode)(byte)captured;
                    strategyModeLabels[modeIndex] = CreateText("LootStrategyLabel" + modeIndex.ToString(),
                        strategyTrackObject.transform, 8, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleCenter);
                    // Cells step by 44 px: mode 2's label starts at 2 + 2×44 = 90 and ends at 134,
                    // inside the 136 px track. The buttons start 1 px further left and are 4 px
                    // taller, to cover the gaps between cells.
                    SetRect(strategyModeLabels[modeIndex].rectTransform, 2f + modeIndex * 44f,
                        -3f, 44f, 32f);
                    strategyModeLabels[modeIndex].text = DTIOLocalization.Get(modeKeys[modeIndex]);
                    strategyModeButtons[modeIndex] = CreateTransparentButton("LootStrategyMode" + modeIndex.ToString(),
                        strategyTrackObject.transform, 1f + modeIndex * 44f,
                        -1f, 44f, 36f, delegate
                        {
                            // The explanation drawer is shown before the mode change is sent, so
                            // it opens even when the chosen mode is already active.
                            DTIOUISoundRuntime.Play(DTIOUISoundCue.ToggleOn);
                            ShowStrategyExplanation();
                            DTIOOperationPanelSessionController.SetTacticalAutoLootMode(capturedMode);
                        }, DTIOUISoundCue.None);
                }
                // The explanation drawer is built fully transparent, with raycasts and interaction
                // off. It exists in the layout but cannot be seen or clicked until its CanvasGroup
                // is raised.
                strategyInfoRoot = CreatePanel("LootStrategyInfoDrawer", protocolControlsRoot.transform,
                    22f, -218f, 370f, 58f, DTIOTacticalPanelTheme.Drawer);
                strategyInfoRect = strategyInfoRoot.GetComponent<RectTransform>();
                strategyInfoGroup = strategyInfoRoot.AddComponent<CanvasGroup>();
                strategyInfoGroup.alpha = 0f;
                strategyInfoGroup.blocksRaycasts = false;
                strategyInfoGroup.interactable = false;
                CreateRail(strategyInfoRoot.transform, "LootStrategyInfoRail", 0f, 0f, 3f, 58f, DTIOTacticalPanelTheme.Cyan);
                strategyInfoText = CreateText("LootStrategyInfoText", strategyInfoRoot.transform, 9, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                SetRect(strategyInfoText.rectTransform, 12f, -5f, 346f, 48f);
                strategyInfoText.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Text wraps inside the 346 px width, and anything past the 48 px height is cut
                // off rather than spilling outside the drawer.
                strategyInfoText.verticalOverflow = VerticalWrapMode.Truncate;

                // The lock panel spans x 158 to 392, overlapping the protocol controls that start
                // at x 170. It has its own red frame (left, top, bottom and right rails) and
                // starts inactive.
                aggressiveLockRoot = CreatePanel("AggressiveCollectionLock", overviewContent.transform,
                    158f, -82f, 234f, 132f,
                    new Color(0.13f, 0.014f, 0.02f, 0.94f));
                CreateRail(aggressiveLockRoot.transform, "LeftRail", 0f, 0f, 3f, 132f,
                    new Color(DTIOTacticalPanelTheme.Red.r, DTIOTacticalPanelTheme.Red.g, DTIOTacticalPanelTheme.Red.b, 0.58f));
                CreateRail(aggressiveLockRoot.transform, "TopRail", 0f, 0f, 234f, 2f,
                    new Color(DTIOTacticalPanelTheme.Red.r, DTIOTacticalPanelTheme.Red.g, DTIOTacticalPanelTheme.Red.b, 0.58f));
                CreateRail(aggressiveLockRoot.transform, "BottomRail", 0f, -130f, 234f, 2f,
                    new Color(DTIOTacticalPanelTheme.Red.r, DTIOTacticalPanelTheme.Red.g, DTIOTacticalPanelTheme.Red.b, 0.28f));
                CreateRail(aggressiveLockRoot.transform, "RightRail", 231f, 0f, 3f, 132f,
                    new Color(DTIOTacticalPanelTheme.Red.r, DTIOTacticalPanelTheme.Red.g, DTIOTacticalPanelTheme.Red.b, 0.58f));
                Text aggressiveTitle = CreateText("AggressiveCollectionLockTitle", aggressiveLockRoot.transform,
                    10, DTIOTacticalPanelTheme.Red, TextAnchor.MiddleLeft);
                SetRect(aggressiveTitle.rectTransform, 16f, -14f, 202f, 24f);
                aggressiveTitle.fontStyle = FontStyle.Bold;
                ConfigureSingleLineBestFit(aggressiveTitle, 8, 10);
                aggressiveTitle.text = DTIOLocalization.Get("dtioTacticalAggressiveLockTitle");
                aggressiveLockState = CreateText("AggressiveCollectionLockState", aggressiveLockRoot.transform,
                    12, DTIOTacticalPanelTheme.Text, TextAnchor.UpperLeft);
                // The state text box uses FooterHeight as its height, wraps horizontally and
                // truncates vertically, so long states are clipped at the panel bottom.
                SetRect(aggressiveLockState.rectTransform, 16f, -45f, 202f, FooterHeight);
                aggressiveLockState.fontStyle = FontStyle.Bold;
                aggressiveLockState.horizontalOverflow = HorizontalWrapMode.Wrap;
                aggressiveLockState.verticalOverflow = VerticalWrapMode.Truncate;
                CreateRail(aggressiveLockRoot.transform, "DataRail", 16f, -118f, 202f, 1f,
                    new Color(DTIOTacticalPanelTheme.Red.r, DTIOTacticalPanelTheme.Red.g, DTIOTacticalPanelTheme.Red.b, 0.20f));
                aggressiveLockRoot.SetActive(false);
                // Three counters sit on one row at x 22, 140 and 258 (118 px apart). The two
                // target counts are coloured green and the blocked count red, matching the route
                // legend below.
                categoryTargetCount = CreateSummaryCell(overviewContent.transform, "CategoryTargetSummary",
                    DTIOLocalization.Get("dtioTacticalCategoryTargetSummary"), 22f, -286f);
                itemTargetCount = CreateSummaryCell(overviewContent.transform, "ItemTargetSummary",
                    DTIOLocalization.Get("dtioTacticalItemTargetSummary"), 140f, -286f);
                blockedItemCount = CreateSummaryCell(overviewContent.transform, "BlockedItemSummary",
                    DTIOLocalization.Get("dtioTacticalBlockedItemSummary"), 258f, -286f);
                categoryTargetCount.color = DTIOTacticalPanelTheme.Green;
                itemTargetCount.color = DTIOTacticalPanelTheme.Green;
                blockedItemCount.color = DTIOTacticalPanelTheme.Red;

                Text bufferKey = CreateText("BufferKey", overviewContent.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(bufferKey.rectTransform, 22f, -374f, 160f, 22f);
                bufferKey.text = DTIOLocalization.Get("dtioTacticalSharedBufferLabel");
                buffer = CreateText("Buffer", overviewContent.transform, 16,
                    DTIOTacticalPanelTheme.Text, TextAnchor.MiddleRight);
                SetRect(buffer.rectTransform, 196f, -370f, 186f, 28f);
                // The buffer gauge spans the full 370 px content width under the numeric readout.
                bufferFill = CreateProgress(overviewContent.transform, "SharedBuffer", 22f, -405f, 370f, DTIOTacticalPanelTheme.Cyan);
                ruleState = CreateText("RuleState", overviewContent.transform, 15, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                SetRect(ruleState.rectTransform, 22f, -430f, 370f, 28f);
                ruleSummary = CreateText("RuleSummary", overviewContent.transform, 12, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperLeft);
                SetRect(ruleSummary.rectTransform, 22f, -460f, 370f, 36f);
                ruleSummary.horizontalOverflow = HorizontalWrapMode.Wrap;

                Text routeHeader = CreateText("RuleRouteHeader", overviewContent.transform, 11, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                SetRect(routeHeader.rectTransform, 22f, -500f, 180f, 20f);
                routeHeader.fontStyle = FontStyle.Bold;
                routeHeader.text = DTIOLocalization.Get("dtioTacticalRuleRouteHeader");
                // The green and red 7 px squares form a legend for the route markers, whose
                // default colour is green.
                CreatePanel("TargetLegendMarker", overviewContent.transform, 210f, -506f, 7f, 7f, DTIOTacticalPanelTheme.Green);
                Text targetLegend = CreateText("TargetLegend", overviewContent.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(targetLegend.rectTransform, 222f, -500f, 70f, 20f);
                targetLegend.text = DTIOLocalization.Get("dtioTacticalRuleTargetLabel");
                CreatePanel("BlockLegendMarker", overviewContent.transform, 292f, -506f, 7f, 7f, DTIOTacticalPanelTheme.Red);
                Text blockLegend = CreateText("BlockLegend", overviewContent.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(blockLegend.rectTransform, 304f, -500f, 80f, 20f);
                blockLegend.text = DTIOLocalization.Get("dtioTacticalRuleBlockedLabel");

                GameObject routeList = CreatePanel("RuleRouteList", overviewContent.transform, 22f, -527f, 370f, 134f, new Color(0.006f, 0.028f, 0.033f, 0.88f));
                for (int routeIndex = 0; routeIndex < ruleRouteLabels.Length; routeIndex++)
                {
                    // Odd rows (1, 3, 5) get a faint background stripe, giving alternating
                    // shading.
                    if ((routeIndex & 1) == 1)
                    {
                        CreatePanel("RuleRouteStripe" + routeIndex.ToString(), routeList.transform, 0f, -3f - routeIndex * 22f, 370f, 21f,
                            new Color(0.030f, 0.100f, 0.110f, 0.24f));
                    }
                    // A null sprite makes each marker a plain coloured square. Row i's marker top
                    // is at -11 - 22i and its label top at -5 - 22i; for example, row 5 is at -121
                    // and -115.
                    ruleRouteMarkers[routeIndex] = CreateImage("RuleRouteMarker" + routeIndex.ToString(), routeList.transform, null, DTIOTacticalPanelTheme.Green);
                    SetRect(ruleRouteMarkers[routeIndex].rectTransform, 11f, -11f - routeIndex * 22f, 8f, 8f);
                    ruleRouteLabels[routeIndex] = CreateText("RuleRouteLabel" + routeIndex.ToString(), routeList.transform, 10, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                    SetRect(ruleRouteLabels[routeIndex].rectTransform, 29f, -5f - routeIndex * 22f, 330f, 18f);
                    ruleRouteLabels[routeIndex].horizontalOverflow = HorizontalWrapMode.Wrap;
                }

                // The trigger is parented to root, not overviewContent, so it stays in place
                // whatever happens to the overview group. The controller method is passed directly
                // as the click handler.
                Button drawer = CreateButton("RuleDrawerTrigger", root.transform, DTIOLocalization.Get("dtioTacticalRuleMatrix"),
                    22f, -682f, 370f, 46f, DTIOOperationPanelSessionController.ToggleTacticalAutoLootDrawer, DTIOUISoundCue.Select);
                drawerButtonLabel = drawer.GetComponentInChildren<Text>();
                ruleButtonRect = drawer.GetComponent<RectTransform>();
                ruleButtonImage = drawer.GetComponent<Image>();

                // The drawer covers y -136 to -746 and x 14 to 400, which overlays most of the
                // overview. It starts fully transparent and without raycasts, so clicks pass
                // through to the overview until it is revealed.
                GameObject drawerRoot = CreatePanel("RuleEditorDrawer", root.transform, 14f, -136f, 386f, 610f, DTIOTacticalPanelTheme.Drawer);
                Image drawerBackground = drawerRoot.GetComponent<Image>();
                drawerBackground.sprite = drawerSprite;
                drawerBackground.type = drawerSprite != null ? Image.Type.Sliced : Image.Type.Simple;
                drawerBackground.color = drawerSprite != null ? Color.white : DTIOTacticalPanelTheme.Drawer;
                ruleDrawerRect = drawerRoot.GetComponent<RectTransform>();
                ruleDrawerGroup = drawerRoot.AddComponent<CanvasGroup>();
                ruleDrawerGroup.alpha = 0f;
                ruleDrawerGroup.blocksRaycasts = false;
                drawerState = CreateText("DrawerState", drawerRoot.transform, 14, DTIOTacticalPanelTheme.Magenta, TextAnchor.MiddleLeft);
                SetRect(drawerState.rectTransform, 16f, -8f, 354f, 24f);
                drawerSummary = CreateText("DrawerSummary", drawerRoot.transform, 12, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperLeft);
                SetRect(drawerSummary.rectTransform, 16f, -31f, 354f, 34f);
                drawerSummary.horizontalOverflow = HorizontalWrapMode.Wrap;

                // Grid position comes from the index: column = i % 2 and row = i / 2. For example,
                // slot 5 is column 1, row 2, placed at x 196 and y -142. The "—" caption stays
                // until the slot is filled in.
                for (int categoryIndex = 0; categoryIndex < categoryButtons.Length; categoryIndex++)
                {
                    int captured = categoryIndex;
                    int column = categoryIndex % 2;
                    int row = categoryIndex / 2;
                    categoryButtons[categoryIndex] = CreateButton("RuleCategory" + categoryIndex.ToString(), drawerRoot.transform,
                        "—", 16f + column * 180f, -74f - row * 34f,
                        170f, 29f, delegate
                        {
                            // Slots beyond the runtime's category count send an empty token
                            // instead of calling GetCategoryToken with an out-of-range index.
                            DTIOOperationPanelSessionController.ToggleTacticalAutoLootCategory(
                                captured < DTIODroneAutoLootRuntime.GetCategoryCount()
                                    ? DTIODroneAutoLootRuntime.GetCategoryToken(captured) : string.Empty);
                        }, DTIOUISoundCue.Select);
                    categoryImages[categoryIndex] = categoryButtons[categoryIndex].GetComponent<Image>();
                    categoryRects[categoryIndex] = categoryButtons[categoryIndex].GetComponent<RectTransform>();
                    categoryLabels[categoryIndex] = categoryButtons[categoryIndex].GetComponentInChildren<Text>();
                    categoryLabels[categoryIndex].fontSize = 10;
                    // The selection layer is a cyan overlay at zero alpha, stretched over the
                    // button and moved to first sibling so it draws beneath the label.
                    categoryStateLayers[categoryIndex] = CreateImage("SelectionLayer", categoryButtons[categoryIndex].transform, null,
                        new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0f));
                    Stretch(categoryStateLayers[categoryIndex].rectTransform);
                    categoryStateLayers[categoryIndex].transform.SetAsFirstSibling();
                    // The 2 px underline sits near the bottom of the 29 px button. With its pivot
                    // on the left edge and x scale 0 it is collapsed, and it grows rightward when
                    // scaled up.
                    GameObject indicatorObject = CreatePanel("SelectionIndicator", categoryButtons[categoryIndex].transform,
                        8f, -27f, 154f,
                        2f, DTIOTacticalPanelTheme.Cyan);
                    categoryIndicators[categoryIndex] = indicatorObject.GetComponent<RectTransform>();
                    categoryIndicators[categoryIndex].pivot = new Vector2(0f, 0.5f);
                    categoryIndicators[categoryIndex].localScale = new Vector3(0f, 1f, 1f);
                }
                // Each edit of the field is forwarded to the controller's search handler.
                searchInput = CreateInputField("RuleSearch", drawerRoot.transform, DTIOLocalization.Get("dtioTacticalSearchPlaceholder"),
                    16f, -214f, 230f, 32f, DTIOOperationPanelSessionController.SearchTacticalAutoLoot);
                AddInputIcon(searchInput, searchIconSprite);
                // The default-behaviour button is created with an empty caption; its label
                // reference is kept so the text can be set elsewhere.
                defaultButton = CreateButton("DefaultBehavior", drawerRoot.transform, "",
                    252f, -214f, 118f, 32f,
                    delegate { DTIOOperationPanelSessionController.ToggleTacticalAutoLootDefault(); }, DTIOUISoundCue.Select);
                defaultButtonLabel = defaultButton.GetComponentInChildren<Text>();
                defaultButtonLabel.fontSize = 10;

                GameObject resultsViewport = CreatePanel("RuleSearchResultsViewport", drawerRoot.transform,
                    16f, -252f, 354f, 250f, DTIOTacticalPanelTheme.Well);
                // The mask clips the scrolling rows to the 250 px viewport. showMaskGraphic false
                // keeps the mask from drawing its own image.
                resultsViewport.AddComponent<Mask>().showMaskGraphic = false;
                GameObject resultsContent = CreateRect("RuleSearchResultsContent", resultsViewport.transform);
                RectTransform resultsContentRect = resultsContent.GetComponent<RectTransform>();
                // The content is pinned to the viewport's top and stretched horizontally. Its
                // height fits all rows: 24 × 38 + 8 = 920 px. The last row spans -878 to -910.
                resultsContentRect.anchorMin = new Vector2(0f, 1f);
                resultsContentRect.anchorMax = new Vector2(1f, 1f);
                resultsContentRect.pivot = new Vector2(0.5f, 1f);
                resultsContentRect.anchoredPosition = Vector2.zero;
                resultsContentRect.sizeDelta = new Vector2(0f, searchResultLabels.Length * 38f + 8f);
                searchResultsScroll = resultsViewport.AddComponent<ScrollRect>();
                searchResultsScroll.content = resultsContentRect;
                searchResultsScroll.viewport = resultsViewport.GetComponent<RectTransform>();
                searchResultsScroll.horizontal = false;
                searchResultsScroll.vertical = true;
                // Clamped scrolling stops at the content edges with no elastic overshoot, and only
                // vertical scrolling is enabled.
                searchResultsScroll.movementType = ScrollRect.MovementType.Clamped;
                searchResultsScroll.scrollSensitivity = ScrollSensitivity;
                for (int resultIndex = 0; resultIndex < searchResultLabels.Length; resultIndex++)
                {
                    int captured = resultIndex;
                    searchResultLabels[resultIndex] = CreateText("SearchResult" + resultIndex.ToString(), resultsContent.transform,
                        11, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                    SetRect(searchResultLabels[resultIndex].rectTransform, 8f, -4f - resultIndex * 38f, 178f, 32f);
                    includeButtons[resultIndex] = CreateButton("IncludeResult" + resultIndex.ToString(), resultsContent.transform,
                        DTIOLocalization.Get("dtioTacticalIncludeShort"),
                        IdentityCenterX,
                        -4f - resultIndex * 38f, 72f,
                        32f, delegate {
                            // Include sends false and Blacklist sends true as the second argument
                            // for the same item. Rows whose item slot is null or empty ignore
                            // clicks.
                            if (!string.IsNullOrEmpty(searchResultItems[captured]))
                            {
                                DTIOOperationPanelSessionController.ToggleTacticalAutoLootItem(
                                    searchResultItems[captured], false);
                            }
                        }, DTIOUISoundCue.Select);
                    blacklistButtons[resultIndex] = CreateButton("BlacklistResult" + resultIndex.ToString(), resultsContent.transform,
                        DTIOLocalization.Get("dtioTacticalBlacklistShort"),
                        272f,
                        -4f - resultIndex * 38f, 74f,
                        32f, delegate {
                            if (!string.IsNullOrEmpty(searchResultItems[captured]))
                            {
                                DTIOOperationPanelSessionController.ToggleTacticalAutoLootItem(
                                    searchResultItems[captured], true);
                            }
                        }, DTIOUISoundCue.Select);
                }
                // The drawer footer stacks the exact-match summary, a feedback line and the apply
                // button. The button ends at -602, inside the drawer's 610 px height.
                exactSummary = CreateText("ExactSummary", drawerRoot.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperLeft);
                SetRect(exactSummary.rectTransform, 16f, -508f, 354f, 31f);
                exactSummary.horizontalOverflow = HorizontalWrapMode.Wrap;
                ruleFeedback = CreateText("RuleFeedback", drawerRoot.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(ruleFeedback.rectTransform, 16f, -542f, 354f, 20f);
                // Applying rules is a separate step: category, default and item toggles above go
                // to the controller individually, and this button calls its apply handler with the
                // RulesApply cue.
                applyRulesButton = CreateButton("ApplyRules", drawerRoot.transform, DTIOLocalization.Get("dtioTacticalApplyRules"),
                    16f, -570f, 354f, 32f, DTIOOperationPanelSessionController.ApplyTacticalAutoLootRules, DTIOUISoundCue.RulesApply);
            }
        }
    }
}
