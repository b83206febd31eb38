// Stand-in for the Unity engine: UnityEngine.UI and UnityEngine.EventSystems components; each holds what it is given and nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
    }

    public partial class CanvasGroup : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
    }

    public partial class Image : Graphic
    {
        /// <summary>
        /// Only Simple and Sliced exist in this stub; Unity's Image.Type also has Tiled and Filled.
        /// </summary>
        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public bool fillCenter = true;
    }

    public partial class Text : Graphic
    {
    }

    public partial class Selectable : UIBehaviour
    {
    }

    public partial class Button : Selectable
    {
    }

    public partial class InputField : Selectable
    {
    }

    public partial class ScrollRect : UIBehaviour
    {
    }
}
