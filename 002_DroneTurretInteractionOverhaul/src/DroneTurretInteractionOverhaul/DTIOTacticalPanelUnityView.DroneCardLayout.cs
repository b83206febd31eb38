/*
 * Builds every Unity UI object for one drone card in the tactical panel and wires each control to
 * DTIOOperationPanelSessionController. A single constructor lays out, top to bottom, a header, a
 * radar identity cluster, metric bars and combat policy buttons. Below those come service buttons
 * and one shared service drawer holding three pages: reload, maintenance and modules. An avatar
 * identity editor and a damage recovery overlay are built on top and start hidden. Per-row data
 * such as ammo names, battery sources and module slots sits in fixed parallel arrays that click
 * handlers read at click time. Every handler first checks entityId, which this constructor never
 * assigns, so the card stays inert until it holds a non-negative id.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    public static partial class DTIOTacticalPanelUnityView
    {
        private sealed partial class DroneCardView
        {
            /// <summary>
            /// Six avatar choices. The build loop is bounded by avatarButtons.Length and writes the
            /// same index into the image, icon and label arrays, so those three must be at least as
            /// long.
            /// </summary>
            private readonly Button[] avatarButtons = new Button[6];
            private readonly Image[] avatarButtonImages = new Image[6];
            private readonly Image[] avatarButtonIcons = new Image[6];
            private readonly Text[] avatarButtonLabels = new Text[6];
            /// <summary>
            /// Eight avatar color swatches. The build loop indexes IdentityPalette with the same
            /// index, so the palette needs at least eight entries.
            /// </summary>
            private readonly Button[] avatarColorButtons = new Button[8];
            private readonly Image[] avatarColorButtonImages = new Image[8];
            /// <summary>
            /// Eight name color swatches, built the same way as the avatar colors and also reading
            /// IdentityPalette by index.
            /// </summary>
            private readonly Button[] nameColorButtons = new Button[8];
            private readonly Image[] nameColorButtonImages = new Image[8];
            /// <summary>
            /// Three combat policy buttons. The build loop is hard-coded to 3 and pairs each index
            /// with three localized labels and three policy values, so all of these must keep the
            /// same length and order.
            /// </summary>
            private readonly Button[] policyButtons = new Button[3];
            private readonly Image[] policyImages = new Image[3];
            private readonly Text[] policyLabels = new Text[3];
            /// <summary>
            /// Keeps each policy button's localized label as a plain string, separate from the Text
            /// component that shows it.
            /// </summary>
            private readonly string[] policyBaseLabels = new string[3];
            /// <summary>
            /// Four ammo rows. Each row has a name button, a stored-count text and a priority
            /// button, all sharing one index.
            /// </summary>
            private readonly Button[] ammoOptionButtons = new Button[4];
            private readonly Text[] ammoOptionLabels = new Text[4];
            private readonly Text[] ammoOptionCounts = new Text[4];
            private readonly Button[] ammoPriorityButtons = new Button[4];
            private readonly Text[] ammoPriorityLabels = new Text[4];
            /// <summary>
            /// Ammo name per row, read inside the click handlers when a row is pressed. A null or
            /// empty name makes both of that row's buttons do nothing.
            /// </summary>
            private readonly string[] ammoOptionNames = new string[4];
            /// <summary>
            /// Three power core slots, each with a button, a label and an energy fill bar below it.
            /// </summary>
            private readonly Button[] powerCoreButtons = new Button[3];
            private readonly Text[] powerCoreLabels = new Text[3];
            private readonly RectTransform[] powerCoreFills = new RectTransform[3];
            /// <summary>
            /// Four battery source buttons laid out as a 2x2 grid.
            /// </summary>
            private readonly Button[] batteryOptionButtons = new Button[4];
            private readonly Text[] batteryOptionLabels = new Text[4];
            /// <summary>
            /// Together with the slot, item type and seed arrays, these hold the four values passed
            /// to SelectTacticalBattery for each option, read by index at click time.
            /// </summary>
            private readonly int[] batterySourceKinds = new int[4];
            private readonly int[] batterySourceSlots = new int[4];
            private readonly int[] batteryItemTypes = new int[4];
            private readonly ushort[] batterySeeds = new ushort[4];
            /// <summary>
            /// Eight installed module slots. Their count also sets the scroll content height: 8 *
            /// 38 + 8 = 312.
            /// </summary>
            private readonly Button[] moduleSlotButtons = new Button[8];
            private readonly Text[] moduleSlotLabels = new Text[8];
            private readonly string[] moduleSlotNames = new string[8];
            /// <summary>
            /// Name and quality per installed slot, sent with the slot index when a slot is
            /// clicked.
            /// </summary>
            private readonly int[] moduleSlotQualities = new int[8];
            /// <summary>
            /// Module option rows are growable lists rather than fixed arrays. The constructor asks
            /// EnsureModuleOptionCapacity for 8 once the scroll area exists.
            /// </summary>
            private readonly List<Button> moduleOptionButtons = new List<Button>();
            private readonly List<Text> moduleOptionLabels = new List<Text>();
            private readonly List<string> moduleOptionNames = new List<string>();
            private readonly List<int> moduleOptionQualities = new List<int>();
            /// <summary>
            /// -1 means no drone is bound. Every handler built below returns or does nothing while
            /// entityId is negative.
            /// </summary>
            private int entityId = -1;
            private string renderedName = string.Empty;
            /// <summary>
            /// Color values written as six-digit hex literals. The editor draft values start equal
            /// to the rendered ones.
            /// </summary>
            private int renderedAvatarColorRgb = 0xd9f7ff;
            private int renderedNameColorRgb = 0xe6f7ff;
            private int identityDraftAvatarColorRgb = 0xd9f7ff;
            private int identityDraftNameColorRgb = 0xe6f7ff;
            /// <summary>
            /// Starts as white.
            /// </summary>
            private Color identityTint = Color.white;
            private string selectedAmmoName = string.Empty;
            /// <summary>
            /// Starts empty and is not read by this constructor.
            /// </summary>
            private string lastDrawerLogSignature = string.Empty;
            /// <summary>
            /// Default animation parameters for the identity cluster (ring, sweep, pulse, alpha,
            /// color). The constructor leaves them at these values.
            /// </summary>
            private float visualStateRingSpeed = 7f;
            private float visualStateSweepSpeed = 90f;
            private float visualStatePulseSpeed = 0.70f;
            private float visualStateAlpha = 1f;
            private Color visualStateColor = DTIOTacticalPanelTheme.Cyan;

            /// <summary>
            /// Creates the whole card under parent at (x, y). Child order matters: later siblings
            /// draw over earlier ones, so the overlays built near the end sit above the regular
            /// card content.
            /// </summary>
            internal DroneCardView(int indexValue, Transform parent, float x, float y)
            {
                // The card index is also appended to the root object name, e.g. index 2 gives
                // "DroneCard2".
                index = indexValue;
                root = CreatePanel("DroneCard" + indexValue, parent, x, y, CardWidth, CardHeight, DTIOTacticalPanelTheme.Card);
                // The CanvasGroup and the saved starting x give the card a fade handle and a
                // horizontal reference position for later use.
                entryGroup = root.AddComponent<CanvasGroup>();
                entryBaseX = x;
                surface = root.GetComponent<Image>();
                // With a card sprite, the image is sliced and tinted white, so the sprite shows in
                // its own colors. Without one, it falls back to a simple fill in the theme card
                // color.
                surface.sprite = cardSprite;
                surface.type = cardSprite != null ? Image.Type.Sliced : Image.Type.Simple;
                surface.color = cardSprite != null ? Color.white : DTIOTacticalPanelTheme.Card;
                surface.fillCenter = true;
                // A thin cyan rail, 4 px tall, across the full card width.
                focusRail = CreateRail(root.transform, "FocusRail", 0f, 0f, CardWidth, 4f, DTIOTacticalPanelTheme.Cyan).GetComponent<Image>();
                // A transparent button covering the whole card that focuses the drone when the
                // background is clicked.
                CreateTransparentButton("FocusTarget", root.transform, 0f, 0f, CardWidth, CardHeight, delegate
                {
                    // Does nothing until the card is bound to a drone.
                    if (entityId >= 0) DTIOOperationPanelSessionController.FocusTacticalDrone(entityId);
                }, DTIOUISoundCue.Select).transform.SetAsFirstSibling();
                name = CreateText("DroneName", root.transform, 20, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                SetRect(name.rectTransform, 22f, -10f, 286f, 31f);
                // The identity button opens the rename editor. Its label is empty because it shows
                // an edit icon instead.
                renameButton = CreateButton("AvatarIdentity", root.transform, string.Empty, 315f, -11f, 83f, 38f, OpenRename, DTIOUISoundCue.Select);
                // Uses the edit icon sprite when loaded. Otherwise it draws a pencil glyph so the
                // button is never blank.
                if (avatarEditIconSprite != null) AddCenteredButtonIcon(renameButton, avatarEditIconSprite);
                else AddPencilGlyph(renameButton);
                status = CreateText("Status", root.transform, 12, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(status.rectTransform, 22f, -38f, 270f, 24f);

                // Radar identity cluster: one calm sweep and one weapon-state accent.
                GameObject well = CreatePanel("IdentityWell", root.transform, 18f, -69f, 385.33f, 171f, DTIOTacticalPanelTheme.Well);
                // The well is stored so the whole identity cluster can be addressed as one object.
                identityWell = well;
                // Sprite fallback chain: radar ring first, then scan ring, then the plain ring.
                // The image is drawn at 45% alpha of the theme cyan.
                Image identityRing = CreateImage("IdentityRing", well.transform, radarRingSprite != null ? radarRingSprite : (scanRingSprite != null ? scanRingSprite : ringSprite), new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.45f));
                // Every radar layer is centered on IdentityCenterX/IdentityCenterY: ring, sweep,
                // contacts and pulse at 132 px, the state overlay at 144 and the drone icon at 72.
                // They stack in creation order.
                SetCenterRect(identityRing.rectTransform, IdentityCenterX, IdentityCenterY, 132f, 132f);
                radarRingRect = identityRing.rectTransform;
                Image radarSweep = CreateImage("IdentityRadarSweep", well.transform, radarSweepSprite, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.54f));
                SetCenterRect(radarSweep.rectTransform, IdentityCenterX, IdentityCenterY, 132f, 132f);
                // The sweep image is always created, so radarSweepRect exists, but it only renders
                // when its sprite loaded. The contacts and pulse layers follow the same pattern.
                radarSweep.enabled = radarSweepSprite != null;
                radarSweepRect = radarSweep.rectTransform;
                radarContacts = CreateImage("IdentityRadarContacts", well.transform, radarContactsSprite, DTIOTacticalPanelTheme.Cyan);
                SetCenterRect(radarContacts.rectTransform, IdentityCenterX, IdentityCenterY, 132f, 132f);
                radarContacts.enabled = radarContactsSprite != null;
                radarPulse = CreateImage("IdentityRadarPulse", well.transform,
                    radarPulseSprite, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g,
                    DTIOTacticalPanelTheme.Cyan.b, 0.42f));
                SetCenterRect(radarPulse.rectTransform, IdentityCenterX, IdentityCenterY, 132f, 132f);
                radarPulse.enabled = radarPulseSprite != null;
                radarPulseRect = radarPulse.rectTransform;
                // The state overlay starts with the loaded-state sprite but disabled.
                // preserveAspect keeps non-square state art from stretching.
                stateOverlay = CreateImage("IdentityStateOverlay", well.transform, stateLoadedSprite, Color.white);
                SetCenterRect(stateOverlay.rectTransform, IdentityCenterX, IdentityCenterY, 144f, 144f);
                stateOverlay.preserveAspect = true;
                stateOverlay.enabled = false;
                stateOverlayRect = stateOverlay.rectTransform;
                // Created after the radar layers, so the drone icon draws on top of them.
                identityIcon = CreateImage("IdentityIcon", well.transform, droneIconSprite, Color.white);
                SetCenterRect(identityIcon.rectTransform, IdentityCenterX, IdentityCenterY, 72f, 72f);
                identityIcon.enabled = droneIconSprite != null;
                // The identity text is built with its rect but deactivated straight away.
                identity = CreateText("Identity", well.transform, 17, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleCenter);
                SetRect(identity.rectTransform, 145f, -57f, 94f, 44f);
                identity.gameObject.SetActive(false);
                // Local only and starts empty; no field keeps a reference to it after
                // construction.
                Text identityDetail = CreateText("IdentityDetail", well.transform, 12, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(identityDetail.rectTransform, 178f, -30f, 180f, 90f);
                identityDetail.text = string.Empty;
                // Two faint 1 px rails join the weapon and support projection spots to the central
                // radar.
                CreateRail(well.transform, "WeaponProjectionLink", 100f, -83f, 30f, 1f, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.28f));
                CreateRail(well.transform, "SupportProjectionLink", 255f, -83f, 30f, 1f, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.28f));
                // The projection images start with no sprite and disabled.
                // OrientProjectionVertical is applied now so a sprite assigned later inherits the
                // orientation.
                weaponProjection = CreateImage("WeaponModuleProjection", well.transform, null, DTIOTacticalPanelTheme.Cyan);
                SetCenteredRect(weaponProjection.rectTransform, 30f, -45f, 76f, 76f);
                OrientProjectionVertical(weaponProjection);
                weaponProjection.enabled = false;
                supportProjection = CreateImage("SupportModuleProjection", well.transform, null, DTIOTacticalPanelTheme.Cyan);
                SetCenteredRect(supportProjection.rectTransform, 279f, -45f, 76f, 76f);
                OrientProjectionVertical(supportProjection);
                supportProjection.enabled = false;
                // Projection captions use 8 pt text with word wrap inside a 120 x 46 box and start
                // inactive.
                weaponProjectionLabel = CreateText("WeaponProjectionLabel", well.transform, 8, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperCenter);
                SetRect(weaponProjectionLabel.rectTransform, 8f, -111f, 120f, 46f);
                weaponProjectionLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
                supportProjectionLabel = CreateText("SupportProjectionLabel", well.transform, 8, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperCenter);
                SetRect(supportProjectionLabel.rectTransform, 257f, -111f, 120f, 46f);
                supportProjectionLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
                weaponProjectionLabel.gameObject.SetActive(false);
                supportProjectionLabel.gameObject.SetActive(false);
                // Metrics form two columns at x 22 and x 220, with ENDURANCE spanning both (width
                // 376). Each progress bar sits 31 px under its metric row: HP at -246 has its bar
                // at -277, POWER at -289 has its bar at -320.
                health = CreateMetric(root.transform, "HP", 22f, -246f, 180f);
                ammo = CreateMetric(root.transform, "AMMO", 220f, -246f, 178f);
                battery = CreateMetric(root.transform, "POWER", 22f, -289f, 180f);
                cargo = CreateMetric(root.transform, "CARGO", 220f, -289f, 178f);
                endurance = CreateMetric(root.transform, "ENDURANCE", 22f, -330f, 376f);
                healthFill = CreateProgress(root.transform, "Health", 22f, -277f, 180f, DTIOTacticalPanelTheme.Red);
                ammoFill = CreateProgress(root.transform, "Ammo", 220f, -277f, 178f, DTIOTacticalPanelTheme.Cyan);
                batteryFill = CreateProgress(root.transform, "Battery", 22f, -320f, 180f, DTIOTacticalPanelTheme.Green);
                cargoFill = CreateProgress(root.transform, "Cargo", 220f, -320f, 178f, DTIOTacticalPanelTheme.Blue);
                // Header for the policy row, on the left. The feedback text shares the same line,
                // right-aligned.
                policyKey = CreateText("PolicyKey", root.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(policyKey.rectTransform, 22f, -358f, 170f, 20f);
                policyKey.text = DTIOLocalization.Get("dtioTacticalCombatPolicyHeader");
                policyFeedback = CreateText("PolicyFeedback", root.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleRight);
                SetRect(policyFeedback.rectTransform, 188f, -358f, 210f, 20f);
                // Labels and policy values must stay in the same order. Index 0 pairs the
                // Aggressive label with DTIODroneCombatPolicy.Aggressive, and so on.
                string[] policyLabelTexts = new string[] {
                    DTIOLocalization.Get("dtioTacticalPolicyAggressive"),
                    DTIOLocalization.Get("dtioTacticalPolicyNormal"),
                    DTIOLocalization.Get("dtioTacticalPolicySilent")
                };
                DTIODroneCombatPolicy[] policies = new DTIODroneCombatPolicy[]
                {
                    DTIODroneCombatPolicy.Aggressive, DTIODroneCombatPolicy.Normal, DTIODroneCombatPolicy.Silent
                };
                // Buttons sit at x = 22 + i * 126, giving 22, 148 and 274, each 120 wide with a 6
                // px gap.
                for (int policyIndex = 0; policyIndex < 3; policyIndex++)
                {
                    // A C# for-loop variable is shared across iterations. Without this copy, every
                    // handler would read the final value, 3, and index past the end of policies.
                    int capturedIndex = policyIndex;
                    Button policyButton = CreateButton("Policy" + policyIndex, root.transform, policyLabelTexts[policyIndex], 22f + policyIndex * 126f, -382f, 120f, 45f, delegate
                    {
                        // Stops before focusing or sending anything when no drone is bound.
                        if (entityId < 0) return;

                        // Selecting a policy also selects/reveals that drone.
                        DTIOOperationPanelSessionController.FocusTacticalDrone(entityId);
                        // The explanation is shown before the request goes out, so the drawer
                        // opens even if the controller rejects the policy.
                        ShowPolicyExplanation(policies[capturedIndex]);

                        DTIOOperationPanelSessionController.RequestTacticalCombatPolicy(entityId, policies[capturedIndex]);
                    }, DTIOUISoundCue.CommandSent);
                    // Stores references to the button, its Image and its child Text so the
                    // button's look can be changed later without searching the hierarchy.
                    policyButtons[policyIndex] = policyButton;
                    policyImages[policyIndex] = policyButton.GetComponent<Image>();
                    policyLabels[policyIndex] = policyButton.GetComponentInChildren<Text>();
                    policyBaseLabels[policyIndex] = policyLabelTexts[policyIndex];
                }
                // The policy explanation drawer stays active but invisible. Alpha 0,
                // non-interactable and not blocking raycasts means it neither shows nor steals
                // clicks until its group is changed.
                policyInfoRoot = CreatePanel("PolicyInfoDrawer", root.transform, 22f, -431f, 377.33f, 56f, DTIOTacticalPanelTheme.Drawer);
                policyInfoRect = policyInfoRoot.GetComponent<RectTransform>();
                policyInfoGroup = policyInfoRoot.AddComponent<CanvasGroup>();
                policyInfoGroup.alpha = 0f;
                policyInfoGroup.interactable = false;
                policyInfoGroup.blocksRaycasts = false;
                CreateRail(policyInfoRoot.transform, "PolicyInfoRail", 0f, 0f, 3f, 56f, DTIOTacticalPanelTheme.Cyan);
                policyInfoText = CreateText("PolicyInfoText", policyInfoRoot.transform, 10, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                // Wraps horizontally and truncates vertically, so long explanations are cut at 46
                // px instead of spilling out of the 56 px drawer.
                SetRect(policyInfoText.rectTransform, 12f, -5f, 353.33f, 46f);
                policyInfoText.horizontalOverflow = HorizontalWrapMode.Wrap;
                policyInfoText.verticalOverflow = VerticalWrapMode.Truncate;

                Text serviceTitle = CreateText("ServiceTitle", root.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(serviceTitle.rectTransform, 22f, ServiceOverviewTitleY, 240f, 20f);
                // Only the rect is kept, so this title can be moved between the overview and
                // expanded layouts.
                serviceTitleRect = serviceTitle.rectTransform;
                serviceTitle.text = DTIOLocalization.Get("dtioTacticalServiceHeader");
                // This Repair button does not repair. It hides the policy drawer, focuses the
                // drone and toggles the Maintenance drawer. The direct repair request comes from
                // the button inside that drawer.
                repairButton = CreateButton("Repair", root.transform, DTIOLocalization.Get("dtioTacticalRepair"), 22f, ServiceOverviewButtonY, 120f, 43f,
                    delegate { if (entityId >= 0) { HidePolicyExplanation(); DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.ToggleTacticalDrawer(entityId, DTIOOperationPanelDrawerKind.Maintenance); } },
                    DTIOUISoundCue.Select);
                // The label, image and rect are kept for each service button so its state and
                // position can be updated in place.
                repairButtonLabel = repairButton.GetComponentInChildren<Text>();
                repairButtonImage = repairButton.GetComponent<Image>();
                repairButtonRect = repairButton.GetComponent<RectTransform>();
                AddButtonIcon(repairButton, repairIconSprite);
                // Same pattern as Repair, but it toggles the Reload drawer.
                reloadButton = CreateButton("Reload", root.transform, DTIOLocalization.Get("dtioTacticalReload"), 148f, ServiceOverviewButtonY, 120f, 43f,
                    delegate { if (entityId >= 0) { HidePolicyExplanation(); DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.ToggleTacticalDrawer(entityId, DTIOOperationPanelDrawerKind.Reload); } },
                    DTIOUISoundCue.Select);
                reloadButtonImage = reloadButton.GetComponent<Image>();
                reloadButtonLabel = reloadButton.GetComponentInChildren<Text>();
                reloadButtonRect = reloadButton.GetComponent<RectTransform>();
                AddButtonIcon(reloadButton, reloadIconSprite);
                // Named backpackButton but labeled Modules, and it toggles the Modules drawer.
                backpackButton = CreateButton("Modules", root.transform, DTIOLocalization.Get("dtioTacticalModules"), 274f, ServiceOverviewButtonY, 124f, 43f,
                    delegate { if (entityId >= 0) { HidePolicyExplanation(); DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.ToggleTacticalDrawer(entityId, DTIOOperationPanelDrawerKind.Modules); } },
                    DTIOUISoundCue.Select);
                backpackButtonImage = backpackButton.GetComponent<Image>();
                backpackButtonLabel = backpackButton.GetComponentInChildren<Text>();
                backpackButtonRect = backpackButton.GetComponent<RectTransform>();
                AddButtonIcon(backpackButton, moduleIconSprite);
                // This button opens the drone's backpack directly rather than a drawer. It plays
                // no cue of its own and starts hidden.
                openBackpackButton = CreateButton("OpenBackpack", root.transform, DTIOLocalization.Get("dtioTacticalOpenBackpack"), 22f, UtilityBackpackY, 182f, 36f,
                    delegate { if (entityId >= 0) { HidePolicyExplanation(); DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.OpenTacticalBackpack(entityId); } },
                    DTIOUISoundCue.None);
                openBackpackButtonRect = openBackpackButton.GetComponent<RectTransform>();
                AddButtonIcon(openBackpackButton, backpackIconSprite);
                openBackpackButton.gameObject.SetActive(false);
                // Sits beside the backpack button on the same row, reuses the drone icon and also
                // starts hidden.
                dialogButton = CreateButton("OpenDialog", root.transform, DTIOLocalization.Get("dtioTacticalOpenDialog"), 214f, UtilityBackpackY, 184f, 36f,
                    delegate { if (entityId >= 0) { HidePolicyExplanation(); DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.OpenTacticalDialog(entityId); } },
                    DTIOUISoundCue.None);
                dialogButtonRect = dialogButton.GetComponent<RectTransform>();
                AddButtonIcon(dialogButton, droneIconSprite);
                dialogButton.gameObject.SetActive(false);
                // Sends the take-drone command with the CommandSent cue. It starts hidden.
                takeDroneButton = CreateButton("TakeDrone", root.transform, DTIOLocalization.Get("dtioTacticalTakeDrone"), 22f, UtilityActionY, 182f, 36f,
                    delegate { if (entityId >= 0) { HidePolicyExplanation(); DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.TakeTacticalDrone(entityId); } },
                    DTIOUISoundCue.CommandSent);
                takeDroneButtonImage = takeDroneButton.GetComponent<Image>();
                takeDroneButtonRect = takeDroneButton.GetComponent<RectTransform>();
                takeDroneButtonLabel = takeDroneButton.GetComponentInChildren<Text>();
                // The button's own cue is None because the handler picks a cue itself: ToggleOn
                // when ToggleTacticalAttackRangePreview returns true, ToggleOff otherwise.
                attackRangeButton = CreateButton("AttackRangePreview", root.transform, DTIOLocalization.Get("dtioTacticalAttackRangePreview"), 214f, UtilityActionY, 184f, 36f,
                    delegate { if (entityId < 0) return; HidePolicyExplanation(); DTIOOperationPanelSessionController.FocusTacticalDrone(entityId);
                        DTIOUISoundRuntime.Play(DTIOOperationPanelSessionController.ToggleTacticalAttackRangePreview(entityId) ? DTIOUISoundCue.ToggleOn : DTIOUISoundCue.ToggleOff); },
                    DTIOUISoundCue.None);
                attackRangeButtonImage = attackRangeButton.GetComponent<Image>();
                attackRangeButtonRect = attackRangeButton.GetComponent<RectTransform>();
                attackRangeButtonLabel = attackRangeButton.GetComponentInChildren<Text>();
                // The take-drone and attack range buttons share the UtilityActionY row and are
                // both hidden at build time.
                takeDroneButton.gameObject.SetActive(false);
                attackRangeButton.gameObject.SetActive(false);

                // One drawer host serves all three service pages. The reload, maintenance and
                // modules content objects are each placed at (0, -56) with size 377.33 x 468
                // inside it.
                GameObject serviceDrawerHost = CreatePanel("ServiceDrawerHost", root.transform, 22f, ServiceOverviewDrawerY, 377.33f, ServiceDrawerHeight, DTIOTacticalPanelTheme.Drawer);
                Image drawer = serviceDrawerHost.GetComponent<Image>();
                // Same sprite fallback as the card surface: sliced and white-tinted with a sprite,
                // a plain theme drawer color without one.
                drawer.sprite = drawerSprite;
                drawer.type = drawerSprite != null ? Image.Type.Sliced : Image.Type.Simple;
                drawer.color = drawerSprite != null ? Color.white : DTIOTacticalPanelTheme.Drawer;
                drawer.fillCenter = true;
                drawerRect = serviceDrawerHost.GetComponent<RectTransform>();
                drawerGroup = serviceDrawerHost.AddComponent<CanvasGroup>();
                // The drawer is made invisible and non-blocking. Unlike the policy and transfer
                // groups, interactable is left at its default here.
                drawerGroup.alpha = 0f;
                drawerGroup.blocksRaycasts = false;
                drawerTitle = CreateText("DrawerTitle", serviceDrawerHost.transform, 15, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(drawerTitle.rectTransform, ScrollSensitivity, -8f, 140f, 24f);
                drawerTitle.fontStyle = global::UnityEngine.FontStyle.Bold;
                // The title shrinks between 10 and 15 pt to stay on one line, e.g. for long
                // localized drawer names.
                ConfigureSingleLineBestFit(drawerTitle, 10, 15);
                // Ammo service icon, kept at its aspect ratio and inactive at build time.
                ammoServiceTitleIcon = CreateImage("AmmoServiceTitleIcon", serviceDrawerHost.transform, ammoServiceIconSprite, DTIOTacticalPanelTheme.Cyan);
                ammoServiceTitleIcon.preserveAspect = true;
                SetRect(ammoServiceTitleIcon.rectTransform, 14f, -8f, 22f, 24f);
                ammoServiceTitleIcon.gameObject.SetActive(false);
                // Created at 13 pt, then set to 10 pt. Text wraps sideways and may overflow
                // downward past its 38 px box.
                drawerBody = CreateText("DrawerBody", serviceDrawerHost.transform, 13, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperLeft);
                SetRect(drawerBody.rectTransform, 190f, -7f, 173f, 38f);
                drawerBody.fontSize = 10;
                drawerBody.horizontalOverflow = HorizontalWrapMode.Wrap;
                drawerBody.verticalOverflow = VerticalWrapMode.Overflow;

                // ---- Weapon ammo compatibility and priorities
                reloadContent = CreateRect("ReloadContent", serviceDrawerHost.transform);
                SetRect(reloadContent.GetComponent<RectTransform>(), 0f, -56f, 377.33f, 468f);
                GameObject weaponSummary = CreatePanel("ReloadWeaponSummary", reloadContent.transform, 10f, -2f, 357.33f, 76f, DTIOTacticalPanelTheme.Well);
                CreateRail(weaponSummary.transform, "SummaryRail", 0f, 0f, 3f, 76f, DTIOTacticalPanelTheme.Cyan);
                reloadWeaponInfo = CreateText("ReloadWeaponInfo", weaponSummary.transform, 11, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                SetRect(reloadWeaponInfo.rectTransform, 12f, -4f, 329f, 23f);
                reloadWeaponInfo.fontStyle = global::UnityEngine.FontStyle.Bold;
                // The weapon line shrinks from 11 to 9 pt to stay on one line.
                ConfigureSingleLineBestFit(reloadWeaponInfo, 9, 11);
                reloadAmmoInfo = CreateText("ReloadAmmoInfo", weaponSummary.transform, 10, DTIOTacticalPanelTheme.Cyan, TextAnchor.UpperLeft);
                SetRect(reloadAmmoInfo.rectTransform, 12f, -29f, 329f, ScrollSensitivity);
                // Ammo info wraps and then truncates at the bottom of its box.
                reloadAmmoInfo.horizontalOverflow = HorizontalWrapMode.Wrap;
                reloadAmmoInfo.verticalOverflow = VerticalWrapMode.Truncate;
                // The ammo table is 194 px tall from y -88, so it ends at -282. The transfer plan
                // starts at -292, leaving a 10 px gap.
                GameObject ammoSelection = CreatePanel("ReloadAmmoSelection", reloadContent.transform, 10f, -88f, 357.33f, 194f, new Color(0.006f, 0.028f, 0.033f, 0.88f));
                Text ammoSelectionHeader = CreateText("ReloadAmmoSelectionHeader", ammoSelection.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(ammoSelectionHeader.rectTransform, 10f, -4f, 140f, 18f);
                ConfigureSingleLineBestFit(ammoSelectionHeader, 8, 10);
                ammoSelectionHeader.text = DTIOLocalization.Get("dtioTacticalAmmoSelection");
                Text ammoStoredHeader = CreateText("ReloadAmmoStoredHeader", ammoSelection.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleCenter);
                // Column headers line up with the row cells: stored count at x 162 (width 82) and
                // priority at x 251 (width ~97).
                SetRect(ammoStoredHeader.rectTransform, 162f, -20f, 82f, 18f);
                ammoStoredHeader.text = DTIOLocalization.Get("dtioTacticalAmmoStoredColumn");
                Text ammoPriorityHeader = CreateText("ReloadAmmoPriorityHeader", ammoSelection.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleCenter);
                SetRect(ammoPriorityHeader.rectTransform, 250f, -20f, 98f, 18f);
                ammoPriorityHeader.text = DTIOLocalization.Get("dtioTacticalAmmoPriorityColumn");
                CreateRail(ammoSelection.transform, "AmmoTableHeaderRail", 8f, -38f, 340f, 1f, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.22f));
                // Placed inside the table area where the rows sit, wrapping across 330 px.
                reloadEmptyInfo = CreateText("ReloadEmptyInfo", ammoSelection.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperLeft);
                SetRect(reloadEmptyInfo.rectTransform, 10f, -50f, 330f, 78f);
                reloadEmptyInfo.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Rows step 37 px: buttons at y = -42 - i * 37, giving -42, -79, -116 and -153,
                // each 33 tall with a 4 px gap.
                for (int optionIndex = 0; optionIndex < ammoOptionButtons.Length; optionIndex++)
                {
                    // Per-iteration copy so each row's handlers read their own index from
                    // ammoOptionNames.
                    int capturedAmmoIndex = optionIndex;
                    // The name button is 242 wide, from x 8 to 250, so the stored-count text at x
                    // 162 draws over its right part.
                    ammoOptionButtons[optionIndex] = CreateButton("AmmoOption" + optionIndex, ammoSelection.transform, "—", 8f, -42f - optionIndex * 37f, 242f, 33f, delegate
                    {
                        // The name is looked up at click time, so a row follows whatever name is
                        // stored when pressed. Order: open the transfer plan for that ammo, focus
                        // the drone, then select it for reload.
                        if (entityId >= 0 && !string.IsNullOrEmpty(ammoOptionNames[capturedAmmoIndex])) { OpenTransferPlan(ammoOptionNames[capturedAmmoIndex]); DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.SelectTacticalReloadAmmo(entityId, ammoOptionNames[capturedAmmoIndex]); }
                    }, DTIOUISoundCue.Select);
                    ammoOptionLabels[optionIndex] = ammoOptionButtons[optionIndex].GetComponentInChildren<Text>();
                    // The label is narrowed to 144 px from x 10, so it ends before the
                    // stored-count column at 162 and the two texts do not overlap.
                    SetRect(ammoOptionLabels[optionIndex].rectTransform, 10f, -2f, 144f, 29f);
                    ammoOptionLabels[optionIndex].fontSize = 10;
                    ammoOptionLabels[optionIndex].alignment = TextAnchor.MiddleLeft;
                    ammoOptionCounts[optionIndex] = CreateText("AmmoStoredCount" + optionIndex, ammoSelection.transform, 10, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleCenter);
                    // Placed 5 px lower than its row (-47 vs -42) and 24 tall, which centers it on
                    // the 33 px button.
                    SetRect(ammoOptionCounts[optionIndex].rectTransform, 162f, -47f - optionIndex * 37f, 82f, 24f);
                    // The priority button sits right of the name button and only sends the
                    // preferred-ammo request. Unlike the name button, it does not focus the drone
                    // first.
                    ammoPriorityButtons[optionIndex] = CreateButton("AmmoPriority" + optionIndex, ammoSelection.transform, DTIOLocalization.Get("dtioTacticalSetPreferredAmmo"), 251f, -42f - optionIndex * 37f, 97f, 33f, delegate
                    {
                        if (entityId >= 0 && !string.IsNullOrEmpty(ammoOptionNames[capturedAmmoIndex])) DTIOOperationPanelSessionController.RequestTacticalPreferredAmmo(entityId, ammoOptionNames[capturedAmmoIndex]);
                    }, DTIOUISoundCue.CommandSent);
                    ammoPriorityLabels[optionIndex] = ammoPriorityButtons[optionIndex].GetComponentInChildren<Text>();
                    // Shrunk to 8 pt so the localized set-preferred text fits the 97 px button.
                    ammoPriorityLabels[optionIndex].fontSize = 8;
                }
                // The transfer plan starts hidden, non-interactable and not blocking raycasts,
                // like the policy drawer. OpenTransferPlan is called from the ammo row handlers.
                transferPlanRoot = CreatePanel("ReloadTransferPlanDrawer", reloadContent.transform, 10f, -292f, 357.33f, 156f, new Color(0.006f, 0.028f, 0.033f, 0.88f));
                transferPlanRect = transferPlanRoot.GetComponent<RectTransform>();
                transferPlanGroup = transferPlanRoot.AddComponent<CanvasGroup>();
                transferPlanGroup.alpha = 0f;
                transferPlanGroup.interactable = false;
                transferPlanGroup.blocksRaycasts = false;
                CreateRail(transferPlanRoot.transform, "TransferDrawerRail", 0f, 0f, 3f, 156f, DTIOTacticalPanelTheme.Cyan);
                Text ratioKey = CreateText("ReloadRatioKey", transferPlanRoot.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(ratioKey.rectTransform, 12f, -6f, 104f, 20f);
                ratioKey.text = DTIOLocalization.Get("dtioTacticalTransferPlan");
                transferPlanAmmo = CreateText("ReloadTransferAmmo", transferPlanRoot.transform, 10, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleRight);
                SetRect(transferPlanAmmo.rectTransform, 120f, -6f, 225f, 20f);
                // Fires on every slider value change, refocusing the drone and sending the new
                // ratio each time.
                reloadRatio = CreateSlider("ReloadRatio", transferPlanRoot.transform, 12f, -39f, 170f, 20f, delegate(float value)
                {
                    if (entityId >= 0) { DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.SetTacticalReloadRatio(entityId, value); }
                });
                reloadRatioLabel = CreateText("ReloadRatioLabel", transferPlanRoot.transform, 11, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleRight);
                SetRect(reloadRatioLabel.rectTransform, 12f, ServiceExpandedTitleY, 170f, 22f);
                // The transfer and unload buttons share x 198 and width 147, stacked in the right
                // half of the plan.
                transferButton = CreateButton("TransferAmmo", transferPlanRoot.transform, DTIOLocalization.Get("dtioTacticalTransferAmmo"), 198f, -35f, 147f, 44f, delegate
                {
                    if (entityId >= 0) { DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.RequestTacticalAmmoTransfer(entityId); }
                }, DTIOUISoundCue.AmmoLoad);
                transferButtonImage = transferButton.GetComponent<Image>();
                transferButtonLabel = transferButton.GetComponentInChildren<Text>();
                unloadButton = CreateButton("UnloadAmmo", transferPlanRoot.transform, DTIOLocalization.Get("dtioTacticalUnloadAmmo"), 198f, IdentityCenterY, 147f, 44f, delegate
                {
                    if (entityId >= 0) { DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.RequestTacticalAmmoUnload(entityId); }
                }, DTIOUISoundCue.AmmoUnload);
                unloadButtonImage = unloadButton.GetComponent<Image>();
                unloadButtonLabel = unloadButton.GetComponentInChildren<Text>();
                // Feedback text sits under the slider on the left, wrapping within 170 px.
                serviceFeedback = CreateText("ServiceFeedback", transferPlanRoot.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperLeft);
                SetRect(serviceFeedback.rectTransform, 12f, -96f, 170f, 48f);
                serviceFeedback.horizontalOverflow = HorizontalWrapMode.Wrap;

                // ---- Maintenance with a dedicated power-core bank
                maintenanceContent = CreateRect("MaintenanceContent", serviceDrawerHost.transform);
                SetRect(maintenanceContent.GetComponent<RectTransform>(), 0f, -56f, 377.33f, 468f);
                GameObject hull = CreatePanel("MaintenanceHull", maintenanceContent.transform, 10f, -2f, 357.33f, 82f, DTIOTacticalPanelTheme.Well);
                CreateRail(hull.transform, "HullRail", 0f, 0f, 3f, 82f, DTIOTacticalPanelTheme.Red);
                Text hullTitle = CreateText("MaintenanceHullTitle", hull.transform, 11, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                SetRect(hullTitle.rectTransform, 12f, -7f, 180f, 22f); hullTitle.fontStyle = global::UnityEngine.FontStyle.Bold;
                hullTitle.text = DTIOLocalization.Get("dtioTacticalHullService");
                maintenanceHealth = CreateText("MaintenanceHealth", hull.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(maintenanceHealth.rectTransform, 12f, -35f, 200f, 28f);
                // This button sends the actual repair request, with the Repair cue.
                maintenanceRepairButton = CreateButton("MaintenanceRepair", hull.transform, DTIOLocalization.Get("dtioTacticalRepair"), 222f, -21f, 123f, 43f, delegate
                {
                    if (entityId >= 0) DTIOOperationPanelSessionController.RequestTacticalRepair(entityId);
                }, DTIOUISoundCue.Repair);
                maintenanceRepairLabel = maintenanceRepairButton.GetComponentInChildren<Text>();
                AddButtonIcon(maintenanceRepairButton, repairIconSprite);

                Text coreTitle = CreateText("PowerCoreBankTitle", maintenanceContent.transform, 11, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(coreTitle.rectTransform, 14f, -96f, 240f, 22f); coreTitle.fontStyle = global::UnityEngine.FontStyle.Bold;
                coreTitle.text = DTIOLocalization.Get("dtioTacticalPowerCoreBank");
                Text coreCapacity = CreateText("PowerCoreCapacity", maintenanceContent.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleRight);
                // Capacity text is right-aligned on the same line as the bank title.
                SetRect(coreCapacity.rectTransform, 250f, -96f, 112f, 22f);
                coreCapacity.text = DTIOLocalization.Get("dtioTacticalPowerCoreCapacity");
                // Core buttons sit at x = 10 + i * 119 (10, 129, 248), each 111 wide. Their energy
                // bars sit 8 px further right (18, 137, 256) and are 95 wide, centered under them.
                for (int core = 0; core < powerCoreButtons.Length; core++)
                {
                    int coreIndex = core;
                    // The slot label gets core + 1, so slots read as 1 to 3 while
                    // SelectTacticalPowerCoreSlot still receives the 0-based index.
                    powerCoreButtons[core] = CreateButton("PowerCore" + core, maintenanceContent.transform, DTIOLocalization.Format("dtioTacticalPowerCoreSlot", core + 1), 10f + core * 119f, -124f, 111f, FooterHeight, delegate
                    {
                        if (entityId >= 0) DTIOOperationPanelSessionController.SelectTacticalPowerCoreSlot(entityId, coreIndex);
                    }, DTIOUISoundCue.Select);
                    powerCoreLabels[core] = powerCoreButtons[core].GetComponentInChildren<Text>();
                    // Compact labels range between 7 and 9 pt.
                    ConfigureCompactButtonLabel(powerCoreLabels[core], 7, 9);
                    powerCoreFills[core] = CreateProgress(maintenanceContent.transform, "PowerCoreEnergy" + core, 18f + core * 119f, -170f, 95f, DTIOTacticalPanelTheme.Green);
                }
                Text sourceTitle = CreateText("BatterySourceTitle", maintenanceContent.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(sourceTitle.rectTransform, 14f, -199f, 330f, 20f);
                sourceTitle.text = DTIOLocalization.Get("dtioTacticalAvailablePowerCores");
                for (int optionIndex = 0; optionIndex < batteryOptionButtons.Length; optionIndex++)
                {
                    int capturedOptionIndex = optionIndex;
                    // Grid placement: column = i % 2, row = i / 2. For i = 3 that gives column 1
                    // and row 1, so x = 10 + 179 = 189.
                    int column = optionIndex % 2;
                    int row = optionIndex / 2;
                    batteryOptionButtons[optionIndex] = CreateButton("BatteryOption" + optionIndex, maintenanceContent.transform, "—", 10f + column * 179f, -226f - row * ScrollSensitivity, 170f, 36f, delegate
                    {
                        // Besides a bound drone, the button's own GameObject must be active, so
                        // hidden options never send a selection. All four stored source values go
                        // to the controller unchanged.
                        if (entityId >= 0 && batteryOptionButtons[capturedOptionIndex].gameObject.activeSelf) DTIOOperationPanelSessionController.SelectTacticalBattery(entityId, batterySourceKinds[capturedOptionIndex], batterySourceSlots[capturedOptionIndex], batteryItemTypes[capturedOptionIndex], batterySeeds[capturedOptionIndex]);
                    }, DTIOUISoundCue.Select);
                    batteryOptionLabels[optionIndex] = batteryOptionButtons[optionIndex].GetComponentInChildren<Text>();
                    ConfigureCompactButtonLabel(batteryOptionLabels[optionIndex], 7, 9);
                }
                // Placed over the top of the battery grid area.
                batteryEmptyInfo = CreateText("BatteryEmptyInfo", maintenanceContent.transform, 11, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(batteryEmptyInfo.rectTransform, 14f, -231f, 330f, ScrollSensitivity); batteryEmptyInfo.fontStyle = global::UnityEngine.FontStyle.Bold;
                batteryEmptyInfo.text = DTIOLocalization.Get("dtioTacticalNoCarBattery");
                // The bool passed to RequestTacticalPowerCoreChange is false for install and true
                // for remove.
                installCoreButton = CreateButton("InstallPowerCore", maintenanceContent.transform, DTIOLocalization.Get("dtioTacticalInstallPowerCore"), 10f, -318f, 228f, ScrollSensitivity,
                    delegate { if (entityId >= 0) DTIOOperationPanelSessionController.RequestTacticalPowerCoreChange(entityId, false); }, DTIOUISoundCue.CoreInstall);
                removeCoreButton = CreateButton("RemovePowerCore", maintenanceContent.transform, DTIOLocalization.Get("dtioTacticalRemovePowerCore"), 246f, -318f, 111f, ScrollSensitivity,
                    delegate { if (entityId >= 0) DTIOOperationPanelSessionController.RequestTacticalPowerCoreChange(entityId, true); }, DTIOUISoundCue.CoreRemove);
                installCoreButton.GetComponentInChildren<Text>().fontSize = 10;
                removeCoreButton.GetComponentInChildren<Text>().fontSize = 9;
                // Maintenance feedback wraps across the page width in a 70 px tall box.
                maintenanceFeedback = CreateText("MaintenanceFeedback", maintenanceContent.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperLeft);
                SetRect(maintenanceFeedback.rectTransform, 12f, -371f, 345f, 70f);
                maintenanceFeedback.horizontalOverflow = HorizontalWrapMode.Wrap;

                // ---- Installed modules and managed ammunition
                backpackContent = CreateRect("BackpackContent", serviceDrawerHost.transform);
                SetRect(backpackContent.GetComponent<RectTransform>(), 0f, -56f, 377.33f, 468f);
                Text installedHeader = CreateText("InstalledHeader", backpackContent.transform, 11, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(installedHeader.rectTransform, 14f, -2f, 200f, 22f);
                installedHeader.text = DTIOLocalization.Get("dtioTacticalInstalledModules");
                GameObject installedViewport = CreatePanel("InstalledModuleViewport", backpackContent.transform, 10f, -28f, 357.33f, 202f, DTIOTacticalPanelTheme.Well);
                // The mask clips children to the viewport. showMaskGraphic = false hides the
                // viewport's own image while still clipping.
                installedViewport.AddComponent<Mask>().showMaskGraphic = false;
                GameObject installedContent = CreateRect("InstalledModuleScrollContent", installedViewport.transform);
                RectTransform installedContentRect = installedContent.GetComponent<RectTransform>();
                // Anchored across the top and pivoted at the top, so the content grows downward
                // from the viewport's top edge.
                installedContentRect.anchorMin = new UnityEngine.Vector2(0f, 1f); installedContentRect.anchorMax = new UnityEngine.Vector2(1f, 1f);
                installedContentRect.pivot = new UnityEngine.Vector2(0.5f, 1f); installedContentRect.anchoredPosition = UnityEngine.Vector2.zero;
                // 8 slots * 38 + 8 = 312 px of content in a 202 px viewport, leaving about 110 px
                // to scroll.
                installedContentRect.sizeDelta = new UnityEngine.Vector2(0f, moduleSlotButtons.Length * 38f + 8f);
                installedModuleScroll = installedViewport.AddComponent<ScrollRect>();
                // Vertical-only and clamped, so the list cannot be dragged past its ends.
                installedModuleScroll.content = installedContentRect; installedModuleScroll.horizontal = false; installedModuleScroll.vertical = true;
                installedModuleScroll.movementType = ScrollRect.MovementType.Clamped; installedModuleScroll.scrollSensitivity = ScrollSensitivity;
                for (int slot = 0; slot < moduleSlotButtons.Length; slot++)
                {
                    int slotIndex = slot;
                    // Slot rows step 38 px from y -4, each 33 tall. The label starts as "+".
                    moduleSlotButtons[slot] = CreateButton("ModuleSlot" + slot, installedContent.transform, "+", 8f, -4f - slot * 38f, 341.33f, 33f, delegate
                    {
                        // The handler needs a bound drone and an interactable slot button, then
                        // sends that slot's stored name, quality and index.
                        if (entityId >= 0 && moduleSlotButtons[slotIndex].interactable) { DTIOOperationPanelSessionController.FocusTacticalDrone(entityId); DTIOOperationPanelSessionController.RequestTacticalModuleChange(entityId, moduleSlotNames[slotIndex], moduleSlotQualities[slotIndex], slotIndex); }
                    }, DTIOUISoundCue.ModuleRemove);
                    moduleSlotLabels[slot] = moduleSlotButtons[slot].GetComponentInChildren<Text>();
                    moduleSlotLabels[slot].fontSize = 11; moduleSlotLabels[slot].alignment = TextAnchor.MiddleLeft;
                    // Moves the label's left edge 12 px in, so text does not touch the button
                    // border.
                    moduleSlotLabels[slot].rectTransform.offsetMin = new UnityEngine.Vector2(12f, 0f);
                }
                Text availableHeader = CreateText("AvailableHeader", backpackContent.transform, 11, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(availableHeader.rectTransform, 14f, -239f, 220f, 22f);
                availableHeader.text = DTIOLocalization.Get("dtioTacticalAvailableModules");
                // Available modules list, 188 px tall, set up like the installed list.
                GameObject moduleViewport = CreatePanel("ModuleViewport", backpackContent.transform, 10f, -265f, 357.33f, 188f, DTIOTacticalPanelTheme.Well);
                moduleViewport.AddComponent<Mask>().showMaskGraphic = false;
                GameObject moduleContent = CreateRect("ModuleScrollContent", moduleViewport.transform);
                moduleOptionContent = moduleContent.transform;
                moduleOptionContentRect = moduleContent.GetComponent<RectTransform>();
                moduleOptionContentRect.anchorMin = new UnityEngine.Vector2(0f, 1f); moduleOptionContentRect.anchorMax = new UnityEngine.Vector2(1f, 1f);
                // Content height starts at 188, equal to the viewport, so nothing scrolls until
                // the height is changed.
                moduleOptionContentRect.pivot = new UnityEngine.Vector2(0.5f, 1f); moduleOptionContentRect.anchoredPosition = UnityEngine.Vector2.zero; moduleOptionContentRect.sizeDelta = new UnityEngine.Vector2(0f, 188f);
                moduleScroll = moduleViewport.AddComponent<ScrollRect>();
                moduleScroll.content = moduleOptionContentRect; moduleScroll.horizontal = false; moduleScroll.vertical = true;
                moduleScroll.movementType = ScrollRect.MovementType.Clamped; moduleScroll.scrollSensitivity = ScrollSensitivity;
                // Called after moduleOptionContent and moduleOptionContentRect are set, so the
                // option rows can be parented to the scroll content.
                EnsureModuleOptionCapacity(8);

                // The avatar editor is placed over the identity area, from y -54 and 326 px tall.
                renameEditorRoot = CreatePanel("AvatarIdentityEditor", root.transform, 18f, -54f, 385.33f, 326f, DTIOTacticalPanelTheme.Drawer);
                Image renameEditorImage = renameEditorRoot.GetComponent<Image>(); renameEditorImage.sprite = drawerSprite;
                // Same sprite-or-flat-color fallback as the service drawer.
                renameEditorImage.type = drawerSprite != null ? Image.Type.Sliced : Image.Type.Simple; renameEditorImage.color = drawerSprite != null ? Color.white : DTIOTacticalPanelTheme.Drawer;
                renameEditorRect = renameEditorRoot.GetComponent<RectTransform>(); renameEditorGroup = renameEditorRoot.AddComponent<CanvasGroup>();
                CreateRail(renameEditorRoot.transform, "AvatarEditorTopRail", 0f, 0f, 385.33f, 3f, DTIOTacticalPanelTheme.Cyan);
                Text avatarTitle = CreateText("AvatarEditorTitle", renameEditorRoot.transform, 12, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(avatarTitle.rectTransform, 12f, -7f, 210f, 22f);
                avatarTitle.text = DTIOLocalization.Get("dtioTacticalAvatarTitle");
                // No change callback is passed; the name is capped at 32 characters.
                renameInput = CreateInputField("RenameInput", renameEditorRoot.transform, DTIOLocalization.Get("dtioTacticalRenamePlaceholder"), 12f, -35f, 361f, 34f, null);
                renameInput.characterLimit = 32;
                Text avatarIconLabel = CreateText("AvatarIconLabel", renameEditorRoot.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(avatarIconLabel.rectTransform, 12f, -74f, 160f, 20f);
                avatarIconLabel.text = DTIOLocalization.Get("dtioTacticalAvatarIcon");
                // Right-aligned text on the same line as the avatar icon header.
                avatarSelectionLabel = CreateText("AvatarSelection", renameEditorRoot.transform, 9, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleRight);
                SetRect(avatarSelectionLabel.rectTransform, 178f, -74f, 195f, 20f);
                // Avatar buttons step 60 px: x = 12 + i * 60, each 50 x 50.
                for (int avatar = 0; avatar < avatarButtons.Length; avatar++)
                {
                    int avatarIndex = avatar;
                    // Per-iteration copy, so SelectAvatar receives this button's own index.
                    avatarButtons[avatar] = CreateButton("AvatarChoice" + avatar, renameEditorRoot.transform, AvatarFallbackGlyph(avatar),
                        12f + avatar * 60f, -96f, 50f, 50f, delegate { SelectAvatar(avatarIndex); }, DTIOUISoundCue.Select);
                    avatarButtonImages[avatar] = avatarButtons[avatar].GetComponent<Image>();
                    avatarButtonLabels[avatar] = avatarButtons[avatar].GetComponentInChildren<Text>();
                    avatarButtonLabels[avatar].fontSize = 10;
                    Sprite avatarSprite = GetAvatarSprite(avatar);
                    avatarButtonIcons[avatar] = CreateImage("AvatarGlyph" + avatar, avatarButtons[avatar].transform, avatarSprite, Color.white);
                    SetRect(avatarButtonIcons[avatar].rectTransform, 7f, -7f, 36f, 36f);
                    avatarButtonIcons[avatar].preserveAspect = true;
                    // The sprite icon shows when GetAvatarSprite returns a sprite. Otherwise the
                    // fallback glyph label is shown instead, so exactly one of the two is visible.
                    avatarButtonIcons[avatar].enabled = avatarSprite != null;
                    avatarButtonLabels[avatar].gameObject.SetActive(avatarSprite == null);
                }
                Text avatarColorLabel = CreateText("AvatarColorLabel", renameEditorRoot.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(avatarColorLabel.rectTransform, 12f, -151f, 220f, 20f);
                avatarColorLabel.text = DTIOLocalization.Get("dtioTacticalAvatarColor");
                // Swatches step 46 px: x = 12 + i * 46. The last one, i = 7, starts at 334 and
                // ends at 374, inside the 385.33 px editor.
                for (int color = 0; color < avatarColorButtons.Length; color++)
                {
                    int colorIndex = color;
                    avatarColorButtons[color] = CreateButton("AvatarColor" + color, renameEditorRoot.transform, string.Empty, 12f + color * 46f, -174f, 40f, 30f, delegate { SelectAvatarColor(colorIndex); }, DTIOUISoundCue.Select);
                    avatarColorButtonImages[color] = avatarColorButtons[color].GetComponent<Image>();
                    // A 28 x 18 swatch inside the 40 x 30 button, colored by GetIdentityColor from
                    // the palette entry, with white as the fallback.
                    Image swatch = CreateImage("AvatarColorSwatch" + color, avatarColorButtons[color].transform, null, GetIdentityColor(IdentityPalette[color], Color.white)); SetRect(swatch.rectTransform, 6f, -6f, 28f, 18f);
                }
                Text nameColorLabel = CreateText("NameColorLabel", renameEditorRoot.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(nameColorLabel.rectTransform, 12f, -210f, 220f, 20f);
                nameColorLabel.text = DTIOLocalization.Get("dtioTacticalNameColor");
                for (int color = 0; color < nameColorButtons.Length; color++)
                {
                    int colorIndex = color;
                    // Name color row, 59 px below the avatar color row (-233 vs -174), with the
                    // same spacing.
                    nameColorButtons[color] = CreateButton("NameColor" + color, renameEditorRoot.transform, string.Empty, 12f + color * 46f, -233f, 40f, 30f, delegate { SelectNameColor(colorIndex); }, DTIOUISoundCue.Select);
                    nameColorButtonImages[color] = nameColorButtons[color].GetComponent<Image>();
                    Image swatch = CreateImage("NameColorSwatch" + color, nameColorButtons[color].transform, null, GetIdentityColor(IdentityPalette[color], Color.white)); SetRect(swatch.rectTransform, 6f, -6f, 28f, 18f);
                }
                // Apply calls SubmitRename and cancel calls CloseRename. Both sit on the bottom
                // row at x 248 and 313.
                Button apply = CreateButton("RenameApply", renameEditorRoot.transform, DTIOLocalization.Get("dtioTacticalRenameApply"), 248f, -278f, 60f, 36f, SubmitRename, DTIOUISoundCue.RenameSave);
                apply.GetComponentInChildren<Text>().fontSize = 10;
                Button cancel = CreateButton("RenameCancel", renameEditorRoot.transform, DTIOLocalization.Get("dtioTacticalRenameCancel"), 313f, -278f, 60f, 36f, CloseRename, DTIOUISoundCue.Click);
                cancel.GetComponentInChildren<Text>().fontSize = 10;
                CreateRail(renameEditorRoot.transform, "AvatarEditorBottomRail", 0f, -323f, 385.33f, 3f, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.35f));
                // The editor is hidden twice: its CanvasGroup is zeroed and non-blocking, and the
                // object is deactivated.
                renameEditorGroup.alpha = 0f; renameEditorGroup.interactable = false; renameEditorGroup.blocksRaycasts = false;
                renameEditorRoot.SetActive(false);

                // ---- Damage recovery
                damageRecoveryRoot = CreatePanel("DamageRecovery", root.transform, 18f, -69f, 385.33f, 610f,
                    new Color(0.135f, 0.012f, 0.020f, 0.98f));
                Image damageSurface = damageRecoveryRoot.GetComponent<Image>();
                damageSurface.sprite = drawerSprite;
                damageSurface.type = drawerSprite != null ? Image.Type.Sliced : Image.Type.Simple;
                // With a sprite, it is tinted red. Without one, it uses the same dark red color
                // the panel was created with.
                damageSurface.color = drawerSprite != null ? new Color(0.72f, 0.16f, 0.20f, 1f) : new Color(0.135f, 0.012f, 0.020f, 0.98f);
                CreateRail(damageRecoveryRoot.transform, "DamageTopRail", 0f, 0f, 385.33f, 3f, DTIOTacticalPanelTheme.Red);
                CreateRail(damageRecoveryRoot.transform, "DamageBottomRail", 0f, -607f, 385.33f, 3f,
                    new Color(0.52f, 0.06f, 0.10f, 1f));
                // Four thin fracture rails move 77 px right and 73 px down each step, with tilt
                // alternating -27 and 31 degrees: (34, -52), (111, -125), (188, -198), (265,
                // -271).
                for (int crackIndex = 0; crackIndex < 4; crackIndex++)
                {
                    RectTransform crack = CreateRail(damageRecoveryRoot.transform, "DamageFracture" + crackIndex,
                        34f + crackIndex * 77f, -52f - crackIndex * 73f, 112f, 2f,
                        new Color(1f, 0.30f, 0.34f, 0.34f)).GetComponent<RectTransform>();
                    crack.localEulerAngles = new UnityEngine.Vector3(0f, 0f,
                        crackIndex % 2 == 0 ? -27f : 31f);
                }
                // Uses the critical-state sprite when loaded, otherwise the drone icon, tinted red
                // either way.
                damageRecoverySignal = CreateImage("DamageSignal", damageRecoveryRoot.transform,
                    stateCriticalSprite != null ? stateCriticalSprite : droneIconSprite,
                    new Color(1f, 0.36f, 0.40f, 0.94f));
                SetCenterRect(damageRecoverySignal.rectTransform,
                    IdentityCenterX, -99f, 118f, 118f);
                damageRecoverySignal.preserveAspect = true;
                damageRecoveryTitle = CreateText("DamageTitle", damageRecoveryRoot.transform,
                    18, DTIOTacticalPanelTheme.Red, TextAnchor.MiddleCenter);
                SetRect(damageRecoveryTitle.rectTransform, 18f, -164f, 349.33f, 28f);
                damageRecoveryBody = CreateText("DamageBody", damageRecoveryRoot.transform,
                    12, DTIOTacticalPanelTheme.Text, TextAnchor.UpperCenter);
                SetRect(damageRecoveryBody.rectTransform, 26f, -204f, 333.33f, 72f);
                damageRecoveryBody.horizontalOverflow = HorizontalWrapMode.Wrap;
                // The body wraps and truncates at 72 px.
                damageRecoveryBody.verticalOverflow = VerticalWrapMode.Truncate;
                GameObject costWell = CreatePanel("DamageCostWell", damageRecoveryRoot.transform, 16f, -286f,
                    353.33f, ScrollSensitivity, new Color(0.020f, 0.006f, 0.010f, 0.72f));
                CreateRail(costWell.transform, "DamageCostRail", 0f, 0f, 3f, ScrollSensitivity, DTIOTacticalPanelTheme.Red);
                damageRecoveryCost = CreateText("DamageCost", costWell.transform, 11,
                    DTIOTacticalPanelTheme.Text, TextAnchor.MiddleCenter);
                SetRect(damageRecoveryCost.rectTransform, 10f, -5f, 333.33f, 30f);
                // Emergency repair also clears any armed discard, so a later discard press has to
                // be confirmed again.
                emergencyRepairButton = CreateButton("EmergencyRepair", damageRecoveryRoot.transform,
                    DTIOLocalization.Get("dtioTacticalEmergencyRepair"), 16f, -344f, 353.33f, 46f,
                    delegate
                    {
                        if (entityId < 0) return;
                        discardArmed = false;
                        DTIOOperationPanelSessionController.FocusTacticalDrone(entityId);
                        DTIOOperationPanelSessionController.RequestTacticalEmergencyRepair(entityId);
                    }, DTIOUISoundCue.CommandSent);
                emergencyRepairButtonImage = emergencyRepairButton.GetComponent<Image>();
                emergencyRepairButtonLabel = emergencyRepairButton.GetComponentInChildren<Text>();
                discardDroneButton = CreateButton("AbortDiscard", damageRecoveryRoot.transform,
                    DTIOLocalization.Get("dtioTacticalEmergencyDiscard"), 16f, -402f, 353.33f, 36f,
                    delegate
                    {
                        // Neither arming nor sending happens while no drone is bound.
                        if (entityId < 0) return;
                        // The first press arms a 3.5s confirmation; only the second
                        // press sends the discard request.
                        if (!discardArmed || Time.unscaledTime > discardArmedUntil)
                        {
                            discardArmed = true;
                            discardArmedUntil = Time.unscaledTime + 3.5f;
                            DTIOTacticalPanelUnityView.SetText(discardDroneButtonLabel,
                                DTIOLocalization.Get("dtioTacticalEmergencyDiscardConfirm"));
                            // The arming press plays the Rejected cue itself, since the button's
                            // own cue is None.
                            DTIOUISoundRuntime.Play(DTIOUISoundCue.Rejected);
                            return;
                        }
                        // The flag is cleared before the request, so a further press starts a new
                        // confirmation instead of sending again.
                        discardArmed = false;
                        DTIOOperationPanelSessionController.FocusTacticalDrone(entityId);
                        DTIOOperationPanelSessionController.RequestTacticalEmergencyDiscard(entityId);
                    }, DTIOUISoundCue.None);
                discardDroneButtonImage = discardDroneButton.GetComponent<Image>();
                discardDroneButtonLabel = discardDroneButton.GetComponentInChildren<Text>();
                damageRecoveryFeedback = CreateText("DamageFeedback", damageRecoveryRoot.transform,
                    10, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperCenter);
                // Feedback sits under the discard button and wraps, truncating at 52 px.
                SetRect(damageRecoveryFeedback.rectTransform, 20f, -454f, 345.33f, 52f);
                damageRecoveryFeedback.horizontalOverflow = HorizontalWrapMode.Wrap;
                damageRecoveryFeedback.verticalOverflow = VerticalWrapMode.Truncate;
                // The overlay is built fully but starts inactive.
                damageRecoveryRoot.SetActive(false);
            }
        }
    }
}
