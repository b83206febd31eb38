/*
 * Turns shared UI texture files into Unity sprites for the tactical drone panel and stores them in
 * the class's static sprite fields. Frame and button sprites get nine-slice borders, and icons get
 * none. Any texture that is missing or fails to convert leaves a null sprite rather than an error.
 * A segmented ring texture is drawn in code once and reused. The file also declares the per-card
 * view's UI references and animation state, and creates an input EventSystem when the scene has
 * none, so the panel's controls can receive clicks.
 */
using System;
using System.Collections.Generic;
using DroneTurretInteractionOverhaul;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    public static partial class DTIOTacticalPanelUnityView
    {
        /// <summary>
        /// Packed 24-bit 0xRRGGBB integers, the same form that GetIdentityColor passes to
        /// RgbToColor.
        /// </summary>
        private static readonly int[] IdentityPalette = new int[]
        {
            0x60E7FF,
            0xEAFBFF,
            0xFFBF55,
            0xFF5C67,
            0x62E6A7,
            0x648FFF,
            0xC47CFF,
            0xFF78B8
        };
        /// <summary>
        /// Indexed directly by avatar id, so slot 0 is never filled and ids 1 to 5 fit.
        /// GetAvatarSprite bounds-checks against this array's Length.
        /// </summary>
        private static readonly Sprite[] avatarChoiceSprites = new Sprite[6];

        /// <summary>
        /// Reassigns every sprite field on each call, with no early return, so each call builds new
        /// Sprite objects over the same shared textures. A field whose texture is absent becomes
        /// null.
        /// </summary>
        private static void EnsurePresentationSprites()
        {
            // Uses the second file only when the first yields null, whether because its texture is
            // missing or because sprite creation threw.
            droneIconSprite = CreateUiSprite("dtio_tactical_drone_identity.png", Vector4.zero) ?? CreateUiSprite("dtio_existing_drone_icon.png", Vector4.zero);
            // Unity borders are left, bottom, right, top in pixels. Here all four edges keep 32 px
            // unscaled when the frame is stretched, while the centre stretches.
            shellSprite = CreateUiSprite("dtio_c2_web_shell_frame.png", new Vector4(32, 32, 32, 32));
            cardSprite = CreateUiSprite("dtio_c2_web_card_frame.png", new Vector4(32, 32, 32, 32));
            autoLootSprite = CreateUiSprite("dtio_c2_web_loot_frame.png", new Vector4(24, 24, 24, 24));
            drawerSprite = CreateUiSprite("dtio_c2_web_drawer_frame.png", new Vector4(12, 12, 12, 12));
            buttonSprite = CreateUiSprite("dtio_c2_web_button_normal.png", new Vector4(8, 8, 8, 8));
            buttonHoverSprite = CreateUiSprite("dtio_c2_web_button_hover.png", new Vector4(8, 8, 8, 8));
            buttonActiveSprite = CreateUiSprite("dtio_c2_web_button_active.png", new Vector4(8, 8, 8, 8));
            buttonWarningSprite = CreateUiSprite("dtio_c2_web_button_warning.png", new Vector4(8, 8, 8, 8));
            // A zero border means the whole image scales uniformly, which suits icons and
            // overlays.
            cornerLineSprite = CreateUiSprite("dtio_c2_web_shell_top_accent.png", Vector4.zero);
            autoLootWedgeSprite = CreateUiSprite("dtio_c2_web_loot_corner_wedge.png", Vector4.zero);
            protocolOffSprite = CreateUiSprite("dtio_c2_web_toggle_off.png", Vector4.zero);
            protocolOnSprite = CreateUiSprite("dtio_c2_web_toggle_on.png", Vector4.zero);
            repairIconSprite = CreateUiSprite("dtio_c2_web_icon_repair.png", Vector4.zero);
            reloadIconSprite = CreateUiSprite("dtio_c2_web_icon_reload.png", Vector4.zero);
            moduleIconSprite = CreateUiSprite("dtio_c2_web_icon_module.png", Vector4.zero);
            backpackIconSprite = CreateUiSprite("dtio_c2_web_icon_backpack.png", Vector4.zero);
            searchIconSprite = CreateUiSprite("dtio_c2_web_icon_search.png", Vector4.zero);
            // Goes through the optional lookup, as the avatar images below do, unlike the other
            // sprites, which use the required lookup.
            avatarEditIconSprite = CreateOptionalUiSprite("dtio_icon_avatar_edit.png", Vector4.zero);
            // Starts at 1 because avatar ids are 1-based and slot 0 is left empty.
            for (int avatarId = 1; avatarId <= DTIODroneRenameRuntime.MaxAvatarId; avatarId++)
            {
                avatarChoiceSprites[avatarId] = CreateOptionalUiSprite(DTIODroneRenameRuntime.GetAvatarFileName(avatarId), Vector4.zero);
            }
            scanRingSprite = CreateUiSprite("dtio_c2_web_identity_ring.png", Vector4.zero);
            radarRingSprite = CreateUiSprite("dtio_tactical_radar_ring.png", Vector4.zero);
            radarSweepSprite = CreateUiSprite("dtio_tactical_radar_sweep.png", Vector4.zero);
            radarContactsSprite = CreateUiSprite("dtio_tactical_radar_contacts.png", Vector4.zero);
            radarPulseSprite = CreateUiSprite("dtio_tactical_radar_pulse.png", Vector4.zero);
            machineGunProjectionSprite = CreateUiSprite("dtio_tactical_projection_machinegun.png", Vector4.zero);
            sniperProjectionSprite = CreateUiSprite("dtio_tactical_projection_sniper.png", Vector4.zero);
            launcherProjectionSprite = CreateUiSprite("dtio_tactical_projection_launcher.png", Vector4.zero);
            laserProjectionSprite = CreateUiSprite("dtio_tactical_projection_laser.png", Vector4.zero);
            repairProjectionSprite = CreateUiSprite("dtio_tactical_projection_repair.png", Vector4.zero);
            medicalProjectionSprite = CreateUiSprite("dtio_tactical_projection_medical.png", Vector4.zero);
            stunProjectionSprite = CreateUiSprite("dtio_tactical_projection_stun.png", Vector4.zero);
            prospectorProjectionSprite = CreateUiSprite("dtio_tactical_projection_prospector.png", Vector4.zero);
            ammoServiceIconSprite = CreateUiSprite("dtio_hud_ammo_bullets.png", Vector4.zero);
            stateLoadedSprite = CreateUiSprite("dtio_tactical_state_loaded.png", Vector4.zero);
            stateScavengeSprite = CreateUiSprite("dtio_tactical_state_scavenge.png", Vector4.zero);
            stateAttackSprite = CreateUiSprite("dtio_tactical_state_attack.png", Vector4.zero);
            statePowerEmptySprite = CreateUiSprite("dtio_tactical_state_power_empty.png", Vector4.zero);
            stateCriticalSprite = CreateUiSprite("dtio_tactical_state_critical.png", Vector4.zero);
            stateUnloadedSprite = CreateUiSprite("dtio_tactical_state_unloaded.png", Vector4.zero);
            // Nulls are kept in this array on purpose, so Length is the number of expected sprites
            // and the loop below counts only the ones that loaded. Avatars 1 to 5 are listed by
            // hand here, separately from the MaxAvatarId loop.
            Sprite[] sprites = new Sprite[]
            {
                droneIconSprite, shellSprite, cardSprite, autoLootSprite, drawerSprite,
                buttonSprite, buttonHoverSprite, buttonActiveSprite, buttonWarningSprite,
                cornerLineSprite, autoLootWedgeSprite, protocolOffSprite, protocolOnSprite,
                repairIconSprite, reloadIconSprite, moduleIconSprite, backpackIconSprite,
                searchIconSprite, avatarEditIconSprite, avatarChoiceSprites[1], avatarChoiceSprites[2], avatarChoiceSprites[3], avatarChoiceSprites[4], avatarChoiceSprites[5],
                scanRingSprite, radarRingSprite, radarSweepSprite, radarContactsSprite, radarPulseSprite,
                machineGunProjectionSprite, sniperProjectionSprite, launcherProjectionSprite,
                laserProjectionSprite, repairProjectionSprite, medicalProjectionSprite, stunProjectionSprite,
                prospectorProjectionSprite, ammoServiceIconSprite, stateLoadedSprite, stateScavengeSprite,
                stateAttackSprite, statePowerEmptySprite, stateCriticalSprite, stateUnloadedSprite
            };
            int loaded = 0;
            for (int i = 0; i < sprites.Length; i++) if (sprites[i] != null) loaded++;
            // With the 44 entries above, two missing textures would log "loaded=42/44".
            DTIOLog.OperationPanel("skin-assets", "profile=c2-web-exact loaded=" + loaded + "/" + sprites.Length + " sliced=shell,card,loot,drawer,button");
        }

        /// <summary>
        /// Resolves the file through the required shared-texture lookup and then uses the same
        /// conversion as the optional path.
        /// </summary>
        private static Sprite CreateUiSprite(string fileName, Vector4 border)
        {
            Texture2D texture = DTIODroneUnityHudRuntime.GetSharedUiTexture(fileName);
            return CreateUiSpriteFromTexture(fileName, border, texture);
        }

        /// <summary>
        /// Differs from CreateUiSprite only in which shared-texture lookup it calls. A null texture
        /// yields a null sprite.
        /// </summary>
        private static Sprite CreateOptionalUiSprite(string fileName, Vector4 border)
        {
            Texture2D texture = DTIODroneUnityHudRuntime.GetSharedUiTextureOptional(fileName);
            return CreateUiSpriteFromTexture(fileName, border, texture);
        }

        private static Sprite CreateUiSpriteFromTexture(string fileName, Vector4 border, Texture2D texture)
        {
            // A missing texture short-circuits to null, so callers see absent and broken files the
            // same way.
            if (texture == null) return null;
            try
            {
                // Covers the whole texture, with the pivot at the centre, 100 pixels per unit and
                // no extrusion. The FullRect mesh uses the full rectangle instead of a tight
                // outline around opaque pixels.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100.0f,
                    0,
                    SpriteMeshType.FullRect,
                    border);
                // For example, "dtio_c2_web_card_frame.png" becomes
                // "DTIO_Tactical_dtio_c2_web_card_frame".
                sprite.name = "DTIO_Tactical_" + fileName.Replace(".png", string.Empty);
                // DontSave keeps the sprite out of saved scenes and out of
                // Resources.UnloadUnusedAssets, so it lives until it is destroyed explicitly.
                sprite.hideFlags = HideFlags.DontSave;
                return sprite;
            }
            catch (Exception ex)
            {
                // The failure is logged and turned into a null sprite, so one bad texture does not
                // stop the other sprites in EnsurePresentationSprites from loading.
                DTIOLog.Warn("Tactical panel sprite create failed name=" + fileName + " error=" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Id 3 with a loaded image returns that image. Id 0, id 6, or an id whose file was absent
        /// falls back to droneIconSprite, which can itself be null if both drone icon files failed.
        /// </summary>
        private static Sprite GetAvatarSprite(int avatarId)
        {
            if (avatarId <= 0 || avatarId >= avatarChoiceSprites.Length || avatarChoiceSprites[avatarId] == null)
            {
                return droneIconSprite;
            }
            return avatarChoiceSprites[avatarId];
        }

        /// <summary>
        /// Thin wrapper: the conversion and the fallback choice both happen in RgbToColor.
        /// </summary>
        private static Color GetIdentityColor(int rgb, Color fallback)
        {
            return DTIODroneUnityHudRuntime.RgbToColor(rgb, fallback);
        }

        private static void EnsureRingSprite()
        {
            // Built only once. Later calls reuse the cached sprite and texture.
            if (ringSprite != null) return;
            // 128×128 ARGB32 without mipmaps, because the ring is drawn near its native size.
            ringTexture = new Texture2D(128, 128, TextureFormat.ARGB32, false);
            ringTexture.name = "DTIO_C2_SegmentedRing";
            ringTexture.hideFlags = HideFlags.DontSave;
            ringTexture.filterMode = FilterMode.Bilinear;
            ringTexture.wrapMode = TextureWrapMode.Clamp;
            // Row-major buffer: pixel (x, y) sits at y * 128 + x, the layout SetPixels32 expects.
            Color32[] pixels = new Color32[128 * 128];
            // 63.5 is the midpoint of pixel indices 0 to 127, so the ring is symmetric with no
            // one-pixel bias.
            float center = 63.5f;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Atan2 returns -180 to 180 degrees, and adding 180 gives 0 to 360, so Repeat
                    // works on a non-negative angle.
                    float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 180.0f;
                    // The main band is 7 px thick, between radius 48 and 55.
                    bool arc = distance >= 48.0f && distance <= 55.0f;
                    // Tick marks every 45° (8 in all), each about 3.2° wide. They run from radius
                    // 42 to 60, so they stick out past both sides of the band.
                    bool marker = distance >= 42.0f && distance <= 60.0f && Mathf.Repeat(angle, 45.0f) < 3.2f;
                    // An 18° period splits the band into 20 segments. In each segment the first
                    // 3.4° is a gap and the remaining ~14.6° is drawn.
                    bool visibleSegment = Mathf.Repeat(angle, 18.0f) > 3.4f;
                    // Only alpha carries the shape. The colour is white so that an Image's colour
                    // tints the ring.
                    byte alpha = (byte)(((arc && visibleSegment) || marker) ? 255 : 0);
                    // Ticks ignore the gap test, so a tick stays drawn even where it falls inside
                    // a gap.
                    pixels[y * 128 + x] = new Color32(255, 255, 255, alpha);
                }
            }
            ringTexture.SetPixels32(pixels);
            // No mipmap rebuild, and makeNoLongerReadable frees the CPU copy. After this the
            // pixels cannot be read back or rewritten.
            ringTexture.Apply(false, true);
            // No border is passed, so the ring always scales as a whole image.
            ringSprite = Sprite.Create(ringTexture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100.0f);
            ringSprite.name = "DTIO_C2_SegmentedRingSprite";
            ringSprite.hideFlags = HideFlags.DontSave;
        }

        private static readonly List<Selectable> FocusOrder = new List<Selectable>();

        private sealed partial class DroneCardView
        {
            /// <summary>
            /// Slot position of this card. The remaining readonly fields hold references to the
            /// card's UI objects.
            /// </summary>
            private readonly int index;
            private readonly GameObject root;
            private readonly Image surface;
            private readonly Image focusRail;
            private readonly Text name;
            private readonly Text status;
            private readonly Button renameButton;
            private readonly GameObject renameEditorRoot;
            private readonly CanvasGroup renameEditorGroup;
            private readonly RectTransform renameEditorRect;
            private readonly InputField renameInput;
            private readonly Text avatarSelectionLabel;
            private readonly Text identity;
            private readonly Image identityIcon;
            private readonly GameObject identityWell;
            private readonly RectTransform radarRingRect;
            private readonly RectTransform radarSweepRect;
            private readonly RectTransform radarPulseRect;
            private readonly Image radarContacts;
            private readonly Image radarPulse;
            private readonly Image stateOverlay;
            private readonly RectTransform stateOverlayRect;
            private readonly GameObject damageRecoveryRoot;
            private readonly Image damageRecoverySignal;
            private readonly Text damageRecoveryTitle;
            private readonly Text damageRecoveryBody;
            private readonly Text damageRecoveryCost;
            private readonly Text damageRecoveryFeedback;
            private readonly Button emergencyRepairButton;
            private readonly Image emergencyRepairButtonImage;
            private readonly Text emergencyRepairButtonLabel;
            private readonly Button discardDroneButton;
            private readonly Image discardDroneButtonImage;
            private readonly Text discardDroneButtonLabel;
            private readonly Image weaponProjection;
            private readonly Image supportProjection;
            private readonly Text weaponProjectionLabel;
            private readonly Text supportProjectionLabel;
            private readonly CanvasGroup entryGroup;
            private readonly Text health;
            private readonly Text ammo;
            private readonly Text battery;
            private readonly Text cargo;
            private readonly Text endurance;
            private readonly RectTransform healthFill;
            private readonly RectTransform ammoFill;
            private readonly RectTransform batteryFill;
            private readonly RectTransform cargoFill;
            private readonly Text policyFeedback;
            private readonly Text policyKey;
            private readonly GameObject policyInfoRoot;
            private readonly CanvasGroup policyInfoGroup;
            private readonly RectTransform policyInfoRect;
            private readonly Text policyInfoText;
            private readonly Button repairButton;
            private readonly Image repairButtonImage;
            private readonly Text repairButtonLabel;
            private readonly Button reloadButton;
            private readonly Image reloadButtonImage;
            private readonly Text reloadButtonLabel;
            private readonly Button backpackButton;
            private readonly Image backpackButtonImage;
            private readonly Text backpackButtonLabel;
            private readonly Button openBackpackButton;
            private readonly RectTransform openBackpackButtonRect;
            private readonly Button dialogButton;
            private readonly RectTransform dialogButtonRect;
            private readonly Button takeDroneButton;
            private readonly RectTransform takeDroneButtonRect;
            private readonly Image takeDroneButtonImage;
            private readonly Text takeDroneButtonLabel;
            private readonly Button attackRangeButton;
            private readonly RectTransform attackRangeButtonRect;
            private readonly Image attackRangeButtonImage;
            private readonly Text attackRangeButtonLabel;
            private readonly RectTransform serviceTitleRect;
            private readonly RectTransform repairButtonRect;
            private readonly RectTransform reloadButtonRect;
            private readonly RectTransform backpackButtonRect;
            private readonly CanvasGroup drawerGroup;
            private readonly RectTransform drawerRect;
            private readonly Text drawerTitle;
            private readonly Image ammoServiceTitleIcon;
            private readonly Text drawerBody;
            private readonly GameObject reloadContent;
            private readonly GameObject maintenanceContent;
            private readonly GameObject backpackContent;
            private readonly Text reloadWeaponInfo;
            private readonly Text reloadAmmoInfo;
            private readonly Text reloadEmptyInfo;
            private readonly GameObject transferPlanRoot;
            private readonly CanvasGroup transferPlanGroup;
            private readonly RectTransform transferPlanRect;
            private readonly Text transferPlanAmmo;
            private readonly Slider reloadRatio;
            private readonly Text reloadRatioLabel;
            private readonly Button transferButton;
            private readonly Image transferButtonImage;
            private readonly Text transferButtonLabel;
            private readonly Button unloadButton;
            private readonly Image unloadButtonImage;
            private readonly Text unloadButtonLabel;
            private readonly Text serviceFeedback;
            private readonly Text maintenanceHealth;
            private readonly Button maintenanceRepairButton;
            private readonly Text maintenanceRepairLabel;
            private readonly Text batteryEmptyInfo;
            private readonly Button installCoreButton;
            private readonly Button removeCoreButton;
            private readonly Text maintenanceFeedback;
            private readonly Transform moduleOptionContent;
            private readonly RectTransform moduleOptionContentRect;
            private readonly ScrollRect installedModuleScroll;
            private readonly ScrollRect moduleScroll;
            /// <summary>
            /// The drawer, policy info, rename editor and transfer plan each have a bool target
            /// paired with a float progress value.
            /// </summary>
            private bool drawerTarget;
            private float drawerProgress;
            private bool policyInfoTarget;
            private float policyInfoProgress;
            private bool renameTarget;
            private float renameProgress;
            private bool transferPlanTarget;
            private float transferPlanProgress;
            /// <summary>
            /// Two separate avatar ids: the one last rendered and a draft id kept apart from it.
            /// </summary>
            private int renderedAvatarId;
            private int identityDraftAvatarId;
            /// <summary>
            /// Running phases for the radar and visual-state animations.
            /// </summary>
            private float radarPhase;
            private float visualStatePhase;
            private DTIODroneVisualState visualState;
            /// <summary>
            /// State for the card's entry animation: time elapsed, a base X position and an
            /// in-progress flag.
            /// </summary>
            private float entryElapsed;
            private float entryBaseX;
            private bool entryAnimating;
            /// <summary>
            /// Until this flag is set, the three previous command states below have not been
            /// recorded.
            /// </summary>
            private bool commandSoundStateInitialized;
            private DTIOOperationPanelCommandState previousPolicyCommandState;
            private DTIOOperationPanelCommandState previousServiceCommandState;
            private DTIOOperationPanelCommandState previousRepairCommandState;
            /// <summary>
            /// The armed flag is paired with a time limit stored in discardArmedUntil.
            /// </summary>
            private bool discardArmed;
            private float discardArmedUntil;
        }

        private static void EnsureEventSystem()
        {
            // Also checking ownedEventSystem stops a second one being created while
            // EventSystem.current is briefly null.
            if (EventSystem.current != null || ownedEventSystem != null) return;
            ownedEventSystem = new GameObject("DTIO_TacticalPanelEventSystem");
            ownedEventSystem.hideFlags = HideFlags.DontSave;
            // Keeps the created EventSystem alive across scene loads, so panel input keeps working
            // after a scene change.
            UnityEngine.Object.DontDestroyOnLoad(ownedEventSystem);
            ownedEventSystem.AddComponent<EventSystem>();
            // Without an input module the EventSystem would not pass mouse or keyboard input to
            // the panel's Selectables.
            ownedEventSystem.AddComponent<StandaloneInputModule>();
        }
    }
}
