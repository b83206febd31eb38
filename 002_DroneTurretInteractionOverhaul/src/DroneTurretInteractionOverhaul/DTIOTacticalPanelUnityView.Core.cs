/*
 * Holds the tactical fleet panel's single uGUI canvas and the widget toolkit that both this panel
 * and the turret operation panel build with. EnsureSharedResources loads the font, UI layer, skin
 * sprites, ring sprite and event system. EnsureCreated then builds a scrim and a centred shell
 * with a header, three card views, the auto-loot and data-link views, a footer and the
 * startup-power modal, and leaves the canvas hidden. The session controller shows and hides the
 * panel and feeds it render diffs through Apply, which redraws only the regions a diff names. A
 * driver component on the canvas calls Tick for the open fade and per-view animations. Shutdown
 * destroys the canvas, the sprites and owned objects, and resets the statics so a rebuild starts
 * over.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Core of the tactical panel view: the uGUI canvas, the shell (header, three drone cards, auto-loot block,
    /// data link, footer, startup-power modal), the entry points used by DTIOOperationPanelSessionController and
    /// the widget helpers that the other pieces of this partial class build with.
    /// </summary>
    public static partial class DTIOTacticalPanelUnityView
    {
        /// <summary>
        /// Overrides sorting on its canvas. Being higher than the operation panel's 32705, this
        /// canvas draws above that one when both are active.
        /// </summary>
        private const int CanvasSortingOrder = 32710;
        /// <summary>
        /// Fixes the size of cardViews and caps CountVisibleCards and ResolveCardStartX; CardRegion
        /// maps only indices 0 to 2.
        /// </summary>
        private const int CardCount = 3;

        // Shell: a 1760 x 916 layout inside a framed shell, centred on a 1920 x 1080 reference canvas.
        private const float ShellWidth = 1808f;
        /// <summary>
        /// The shell is 48 units wider and 24 taller than the layout. LayoutX 24 leaves 24 on each
        /// side (24 + 1760 + 24 = 1808), and LayoutY -12 with a height of 916 leaves 12 above and
        /// below (12 + 916 + 12 = 940).
        /// </summary>
        private const float ShellHeight = 940f;
        private const float LayoutX = 24f;
        private const float LayoutY = -12f;
        private const float LayoutWidth = 1760f;
        private const float LayoutHeight = 916f;
        /// <summary>
        /// Vertical bands inside the layout: the header covers 0..88, content 100..860 and the
        /// footer 872..916, with 12-unit gaps between them.
        /// </summary>
        private const float HeaderHeight = 88f;
        private const float ContentY = -100f;
        private const float ContentHeight = 760f;
        private const float FooterY = -872f;
        private const float FooterHeight = 44f;

        // Fleet area: up to three cards, centred in FleetWidth; the auto-loot block sits right of it.
        private const float FleetWidth = 1344f;
        private const float CardWidth = 421.33f;
        private const float CardHeight = 718f;
        /// <summary>
        /// (1344 - 3 × 421.33) / 2 ≈ 40.005, so three cards and two gaps fill the fleet width
        /// exactly.
        /// </summary>
        private const float CardGap = (FleetWidth - CardCount * CardWidth) / 2f;
        private const float CardRowY = -42f;
        private const float AutoLootWidth = 414f;
        /// <summary>
        /// The auto-loot block starts 2 units right of the fleet area, and 1346 + 414 = 1760 ends
        /// it on the layout's right edge.
        /// </summary>
        private const float AutoLootX = FleetWidth + 2f;

        // Card layout shared by the pieces.
        private const float ScrollSensitivity = 40f;
        private const float IdentityCenterX = 192.665f;
        private const float IdentityCenterY = -83f;
        private const float PolicyInfoShift = 60f;
        private const float ServiceOverviewTitleY = -433f;
        private const float ServiceOverviewButtonY = -455f;
        private const float ServiceExpandedTitleY = -72f;
        private const float ServiceExpandedButtonY = -96f;
        private const float ServiceOverviewDrawerY = -158f;
        private const float ServiceExpandedDrawerY = -146f;
        private const float ServiceDrawerHeight = 530f;
        private const float UtilityBackpackY = -510f;
        private const float UtilityActionY = -552f;

        /// <summary>
        /// Six cells of 150 with five 8-unit gaps take 940 units. BuildHeader packs them leftwards
        /// from the close button.
        /// </summary>
        private const float TelemetryCellWidth = 150f;
        private const float TelemetryCellGap = 8f;

        /// <summary>
        /// Labels of the telemetry cells, in the same order in which RenderHeader fills
        /// telemetryValues.
        /// </summary>
        private static readonly string[] TelemetryKeys = new string[]
        {
            "dtioTacticalFleetLink",
            "dtioTacticalFleetPing",
            "dtioTacticalFleetUnits",
            "dtioTacticalFleetDraw",
            "dtioTacticalFleetEndurance",
            "dtioTacticalFleetBattery"
        };

        private static readonly DroneCardView[] cardViews = new DroneCardView[CardCount];
        /// <summary>
        /// Six entries, one per TelemetryKeys label.
        /// </summary>
        private static readonly Text[] telemetryValues = new Text[6];

        /// <summary>
        /// Skin sprites loaded by EnsurePresentationSprites. The shell, corner-line and button
        /// sprites are null-checked where this code uses them, falling back to flat theme colours.
        /// </summary>
        private static Sprite droneIconSprite;
        private static Sprite shellSprite;
        private static Sprite cardSprite;
        private static Sprite autoLootSprite;
        private static Sprite drawerSprite;
        private static Sprite buttonSprite;
        private static Sprite buttonHoverSprite;
        private static Sprite buttonActiveSprite;
        private static Sprite buttonWarningSprite;
        private static Sprite cornerLineSprite;
        private static Sprite autoLootWedgeSprite;
        private static Sprite protocolOffSprite;
        private static Sprite protocolOnSprite;
        private static Sprite repairIconSprite;
        private static Sprite reloadIconSprite;
        private static Sprite moduleIconSprite;
        private static Sprite backpackIconSprite;
        private static Sprite searchIconSprite;
        private static Sprite avatarEditIconSprite;
        private static Sprite scanRingSprite;
        private static Sprite radarRingSprite;
        private static Sprite radarSweepSprite;
        private static Sprite radarContactsSprite;
        private static Sprite radarPulseSprite;
        private static Sprite machineGunProjectionSprite;
        private static Sprite sniperProjectionSprite;
        private static Sprite launcherProjectionSprite;
        private static Sprite laserProjectionSprite;
        private static Sprite repairProjectionSprite;
        private static Sprite medicalProjectionSprite;
        private static Sprite stunProjectionSprite;
        private static Sprite prospectorProjectionSprite;
        private static Sprite ammoServiceIconSprite;
        private static Sprite stateLoadedSprite;
        private static Sprite stateScavengeSprite;
        private static Sprite stateAttackSprite;
        private static Sprite statePowerEmptySprite;
        private static Sprite stateCriticalSprite;
        private static Sprite stateUnloadedSprite;
        private static Sprite ringSprite;
        /// <summary>
        /// Unlike the skin textures, this texture is destroyed explicitly in
        /// ReleasePresentationSprites.
        /// </summary>
        private static Texture2D ringTexture;
        /// <summary>
        /// Guards the sprite load. ReleasePresentationSprites clears it, so a rebuild after
        /// Shutdown loads the sprites again.
        /// </summary>
        private static bool presentationSpritesLoaded;

        /// <summary>
        /// Event system object that Shutdown destroys when it is set.
        /// </summary>
        private static GameObject ownedEventSystem;
        private static Font panelFont;
        /// <summary>
        /// Reported by CreateHudFont. Shutdown destroys panelFont only when this is true.
        /// </summary>
        private static bool ownsPanelFont;
        /// <summary>
        /// -1 until EnsureSharedResources resolves it. When no layer is named "UI", it falls back
        /// to 5, Unity's built-in UI layer index.
        /// </summary>
        private static int uiLayer = -1;

        private static GameObject canvasRoot;
        private static RectTransform shellRect;
        private static CanvasGroup shellGroup;
        private static AutoLootView autoLootView;
        private static DataLinkView dataLinkView;
        private static StartupPowerView startupPowerView;
        private static Text footerState;
        private static Text footerStamp;
        private static DTIOTacticalPanelViewModel currentModel;
        /// <summary>
        /// Visible-card count the current horizontal layout was built for. A differing count makes
        /// LayoutCards reposition, and -1 after Shutdown matches none.
        /// </summary>
        private static int laidOutVisibleCards = -1;
        private static bool visible;
        /// <summary>
        /// Progress of the open fade and scale, from 0 to 1, advanced by Tick.
        /// </summary>
        private static float openProgress;

        /// <summary>Builds the canvas and every view once; false when no UI can be built (dedicated server, no font, Unity error).</summary>
        internal static bool EnsureCreated()
        {
            // A second call returns true without building anything, so callers can run it before
            // every open.
            if (canvasRoot != null)
            {
                return true;
            }

            if (!EnsureSharedResources())
            {
                return false;
            }

            try
            {
                canvasRoot = CreateCanvasRoot("DTIO_TacticalPanelCanvas", CanvasSortingOrder);
                // Added to the canvas so it is destroyed with it; Tick also returns early while
                // the panel is hidden.
                canvasRoot.AddComponent<DTIOTacticalPanelAnimationDriver>();

                GameObject scrim = CreatePanel("Scrim", canvasRoot.transform, 0f, 0f, 0f, 0f, DTIOTacticalPanelTheme.Scrim);
                Stretch(scrim.GetComponent<RectTransform>());
                // The stretched scrim catches the pointer, so clicks around the shell do not reach
                // UI under this canvas.
                scrim.GetComponent<Image>().raycastTarget = true;

                GameObject shell = CreatePanel("Shell", canvasRoot.transform, 0f, 0f, ShellWidth, ShellHeight, DTIOTacticalPanelTheme.Shell);
                shellRect = shell.GetComponent<RectTransform>();
                shellRect.anchorMin = new Vector2(0.5f, 0.5f);
                shellRect.anchorMax = new Vector2(0.5f, 0.5f);
                shellRect.pivot = new Vector2(0.5f, 0.5f);
                shellRect.anchoredPosition = Vector2.zero;
                Image shellImage = shell.GetComponent<Image>();
                shellImage.sprite = shellSprite;
                // A loaded shell sprite is nine-sliced and left untinted. Without one, the image
                // is a flat rectangle in the theme's shell colour.
                shellImage.type = shellSprite != null ? Image.Type.Sliced : Image.Type.Simple;
                shellImage.color = shellSprite != null ? Color.white : DTIOTacticalPanelTheme.Shell;
                shellImage.raycastTarget = true;
                shellGroup = shell.AddComponent<CanvasGroup>();
                if (cornerLineSprite != null)
                {
                    Image accent = CreateImage("ShellTopAccent", shell.transform, cornerLineSprite, Color.white);
                    accent.preserveAspect = true;
                    SetRect(accent.rectTransform, LayoutX, 0f, 420f, 10f);
                }

                GameObject layout = CreateRect("Layout", shell.transform);
                SetRect(layout.GetComponent<RectTransform>(), LayoutX, LayoutY, LayoutWidth, LayoutHeight);
                BuildHeader(layout.transform);

                GameObject content = CreateRect("Content", layout.transform);
                SetRect(content.GetComponent<RectTransform>(), 0f, ContentY, LayoutWidth, ContentHeight);
                // Cards are first placed for the full count of three at x ≈ 0, 461.3 and 922.7.
                // LayoutCards re-centres them once a model reports fewer visible cards.
                for (int index = 0; index < cardViews.Length; index++)
                {
                    cardViews[index] = new DroneCardView(index, content.transform, ResolveCardStartX(CardCount, index), CardRowY);
                }
                // Matches the positions just set, so the first Apply repositions only if fewer
                // than three cards are visible.
                laidOutVisibleCards = CardCount;
                autoLootView = new AutoLootView(content.transform, AutoLootX, 0f);
                dataLinkView = new DataLinkView(content.transform);

                BuildFooter(layout.transform);
                // Built last under the layout, so as the last sibling the modal draws above the
                // header, content and footer.
                startupPowerView = new StartupPowerView(layout.transform);

                // The canvas starts hidden; Show activates it.
                canvasRoot.SetActive(false);
                visible = false;
                DTIOLog.OperationPanel("view-created", "surface=tactical canvas=ScreenSpaceOverlay cards=" + cardViews.Length + " sorting=" + CanvasSortingOrder);
                return true;
            }
            catch (Exception ex)
            {
                // Any Unity error tears down what was built, including the shared resources, and
                // reports failure with canvasRoot left null.
                DTIOLog.Warn("Tactical panel view creation failed error=" + ex.Message);
                Shutdown();
                return false;
            }
        }

        internal static void Show()
        {
            if (canvasRoot == null)
            {
                return;
            }

            // The event system is checked before every open, so the buttons receive input even if
            // another event system was removed while the panel was hidden.
            EnsureEventSystem();
            bool wasVisible = visible;
            canvasRoot.SetActive(true);
            visible = true;
            // Calling Show while the panel is already open does not restart the animation or
            // replay the cue.
            if (wasVisible)
            {
                return;
            }

            openProgress = 0f;
            shellGroup.alpha = 0f;
            // The shell starts fully transparent at 98.5 % scale; Tick eases both values to 1.
            shellRect.localScale = Vector3.one * 0.985f;
            // Counted from the last applied model. Before any Apply it is 0, so the side views
            // start without delay.
            int visibleCards = currentModel != null ? CountVisibleCards(currentModel.Cards) : 0;
            for (int index = 0; index < cardViews.Length; index++)
            {
                // All three card views get an index-based stagger, including cards that are
                // hidden.
                cardViews[index].BeginEntryAnimation(index * DTIOTacticalPanelTheme.EntryCardStagger);
            }
            // The auto-loot block waits for the visible cards: two visible cards give 2 ×
            // EntryCardStagger. The data link starts one stagger after that.
            float sideDelay = Mathf.Min(visibleCards, CardCount) * DTIOTacticalPanelTheme.EntryCardStagger;
            autoLootView.BeginEntryAnimation(sideDelay);
            dataLinkView.BeginEntryAnimation(sideDelay + DTIOTacticalPanelTheme.EntryCardStagger);
            DTIOUISoundRuntime.Play(DTIOUISoundCue.PanelOpen);
        }

        internal static void Hide()
        {
            if (canvasRoot == null)
            {
                return;
            }

            // Hides the startup modal and cancels any open card editor before the canvas goes
            // inactive, so reopening starts without them.
            bool wasVisible = visible;
            visible = false;
            if (startupPowerView != null)
            {
                startupPowerView.Hide();
            }
            for (int index = 0; index < cardViews.Length; index++)
            {
                if (cardViews[index] != null)
                {
                    cardViews[index].TryCancelTransient();
                }
            }
            // Clears the event-system selection if it points inside this canvas, so no hidden
            // control keeps keyboard or gamepad focus.
            ReleaseOwnedSelection(canvasRoot);
            canvasRoot.SetActive(false);
            if (wasVisible)
            {
                DTIOUISoundRuntime.Play(DTIOUISoundCue.PanelClose);
            }
        }

        /// <summary>Opens the startup-power modal for a drone deployed without a power core.</summary>
        internal static void ShowStartup(int entityId)
        {
            // Negative ids are ignored. FindCard returns null when the drone has no visible card,
            // and that null is passed on as is.
            if (canvasRoot == null || startupPowerView == null || entityId < 0)
            {
                return;
            }

            startupPowerView.Show(entityId, FindCard(entityId));
            DTIOLog.OperationPanel("startup-modal", "action=show target=" + entityId);
        }

        internal static void HideStartup()
        {
            if (startupPowerView != null)
            {
                startupPowerView.Hide();
            }
        }

        internal static void CompleteStartup(int entityId)
        {
            // Runs even when the canvas was never built, as long as the modal exists.
            if (startupPowerView != null)
            {
                startupPowerView.Complete(entityId);
                DTIOLog.OperationPanel("startup-modal", "action=complete target=" + entityId);
            }
        }

        /// <summary>Renders the regions that the presenter reports as changed.</summary>
        internal static void Apply(DTIOTacticalPanelRenderDiff diff)
        {
            // A diff without changes leaves even currentModel untouched.
            if (canvasRoot == null || !diff.HasChanges)
            {
                return;
            }

            DTIOTacticalPanelViewModel model = diff.ViewModel;
            // Stored before rendering because Show's stagger timing and FindCard read it later.
            currentModel = model;
            if (diff.Includes(DTIOTacticalPanelRenderRegion.Header))
            {
                RenderHeader(model.Fleet);
            }

            bool cardsChanged = false;
            for (int index = 0; index < cardViews.Length; index++)
            {
                if (!diff.Includes(CardRegion(index)))
                {
                    continue;
                }
                // A card slot past the end of model.Cards is rendered with null.
                cardViews[index].Render(index < model.Cards.Count ? model.Cards[index] : null);
                cardsChanged = true;
            }
            // Layout and the data link refresh once, after all changed cards, and only when at
            // least one card region is in the diff.
            if (cardsChanged)
            {
                LayoutCards(model.Cards);
                dataLinkView.Render(model.Cards);
            }

            // A null auto-loot model skips the render and keeps the previous content.
            if (diff.Includes(DTIOTacticalPanelRenderRegion.AutoLoot) && model.AutoLoot != null)
            {
                autoLootView.Render(model.AutoLoot);
            }

            if (diff.Includes(DTIOTacticalPanelRenderRegion.Footer))
            {
                SetText(footerState, model.FooterState);
                SetText(footerStamp, model.SnapshotStamp);
            }

            // The startup modal re-renders on every diff with changes, whatever regions it names,
            // as long as its target still has a visible card. Otherwise it keeps its last content.
            int startupTarget = startupPowerView.TargetEntityId;
            if (startupTarget >= 0)
            {
                DTIOTacticalDroneCardViewModel startupCard = FindCard(startupTarget);
                if (startupCard != null)
                {
                    startupPowerView.Render(startupCard);
                }
            }
        }

        /// <summary>Per-frame animation, driven by DTIOTacticalPanelAnimationDriver with unscaled time.</summary>
        internal static void Tick(float deltaTime)
        {
            if (canvasRoot == null || !visible)
            {
                return;
            }

            // MoveTowards advances by deltaTime / OpenDuration and stops at 1. After OpenDuration
            // seconds of unscaled time this block no longer runs. EaseOutCubic makes most of the
            // fade and growth happen early.
            if (openProgress < 1f)
            {
                openProgress = Mathf.MoveTowards(openProgress, 1f, deltaTime / DTIOTacticalPanelTheme.OpenDuration);
                float eased = DTIOHudTheme.EaseOutCubic(openProgress);
                shellGroup.alpha = eased;
                shellRect.localScale = Vector3.one * Mathf.Lerp(0.985f, 1f, eased);
            }
            // Child views keep ticking on every visible frame after the open animation has
            // finished.
            for (int index = 0; index < cardViews.Length; index++)
            {
                cardViews[index].Tick(deltaTime);
            }
            autoLootView.Tick(deltaTime);
            dataLinkView.Tick(deltaTime);
            startupPowerView.Tick(deltaTime);
        }

        /// <summary>
        /// Cancel (Esc) inside the panel: the startup modal exits through its own rollback, an open
        /// identity editor or transfer plan closes. True when the cancel was used here.
        /// </summary>
        internal static bool TryCancelTransientEditor()
        {
            if (canvasRoot == null || !visible)
            {
                return false;
            }

            // The modal is asked first and, if it exits, takes the cancel alone. Otherwise only
            // the first card with something to cancel handles it.
            if (startupPowerView != null && startupPowerView.TryExit())
            {
                return true;
            }
            for (int index = 0; index < cardViews.Length; index++)
            {
                if (cardViews[index] != null && cardViews[index].TryCancelTransient())
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Shutdown()
        {
            // Destroying canvasRoot destroys every view built under it. The references are then
            // cleared so EnsureCreated sees nothing left over.
            visible = false;
            if (canvasRoot != null)
            {
                UnityEngine.Object.Destroy(canvasRoot);
                canvasRoot = null;
            }

            for (int index = 0; index < cardViews.Length; index++)
            {
                cardViews[index] = null;
            }
            for (int index = 0; index < telemetryValues.Length; index++)
            {
                telemetryValues[index] = null;
            }
            shellRect = null;
            shellGroup = null;
            autoLootView = null;
            dataLinkView = null;
            startupPowerView = null;
            footerState = null;
            footerStamp = null;
            currentModel = null;
            laidOutVisibleCards = -1;
            openProgress = 0f;

            // Shared resources are also released: the owned event system, the sprites and, when
            // owned, the font. The next EnsureSharedResources loads them again.
            if (ownedEventSystem != null)
            {
                UnityEngine.Object.Destroy(ownedEventSystem);
                ownedEventSystem = null;
            }
            ReleasePresentationSprites();
            if (ownsPanelFont && panelFont != null)
            {
                // A font CreateHudFont reports as not owned is only dropped, not destroyed.
                UnityEngine.Object.Destroy(panelFont);
            }
            panelFont = null;
            ownsPanelFont = false;
        }

        /// <summary>Font, UI layer, skin sprites and event system; shared with DTIOOperationPanelUnityView.</summary>
        internal static bool EnsureSharedResources()
        {
            // No UI is built on a dedicated server.
            if (GameManager.IsDedicatedServer)
            {
                return false;
            }

            try
            {
                if (panelFont == null)
                {
                    panelFont = DTIODroneUnityHudRuntime.CreateHudFont(out ownsPanelFont);
                    // Without a font, nothing else is loaded and the caller gets false.
                    if (panelFont == null)
                    {
                        DTIOLog.Warn("Tactical panel font unavailable");
                        return false;
                    }
                }
                if (uiLayer < 0)
                {
                    uiLayer = LayerMask.NameToLayer("UI");
                    if (uiLayer < 0)
                    {
                        // Layer 5 is Unity's built-in UI layer, used when no layer is named "UI".
                        uiLayer = 5;
                    }
                }
                if (!presentationSpritesLoaded)
                {
                    EnsurePresentationSprites();
                    // The flag is set only after EnsurePresentationSprites returns. If it throws,
                    // the catch reports false and the next call tries again.
                    presentationSpritesLoaded = true;
                }
                // These two checks run on every call, not just the first.
                EnsureRingSprite();
                EnsureEventSystem();
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false rather than thrown, so callers only
                // test the result.
                DTIOLog.Warn("Tactical panel resources failed error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Callers run EnsureSharedResources first so uiLayer is resolved. The root persists across
        /// scene loads, so the owning view's Shutdown is what destroys it.
        /// </summary>
        internal static GameObject CreateCanvasRoot(string name, int sortingOrder)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.hideFlags = HideFlags.DontSave;
            go.layer = uiLayer;
            UnityEngine.Object.DontDestroyOnLoad(go);

            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // overrideSorting together with the given order decides which overlay canvas draws on
            // top.
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;

            // Expand keeps the whole 1920 x 1080 reference area on screen at any aspect ratio.
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            // At 100 reference pixels per unit, one layout unit maps to one reference pixel before
            // scaling.
            scaler.referencePixelsPerUnit = 100f;

            // Without a GraphicRaycaster, buttons on this canvas would receive no pointer events.
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        private static void BuildHeader(Transform parent)
        {
            GameObject header = CreatePanel("Header", parent, 0f, 0f, LayoutWidth, HeaderHeight, DTIOTacticalPanelTheme.Header);
            // The rail's top at 2 - 88 = -86 puts its 2-unit height flush with the header's bottom
            // edge.
            CreateRail(header.transform, "HeaderRail", 0f, 2f - HeaderHeight, LayoutWidth, 2f,
                new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.35f));
            Text title = CreateText("Title", header.transform, 24, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
            SetRect(title.rectTransform, 24f, -12f, 640f, 36f);
            title.fontStyle = FontStyle.Bold;
            title.text = DTIOLocalization.Get("dtioTacticalPanelTitle");
            Text subtitle = CreateText("Subtitle", header.transform, 11, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
            SetRect(subtitle.rectTransform, 24f, -50f, 640f, 22f);
            subtitle.text = DTIOLocalization.Get("dtioTacticalPanelSubtitle");

            float closeX = LayoutWidth - 24f - 48f;
            // Cells are packed leftwards from the close button: 1688 - 16 - 900 - 40 = 732. The
            // six cells span 732..1672, leaving 16 units before the button at 1688.
            float cellsX = closeX - 16f - telemetryValues.Length * TelemetryCellWidth - (telemetryValues.Length - 1) * TelemetryCellGap;
            for (int index = 0; index < telemetryValues.Length; index++)
            {
                GameObject cell = CreatePanel("Telemetry" + index, header.transform, cellsX + index * (TelemetryCellWidth + TelemetryCellGap), -14f, TelemetryCellWidth, 60f, DTIOTacticalPanelTheme.Well);
                CreateRail(cell.transform, "TelemetryRail", 0f, 0f, 2f, 60f,
                    new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.4f));
                Text key = CreateText("Key", cell.transform, 9, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                SetRect(key.rectTransform, 10f, -6f, TelemetryCellWidth - 16f, 18f);
                // Long localized labels shrink from size 9 down to 7 to fit the 134-unit cell.
                ConfigureSingleLineBestFit(key, 7, 9);
                key.text = DTIOLocalization.Get(TelemetryKeys[index]);
                telemetryValues[index] = CreateText("Value", cell.transform, 18, DTIOTacticalPanelTheme.Cyan, TextAnchor.MiddleLeft);
                SetRect(telemetryValues[index].rectTransform, 10f, -24f, TelemetryCellWidth - 16f, 30f);
                telemetryValues[index].fontStyle = FontStyle.Bold;
                // The dash stays until RenderHeader writes the first fleet values.
                telemetryValues[index].text = "—";
            }

            Button close = CreateButton("Close", header.transform, "X", closeX, -20f, 48f, 48f, delegate
            {
                DTIOOperationPanelSessionController.Close("close-button");
            }, DTIOUISoundCue.Click);
            // Enlarges the "X" from the default 12 to 16.
            close.GetComponentInChildren<Text>().fontSize = 16;
        }

        private static void BuildFooter(Transform parent)
        {
            GameObject footer = CreatePanel("Footer", parent, 0f, FooterY, LayoutWidth, FooterHeight, DTIOTacticalPanelTheme.Well);
            CreateRail(footer.transform, "FooterRail", 0f, 0f, LayoutWidth, 1f,
                new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.22f));
            footerState = CreateText("FooterState", footer.transform, 12, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
            // The state text spans x 20..1120. The stamp on the next lines is right-aligned across
            // 1300..1740, with a 20-unit margin at the right.
            SetRect(footerState.rectTransform, 20f, -10f, 1100f, 24f);
            footerStamp = CreateText("FooterStamp", footer.transform, 10, DTIOTacticalPanelTheme.Dim, TextAnchor.MiddleRight);
            SetRect(footerStamp.rectTransform, LayoutWidth - 460f, -10f, 440f, 24f);
        }

        private static void RenderHeader(DTIOTacticalFleetViewModel fleet)
        {
            // Writes in TelemetryKeys order. fleet must be non-null.
            SetText(telemetryValues[0], fleet.Link);
            SetText(telemetryValues[1], fleet.Ping);
            SetText(telemetryValues[2], fleet.Units);
            SetText(telemetryValues[3], fleet.Draw);
            SetText(telemetryValues[4], fleet.Endurance);
            SetText(telemetryValues[5], fleet.AverageBattery);
        }

        private static DTIOTacticalPanelRenderRegion CardRegion(int index)
        {
            // Any index above 1 maps to DroneCard2, which covers every slot while CardCount is 3.
            return index == 0
                ? DTIOTacticalPanelRenderRegion.DroneCard0
                : index == 1
                    ? DTIOTacticalPanelRenderRegion.DroneCard1
                    : DTIOTacticalPanelRenderRegion.DroneCard2;
        }

        /// <summary>Re-centres the visible cards when their number changes (visible cards come first).</summary>
        private static void LayoutCards(IList<DTIOTacticalDroneCardViewModel> models)
        {
            int visibleCards = CountVisibleCards(models);
            // Positions change only when the visible count changes, not on every card render.
            if (visibleCards == laidOutVisibleCards)
            {
                return;
            }

            laidOutVisibleCards = visibleCards;
            for (int index = 0; index < cardViews.Length; index++)
            {
                cardViews[index].SetHorizontalPosition(ResolveCardStartX(visibleCards, index));
            }
        }

        private static DTIOTacticalDroneCardViewModel FindCard(int entityId)
        {
            if (currentModel == null || entityId < 0)
            {
                return null;
            }

            for (int index = 0; index < currentModel.Cards.Count; index++)
            {
                DTIOTacticalDroneCardViewModel card = currentModel.Cards[index];
                // Only visible cards match, so a hidden card with the right id is not returned.
                if (card != null && card.Visible && card.EntityId == entityId)
                {
                    return card;
                }
            }
            return null;
        }

        private static int CountVisibleCards(IList<DTIOTacticalDroneCardViewModel> models)
        {
            int count = 0;
            // Counts only within the first CardCount entries. A null list or null entries add
            // nothing.
            for (int index = 0; models != null && index < models.Count && index < CardCount; index++)
            {
                if (models[index] != null && models[index].Visible)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Left edge of card <paramref name="index"/> when <paramref name="visibleCount"/> cards are centred in the fleet area.</summary>
        private static float ResolveCardStartX(int visibleCount, int index)
        {
            // The count is clamped to 1..3, so zero visible cards lays out as one. With one card
            // the group is 421.33 wide and starts at ≈ 461.3, the middle slot. With two, the group
            // is ≈ 882.7 wide, so the cards start at ≈ 230.7 and ≈ 692. Hidden cards at higher
            // indices continue the same step.
            int count = Math.Max(1, Math.Min(CardCount, visibleCount));
            float groupWidth = count * CardWidth + (count - 1) * CardGap;
            return (FleetWidth - groupWidth) * 0.5f + index * (CardWidth + CardGap);
        }

        private static void ReleaseOwnedSelection(GameObject owner)
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null || owner == null)
            {
                return;
            }

            GameObject selected = eventSystem.currentSelectedGameObject;
            // Only a selection inside owner's hierarchy is cleared, so selection in other UI is
            // left alone.
            if (selected != null && selected.transform.IsChildOf(owner.transform))
            {
                eventSystem.SetSelectedGameObject(null);
            }
        }

        private static void ReleasePresentationSprites()
        {
            DestroySprite(ref droneIconSprite);
            DestroySprite(ref shellSprite);
            DestroySprite(ref cardSprite);
            DestroySprite(ref autoLootSprite);
            DestroySprite(ref drawerSprite);
            DestroySprite(ref buttonSprite);
            DestroySprite(ref buttonHoverSprite);
            DestroySprite(ref buttonActiveSprite);
            DestroySprite(ref buttonWarningSprite);
            DestroySprite(ref cornerLineSprite);
            DestroySprite(ref autoLootWedgeSprite);
            DestroySprite(ref protocolOffSprite);
            DestroySprite(ref protocolOnSprite);
            DestroySprite(ref repairIconSprite);
            DestroySprite(ref reloadIconSprite);
            DestroySprite(ref moduleIconSprite);
            DestroySprite(ref backpackIconSprite);
            DestroySprite(ref searchIconSprite);
            DestroySprite(ref avatarEditIconSprite);
            DestroySprite(ref scanRingSprite);
            DestroySprite(ref radarRingSprite);
            DestroySprite(ref radarSweepSprite);
            DestroySprite(ref radarContactsSprite);
            DestroySprite(ref radarPulseSprite);
            DestroySprite(ref machineGunProjectionSprite);
            DestroySprite(ref sniperProjectionSprite);
            DestroySprite(ref launcherProjectionSprite);
            DestroySprite(ref laserProjectionSprite);
            DestroySprite(ref repairProjectionSprite);
            DestroySprite(ref medicalProjectionSprite);
            DestroySprite(ref stunProjectionSprite);
            DestroySprite(ref prospectorProjectionSprite);
            DestroySprite(ref ammoServiceIconSprite);
            DestroySprite(ref stateLoadedSprite);
            DestroySprite(ref stateScavengeSprite);
            DestroySprite(ref stateAttackSprite);
            DestroySprite(ref statePowerEmptySprite);
            DestroySprite(ref stateCriticalSprite);
            DestroySprite(ref stateUnloadedSprite);
            for (int index = 0; index < avatarChoiceSprites.Length; index++)
            {
                DestroySprite(ref avatarChoiceSprites[index]);
            }
            // The ring sprite is built here together with its texture, so both are destroyed.
            DestroySprite(ref ringSprite);
            if (ringTexture != null)
            {
                UnityEngine.Object.Destroy(ringTexture);
                ringTexture = null;
            }
            // Cleared so the next EnsureSharedResources loads the sprites again.
            presentationSpritesLoaded = false;
        }

        // The textures behind the skin sprites belong to DTIODroneUnityHudRuntime's cache; only the sprites are ours.
        private static void DestroySprite(ref Sprite sprite)
        {
            if (sprite != null)
            {
                UnityEngine.Object.Destroy(sprite);
                sprite = null;
            }
        }

        // ---- Widget helpers (top-left anchored layout, y grows downwards as negative values)

        internal static GameObject CreateRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.hideFlags = HideFlags.DontSave;
            // Falls back to layer 5 when a widget is built before uiLayer is resolved.
            go.layer = uiLayer >= 0 ? uiLayer : 5;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Each widget starts as a zero-size rect pinned to its parent's top-left. SetRect then
            // gives it a position and size in that frame.
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            return go;
        }

        /// <summary>Plain coloured rectangle; it does not catch the pointer unless the caller turns raycastTarget on.</summary>
        internal static GameObject CreatePanel(string name, Transform parent, float x, float y, float width, float height, Color color)
        {
            Image image = CreateImage(name, parent, null, color);
            SetRect(image.rectTransform, x, y, width, height);
            return image.gameObject;
        }

        internal static GameObject CreateRail(Transform parent, string name, float x, float y, float width, float height, Color color)
        {
            // CreatePanel with name and parent swapped in the argument order.
            return CreatePanel(name, parent, x, y, width, height, color);
        }

        internal static Image CreateImage(string name, Transform parent, Sprite sprite, Color color)
        {
            GameObject go = CreateRect(name, parent);
            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.color = color;
            // Raycasting is off by default, so decorative images never block clicks; interactive
            // helpers turn it back on.
            image.raycastTarget = false;
            return image;
        }

        internal static Text CreateText(string name, Transform parent, int fontSize, Color color, TextAnchor alignment)
        {
            GameObject go = CreateRect(name, parent);
            Text text = go.AddComponent<Text>();
            // Uses the font loaded by EnsureSharedResources. Rich text is off, so markup in a
            // value shows literally. Long lines run past the rect, and extra lines are cut.
            text.font = panelFont;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = alignment;
            text.raycastTarget = false;
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Default size is 160 wide by fontSize + 10 tall; for example, 12-point text gets 160
            // × 22.
            SetRect(text.rectTransform, 0f, 0f, 160f, fontSize + 10f);
            return text;
        }

        internal static Button CreateButton(string name, Transform parent, string label, float x, float y, float width, float height, UnityAction onClick, DTIOUISoundCue cue)
        {
            GameObject go = CreatePanel(name, parent, x, y, width, height, DTIOTacticalPanelTheme.Button);
            Image image = go.GetComponent<Image>();
            image.raycastTarget = true;
            SetButtonSkin(image, buttonSprite, DTIOTacticalPanelTheme.Button);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            if (buttonHoverSprite != null)
            {
                // Hover and press swap the skin; no sprite for "selected" so a clicked button does not stay lit.
                button.transition = Selectable.Transition.SpriteSwap;
                SpriteState state = new SpriteState();
                state.highlightedSprite = buttonHoverSprite;
                state.pressedSprite = buttonActiveSprite != null ? buttonActiveSprite : buttonHoverSprite;
                button.spriteState = state;
            }
            else
            {
                // Without a hover sprite, colour tint is used instead. The selected colour stays
                // white for the same reason a clicked sprite button does not stay lit.
                button.transition = Selectable.Transition.ColorTint;
                ColorBlock colors = button.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(0.82f, 1f, 1f, 1f);
                colors.pressedColor = new Color(0.65f, 0.88f, 0.9f, 1f);
                colors.selectedColor = Color.white;
                colors.disabledColor = new Color(0.55f, 0.6f, 0.62f, 0.6f);
                colors.fadeDuration = 0.08f;
                button.colors = colors;
            }

            Text text = CreateText("Label", go.transform, 12, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleCenter);
            // The label fills the button with a 6-unit inset on each side and may wrap, unlike the
            // default text.
            Stretch(text.rectTransform);
            text.rectTransform.offsetMin = new Vector2(6f, 0f);
            text.rectTransform.offsetMax = new Vector2(-6f, 0f);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.text = label ?? string.Empty;
            // The sound cue and callback are wired last, after the label exists.
            AddClickHandler(button, onClick, cue);
            return button;
        }

        /// <summary>Invisible hit area (whole card, toggle tracks) that still takes the pointer.</summary>
        internal static Button CreateTransparentButton(string name, Transform parent, float x, float y, float width, float height, UnityAction onClick, DTIOUISoundCue cue)
        {
            // The colour is fully transparent but the image still takes raycasts, so the area is
            // clickable though invisible.
            GameObject go = CreatePanel(name, parent, x, y, width, height, new Color(0f, 0f, 0f, 0f));
            Image image = go.GetComponent<Image>();
            image.raycastTarget = true;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            AddClickHandler(button, onClick, cue);
            return button;
        }

        private static void AddClickHandler(Button button, UnityAction onClick, DTIOUISoundCue cue)
        {
            button.onClick.AddListener(delegate
            {
                // The cue plays before the callback and also when onClick is null.
                DTIOUISoundRuntime.Play(cue);
                if (onClick != null)
                {
                    onClick();
                }
            });
        }

        internal static InputField CreateInputField(string name, Transform parent, string placeholder, float x, float y, float width, float height, UnityAction<string> onValueChanged)
        {
            GameObject go = CreatePanel(name, parent, x, y, width, height, DTIOTacticalPanelTheme.Well);
            Image background = go.GetComponent<Image>();
            background.raycastTarget = true;
            // The input field uses the button skin tinted with the well colour when no sprite is
            // given.
            SetButtonSkin(background, buttonSprite, DTIOTacticalPanelTheme.Well);

            Text placeholderText = CreateText("Placeholder", go.transform, 12, DTIOTacticalPanelTheme.Dim, TextAnchor.MiddleLeft);
            Stretch(placeholderText.rectTransform);
            placeholderText.rectTransform.offsetMin = new Vector2(10f, 2f);
            placeholderText.rectTransform.offsetMax = new Vector2(-10f, -2f);
            placeholderText.fontStyle = FontStyle.Italic;
            placeholderText.text = placeholder ?? string.Empty;

            Text text = CreateText("Text", go.transform, 12, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
            Stretch(text.rectTransform);
            // Text and placeholder share the same 10 × 2 inset, so typed text replaces the
            // placeholder in place.
            text.rectTransform.offsetMin = new Vector2(10f, 2f);
            text.rectTransform.offsetMax = new Vector2(-10f, -2f);

            InputField input = go.AddComponent<InputField>();
            input.targetGraphic = background;
            input.textComponent = text;
            input.placeholder = placeholderText;
            input.lineType = InputField.LineType.SingleLine;
            input.caretColor = DTIOTacticalPanelTheme.Cyan;
            input.selectionColor = new Color(DTIOTacticalPanelTheme.Cyan.r, DTIOTacticalPanelTheme.Cyan.g, DTIOTacticalPanelTheme.Cyan.b, 0.3f);
            if (onValueChanged != null)
            {
                // The listener fires on every edit, not only on submit.
                input.onValueChanged.AddListener(onValueChanged);
            }
            return input;
        }

        /// <summary>Horizontal slider; its only use is the reload ratio, which the presenter keeps within 5 %–100 %.</summary>
        internal static Slider CreateSlider(string name, Transform parent, float x, float y, float width, float height, UnityAction<float> onValueChanged)
        {
            GameObject go = CreateRect(name, parent);
            SetRect(go.GetComponent<RectTransform>(), x, y, width, height);

            Image background = CreateImage("Background", go.transform, null, DTIOTacticalPanelTheme.Track);
            Stretch(background.rectTransform);
            // The visible track and fill occupy the middle band, 35 % to 65 %, of the slider's
            // height.
            background.rectTransform.anchorMin = new Vector2(0f, 0.35f);
            background.rectTransform.anchorMax = new Vector2(1f, 0.65f);
            background.raycastTarget = true;

            GameObject fillArea = CreateRect("Fill Area", go.transform);
            RectTransform fillAreaRect = fillArea.GetComponent<RectTransform>();
            Stretch(fillAreaRect);
            fillAreaRect.anchorMin = new Vector2(0f, 0.35f);
            fillAreaRect.anchorMax = new Vector2(1f, 0.65f);
            Image fill = CreateImage("Fill", fillArea.transform, null, DTIOTacticalPanelTheme.Cyan);
            Stretch(fill.rectTransform);

            GameObject handleArea = CreateRect("Handle Slide Area", go.transform);
            RectTransform handleAreaRect = handleArea.GetComponent<RectTransform>();
            Stretch(handleAreaRect);
            // The handle area is inset half a handle width on each side, so the handle stays
            // within the slider at both ends.
            handleAreaRect.offsetMin = new Vector2(height * 0.5f, 0f);
            handleAreaRect.offsetMax = new Vector2(-height * 0.5f, 0f);
            Image handle = CreateImage("Handle", handleArea.transform, null, DTIOTacticalPanelTheme.Text);
            Stretch(handle.rectTransform);
            // The handle is as wide as the slider is tall.
            handle.rectTransform.sizeDelta = new Vector2(height, 0f);
            handle.raycastTarget = true;

            Slider slider = go.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = 0.05f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            // The start value of 1 is set without notifying, and before the listener is attached,
            // so building the slider fires no change.
            slider.SetValueWithoutNotify(1f);
            if (onValueChanged != null)
            {
                slider.onValueChanged.AddListener(onValueChanged);
            }
            return slider;
        }

        /// <summary>One metric line of a card (the value text already carries its localized label).</summary>
        internal static Text CreateMetric(Transform parent, string label, float x, float y, float width)
        {
            Text text = CreateText("Metric" + label, parent, 13, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
            SetRect(text.rectTransform, x, y, width, 28f);
            return text;
        }

        /// <summary>A 4 px track with a fill; returns the fill, whose parent is the track.</summary>
        internal static RectTransform CreateProgress(Transform parent, string name, float x, float y, float width, Color color)
        {
            GameObject track = CreatePanel(name + "Track", parent, x, y, width, 4f, DTIOTacticalPanelTheme.Track);
            Image fill = CreateImage(name + "Fill", track.transform, null, color);
            RectTransform rect = fill.rectTransform;
            rect.anchorMin = Vector2.zero;
            // The fill is pinned to the track's left edge with zero width. SetFill widens it by
            // moving anchorMax.x.
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        internal static void SetFill(RectTransform fill, float value)
        {
            if (fill == null)
            {
                return;
            }

            // A value of 0.6 puts anchorMax.x at 0.6, so the fill covers 60 % of the track. Values
            // outside 0..1 are clamped. offsetMax is reset so the fill ends exactly at that
            // fraction.
            fill.anchorMax = new Vector2(Mathf.Clamp01(value), 1f);
            fill.offsetMax = Vector2.zero;
        }

        internal static void ConfigureSingleLineBestFit(Text text, int minSize, int maxSize)
        {
            if (text == null)
            {
                return;
            }

            // The text shrinks between minSize and maxSize to fit its rect. It wraps horizontally
            // and is cut vertically.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = minSize;
            text.resizeTextMaxSize = maxSize;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>Button label that may wrap to two short lines and shrinks to fit.</summary>
        internal static void ConfigureCompactButtonLabel(Text label, int minSize, int maxSize)
        {
            if (label == null)
            {
                return;
            }

            ConfigureSingleLineBestFit(label, minSize, maxSize);
            label.alignment = TextAnchor.MiddleCenter;
            // Tighter line spacing keeps a two-line label inside a short button.
            label.lineSpacing = 0.85f;
            label.rectTransform.offsetMin = new Vector2(4f, 2f);
            label.rectTransform.offsetMax = new Vector2(-4f, -2f);
        }

        /// <summary>Small icon at the left of a button; the label moves right to make room.</summary>
        internal static void AddButtonIcon(Button button, Sprite icon)
        {
            if (button == null || icon == null)
            {
                return;
            }

            Image image = CreateImage("Icon", button.transform, icon, DTIOTacticalPanelTheme.Cyan);
            image.preserveAspect = true;
            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(10f, 0f);
            rect.sizeDelta = new Vector2(18f, 18f);
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
            {
                // The icon ends at 10 + 18 = 28, so the label's left inset of 32 leaves a 4-unit
                // gap.
                label.rectTransform.offsetMin = new Vector2(32f, label.rectTransform.offsetMin.y);
            }
        }

        /// <summary>Icon centred in an icon-only button.</summary>
        internal static void AddCenteredButtonIcon(Button button, Sprite icon)
        {
            if (button == null || icon == null)
            {
                return;
            }

            RectTransform buttonRect = button.GetComponent<RectTransform>();
            // The icon size is the button's shorter side minus 14, floored at 12. A 48 × 48 button
            // gets a 34-unit icon, and a 20-unit button gets 12.
            float size = Mathf.Max(12f, Mathf.Min(buttonRect.sizeDelta.x, buttonRect.sizeDelta.y) - 14f);
            Image image = CreateImage("Icon", button.transform, icon, Color.white);
            image.preserveAspect = true;
            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(size, size);
        }

        /// <summary>Search icon at the left of an input field; text and placeholder move right.</summary>
        internal static void AddInputIcon(InputField input, Sprite icon)
        {
            if (input == null || icon == null)
            {
                return;
            }

            Image image = CreateImage("Icon", input.transform, icon, DTIOTacticalPanelTheme.Muted);
            image.preserveAspect = true;
            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(9f, 0f);
            rect.sizeDelta = new Vector2(16f, 16f);
            // The icon ends at 9 + 16 = 25. Text and placeholder start at 32 so neither overlaps
            // it.
            if (input.textComponent != null)
            {
                input.textComponent.rectTransform.offsetMin = new Vector2(32f, input.textComponent.rectTransform.offsetMin.y);
            }
            if (input.placeholder != null)
            {
                input.placeholder.rectTransform.offsetMin = new Vector2(32f, input.placeholder.rectTransform.offsetMin.y);
            }
        }

        internal static void Stretch(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }

            // The rect fills its parent exactly. Callers adjust offsetMin and offsetMax afterwards
            // for insets.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>Top-left corner at (x, y) below the parent's top-left corner.</summary>
        internal static void SetRect(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // y is negative to move down from the parent's top edge.
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>Centre at (centerX, centerY); rotations and scales turn about the centre.</summary>
        internal static void SetCenterRect(RectTransform rect, float centerX, float centerY, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(centerX, centerY);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>Top-left corner at (x, y) like SetRect, but pivoted on the centre.</summary>
        internal static void SetCenteredRect(RectTransform rect, float x, float y, float width, float height)
        {
            // The top-left corner is converted to a centre. For example, x 10, y -20 with a 100 ×
            // 40 size puts the centre at (60, -40).
            SetCenterRect(rect, x + width * 0.5f, y - height * 0.5f, width, height);
        }

        internal static void SetText(Text text, string value)
        {
            if (text == null)
            {
                return;
            }

            // null becomes an empty string, and an equal string is not assigned again.
            string next = value ?? string.Empty;
            if (!string.Equals(text.text, next, StringComparison.Ordinal))
            {
                text.text = next;
            }
        }

        /// <summary>
        /// Skins a button background. A missing state sprite falls back to the normal button sprite
        /// tinted with <paramref name="fallbackColor"/>, or to the flat colour when no skin is loaded.
        /// </summary>
        internal static void SetButtonSkin(Image image, Sprite sprite, Color fallbackColor)
        {
            if (image == null)
            {
                return;
            }

            Sprite resolved = sprite != null ? sprite : buttonSprite;
            image.sprite = resolved;
            image.type = resolved != null ? Image.Type.Sliced : Image.Type.Simple;
            // The image is untinted only when the requested sprite itself exists. The fallback
            // button sprite, or the flat image when no skin is loaded, takes fallbackColor.
            image.color = sprite != null ? Color.white : fallbackColor;
        }
    }
}
