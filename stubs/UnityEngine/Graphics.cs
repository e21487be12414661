// Stand-in for the engine's graphics (gradients, particle systems, renderers, lights, materials,
// shaders, textures, render textures, sprites), its Addressables loader and its network flag.
// Pixels are real arrays that are copied and read back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend, Fixed }

    public class Gradient
    {
        GradientColorKey[] color = new GradientColorKey[0];
        GradientAlphaKey[] alpha = new GradientAlphaKey[0];
        public GradientMode mode { get; set; }
        // Both arrays are copies, as the engine's are.
        public GradientColorKey[] colorKeys { get { return (GradientColorKey[])color.Clone(); } }
        public GradientAlphaKey[] alphaKeys { get { return (GradientAlphaKey[])alpha.Clone(); } }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            color = (GradientColorKey[])colorKeys.Clone();
            alpha = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        internal MinMaxGradient startColor, lifetimeColor, speedColor, trailLifetimeColor, trailColor;
        internal bool lifetimeEnabled, speedEnabled, trailsEnabled;

        public MainModule main { get { return new MainModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public ColorBySpeedModule colorBySpeed { get { return new ColorBySpeedModule(this); } }
        public TrailModule trails { get { return new TrailModule(this); } }

        // The modules write through to their particle system.
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get { return ps.startColor; } set { ps.startColor = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.lifetimeEnabled; } set { ps.lifetimeEnabled = value; } }
            public MinMaxGradient color { get { return ps.lifetimeColor; } set { ps.lifetimeColor = value; } }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem ps;
            internal ColorBySpeedModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.speedEnabled; } set { ps.speedEnabled = value; } }
            public MinMaxGradient color { get { return ps.speedColor; } set { ps.speedColor = value; } }
        }

        public struct TrailModule
        {
            readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.trailsEnabled; } set { ps.trailsEnabled = value; } }
            public MinMaxGradient colorOverLifetime { get { return ps.trailLifetimeColor; } set { ps.trailLifetimeColor = value; } }
            public MinMaxGradient colorOverTrail { get { return ps.trailColor; } set { ps.trailColor = value; } }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        // A copy of the array, as the engine's is.
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    public class LineRenderer : Renderer
    {
        public Gradient colorGradient { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public Gradient colorGradient { get; set; }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; }
    }

    public class Shader : Object
    {
        readonly (string name, ShaderPropertyType type)[] properties;
        public Shader(string name, params (string, ShaderPropertyType)[] properties) { this.name = name; this.properties = properties; }
        public int GetPropertyCount() { return properties.Length; }
        public string GetPropertyName(int index) { return properties[index].name; }
        public ShaderPropertyType GetPropertyType(int index) { return properties[index].type; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader { get; private set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Color GetColor(string name) { Color c; return colors.TryGetValue(name, out c) ? c : default(Color); }
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Texture GetTexture(string name) { Texture t; return textures.TryGetValue(name, out t) ? t : null; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        // Row by row from the bottom-left, as the engine lays them out.
        internal Color32[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
    }

    public class Texture2D : Texture
    {
        // The game's textures live on the GPU only; reading their pixels needs a readable copy.
        internal bool isReadable = true;

        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// The format, mip chain and linear flags are ignored here; Unity's texture is built with
        /// them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : base(width, height) { }

        public Color32[] GetPixels32()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// Only makeNoLongerReadable has any effect here; Unity's Apply also uploads the pixels to
        /// the GPU and rebuilds the mipmaps when updateMipmaps is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        // Copies the source rectangle of the active render texture to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            // With no active render texture this throws, whereas Unity's ReadPixels then reads
            // from the screen; recalculateMipMaps is ignored here.
            if (!from) throw new InvalidOperationException("No active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height) continue;
                    pixels[(destY + y) * width + destX + x] = from.pixels[sy * from.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The depth buffer, format and colour-space arguments are ignored, and every call
            // makes a new texture; Unity keeps a pool and may hand back one that was released.
            return new RenderTexture(width, height) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination, scaled to its size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Each destination pixel takes the nearest source pixel whatever the filter mode;
            // Unity draws the source through a shader, so bilinear filtering blends neighbours.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        // In pixels from the rectangle's bottom-left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // The pivot is given as a fraction of the rectangle.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                textureRect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }
        // Assets are made in memory, so the load is already complete.
        public T WaitForCompletion() { return Result; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's asset under that key, or null for an unknown key or another type.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            return new AsyncOperationHandle<T> { Result = RoR2.GameAssets.Find(key as string) as T };
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // The stand-in plays single-player as the host.
        public static bool active { get { return true; } }
    }
}
