/*
 * Builds and animates two overlays of the tactical panel: a startup power modal and a data-link
 * line. In the modal the player picks a power core slot and a battery, then installs or exits. The
 * data-link line runs from the focused drone card to the FleetWidth x position. Each view builds
 * its objects once in its constructor and starts hidden. After that, Render copies view-model
 * state into the widgets and Tick animates them using the frame delta. Button callbacks pass the
 * current entity id to DTIOOperationPanelSessionController, and a MonoBehaviour driver feeds
 * unscaled frame time to the panel's Tick.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    public static partial class DTIOTacticalPanelUnityView
    {
        private sealed partial class StartupPowerView
        {
            private readonly GameObject root;
            private readonly CanvasGroup group;
            private readonly RectTransform panelRect;
            private readonly Text droneName;
            private readonly Text emptyBattery;
            private readonly Text feedback;
            private readonly Button installButton;
            /// <summary>
            /// One button per DTIODroneVirtualStoreRuntime.PowerCoreSlotCount. If the model has
            /// more slots than this, the extra slots are never shown.
            /// </summary>
            private readonly Button[] coreButtons = new Button[DTIODroneVirtualStoreRuntime.PowerCoreSlotCount];
            private readonly Text[] coreLabels = new Text[DTIODroneVirtualStoreRuntime.PowerCoreSlotCount];
            /// <summary>
            /// Four battery buttons. The four arrays below share the button index and keep the
            /// identity of the option shown on that button at the last Render.
            /// </summary>
            private readonly Button[] batteryButtons = new Button[4];
            private readonly Text[] batteryLabels = new Text[4];
            private readonly int[] sourceKinds = new int[4];
            private readonly int[] sourceSlots = new int[4];
            private readonly int[] itemTypes = new int[4];
            private readonly ushort[] seeds = new ushort[4];
            /// <summary>
            /// A value of -1 means no target, and every button callback does nothing while it is
            /// negative.
            /// </summary>
            private int entityId = -1;
            private bool visibleTarget;
            /// <summary>
            /// Fade position from 0 to 1. Tick moves it toward visibleTarget, and Show resets it to
            /// 0.
            /// </summary>
            private float progress;

            internal StartupPowerView(Transform parent)
            {
                // The full-screen root carries a near-opaque scrim with raycastTarget on, so
                // clicks behind the modal are caught.
                root = CreateRect("StartupPowerModal", parent);
                Stretch(root.GetComponent<RectTransform>());
                Image scrim = root.AddComponent<Image>();
                scrim.color = new Color(0f, 0.008f, 0.012f, 0.9f);
                scrim.raycastTarget = true;
                group = root.AddComponent<CanvasGroup>();

                GameObject panel = CreatePanel("StartupPowerWindow", root.transform, 560f, -164f, 640f, 608f, DTIOTacticalPanelTheme.Drawer);
                panelRect = panel.GetComponent<RectTransform>();
                Image panelImage = panel.GetComponent<Image>();
                panelImage.sprite = drawerSprite;
                // If drawerSprite exists it is drawn sliced with a white color so the sprite keeps
                // its own colors; otherwise a plain image is tinted with the Drawer color.
                panelImage.type = drawerSprite != null ? Image.Type.Sliced : Image.Type.Simple;
                panelImage.color = drawerSprite != null ? Color.white : DTIOTacticalPanelTheme.Drawer;
                panelImage.raycastTarget = true;
                CreateRail(panel.transform, "StartupTopRail", 0f, 0f, 640f, 4f, DTIOTacticalPanelTheme.Cyan);

                Text eyebrow = CreateText("StartupEyebrow", panel.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(eyebrow.rectTransform, 32f, -24f, 360f, 22f);
                eyebrow.text = DTIOLocalization.Get("dtioTacticalStartupEyebrow");
                Text title = CreateText("StartupTitle", panel.transform, 27, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                SetRect(title.rectTransform, 32f, -52f, 500f, ScrollSensitivity);
                title.fontStyle = FontStyle.Bold;
                title.text = DTIOLocalization.Get("dtioTacticalStartupTitle");
                droneName = CreateText("StartupDroneName", panel.transform, 14, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(droneName.rectTransform, 34f, -98f, 560f, 28f);
                droneName.fontStyle = FontStyle.Bold;
                Text help = CreateText("StartupHelp", panel.transform, 11, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperLeft);
                SetRect(help.rectTransform, 34f, -132f, 570f, 48f);
                help.horizontalOverflow = HorizontalWrapMode.Wrap;
                help.text = DTIOLocalization.Get("dtioTacticalStartupBatteryHelp");

                Text coreTitle = CreateText("StartupBankTitle", panel.transform, 12, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(coreTitle.rectTransform, 34f, -194f, 360f, 24f);
                coreTitle.fontStyle = FontStyle.Bold;
                coreTitle.text = DTIOLocalization.Get("dtioTacticalPowerCoreBank");
                for (int index = 0; index < coreButtons.Length; index++)
                {
                    // Each button needs its own copy of the index. A closure over the loop
                    // variable itself would see its final value, so every button would select slot
                    // coreButtons.Length.
                    int coreIndex = index;
                    coreButtons[index] = CreateButton("StartupCore" + index.ToString(), panel.transform, DTIOLocalization.Format("dtioTacticalPowerCoreSlot", index + 1), 34f + index * IdentityCenterX, -224f, 178f, 68f, delegate()
                    {
                        if (entityId >= 0) DTIOOperationPanelSessionController.SelectTacticalPowerCoreSlot(entityId, coreIndex);
                    }, DTIOUISoundCue.Select);
                    coreLabels[index] = coreButtons[index].GetComponentInChildren<Text>();
                    coreLabels[index].fontSize = 10;
                }

                Text batteryTitle = CreateText("StartupBatteryTitle", panel.transform, 11, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(batteryTitle.rectTransform, 34f, -310f, 570f, 24f);
                batteryTitle.text = DTIOLocalization.Get("dtioTacticalAvailablePowerCores");
                for (int index = 0; index < batteryButtons.Length; index++)
                {
                    int optionIndex = index;
                    // Lays out a 2x2 grid. For example, index 3 gives column 1 and row 1, so the
                    // button sits at x 34+288=322 and y -342-48=-390.
                    int column = index % 2;
                    int row = index / 2;
                    batteryButtons[index] = CreateButton("StartupBattery" + index.ToString(), panel.transform, "—", 34f + column * 288f, -342f - row * 48f, 274f, 40f, delegate()
                    {
                        // The arrays are read at click time, so a click sends the option shown at
                        // the last Render. The activeSelf check stops hidden buttons from sending
                        // values left over from an earlier model.
                        if (entityId >= 0 && batteryButtons[optionIndex].gameObject.activeSelf)
                            DTIOOperationPanelSessionController.SelectTacticalBattery(entityId, sourceKinds[optionIndex], sourceSlots[optionIndex], itemTypes[optionIndex], seeds[optionIndex]);
                    }, DTIOUISoundCue.Select);
                    batteryLabels[index] = batteryButtons[index].GetComponentInChildren<Text>();
                    batteryLabels[index].fontSize = 10;
                }
                // This text sits over the battery grid area. Render shows it only when the model
                // has no battery options, which is exactly when all four battery buttons are
                // hidden.
                emptyBattery = CreateText("StartupBatteryEmpty", panel.transform, 12, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(emptyBattery.rectTransform, 36f, -352f, 560f, 50f);
                emptyBattery.fontStyle = FontStyle.Bold;
                emptyBattery.text = DTIOLocalization.Get("dtioTacticalNoCarBattery");

                installButton = CreateButton("StartupInstall", panel.transform, DTIOLocalization.Get("dtioTacticalStartupInstall"), 34f, -456f, 390f, 52f, delegate()
                {
                    if (entityId >= 0) DTIOOperationPanelSessionController.RequestTacticalPowerCoreChange(entityId, false);
                }, DTIOUISoundCue.CoreInstall);
                installButton.GetComponentInChildren<Text>().fontSize = 13;
                Button exitButton = CreateButton("StartupExit", panel.transform, DTIOLocalization.Get("dtioTacticalStartupExit"), 438f, -456f, 168f, 52f, delegate()
                {
                    if (entityId >= 0) DTIOOperationPanelSessionController.ExitTacticalStartup(entityId);
                }, DTIOUISoundCue.Click);
                SetButtonSkin(exitButton.GetComponent<Image>(), buttonWarningSprite, DTIOTacticalPanelTheme.Red);
                feedback = CreateText("StartupFeedback", panel.transform, 10, DTIOTacticalPanelTheme.Muted, TextAnchor.UpperLeft);
                SetRect(feedback.rectTransform, 36f, UtilityBackpackY, 568f, 54f);
                feedback.horizontalOverflow = HorizontalWrapMode.Wrap;
                // The modal stays inactive until Show is called.
                root.SetActive(false);
            }

            internal void Show(int targetEntityId, DTIOTacticalDroneCardViewModel model)
            {
                // The entity id must be set before Render, because Render ignores any model whose
                // EntityId differs from it.
                entityId = targetEntityId;
                visibleTarget = true;
                progress = 0f;
                group.alpha = 0f;
                root.SetActive(true);
                // Moving the root to the last sibling draws the modal above its siblings under the
                // same parent.
                root.transform.SetAsLastSibling();
                Render(model);
            }

            internal void Hide()
            {
                visibleTarget = false;
                entityId = -1;
                root.SetActive(false);
            }

            /// <summary>
            /// Hides the modal only if it is still showing this entity, so a completion for another
            /// drone leaves it open.
            /// </summary>
            internal void Complete(int targetEntityId)
            {
                if (entityId == targetEntityId) Hide();
            }

            /// <summary>
            /// Returns true only when it sent an exit request. It returns false, doing nothing,
            /// when the modal is hidden or has no target.
            /// </summary>
            internal bool TryExit()
            {
                if (!root.activeSelf || entityId < 0) return false;
                DTIOOperationPanelSessionController.ExitTacticalStartup(entityId);
                return true;
            }

            internal void Render(DTIOTacticalDroneCardViewModel model)
            {
                // Stale or foreign models are dropped here. Once the model reports NeedsStartup as
                // false, the modal closes itself.
                if (!root.activeSelf || model == null || model.EntityId != entityId) return;
                if (!model.NeedsStartup)
                {
                    Hide();
                    return;
                }
                SetText(droneName, model.Name);
                // Holds the SlotIndex of the last selected slot seen in the loop, or -1 if none is
                // selected. Install is enabled only when it is 0 or more.
                int selectedSlot = -1;
                for (int index = 0; index < coreButtons.Length; index++)
                {
                    DTIOPowerCoreSlotViewModel slot = index < model.PowerCoreSlots.Count ? model.PowerCoreSlots[index] : null;
                    coreButtons[index].gameObject.SetActive(slot != null);
                    SetText(coreLabels[index], slot != null ? slot.Label : "—");
                    // While a service command is Pending, every picker is disabled, so no second
                    // selection is sent until the result arrives.
                    coreButtons[index].interactable = slot != null && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                    if (slot != null && slot.Selected) selectedSlot = slot.SlotIndex;
                    SetButtonSkin(coreButtons[index].GetComponent<Image>(), slot != null && slot.Selected ? buttonActiveSprite : buttonSprite, slot != null && slot.Selected ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button);
                }
                bool hasBattery = false;
                for (int index = 0; index < batteryButtons.Length; index++)
                {
                    DTIOBatteryOptionViewModel option = index < model.BatteryOptions.Count ? model.BatteryOptions[index] : null;
                    batteryButtons[index].gameObject.SetActive(option != null);
                    if (option != null)
                    {
                        // Values are cached only for options that are present. Buttons for absent
                        // options keep their old values but are made inactive.
                        sourceKinds[index] = option.SourceKind;
                        sourceSlots[index] = option.SourceSlot;
                        itemTypes[index] = option.ItemType;
                        seeds[index] = option.Seed;
                        // Becomes true only when a shown option is marked Selected; an option that
                        // is merely listed does not count.
                        hasBattery |= option.Selected;
                    }
                    SetText(batteryLabels[index], option != null ? (option.Selected ? "◆ " : string.Empty) + option.Label : "—");
                    batteryButtons[index].interactable = option != null && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                    SetButtonSkin(batteryButtons[index].GetComponent<Image>(), option != null && option.Selected ? buttonActiveSprite : buttonSprite, option != null && option.Selected ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button);
                }
                emptyBattery.gameObject.SetActive(model.BatteryOptions.Count == 0);
                // Install needs a selected slot, a selected battery and no pending command. For
                // example, with a slot selected and two batteries listed but none selected, it
                // stays disabled.
                installButton.interactable = selectedSlot >= 0 && hasBattery && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                SetButtonSkin(installButton.GetComponent<Image>(), installButton.interactable ? buttonActiveSprite : buttonSprite, installButton.interactable ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button);
                // While a command is pending, a localized pending text replaces ServiceFeedback.
                // Rejected and UnknownResult states are shown in red.
                SetText(feedback, model.ServiceCommandState == DTIOOperationPanelCommandState.Pending ? DTIOLocalization.Get("dtioTacticalCommandPending") : model.ServiceFeedback);
                feedback.color = model.ServiceCommandState == DTIOOperationPanelCommandState.Rejected || model.ServiceCommandState == DTIOOperationPanelCommandState.UnknownResult ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Muted;
            }

            internal void Tick(float deltaTime)
            {
                if (!root.activeSelf) return;
                // The rate deltaTime/0.18 makes a full fade take 0.18 seconds. At a delta of
                // 0.018, progress rises by 0.1 per frame, so the fade finishes in 10 frames.
                progress = Mathf.MoveTowards(progress, visibleTarget ? 1f : 0f, deltaTime / 0.18f);
                float eased = DTIOHudTheme.EaseOutCubic(progress);
                group.alpha = eased;
                // The panel slides from y -150 to y -164 and scales from 0.985 to 1 along the
                // eased curve.
                panelRect.anchoredPosition = new Vector2(560f, Mathf.Lerp(-150f, -164f, eased));
                panelRect.localScale = Vector3.one * Mathf.Lerp(0.985f, 1f, eased);
                // Input turns on only after the eased value passes 0.85, so clicks made early in
                // the fade-in are ignored.
                group.blocksRaycasts = eased > 0.85f;
                group.interactable = group.blocksRaycasts;
            }
        }

        /// <summary>
        /// Draws a horizontal track from the focused card to FleetWidth, with a source stem and
        /// node at the track's start and a gateway stem and terminal at FleetWidth. A pulse slides
        /// along the track.
        /// </summary>
        private sealed class DataLinkView
        {
            private readonly GameObject root;
            private readonly RectTransform trackRect;
            private readonly RectTransform branchRect;
            private readonly RectTransform gatewayStemRect;
            private readonly RectTransform pulseRect;
            private readonly Image pulseImage;
            private float pulsePhase;
            private float trackWidth;

            internal DataLinkView(Transform parent)
            {
                root = CreateRect("FocusedDroneDataLink", parent);
                // The entry fade uses this CanvasGroup. The field is declared further down but is
                // assigned here in the constructor.
                entryGroup = root.AddComponent<CanvasGroup>();
                Stretch(root.GetComponent<RectTransform>());
                // The track is created 1 unit wide; Render sets its real position and width.
                GameObject track = CreatePanel("DataLinkTrack", root.transform, 0f, -28f, 1f, 2f, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.2f));
                trackRect = track.GetComponent<RectTransform>();
                GameObject branch = CreatePanel("DataLinkSourceStem", root.transform, 0f, -28f, 2f, 14f, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.48f));
                branchRect = branch.GetComponent<RectTransform>();
                GameObject sourceNode = CreatePanel("DataLinkSourceNode", branch.transform, -3f, -10f, 8f, 8f, DTIOTacticalPanelTheme.Cyan);
                CreatePanel("DataLinkSourceCore", sourceNode.transform, 3f, -3f, 2f, 2f, DTIOTacticalPanelTheme.Text);
                GameObject gatewayStem = CreatePanel("DataLinkGatewayStem", root.transform, FleetWidth, -28f, 2f, 34f, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.34f));
                gatewayStemRect = gatewayStem.GetComponent<RectTransform>();
                CreatePanel("DataLinkTerminal", root.transform, FleetWidth, -61f, 24f, 2f, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.54f));
                // The pulse is a child of the track, so its x position is measured from the
                // track's start.
                GameObject pulse = CreatePanel("DataLinkPulse", track.transform, 0f, -1f, 24f, 4f, DTIOTacticalPanelTheme.Cyan);
                pulseRect = pulse.GetComponent<RectTransform>();
                pulseImage = pulse.GetComponent<Image>();
                root.SetActive(false);
            }

            internal void BeginEntryAnimation(float delay)
            {
                // A negative elapsed time acts as the delay. With a delay of 0.1, alpha stays 0
                // for 0.1 seconds because the clamp holds the fraction at 0, and then it fades in
                // over 0.24 seconds. A negative delay is treated as 0.
                entryElapsed = -Mathf.Max(0f, delay);
                entryAnimating = true;
                entryGroup.alpha = 0f;
                entryGroup.interactable = false;
                entryGroup.blocksRaycasts = false;
            }

            private readonly CanvasGroup entryGroup;
            private float entryElapsed;
            private bool entryAnimating;
            /// <summary>
            /// The last focused card index, or -1. Changing it resets the pulse and writes a log
            /// line.
            /// </summary>
            private int focusedIndex = -1;

            internal void Render(IList<DTIOTacticalDroneCardViewModel> models)
            {
                int focus = -1;
                // Takes the first card that is visible and focused, searching only the first
                // CardCount models. A null list counts as no focus.
                for (int index = 0; models != null && index < models.Count && index < CardCount; index++)
                {
                    if (models[index] != null && models[index].Visible && models[index].Focused) { focus = index; break; }
                }
                if (focus < 0)
                {
                    // Resetting focusedIndex here means the next focus logs again and restarts the
                    // pulse, even if it is the same card.
                    root.SetActive(false);
                    focusedIndex = -1;
                    return;
                }
                int visibleCount = CountVisibleCards(models);
                float start = ResolveCardStartX(visibleCount, focus) + 210.665f;
                // Keeps the track at least 28 wide when the start point is near or past
                // FleetWidth. For example, a start 10 units left of FleetWidth still gets a width
                // of 28.
                trackWidth = Mathf.Max(28f, FleetWidth - start);
                trackRect.anchoredPosition = new Vector2(start, -28f);
                trackRect.sizeDelta = new Vector2(trackWidth, 2f);
                branchRect.anchoredPosition = new Vector2(start, -28f);
                gatewayStemRect.anchoredPosition = new Vector2(FleetWidth, -28f);
                // Logs and resets the pulse only when focus moves to a different card, not on
                // every Render.
                if (focusedIndex != focus)
                {
                    focusedIndex = focus;
                    pulsePhase = 0f;
                    DTIOLog.OperationPanel("focus-link", "card=" + focus.ToString() + " target=" + models[focus].EntityId.ToString() + " route=card-to-auto-loot");
                }
                root.SetActive(true);
            }

            internal void Tick(float deltaTime)
            {
                if (!root.activeSelf) return;
                // While the entry fade runs, the pulse does not move; Tick returns early until the
                // fade is complete.
                if (entryAnimating)
                {
                    entryElapsed += deltaTime;
                    float entryFraction = Mathf.Clamp01(entryElapsed / 0.24f);
                    entryGroup.alpha = DTIOHudTheme.EaseOutCubic(entryFraction);
                    if (entryFraction >= 1f)
                    {
                        entryAnimating = false;
                        // The alpha is set to exactly 1 so the fade ends fully opaque.
                        entryGroup.alpha = 1f;
                    }
                    else return;
                }
                // Each pulse sweep lasts 1.05 seconds. The smoothstep easing slows the pulse near
                // both ends of the track.
                pulsePhase = Mathf.Repeat(pulsePhase + deltaTime / 1.05f, 1f);
                float eased = pulsePhase * pulsePhase * (3f - 2f * pulsePhase);
                // The pulse is 24 wide, so its travel is trackWidth minus 24, which keeps it
                // inside the track. A track width below 24 gives no travel.
                pulseRect.anchoredPosition = new Vector2(Mathf.Lerp(0f, Mathf.Max(0f, trackWidth - 24f), eased), -1f);
                Color color = DTIOTacticalPanelTheme.Cyan;
                // Alpha follows sin(phase·π)·0.92, so it is 0 at both ends and peaks at 0.92 when
                // the phase is 0.5.
                color.a = Mathf.Sin(pulsePhase * Mathf.PI) * 0.92f;
                pulseImage.color = color;
            }
        }
    }

    /// <summary>Animation-only tick bridge that forwards the unscaled frame time to the tactical Unity view.</summary>
    public sealed class DTIOTacticalPanelAnimationDriver : MonoBehaviour
    {
        private void Update()
        {
            // Uses unscaled time so the panel keeps animating while Time.timeScale is 0.
            DTIOTacticalPanelUnityView.Tick(Time.unscaledDeltaTime);
        }
    }

    /// <summary>Tactical-card utility actions. Taking the drone is handed to the quick radial take flow.</summary>
    internal static class DTIOTacticalDroneUtilityRuntime
    {
        internal static bool RequestTake(EntityDrone drone, EntityPlayerLocal player)
        {
            // The player must own the drone. A null drone or player, or a drone owned by someone
            // else, returns false and does nothing.
            if (drone == null || player == null || !drone.belongsToPlayerId(player.entityId)) return false;
            // If the drone's bag is not empty, the take is refused. A message box is shown when
            // the player's UI exists, and the refusal is logged either way.
            if (drone.bag != null && !drone.bag.IsEmpty())
            {
                LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(player);
                if (ui != null && ui.xui != null)
                    XUiC_MessageBoxWindowGroup.ShowOk(ui.xui, DTIOLocalization.Get("dtioTacticalTakeBlockedTitle"), DTIOLocalization.Get("dtioTacticalTakeBlockedCargo"), "", null, false, true, false);
                DTIOLog.OperationPanel("take-blocked", "source=tactical-panel player=" + player.entityId.ToString() + " drone=" + drone.entityId.ToString() + " reason=bag-not-empty");
                return false;
            }
            // A return of true means the request was handed to the quick radial take flow, not
            // that the take has finished.
            DTIODroneQuickRadialRuntime.RequestTake(drone, player, "tactical-panel");
            return true;
        }

        /// <summary>
        /// Applies the same ownership check, then returns the preview visibility reported by the
        /// toggle and logs it.
        /// </summary>
        internal static bool ToggleAttackRangePreview(EntityDrone drone, EntityPlayerLocal player)
        {
            if (drone == null || player == null || !drone.belongsToPlayerId(player.entityId)) return false;
            bool visible = DTIOTurretZoneTriggerRuntime.ToggleDroneAttackRangePreview(drone, player, "tactical-panel");
            DTIOLog.OperationPanel("attack-range-preview", "source=tactical-panel player=" + player.entityId.ToString() + " drone=" + drone.entityId.ToString() + " visible=" + visible.ToString());
            return visible;
        }

        internal static bool IsAttackRangePreviewVisible(EntityDrone drone)
        {
            // Unlike the other two methods, this does not check ownership; it only requires a
            // non-null drone.
            return drone != null && DTIOTurretZoneTriggerRuntime.IsDroneAttackRangePreviewVisible(drone);
        }
    }
}
