/*
 * Builds and drives one modal turret panel on its own overlay canvas, using the tactical panel's
 * shared font, sprites and widget factories. EnsureCreated must succeed first: Show, Hide and
 * SetData each return early while canvasRoot is null. SetData copies a view model's strings into
 * the rows and recolours the two progress bars, logging once per new model revision. Hide resets
 * that revision, so the first render after reopening logs again. The two buttons call back into
 * DTIOOperationPanelSessionController, and Shutdown destroys the canvas and clears every widget
 * reference so a later EnsureCreated builds from scratch.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Turret operation panel (uGUI): power, magazine, stored ammo and reload state of a deployed junk turret,
    /// with a button that hands over to the turret ammo backpack. Built with the tactical panel's widget helpers.
    /// </summary>
    public static class DTIOOperationPanelUnityView
    {
        /// <summary>
        /// CreateCanvasRoot turns overrideSorting on, so a canvas with a higher order, such as the
        /// tactical panel's 32710, draws over this one when both are active.
        /// </summary>
        private const int CanvasSortingOrder = 32705;
        private const float WindowWidth = 560f;
        private const float WindowHeight = 360f;
        /// <summary>
        /// CreateRow gives each label ValueX - 30 = 160 units from x 22, ending at 182 and leaving
        /// an 8-unit gap before the value column. ValueX + ValueWidth = 538 ends 22 units short of
        /// the 560 window, which mirrors the left margin.
        /// </summary>
        private const float ValueX = 190f;
        private const float ValueWidth = 348f;

        private static GameObject canvasRoot;
        private static Text title;
        private static Text subtitle;
        private static Text power;
        private static Text magazine;
        private static Text stored;
        private static Text reload;
        private static Text authority;
        private static RectTransform magazineFill;
        private static RectTransform reloadFill;
        private static Image reloadFillImage;
        /// <summary>
        /// Tracks whether the canvas is active, so Show and Hide play their open and close cues
        /// only on a real change of state.
        /// </summary>
        private static bool visible;
        /// <summary>
        /// Revision last logged by SetData. A value of -1 means none, so the next SetData logs
        /// unless its own revision is also -1.
        /// </summary>
        private static int renderedRevision = -1;

        /// <summary>
        /// Returns true at once when the canvas exists. Otherwise it needs the tactical view's
        /// shared resources, which fail on a dedicated server or without a font. It then builds
        /// every widget inside a try, so a partial build can be torn down.
        /// </summary>
        internal static bool EnsureCreated()
        {
            if (canvasRoot != null)
            {
                return true;
            }

            if (!DTIOTacticalPanelUnityView.EnsureSharedResources())
            {
                return false;
            }

            try
            {
                canvasRoot = DTIOTacticalPanelUnityView.CreateCanvasRoot("DTIO_OperationPanelCanvas", CanvasSortingOrder);
                // The full-screen scrim catches the pointer, so clicks outside the window land on
                // it and do not reach UI under this canvas.
                GameObject scrim = DTIOTacticalPanelUnityView.CreatePanel("Scrim", canvasRoot.transform, 0f, 0f, 0f, 0f, DTIOTacticalPanelTheme.Scrim);
                DTIOTacticalPanelUnityView.Stretch(scrim.GetComponent<RectTransform>());
                scrim.GetComponent<Image>().raycastTarget = true;

                // CreatePanel anchors top-left. The window is re-anchored and pivoted on the
                // canvas centre so it stays centred at any resolution.
                GameObject window = DTIOTacticalPanelUnityView.CreatePanel("TurretWindow", canvasRoot.transform, 0f, 0f, WindowWidth, WindowHeight, DTIOTacticalPanelTheme.Drawer);
                RectTransform windowRect = window.GetComponent<RectTransform>();
                windowRect.anchorMin = new Vector2(0.5f, 0.5f);
                windowRect.anchorMax = new Vector2(0.5f, 0.5f);
                windowRect.pivot = new Vector2(0.5f, 0.5f);
                windowRect.anchoredPosition = Vector2.zero;
                window.GetComponent<Image>().raycastTarget = true;
                Transform parent = window.transform;
                DTIOTacticalPanelUnityView.CreateRail(parent, "TopRail", 0f, 0f, WindowWidth, 4f, DTIOTacticalPanelTheme.Cyan);

                title = DTIOTacticalPanelUnityView.CreateText("Title", parent, 22, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
                DTIOTacticalPanelUnityView.SetRect(title.rectTransform, 22f, -20f, 516f, 32f);
                title.fontStyle = FontStyle.Bold;
                subtitle = DTIOTacticalPanelUnityView.CreateText("Subtitle", parent, 11, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
                DTIOTacticalPanelUnityView.SetRect(subtitle.rectTransform, 22f, -54f, 516f, 20f);

                // Rows step down 34 units. Each progress track sits 28 units below its row; for
                // example, the magazine row is at -124 and its track at -152.
                power = CreateRow(parent, "Power", "dtioOperationPanelPowerLabel", -90f);
                magazine = CreateRow(parent, "Magazine", "dtioOperationPanelMagazineLabel", -124f);
                magazineFill = DTIOTacticalPanelUnityView.CreateProgress(parent, "Magazine", 22f, -152f, 516f, DTIOTacticalPanelTheme.Cyan);
                stored = CreateRow(parent, "StoredAmmo", "dtioOperationPanelStoredAmmoLabel", -168f);
                reload = CreateRow(parent, "Reload", "dtioOperationPanelReloadLabel", -202f);
                reloadFill = DTIOTacticalPanelUnityView.CreateProgress(parent, "Reload", 22f, -230f, 516f, DTIOTacticalPanelTheme.Green);
                // Kept because SetData recolours the reload fill on every call.
                reloadFillImage = reloadFill.GetComponent<Image>();
                authority = DTIOTacticalPanelUnityView.CreateText("Authority", parent, 10, DTIOTacticalPanelTheme.Dim, TextAnchor.MiddleLeft);
                DTIOTacticalPanelUnityView.SetRect(authority.rectTransform, 22f, -248f, 516f, 20f);

                // The ammo button calls the controller's handler directly. The close button wraps
                // Close in a delegate so it can pass its reason string.
                DTIOTacticalPanelUnityView.CreateButton("OpenAmmo", parent, DTIOLocalization.Get("dtioTurretAmmoBackpackName"), 22f, -290f, 300f, 46f,
                    DTIOOperationPanelSessionController.OpenAmmoForActiveTarget, DTIOUISoundCue.Select);
                DTIOTacticalPanelUnityView.CreateButton("Close", parent, DTIOLocalization.Get("dtioTacticalClose"), 338f, -290f, 200f, 46f, delegate
                {
                    DTIOOperationPanelSessionController.Close("close-button");
                }, DTIOUISoundCue.Click);

                // The view is built hidden and Show activates it. renderedRevision is reset so the
                // first SetData is logged.
                canvasRoot.SetActive(false);
                visible = false;
                renderedRevision = -1;
                DTIOLog.OperationPanel("view-created", "surface=turret canvas=ScreenSpaceOverlay sorting=" + CanvasSortingOrder);
                return true;
            }
            catch (Exception ex)
            {
                // Any Unity error tears down whatever was built and reports failure, leaving
                // canvasRoot null so a later call can retry.
                DTIOLog.Warn("Turret operation panel creation failed error=" + ex.Message);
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

            // Re-runs the shared resource setup, which includes the event system check, before
            // activating the canvas.
            DTIOTacticalPanelUnityView.EnsureSharedResources();
            bool wasVisible = visible;
            canvasRoot.SetActive(true);
            visible = true;
            // The open cue plays only on a hidden-to-shown change, so repeated Show calls stay
            // silent.
            if (!wasVisible)
            {
                DTIOUISoundRuntime.Play(DTIOUISoundCue.PanelOpen);
            }
        }

        internal static void Hide()
        {
            if (canvasRoot == null)
            {
                return;
            }

            bool wasVisible = visible;
            visible = false;
            canvasRoot.SetActive(false);
            // Clearing the revision makes the first SetData after reopening log even if the
            // model's revision is unchanged.
            renderedRevision = -1;
            if (wasVisible)
            {
                DTIOUISoundRuntime.Play(DTIOUISoundCue.PanelClose);
            }
        }

        internal static void SetData(DTIOOperationPanelViewModel model)
        {
            // The model must be non-null once the canvas exists. Every text goes through SetText,
            // which maps null to an empty string.
            if (canvasRoot == null)
            {
                return;
            }

            DTIOTacticalPanelUnityView.SetText(title, model.Title);
            DTIOTacticalPanelUnityView.SetText(subtitle, model.Subtitle);
            DTIOTacticalPanelUnityView.SetText(power, model.PowerText);
            DTIOTacticalPanelUnityView.SetText(magazine, model.MagazineText);
            DTIOTacticalPanelUnityView.SetText(stored, model.StoredAmmoText);
            DTIOTacticalPanelUnityView.SetText(reload, model.ReloadText);
            DTIOTacticalPanelUnityView.SetText(authority, model.AuthorityText);
            DTIOTacticalPanelUnityView.SetFill(magazineFill, model.MagazineFill);
            // When the turret is not reloading, the reload bar is drawn full and green. While
            // reloading, it shows ReloadFill in cyan. SetFill clamps to 0..1, so a fill of 1.4
            // draws a full bar.
            DTIOTacticalPanelUnityView.SetFill(reloadFill, model.Reloading ? model.ReloadFill : 1f);
            reloadFillImage.color = model.Reloading ? DTIOTacticalPanelTheme.Cyan : DTIOTacticalPanelTheme.Green;
            // A magazine fill of 0 or below colours the bar red; any positive fill keeps it cyan.
            magazineFill.GetComponent<Image>().color = model.MagazineFill <= 0f ? DTIOTacticalPanelTheme.Red : DTIOTacticalPanelTheme.Cyan;
            // Logs once per model revision, not once per call, because SetData may run with the
            // same model many times.
            if (renderedRevision != model.Revision)
            {
                renderedRevision = model.Revision;
                DTIOLog.OperationPanel("turret-render", "revision=" + model.Revision + " magazine=" + (model.MagazineText ?? string.Empty) + " stored=" + (model.StoredAmmoText ?? string.Empty) + " reloading=" + model.Reloading);
            }
        }

        /// <summary>
        /// Also runs on a half-built view from the EnsureCreated catch. Destroying canvasRoot
        /// destroys all child widgets, and the static references are cleared so none points at a
        /// destroyed object.
        /// </summary>
        internal static void Shutdown()
        {
            visible = false;
            if (canvasRoot != null)
            {
                UnityEngine.Object.Destroy(canvasRoot);
                canvasRoot = null;
            }

            title = null;
            subtitle = null;
            power = null;
            magazine = null;
            stored = null;
            reload = null;
            authority = null;
            magazineFill = null;
            reloadFill = null;
            reloadFillImage = null;
            renderedRevision = -1;
        }

        /// <summary>
        /// Builds a muted, localized label at x 22 and a bold value text at ValueX on the same y.
        /// Only the value text is returned, because the label is never changed after creation.
        /// </summary>
        private static Text CreateRow(Transform parent, string name, string labelKey, float y)
        {
            Text key = DTIOTacticalPanelUnityView.CreateText(name + "Key", parent, 11, DTIOTacticalPanelTheme.Muted, TextAnchor.MiddleLeft);
            DTIOTacticalPanelUnityView.SetRect(key.rectTransform, 22f, y, ValueX - 30f, 24f);
            key.text = DTIOLocalization.Get(labelKey);
            Text value = DTIOTacticalPanelUnityView.CreateText(name + "Value", parent, 14, DTIOTacticalPanelTheme.Text, TextAnchor.MiddleLeft);
            DTIOTacticalPanelUnityView.SetRect(value.rectTransform, ValueX, y, ValueWidth, 24f);
            value.fontStyle = FontStyle.Bold;
            return value;
        }
    }
}

// Named by a using directive in Source/Input/DTIOOperationPanelSessionController.cs; nothing in it is used yet.
namespace DroneTurretInteractionOverhaul.Shared.Tactical
{
}
