// Stand-in for the Unity engine's textures, sprites, particle systems, lights, renderers and
// materials. Nothing is drawn: each keeps its pixels or colours, so they can be read back.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels32(Color32[] pixels) => _pixels = (Color32[])pixels.Clone();

        public Color GetPixel(int x, int y)
        {
            // Coordinates outside the texture throw here, because the array is indexed directly,
            // while Unity clamps or repeats them by wrapMode.
            Color32 c = _pixels[y * width + x];
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        /// <summary>
        /// Unity uploads the pixels to the GPU here; in this stub it does nothing, and GetPixel
        /// reads the set pixels either way.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// pixelsPerUnit is ignored, unlike Unity, where it sets the sprite's size in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public static class Shader
    {
        static readonly List<string> Names = new List<string>();

        public static int PropertyToID(string name)
        {
            if (!Names.Contains(name))
                Names.Add(name);
            return Names.IndexOf(name);
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        /// <summary>
        /// This is true only after SetColor with that ID, while Unity asks the material's shader;
        /// GetColor of a colour never set throws here, where Unity does not.
        /// </summary>
        public bool HasProperty(int id) => _colors.ContainsKey(id);
        public Color GetColor(int id) => _colors[id];
        public void SetColor(int id, Color color) => _colors[id] = color;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();

        public bool isEmpty => Colors.Count == 0;

        public void SetColor(int id, Color color) => Colors[id] = color;
        public Color GetColor(int id) => Colors.TryGetValue(id, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        Dictionary<int, Color> _block = new Dictionary<int, Color>();

        public Material sharedMaterial { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.Colors.Clear();
            foreach (var kv in _block)
                block.Colors[kv.Key] = kv.Value;
        }

        // A new table, as copies made by Instantiate share the one they were copied with.
        public void SetPropertyBlock(MaterialPropertyBlock block) => _block = block.Colors.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public class Light : Behaviour
    {
        public Color color { get; set; }
    }

    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        /// <summary>
        /// A new gradient has no keys here, while Unity's starts with white, opaque keys at times 0
        /// and 1.
        /// </summary>
        GradientColorKey[] _colorKeys = new GradientColorKey[0];
        GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[0];

        public GradientMode mode { get; set; }

        // Copies: editing them leaves the gradient as it was.
        public GradientColorKey[] colorKeys => (GradientColorKey[])_colorKeys.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])_alphaKeys.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        MinMaxGradient _startColor;
        bool _colorOverLifetimeEnabled;
        MinMaxGradient _colorOverLifetime;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        // The modules write through to their system.
        public struct MainModule
        {
            readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public MinMaxGradient startColor
            {
                get => _system._startColor;
                set => _system._startColor = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _system;

            internal ColorOverLifetimeModule(ParticleSystem system) => _system = system;

            public bool enabled
            {
                get => _system._colorOverLifetimeEnabled;
                set => _system._colorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => _system._colorOverLifetime;
                set => _system._colorOverLifetime = value;
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            // The single gradient of the Gradient and RandomColor modes.
            public Gradient gradient
            {
                get => gradientMax;
                set => gradientMax = value;
            }

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max) : this()
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                gradientMin = min;
                gradientMax = max;
            }
        }
    }

    public class CanvasRenderer : Component
    {
        public float alpha { get; private set; } = 1f;

        public void SetAlpha(float value) => alpha = value;
    }
}
