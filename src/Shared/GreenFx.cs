/*
 * Builds green versions of vanilla visuals. Effect prefabs are cloned, and their particle colours,
 * gradients and lights are hue-shifted; their materials, material textures and skill icons are
 * recoloured, with the pixel work done on the CPU. CloneEffect is the entry point for prefabs: it
 * caches one clone per vanilla prefab and recolours it through Recolor. Recolor routes materials
 * through GreenMaterial, which passes textures to GreenTexture, and CloneEffect then follows
 * linked effect prefabs back into itself. Caches keyed by the original object make repeated
 * requests return the same copy. Clones carrying an EffectComponent collect in EffectsToRegister
 * for the content pack.
 */
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BouncingHuntress.Shared
{
    // Green replacements for the Huntress blue particle effects: recolored copies of the
    // original prefabs, kept under a deactivated holder so the templates themselves never run.
    internal static class GreenFx
    {
        // One shift applied to every colour (hue in Unity's 0..1 range, green is 0.36).
        internal const float GreenHue = 0.36f;

        // Parent of the clones; DontDestroyOnLoad keeps them across scene loads.
        private static GameObject holder;
        /// <summary>
        /// Maps each vanilla prefab to its single green clone. The entry is written before
        /// recolouring, so a prefab that links back to itself reaches the cached clone instead of
        /// recursing.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> effectCache = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Every material GreenMaterial has produced, so a green copy passed back in is returned
        /// unchanged instead of being shifted twice.
        /// </summary>
        private static readonly HashSet<Material> greenMaterials = new HashSet<Material>();
        /// <summary>
        /// Maps an original material to its green copy; every renderer that used the original
        /// shares that one copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> materialCache = new Dictionary<Material, Material>();

        // Effects can reference other effect prefabs through GameObject or GameObject[] fields
        // on their components. Following them lets the nested clones register too and stops
        // the copies from sharing the vanilla objects; the depth cap limits long chains.
        private const int MaxLinkedDepth = 3;

        /// <summary>
        /// Overwritten with the plugin name in Awake; it names the holder and the clones and tags
        /// log messages.
        /// </summary>
        internal static string Prefix = "Mod";
        /// <summary>
        /// Filled by CloneEffect and read by the content pack provider when static content loads.
        /// </summary>
        internal static readonly List<GameObject> EffectsToRegister = new List<GameObject>();
        /// <summary>
        /// Read by OverlayPrefix; overlays keep their material while this is false.
        /// </summary>
        internal static bool GreenOverlays;

        // --- Loading ---

        internal static GameObject LoadLegacy(string path)
        {
            // Any exception from the lookup becomes null, which CloneEffect treats as nothing to
            // clone.
            try { return LegacyResourcesAPI.Load<GameObject>(path); }
            catch { return null; }
        }

        // One field of a state's EntityStateConfiguration asset, read without constructing the
        // state. Null when the asset, the field or a value of type T is missing, so callers can
        // fall back with ?? and keep the vanilla visual.
        internal static T FromStateConfig<T>(string key, string fieldName) where T : Object
        {
            EntityStateConfiguration config;
            // WaitForCompletion blocks, so the caller waits here until the asset has loaded.
            try { config = Addressables.LoadAssetAsync<EntityStateConfiguration>(key).WaitForCompletion(); }
            catch { return null; }
            if (!config || config.serializedFields == null) return null;
            foreach (var field in config.serializedFields)
            {
                // The first entry with a matching name wins; a value of another type makes the
                // as-cast give null.
                if (field.fieldName == fieldName) return field.value as T;
            }
            return null;
        }

        // --- Recolored prefab clones (cached per vanilla prefab) ---

        internal static GameObject CloneEffect(GameObject vanilla)
        {
            return CloneEffect(vanilla, 0);
        }

        private static GameObject CloneEffect(GameObject vanilla, int depth)
        {
            // Null input gives null, so a missing source asset just leaves the caller's field
            // empty.
            if (!vanilla) return null;
            GameObject cached;
            if (effectCache.TryGetValue(vanilla, out cached)) return cached;

            // The holder is created on the first clone and reused afterwards.
            if (!holder)
            {
                holder = new GameObject(Prefix + "_GreenPrefabs");
                Object.DontDestroyOnLoad(holder);
                // An inactive parent makes every clone inactive in the hierarchy, so the
                // components on the templates don't run.
                holder.SetActive(false); // keep the clones themselves inactive forever
            }

            var clone = Object.Instantiate(vanilla, holder.transform);
            clone.name = Prefix + "_Green_" + vanilla.name;
            effectCache[vanilla] = clone; // cache before recursion so cycles can't loop
            // If recolouring fails partway, the partly green clone is still cached, registered and
            // returned rather than discarded.
            try
            {
                Recolor(clone);
                // Depth counts prefab links from the first call. With MaxLinkedDepth 3, a chain
                // top (0), child (1), grandchild (2), great-grandchild (3) is fully cloned, but
                // the great-grandchild's own links keep pointing at vanilla prefabs.
                if (depth < MaxLinkedDepth) GreenLinkedEffects(clone, depth);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[" + Prefix + "] Couldn't fully recolor " + vanilla.name + ": " + e.Message);
            }

            // Only clones with an EffectComponent become EffectDefs; the others are still cached
            // and returned.
            if (clone.GetComponent<EffectComponent>()) EffectsToRegister.Add(clone);
            return clone;
        }

        // Finds effect prefabs referenced by the clone's components (public or serialized
        // fields) and points those references at green clones instead.
        private static void GreenLinkedEffects(GameObject root, int depth)
        {
            // Passing true includes inactive children, which matters because the whole clone sits
            // under an inactive holder.
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!behaviour) continue;
                // DeclaredOnly returns the fields of one type at a time, so the loop climbs the
                // base types to reach inherited private serialized fields, stopping at
                // MonoBehaviour.
                for (System.Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic
                        | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        // skip non-serialized private fields
                        if (!field.IsPublic && field.GetCustomAttribute<UnityEngine.SerializeField>() == null) continue;

                        if (field.FieldType == typeof(GameObject))
                        {
                            var green = GreenLinked(field.GetValue(behaviour) as GameObject, depth);
                            // A null result means the reference was empty or not a linkable
                            // effect, and the field is left as it was.
                            if (green) field.SetValue(behaviour, green);
                        }
                        else if (field.FieldType == typeof(GameObject[]))
                        {
                            var value = field.GetValue(behaviour) as GameObject[];
                            if (value == null) continue;
                            for (int i = 0; i < value.Length; i++)
                            {
                                var green = GreenLinked(value[i], depth);
                                // Elements are replaced inside the array the field already holds,
                                // so no SetValue call is needed.
                                if (green) value[i] = green;
                            }
                        }
                    }
                }
            }
        }

        private static GameObject GreenLinked(GameObject linked, int depth)
        {
            // Only prefab assets qualify. A valid scene marks a scene object, which includes
            // clones already placed under the holder, and objects without an EffectComponent are
            // not treated as effects.
            if (!linked || linked.scene.IsValid() || !linked.GetComponent<EffectComponent>()) return null;
            return CloneEffect(linked, depth + 1);
        }

        internal static void Recolor(GameObject root)
        {
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The module structs returned by ParticleSystem write through to the system, so
                // assigning to these locals changes the particles.
                var main = ps.main;
                main.startColor = Shift(main.startColor);

                var colorOverLifetime = ps.colorOverLifetime;
                // Disabled modules are skipped, since their colours are not shown.
                if (colorOverLifetime.enabled) colorOverLifetime.color = Shift(colorOverLifetime.color);

                var colorBySpeed = ps.colorBySpeed;
                if (colorBySpeed.enabled) colorBySpeed.color = Shift(colorBySpeed.color);

                var trails = ps.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = Shift(trails.colorOverLifetime);
                    trails.colorOverTrail = Shift(trails.colorOverTrail);
                }
            }

            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Shared materials are swapped for their cached green copies.
                var materials = renderer.sharedMaterials;
                // sharedMaterials hands back an array that is edited and then assigned back as a
                // whole.
                for (int i = 0; i < materials.Length; i++) materials[i] = GreenMaterial(materials[i]);
                renderer.sharedMaterials = materials;

                var ps = renderer as ParticleSystemRenderer;
                // The trail material is a separate slot from sharedMaterials, so it is swapped on
                // its own.
                if (ps && ps.trailMaterial) ps.trailMaterial = GreenMaterial(ps.trailMaterial);

                var line = renderer as LineRenderer;
                // Line and trail gradients live on the renderer itself rather than in a material,
                // so they are shifted directly.
                if (line) line.colorGradient = Shift(line.colorGradient);

                var trail = renderer as TrailRenderer;
                if (trail) trail.colorGradient = Shift(trail.colorGradient);
            }

            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                // Lights are shifted as well, so glow cast by the effect matches its particles.
                light.color = Shift(light.color);
            }
        }

        // Cached green version of a material: colours shifted; textures other than normal,
        // bump and distortion maps are copied with the shift applied on the CPU.
        internal static Material GreenMaterial(Material original)
        {
            // Null and already-green inputs pass through unchanged.
            if (!original || greenMaterials.Contains(original)) return original;
            Material cached;
            if (materialCache.TryGetValue(original, out cached)) return cached;

            // The copy constructor carries over the shader and all property values; only colours
            // and eligible textures are replaced afterwards.
            var material = new Material(original);
            material.name = original.name + "_Green";

            var shader = original.shader;
            // Without a shader the loop never runs, and the copy keeps the original's values.
            int propertyCount = shader ? shader.GetPropertyCount() : 0;
            for (int i = 0; i < propertyCount; i++)
            {
                string name = shader.GetPropertyName(i);
                var type = shader.GetPropertyType(i);
                if (type == ShaderPropertyType.Color)
                {
                    // Shift keeps alpha and skips low-saturation colours, so white tints stay
                    // white.
                    material.SetColor(name, Shift(original.GetColor(name)));
                }
                else if (type == ShaderPropertyType.Texture)
                {
                    string lower = name.ToLowerInvariant();
                    // Maps named like this hold direction or offset data rather than colour, so
                    // shifting their hue would warp shading instead of recolouring it.
                    if (lower.Contains("normal") || lower.Contains("bump") || lower.Contains("distort")) continue;
                    var texture = original.GetTexture(name);
                    // Only Texture2D values are replaced; other texture kinds keep the original.
                    if (texture is Texture2D) material.SetTexture(name, GreenTexture(texture));
                }
            }

            // Both caches are written only once the copy is complete.
            materialCache[original] = material;
            greenMaterials.Add(material);
            return material;
        }

        internal static Texture GreenTexture(Texture original)
        {
            if (!(original is Texture2D)) return original;
            Texture cached;
            // Caching covers failures too, since failed reads are stored as the original.
            if (textureCache.TryGetValue(original, out cached)) return cached;

            // The full texture is read back through the GPU, because the original need not be
            // CPU-readable.
            var copy = ReadableCopy(original, new Rect(0, 0, original.width, original.height));
            if (!copy)
            {
                textureCache[original] = original; // don't retry
                return original;
            }

            var pixels = copy.GetPixels32();
            // A pure blue pixel (0,0,255) has hue 0.667, saturation 1 and value 1. It comes back
            // as HSV(0.36, 1, 1), about (0,255,41).
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Shift(pixels[i]);
            copy.SetPixels32(pixels);
            // Apply(true, false) rebuilds the mipmaps from the new pixels and leaves the copy
            // readable.
            copy.Apply(true, false);
            copy.name = original.name + "_Green";
            // Sampling settings are copied so the green texture tiles and filters like the
            // original.
            copy.wrapMode = original.wrapMode;
            copy.filterMode = original.filterMode;
            copy.anisoLevel = original.anisoLevel;
            textureCache[original] = copy;
            return copy;
        }

        /// <summary>
        /// Maps an original texture to its green copy, or to itself when reading it back failed.
        /// </summary>
        private static readonly Dictionary<Texture, Texture> textureCache = new Dictionary<Texture, Texture>();

        // --- Icons ---

        internal static Sprite GreenIcon(Sprite original)
        {
            if (!original) return original;
            try
            {
                var region = original.textureRect;
                // A sprite may be one region of a larger atlas texture, so only its textureRect is
                // copied.
                var texture = ReadableCopy(original.texture, region);
                if (!texture) return original;

                var pixels = texture.GetPixels32();
                // Tint is used here rather than Shift, so white and grey parts of the icon turn
                // green too.
                for (int i = 0; i < pixels.Length; i++) pixels[i] = Tint(pixels[i]);
                texture.SetPixels32(pixels);
                texture.Apply(true, false);
                texture.name = original.name + "_Green";
                texture.wrapMode = TextureWrapMode.Clamp;

                // Sprite.pivot is in pixels from the rect's corner, while Sprite.Create takes a
                // 0..1 fraction: a 64,64 pivot in a 128x128 icon becomes 0.5,0.5.
                var pivot = new Vector2(original.pivot.x / region.width, original.pivot.y / region.height);
                // The new sprite spans the whole cropped texture, which is exactly the original
                // region.
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    pivot, original.pixelsPerUnit);
                sprite.name = original.name + "_Green";
                return sprite;
            }
            catch (System.Exception e)
            {
                // Any failure falls back to the untinted icon.
                Debug.LogWarning("[" + Prefix + "] Couldn't tint icon " + original.name + ": " + e.Message);
                return original;
            }
        }

        // Readable copy of a (possibly non-readable) texture, cropped to region
        private static Texture2D ReadableCopy(Texture source, Rect region)
        {
            if (!source) return null;
            // The active render target is saved so the finally block can restore it for whatever
            // renders next.
            var previous = RenderTexture.active;
            var temporary = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                // Blit draws the whole source into a temporary of the same size on the GPU, which
                // works even when the source isn't CPU-readable.
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                // Sizes are rounded and kept at least 1, so the Texture2D never gets a zero
                // dimension.
                int width = Mathf.Max(1, Mathf.RoundToInt(region.width));
                int height = Mathf.Max(1, Mathf.RoundToInt(region.height));
                var texture = new Texture2D(width, height, TextureFormat.RGBA32, true, false);
                // ReadPixels reads from the active render texture, which is why the temporary was
                // made active. The region's x and y select the crop.
                texture.ReadPixels(new Rect(region.x, region.y, width, height), 0, 0, false);
                texture.Apply(false, false);
                return texture;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[" + Prefix + "] Couldn't copy texture " + source.name + ": " + e.Message);
                return null;
            }
            finally
            {
                // This runs on success and failure alike, so the temporary is always released and
                // the previous target restored.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        // --- Colour ---

        internal static Color Shift(Color c)
        {
            // Only saturation and value are kept; the hue is replaced outright rather than offset.
            Color.RGBToHSV(c, out float hue, out float sat, out float val);
            if (sat < 0.08f) return c; // whites/greys stay untouched
            // With hdr set to true the result isn't clamped to 0..1, so bright HDR colours stay
            // bright.
            var green = Color.HSVToRGB(GreenHue, sat, val, true);
            green.a = c.a;
            return green;
        }

        // Icons: lift desaturated pixels too, so whites and grays read as green instead of losing colour
        private static Color Tint(Color c)
        {
            Color.RGBToHSV(c, out float hue, out float sat, out float val);
            // Saturation is raised to at least 0.55: white (1,1,1) becomes HSV(0.36, 0.55, 1),
            // about (0.45, 1, 0.54), while black stays black because its value is 0.
            var green = Color.HSVToRGB(GreenHue, Mathf.Max(sat, 0.55f), val);
            green.a = c.a;
            return green;
        }

        internal static Gradient Shift(Gradient g)
        {
            if (g == null) return null;
            // colorKeys returns a copy, so the shifted keys go into a new Gradient together with
            // the original alpha keys and blend mode, and the source gradient is untouched.
            var keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Shift(keys[i].color);
            var shifted = new Gradient();
            shifted.mode = g.mode;
            shifted.SetKeys(keys, g.alphaKeys);
            return shifted;
        }

        internal static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient m)
        {
            switch (m.mode)
            {
                // Each mode has its own colours shifted and is rebuilt in the same mode.
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(m.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(m.colorMin), Shift(m.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shift(m.gradientMin), Shift(m.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // RandomColor samples from the gradient, but the gradient constructor sets
                    // Gradient mode, so the mode is set back.
                    var random = new ParticleSystem.MinMaxGradient(Shift(m.gradient));
                    random.mode = ParticleSystemGradientMode.RandomColor;
                    return random;
                default:
                    // Modes not listed are returned unchanged.
                    return m;
            }
        }

        // With GreenOverlays on, temporary overlays added to a character model use the
        // green copy of their material.
        internal static void OverlayPrefix(TemporaryOverlayInstance instance)
        {
            // Because of the material cache, every overlay built from the same material shares one
            // green copy.
            if (GreenOverlays && instance != null && instance.originalMaterial)
                instance.originalMaterial = GreenMaterial(instance.originalMaterial);
        }
    }
}
