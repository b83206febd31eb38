// Stand-in for the Unity engine: textures, sprites, materials, line renderers and gradients; each holds what it is given and nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum TextureFormat
    {
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0
    }

    public partial class Texture : Object
    {
        public int width;
        public int height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    // A texture whose pixels are kept in memory.
    public partial class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int _width, int _height, TextureFormat _textureFormat, bool _mipChain)
        {
            width = _width;
            height = _height;
            pixels = new Color32[_width * _height];
        }

        public void SetPixels32(Color32[] _colors)
        {
            // Any array is copied whatever its length; Unity rejects one that does not match width
            // times height.
            pixels = (Color32[])_colors.Clone();
        }

        public void Apply(bool _updateMipmaps, bool _makeNoLongerReadable)
        {
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;

        public static Sprite Create(Texture2D _texture, Rect _rect, Vector2 _pivot, float _pixelsPerUnit, uint _extrude, SpriteMeshType _meshType, Vector4 _border)
        {
            // Pivot, pixels per unit, extrude, mesh type and border are dropped here, while
            // Unity's sprite keeps them.
            return new Sprite { texture = _texture, rect = _rect };
        }
    }

    public partial class Material : Object
    {
    }

    public partial class Renderer : Component
    {
        public Material sharedMaterial;
    }

    // A line through a list of points.
    public partial class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public bool useWorldSpace;
        public float startWidth;
        public float endWidth;
        public int numCornerVertices;
        public int numCapVertices;
        public Gradient colorGradient;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int _index, Vector3 _position)
        {
            positions[_index] = _position;
        }
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color _col, float _time)
        {
            color = _col;
            time = _time;
        }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float _alpha, float _time)
        {
            alpha = _alpha;
            time = _time;
        }
    }

    public partial class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] _colorKeys, GradientAlphaKey[] _alphaKeys)
        {
            colorKeys = (GradientColorKey[])_colorKeys.Clone();
            alphaKeys = (GradientAlphaKey[])_alphaKeys.Clone();
        }
    }
}
