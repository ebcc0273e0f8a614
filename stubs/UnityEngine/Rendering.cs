// Part of the Unity engine stand-in: textures, sprites, materials, fonts, renderers, TextMesh and particle systems as plain data holders (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    // Pixels are kept as a Color array, row by row from the bottom, so copies between textures carry real data.
    public partial class Texture : Object
    {
        private Color[] _pixels;

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal Color[] Pixels => _pixels ?? (_pixels = new Color[width * height]);
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The mipChain argument is ignored and no mip levels are kept, while Unity builds a mip
        /// chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; }

        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, while Unity clamps or
        /// repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color;
        }

        /// <summary>
        /// This does nothing here, because SetPixel and SetPixels already change the pixel data
        /// that later reads see; in Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        // Copies the rectangle of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx >= 0 && sy >= 0 && sx < src.width && sy < src.height) SetPixel(destX + x, destY + y, src.Pixels[sy * src.width + sx]);
                }
            }
        }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores the format, while Unity hands out textures
        /// from a pool it reuses.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);

        /// <summary>
        /// This is empty and the pixel data stays, while Unity frees the texture's GPU memory.
        /// </summary>
        public void Release()
        {
        }
    }

    public static partial class Graphics
    {
        // Same-size copy; other sizes are scaled to the nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public partial class Sprite : Object
    {
        internal Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit), rect.size / pixelsPerUnit);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        // pivot is given normalised (0..1) and kept in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name gives a shader, made on the first lookup and reused after that, while Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Found.TryGetValue(name, out var s) || s == null) Found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            name = source.name;
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
    }

    public partial class Font : Object
    {
        private Material _material;

        public Font()
        {
        }

        public Font(string name) => this.name = name;

        public Material material
        {
            get => _material ?? (_material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" });
            set => _material = value;
        }
    }

    // Layer 0 is "Default"; a name first set on a renderer becomes a new layer on top.
    public partial struct SortingLayer
    {
        private static readonly List<string> Names = new List<string> { "Default" };

        public int id { get; private set; }
        public string name => IDToName(id);
        public int value => id;

        public static SortingLayer[] layers => Names.Select((n, i) => new SortingLayer { id = i }).ToArray();
        public static int NameToID(string name) => Math.Max(0, Names.IndexOf(name));
        public static string IDToName(int id) => id >= 0 && id < Names.Count ? Names[id] : "<unknown layer>";
        public static int GetLayerValueFromID(int id) => id;

        internal static int Register(string name)
        {
            if (!Names.Contains(name)) Names.Add(name);
            return Names.IndexOf(name);
        }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// This returns the shared material itself. Unity's getter first replaces it with a copy
        /// owned by this renderer, so a change made here reaches every renderer that shares the
        /// material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// This only checks that the renderer is enabled and active in the hierarchy, while Unity's
        /// value means that some camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public string sortingLayerName
        {
            get => SortingLayer.IDToName(sortingLayerID);
            set => sortingLayerID = SortingLayer.Register(value ?? "Default");
        }
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
    }

    // No simulation: particles exist as emitted bursts (until their lifetime ends) plus, while emitting,
    // the steady-state count rate x lifetime.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        private readonly List<float> _deaths = new List<float>();
        internal bool _playOnAwake = true, _loop = true, _emissionEnabled = true;
        /// <summary>
        /// duration, loop and simulationSpeed are stored but change nothing here, while in Unity a
        /// system with loop off stops emitting once duration has passed.
        /// </summary>
        internal float _duration = 5f, _simulationSpeed = 1f;
        internal int _maxParticles = 1000;
        internal MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _rateOverTime = 10f;

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        public bool isStopped => !isPlaying;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public int particleCount
        {
            get
            {
                _deaths.RemoveAll(t => t <= Time.time);
                int steady = isEmitting && _emissionEnabled ? Mathf.CeilToInt(_rateOverTime.constant * _startLifetime.constant) : 0;
                return Math.Min(_maxParticles, _deaths.Count + steady);
            }
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.isPlaying = ps.isEmitting = true;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// isPlaying becomes false at once, while in Unity it stays true until the particles still
        /// alive have died.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.isPlaying = ps.isEmitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._deaths.Clear();
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps._deaths.Clear();
        }

        public void Emit(int count) => Emit(new EmitParams(), count);

        /// <summary>
        /// Only startLifetime is read from the parameters, and position, velocity, size and colour
        /// are dropped, while Unity applies them to the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            float life = emitParams._lifetimeSet ? emitParams.startLifetime : _startLifetime.constant;
            for (int i = 0; i < count; i++) _deaths.Add(Time.time + life);
        }

        internal override void OnActivate()
        {
            if (_playOnAwake) Play(false);
        }

        internal override void OnDeactivate() => Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

        // The modules are views on their system, as in Unity: setting through a copy changes the system.
        public partial struct MainModule
        {
            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps) => _ps = ps;

            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public float duration { get => _ps._duration; set => _ps._duration = value; }
            public float simulationSpeed { get => _ps._simulationSpeed; set => _ps._simulationSpeed = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMin = constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public float constant
            {
                get => constantMax;
                set => constantMin = constantMax = value;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct EmitParams
        {
            private float _startLifetime;
            internal bool _lifetimeSet;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }

            public float startLifetime
            {
                get => _startLifetime;
                set
                {
                    _startLifetime = value;
                    _lifetimeSet = true;
                }
            }
        }
    }
}
