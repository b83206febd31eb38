/*
 * Renders one drone card from a tactical view model onto Unity UI objects that already exist on
 * the card. Render is the entry point. It hides the card for a missing or invisible model and
 * checks whether the card now shows a different entity. It then either switches to the
 * damage-recovery layout or fills the standard controls and the reload, maintenance and module
 * drawers. Between calls the card keeps the bound entity id, drawer and rename animation targets,
 * a log signature and the previous command states, which feed the sound feedback. SetVisualState
 * chooses an overlay sprite and radar animation speeds for the drone's state, and falls back to
 * the radar layers when no sprite exists.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    public static partial class DTIOTacticalPanelUnityView
    {
        private sealed partial class DroneCardView
        {
            /// <summary>
            /// Rewrites every visible part of the card on each call, so it is safe to call
            /// repeatedly with fresh models; per-card state that must survive (drafts, animation
            /// targets) is only reset when the bound entity changes.
            /// </summary>
            internal void Render(DTIOTacticalDroneCardViewModel model)
            {
                // Setting entityId to -1 makes the next visible model count as rebound unless its
                // EntityId is also -1, so a reused card never keeps the old drone's transient
                // state.
                if (model == null || !model.Visible) { entityId = -1; root.SetActive(false); return; }
                root.SetActive(true);
                // rebound marks a switch to a different drone; it resets the discard arm, skips
                // sound playback and forces the visual state and drawer animations to restart.
                bool rebound = entityId != model.EntityId;
                entityId = model.EntityId;
                renderedName = model.Name;
                renderedAvatarId = model.AvatarId;
                renderedAvatarColorRgb = model.AvatarColorRgb;
                renderedNameColorRgb = model.NameColorRgb;
                if (rebound) { discardArmed = false; discardArmedUntil = 0f; }
                // Colour priority is damage recovery red first, then plain white when a card
                // sprite exists so the sprite shows untinted, then the focused or normal theme
                // colour.
                surface.color = model.DamageRecovery ? new Color(.66f, .13f, .17f, 1) : cardSprite != null ? Color.white : model.Focused ? DTIOTacticalPanelTheme.CardFocused : DTIOTacticalPanelTheme.Card;
                focusRail.enabled = model.Focused;
                focusRail.color = model.DamageRecovery ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Cyan;
                // While the rename editor is open, the draft avatar and colours are shown instead
                // of the model's, so a refresh does not overwrite choices the player has not yet
                // applied.
                SetText(name, model.Name); SetText(status, model.Status); ApplyIdentityAppearance(renameTarget ? identityDraftAvatarId : renderedAvatarId, renameTarget ? identityDraftAvatarColorRgb : renderedAvatarColorRgb, renameTarget ? identityDraftNameColorRgb : renderedNameColorRgb);
                // model.Visible is always true at this point because of the early return; the
                // button also needs the drone online and the Rename capability bit.
                renameButton.interactable = model.Visible && model.Online && (model.Capabilities & DTIODronePanelCapability.Rename) != 0;
                SetText(identity, string.Empty);
                SetText(health, DTIOLocalization.Format("dtioTacticalHealthMetric", model.Health));
                SetText(ammo, DTIOLocalization.Format("dtioTacticalAmmoTotalMetric", model.Ammo)); SetText(battery, DTIOLocalization.Format("dtioTacticalPowerMetric", model.Battery)); SetText(cargo, DTIOLocalization.Format("dtioTacticalCargoMetric", model.Cargo)); SetText(endurance, DTIOLocalization.Format("dtioTacticalEnduranceMetric", model.Endurance));
                SetFill(healthFill, model.HealthFill); SetFill(ammoFill, model.AmmoFill); SetFill(batteryFill, model.BatteryFill); SetFill(cargoFill, model.CargoFill);
                // Offline wins over shutdown, which wins over normal cyan; the next line then
                // forces red for damage recovery regardless of the others.
                status.color = !model.Online ? DTIOTacticalPanelTheme.Dim : model.Shutdown ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Cyan;
                if (model.DamageRecovery) status.color = DTIOTacticalPanelTheme.Red;
                // Passing rebound as the immediate flag reapplies the overlay and speeds even when
                // the new drone happens to have the same state as the old one.
                SetVisualState(model.VisualState, rebound);
                if (model.DamageRecovery)
                {
                    // Damage recovery collapses the drawer, policy info and rename editor and
                    // hides the overview and standard controls before drawing its own layout.
                    drawerTarget = false; policyInfoTarget = false; CloseRename(); SetOverviewVisible(false); SetStandardControlsVisible(false); RenderDamageRecovery(model);
                    // The sound state still updates on this path, so command results are heard
                    // while the card is in recovery.
                    UpdateCommandSoundState(model, rebound);
                    // Returning here leaves ammo, battery and module data from the last standard
                    // render untouched until the card leaves recovery.
                    return;
                }
                // Leaving or skipping recovery hides its root and disarms the discard
                // confirmation, so a later entry into recovery starts unarmed.
                damageRecoveryRoot.SetActive(false); discardArmed = false; SetStandardControlsVisible(true); SetPolicy(model);
                RenderModuleProjections(model.ModuleSlots);
                // A pending repair disables the maintenance repair button and replaces the
                // maintenance feedback further down.
                bool repairPending = model.RepairCommandState == DTIOOperationPanelCommandState.Pending;
                // The same button starts a drone that needs startup; otherwise it opens
                // maintenance, and the label is chosen to match.
                repairButton.interactable = model.Online && (model.Capabilities & DTIODronePanelCapability.Repair) != 0; SetText(repairButtonLabel, model.NeedsStartup ? DTIOLocalization.Get("dtioTacticalStartDrone") : DTIOLocalization.Get("dtioTacticalMaintenance"));
                reloadButton.interactable = model.Online && (model.Capabilities & DTIODronePanelCapability.Reload) != 0;
                backpackButton.interactable = model.Online && (model.Capabilities & DTIODronePanelCapability.Modules) != 0;
                openBackpackButton.interactable = model.Online && (model.Capabilities & DTIODronePanelCapability.BackpackMutation) != 0;
                dialogButton.interactable = model.Online; takeDroneButton.interactable = model.Online && (model.Capabilities & DTIODronePanelCapability.Take) != 0;
                // Preview visibility comes from the session controller rather than the model, so
                // the label and skin follow the live preview for this entity.
                bool rangePreviewActive = DTIOOperationPanelSessionController.IsTacticalAttackRangePreviewVisible(model.EntityId);
                attackRangeButton.interactable = model.Online;
                SetText(attackRangeButtonLabel, rangePreviewActive ? "◆ " + DTIOLocalization.Get("dtioTacticalAttackRangePreviewActive") : DTIOLocalization.Get("dtioTacticalAttackRangePreview"));
                SetButtonSkin(attackRangeButtonImage, rangePreviewActive ? buttonActiveSprite : buttonSprite, rangePreviewActive ? DTIOTacticalPanelTheme.Blue : DTIOTacticalPanelTheme.Button);
                attackRangeButtonLabel.color = rangePreviewActive ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Text;
                SetButtonSkin(takeDroneButtonImage, buttonSprite, DTIOTacticalPanelTheme.Button);
                // The shared service button skins are applied first; the startup override below
                // must come after it or it would be overwritten.
                ApplyServiceButtonVisuals(model.DrawerKind);
                // When startup is needed and the maintenance drawer is not already open, the
                // repair button is marked as a warning; without a warning sprite it falls back to
                // the plain sprite tinted red.
                if (model.NeedsStartup && model.DrawerKind != DTIOOperationPanelDrawerKind.Maintenance) { repairButtonImage.sprite = buttonWarningSprite != null ? buttonWarningSprite : buttonSprite; repairButtonImage.color = buttonWarningSprite != null ? Color.white : DTIOTacticalPanelTheme.Red; repairButtonLabel.color = DTIOTacticalPanelTheme.Red; }
                bool reloadDrawer = model.DrawerKind == DTIOOperationPanelDrawerKind.Reload;
                // In the reload drawer the title uses a different x offset and a narrower width
                // (100 instead of 124); the ammo icon two lines down is also shown only in that
                // drawer.
                drawerTitle.rectTransform.anchoredPosition = new Vector2(reloadDrawer ? ScrollSensitivity : 14f, -8f);
                drawerTitle.rectTransform.sizeDelta = new Vector2(reloadDrawer ? 100f : 124f, 24f);
                ammoServiceTitleIcon.gameObject.SetActive(reloadDrawer && ammoServiceIconSprite != null);
                SetText(drawerTitle, model.DrawerTitle); SetText(drawerBody, model.DrawerBody);
                SetText(reloadWeaponInfo, model.ReloadWeapon);
                SetText(reloadAmmoInfo, model.ReloadAmmoState);
                // The no-ammo text is always assigned, but the next line shows it only in the
                // reload drawer when the option list is empty.
                SetText(reloadEmptyInfo, model.AmmoOptions.Count == 0 ? DTIOLocalization.Get("dtioTacticalNoTransferAmmo") : string.Empty);
                reloadEmptyInfo.gameObject.SetActive(model.DrawerKind == DTIOOperationPanelDrawerKind.Reload && model.AmmoOptions.Count == 0);
                reloadContent.SetActive(model.DrawerKind == DTIOOperationPanelDrawerKind.Reload); maintenanceContent.SetActive(model.DrawerKind == DTIOOperationPanelDrawerKind.Maintenance); backpackContent.SetActive(model.DrawerKind == DTIOOperationPanelDrawerKind.Modules);
                // The selected ammo is rebuilt from the options on every render; if no option is
                // selected, the transfer plan is closed after the loop.
                selectedAmmoName = string.Empty;
                string selectedAmmoLabel = string.Empty;
                int selectedAmmoCount = 0;
                // Walks the fixed pool of ammo buttons; options beyond the pool length are not
                // shown, and surplus buttons are hidden with their stored names cleared. If
                // several options are marked selected, the last one wins.
                for (int slot = 0; slot < ammoOptionButtons.Length; slot++)
                {
                    bool visible = slot < model.AmmoOptions.Count;
                    DTIOAmmoOptionViewModel option = visible ? model.AmmoOptions[slot] : null;
                    ammoOptionButtons[slot].gameObject.SetActive(visible);
                    ammoOptionCounts[slot].gameObject.SetActive(visible);
                    ammoPriorityButtons[slot].gameObject.SetActive(visible);
                    ammoOptionNames[slot] = option != null ? option.ItemName : string.Empty;
                    if (option != null && option.Selected) { selectedAmmoName = option.ItemName; selectedAmmoLabel = option.Label; selectedAmmoCount = option.DroneCount; }
                    SetText(ammoOptionLabels[slot], option != null ? option.Label : "—");
                    // Counts use invariant grouping with no decimals, for example 1234 becomes
                    // "1,234" whatever the player's locale.
                    SetText(ammoOptionCounts[slot], option != null ? option.DroneCount.ToString("N0", CultureInfo.InvariantCulture) : "—");
                    ammoOptionButtons[slot].interactable = visible && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                    SetButtonSkin(ammoOptionButtons[slot].GetComponent<Image>(), option != null && option.Selected ? buttonActiveSprite : buttonSprite, option != null && option.Selected ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button);
                    bool preferredAmmo = option != null && option.Preferred;
                    // The priority button is disabled on the ammo that is already preferred, and
                    // for every option while a service command is pending.
                    ammoPriorityButtons[slot].interactable = visible && !preferredAmmo && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                    SetText(ammoPriorityLabels[slot], preferredAmmo ? "◆ " + DTIOLocalization.Get("dtioTacticalPreferredAmmoActive") : DTIOLocalization.Get("dtioTacticalSetPreferredAmmo"));
                    SetButtonSkin(ammoPriorityButtons[slot].GetComponent<Image>(), preferredAmmo ? buttonActiveSprite : buttonSprite, preferredAmmo ? DTIOTacticalPanelTheme.Blue : DTIOTacticalPanelTheme.Button);
                    ammoPriorityLabels[slot].color = preferredAmmo ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Text;
                }
                SetText(transferPlanAmmo, selectedAmmoLabel);
                if (string.IsNullOrEmpty(selectedAmmoName)) transferPlanTarget = false;
                // The slider is clamped to 0.05..1 and set without firing its change callback,
                // while the label uses the unclamped ratio: a ratio of 0.5 with an estimate of 120
                // shows "50%  → 120", and a ratio of 0.02 shows the slider at 0.05 but the label
                // at "2%".
                reloadRatio.SetValueWithoutNotify(Mathf.Clamp(model.ReloadRatio, .05f, 1f)); SetText(reloadRatioLabel, Mathf.RoundToInt(model.ReloadRatio * 100f) + "%  → " + model.ReloadEstimatedCount);
                transferButton.interactable = model.ReloadEstimatedCount > 0 && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                SetButtonSkin(transferButtonImage, transferButton.interactable ? buttonActiveSprite : buttonSprite, transferButton.interactable ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button);
                transferButtonLabel.color = transferButton.interactable ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Dim;
                // Unloading needs the drone online, a pending-free service channel and a selected
                // ammo type the drone actually holds, taken from that option's DroneCount.
                unloadButton.interactable = model.Online && selectedAmmoCount > 0 && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                SetButtonSkin(unloadButtonImage, unloadButton.interactable ? buttonActiveSprite : buttonSprite, unloadButton.interactable ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button);
                unloadButtonLabel.color = unloadButton.interactable ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Dim;
                // While a service command is pending its text replaces the feedback; rejected or
                // unknown results turn the feedback red.
                SetText(serviceFeedback, model.ServiceCommandState == DTIOOperationPanelCommandState.Pending ? DTIOLocalization.Get("dtioTacticalCommandPending") : model.ServiceFeedback);
                serviceFeedback.color = model.ServiceCommandState == DTIOOperationPanelCommandState.Rejected || model.ServiceCommandState == DTIOOperationPanelCommandState.UnknownResult ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Muted;
                SetText(maintenanceHealth, DTIOLocalization.Format("dtioTacticalHealthMetric", model.Health) + "  ·  " + DTIOLocalization.Get("dtioTacticalRepairKitHint"));
                // The 0.999 threshold treats a fill that is full except for float rounding as full
                // health, so repair is not offered then.
                maintenanceRepairButton.interactable = model.Online && model.HealthFill < .999f && (model.Capabilities & DTIODronePanelCapability.Repair) != 0 && !repairPending;
                SetText(maintenanceRepairLabel, repairPending ? "… " + DTIOLocalization.Get("dtioTacticalRepair") : DTIOLocalization.Get("dtioTacticalRepair"));
                SetButtonSkin(maintenanceRepairButton.GetComponent<Image>(), maintenanceRepairButton.interactable ? buttonWarningSprite : buttonSprite, maintenanceRepairButton.interactable ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Button);
                int selectedPowerCore = -1; bool selectedPowerCoreEmpty = true;
                // Power core buttons are hidden where the model has no slot. The fill is green at
                // 0.6 or more, cyan from 0.25, otherwise red (0.4 gives cyan), and it is hidden
                // for empty cores. selectedPowerCore stores the model's SlotIndex, not the button
                // index.
                for (int slot=0;slot<powerCoreButtons.Length;slot++) { DTIOPowerCoreSlotViewModel panelSlot = slot < model.PowerCoreSlots.Count ? model.PowerCoreSlots[slot] : null; powerCoreButtons[slot].gameObject.SetActive(panelSlot != null); SetText(powerCoreLabels[slot], panelSlot != null ? panelSlot.Label : "—"); if(powerCoreFills[slot]!=null) { powerCoreFills[slot].gameObject.SetActive(panelSlot!=null && !panelSlot.Empty); SetFill(powerCoreFills[slot], panelSlot!=null ? panelSlot.ChargePercent : 0f); var fillImage=powerCoreFills[slot].GetComponent<Image>(); if(fillImage!=null) { float charge=panelSlot!=null ? panelSlot.ChargePercent : 0f; fillImage.color=charge>=0.6f ? DTIOTacticalPanelTheme.Green : charge>=0.25f ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Red; } } powerCoreButtons[slot].interactable = panelSlot != null && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending; if(panelSlot!=null && panelSlot.Selected) { selectedPowerCore = panelSlot.SlotIndex; selectedPowerCoreEmpty = panelSlot.Empty; } SetButtonSkin(powerCoreButtons[slot].GetComponent<Image>(), panelSlot!=null && panelSlot.Selected ? buttonActiveSprite : buttonSprite, panelSlot!=null && panelSlot.Selected ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button); }
                bool selectedBattery = false;
                // The no-battery text is shown only in the maintenance drawer when there are no
                // battery options.
                batteryEmptyInfo.gameObject.SetActive(model.DrawerKind == DTIOOperationPanelDrawerKind.Maintenance && model.BatteryOptions.Count == 0);
                // Each battery button keeps its source kind, slot, item type and seed in parallel
                // arrays indexed by button; these are written only for buttons with an option.
                // selectedBattery becomes true if any option is selected.
                for (int slot=0;slot<batteryOptionButtons.Length;slot++) { DTIOBatteryOptionViewModel option = slot < model.BatteryOptions.Count ? model.BatteryOptions[slot] : null; batteryOptionButtons[slot].gameObject.SetActive(option != null); if(option!=null) { batterySourceKinds[slot]=option.SourceKind; batterySourceSlots[slot]=option.SourceSlot; batteryItemTypes[slot]=option.ItemType; batterySeeds[slot]=option.Seed; selectedBattery |= option.Selected; } SetText(batteryOptionLabels[slot], option!=null ? (option.Selected ? "◆ " : string.Empty) + option.Label : "—"); batteryOptionButtons[slot].interactable = option != null && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending; SetButtonSkin(batteryOptionButtons[slot].GetComponent<Image>(), option!=null && option.Selected ? buttonActiveSprite : buttonSprite, option!=null && option.Selected ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button); }
                // Installing needs a selected core slot and a selected battery; removing needs a
                // selected core slot that is not empty. Both are blocked while a service command
                // is pending.
                installCoreButton.interactable = selectedPowerCore >= 0 && selectedBattery && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                removeCoreButton.interactable = selectedPowerCore >= 0 && !selectedPowerCoreEmpty && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                SetButtonSkin(installCoreButton.GetComponent<Image>(), installCoreButton.interactable ? buttonActiveSprite : buttonSprite, installCoreButton.interactable ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button);
                SetButtonSkin(removeCoreButton.GetComponent<Image>(), removeCoreButton.interactable ? buttonWarningSprite : buttonSprite, removeCoreButton.interactable ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Button);
                // The maintenance text falls back in order: pending repair, then repair feedback
                // when present, then service feedback.
                string maintenanceFeedbackText = repairPending ? DTIOLocalization.Get("dtioTacticalCommandPending") : (!string.IsNullOrEmpty(model.RepairFeedback) ? model.RepairFeedback : model.ServiceFeedback);
                SetText(maintenanceFeedback, maintenanceFeedbackText);
                // The text turns red if either the repair or the service command was rejected or
                // ended with an unknown result.
                maintenanceFeedback.color = model.RepairCommandState == DTIOOperationPanelCommandState.Rejected || model.RepairCommandState == DTIOOperationPanelCommandState.UnknownResult || model.ServiceCommandState == DTIOOperationPanelCommandState.Rejected || model.ServiceCommandState == DTIOOperationPanelCommandState.UnknownResult ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Muted;
                // Module slot buttons show "+" where the model has no slot. Only occupied slots
                // are clickable and shown active; free slots use the well colour.
                for (int slot = 0; slot < moduleSlotButtons.Length; slot++)
                {
                    DTIOModuleSlotViewModel panelSlot = slot < model.ModuleSlots.Count ? model.ModuleSlots[slot] : null;
                    moduleSlotNames[slot] = panelSlot != null ? panelSlot.ItemName : string.Empty;
                    moduleSlotQualities[slot] = panelSlot != null ? panelSlot.Quality : 0;
                    SetText(moduleSlotLabels[slot], panelSlot != null ? panelSlot.Label : "+");
                    moduleSlotButtons[slot].interactable = panelSlot != null && !panelSlot.Empty && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                    SetButtonSkin(moduleSlotButtons[slot].GetComponent<Image>(), panelSlot != null && !panelSlot.Empty ? buttonActiveSprite : buttonSprite, panelSlot != null && !panelSlot.Empty ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Well);
                }
                // The module option pool grows to the option count. Content height is the larger
                // of 188 and count × 38 + 8, with at least one row: 3 options give 122, so 188; 6
                // give 236.
                EnsureModuleOptionCapacity(model.ModuleOptions.Count);
                int moduleOptionSlots = Mathf.Max(1, model.ModuleOptions.Count);
                moduleOptionContentRect.sizeDelta = new Vector2(0f, Mathf.Max(188f, moduleOptionSlots * 38f + 8f));
                for (int slot = 0; slot < moduleOptionButtons.Count; slot++)
                {
                    DTIOModuleOptionViewModel panelOption = slot < model.ModuleOptions.Count ? model.ModuleOptions[slot] : null;
                    moduleOptionNames[slot] = panelOption != null ? panelOption.ItemName : string.Empty; moduleOptionQualities[slot] = panelOption != null ? panelOption.Quality : 0;
                    SetText(moduleOptionLabels[slot], panelOption != null ? "+  " + panelOption.Label : "—");
                    // An option is clickable only when the player holds at least one of that item
                    // and no service command is pending.
                    moduleOptionButtons[slot].interactable = panelOption != null && panelOption.PlayerCount > 0 && model.ServiceCommandState != DTIOOperationPanelCommandState.Pending;
                    moduleOptionButtons[slot].gameObject.SetActive(panelOption != null);
                }
                // On a new drone, the drawer, rename editor and transfer plan snap shut with zero
                // progress, so half-open panels from the previous drone do not carry over.
                if (rebound)
                {
                    drawerProgress = 0f;
                    renameTarget = false; renameProgress = 0f; renameEditorGroup.alpha = 0f; renameEditorRoot.SetActive(false);
                    transferPlanTarget = false; transferPlanProgress = 0f; transferPlanGroup.alpha = 0f;
                }
                drawerTarget = model.DrawerExpanded;
                // Opening a drawer closes policy info and the rename editor, and the overview
                // stays hidden for as long as the drawer is open.
                if (model.DrawerExpanded) { policyInfoTarget = false; CloseRename(); }
                SetOverviewVisible(!model.DrawerExpanded);
                if (model.DrawerExpanded && model.DrawerKind == DTIOOperationPanelDrawerKind.Reload)
                {
                    // The signature holds the entity, option count and estimate, for example
                    // "42:reload:3:120", so the log is written only when one of these changes. Its
                    // "selected" field reports the first option only.
                    string drawerLog = entityId.ToString() + ":reload:" + model.AmmoOptions.Count.ToString() + ":" + model.ReloadEstimatedCount.ToString();
                    if (!string.Equals(lastDrawerLogSignature, drawerLog, StringComparison.Ordinal))
                    {
                        lastDrawerLogSignature = drawerLog;
                        DTIOLog.OperationPanel("drawer-state", "target=" + entityId + " kind=reload options=" + model.AmmoOptions.Count + " selected=" + (model.AmmoOptions.Count > 0 ? model.AmmoOptions[0].Selected.ToString() : "none") + " estimated=" + model.ReloadEstimatedCount + " slider=ready");
                    }
                }
                else if (!model.DrawerExpanded) { lastDrawerLogSignature = string.Empty; transferPlanTarget = false; }
                UpdateCommandSoundState(model, rebound);
            }
            /// <summary>
            /// On the first call, or after a rebind, the current command states are only recorded.
            /// On later calls each of the three commands' previous and current states goes to the
            /// sound runtime, and the new states are then stored for the next comparison.
            /// </summary>
            private void UpdateCommandSoundState(DTIOTacticalDroneCardViewModel model, bool rebound)
            {
                if (rebound || !commandSoundStateInitialized) commandSoundStateInitialized = true;
                else
                {
                    DTIOUISoundRuntime.PlayCommandResult(previousPolicyCommandState, model.PolicyCommandState);
                    DTIOUISoundRuntime.PlayCommandResult(previousServiceCommandState, model.ServiceCommandState);
                    DTIOUISoundRuntime.PlayCommandResult(previousRepairCommandState, model.RepairCommandState);
                }
                previousPolicyCommandState = model.PolicyCommandState;
                previousServiceCommandState = model.ServiceCommandState;
                previousRepairCommandState = model.RepairCommandState;
            }
            /// <summary>
            /// Stores the base x for the entry animation and moves the card horizontally while
            /// keeping its current y.
            /// </summary>
            internal void SetHorizontalPosition(float x) { entryBaseX = x; RectTransform rt = root.GetComponent<RectTransform>(); if (rt != null) rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y); }
            /// <summary>
            /// A negative elapsed time acts as the start delay: a delay of 0.2 starts at -0.2, and
            /// negative delays are clamped to 0. The card starts invisible, non-interactive,
            /// ignoring raycasts and scaled to 0.97.
            /// </summary>
            internal void BeginEntryAnimation(float delay) { entryElapsed = -Mathf.Max(0f, delay); entryAnimating = true; entryGroup.alpha = 0f; entryGroup.interactable = false; entryGroup.blocksRaycasts = false; root.GetComponent<RectTransform>().localScale = Vector3.one * .97f; }
            private void SetVisualState(DTIODroneVisualState state, bool immediate)
            {
                // Repeated renders with the same state keep the running animation phase; only a
                // change of state or an immediate request restarts it.
                if (!immediate && visualState == state) return;
                visualState = state; visualStatePhase = 0f;
                // A state with no sprite disables the overlay, and the next line then brings back
                // the base radar layers in its place.
                if (stateOverlay != null) { stateOverlay.sprite = GetStateSprite(state); stateOverlay.enabled = stateOverlay.sprite != null; stateOverlay.color = Color.white; stateOverlayRect.localEulerAngles = Vector3.zero; }
                SetBaseRadarLayersActive(stateOverlay == null || !stateOverlay.enabled);
                // These defaults apply to Loaded and to any state without a case below; each case
                // overrides all five values.
                visualStateRingSpeed = 7f; visualStateSweepSpeed = 90f; visualStatePulseSpeed = .7f; visualStateAlpha = 1f; visualStateColor = DTIOTacticalPanelTheme.Cyan;
                switch (state)
                {
                    case DTIODroneVisualState.Scavenging: visualStateRingSpeed=13f; visualStateSweepSpeed=155f; visualStatePulseSpeed=1.2f; visualStateAlpha=1.05f; visualStateColor=DTIOTacticalPanelTheme.Green; break;
                    case DTIODroneVisualState.Attacking: visualStateRingSpeed=24f; visualStateSweepSpeed=260f; visualStatePulseSpeed=2.35f; visualStateAlpha=1.18f; visualStateColor=DTIOTacticalPanelTheme.Red; break;
                    case DTIODroneVisualState.NoPower: visualStateRingSpeed=2f; visualStateSweepSpeed=0f; visualStatePulseSpeed=.42f; visualStateAlpha=.62f; visualStateColor=DTIOTacticalPanelTheme.Red; break;
                    case DTIODroneVisualState.Critical: visualStateRingSpeed=18f; visualStateSweepSpeed=210f; visualStatePulseSpeed=2.8f; visualStateAlpha=1.25f; visualStateColor=DTIOTacticalPanelTheme.Red; break;
                    // Unloaded reuses ScrollSensitivity as its sweep speed.
                    case DTIODroneVisualState.Unloaded: visualStateRingSpeed=3f; visualStateSweepSpeed=ScrollSensitivity; visualStatePulseSpeed=.3f; visualStateAlpha=.38f; visualStateColor=DTIOTacticalPanelTheme.Muted; break;
                }
                if (radarSweepRect != null)
                {
                    // When the radar layers stand in for a missing overlay, the sweep is hidden
                    // for NoPower, whose sweep speed is 0.
                    if (stateOverlay == null || !stateOverlay.enabled) radarSweepRect.gameObject.SetActive(state != DTIODroneVisualState.NoPower);
                }
            }
            /// <summary>
            /// Maps each state to its overlay sprite; any other state returns null, which disables
            /// the overlay.
            /// </summary>
            private static Sprite GetStateSprite(DTIODroneVisualState state)
            {
                switch (state)
                {
                    case DTIODroneVisualState.Loaded: return stateLoadedSprite;
                    case DTIODroneVisualState.Scavenging: return stateScavengeSprite;
                    case DTIODroneVisualState.Attacking: return stateAttackSprite;
                    case DTIODroneVisualState.NoPower: return statePowerEmptySprite;
                    case DTIODroneVisualState.Critical: return stateCriticalSprite;
                    case DTIODroneVisualState.Unloaded: return stateUnloadedSprite;
                    default: return null;
                }
            }
            /// <summary>
            /// Each layer is checked for null, so a card built without some radar parts can still
            /// toggle the rest.
            /// </summary>
            private void SetBaseRadarLayersActive(bool active)
            {
                if (radarRingRect != null) radarRingRect.gameObject.SetActive(active);
                if (radarSweepRect != null) radarSweepRect.gameObject.SetActive(active);
                if (radarContacts != null) radarContacts.gameObject.SetActive(active);
                if (radarPulseRect != null) radarPulseRect.gameObject.SetActive(active);
            }
        }
    }
}
