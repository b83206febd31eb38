// Stand-in for the Unity engine: canvases, rect layout, text, fonts and the UnityEngine.UI controls with their UnityEngine.Events callbacks; each holds what it is given and nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 _arg0);

    // A list of callbacks, called in the order they were added.
    public partial class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction _call)
        {
            listeners.Add(_call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }

    public partial class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> _call)
        {
            listeners.Add(_call);
        }

        public void Invoke(T0 _arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray())
            {
                call(_arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    // The scene's event system: it knows which object is selected.
    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject _selected)
        {
            // The new object is only stored, with no deselect or select events sent to the old and
            // new objects, as Unity does.
            currentSelectedGameObject = _selected;
        }

        private void OnEnable()
        {
            if (current == null)
            {
                current = this;
            }
        }
    }

    public partial class BaseInputModule : UIBehaviour
    {
    }

    public partial class StandaloneInputModule : BaseInputModule
    {
    }
}

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    public partial class Font : Object
    {
        public string[] fontNames = new string[0];
        public int fontSize;

        // A font drawn from the first of the named system fonts.
        public static Font CreateDynamicFontFromOSFont(string[] _fontnames, int _size)
        {
            // The first name is taken even if no such font is installed; Unity falls back through
            // the list to the first installed font.
            return new Font { name = _fontnames != null && _fontnames.Length > 0 ? _fontnames[0] : "", fontNames = _fontnames ?? new string[0], fontSize = _size };
        }
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public bool overrideSorting;
        public int sortingOrder;
    }

    // A rectangle laid out against its parent's: anchors, pivot, position and size.
    public partial class RectTransform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        // The lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += new Vector2(offset.x * (1f - pivot.x), offset.y * (1f - pivot.y));
            }
        }

        // The upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += new Vector2(offset.x * pivot.x, offset.y * pivot.y);
            }
        }
    }

    public partial class CanvasGroup
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}

namespace UnityEngine.UI
{
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
        public float referencePixelsPerUnit = 100f;
    }

    public partial class GraphicRaycaster : BaseRaycaster
    {
    }

    public partial class BaseRaycaster : UIBehaviour
    {
    }

    public partial class Graphic
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class MaskableGraphic : Graphic
    {
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public partial class Text
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
        public float lineSpacing = 1f;
    }

    public partial class Shadow : UIBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
    }

    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    // The colours a colour-tint transition uses.
    public partial struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float fadeDuration;

        /// <summary>
        /// Every state is white here, whereas Unity's default block darkens highlighted, selected,
        /// pressed and disabled colours and makes disabled colour partly transparent.
        /// </summary>
        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = Color.white,
            pressedColor = Color.white,
            selectedColor = Color.white,
            disabledColor = Color.white,
            fadeDuration = 0.1f
        };
    }

    // The sprites a sprite-swap transition uses.
    public partial struct SpriteState
    {
        public Sprite highlightedSprite;
        public Sprite pressedSprite;
    }

    public partial class Selectable
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2
        }

        public bool interactable = true;
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public SpriteState spriteState;

        // Makes this the event system's selected object.
        public void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }
    }

    public partial class Button
    {
        public partial class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    // A text box: its text, the Text components that show it and the placeholder, and a callback on each change.
    public partial class InputField
    {
        public enum LineType
        {
            SingleLine = 0
        }

        public partial class OnChangeEvent : UnityEvent<string>
        {
        }

        private string value = "";

        public Text textComponent;
        public Graphic placeholder;
        public LineType lineType;
        public int characterLimit;
        public Color caretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public bool isFocused { get; private set; }

        public string text
        {
            get => value;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string _input)
        {
            SetText(_input, false);
        }

        // Focuses the field for typing.
        public void ActivateInputField()
        {
            Select();
            // Focus is set at once; in Unity the field becomes focused only on a later frame
            // update.
            isFocused = true;
        }

        private void SetText(string _input, bool _notify)
        {
            string next = _input ?? "";
            if (characterLimit > 0 && next.Length > characterLimit)
            {
                next = next.Substring(0, characterLimit);
            }
            if (next == value)
            {
                return;
            }
            value = next;
            // Only the Text component is updated: the placeholder stays as it was, while Unity
            // hides it when the text is not empty.
            if (textComponent != null)
            {
                textComponent.text = next;
            }
            if (_notify)
            {
                onValueChanged.Invoke(next);
            }
        }
    }

    // A value between min and max, shown by a fill and a handle; a change calls back.
    public partial class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0
        }

        public partial class SliderEvent : UnityEvent<float>
        {
        }

        private float current;

        public RectTransform fillRect;
        public RectTransform handleRect;
        public Direction direction;
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float _input)
        {
            Set(_input, false);
        }

        private void Set(float _input, bool _notify)
        {
            float next = Mathf.Clamp(_input, Math.Min(minValue, maxValue), Math.Max(minValue, maxValue));
            if (wholeNumbers)
            {
                next = (float)Math.Round(next);
            }
            if (next == current)
            {
                return;
            }
            // The fill and handle rects are left where they are; Unity moves their anchors to show
            // the new value.
            current = next;
            if (_notify)
            {
                onValueChanged.Invoke(next);
            }
        }
    }

    // A scrolled view of content inside a viewport.
    public partial class ScrollRect
    {
        public enum MovementType
        {
            Elastic = 1,
            Clamped = 2
        }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        /// <summary>
        /// A plain field here, so setting it scrolls nothing; in Unity it is a property that moves
        /// the content within the viewport.
        /// </summary>
        public float verticalNormalizedPosition;
    }
}
