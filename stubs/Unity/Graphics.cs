// Stand-in for the Unity engine: shaders, materials, meshes, renderers, particle systems, lights and cameras, and the UnityEngine.Rendering enums; each holds what it is given and nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction
    {
        LessEqual = 4,
        Always = 8
    }

    public enum CullMode
    {
        Off = 0
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum RenderQueue
    {
        Overlay = 4000
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Lines = 3
    }

    public enum LineTextureMode
    {
        Stretch = 0
    }

    public enum LineAlignment
    {
        View = 0
    }

    public enum LightType
    {
        Spot = 0,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public enum LightRenderMode
    {
        Auto = 0
    }

    // A shader known by name, with the properties its materials have.
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, string[]> builtin = new Dictionary<string, string[]>
        {
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "Legacy Shaders/Particles/Alpha Blended", new[] { "_MainTex", "_TintColor" } },
            { "Hidden/Internal-Colored", new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest" } },
            { "Unlit/Color", new[] { "_Color" } }
        };
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        internal string[] properties = new string[0];

        // The engine's shaders all run here.
        public bool isSupported => true;

        // The engine's shader of that name, or null when there is none.
        public static Shader Find(string _name)
        {
            // Only the four names in the table above are found; Unity finds any shader in the
            // build.
            if (_name == null || !builtin.TryGetValue(_name, out string[] properties))
            {
                return null;
            }
            if (!loaded.TryGetValue(_name, out Shader shader))
            {
                shader = new Shader { name = _name, properties = properties };
                loaded[_name] = shader;
            }
            return shader;
        }
    }

    // A shader with property values.
    public partial class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader _shader)
        {
            shader = _shader;
            name = _shader != null ? _shader.name : "";
        }

        // A copy of the source material with its shader and values.
        public Material(Material _source)
        {
            shader = _source.shader;
            name = _source.name;
            renderQueue = _source.renderQueue;
            foreach (KeyValuePair<string, object> pair in _source.values)
            {
                values[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, string> pair in _source.tags)
            {
                tags[pair.Key] = pair.Value;
            }
            keywords.UnionWith(_source.keywords);
        }

        public Color color
        {
            get => GetValue("_Color", Color.white);
            set => values["_Color"] = value;
        }

        public bool HasProperty(string _name)
        {
            // Any name once set through a setter counts as a property here, even if the shader
            // lacks it; Unity answers only from the shader.
            return values.ContainsKey(_name) || (shader != null && Array.IndexOf(shader.properties, _name) >= 0);
        }

        public void SetInt(string _name, int _value)
        {
            values[_name] = _value;
        }

        public void SetFloat(string _name, float _value)
        {
            values[_name] = _value;
        }

        public void SetColor(string _name, Color _value)
        {
            values[_name] = _value;
        }

        public void SetVector(string _name, Vector4 _value)
        {
            values[_name] = _value;
        }

        public Texture GetTexture(string _name)
        {
            return GetValue<Texture>(_name, null);
        }

        public void SetOverrideTag(string _tag, string _value)
        {
            tags[_tag] = _value;
        }

        public void EnableKeyword(string _keyword)
        {
            keywords.Add(_keyword);
        }

        public void DisableKeyword(string _keyword)
        {
            keywords.Remove(_keyword);
        }

        private T GetValue<T>(string _name, T _fallback)
        {
            return values.TryGetValue(_name, out object value) && value is T typed ? typed : _fallback;
        }
    }

    // Vertices and the indices that join them.
    public partial class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private int[] indexArray = new int[0];

        public Rendering.IndexFormat indexFormat;
        public Color[] colors = new Color[0];
        public MeshTopology topology;
        public Bounds bounds;

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set => vertexArray = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public int[] triangles
        {
            get => (int[])indexArray.Clone();
            set
            {
                // Neither length nor range is checked here, unlike Unity, which reports an error
                // for a count that is not a multiple of three or for an index past the vertices.
                indexArray = value != null ? (int[])value.Clone() : new int[0];
                topology = MeshTopology.Triangles;
            }
        }

        // Marks the mesh as one that changes often; nothing else to do without a GPU.
        public void MarkDynamic()
        {
        }

        public void Clear(bool _keepVertexLayout)
        {
            vertexArray = new Vector3[0];
            indexArray = new int[0];
            colors = new Color[0];
        }

        public void SetVertices(List<Vector3> _inVertices)
        {
            vertexArray = _inVertices.ToArray();
        }

        public void SetIndices(List<int> _indices, MeshTopology _topology, int _submesh, bool _calculateBounds)
        {
            // _submesh is ignored and no index is checked against the vertex count, unlike Unity,
            // which reports out-of-range indices.
            indexArray = _indices.ToArray();
            topology = _topology;
            if (_calculateBounds)
            {
                RecalculateBounds();
            }
        }

        // The box around all vertices.
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var box = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray)
            {
                box.Encapsulate(v);
            }
            bounds = box;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class Renderer : Component
    {
        private Material[] materialList = new Material[0];

        public bool enabled = true;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Material material
        {
            // This hands back the shared material itself, unlike Unity, whose material getter
            // makes and assigns a copy for this renderer on first use.
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Material[] sharedMaterials
        {
            get => sharedMaterial != null && materialList.Length == 0 ? new[] { sharedMaterial } : (Material[])materialList.Clone();
            set
            {
                materialList = value != null ? (Material[])value.Clone() : new Material[0];
                sharedMaterial = materialList.Length > 0 ? materialList[0] : null;
            }
        }

        public Material[] materials
        {
            // This returns the shared materials, unlike Unity, whose materials getter makes
            // per-renderer copies.
            get => sharedMaterials;
            set => sharedMaterials = value;
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class LineRenderer
    {
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public float widthMultiplier = 1f;
        public bool loop;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float spotAngle = 30f;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
        public LightRenderMode renderMode;
    }

    // A perspective camera at its transform, looking along the transform's forward axis.
    public partial class Camera : Behaviour
    {
        internal static readonly List<Camera> cameras = new List<Camera>();

        public float fieldOfView = 60f;
        /// <summary>
        /// The aspect starts at a fixed 16:9; Unity derives it from the screen or target size until
        /// it is set.
        /// </summary>
        public float aspect = 16f / 9f;

        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => c == null);
                foreach (Camera camera in cameras)
                {
                    if (camera.enabled && camera.gameObject.activeInHierarchy && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        // The point in viewport space: x and y from 0 to 1 across the view, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 _position)
        {
            Quaternion r = transform.rotation;
            Quaternion inverse = new Quaternion(-r.x, -r.y, -r.z, r.w);
            Vector3 local = inverse * (_position - transform.position);
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            float halfWidth = halfHeight * aspect;
            if (Math.Abs(local.z) < 1E-06f)
            {
                return new Vector3(0.5f, 0.5f, local.z);
            }
            return new Vector3(0.5f + local.x / halfWidth * 0.5f, 0.5f + local.y / halfHeight * 0.5f, local.z);
        }
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0
    }

    // A particle emitter: it keeps whether it plays and the colours of its modules.
    public partial class ParticleSystem : Component
    {
        // A colour, two colours, a gradient or two gradients, as the mode says.
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color _color)
            {
                this = default;
                mode = ParticleSystemGradientMode.Color;
                color = _color;
                colorMax = _color;
            }

            public MinMaxGradient(Color _min, Color _max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = _min;
                colorMax = _max;
            }

            public MinMaxGradient(Gradient _gradient)
            {
                this = default;
                mode = ParticleSystemGradientMode.Gradient;
                gradient = _gradient;
                gradientMax = _gradient;
            }

            public MinMaxGradient(Gradient _min, Gradient _max)
            {
                this = default;
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = _min;
                gradientMax = _max;
            }
        }

        // The modules are views of their system: setting through one changes the system.
        public partial struct MainModule
        {
            internal ParticleSystem system;

            public MinMaxGradient startColor
            {
                get => system.startColorValue;
                set => system.startColorValue = value;
            }
        }

        public partial struct ColorOverLifetimeModule
        {
            internal ParticleSystem system;

            public bool enabled
            {
                get => system.colorOverLifetimeEnabled;
                set => system.colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => system.colorOverLifetimeValue;
                set => system.colorOverLifetimeValue = value;
            }
        }

        public partial struct ColorBySpeedModule
        {
            internal ParticleSystem system;

            public bool enabled
            {
                get => system.colorBySpeedEnabled;
                set => system.colorBySpeedEnabled = value;
            }

            public MinMaxGradient color
            {
                get => system.colorBySpeedValue;
                set => system.colorBySpeedValue = value;
            }
        }

        private MinMaxGradient startColorValue = new MinMaxGradient(Color.white);
        private bool colorOverLifetimeEnabled;
        private MinMaxGradient colorOverLifetimeValue = new MinMaxGradient(Color.white);
        private bool colorBySpeedEnabled;
        private MinMaxGradient colorBySpeedValue = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule { system = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { system = this };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { system = this };

        // Systems play from when they are made until stopped.
        internal bool isPlaying = true;

        public void Stop(bool _withChildren, ParticleSystemStopBehavior _stopBehavior)
        {
            // _stopBehavior is ignored and only the playing flag changes; Unity also stops
            // emission and, for StopEmittingAndClear, removes live particles.
            isPlaying = false;
            if (_withChildren)
            {
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                {
                    child.isPlaying = false;
                }
            }
        }
    }
}

namespace UnityEngine
{
    public partial class Sprite
    {
        public static Sprite Create(Texture2D _texture, Rect _rect, Vector2 _pivot, float _pixelsPerUnit)
        {
            return Create(_texture, _rect, _pivot, _pixelsPerUnit, 0, SpriteMeshType.FullRect, Vector4.zero);
        }
    }
}
