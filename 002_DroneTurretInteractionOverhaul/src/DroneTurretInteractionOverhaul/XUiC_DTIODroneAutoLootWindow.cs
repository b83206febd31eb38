/*
 * Drives the drone auto-loot window, where a player searches items, picks up to eight loot
 * targets, toggles auto-loot and cycles the loot mode. Init binds controls by id, with fixed-size
 * arrays sizing the slots: 8 categories, 12 results and 8 targets. OnOpen takes the drone the
 * runtime has marked pending for this player, requests an interaction hold and copies the drone's
 * enabled flag, mode and targets into local fields. Each edit updates those local fields, sends
 * them through the runtime (SubmitState for flag and targets, RequestMode for mode) and redraws
 * with RefreshAll. OnClose releases the hold and clears the pending drone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

namespace DroneTurretInteractionOverhaul
{
    [Preserve]
    public class XUiC_DTIODroneAutoLootWindow : XUiController
    {
        /// <summary>
        /// Filled by the latest SearchItems call; RefreshAll shows the slice starting at
        /// resultOffset, one item per result slot.
        /// </summary>
        private readonly List<ItemClass> searchResults = new List<ItemClass>();
        /// <summary>
        /// Local copy of the drone's targets, either item names or category tokens; adds are
        /// refused once it reaches targetButtons.Length, so it fits the target slots.
        /// </summary>
        private readonly List<string> targets = new List<string>();
        /// <summary>
        /// Array lengths fix how many numbered child ids Init looks up, for example
        /// btnAutoLootCategory0 to btnAutoLootCategory7; any child not found stays null and is
        /// skipped everywhere.
        /// </summary>
        private readonly XUiC_SimpleButton[] categoryButtons = new XUiC_SimpleButton[8];
        private readonly XUiC_SimpleButton[] resultButtons = new XUiC_SimpleButton[12];
        private readonly XUiV_Sprite[] resultIcons = new XUiV_Sprite[12];
        private readonly XUiV_Label[] resultLabels = new XUiV_Label[12];
        private readonly XUiC_SimpleButton[] targetButtons = new XUiC_SimpleButton[8];
        private XUiC_TextInput searchInput;
        private XUiC_SimpleButton toggleButton;
        private XUiC_SimpleButton modeButton;
        private XUiC_SimpleButton closeButton;
        private XUiC_SimpleButton resultPrevButton;
        private XUiC_SimpleButton resultNextButton;
        private XUiV_Label summaryLabel;
        private XUiV_Label resultPageLabel;
        private EntityDrone drone;
        private EntityPlayerLocal player;
        /// <summary>
        /// Default filter token; pressing a category button replaces it and also offers it as a
        /// target.
        /// </summary>
        private string categoryFilter = "cat:all";
        /// <summary>
        /// Index of the result shown in slot 0, kept between 0 and max(0, result count minus 12) by
        /// ClampResultOffset.
        /// </summary>
        private int resultOffset;
        /// <summary>
        /// Local mirror of the drone's auto-loot flag, sent with the target list on every
        /// SubmitState.
        /// </summary>
        private bool enabled;
        private DTIODroneAutoLootMode mode;

        public override void Init()
        {
            base.Init();

            // Each control is optional and null-checked, so a layout may leave any of them out.
            searchInput = GetChildById("txtAutoLootSearch") as XUiC_TextInput;
            if (searchInput != null)
            {
                searchInput.OnChangeHandler += SearchInput_OnChangeHandler;
                searchInput.OnSubmitHandler += SearchInput_OnSubmitHandler;
            }

            toggleButton = GetChildById("btnAutoLootToggle") as XUiC_SimpleButton;
            if (toggleButton != null)
            {
                toggleButton.OnPressed += ToggleButton_OnPressed;
            }

            modeButton = GetChildById("btnAutoLootMode") as XUiC_SimpleButton;
            if (modeButton != null)
            {
                modeButton.OnPressed += ModeButton_OnPressed;
            }

            closeButton = GetChildById("btnAutoLootClose") as XUiC_SimpleButton;
            if (closeButton != null)
            {
                closeButton.OnPressed += CloseButton_OnPressed;
            }

            resultPrevButton = GetChildById("btnAutoLootResultPrev") as XUiC_SimpleButton;
            if (resultPrevButton != null)
            {
                resultPrevButton.OnPressed += ResultPrevButton_OnPressed;
            }

            resultNextButton = GetChildById("btnAutoLootResultNext") as XUiC_SimpleButton;
            if (resultNextButton != null)
            {
                resultNextButton.OnPressed += ResultNextButton_OnPressed;
            }

            XUiController summaryController = GetChildById("lblAutoLootSummary");
            summaryLabel = summaryController != null ? summaryController.ViewComponent as XUiV_Label : null;

            XUiController pageController = GetChildById("lblAutoLootResultPage");
            resultPageLabel = pageController != null ? pageController.ViewComponent as XUiV_Label : null;

            for (int i = 0; i < categoryButtons.Length; i++)
            {
                categoryButtons[i] = GetChildById("btnAutoLootCategory" + i.ToString(CultureInfo.InvariantCulture)) as XUiC_SimpleButton;
                if (categoryButtons[i] != null)
                {
                    categoryButtons[i].OnPressed += CategoryButton_OnPressed;
                    categoryButtons[i].Text = DTIODroneAutoLootRuntime.GetCategoryDisplayName(i);
                }
            }

            for (int i = 0; i < resultButtons.Length; i++)
            {
                resultButtons[i] = GetChildById("btnAutoLootResult" + i.ToString(CultureInfo.InvariantCulture)) as XUiC_SimpleButton;
                if (resultButtons[i] != null)
                {
                    resultButtons[i].OnPressed += ResultButton_OnPressed;
                    resultButtons[i].OnScroll += ResultButton_OnScroll;
                }

                XUiController iconController = GetChildById("sprAutoLootResultIcon" + i.ToString(CultureInfo.InvariantCulture));
                resultIcons[i] = iconController != null ? iconController.ViewComponent as XUiV_Sprite : null;

                XUiController labelController = GetChildById("lblAutoLootResult" + i.ToString(CultureInfo.InvariantCulture));
                resultLabels[i] = labelController != null ? labelController.ViewComponent as XUiV_Label : null;
            }

            for (int i = 0; i < targetButtons.Length; i++)
            {
                targetButtons[i] = GetChildById("btnAutoLootTarget" + i.ToString(CultureInfo.InvariantCulture)) as XUiC_SimpleButton;
                if (targetButtons[i] != null)
                {
                    targetButtons[i].OnPressed += TargetButton_OnPressed;
                }
            }

            // Scrolling anywhere over the window also pages the results, using the same handler as
            // the result buttons.
            OnScroll += ResultButton_OnScroll;
        }

        public override void OnOpen()
        {
            base.OnOpen();

            player = xui != null && xui.playerUI != null ? xui.playerUI.entityPlayer : null;
            // The window only works on a drone the runtime has recorded as pending for this
            // player; without one it closes at once.
            drone = DTIODroneAutoLootRuntime.GetPendingDrone(player);
            if (drone == null)
            {
                CloseWindow();
                return;
            }

            // The interaction hold is requested before the state is read, and OnClose releases it
            // by sending false.
            DTIODroneAutoLootRuntime.RequestInteractionState(drone, player, true, "autoloot-window-open");
            enabled = DTIODroneAutoLootRuntime.IsEnabled(drone);
            mode = DTIODroneAutoLootRuntime.GetMode(drone);
            // GetTargets fills the existing list passed in rather than returning a new one.
            DTIODroneAutoLootRuntime.GetTargets(drone, targets);
            categoryFilter = "cat:all";
            resultOffset = 0;

            if (searchInput != null)
            {
                searchInput.Text = string.Empty;
                // Clearing the text and firing the change handler runs a fresh search with the
                // reset category and offset; the RefreshAll after it still redraws the labels when
                // the layout has no search input.
                searchInput.TriggerOnChangeHandler(true);
            }

            RefreshAll();
        }

        public override void OnClose()
        {
            if (drone != null && player != null)
            {
                DTIODroneAutoLootRuntime.RequestInteractionState(drone, player, false, "autoloot-window-close");
            }

            // Runs even when no drone was found, because OnOpen's early close also reaches
            // OnClose.
            DTIODroneAutoLootRuntime.ClearPending(player);
            base.OnClose();
        }

        private void SearchInput_OnChangeHandler(XUiController sender, string text, bool changeFromCode)
        {
            resultOffset = 0;
            RefreshSearch();
            RefreshAll();
        }

        private void SearchInput_OnSubmitHandler(XUiController sender, string text)
        {
            resultOffset = 0;
            RefreshSearch();
            RefreshAll();
        }

        private void ToggleButton_OnPressed(XUiController sender, int mouseButton)
        {
            // Flipping the flag resends the unchanged target list along with it.
            enabled = !enabled;
            SubmitState();
            RefreshAll();
        }

        private void ModeButton_OnPressed(XUiController sender, int mouseButton)
        {
            // The mode is advanced locally first; the cycle order comes from GetNextMode, and the
            // server is asked to match.
            mode = DTIODroneAutoLootRuntime.GetNextMode(mode);
            DTIODroneAutoLootRuntime.RequestMode(drone, player, mode);
            RefreshAll();
        }

        private void CloseButton_OnPressed(XUiController sender, int mouseButton)
        {
            CloseWindow();
        }

        private void ResultPrevButton_OnPressed(XUiController sender, int mouseButton)
        {
            // Prev and Next move by a full page of 12 results; ScrollResults clamps at either end.
            ScrollResults(-resultButtons.Length);
        }

        private void ResultNextButton_OnPressed(XUiController sender, int mouseButton)
        {
            ScrollResults(resultButtons.Length);
        }

        private void ResultButton_OnScroll(XUiController sender, float delta)
        {
            if (Mathf.Abs(delta) < 0.01f)
            {
                return;
            }

            // Wheel up (positive delta) moves back three results and wheel down moves forward
            // three; tiny deltas under 0.01 are ignored.
            ScrollResults(delta > 0f ? -3 : 3);
        }

        private void CategoryButton_OnPressed(XUiController sender, int mouseButton)
        {
            for (int i = 0; i < categoryButtons.Length; i++)
            {
                if (sender == categoryButtons[i])
                {
                    // An empty token for this slot falls back to cat:all. Pressing a category both
                    // filters the search and adds the token as a target if it is new and fewer
                    // than 8 targets exist; with 8 targets it only filters.
                    string token = DTIODroneAutoLootRuntime.GetCategoryToken(i);
                    categoryFilter = string.IsNullOrEmpty(token) ? "cat:all" : token;
                    resultOffset = 0;
                    if (!ContainsTarget(categoryFilter) && targets.Count < targetButtons.Length)
                    {
                        targets.Add(categoryFilter);
                        SubmitState();
                    }

                    RefreshSearch();
                    RefreshAll();
                    return;
                }
            }
        }

        private void ResultButton_OnPressed(XUiController sender, int mouseButton)
        {
            for (int i = 0; i < resultButtons.Length; i++)
            {
                if (sender == resultButtons[i])
                {
                    // Slot index plus the offset gives the result, so slot 3 at offset 12 selects
                    // result 15.
                    int resultIndex = resultOffset + i;
                    // Guards against pressing a slot that has no result behind it.
                    if (resultIndex < 0 || resultIndex >= searchResults.Count)
                    {
                        return;
                    }

                    string itemName = searchResults[resultIndex].GetItemName();
                    // Duplicate names are rejected case-insensitively, and adds are silently
                    // skipped once all 8 target slots are full.
                    if (!ContainsTarget(itemName) && targets.Count < targetButtons.Length)
                    {
                        targets.Add(itemName);
                        SubmitState();
                        RefreshAll();
                    }

                    return;
                }
            }
        }

        private void TargetButton_OnPressed(XUiController sender, int mouseButton)
        {
            // Bounded by targets.Count, so pressing an empty target slot does nothing. Removing a
            // target shifts the later ones down a slot.
            for (int i = 0; i < targetButtons.Length && i < targets.Count; i++)
            {
                if (sender == targetButtons[i])
                {
                    targets.RemoveAt(i);
                    SubmitState();
                    RefreshAll();
                    return;
                }
            }
        }

        private void SubmitState()
        {
            // Sends the whole target list and the enabled flag together on every change, not just
            // the difference.
            DTIODroneAutoLootRuntime.RequestState(drone, player, enabled, targets);
        }

        private void RefreshSearch()
        {
            // SearchItems refills searchResults from the text and category; the offset is then
            // clamped because the new list may be shorter.
            DTIODroneAutoLootRuntime.SearchItems(searchInput != null ? searchInput.Text : string.Empty, categoryFilter, xui, searchResults);
            ClampResultOffset();
        }

        private void RefreshAll()
        {
            if (toggleButton != null)
            {
                toggleButton.Text = DTIOLocalization.Get(enabled ? "dtioAutoLootDisable" : "dtioAutoLootEnable");
            }

            if (modeButton != null)
            {
                modeButton.Text = DTIOLocalization.Format("dtioAutoLootStrategy", DTIODroneAutoLootRuntime.GetModeDisplayName(mode));
            }

            if (summaryLabel != null)
            {
                summaryLabel.Text = DTIOLocalization.Format(enabled ? "dtioAutoLootSummaryEnabled" : "dtioAutoLootSummaryDisabled", targets.Count, DTIODroneAutoLootRuntime.GetModeDisplayName(mode));
            }

            if (resultPageLabel != null)
            {
                // With 30 results at offset 12 the label reads "13-24/30", and with no results it
                // reads "0-0/0".
                int first = searchResults.Count == 0 ? 0 : resultOffset + 1;
                int last = Mathf.Min(searchResults.Count, resultOffset + resultButtons.Length);
                resultPageLabel.Text = first.ToString(CultureInfo.InvariantCulture) + "-" + last.ToString(CultureInfo.InvariantCulture) + "/" + searchResults.Count.ToString(CultureInfo.InvariantCulture);
            }

            // Slots past the end of the results are hidden. Button text is blanked because the
            // separate label and icon show the item.
            for (int i = 0; i < resultButtons.Length; i++)
            {
                int resultIndex = resultOffset + i;
                bool visible = resultIndex < searchResults.Count;
                SetResultVisible(i, visible);
                if (visible)
                {
                    ItemClass itemClass = searchResults[resultIndex];
                    string itemName = itemClass.GetItemName();
                    if (resultButtons[i] != null)
                    {
                        resultButtons[i].Text = string.Empty;
                    }

                    if (resultLabels[i] != null)
                    {
                        resultLabels[i].Text = DTIODroneAutoLootRuntime.GetItemDisplayName(itemName);
                    }

                    if (resultIcons[i] != null)
                    {
                        ApplyItemSprite(resultIcons[i], itemClass.GetIconName(), itemClass.GetIconTint(null));
                    }
                }
            }

            // Target slots show targets in list order and hide the rest.
            for (int i = 0; i < targetButtons.Length; i++)
            {
                bool visible = i < targets.Count;
                SetButtonVisible(targetButtons[i], visible);
                if (visible)
                {
                    targetButtons[i].Text = DTIODroneAutoLootRuntime.GetTargetDisplayName(targets[i]);
                }
            }
        }

        private void ScrollResults(int delta)
        {
            resultOffset += delta;
            ClampResultOffset();
            RefreshAll();
        }

        private void ClampResultOffset()
        {
            // The largest offset still fills every slot: with 30 results it is 18, showing 19 to
            // 30, and with 12 or fewer results it is 0.
            int maxOffset = Math.Max(0, searchResults.Count - resultButtons.Length);
            if (resultOffset < 0)
            {
                resultOffset = 0;
            }
            else if (resultOffset > maxOffset)
            {
                resultOffset = maxOffset;
            }
        }

        private bool ContainsTarget(string itemName)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                // Case-insensitive so names that differ only in casing count as the same target.
                if (string.Equals(targets[i], itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static void SetButtonVisible(XUiC_SimpleButton button, bool visible)
        {
            if (button != null && button.ViewComponent != null)
            {
                button.ViewComponent.IsVisible = visible;
            }
        }

        private void SetResultVisible(int index, bool visible)
        {
            SetButtonVisible(resultButtons[index], visible);
            if (resultIcons[index] != null)
            {
                resultIcons[index].IsVisible = visible;
            }

            if (resultLabels[index] != null)
            {
                resultLabels[index].IsVisible = visible;
            }
        }

        private static void ApplyItemSprite(XUiV_Sprite sprite, string spriteName, Color color)
        {
            if (sprite == null)
            {
                return;
            }

            sprite.UIAtlas = "ItemIconAtlas";
            // Icons come from the item icon atlas; an item without an icon name falls back to a
            // fixed sprite.
            sprite.SpriteName = string.IsNullOrEmpty(spriteName) ? "cntBackpack01" : spriteName;
            sprite.Color = color;
            // The atlas and sprite are applied first, then the tint is pushed immediately.
            sprite.applyAtlasAndSprite(true);
            sprite.SetColorImmediately(color);
        }

        private void CloseWindow()
        {
            if (xui != null && xui.playerUI != null && xui.playerUI.windowManager != null)
            {
                // Closes the whole window group this controller belongs to, which in turn triggers
                // OnClose.
                xui.playerUI.windowManager.Close(WindowGroup, false);
            }
        }
    }
}
