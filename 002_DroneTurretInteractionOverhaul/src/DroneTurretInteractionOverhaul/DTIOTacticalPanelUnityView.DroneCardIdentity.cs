/*
 * Drives the identity editor on a drone card: the pencil glyph on the rename button, avatar labels
 * and fallback letters, and the draft avatar and color choices. OpenRename copies the rendered
 * name, avatar and colors into draft fields. Each Select call then updates one draft value,
 * re-highlights the editor buttons and previews the draft on the card's icon and name. CloseRename
 * puts the rendered appearance back on the card, including after SubmitRename has passed the draft
 * to RequestTacticalIdentity. TryCancelTransient lets callers close one open transient editor,
 * checking rename before the transfer plan.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace DroneTurretInteractionOverhaul
{
    public static partial class DTIOTacticalPanelUnityView
    {
        private sealed partial class DroneCardView
        {
            /// <summary>
            /// Builds a pencil from two small panels parented to the button, both turned by -43
            /// degrees around Z so the shaft and tip share one slant.
            /// </summary>
            private static void AddPencilGlyph(Button button)
            {
                if (button == null) return;
                Transform shaft = DTIOTacticalPanelUnityView.CreatePanel("PencilShaft", button.transform, 8f, -13f, 14f, 3f, DTIOTacticalPanelTheme.Cyan).GetComponent<RectTransform>();
                shaft.localEulerAngles = new Vector3(0f, 0f, -43f);
                Transform tip = DTIOTacticalPanelUnityView.CreatePanel("PencilTip", button.transform, 19f, -21f, 4f, 3f, DTIOTacticalPanelTheme.Text).GetComponent<RectTransform>();
                tip.localEulerAngles = new Vector3(0f, 0f, -43f);
            }

            /// <summary>
            /// Maps avatar ids 1 to 5 to a single letter; 0 and any other id, including
            /// out-of-range values, get "D".
            /// </summary>
            private static string AvatarFallbackGlyph(int avatarId)
            {
                switch (avatarId)
                {
                    case 1: return "R";
                    case 2: return "B";
                    case 3: return "O";
                    case 4: return "F";
                    case 5: return "S";
                    default: return "D";
                }
            }

            /// <summary>
            /// Uses the same id mapping as the fallback glyph but returns a localization key; any
            /// unlisted id, including 0, gets the default key.
            /// </summary>
            private static string AvatarNameKey(int avatarId)
            {
                switch (avatarId)
                {
                    case 1: return "dtioTacticalAvatarRaptor";
                    case 2: return "dtioTacticalAvatarBastion";
                    case 3: return "dtioTacticalAvatarOrbit";
                    case 4: return "dtioTacticalAvatarForge";
                    case 5: return "dtioTacticalAvatarSpecter";
                    default: return "dtioTacticalAvatarDefault";
                }
            }

            private void SelectAvatar(int avatarId)
            {
                // Clamps rather than rejects, so an id of -3 becomes 0 and one above MaxAvatarId
                // becomes MaxAvatarId.
                identityDraftAvatarId = Mathf.Clamp(avatarId, 0, DTIODroneRenameRuntime.MaxAvatarId);
                RefreshIdentityEditorVisuals();
                ApplyIdentityAppearance(identityDraftAvatarId, identityDraftAvatarColorRgb, identityDraftNameColorRgb);
            }

            private void SelectAvatarColor(int colorIndex)
            {
                // Out-of-range indexes are ignored and leave the draft untouched, unlike
                // SelectAvatar, which clamps.
                if (colorIndex < 0 || colorIndex >= DTIOTacticalPanelUnityView.IdentityPalette.Length) return;
                identityDraftAvatarColorRgb = DTIOTacticalPanelUnityView.IdentityPalette[colorIndex];
                RefreshIdentityEditorVisuals();
                ApplyIdentityAppearance(identityDraftAvatarId, identityDraftAvatarColorRgb, identityDraftNameColorRgb);
            }

            private void SelectNameColor(int colorIndex)
            {
                if (colorIndex < 0 || colorIndex >= DTIOTacticalPanelUnityView.IdentityPalette.Length) return;
                identityDraftNameColorRgb = DTIOTacticalPanelUnityView.IdentityPalette[colorIndex];
                RefreshIdentityEditorVisuals();
                ApplyIdentityAppearance(identityDraftAvatarId, identityDraftAvatarColorRgb, identityDraftNameColorRgb);
            }

            private void RefreshIdentityEditorVisuals()
            {
                if (avatarSelectionLabel != null)
                    DTIOTacticalPanelUnityView.SetText(avatarSelectionLabel, DTIOLocalization.Get(AvatarNameKey(identityDraftAvatarId)));
                Color selectedIconColor = DTIOTacticalPanelUnityView.GetIdentityColor(identityDraftAvatarColorRgb, Color.white);
                // Button index equals avatar id, so button 0 is the default avatar;
                // avatarButtonImages and avatarButtonIcons are read with the same index and must
                // be at least as long as avatarButtons.
                for (int i = 0; i < avatarButtons.Length; i++)
                {
                    bool selected = i == identityDraftAvatarId;
                    Image background = avatarButtonImages[i];
                    if (background != null)
                    {
                        // Uses the normal sprite when no active sprite is loaded; the selected
                        // color still marks the choice.
                        background.sprite = selected && DTIOTacticalPanelUnityView.buttonActiveSprite != null ? DTIOTacticalPanelUnityView.buttonActiveSprite : DTIOTacticalPanelUnityView.buttonSprite;
                        background.color = selected ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button;
                    }
                    // Every avatar icon takes the draft avatar color, so the whole grid previews
                    // the chosen tint, not only the selected avatar.
                    if (avatarButtonIcons[i] != null) avatarButtonIcons[i].color = selectedIconColor;
                }
                RefreshColorButtonSelection(avatarColorButtonImages, identityDraftAvatarColorRgb);
                RefreshColorButtonSelection(nameColorButtonImages, identityDraftNameColorRgb);
            }

            private static void RefreshColorButtonSelection(Image[] backgrounds, int selectedRgb)
            {
                // Selection is matched by RGB value, not by index, so a draft color missing from
                // the palette highlights no button and repeated palette entries would each
                // highlight; the loop stops at the shorter of the two arrays.
                for (int i = 0; i < backgrounds.Length && i < DTIOTacticalPanelUnityView.IdentityPalette.Length; i++)
                {
                    Image background = backgrounds[i];
                    if (background == null) continue;
                    bool selected = DTIOTacticalPanelUnityView.IdentityPalette[i] == selectedRgb;
                    background.sprite = selected && DTIOTacticalPanelUnityView.buttonActiveSprite != null ? DTIOTacticalPanelUnityView.buttonActiveSprite : DTIOTacticalPanelUnityView.buttonSprite;
                    background.color = selected ? DTIOTacticalPanelTheme.ButtonSelected : DTIOTacticalPanelTheme.Button;
                }
            }

            private void ApplyIdentityAppearance(int avatarId, int avatarColorRgb, int nameColorRgb)
            {
                if (identityIcon != null)
                {
                    identityIcon.sprite = DTIOTacticalPanelUnityView.GetAvatarSprite(avatarId);
                    // Hides the icon when GetAvatarSprite returns no sprite for the id, rather
                    // than showing an empty image.
                    identityIcon.enabled = identityIcon.sprite != null;
                }
                identityTint = DTIOTacticalPanelUnityView.GetIdentityColor(avatarColorRgb, Color.white);
                if (identityIcon != null) identityIcon.color = identityTint;
                // The icon and the name pass different second arguments to GetIdentityColor: white
                // for the icon and the theme text color for the name.
                name.color = DTIOTacticalPanelUnityView.GetIdentityColor(nameColorRgb, DTIOTacticalPanelTheme.Text);
            }

            private void OpenRename()
            {
                // Ignored for a card with a negative entity id or while the rename button is not
                // interactable.
                if (entityId < 0 || !renameButton.interactable) return;
                // SetTextWithoutNotify loads the current name without firing the input field's
                // change callbacks.
                renameInput.SetTextWithoutNotify(renderedName);
                identityDraftAvatarId = renderedAvatarId;
                identityDraftAvatarColorRgb = renderedAvatarColorRgb;
                identityDraftNameColorRgb = renderedNameColorRgb;
                RefreshIdentityEditorVisuals();
                ApplyIdentityAppearance(identityDraftAvatarId, identityDraftAvatarColorRgb, identityDraftNameColorRgb);
                // The draft and the visuals are set before the editor root is shown and focus
                // moves into the input, so the editor opens with the current selections.
                renameEditorRoot.SetActive(true);
                renameTarget = true;
                renameInput.Select();
                renameInput.ActivateInputField();
            }

            private void CloseRename()
            {
                // Clears the target flag and restores the rendered identity, which drops any draft
                // preview from the card.
                renameTarget = false;
                ApplyIdentityAppearance(renderedAvatarId, renderedAvatarColorRgb, renderedNameColorRgb);
                // Focus goes back to the rename button only when the input still holds it, so a
                // selection elsewhere is left alone.
                if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == renameInput.gameObject)
                    EventSystem.current.SetSelectedGameObject(renameButton.gameObject);
            }

            /// <summary>
            /// Returns true if it closed something. Because rename is checked first, one call
            /// closes at most one editor. A positive progress counts as open even when the target
            /// flag is already false.
            /// </summary>
            internal bool TryCancelTransient()
            {
                if (renameTarget || renameProgress > 0f)
                {
                    CloseRename();
                    return true;
                }
                if (transferPlanTarget || transferPlanProgress > 0f)
                {
                    transferPlanTarget = false;
                    return true;
                }
                return false;
            }

            private void OpenTransferPlan(string itemName)
            {
                // Null or empty item names are ignored; otherwise the name is not used here.
                if (string.IsNullOrEmpty(itemName)) return;
                transferPlanTarget = true;
            }

            private void SubmitRename()
            {
                // The request carries the raw input text plus the draft avatar and colors. A card
                // with a negative entity id skips the request but still closes the editor.
                if (entityId >= 0)
                    DTIOOperationPanelSessionController.RequestTacticalIdentity(entityId, renameInput.text, identityDraftAvatarId, identityDraftAvatarColorRgb, identityDraftNameColorRgb);
                CloseRename();
            }
        }
    }
}
