// Stand-in for the game's content: content packs and their loading, effects and their
// registration check, the language tables, skill definitions and state configurations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
    }

    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public float scale = 1f;
    }

    public class EffectDef
    {
        public readonly GameObject prefab;
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public static class EffectManager
    {
        // Spawns only a prefab that a loaded content pack registered as an effect.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            bool registered = ContentManager.allLoadedContentPacks.Any(p => p.effectDefs.Any(d => d.prefab == effectPrefab));
            // transmit is ignored here and the effect is only made locally, whereas in the game
            // true sends it to the other players over the network.
            EffectComponent component = effectPrefab ? effectPrefab.GetComponent<EffectComponent>() : null;
            if (!registered || !component)
            {
                Debug.LogError("EffectManager: " + (effectPrefab ? effectPrefab.name : "null") + " is not a registered effect; nothing spawned.");
                return;
            }
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab);
            effect.transform.position = effectData.origin;
            if (component.applyScale) effect.transform.localScale = Vector3.one * effectData.scale;
            Debug.Log("Effect " + effectPrefab.name + " at " + effectData.origin
                + (component.applyScale ? ", scale " + effectData.scale : ""));
        }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            // Only keys built in GameAssets resolve here and any other path gives null, unlike the
            // game, which can load any of its resources by path.
            return GameAssets.Find(path) as T;
        }
    }

    public class Language
    {
        public static Language currentLanguage { get; private set; }

        public readonly string name;
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        Language(string name) { this.name = name; }

        // The host's part: a language is loaded and becomes the current one.
        public static void SetCurrentLanguage(string name)
        {
            var language = new Language(name);
            language.LoadStrings();
            currentLanguage = language;
        }

        // Loads the game's own strings; called when a language loads.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            strings.Clear();
            foreach (var pair in GameAssets.strings) strings[pair.Key] = pair.Value;
        }

        public void SetStringByToken(string token, string localizedString) { strings[token] = localizedString; }

        // What the game shows for a token: its text in the current language, else the token itself.
        public static string GetString(string token)
        {
            string text;
            return currentLanguage != null && currentLanguage.strings.TryGetValue(token, out text) ? text : token;
        }
    }

    public class UnlockableDef : ScriptableObject { }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly Node parent;
            /// <summary>
            /// isFolder is discarded here and the parent keeps no list of children, unlike the
            /// game's Node, which stores both.
            /// </summary>
            public Node(string name, bool isFolder, Node parent) { this.name = name; this.parent = parent; }
        }
    }

    // A state's tuning: every field named here is set on new instances of targetType (static
    // fields once, when the game's content is made).
    public class EntityStateConfiguration : ScriptableObject
    {
        public Type targetType;
        public SerializedField[] serializedFields;

        public struct SerializedField
        {
            public string fieldName;
            public object value;
        }

        internal void Apply(object state, bool statics)
        {
            foreach (var entry in serializedFields)
            {
                FieldInfo field = null;
                for (var t = targetType; field == null && t != null; t = t.BaseType)
                    field = t.GetField(entry.fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                        | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null && field.IsStatic == statics) field.SetValue(state, entry.value);
            }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public int baseMaxStock = 1;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;

        public struct Variant
        {
            public SkillDef skillDef;
            public string unlockableName;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) { items.AddRange(assets); }
        public int Length { get { return items.Count; } }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.effectDefs.Add(src.effectDefs.ToArray());
        }
    }

    public class ContentLoadArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) { progress = value; }
    }
    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public class GetContentPackAsyncArgs : ContentLoadArgs { public ContentPack output; }
    public class FinalizeAsyncArgs : ContentLoadArgs { }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        static readonly List<ContentPack> loaded = new List<ContentPack>();
        public static IReadOnlyList<ContentPack> allLoadedContentPacks { get { return loaded; } }

        // The host's part: the game's pack, then each provider's through its three phases.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            if (collectContentPackProviders != null) collectContentPackProviders(providers.Add);
            loaded.Clear();
            loaded.Add(GameAssets.BaseContent());
            foreach (var provider in providers)
            {
                var output = new ContentPack { identifier = provider.identifier };
                // Each phase runs to completion inside this call, one provider after another, and
                // a yielded value is never waited on, unlike the game, which steps these
                // enumerators as coroutines across frames.
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                Run(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs { output = output }));
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                loaded.Add(output);
            }
        }

        static void Run(IEnumerator phase) { while (phase.MoveNext()) { } }
    }
}

namespace RoR2.Orbs
{
    public static class OrbStorageUtility
    {
        // An orb's effect prefab by its legacy path.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Get(string path)
        {
            return GameAssets.Find(path) as GameObject;
        }
    }
}

// The plug-in's files import these two game namespaces without using anything in them; a
// namespace exists for the compiler only while it holds a type.
namespace RoR2.Projectile { public static class NamespaceAnchor { } }
namespace RoR2.Networking { public static class NamespaceAnchor { } }
