/*
 * Builds and runs a screen-space Unity UI overlay that shows up to three drone rows at the right
 * edge of the local player's screen. Each row has a name, status text, battery bar, avatar, ammo
 * readout and an optional speech bubble. Register hooks the game update and shutdown events. The
 * update handler runs at most four refreshes per second, checks that the HUD may be shown, builds
 * the canvas once on first need, copies snapshots from DTIODronePresentationRuntime into a shared
 * buffer and pushes them into the fixed HudRow slots in order. Fades, color easing and the ammo
 * pulse advance only through TickAnimations, while the Gui* helpers reproduce the canvas layout in
 * screen pixels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneUnityHudRuntime
    {
        /// <summary>
        /// Caps both the row slot array and how many snapshots a single refresh can show; snapshots
        /// past the third are not displayed.
        /// </summary>
        internal const int MaxRows = 3;

        /// <summary>
        /// Seconds of unscaled time between refreshes, so the snapshot copy and row updates run at
        /// most four times per second however high the frame rate.
        /// </summary>
        private const float RefreshInterval = 0.25f;
        private const int CanvasSortingOrder = 32700;
        /// <summary>
        /// Layout sizes and offsets are in canvas units at the 1920x1080 reference resolution. The
        /// Gui* helpers reuse the same constants, so editing one moves both the canvas layout and
        /// the pixel positions they return.
        /// </summary>
        internal const float HudWidth = 370.26f;
        internal const float HudHeight = 266f;
        /// <summary>
        /// Negative, so the HUD root's anchored x becomes +116.96 and its right edge sits past the
        /// right-middle anchor. GetGuiHudLeft adds it to HudWidth with the same sign, giving a left
        /// edge 253.3 units from the screen's right edge.
        /// </summary>
        internal const float HudRightMargin = -116.96159f;
        internal const float HudBottomMargin = 18f;
        internal const float HudRowHeight = 65.74711f;
        /// <summary>
        /// Stride exceeds row height by about 16.25 units of gap. Three rows end at 8.485 + 2 * 82
        /// + 65.747 = 238.23, which fits inside HudHeight of 266.
        /// </summary>
        internal const float HudRowStride = 82f;
        internal const float HudFirstRowTop = 8.48532f;
        /// <summary>
        /// Height of the battery fill at full charge; ApplyBatteryBar scales it by the battery
        /// percent.
        /// </summary>
        internal const float BatteryFillMaxHeight = 43.90328f;
        internal const float HudDroneIconWidth = 69.72822f;
        internal const float HudDroneIconHeight = 69.72791f;
        /// <summary>
        /// Bounding square that SetHudIconTexture aspect-fits ammo and repair textures into when no
        /// explicit size is given.
        /// </summary>
        internal const float HudAmmoIconMaxSize = 31.30655f;
        /// <summary>
        /// Explicit position and size used only for the bullets ammo icon, bypassing the aspect
        /// fit.
        /// </summary>
        internal const float MachineGunAmmoIconX = 14.58601f;
        internal const float MachineGunAmmoIconY = -18.85508f;
        internal const float MachineGunAmmoIconWidth = 17.78781f;
        internal const float MachineGunAmmoIconHeight = 24.90294f;
        /// <summary>
        /// Fixed font size for the repair-only readout, applied with best-fit sizing turned off.
        /// </summary>
        internal const int RepairAmmoFontSize = 30;
        /// <summary>
        /// Default avatar texture, used when a snapshot's avatar file cannot be loaded.
        /// </summary>
        private const string DroneIconFile = "dtio_tactical_drone_identity.png";

        /// <summary>
        /// Initial status label color, shown until the first SetStatusColor call snaps it to the
        /// snapshot's color.
        /// </summary>
        private static readonly Color StatusIdle = new Color(0.72f, 0.76f, 0.78f, 0.82f);
        /// <summary>
        /// Battery fill color ramp from full to empty; ApplyBatteryBar blends between neighbouring
        /// entries by percent.
        /// </summary>
        private static readonly Color BatteryGood = new Color(71f / 255f, 219f / 255f, 1f, 0.98f);
        private static readonly Color BatteryWarn = new Color(1f, 0.78f, 0.14f, 0.98f);
        private static readonly Color BatteryOrange = new Color(1f, 0.42f, 0.1f, 0.98f);
        private static readonly Color BatteryLow = new Color(1f, 0.2f, 0.12f, 0.98f);
        /// <summary>
        /// Fill color when the snapshot reports no battery at all.
        /// </summary>
        private static readonly Color BatteryMissing = new Color(0.3f, 0.32f, 0.34f, 0.9f);
        /// <summary>
        /// Shared list that receives the presentation snapshots on each refresh and is emptied by
        /// Clear.
        /// </summary>
        private static readonly List<DTIODroneHudSnapshot> SnapshotBuffer = new List<DTIODroneHudSnapshot>();
        /// <summary>
        /// Texture cache keyed by exact file name. It also stores null for files that were missing
        /// or failed to load, so those are not searched again until Clear.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Fixed row slots. They stay null until EnsureCanvas builds them and return to null in
        /// Clear, so every loop over them outside a refresh checks for null.
        /// </summary>
        private static readonly HudRow[] Rows = new HudRow[MaxRows];

        /// <summary>
        /// A non-null canvasRoot is what EnsureCanvas treats as "already built". Destroying it also
        /// destroys the HUD root and every row object under it.
        /// </summary>
        private static GameObject canvasRoot;
        private static GameObject hudRoot;
        private static Font hudFont;
        /// <summary>
        /// True only when the font came from the OS font list, so Clear destroys a created font but
        /// never the built-in one.
        /// </summary>
        private static bool ownsHudFont;
        /// <summary>
        /// Guards Register so handlers are added once per process; Clear does not reset it.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Latches a failed canvas build so later refreshes return false at once instead of
        /// retrying. Only Clear resets it.
        /// </summary>
        private static bool canvasCreationFailed;
        /// <summary>
        /// Unscaled time of the next allowed refresh; Clear resets it to zero so the first update
        /// after a rebuild refreshes immediately.
        /// </summary>
        private static float nextRefreshAt;
        /// <summary>
        /// Layer given to every HUD object; it is resolved once while building the canvas.
        /// </summary>
        private static int uiLayer;

        /// <summary>
        /// Idempotent: repeated calls return early, so the three handlers are never registered
        /// twice.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }

            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            registered = true;
        }

        /// <summary>
        /// Runs every game update but does real work only once per RefreshInterval. When the HUD is
        /// disallowed or unbuildable it hides everything and leaves the rows and their objects in
        /// place.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // A dedicated server has no local screen, so nothing is built or shown there.
            if (GameManager.IsDedicatedServer)
            {
                return;
            }

            // Hiding happens on every update while the runtime is disabled, ahead of the throttle,
            // so the HUD disappears without waiting for the next refresh slot.
            if (!DTIOEnvironment.RuntimeEnabled)
            {
                HideAll();
                return;
            }

            // Unscaled time keeps refreshes running while the game's time scale is slowed or zero.
            float now = Time.unscaledTime;
            if (now < nextRefreshAt)
            {
                return;
            }

            // The next slot is scheduled before the visibility checks, so a hidden HUD is also
            // re-checked only four times per second.
            nextRefreshAt = now + RefreshInterval;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            // EnsureCanvas is checked last, so the canvas is never built while there is no player
            // or the HUD is not allowed.
            if (player == null || !IsHudAllowed(player) || !EnsureCanvas())
            {
                HideAll();
                return;
            }

            DTIODronePresentationRuntime.CopySnapshots(SnapshotBuffer);
            int visibleRows = 0;
            // Rows are filled in snapshot order, and row i always takes the i-th shown snapshot.
            // Remote and local snapshots share the same slots, which is why each setter re-enables
            // or hides the parts the other mode changes.
            for (int i = 0; i < SnapshotBuffer.Count && visibleRows < MaxRows; i++)
            {
                DTIODroneHudSnapshot snapshot = SnapshotBuffer[i];
                // Remote drones get only name, status and avatar; SetRemoteData hides the ammo
                // group, battery bar and bubble.
                if (snapshot.IsRemote)
                {
                    Rows[visibleRows].SetRemoteData(snapshot);
                    visibleRows++;
                    continue;
                }

                Rows[visibleRows].SetData(snapshot);
                visibleRows++;
            }

            // Slots past the last filled row are hidden, which also resets their fade, pulse and
            // dialogue state.
            for (int i = visibleRows; i < Rows.Length; i++)
            {
                Rows[i].SetVisible(false);
            }

            // The whole HUD root is active only while at least one row is filled.
            SetCanvasVisible(visibleRows > 0);
        }

        /// <summary>
        /// Builds the overlay canvas, HUD root and all row objects on first call and returns true
        /// while they exist. On any failure it tears down partial work, latches the failure and
        /// returns false.
        /// </summary>
        private static bool EnsureCanvas()
        {
            if (canvasRoot != null)
            {
                return true;
            }

            if (canvasCreationFailed)
            {
                return false;
            }

            try
            {
                // The font is created first, so a missing font stops the build before any
                // GameObject exists.
                hudFont = CreateHudFont(out ownsHudFont);

                if (hudFont == null)
                {
                    DTIOLog.Warn("Unity HUD font unavailable");
                    canvasCreationFailed = true;
                    return false;
                }

                // Falls back to index 5, Unity's built-in UI layer, when no layer is named "UI".
                uiLayer = LayerMask.NameToLayer("UI");
                if (uiLayer < 0)
                {
                    uiLayer = 5;
                }

                canvasRoot = new GameObject("DTIO_UnityHudCanvas", typeof(RectTransform));
                canvasRoot.hideFlags = HideFlags.DontSave;
                canvasRoot.layer = uiLayer;
                // The canvas survives scene loads and is removed only by Clear.
                UnityEngine.Object.DontDestroyOnLoad(canvasRoot);
                canvasRoot.AddComponent<DTIOHudAnimationDriver>();

                Canvas canvas = canvasRoot.AddComponent<Canvas>();
                // Overlay mode draws directly on top of the screen without a camera. The high
                // sorting order places it above overlay canvases with lower orders.
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.overrideSorting = true;
                canvas.sortingOrder = CanvasSortingOrder;

                CanvasScaler scaler = canvasRoot.AddComponent<CanvasScaler>();
                // Scaling with a 1920x1080 reference and a 0.5 width/height match equals the
                // geometric mean of the two axis ratios, which is what GetCanvasScale reproduces.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = 0.5f;
                scaler.referencePixelsPerUnit = 100f;

                hudRoot = CreateRectObject("DTIO_DroneHudRoot", canvasRoot.transform);
                RectTransform hudRect = hudRoot.GetComponent<RectTransform>();
                // Anchor and pivot at right-middle: the HUD is vertically centred and positioned
                // from the screen's right edge.
                hudRect.anchorMin = new Vector2(1f, 0.5f);
                hudRect.anchorMax = new Vector2(1f, 0.5f);
                hudRect.pivot = new Vector2(1f, 0.5f);
                hudRect.anchoredPosition = new Vector2(-HudRightMargin, 0f);
                hudRect.sizeDelta = new Vector2(HudWidth, HudHeight);

                // All rows are built once and start hidden; later refreshes only change their
                // contents and visibility.
                for (int i = 0; i < Rows.Length; i++)
                {
                    Rows[i] = new HudRow(i, hudRoot.transform);
                    Rows[i].SetVisible(false);
                }

                SetCanvasVisible(false);
                DTIOLog.TurretSync("unity-hud-created", "canvas=ScreenSpaceOverlay rows=" + MaxRows.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception exception)
            {
                // Clear runs before the latch is set, because Clear itself resets
                // canvasCreationFailed to false.
                DTIOLog.Warn("Unity HUD creation failed error=" + exception.Message);
                Clear();
                canvasCreationFailed = true;
                return false;
            }
        }

        /// <summary>
        /// Returns true only for a living local player with the HUD enabled and no operation panel,
        /// pause, cursor window, modal, in-game menu, backpack or console open. A null UI or window
        /// manager also counts as disallowed.
        /// </summary>
        private static bool IsHudAllowed(EntityPlayerLocal player)
        {
            if (player == null || player.IsDead() || DTIOOperationPanelSessionController.IsOpen)
            {
                return false;
            }

            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            GUIWindowManager windows = ui != null ? ui.windowManager : null;
            if (windows == null || !windows.IsHUDEnabled())
            {
                return false;
            }

            GameManager manager = GameManager.Instance;
            if (manager != null &&
                (manager.IsPaused() ||
                 manager.isAnyCursorWindowOpen(ui)))
            {
                return false;
            }

            return !windows.IsModalWindowOpen() &&
                   !windows.IsCursorWindowOpen() &&
                   !windows.IsWindowOpen("ingameMenu") &&
                   !windows.IsWindowOpen("backpack") &&
                   !GUIWindowConsole.IsOpen();
        }

        /// <summary>
        /// Null-checks each row so it is safe before the canvas exists or after Clear.
        /// </summary>
        private static void HideAll()
        {
            for (int i = 0; i < Rows.Length; i++)
            {
                if (Rows[i] != null)
                {
                    Rows[i].SetVisible(false);
                }
            }

            SetCanvasVisible(false);
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        private static void SetCanvasVisible(bool visible)
        {
            if (hudRoot != null && hudRoot.activeSelf != visible)
            {
                hudRoot.SetActive(visible);
            }
        }

        /// <summary>
        /// Reproduces the canvas scaler's factor as the geometric mean of width/1920 and
        /// height/1080, each floored at 0.01. For example, 2560x1440 gives 1.333, and 3840x1080
        /// gives sqrt(2 * 1) = 1.414.
        /// </summary>
        internal static float GetCanvasScale(int screenWidth, int screenHeight)
        {
            float widthScale = Mathf.Max(0.01f, screenWidth / 1920f);
            float heightScale = Mathf.Max(0.01f, screenHeight / 1080f);
            return Mathf.Sqrt(widthScale * heightScale);
        }

        /// <summary>
        /// Uniform size factor for known avatar ids; any other id, including ids without a loaded
        /// texture, keeps full size.
        /// </summary>
        internal static float GetHudAvatarScale(int avatarId)
        {
            switch (avatarId)
            {
                case 1:
                    return 0.71f;
                case 2:
                    return 0.8f;
                case 3:
                    return 0.71f;
                case 4:
                    return 0.73f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Extra horizontal squeeze that applies only to avatar id 5, on top of GetHudAvatarScale.
        /// </summary>
        internal static float GetHudAvatarWidthScale(int avatarId)
        {
            return avatarId == 5 ? 0.8f : 1f;
        }

        /// <summary>
        /// Left edge of the HUD in screen pixels, matching the canvas placement. At 1920x1080 the
        /// scale is 1, giving 1920 - (-116.96 + 370.26) = 1666.70.
        /// </summary>
        internal static float GetGuiHudLeft(int screenWidth, int screenHeight)
        {
            float scale = GetCanvasScale(screenWidth, screenHeight);
            return screenWidth - (HudRightMargin + HudWidth) * scale;
        }

        /// <summary>
        /// Top of row rowIndex in screen pixels measured from the top, matching the vertically
        /// centred HUD root. At 1920x1080, row 0 is 540 - 133 + 8.485 = 415.49, and row 1 is 82
        /// lower at 497.49.
        /// </summary>
        internal static float GetGuiRowTop(int rowIndex, int screenWidth, int screenHeight)
        {
            float scale = GetCanvasScale(screenWidth, screenHeight);
            return screenHeight / 2f - (HudHeight / 2f) * scale +
                   (HudFirstRowTop + rowIndex * HudRowStride) * scale;
        }

        /// <summary>
        /// Advances fades, status color easing and the ammo pulse for every built row. Rows that
        /// are null or inactive are skipped.
        /// </summary>
        internal static void TickAnimations(float deltaTime)
        {
            for (int i = 0; i < Rows.Length; i++)
            {
                if (Rows[i] != null)
                {
                    Rows[i].Tick(deltaTime);
                }
            }
        }

        /// <summary>
        /// World shutdown destroys the HUD, so the next world rebuilds it through EnsureCanvas.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Clear();
        }

        /// <summary>
        /// Destroys the canvas hierarchy, cached textures and any owned font, and resets refresh
        /// timing and the failure latch. After this call the next allowed refresh builds everything
        /// again.
        /// </summary>
        private static void Clear()
        {
            if (canvasRoot != null)
            {
                UnityEngine.Object.Destroy(canvasRoot);
                canvasRoot = null;
            }

            hudRoot = null;
            for (int i = 0; i < Rows.Length; i++)
            {
                // Row objects were children of the destroyed canvas, so the slots are nulled to
                // stop HideAll and TickAnimations from touching them.
                Rows[i] = null;
            }

            foreach (KeyValuePair<string, Texture2D> pair in Textures)
            {
                if (pair.Value != null)
                {
                    UnityEngine.Object.Destroy(pair.Value);
                }
            }

            Textures.Clear();
            // Only a font created from the OS font list is destroyed; the built-in fallback is
            // left alone.
            if (ownsHudFont && hudFont != null)
            {
                UnityEngine.Object.Destroy(hudFont);
            }

            hudFont = null;
            ownsHudFont = false;
            SnapshotBuffer.Clear();
            DTIOHudTheme.Shutdown();
            nextRefreshAt = 0f;
            // Resetting the latch lets a new world retry a build that failed before.
            canvasCreationFailed = false;
        }

        /// <summary>
        /// Tries an ordered list of system fonts at size 32 and falls back to the built-in Arial
        /// resource. ownsFont is true only for the created dynamic font, and the method returns
        /// null when both attempts throw.
        /// </summary>
        internal static Font CreateHudFont(out bool ownsFont)
        {
            ownsFont = false;

            try
            {
                Font dynamic = Font.CreateDynamicFontFromOSFont(
                    new[]
                    {
                        "Microsoft YaHei UI",
                        "Microsoft YaHei",
                        "Noto Sans CJK SC",
                        "Noto Sans CJK",
                        "Arial Unicode MS",
                        "Arial"
                    },
                    32);
                if (dynamic != null)
                {
                    ownsFont = true;
                    return dynamic;
                }
            }
            catch
            {
            }

            try
            {
                // Any exception here yields null, which EnsureCanvas treats as a failed build.
                return Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a texture from the cache or loads it from the first mod UI atlas folder that has
        /// the file. Empty names return null without caching. Missing, unreadable and undecodable
        /// files are cached as null, so each is warned about once until Clear.
        /// </summary>
        private static Texture2D GetTexture(string fileName, bool warnMissing = true)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            Texture2D cached;
            if (Textures.TryGetValue(fileName, out cached))
            {
                return cached;
            }

            try
            {
                string path = FindUiTexturePath(fileName);
                if (string.IsNullOrEmpty(path))
                {
                    if (warnMissing)
                    {
                        DTIOLog.Warn("Unity HUD texture missing name=" + fileName);
                    }
                    // A missing file is cached as null, so later lookups return immediately
                    // without scanning the mods again.
                    Textures[fileName] = null;
                    return null;
                }

                // Starts as a 2x2 placeholder; LoadImage replaces the size and pixels with the
                // decoded image.
                cached = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                cached.name = "DTIO_UnityHud_" + Path.GetFileNameWithoutExtension(fileName);
                cached.hideFlags = HideFlags.DontSave;
                cached.filterMode = FilterMode.Bilinear;
                cached.wrapMode = TextureWrapMode.Clamp;
                // A decode failure destroys the placeholder so no empty texture is cached or
                // shown.
                if (!ImageConversion.LoadImage(cached, File.ReadAllBytes(path)))
                {
                    UnityEngine.Object.Destroy(cached);
                    cached = null;
                    DTIOLog.Warn("Unity HUD texture decode failed name=" + fileName);
                }
            }
            catch (Exception exception)
            {
                cached = null;
                DTIOLog.Warn("Unity HUD texture load failed name=" + fileName + " error=" + exception.Message);
            }

            // Cached for success and failure alike, since both catch paths leave cached set to
            // null.
            Textures[fileName] = cached;
            return cached;
        }

        internal static Texture2D GetSharedUiTexture(string fileName)
        {
            return GetTexture(fileName, warnMissing: true);
        }

        internal static Texture2D GetSharedUiTextureOptional(string fileName)
        {
            return GetTexture(fileName, warnMissing: false);
        }

        /// <summary>
        /// Checks the file system on every call without using or filling the texture cache.
        /// </summary>
        internal static bool HasSharedUiTextureFile(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) &&
                   !string.IsNullOrEmpty(FindUiTexturePath(fileName));
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque color. Values outside 0..0xffffff, such as
        /// negative ones, return the fallback instead. For example, 0xFF8000 gives (1, 0.502, 0,
        /// 1).
        /// </summary>
        internal static Color RgbToColor(int rgb, Color fallback)
        {
            if (rgb < 0 || rgb > 0xffffff)
            {
                return fallback;
            }

            return new Color(
                ((rgb >> 16) & 0xff) / 255f,
                ((rgb >> 8) & 0xff) / 255f,
                (rgb & 0xff) / 255f,
                1f);
        }

        /// <summary>
        /// Scans loaded mods in ModManager order and returns the first existing
        /// UIAtlases/UIAtlas/fileName path. When no mod has the file, or the mod list is null, it
        /// returns null.
        /// </summary>
        private static string FindUiTexturePath(string fileName)
        {
            List<Mod> mods = ModManager.GetLoadedMods();
            if (mods == null)
            {
                return null;
            }

            for (int i = 0; i < mods.Count; i++)
            {
                Mod mod = mods[i];
                if (mod == null || string.IsNullOrEmpty(mod.Path))
                {
                    continue;
                }

                string candidate = Path.Combine(
                    mod.Path,
                    "UIAtlases",
                    "UIAtlas",
                    fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new RectTransform's local values, so
        /// the positions set afterwards are relative to the parent.
        /// </summary>
        private static GameObject CreateRectObject(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.hideFlags = HideFlags.DontSave;
            go.layer = uiLayer;
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Creates a non-raycast, unwrapped label with a soft drop shadow. Callers turn on best fit
        /// or wrapping per label afterwards.
        /// </summary>
        private static Text CreateText(
            Transform parent,
            string name,
            Vector2 position,
            Vector2 size,
            int fontSize,
            TextAnchor alignment,
            Color color)
        {
            GameObject go = CreateRectObject(name, parent);
            RectTransform rect = go.GetComponent<RectTransform>();
            SetTopLeftRect(rect, position, size, new Vector2(0.5f, 0.5f));

            Text text = go.AddComponent<Text>();
            text.raycastTarget = false;
            text.font = hudFont;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = color;
            // Rich text is off, so markup characters in drone names or messages print literally.
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;

            Shadow shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.48f);
            shadow.effectDistance = new Vector2(1f, -1f);
            shadow.useGraphicAlpha = true;

            return text;
        }

        /// <summary>
        /// Creates a non-raycast RawImage with no texture; callers assign the texture and color.
        /// </summary>
        private static RawImage CreateRawImage(
            Transform parent,
            string name,
            Vector2 position,
            Vector2 size,
            Vector2 pivot)
        {
            GameObject go = CreateRectObject(name, parent);
            RectTransform rect = go.GetComponent<RectTransform>();
            SetTopLeftRect(rect, position, size, pivot);

            RawImage image = go.AddComponent<RawImage>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Assigns the texture and places the icon. A positive explicit size is used as given,
        /// while otherwise the texture is aspect-fitted into the HudAmmoIconMaxSize square. When
        /// rotateClockwise is set, the icon turns -90 degrees about z.
        /// </summary>
        private static void SetHudIconTexture(
            RawImage image,
            Texture2D texture,
            bool rotateClockwise,
            Vector2 position,
            Vector2 explicitSize)
        {
            image.texture = texture;

            RectTransform rect = image.rectTransform;
            rect.anchoredPosition = position;
            if (explicitSize.x > 0f && explicitSize.y > 0f)
            {
                rect.sizeDelta = explicitSize;
                rect.localEulerAngles = rotateClockwise ? new Vector3(0f, 0f, -90f) : Vector3.zero;
                return;
            }

            // Aspect fit example: a 64x32 texture has aspect 2, so the icon is 31.31 x 15.65. A
            // null or zero-sized texture keeps the full square.
            float width = HudAmmoIconMaxSize;
            float height = HudAmmoIconMaxSize;
            if (texture != null && texture.width > 0 && texture.height > 0)
            {
                float aspect = (float)texture.width / (float)texture.height;
                if (aspect >= 1f)
                {
                    height = width / aspect;
                }
                else
                {
                    width = height * aspect;
                }
            }

            rect.sizeDelta = new Vector2(width, height);
            rect.localEulerAngles = rotateClockwise ? new Vector3(0f, 0f, -90f) : Vector3.zero;
        }

        /// <summary>
        /// Creates an Image and passes its sprite and tint to DTIOHudTheme for configuration.
        /// </summary>
        private static Image CreateBubbleImage(
            Transform parent,
            string name,
            Vector2 position,
            Vector2 size,
            Vector2 pivot,
            Sprite sprite,
            Color color)
        {
            GameObject go = CreateRectObject(name, parent);
            RectTransform rect = go.GetComponent<RectTransform>();
            SetTopLeftRect(rect, position, size, pivot);
            Image image = go.AddComponent<Image>();
            DTIOHudTheme.ConfigureBubbleImage(image, sprite, color);
            return image;
        }

        /// <summary>
        /// Anchors to the parent's top-left corner, so positive x moves right and negative y moves
        /// down inside the parent.
        /// </summary>
        private static void SetTopLeftRect(
            RectTransform rect,
            Vector2 position,
            Vector2 size,
            Vector2 pivot)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// One drone row's UI objects and animation state. Refreshes call SetData or SetRemoteData,
        /// and Tick eases alpha, status color, the ammo pulse and the bubble fade toward their
        /// targets.
        /// </summary>
        private sealed class HudRow
        {
            private readonly GameObject root;
            private readonly CanvasGroup rowCanvasGroup;
            private readonly Text nameLabel;
            private readonly Text ammoLabel;
            private readonly Text statusLabel;
            private readonly RawImage droneIcon;
            private readonly RawImage ammoIcon;
            private readonly RawImage repairIcon;
            private readonly RawImage batteryBarFill;
            private readonly RectTransform batteryFillRect;
            private readonly GameObject ammoGroup;
            private readonly RectTransform ammoGroupRect;
            private readonly GameObject bubbleRoot;
            private readonly CanvasGroup bubbleCanvasGroup;
            private readonly Image bubbleOutline;
            private readonly Text bubbleLabel;

            /// <summary>
            /// Target for the status color easing; statusColorInitialized says whether the label
            /// has already snapped to a first color since the row was shown.
            /// </summary>
            private Color targetStatusColor;
            private bool statusColorInitialized;
            /// <summary>
            /// Last ammo text seen while visible, or null right after showing. The first value
            /// after a show therefore never pulses.
            /// </summary>
            private string lastAmmoText;
            /// <summary>
            /// Last bubble message, error flag and tone, compared on each SetDialogue call to
            /// decide whether the bubble fade restarts.
            /// </summary>
            private string lastDialogueText;
            private bool lastDialogueError;
            private DTIODroneHudDialogueTone lastDialogueTone;
            private float ammoPulseElapsed;
            private bool ammoPulseActive;

            public HudRow(int index, Transform parent)
            {
                root = CreateRectObject("DTIO_DroneHudRow" + index.ToString(CultureInfo.InvariantCulture), parent);
                RectTransform rect = root.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                // Rows stack down from the HUD root's top-left; for example, row 1 sits at y =
                // -8.485 - 82 = -90.485.
                rect.anchoredPosition = new Vector2(0f, -HudFirstRowTop - index * HudRowStride);
                rect.sizeDelta = new Vector2(HudWidth, HudRowHeight);

                rowCanvasGroup = root.AddComponent<CanvasGroup>();
                rowCanvasGroup.interactable = false;
                rowCanvasGroup.blocksRaycasts = false;

                // A bottom-centre pivot keeps the bar's base fixed, so changing its height in
                // ApplyBatteryBar grows or shrinks it upward.
                batteryBarFill = CreateRawImage(
                    root.transform,
                    "battery_fill",
                    new Vector2(17.32271f, -51.81984f),
                    new Vector2(DTIOHudTheme.BatteryBarWidth, BatteryFillMaxHeight),
                    new Vector2(0.5f, 0f));
                // A white texture lets the RawImage color alone set the battery fill color.
                batteryBarFill.texture = Texture2D.whiteTexture;
                batteryFillRect = batteryBarFill.rectTransform;

                droneIcon = CreateRawImage(
                    root.transform,
                    "drone_icon",
                    new Vector2(56.90392f, -31.28937f),
                    new Vector2(HudDroneIconWidth, HudDroneIconHeight),
                    new Vector2(0.5f, 0.5f));
                droneIcon.texture = GetTexture(DroneIconFile);
                droneIcon.color = DTIOHudTheme.IconWhite;

                nameLabel = CreateText(
                    root.transform,
                    "name",
                    new Vector2(142.97926f, -15.20814f),
                    new Vector2(103.81133f, 19.03209f),
                    16,
                    TextAnchor.MiddleLeft,
                    DTIOHudTheme.NameText);
                // Best fit shrinks long names from 16 down to 12 points within the fixed label box
                // before they are cut off.
                nameLabel.resizeTextForBestFit = true;
                nameLabel.resizeTextMinSize = 12;
                nameLabel.resizeTextMaxSize = 16;
                nameLabel.horizontalOverflow = HorizontalWrapMode.Wrap;

                statusLabel = CreateText(
                    root.transform,
                    "status",
                    new Vector2(147.95985f, -47.0726f),
                    new Vector2(103.81133f, 17.30186f),
                    13,
                    TextAnchor.MiddleLeft,
                    StatusIdle);
                statusLabel.resizeTextForBestFit = true;
                statusLabel.resizeTextMinSize = 11;
                statusLabel.resizeTextMaxSize = 13;
                statusLabel.horizontalOverflow = HorizontalWrapMode.Wrap;

                // Groups the ammo icon, ammo text and repair icon so the ammo pulse can scale them
                // together through ammoGroupRect.
                ammoGroup = CreateRectObject("ammo_group", root.transform);
                ammoGroupRect = ammoGroup.GetComponent<RectTransform>();
                SetTopLeftRect(ammoGroupRect, new Vector2(200.64651f, -2.13454f), new Vector2(169.55833f, HudRowHeight), new Vector2(0f, 1f));

                ammoIcon = CreateRawImage(
                    ammoGroup.transform,
                    "ammo_icon",
                    new Vector2(16.36479f, -14.23023f),
                    new Vector2(HudAmmoIconMaxSize, HudAmmoIconMaxSize),
                    new Vector2(0.5f, 0.5f));

                ammoLabel = CreateText(
                    ammoGroup.transform,
                    "ammo",
                    new Vector2(43.31106f, -43.87861f),
                    new Vector2(95.16027f, 29.41321f),
                    21,
                    TextAnchor.MiddleLeft,
                    BatteryGood);
                ammoLabel.resizeTextForBestFit = true;
                ammoLabel.resizeTextMinSize = 16;
                ammoLabel.resizeTextMaxSize = 21;
                ammoLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
                ammoLabel.verticalOverflow = VerticalWrapMode.Overflow;

                // Sits at the same spot as the ammo icon; SetData activates at most one of the
                // two.
                repairIcon = CreateRawImage(
                    ammoGroup.transform,
                    "repair_icon",
                    new Vector2(16.36479f, -14.23023f),
                    new Vector2(HudAmmoIconMaxSize, HudAmmoIconMaxSize),
                    new Vector2(0.5f, 0.5f));

                // The bubble sits to the left of the row, centred at x -133 and spanning about
                // -256 to -10, so it stays outside the row's own area.
                bubbleRoot = CreateRectObject("screen_message", root.transform);
                SetTopLeftRect(
                    bubbleRoot.GetComponent<RectTransform>(),
                    new Vector2(-133f, -38f),
                    new Vector2(246f, 54f),
                    new Vector2(0.5f, 0.5f));
                bubbleCanvasGroup = bubbleRoot.AddComponent<CanvasGroup>();
                bubbleCanvasGroup.interactable = false;
                bubbleCanvasGroup.blocksRaycasts = false;
                bubbleOutline = CreateBubbleImage(
                    bubbleRoot.transform,
                    "bubble_outline",
                    new Vector2(123f, -27f),
                    new Vector2(246f, 54f),
                    new Vector2(0.5f, 0.5f),
                    DTIOHudTheme.BubbleOutlineSprite,
                    DTIOHudTheme.BubbleBorderInfo);

                bubbleLabel = CreateText(
                    bubbleRoot.transform,
                    "bubble_text",
                    new Vector2(114f, -27f),
                    new Vector2(204f, 42f),
                    16,
                    TextAnchor.MiddleCenter,
                    DTIOHudTheme.BubbleText);
                bubbleLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
                bubbleLabel.verticalOverflow = VerticalWrapMode.Truncate;
                bubbleLabel.resizeTextForBestFit = true;
                bubbleLabel.resizeTextMinSize = 12;
                bubbleLabel.resizeTextMaxSize = 16;

                // The bubble stays hidden until SetDialogue receives a non-empty message.
                bubbleRoot.SetActive(false);
            }

            /// <summary>
            /// Applies a local drone snapshot. In repair-only mode the readout shows the infinity
            /// sign at a fixed size with the rotated wrench icon; otherwise it shows the ammo text
            /// with best fit and the snapshot's ammo icon. A changed ammo text triggers a pulse.
            /// </summary>
            public void SetData(DTIODroneHudSnapshot snapshot)
            {
                SetVisible(true);
                nameLabel.text = snapshot.DroneName;
                nameLabel.color = DTIODroneUnityHudRuntime.RgbToColor(snapshot.NameColorRgb, DTIOHudTheme.NameText);
                // Best fit is off in repair-only mode, so the three size settings all pin the
                // glyph at RepairAmmoFontSize.
                ammoLabel.resizeTextForBestFit = !snapshot.RepairIconOnly;
                ammoLabel.fontSize = snapshot.RepairIconOnly
                    ? DTIODroneUnityHudRuntime.RepairAmmoFontSize
                    : 21;
                ammoLabel.resizeTextMinSize = snapshot.RepairIconOnly
                    ? DTIODroneUnityHudRuntime.RepairAmmoFontSize
                    : 16;
                ammoLabel.resizeTextMaxSize = snapshot.RepairIconOnly
                    ? DTIODroneUnityHudRuntime.RepairAmmoFontSize
                    : 21;
                ammoLabel.text = snapshot.RepairIconOnly ? "∞" : snapshot.AmmoText;
                ammoLabel.color = snapshot.AmmoColor;
                ammoLabel.gameObject.SetActive(true);
                statusLabel.text = snapshot.StatusText;
                SetStatusColor(snapshot.StatusColor);
                ApplyBatteryBar(snapshot.BatteryStatus);
                ApplyDroneAvatar(snapshot);

                // Re-enabled on every call because SetRemoteData may have hidden the group when
                // this slot last showed a remote drone.
                ammoGroup.SetActive(true);
                if (snapshot.RepairIconOnly)
                {
                    ammoIcon.gameObject.SetActive(false);
                    Texture2D repairTexture = DTIODroneUnityHudRuntime.GetTexture("dtio_player_hud_repair_wrench.png");
                    DTIODroneUnityHudRuntime.SetHudIconTexture(
                        repairIcon,
                        repairTexture,
                        true,
                        new Vector2(16.36479f, -14.23023f),
                        Vector2.zero);
                    repairIcon.color = DTIOHudTheme.IconWhite;
                    // The icon is hidden rather than shown blank when its texture is missing.
                    repairIcon.gameObject.SetActive(repairTexture != null);
                }
                else
                {
                    repairIcon.gameObject.SetActive(false);
                    Texture2D ammoTexture = DTIODroneUnityHudRuntime.GetTexture(snapshot.AmmoIconFile);
                    // Only the launcher icon is rotated, and only the bullets icon gets the
                    // explicit machine-gun rect. Every other icon is aspect-fitted at the default
                    // spot.
                    bool rotateIcon = string.Equals(
                        snapshot.AmmoIconFile,
                        "dtio_player_hud_launcher.png",
                        StringComparison.Ordinal);
                    bool machineGunIcon = string.Equals(
                        snapshot.AmmoIconFile,
                        "dtio_player_hud_ammo_bullets.png",
                        StringComparison.Ordinal);
                    Vector2 iconPosition = machineGunIcon
                        ? new Vector2(DTIODroneUnityHudRuntime.MachineGunAmmoIconX,
                            DTIODroneUnityHudRuntime.MachineGunAmmoIconY)
                        : new Vector2(16.36479f, -14.23023f);
                    Vector2 iconSize = machineGunIcon
                        ? new Vector2(DTIODroneUnityHudRuntime.MachineGunAmmoIconWidth,
                            DTIODroneUnityHudRuntime.MachineGunAmmoIconHeight)
                        : Vector2.zero;
                    DTIODroneUnityHudRuntime.SetHudIconTexture(
                        ammoIcon,
                        ammoTexture,
                        rotateIcon,
                        iconPosition,
                        iconSize);
                    ammoIcon.color = DTIOHudTheme.IconWhite;
                    ammoIcon.gameObject.SetActive(ammoTexture != null);
                }
                // Repair-only mode records an empty string, which never pulses itself. Switching
                // back to a non-empty ammo text later does pulse, because the stored text is
                // non-null and different.
                PulseAmmoIfChanged(snapshot.RepairIconOnly ? string.Empty : snapshot.AmmoText);
                SetDialogue(snapshot.DialogueText, snapshot.DialogueIsError, snapshot.DialogueTone);
            }

            /// <summary>
            /// Shows only name, status and avatar. The battery bar stays hidden until the next
            /// SetData, and any dialogue bubble is cleared.
            /// </summary>
            public void SetRemoteData(DTIODroneHudSnapshot snapshot)
            {
                SetVisible(true);
                nameLabel.text = snapshot.DroneName;
                nameLabel.color = DTIODroneUnityHudRuntime.RgbToColor(snapshot.NameColorRgb, DTIOHudTheme.NameText);
                statusLabel.text = snapshot.StatusText;
                SetStatusColor(snapshot.StatusColor);

                ammoGroup.SetActive(false);
                batteryBarFill.gameObject.SetActive(false);
                ApplyDroneAvatar(snapshot);
                SetDialogue(null, false, DTIODroneHudDialogueTone.None);
            }

            /// <summary>
            /// Loads the avatar without warning when it is missing and falls back to the default
            /// drone icon at full size. Per-id scales apply only when the avatar texture exists,
            /// and an invalid avatar color falls back to white.
            /// </summary>
            private void ApplyDroneAvatar(DTIODroneHudSnapshot snapshot)
            {
                Texture2D avatarTexture = DTIODroneUnityHudRuntime.GetTexture(
                    DTIODroneRenameRuntime.GetAvatarFileName(snapshot.AvatarId),
                    false);

                droneIcon.texture = avatarTexture != null
                    ? avatarTexture
                    : DTIODroneUnityHudRuntime.GetTexture(DroneIconFile);

                float avatarScale = avatarTexture != null
                    ? DTIODroneUnityHudRuntime.GetHudAvatarScale(snapshot.AvatarId)
                    : 1f;
                float avatarWidthScale = avatarTexture != null
                    ? DTIODroneUnityHudRuntime.GetHudAvatarWidthScale(snapshot.AvatarId)
                    : 1f;

                // For avatar 2 the icon becomes 55.78 x 55.78; for avatar 5, width scales by 0.8
                // and height stays full, giving 55.78 x 69.73.
                droneIcon.rectTransform.sizeDelta = new Vector2(
                    DTIODroneUnityHudRuntime.HudDroneIconWidth * avatarScale * avatarWidthScale,
                    DTIODroneUnityHudRuntime.HudDroneIconHeight * avatarScale);

                droneIcon.color = DTIODroneUnityHudRuntime.RgbToColor(
                    snapshot.AvatarColorRgb,
                    DTIOHudTheme.IconWhite);
            }

            /// <summary>
            /// Showing an inactive row starts it transparent so Tick fades it in. Showing an active
            /// row changes nothing. Hiding resets the fade, status snap, ammo history, pulse scale
            /// and bubble, so the next show starts fresh.
            /// </summary>
            public void SetVisible(bool visible)
            {
                if (visible)
                {
                    if (!root.activeSelf)
                    {
                        rowCanvasGroup.alpha = 0f;
                        root.SetActive(true);
                    }
                    return;
                }

                if (root.activeSelf)
                {
                    root.SetActive(false);
                }

                rowCanvasGroup.alpha = 0f;
                statusColorInitialized = false;
                lastAmmoText = null;
                ammoPulseActive = false;
                ammoGroupRect.localScale = Vector3.one;
                SetDialogue(null, false, DTIODroneHudDialogueTone.None);
            }

            /// <summary>
            /// Advances one row's animations by deltaTime and does nothing while the row is
            /// inactive.
            /// </summary>
            public void Tick(float deltaTime)
            {
                if (!root.activeSelf)
                {
                    return;
                }

                // A linear fade: alpha reaches 1 after RowFadeSeconds, whatever the step size.
                rowCanvasGroup.alpha = Mathf.MoveTowards(rowCanvasGroup.alpha, 1f, deltaTime / DTIOHudTheme.RowFadeSeconds);
                if (statusColorInitialized)
                {
                    // Eases the status color toward its target by a frame-rate-based factor from
                    // DTIOHudTheme, and only after SetStatusColor has snapped a first value.
                    statusLabel.color = Color.Lerp(
                        statusLabel.color,
                        targetStatusColor,
                        DTIOHudTheme.DampFactor(deltaTime, DTIOHudTheme.StatusColorSeconds));
                }

                // The ammo group starts at AmmoPulseScale and eases out to normal size over
                // AmmoPulseSeconds. It is forced back to exactly 1 when the pulse ends.
                if (ammoPulseActive)
                {
                    ammoPulseElapsed += Mathf.Max(0f, deltaTime);
                    float progress = Mathf.Clamp01(ammoPulseElapsed / DTIOHudTheme.AmmoPulseSeconds);
                    float scale = Mathf.Lerp(DTIOHudTheme.AmmoPulseScale, 1f, DTIOHudTheme.EaseOutCubic(progress));
                    ammoGroupRect.localScale = new Vector3(scale, scale, 1f);
                    if (progress >= 1f)
                    {
                        ammoPulseActive = false;
                        ammoGroupRect.localScale = Vector3.one;
                    }
                }

                if (bubbleRoot.activeSelf)
                {
                    bubbleCanvasGroup.alpha = Mathf.MoveTowards(
                        bubbleCanvasGroup.alpha,
                        1f,
                        deltaTime / DTIOHudTheme.BubbleFadeSeconds);
                }
            }

            /// <summary>
            /// Updates the easing target each refresh. The first color after a show is applied
            /// instantly, so a newly shown row does not fade in from an old color.
            /// </summary>
            private void SetStatusColor(Color color)
            {
                targetStatusColor = color;
                if (!statusColorInitialized)
                {
                    statusLabel.color = color;
                    statusColorInitialized = true;
                }
            }

            /// <summary>
            /// Starts a pulse only when a previous value exists, the new value is non-empty and the
            /// two differ by ordinal comparison. For example, "30" followed by "29" pulses, while
            /// the first value after a show does not.
            /// </summary>
            private void PulseAmmoIfChanged(string ammoText)
            {
                string normalized = ammoText ?? string.Empty;
                if (lastAmmoText != null &&
                    normalized.Length > 0 &&
                    !string.Equals(lastAmmoText, normalized, StringComparison.Ordinal))
                {
                    ammoPulseElapsed = 0f;
                    ammoPulseActive = true;
                }

                lastAmmoText = normalized;
            }

            /// <summary>
            /// Empty or null messages hide the bubble and forget the last message. Otherwise the
            /// text and theme are applied, and the fade restarts only when the message, error flag
            /// or tone changes or the bubble was hidden. Resending the same message on each refresh
            /// therefore leaves the fade alone.
            /// </summary>
            private void SetDialogue(string message, bool isError, DTIODroneHudDialogueTone tone)
            {
                if (string.IsNullOrEmpty(message))
                {
                    if (bubbleRoot.activeSelf)
                    {
                        bubbleRoot.SetActive(false);
                    }
                    bubbleCanvasGroup.alpha = 0f;
                    lastDialogueText = null;
                    lastDialogueError = false;
                    lastDialogueTone = DTIODroneHudDialogueTone.None;
                    return;
                }

                bool changed = !string.Equals(lastDialogueText, message, StringComparison.Ordinal) ||
                               lastDialogueError != isError ||
                               lastDialogueTone != tone;
                bubbleLabel.text = message;
                ApplyDialogueTheme(isError, tone);

                // A bubble becoming visible always counts as changed, so it fades in from zero.
                if (!bubbleRoot.activeSelf)
                {
                    bubbleRoot.SetActive(true);
                    changed = true;
                }

                if (changed)
                {
                    bubbleCanvasGroup.alpha = 0f;
                }

                lastDialogueText = message;
                lastDialogueError = isError;
                lastDialogueTone = tone;
            }

            /// <summary>
            /// Picks outline sprite, border tint and text color by precedence: Critical tone first,
            /// then the error flag or Error tone, then Attack, then Threat, then the default info
            /// style. Only Critical is bold.
            /// </summary>
            private void ApplyDialogueTheme(bool isError, DTIODroneHudDialogueTone tone)
            {
                // Resets the style first so bold from an earlier critical message does not carry
                // over.
                bubbleLabel.fontStyle = FontStyle.Normal;
                if (tone == DTIODroneHudDialogueTone.Critical)
                {
                    bubbleOutline.sprite = DTIOHudTheme.BubbleOutlineSprite;
                    bubbleOutline.color = DTIOHudTheme.BubbleBorderCritical;
                    bubbleLabel.color = DTIOHudTheme.BubbleCriticalText;
                    bubbleLabel.fontStyle = FontStyle.Bold;
                }
                else if (isError || tone == DTIODroneHudDialogueTone.Error)
                {
                    bubbleOutline.sprite = DTIOHudTheme.BubbleOutlineSprite;
                    bubbleOutline.color = DTIOHudTheme.BubbleBorderError;
                    bubbleLabel.color = DTIOHudTheme.BubbleErrorText;
                }
                else if (tone == DTIODroneHudDialogueTone.Attack)
                {
                    bubbleOutline.sprite = DTIOHudTheme.AngularBubbleOutlineSprite;
                    bubbleOutline.color = DTIOHudTheme.BubbleBorderAttack;
                    bubbleLabel.color = DTIOHudTheme.BubbleAttackText;
                }
                else if (tone == DTIODroneHudDialogueTone.Threat)
                {
                    bubbleOutline.sprite = DTIOHudTheme.AngularBubbleOutlineSprite;
                    bubbleOutline.color = DTIOHudTheme.BubbleBorderThreat;
                    bubbleLabel.color = DTIOHudTheme.BubbleThreatText;
                }
                else
                {
                    bubbleOutline.sprite = DTIOHudTheme.BubbleOutlineSprite;
                    bubbleOutline.color = DTIOHudTheme.BubbleBorderInfo;
                    bubbleLabel.color = DTIOHudTheme.BubbleText;
                }
            }

            /// <summary>
            /// Colors the bar by clamped percent along the good, warn, orange and low ramp, or gray
            /// when there is no battery. Height follows percent only while there is charge, and the
            /// bar is hidden at zero height.
            /// </summary>
            private void ApplyBatteryBar(DTIODroneBatteryRuntime.DroneBatteryStatus status)
            {
                Color fillColor = BatteryMissing;
                if (status.HasBattery)
                {
                    float percent = Mathf.Clamp01(status.Percent);
                    if (percent >= 0.6f)
                    {
                        fillColor = BatteryGood;
                    }
                    else if (percent >= 0.45f)
                    {
                        // Between 45% and 60% the color blends warn toward good; for example, 50%
                        // gives an InverseLerp of 0.333, a third of the way to good.
                        fillColor = Color.Lerp(
                            BatteryWarn,
                            BatteryGood,
                            Mathf.InverseLerp(0.45f, 0.6f, percent));
                    }
                    else if (percent >= 0.2f)
                    {
                        fillColor = Color.Lerp(
                            BatteryOrange,
                            BatteryWarn,
                            Mathf.InverseLerp(0.2f, 0.45f, percent));
                    }
                    else
                    {
                        fillColor = Color.Lerp(
                            BatteryLow,
                            BatteryOrange,
                            Mathf.InverseLerp(0f, 0.2f, percent));
                    }
                }
                // With charge, height is max height times percent, clamped to at least 1 so a
                // nearly empty battery stays visible. For example, 50% gives 21.95, and 1% gives
                // 0.44, raised to 1.
                float fillHeight = status.HasCharge
                    ? Mathf.Clamp(BatteryFillMaxHeight * status.Percent, 1f, BatteryFillMaxHeight)
                    : 0f;
                batteryFillRect.sizeDelta = new Vector2(DTIOHudTheme.BatteryBarWidth, fillHeight);
                batteryBarFill.color = fillColor;
                // Without charge the height is 0, so the bar is hidden even when HasBattery is
                // true.
                batteryBarFill.gameObject.SetActive(fillHeight > 0f);
            }
        }
    }
}
