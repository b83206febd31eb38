/*
 * Animates and renders one drone card on the tactical panel. Tick runs once per frame: it plays
 * the entry animation first and stops there until that finishes, then advances the identity
 * effects and the card's eased panel transitions. The render helpers set sprites, labels, colours
 * and button states from a view model and leave the motion to Tick. visualStatePhase is shared
 * state: TickIdentityFx advances it, and Tick then reads it for the recovery and projection pulse.
 * The timed discard confirmation is expired in both Tick and RenderDamageRecovery.
 */
using System;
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
            /// Advances two clocks. visualStatePhase grows without bound at visualStatePulseSpeed
            /// units per second and drives the pulses. radarPhase wraps within [0, 4) seconds and
            /// drives the rotations. Each rotation angle is -radarPhase times its speed, so ring
            /// and sweep turn clockwise.
            /// </summary>
            private void TickIdentityFx(float deltaTime)
            {
                visualStatePhase += deltaTime * visualStatePulseSpeed;
                radarPhase = Mathf.Repeat(radarPhase + deltaTime, 4.0f);
                if (radarRingRect != null) radarRingRect.localEulerAngles = new Vector3(0.0f, 0.0f, -radarPhase * visualStateRingSpeed);
                if (radarSweepRect != null) radarSweepRect.localEulerAngles = new Vector3(0.0f, 0.0f, -radarPhase * visualStateSweepSpeed);
                // pulse completes one sine cycle per unit of phase and stays in [0, 1]. alive
                // remaps it to [0.28, 1]. At phase 0.25, sin(π/2) = 1, so pulse = 1 and alive = 1.
                // At phase 0.75, pulse = 0 and alive = 0.28.
                float pulse = 0.5f + 0.5f * Mathf.Sin(visualStatePhase * Mathf.PI * 2.0f);
                float alive = Mathf.Clamp01(0.28f + pulse * 0.72f);
                if (radarContacts != null && radarContacts.enabled)
                {
                    Color alertColor = visualStateColor;
                    // Contact alpha runs from 0.20 to 0.92 with alive and is then scaled by
                    // visualStateAlpha. For example, alive 1 and visualStateAlpha 0.5 give 0.46.
                    alertColor.a = Mathf.Clamp01(Mathf.Lerp(0.20f, 0.92f, alive) * visualStateAlpha);
                    radarContacts.color = alertColor;
                }
                if (radarPulse != null && radarPulse.enabled)
                {
                    // expand is a sawtooth that repeats every 1/0.55 ≈ 1.82 units of phase. The
                    // ring grows from scale 0.62 to 1.10 while its alpha fades from
                    // 0.48·visualStateAlpha to 0. At expand 0.5 the scale is 0.86 and the alpha is
                    // 0.24·visualStateAlpha. radarPulseRect is written whenever radarPulse is
                    // enabled.
                    float expand = Mathf.Repeat(visualStatePhase * 0.55f, 1.0f);
                    radarPulseRect.localScale = Vector3.one * Mathf.Lerp(0.62f, 1.10f, expand);
                    Color b = visualStateColor;
                    b.a = Mathf.Clamp01((1.0f - expand) * 0.48f * visualStateAlpha);
                    radarPulse.color = b;
                }
                if (stateOverlay != null && stateOverlay.enabled)
                {
                    // The overlay stays white and only its alpha pulses, between 0.45 and 0.92. It
                    // rotates at 0.42 of the sweep speed, so it trails the sweep.
                    float sweep = Mathf.Clamp01(Mathf.Lerp(0.45f, 0.92f, alive) * visualStateAlpha);
                    Color overlayColor = Color.white;
                    overlayColor.a = sweep;
                    stateOverlay.color = overlayColor;
                    stateOverlayRect.localEulerAngles = new Vector3(0.0f, 0.0f, -radarPhase * visualStateSweepSpeed * 0.42f);
                }

                // The ring and sweep tints do not pulse. They hold a fixed share of
                // visualStateAlpha: 0.34 for the ring and 0.42 for the sweep. Their Image
                // components are looked up every frame.
                Color ring = visualStateColor;
                ring.a = Mathf.Clamp01(0.34f * visualStateAlpha);
                if (radarRingRect != null)
                {
                    Image img = radarRingRect.GetComponent<Image>();
                    if (img != null) img.color = ring;
                }

                if (radarSweepRect != null)
                {
                    Image img = radarSweepRect.GetComponent<Image>();
                    if (img != null)
                    {
                        Color sweep = visualStateColor;
                        sweep.a = Mathf.Clamp01(0.42f * visualStateAlpha);
                        img.color = sweep;
                    }
                }

                // The icon keeps identityTint's RGB, and its alpha never drops below 0.68. With
                // alive 0.28 and visualStateAlpha 1, the alpha is 0.68 + 0.32·0.28 = 0.7696.
                Color iconColor = identityTint;
                iconColor.a = Mathf.Clamp01(0.68f + 0.32f * alive * visualStateAlpha);
                if (identityIcon != null) identityIcon.color = iconColor;
            }
            /// <summary>
            /// Does nothing while the card root is inactive. During the entry animation it returns
            /// before any other update, so the effects and transitions start only after entry
            /// completes.
            /// </summary>
            internal void Tick(float deltaTime)
            {
                if (!root.activeSelf) return;
                if (entryAnimating)
                {
                    entryElapsed += deltaTime;
                    // Progress is elapsed time over EntryDuration, clamped to 1, and then eased.
                    // The eased value fades the group in, slides it from entryBaseX − 20 to
                    // entryBaseX, and scales it from 0.97 to 1. At eased 0.5 the offset is −10 and
                    // the scale is 0.985.
                    float entryProgress = Mathf.Clamp01(entryElapsed / DTIOTacticalPanelTheme.EntryDuration);
                    float entryEased = DTIOHudTheme.EaseOutCubic(entryProgress);
                    RectTransform rect = root.GetComponent<RectTransform>();
                    entryGroup.alpha = entryEased;
                    rect.anchoredPosition = new Vector2(entryBaseX + Mathf.Lerp(-20.0f, 0.0f, entryEased), rect.anchoredPosition.y);
                    rect.localScale = Vector3.one * Mathf.Lerp(0.97f, 1.0f, entryEased);
                    // On completion, alpha is pinned to exactly 1 and input is switched on here.
                    // Until then the frame ends early.
                    if (entryProgress >= 1.0f) { entryAnimating = false; entryGroup.alpha = 1.0f; entryGroup.interactable = true; entryGroup.blocksRaycasts = true; }
                    else { return; }
                }
                TickIdentityFx(deltaTime);
                // Uses the same sine as TickIdentityFx. Because that call has already advanced the
                // phase, the recovery and projection pulses stay in step with the identity pulse.
                float recoveryPulse = 0.5f + 0.5f * Mathf.Sin(visualStatePhase * Mathf.PI * 2.0f);
                if (damageRecoveryRoot.activeSelf)
                {
                    // The discard confirmation expires on unscaled time, so it still times out
                    // while game time is scaled or paused. The label and skin are reset here, so
                    // the button reverts without waiting for another RenderDamageRecovery call.
                    if (discardArmed && Time.unscaledTime > discardArmedUntil)
                    {
                        discardArmed = false;
                        DTIOTacticalPanelUnityView.SetText(discardDroneButtonLabel, DTIOLocalization.Get("dtioTacticalEmergencyDiscard"));
                        DTIOTacticalPanelUnityView.SetButtonSkin(discardDroneButtonImage, DTIOTacticalPanelUnityView.buttonSprite, DTIOTacticalPanelTheme.Button);
                    }
                    // The damage signal flashes red with alpha between 0.54 and 1.0.
                    if (damageRecoverySignal != null && damageRecoverySignal.enabled) { Color signalColor = DTIOTacticalPanelTheme.Red; signalColor.a = Mathf.Lerp(0.54f, 1.0f, recoveryPulse); damageRecoverySignal.color = signalColor; }
                }
                // Both projections pulse between alpha 0.62 and 0.96. SetProjectionAlpha skips
                // disabled images, so a slot with no resolved sprite stays hidden.
                float projectionAlpha = Mathf.Lerp(0.62f, 0.96f, recoveryPulse);
                SetProjectionAlpha(weaponProjection, projectionAlpha);
                SetProjectionAlpha(supportProjection, projectionAlpha);
                // Progress moves linearly toward 0 or 1 by deltaTime/DrawerDuration, so a full
                // open or close takes DrawerDuration seconds and a reversal mid-way continues from
                // the current point. Easing is applied only to the displayed value.
                float target = drawerTarget ? 1.0f : 0.0f;
                drawerProgress = Mathf.MoveTowards(drawerProgress, target, deltaTime / DTIOTacticalPanelTheme.DrawerDuration);
                float eased = DTIOHudTheme.EaseOutCubic(drawerProgress);
                // The policy explanation can only show while the drawer target is closed. Opening
                // the drawer fades it out even if policyInfoTarget is still set.
                float policyTarget = policyInfoTarget && !drawerTarget ? 1.0f : 0.0f;
                policyInfoProgress = Mathf.MoveTowards(policyInfoProgress, policyTarget, deltaTime / DTIOTacticalPanelTheme.DrawerDuration);
                float policyEased = DTIOHudTheme.EaseOutCubic(policyInfoProgress);
                policyInfoGroup.alpha = policyEased;
                // The explanation slides down 8 units as it fades in.
                policyInfoRect.anchoredPosition = new Vector2(22, Mathf.Lerp(-423.0f, -431.0f, policyEased));
                drawerGroup.alpha = eased;
                // policyShift lowers the overview controls to make room for the explanation, and
                // it vanishes as the drawer opens. With eased 0 and policyEased 1 the shift is the
                // full PolicyInfoShift. With eased 0.5 and policyEased 0.5 it is
                // 0.25·PolicyInfoShift.
                float policyShift = (1.0f - eased) * policyEased * PolicyInfoShift;
                // The service title and its three buttons move between their overview and expanded
                // rows with the drawer. The buttons sit in columns at x 22, 148 and 274, 126
                // apart.
                float serviceTitleY = Mathf.Lerp(ServiceOverviewTitleY - policyShift, ServiceExpandedTitleY, eased);
                float serviceButtonY = Mathf.Lerp(ServiceOverviewButtonY - policyShift, ServiceExpandedButtonY, eased);
                serviceTitleRect.anchoredPosition = new Vector2(22, serviceTitleY);
                repairButtonRect.anchoredPosition = new Vector2(22, serviceButtonY);
                reloadButtonRect.anchoredPosition = new Vector2(148, serviceButtonY);
                backpackButtonRect.anchoredPosition = new Vector2(274, serviceButtonY);
                // The utility rows follow only policyShift. They do not move with the drawer.
                openBackpackButtonRect.anchoredPosition = new Vector2(22, UtilityBackpackY - policyShift);
                dialogButtonRect.anchoredPosition = new Vector2(214, UtilityBackpackY - policyShift);
                takeDroneButtonRect.anchoredPosition = new Vector2(22, UtilityActionY - policyShift);
                attackRangeButtonRect.anchoredPosition = new Vector2(214, UtilityActionY - policyShift);
                drawerRect.anchoredPosition = new Vector2(22, Mathf.Lerp(ServiceOverviewDrawerY, ServiceExpandedDrawerY, eased));
                // The drawer accepts input only when it is meant to be open and has eased past
                // 0.9. Closing cuts input immediately, before the fade-out ends.
                drawerGroup.blocksRaycasts = drawerTarget && eased > 0.9f;
                drawerGroup.interactable = drawerGroup.blocksRaycasts;

                // The rename editor uses its own RenameDuration and accepts input above 0.82. Its
                // root is deactivated only once progress is back to 0, so the closing fade can
                // play.
                float renameTargetProgress = renameTarget ? 1.0f : 0.0f;
                renameProgress = Mathf.MoveTowards(renameProgress, renameTargetProgress, deltaTime / DTIOTacticalPanelTheme.RenameDuration);
                float renameEased = DTIOHudTheme.EaseOutCubic(renameProgress);
                renameEditorGroup.alpha = renameEased;
                renameEditorRect.anchoredPosition = new Vector2(18, Mathf.Lerp(-48.0f, -54.0f, renameEased));
                renameEditorGroup.blocksRaycasts = renameTarget && renameEased > 0.82f;
                renameEditorGroup.interactable = renameEditorGroup.blocksRaycasts;
                if (!renameTarget && renameProgress <= 0.0f && renameEditorRoot.activeSelf) renameEditorRoot.SetActive(false);

                // The transfer plan also requires the drawer target, so closing the drawer
                // collapses the plan too. It rises from y −304 to −292 and takes input above 0.88.
                float transferTarget = transferPlanTarget && drawerTarget ? 1.0f : 0.0f;
                transferPlanProgress = Mathf.MoveTowards(transferPlanProgress, transferTarget, deltaTime / DTIOTacticalPanelTheme.DrawerDuration);
                float transferEased = DTIOHudTheme.EaseOutCubic(transferPlanProgress);
                transferPlanGroup.alpha = transferEased;
                transferPlanRect.anchoredPosition = new Vector2(10, Mathf.Lerp(-304.0f, -292.0f, transferEased));
                transferPlanGroup.blocksRaycasts = transferPlanTarget && transferEased > 0.88f;
                transferPlanGroup.interactable = transferPlanGroup.blocksRaycasts;
            }

            /// <summary>
            /// Grows four parallel lists together: names, qualities, buttons and labels. A given
            /// index refers to the same option in all four. The lists never shrink and always hold
            /// at least 8 entries. Each new button starts inactive with an empty name and sits 38
            /// units below the previous one; index 2 lands at y −80.
            /// </summary>
            private void EnsureModuleOptionCapacity(int requiredCount)
            {
                requiredCount = Mathf.Max(8, requiredCount);
                while (moduleOptionButtons.Count < requiredCount)
                {
                    // optionIndex is declared inside the loop, so each click delegate captures its
                    // own index rather than the final count.
                    int optionIndex = moduleOptionButtons.Count;
                    moduleOptionNames.Add(string.Empty);
                    moduleOptionQualities.Add(0);
                    Button optionButton = DTIOTacticalPanelUnityView.CreateButton("ModuleOption" + optionIndex, moduleOptionContent, "—", 8, -4 - optionIndex * 38, 341.33f, 33, delegate
                    {
                        // The name and quality are read when the button is clicked, so later
                        // renders that rewrite the lists change what is requested. The click is
                        // ignored while entityId is negative or the option name is empty. The
                        // drone is focused before the change is requested, with −1 as the last
                        // argument.
                        if (entityId >= 0 && !string.IsNullOrEmpty(moduleOptionNames[optionIndex]))
                        {
                            DTIOOperationPanelSessionController.FocusTacticalDrone(entityId);
                            DTIOOperationPanelSessionController.RequestTacticalModuleChange(entityId, moduleOptionNames[optionIndex], moduleOptionQualities[optionIndex], -1);
                        }
                    }, DTIOUISoundCue.ModuleInstall);
                    // Restyles the generated label as small left-aligned text with a 12-unit left
                    // inset.
                    Text optionLabel = optionButton.GetComponentInChildren<Text>();
                    optionLabel.fontSize = 11;
                    optionLabel.alignment = TextAnchor.MiddleLeft;
                    optionLabel.rectTransform.offsetMin = new Vector2(12, 0);
                    optionButton.gameObject.SetActive(false);
                    moduleOptionButtons.Add(optionButton);
                    moduleOptionLabels.Add(optionLabel);
                }
            }

            /// <summary>
            /// Scans the slots in order. The first slot that resolves a weapon sprite fills the
            /// weapon projection, and the first that resolves a support sprite fills the support
            /// projection; one item may fill both. The scan stops once both are found. Empty, null
            /// and excluded slots are skipped. A null list hides both projections. The projection
            /// labels are hidden in every case.
            /// </summary>
            private void RenderModuleProjections(IList<DTIOModuleSlotViewModel> moduleSlots)
            {
                Sprite weaponProjectionSprite = null;
                Sprite supportProjectionSprite = null;
                for (int slotIndex = 0; moduleSlots != null && slotIndex < moduleSlots.Count; slotIndex++)
                {
                    DTIOModuleSlotViewModel slot = moduleSlots[slotIndex];
                    if (slot == null || slot.Empty || string.IsNullOrEmpty(slot.ItemName)) continue;
                    string itemName = slot.ItemName;
                    if (IsAuxiliaryProjectionExcluded(itemName)) continue;
                    if (weaponProjectionSprite == null) weaponProjectionSprite = ResolveWeaponProjectionSprite(itemName);
                    if (supportProjectionSprite == null) supportProjectionSprite = ResolveSupportProjectionSprite(itemName);
                    if (weaponProjectionSprite != null && supportProjectionSprite != null) break;
                }
                weaponProjection.sprite = weaponProjectionSprite;
                weaponProjection.enabled = weaponProjectionSprite != null;
                supportProjection.sprite = supportProjectionSprite;
                supportProjection.enabled = supportProjectionSprite != null;
                OrientProjectionVertical(weaponProjection);
                OrientProjectionVertical(supportProjection);
                weaponProjectionLabel.gameObject.SetActive(false);
                supportProjectionLabel.gameObject.SetActive(false);
            }

            /// <summary>
            /// Rotates the image 90° about Z so the projection sprite appears vertical. A null
            /// image is ignored.
            /// </summary>
            private static void OrientProjectionVertical(Image projection)
            {
                if (projection == null) return;
                projection.rectTransform.localEulerAngles = new Vector3(0.0f, 0.0f, 90.0f);
            }

            /// <summary>
            /// The first matching rule wins, and all matches are case-insensitive substrings apart
            /// from the exact name check. Stun items are tested first. Machine guns, SMGs and
            /// shotguns share one sprite. An unmatched name returns null.
            /// </summary>
            private static Sprite ResolveWeaponProjectionSprite(string itemName)
            {
                if (string.Equals(itemName, "modRoboticDroneStunWeaponMod", StringComparison.OrdinalIgnoreCase) || itemName.IndexOf("RoboticDroneStunWeapon", StringComparison.OrdinalIgnoreCase) >= 0 || itemName.IndexOf("眩晕模组", StringComparison.OrdinalIgnoreCase) >= 0)
                    return DTIOTacticalPanelUnityView.stunProjectionSprite;
                if (itemName.IndexOf("MachineGun", StringComparison.OrdinalIgnoreCase) >= 0 || itemName.IndexOf("SMG", StringComparison.OrdinalIgnoreCase) >= 0 || itemName.IndexOf("Shotgun", StringComparison.OrdinalIgnoreCase) >= 0)
                    return DTIOTacticalPanelUnityView.machineGunProjectionSprite;
                // Any name containing "sniper" in any casing, such as "gunSNIPERmod", resolves to
                // the sniper sprite.
                if (itemName.IndexOf("Sniper", StringComparison.OrdinalIgnoreCase) >= 0) return DTIOTacticalPanelUnityView.sniperProjectionSprite;
                if (itemName.IndexOf("Launcher", StringComparison.OrdinalIgnoreCase) >= 0) return DTIOTacticalPanelUnityView.launcherProjectionSprite;
                if (itemName.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0) return DTIOTacticalPanelUnityView.laserProjectionSprite;
                return null;
            }

            /// <summary>
            /// Items matched here produce no projection at all: RenderModuleProjections skips them
            /// before either resolver runs.
            /// </summary>
            private static bool IsAuxiliaryProjectionExcluded(string itemName)
            {
                return string.Equals(itemName, "modDTIODroneGunShockKit", StringComparison.OrdinalIgnoreCase) || itemName.IndexOf("DTIODroneGunShockKit", StringComparison.OrdinalIgnoreCase) >= 0 || itemName.IndexOf("无人机电击套件", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Prospector is checked first, then repair, then medic and heal. For repair, the
            /// dedicated projection sprite is used if present, otherwise the repair icon. An
            /// unmatched name returns null.
            /// </summary>
            private static Sprite ResolveSupportProjectionSprite(string itemName)
            {
                if (string.Equals(itemName, "modDTIODroneProspectorModule", StringComparison.OrdinalIgnoreCase)
                    || itemName.IndexOf("DTIODroneProspectorModule", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemName.IndexOf("Prospector", StringComparison.OrdinalIgnoreCase) >= 0)
                    return DTIOTacticalPanelUnityView.prospectorProjectionSprite;
                if (string.Equals(itemName, "modDTIODroneRepairModule", StringComparison.OrdinalIgnoreCase) || itemName.IndexOf("DTIODroneRepairModule", StringComparison.OrdinalIgnoreCase) >= 0 || itemName.IndexOf("无人机维修模组", StringComparison.OrdinalIgnoreCase) >= 0)
                    return DTIOTacticalPanelUnityView.repairProjectionSprite != null ? DTIOTacticalPanelUnityView.repairProjectionSprite : DTIOTacticalPanelUnityView.repairIconSprite;
                if (string.Equals(itemName, "modRoboticDroneMedicMod", StringComparison.OrdinalIgnoreCase) || itemName.IndexOf("RoboticDroneMedicMod", StringComparison.OrdinalIgnoreCase) >= 0 || itemName.IndexOf("Medic", StringComparison.OrdinalIgnoreCase) >= 0 || itemName.IndexOf("Heal", StringComparison.OrdinalIgnoreCase) >= 0)
                    return DTIOTacticalPanelUnityView.medicalProjectionSprite;
                return null;
            }

            /// <summary>
            /// Removes everything from the last "  Q" (two spaces then Q) onward, so "Laser  Q3"
            /// becomes "Laser". The strip applies only when the match is after position 0. A null
            /// or empty result returns an empty string without formatting.
            /// </summary>
            private static string BuildProjectionLabel(string moduleLabel)
            {
                string label = moduleLabel ?? string.Empty;
                int qualityIndex = label.LastIndexOf("  Q", StringComparison.OrdinalIgnoreCase);
                if (qualityIndex > 0) label = label.Substring(0, qualityIndex);
                return string.IsNullOrEmpty(label) ? string.Empty : DTIOLocalization.Format("dtioTacticalModuleActivated", label);
            }

            /// <summary>
            /// Replaces the whole colour with Cyan at the given alpha, so any earlier tint is
            /// discarded. Null or disabled images are left alone.
            /// </summary>
            private static void SetProjectionAlpha(Image image, float alpha)
            {
                if (image == null || !image.enabled) return;
                Color color = DTIOTacticalPanelTheme.Cyan;
                color.a = alpha;
                image.color = color;
            }

            private void ShowPolicyExplanation(DTIODroneCombatPolicy policy)
            {
                // Any policy other than Silent or Aggressive uses the Normal description.
                string key = policy == DTIODroneCombatPolicy.Silent ? "dtioTacticalPolicySilentDescription" : policy == DTIODroneCombatPolicy.Aggressive ? "dtioTacticalPolicyAggressiveDescription" : "dtioTacticalPolicyNormalDescription";
                DTIOTacticalPanelUnityView.SetText(policyInfoText, DTIOLocalization.Get(key));
                // Only sets the target. Tick fades the panel in, provided the drawer target is
                // closed.
                policyInfoTarget = true;
            }

            private void HidePolicyExplanation() { policyInfoTarget = false; }

            /// <summary>
            /// Emergency repair is clickable only when no emergency command is pending and at least
            /// 5 kits are counted. When clickable it gets the red warning skin. While pending, its
            /// label is prefixed with "... ".
            /// </summary>
            private void RenderDamageRecovery(DTIOTacticalDroneCardViewModel model)
            {
                damageRecoveryRoot.SetActive(true);
                damageRecoverySignal.enabled = damageRecoverySignal.sprite != null;
                DTIOTacticalPanelUnityView.SetText(damageRecoveryTitle, DTIOLocalization.Get("dtioTacticalDroneDamagedTitle"));
                DTIOTacticalPanelUnityView.SetText(damageRecoveryBody, DTIOLocalization.Get("dtioTacticalDroneDamagedBody"));
                DTIOTacticalPanelUnityView.SetText(damageRecoveryCost, DTIOLocalization.Format("dtioTacticalEmergencyRepairCost", model.EmergencyRepairKitCount));
                bool pending = model.EmergencyCommandState == DTIOOperationPanelCommandState.Pending;
                bool canAfford = model.EmergencyRepairKitCount >= 5;
                emergencyRepairButton.interactable = !pending && canAfford;
                DTIOTacticalPanelUnityView.SetText(emergencyRepairButtonLabel, pending ? "... " + DTIOLocalization.Get("dtioTacticalEmergencyRepair") : DTIOLocalization.Get("dtioTacticalEmergencyRepair"));
                DTIOTacticalPanelUnityView.SetButtonSkin(emergencyRepairButtonImage, emergencyRepairButton.interactable ? DTIOTacticalPanelUnityView.buttonWarningSprite : DTIOTacticalPanelUnityView.buttonSprite, emergencyRepairButton.interactable ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Button);
                emergencyRepairButtonLabel.color = emergencyRepairButton.interactable ? DTIOTacticalPanelTheme.Text : DTIOTacticalPanelTheme.Dim;
                // Expires the discard confirmation here too, so a stale arm is not shown as the
                // confirm label.
                if (discardArmed && Time.unscaledTime > discardArmedUntil)
                {
                    discardArmed = false;
                }
                // Discard is blocked only while a command is pending. The kit count does not
                // affect it.
                discardDroneButton.interactable = !pending;
                DTIOTacticalPanelUnityView.SetText(discardDroneButtonLabel, discardArmed ? DTIOLocalization.Get("dtioTacticalEmergencyDiscardConfirm") : DTIOLocalization.Get("dtioTacticalEmergencyDiscard"));
                DTIOTacticalPanelUnityView.SetButtonSkin(discardDroneButtonImage, discardArmed ? DTIOTacticalPanelUnityView.buttonWarningSprite : DTIOTacticalPanelUnityView.buttonSprite, discardArmed ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Button);
                discardDroneButtonLabel.color = discardArmed ? DTIOTacticalPanelTheme.Text : DTIOTacticalPanelTheme.Red;
                // A pending command replaces the model's feedback. The missing-kit message appears
                // only when there is no other feedback.
                string feedback = pending ? DTIOLocalization.Get("dtioTacticalCommandPending") : model.EmergencyFeedback;
                if (string.IsNullOrEmpty(feedback) && !canAfford) feedback = DTIOLocalization.Get("dtioTacticalEmergencyRepairKitMissing");
                DTIOTacticalPanelUnityView.SetText(damageRecoveryFeedback, feedback);
                // Feedback is red for a rejected or unknown result, or when kits are short;
                // otherwise it is muted.
                damageRecoveryFeedback.color = model.EmergencyCommandState == DTIOOperationPanelCommandState.Rejected || model.EmergencyCommandState == DTIOOperationPanelCommandState.UnknownResult || !canAfford ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Muted;
            }

            /// <summary>
            /// Hiding forces the drawer transparent and non-interactive at once, without a fade. It
            /// also cancels the rename and deactivates its editor immediately. Showing restores
            /// nothing directly: Tick reapplies the drawer alpha from drawerProgress on the next
            /// frame.
            /// </summary>
            private void SetStandardControlsVisible(bool visible)
            {
                renameButton.gameObject.SetActive(visible);
                serviceTitleRect.gameObject.SetActive(visible);
                repairButton.gameObject.SetActive(visible);
                reloadButton.gameObject.SetActive(visible);
                backpackButton.gameObject.SetActive(visible);
                drawerRect.gameObject.SetActive(visible);
                if (!visible)
                {
                    drawerGroup.alpha = 0.0f;
                    drawerGroup.interactable = false;
                    drawerGroup.blocksRaycasts = false;
                    renameTarget = false;
                    renameEditorRoot.SetActive(false);
                }
            }

            /// <summary>
            /// Toggles the overview widgets as a group. Fill bars are hidden through their parent
            /// objects, so each bar's track goes with it.
            /// </summary>
            private void SetOverviewVisible(bool visible)
            {
                identityWell.SetActive(visible);
                health.gameObject.SetActive(visible);
                ammo.gameObject.SetActive(visible);
                battery.gameObject.SetActive(visible);
                cargo.gameObject.SetActive(visible);
                endurance.gameObject.SetActive(visible);
                healthFill.parent.gameObject.SetActive(visible);
                ammoFill.parent.gameObject.SetActive(visible);
                batteryFill.parent.gameObject.SetActive(visible);
                cargoFill.parent.gameObject.SetActive(visible);
                policyKey.gameObject.SetActive(visible);
                policyFeedback.gameObject.SetActive(visible);
                for (int i = 0; i < policyButtons.Length; i++) policyButtons[i].gameObject.SetActive(visible);
                openBackpackButton.gameObject.SetActive(visible);
                dialogButton.gameObject.SetActive(visible);
                takeDroneButton.gameObject.SetActive(visible);
                attackRangeButton.gameObject.SetActive(visible);
                policyInfoRoot.SetActive(visible);
            }

            /// <summary>
            /// drawerKind is a single value, so at most one of the three service buttons is
            /// highlighted. With a base button sprite, the colour stays white and the sprite
            /// carries the state. Without one, the fill colour does. The active sprite is used only
            /// when it exists.
            /// </summary>
            private void ApplyServiceButtonVisuals(DTIOOperationPanelDrawerKind drawerKind)
            {
                bool maintenanceActive = drawerKind == DTIOOperationPanelDrawerKind.Maintenance;
                bool reloadActive = drawerKind == DTIOOperationPanelDrawerKind.Reload;
                bool backpackActive = drawerKind == DTIOOperationPanelDrawerKind.Modules;
                repairButtonImage.color = DTIOTacticalPanelUnityView.buttonSprite != null ? Color.white : maintenanceActive ? DTIOTacticalPanelTheme.Drawer : DTIOTacticalPanelTheme.Button;
                repairButtonImage.sprite = maintenanceActive && DTIOTacticalPanelUnityView.buttonActiveSprite != null ? DTIOTacticalPanelUnityView.buttonActiveSprite : DTIOTacticalPanelUnityView.buttonSprite;
                reloadButtonImage.color = DTIOTacticalPanelUnityView.buttonSprite != null ? Color.white : reloadActive ? DTIOTacticalPanelTheme.Drawer : DTIOTacticalPanelTheme.Button;
                reloadButtonImage.sprite = reloadActive && DTIOTacticalPanelUnityView.buttonActiveSprite != null ? DTIOTacticalPanelUnityView.buttonActiveSprite : DTIOTacticalPanelUnityView.buttonSprite;
                backpackButtonImage.color = DTIOTacticalPanelUnityView.buttonSprite != null ? Color.white : backpackActive ? DTIOTacticalPanelTheme.Drawer : DTIOTacticalPanelTheme.Button;
                backpackButtonImage.sprite = backpackActive && DTIOTacticalPanelUnityView.buttonActiveSprite != null ? DTIOTacticalPanelUnityView.buttonActiveSprite : DTIOTacticalPanelUnityView.buttonSprite;
                repairButtonLabel.color = maintenanceActive ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Text;
                reloadButtonLabel.color = reloadActive ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Text;
                backpackButtonLabel.color = backpackActive ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Text;
            }

            private void SetPolicy(DTIOTacticalDroneCardViewModel model)
            {
                DTIODroneCombatPolicy policy = model.CombatPolicy;
                bool online = model.Online;
                // Button indices map Aggressive to 0 and Silent to 2. Any other current policy
                // maps to 1.
                int active = policy == DTIODroneCombatPolicy.Aggressive ? 0 : policy == DTIODroneCombatPolicy.Silent ? 2 : 1;
                // pendingIndex is −1 when the requested policy is none of the three, so no button
                // shows as pending.
                int pendingIndex = model.RequestedCombatPolicy == DTIODroneCombatPolicy.Aggressive ? 0 : model.RequestedCombatPolicy == DTIODroneCombatPolicy.Silent ? 2 : model.RequestedCombatPolicy == DTIODroneCombatPolicy.Normal ? 1 : -1;
                // A pending or succeeded command locks every policy button.
                bool commandLocked = model.PolicyCommandState == DTIOOperationPanelCommandState.Pending || model.PolicyCommandState == DTIOOperationPanelCommandState.Succeeded;
                bool canChange = online && (model.Capabilities & DTIODronePanelCapability.CombatPolicy) != 0;
                // Pending outranks active for colour, sprite and prefix. The active mark requires
                // the drone to be online. For example, with Normal current and Silent pending,
                // button 2 shows "… " in Magenta, button 1 shows "◆ " in Cyan, and no button is
                // clickable.
                for (int k = 0; k < policyImages.Length; k++)
                {
                    bool isActive = (k == active) && online;
                    bool isPending = k == pendingIndex && model.PolicyCommandState == DTIOOperationPanelCommandState.Pending;
                    policyImages[k].color = DTIOTacticalPanelUnityView.buttonSprite != null ? Color.white : isPending ? DTIOTacticalPanelTheme.Magenta : isActive ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button;
                    policyImages[k].sprite = isPending && DTIOTacticalPanelUnityView.buttonWarningSprite != null ? DTIOTacticalPanelUnityView.buttonWarningSprite : isActive && DTIOTacticalPanelUnityView.buttonActiveSprite != null ? DTIOTacticalPanelUnityView.buttonActiveSprite : DTIOTacticalPanelUnityView.buttonSprite;
                    policyLabels[k].color = isPending ? DTIOTacticalPanelTheme.Text : isActive ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Muted;
                    DTIOTacticalPanelUnityView.SetText(policyLabels[k], (isPending ? "… " : isActive ? "◆ " : string.Empty) + policyBaseLabels[k]);
                    policyButtons[k].interactable = canChange && !commandLocked && k != active;
                }
                DTIOTacticalPanelUnityView.SetText(policyFeedback, model.PolicyFeedback);
                // Policy feedback is red on a rejected or unknown result, Magenta while pending,
                // and muted otherwise.
                policyFeedback.color = model.PolicyCommandState == DTIOOperationPanelCommandState.Rejected || model.PolicyCommandState == DTIOOperationPanelCommandState.UnknownResult ? DTIOTacticalPanelTheme.Red : model.PolicyCommandState == DTIOOperationPanelCommandState.Pending ? DTIOTacticalPanelTheme.Magenta : DTIOTacticalPanelTheme.Muted;
            }

        }
    }
}
