/*
 * Builds, fills and animates the auto-loot section of a tactical panel. Two static helpers build
 * decoration: a summary cell and a red diamond. Render copies a view model into texts, colors and
 * button states, and sets target values for the animated parts: the protocol knob, strategy knob,
 * rule drawer and category highlights. Tick moves the current values toward those targets each
 * frame, so Render runs whenever the model changes and Tick runs every frame. BeginEntryAnimation
 * starts a fade and scale-in, and Tick finishes it before running any other animation. The
 * aggressive-locked state turns the section red and disables the protocol and rule controls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    public static partial class DTIOTacticalPanelUnityView
    {
        private sealed partial class AutoLootView
        {
            /// <summary>
            /// Builds a dark 118 by 77 cell with a faint cyan 1-wide rail on its left edge, a fixed
            /// muted label and a larger cyan value text. Only the value text is returned, so the
            /// caller keeps it for later updates. It shows "—" until Render writes a real value.
            /// </summary>
            private static Text CreateSummaryCell(Transform parent, string name, string label, float x, float y)
            {
                GameObject cell = CreatePanel(name, parent, x, y, 118f, 77f, new Color(0.006f, 0.028f, 0.033f, 0.88f));
                CreateRail(cell.transform, "LeftRail", 0f, 0f, 1f, 77f, new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.18f));
                Text key = CreateText("Key", cell.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleCenter);
                SetRect(key.rectTransform, 6f, -12f, 106f, 20f);
                // The label gets single-line best-fit settings with bounds 7 and 9, against a base
                // size of 9.
                ConfigureSingleLineBestFit(key, 7, 9);
                key.text = label;
                Text value = CreateText("Value", cell.transform, 18, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleCenter);
                SetRect(value.rectTransform, 6f, -36f, 106f, 26f);
                value.text = "—";
                return value;
            }

            /// <summary>
            /// Builds an 18 by 18 rect rotated 45 degrees, which makes a diamond. Four 1.5-thick
            /// rails outline a square from 2 to 16 on each axis, leaving a 2-unit margin inside the
            /// rect. A 3 by 3 core sits inside, in the same red at a lower alpha.
            /// </summary>
            private static void CreateAggressiveDiamond(Transform parent, string name, float centerX, float centerY)
            {
                GameObject diamond = CreateRect(name, parent);
                RectTransform rect = diamond.GetComponent<RectTransform>();
                SetCenterRect(rect, centerX, centerY, 18f, 18f);
                rect.localRotation = Quaternion.Euler(0f, 0f, 45f);
                Color rim = new Color(DTIOTacticalPanelTheme.Red.r, DTIOTacticalPanelTheme.Red.g, DTIOTacticalPanelTheme.Red.b, 0.56f);
                CreateRail(diamond.transform, "Top", 2f, -2f, 14f, 1.5f, rim);
                CreateRail(diamond.transform, "Bottom", 2f, -14.5f, 14f, 1.5f, rim);
                CreateRail(diamond.transform, "Left", 2f, -2f, 1.5f, 14f, rim);
                CreateRail(diamond.transform, "Right", 14.5f, -2f, 1.5f, 14f, rim);
                GameObject innerPanel = CreatePanel("Core", diamond.transform, 0f, 0f, 3f, 3f, new Color(DTIOTacticalPanelTheme.Red.r, DTIOTacticalPanelTheme.Red.g, DTIOTacticalPanelTheme.Red.b, 0.44f));
                SetCenteredRect(innerPanel.GetComponent<RectTransform>(), 7.5f, -7.5f, 3f, 3f);
            }

            /// <summary>
            /// Hides the section and blocks its input, then lets Tick fade it in and scale it from
            /// 0.985 up to 1 over 0.24 seconds.
            /// </summary>
            internal void BeginEntryAnimation(float delay)
            {
                // A negative start time acts as the delay, because Tick adds deltaTime and clamps
                // progress at 0. For example, delay 0.1 keeps the alpha at 0 for the first 0.1
                // seconds. A negative delay is clamped to 0.
                entryElapsed = -Mathf.Max(0f, delay);
                entryAnimating = true;
                entryGroup.alpha = 0f;
                entryGroup.interactable = false;
                entryGroup.blocksRaycasts = false;
                root.GetComponent<RectTransform>().localScale = Vector3.one * 0.985f;
            }

            /// <summary>
            /// A null model leaves everything as it was last rendered.
            /// </summary>
            internal void Render(DTIOTacticalAutoLootViewModel model)
            {
                if (model == null)
                {
                    return;
                }
                // Stored in a field because Tick reads it when the entry animation ends and when
                // it colors the radar pulse.
                aggressiveLocked = model.AggressiveLocked;
                // The rule drawer counts as open only when the model asks for it and the section
                // is not locked. This flag drives the drawer animation target, the search, default
                // and apply controls, and whether the overview is hidden.
                bool ruleEditingAvailable = !aggressiveLocked && model.RuleDrawerExpanded;
                // Input stays off while the entry animation runs. Tick turns it back on at the
                // end, using the stored lock state.
                entryGroup.interactable = !entryAnimating && !aggressiveLocked;
                // When locked, the root gets a red tint. Otherwise, a loaded sprite is drawn
                // untinted with white, and without a sprite a dark fallback fill is used.
                rootImage.color = aggressiveLocked
                    ? new Color(0.72f, 0.18f, 0.20f, 0.90f)
                    : autoLootSprite != null
                        ? Color.white
                        : new Color(0.012f, 0.055f, 0.063f, 0.94f);
                if (normalCornerWedge != null)
                {
                    normalCornerWedge.SetActive(!aggressiveLocked);
                }
                aggressiveDecorRoot.SetActive(aggressiveLocked);
                protocolControlsRoot.SetActive(!aggressiveLocked);
                aggressiveLockRoot.SetActive(aggressiveLocked);
                editingTarget.gameObject.SetActive(!aggressiveLocked);
                // When locked, the subtitle moves right from 22 to 40 and narrows from 330 to 312,
                // so its right edge stays at 352 either way.
                SetRect(autoLootSub.rectTransform, aggressiveLocked ? 40f : 22f, -14f, aggressiveLocked ? 312f : 330f, 18f);
                SetText(protocolState, model.ProtocolState);
                // The same protocol state text goes to both readouts, because only one of the
                // normal and locked roots is active at a time.
                SetText(aggressiveLockState, model.ProtocolState);
                SetText(radius, model.Radius);
                SetText(buffer, model.Buffer);
                SetText(ruleState, model.RuleState);
                SetText(ruleSummary, model.RuleSummary);
                SetText(editingTarget, model.EditingTarget);
                SetText(categoryTargetCount, model.CategoryTargetCount.ToString());
                SetText(itemTargetCount, model.ItemTargetCount.ToString());
                SetText(blockedItemCount, model.BlockedItemCount.ToString());
                SetText(strategyInfoText, model.LootModeLabel + " · " + model.LootModeDescription);
                SetText(drawerState, model.RuleState);
                SetText(drawerSummary, model.RuleSummary + "\n" + DTIOLocalization.Get("dtioTacticalRulesPriority"));
                SetText(drawerButtonLabel, ruleEditingAvailable ? DTIOLocalization.Get("dtioTacticalCollapseRules") : DTIOLocalization.Get("dtioTacticalRuleMatrix"));
                SetFill(bufferFill, model.BufferFill);
                Color accent = aggressiveLocked ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Cyan;
                autoLootTitle.color = aggressiveLocked ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Text;
                autoLootSub.color = aggressiveLocked ? new Color(DTIOTacticalPanelTheme.Red.r, DTIOTacticalPanelTheme.Red.g, DTIOTacticalPanelTheme.Red.b, 0.76f) : DTIOTacticalPanelTheme.Muted;
                autoLootHeaderRail.color = new Color(accent.r, accent.g, accent.b, aggressiveLocked ? 0.58f : 0.26f);
                protocolRing.color = new Color(accent.r, accent.g, accent.b, aggressiveLocked ? 0.70f : 0.52f);
                protocolRadarSweep.color = new Color(accent.r, accent.g, accent.b, 0.40f);
                protocolRadarContacts.color = accent;
                radius.color = aggressiveLocked ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Text;
                editingTarget.color = DTIOTacticalPanelTheme.Cyan;
                bufferFill.GetComponent<Image>().color = accent;
                // The sprite is swapped only when at least one protocol sprite exists. On and
                // Mixed both use the on sprite, and fall back to the off sprite if the on sprite
                // is missing.
                if (protocolOffSprite != null || protocolOnSprite != null)
                {
                    DTIOOperationPanelAggregateState aggregateState = model.AggregateState;
                    protocolToggleVisual.sprite = aggregateState == DTIOOperationPanelAggregateState.On || aggregateState == DTIOOperationPanelAggregateState.Mixed ? (protocolOnSprite != null ? protocolOnSprite : protocolOffSprite) : protocolOffSprite;
                    protocolToggleVisual.color = Color.white;
                }
                // Off, Mixed and On map to knob targets 0, 0.5 and 1, so a mixed state leaves the
                // knob halfway. Tick moves the knob to this target.
                protocolToggleTarget = model.AggregateState == DTIOOperationPanelAggregateState.On ? 1f : model.AggregateState == DTIOOperationPanelAggregateState.Mixed ? 0.5f : 0f;
                protocolToggleColorTarget = model.AggregateState == DTIOOperationPanelAggregateState.On ? DTIOTacticalPanelTheme.Cyan : model.AggregateState == DTIOOperationPanelAggregateState.Mixed ? DTIOTacticalPanelTheme.Magenta : DTIOTacticalPanelTheme.Dim;
                protocolState.color = aggressiveLocked ? DTIOTacticalPanelTheme.Red : model.AggregateState == DTIOOperationPanelAggregateState.On ? DTIOTacticalPanelTheme.Green : model.AggregateState == DTIOOperationPanelAggregateState.Mixed ? DTIOTacticalPanelTheme.Magenta : DTIOTacticalPanelTheme.Muted;
                // The toggle is disabled while a command is pending, so no second command can be
                // sent before the first resolves. It is also disabled when locked or unavailable.
                protocolToggleButton.interactable = !aggressiveLocked && model.AggregateState != DTIOOperationPanelAggregateState.Unavailable && model.CommandState != DTIOOperationPanelCommandState.Pending;
                // The mode is clamped to 0 through 2 and then halved into a target. Mode 2 gives
                // 1, which puts the knob at x 91 after Tick. Mode 1 gives 0.5, which puts it at
                // 47.
                strategyToggleTarget = Mathf.Clamp((int)model.LootMode, 0, 2) * 0.5f;
                bool strategyAvailable = !aggressiveLocked && model.AggregateState != DTIOOperationPanelAggregateState.Unavailable && model.CommandState != DTIOOperationPanelCommandState.Pending;
                for (int i = 0; i < strategyModeButtons.Length; i++)
                {
                    strategyModeButtons[i].interactable = strategyAvailable;
                    // Only the label whose index equals the numeric loot mode is highlighted in
                    // cyan.
                    strategyModeLabels[i].color = (int)model.LootMode == i ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Muted;
                }
                RenderRuleRoutes(model.RuleRoutes);
                for (int i = 0; i < categoryButtons.Length; i++)
                {
                    // Slots beyond the model's category count show "—" and are disabled.
                    DTIOLootCategoryViewModel category = i < model.Categories.Count ? model.Categories[i] : null;
                    // Enabled categories get a "◆ " prefix on their label.
                    SetText(categoryLabels[i], category != null ? (category.Enabled ? "◆ " : string.Empty) + category.Label : "—");
                    categoryButtons[i].interactable = ruleEditingAvailable && category != null && model.CommandState != DTIOOperationPanelCommandState.Pending;
                    float target = category != null && category.Enabled ? 1f : 0f;
                    // On the first render each slot jumps straight to its state with no animation.
                    // Later, a change in state only starts a pulse and a new target.
                    if (!categoryStateInitialized[i])
                    {
                        categoryStateInitialized[i] = true;
                        categorySelectionProgress[i] = target;
                    }
                    else if (Mathf.Abs(categorySelectionTargets[i] - target) > 0.001f)
                    {
                        // The pulse fires only when the target actually flips, meaning a change
                        // larger than 0.001. Re-rendering the same state does not pulse.
                        categoryPulse[i] = 1f;
                    }
                    categorySelectionTargets[i] = target;
                    SetButtonSkin(categoryImages[i], buttonSprite, DTIOTacticalPanelTheme.Button);
                }
                // The field is left alone while the user types, so typed text is not overwritten.
                // SetTextWithoutNotify updates it without raising the input field's value-changed
                // event.
                if (!searchInput.isFocused && !string.Equals(searchInput.text, model.SearchQuery, StringComparison.Ordinal))
                {
                    searchInput.SetTextWithoutNotify(model.SearchQuery);
                }
                // The results list scrolls back to the top only when the rendered query changes.
                if (!string.Equals(renderedSearchQuery, model.SearchQuery, StringComparison.Ordinal))
                {
                    renderedSearchQuery = model.SearchQuery ?? string.Empty;
                    searchResultsScroll.verticalNormalizedPosition = 1f;
                }
                for (int i = 0; i < searchResultLabels.Length; i++)
                {
                    DTIOLootSearchResultViewModel result = i < model.SearchResults.Count ? model.SearchResults[i] : null;
                    searchResultLabels[i].gameObject.SetActive(result != null);
                    includeButtons[i].gameObject.SetActive(result != null);
                    blacklistButtons[i].gameObject.SetActive(result != null);
                    // Each row's item name is recorded, and it is empty for unused rows.
                    searchResultItems[i] = result != null ? result.ItemName : string.Empty;
                    SetText(searchResultLabels[i], result != null ? result.Label : "—");
                    includeButtons[i].interactable = model.RuleDrawerExpanded && result != null && model.CommandState != DTIOOperationPanelCommandState.Pending;
                    blacklistButtons[i].interactable = model.RuleDrawerExpanded && result != null && model.CommandState != DTIOOperationPanelCommandState.Pending;
                    SetButtonSkin(includeButtons[i].GetComponent<Image>(), result != null && result.Included ? buttonActiveSprite : buttonSprite, result != null && result.Included ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button);
                    SetButtonSkin(blacklistButtons[i].GetComponent<Image>(), result != null && result.Blacklisted ? buttonWarningSprite : buttonSprite, result != null && result.Blacklisted ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Button);
                }
                SetText(defaultButtonLabel, model.DefaultBehavior == DTIOLootDefaultBehavior.Accept ? DTIOLocalization.Get("dtioTacticalDefaultAccept") : DTIOLocalization.Get("dtioTacticalDefaultReject"));
                SetButtonSkin(defaultButton.GetComponent<Image>(), model.DefaultBehavior == DTIOLootDefaultBehavior.Accept ? buttonActiveSprite : buttonWarningSprite, model.DefaultBehavior == DTIOLootDefaultBehavior.Accept ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Red);
                // Lists included items after "+" and blacklisted items after "−", on two lines.
                SetText(exactSummary, "+ " + model.IncludeSummary + "\n− " + model.BlacklistSummary);
                searchInput.interactable = ruleEditingAvailable && model.CommandState != DTIOOperationPanelCommandState.Pending;
                defaultButton.interactable = ruleEditingAvailable && model.CommandState != DTIOOperationPanelCommandState.Pending;
                applyRulesButton.interactable = ruleEditingAvailable && model.CommandState != DTIOOperationPanelCommandState.Pending;
                // While a command is pending, a localized pending message replaces the model's
                // feedback text.
                SetText(ruleFeedback, model.CommandState == DTIOOperationPanelCommandState.Pending ? DTIOLocalization.Get("dtioTacticalCommandPending") : model.CommandFeedback);
                // Rejected and unknown-result outcomes show in red, and every other state shows
                // muted.
                ruleFeedback.color = model.CommandState == DTIOOperationPanelCommandState.Rejected || model.CommandState == DTIOOperationPanelCommandState.UnknownResult ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Muted;
                // Tick reads this target to slide the drawer and to hide the strategy info while
                // the drawer is open.
                drawerTarget = ruleEditingAvailable;
                overviewContent.SetActive(!ruleEditingAvailable);
                SetButtonSkin(ruleButtonImage, aggressiveLocked ? buttonWarningSprite : ruleEditingAvailable ? buttonActiveSprite : buttonSprite, aggressiveLocked ? DTIOTacticalPanelTheme.Red : ruleEditingAvailable ? DTIOTacticalPanelTheme.Drawer : DTIOTacticalPanelTheme.Button);
                drawerButtonLabel.color = aggressiveLocked ? DTIOTacticalPanelTheme.Red : ruleEditingAvailable ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Text;
                if (ruleEditingAvailable)
                {
                    // The signature combines result count and query, for example "3:ammo". A log
                    // line is written only when it changes, which avoids logging on every render.
                    string signature = model.SearchResults.Count + ":" + (model.SearchQuery ?? string.Empty);
                    if (!string.Equals(lastRuleLogSignature, signature, StringComparison.Ordinal))
                    {
                        lastRuleLogSignature = signature;
                        DTIOLog.OperationPanel("rule-drawer", "direction=vertical results=" + model.SearchResults.Count + " query=" + (model.SearchQuery ?? string.Empty));
                    }
                }
                else
                {
                    // Clearing the signature when the drawer closes makes the next opening log
                    // again, even with the same results.
                    lastRuleLogSignature = string.Empty;
                }
                // Logs once each time the edited drone id changes.
                if (lastEditingDroneId != model.EditingDroneId)
                {
                    lastEditingDroneId = model.EditingDroneId;
                    DTIOLog.OperationPanel("rule-target", "target=" + model.EditingDroneId + " label=" + (model.EditingTarget ?? string.Empty));
                }
                // The first render only records the command state, so no result sound plays for
                // the state the panel opens with. After that, each call compares the previous
                // state with the new one.
                if (commandSoundStateInitialized)
                {
                    DTIOUISoundRuntime.PlayCommandResult(previousCommandState, model.CommandState);
                }
                commandSoundStateInitialized = true;
                previousCommandState = model.CommandState;
            }

            /// <summary>
            /// Fills a fixed number of route slots. If there are more routes than slots, the last
            /// slot becomes a "more" line. With 5 slots and 8 routes, slots 0 to 3 show routes and
            /// slot 4 reports 4 more. With exactly 5 routes, all 5 show and there is no overflow
            /// line. A null or empty list shows only the empty message in slot 0 and hides the
            /// other slots.
            /// </summary>
            private void RenderRuleRoutes(IList<DTIOLootRuleRouteViewModel> routes)
            {
                int routeCount = routes != null ? routes.Count : 0;
                int visibleCount = routeCount > ruleRouteLabels.Length ? ruleRouteLabels.Length - 1 : routeCount;
                for (int i = 0; i < ruleRouteLabels.Length; i++)
                {
                    bool isRoute = i < visibleCount;
                    bool isOverflow = routeCount > ruleRouteLabels.Length && i == ruleRouteLabels.Length - 1;
                    bool isEmpty = routeCount == 0 && i == 0;
                    ruleRouteLabels[i].gameObject.SetActive(isRoute || isOverflow || isEmpty);
                    ruleRouteMarkers[i].gameObject.SetActive(isRoute || isOverflow || isEmpty);
                    if (isRoute)
                    {
                        DTIOLootRuleRouteViewModel route = routes[i];
                        // Each route label reads as type, then scope, then name. Blocked routes
                        // get a red marker and target routes a green one.
                        string type = DTIOLocalization.Get(route.Blocked ? "dtioTacticalRuleBlockedLabel" : "dtioTacticalRuleTargetLabel");
                        string scope = DTIOLocalization.Get(route.Category ? "dtioTacticalRuleCategoryLabel" : "dtioTacticalRuleItemLabel");
                        SetText(ruleRouteLabels[i], type + " · " + scope + "   " + route.Label);
                        ruleRouteMarkers[i].color = route.Blocked ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Green;
                    }
                    else if (isOverflow)
                    {
                        SetText(ruleRouteLabels[i], DTIOLocalization.Format("dtioTacticalRuleMore", routeCount - visibleCount));
                        ruleRouteMarkers[i].color = DTIOTacticalPanelTheme.Cyan;
                    }
                    else if (isEmpty)
                    {
                        SetText(ruleRouteLabels[i], DTIOLocalization.Get("dtioTacticalRuleEmpty"));
                        ruleRouteMarkers[i].color = DTIOTacticalPanelTheme.Dim;
                    }
                }
            }

            /// <summary>
            /// Advances every animation by deltaTime. During the entry animation it returns early
            /// until the fade completes, so the other animations hold their values until then.
            /// </summary>
            internal void Tick(float deltaTime)
            {
                if (entryAnimating)
                {
                    entryElapsed += deltaTime;
                    float linearEntry = Mathf.Clamp01(entryElapsed / 0.24f);
                    float entryProgress = DTIOHudTheme.EaseOutCubic(linearEntry);
                    entryGroup.alpha = entryProgress;
                    root.GetComponent<RectTransform>().localScale = Vector3.one * Mathf.Lerp(0.985f, 1f, entryProgress);
                    // When the fade completes, input is restored and interactability is set from
                    // the current lock state.
                    if (linearEntry >= 1f)
                    {
                        entryAnimating = false;
                        entryGroup.alpha = 1f;
                        entryGroup.interactable = !aggressiveLocked;
                        entryGroup.blocksRaycasts = true;
                    }
                    else
                    {
                        return;
                    }
                }
                // Each pulse cycle grows the pulse from scale 0.64 to 1.08 while its alpha falls
                // from 0.42 to 0. The color is red when locked and cyan otherwise.
                protocolRadarPhase = Mathf.Repeat(protocolRadarPhase + deltaTime, 4f);
                if (protocolRadarPulse != null && protocolRadarPulse.enabled)
                {
                    float phase = Mathf.Repeat(protocolRadarPhase * 0.62f, 1f);
                    protocolRadarPulseRect.localScale = Vector3.one * Mathf.Lerp(0.64f, 1.08f, phase);
                    Color color = aggressiveLocked ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Cyan;
                    color.a = (1f - phase) * 0.42f;
                    protocolRadarPulse.color = color;
                }
                float drawerTargetValue = drawerTarget ? 1f : 0f;
                // MoveTowards at the rate deltaTime / 0.21 covers the full 0 to 1 range in 0.21
                // seconds at a steady rate. EaseOutCubic then shapes the motion.
                drawerProgress = Mathf.MoveTowards(drawerProgress, drawerTargetValue, deltaTime / 0.21f);
                float easedDrawer = DTIOHudTheme.EaseOutCubic(drawerProgress);
                ruleDrawerGroup.alpha = easedDrawer;
                // The rule button slides from y -682 up to y -75 as the drawer opens, and the
                // drawer itself drops from -148 to -136.
                ruleButtonRect.anchoredPosition = new Vector2(22f, Mathf.Lerp(-682f, -75f, easedDrawer));
                ruleDrawerRect.anchoredPosition = new Vector2(14f, Mathf.Lerp(-148f, -136f, easedDrawer));
                // The drawer takes input only while it is meant to be open and is more than 90
                // percent eased in. Closing stops its input at once.
                ruleDrawerGroup.blocksRaycasts = drawerTarget && easedDrawer > 0.9f;
                ruleDrawerGroup.interactable = ruleDrawerGroup.blocksRaycasts;
                protocolToggleProgress = Mathf.MoveTowards(protocolToggleProgress, protocolToggleTarget, deltaTime / 0.16f);
                // Smoothstep, 3p² − 2p³, eases both ends. For example, p = 0.25 gives 0.15625, and
                // p = 0.5 gives 0.5. The knob x is interpolated from 4 to ScrollSensitivity.
                float protocolSmoothed = protocolToggleProgress * protocolToggleProgress * (3f - 2f * protocolToggleProgress);
                protocolToggleKnob.anchoredPosition = new Vector2(Mathf.Lerp(4f, ScrollSensitivity, protocolSmoothed), -7f);
                // The knob color moves a fraction of the way toward its target each frame, so it
                // approaches the target gradually.
                protocolToggleKnobImage.color = Color.Lerp(protocolToggleKnobImage.color, protocolToggleColorTarget, Mathf.Clamp01(deltaTime / 0.16f));
                strategyToggleProgress = Mathf.MoveTowards(strategyToggleProgress, strategyToggleTarget, deltaTime / 0.16f);
                float strategySmoothed = strategyToggleProgress * strategyToggleProgress * (3f - 2f * strategyToggleProgress);
                strategyToggleKnob.anchoredPosition = new Vector2(Mathf.Lerp(3f, 91f, strategySmoothed), -3f);
                // The knob fades from the selected-button color to blue as it moves from the first
                // mode to the last.
                strategyToggleKnobImage.color = Color.Lerp(DTIOTacticalPanelTheme.ButtonSelected, DTIOTacticalPanelTheme.Blue, strategySmoothed);
                // The explanation shows until the stored unscaled deadline, so it is unaffected by
                // time scale, and it stays hidden while the rule drawer is open.
                float strategyInfoTarget = Time.unscaledTime < strategyInfoVisibleUntil && !drawerTarget ? 1f : 0f;
                strategyInfoProgress = Mathf.MoveTowards(strategyInfoProgress, strategyInfoTarget, deltaTime / 0.21f);
                float easedStrategyInfo = DTIOHudTheme.EaseOutCubic(strategyInfoProgress);
                strategyInfoGroup.alpha = easedStrategyInfo;
                strategyInfoRect.anchoredPosition = new Vector2(22f, Mathf.Lerp(-210f, -218f, easedStrategyInfo));
                for (int i = 0; i < categoryButtons.Length; i++)
                {
                    categorySelectionProgress[i] = Mathf.MoveTowards(categorySelectionProgress[i], categorySelectionTargets[i], deltaTime / 0.18f);
                    float selectionProgress = DTIOHudTheme.EaseOutCubic(categorySelectionProgress[i]);
                    categoryPulse[i] = Mathf.MoveTowards(categoryPulse[i], 0f, deltaTime / 0.24f);
                    // sin(πp)·p is 0 at both p = 1 and p = 0, so the pulse starts and ends at
                    // zero. It rises and falls over 0.24 seconds, and at p = 0.5 it gives 0.5.
                    float pulse = Mathf.Sin(categoryPulse[i] * Mathf.PI) * categoryPulse[i];
                    categoryIndicators[i].localScale = new Vector3(selectionProgress, 1f, 1f);
                    Color selectedLayerColor = DTIOTacticalPanelTheme.Cyan;
                    // The alpha is a 0.02 base, plus up to 0.1 for selection, plus up to 0.12 for
                    // the pulse.
                    selectedLayerColor.a = 0.02f + selectionProgress * 0.1f + pulse * 0.12f;
                    categoryStateLayers[i].color = selectedLayerColor;
                    categoryLabels[i].color = Color.Lerp(DTIOTacticalPanelTheme.Muted, DTIOTacticalPanelTheme.Cyan, selectionProgress);
                    categoryRects[i].localScale = Vector3.one * (1f + pulse * 0.012f);
                }
            }

            /// <summary>
            /// Keeps the strategy explanation visible for 4 seconds of unscaled time from now.
            /// Calling it again restarts the window.
            /// </summary>
            private void ShowStrategyExplanation()
            {
                strategyInfoVisibleUntil = Time.unscaledTime + 4f;
            }
        }

        private sealed partial class StartupPowerView
        {
            /// <summary>
            /// Exposes the entity id stored in this view as a read-only property.
            /// </summary>
            internal int TargetEntityId
            {
                get { return entityId; }
            }
        }
    }
}
