// Stand-in for the game's own assets, made in code and plainly: Huntress's skills and families,
// her states' configurations, blue effect prefabs with a blue material each, blue icons, and the
// game's strings. Served by key to Addressables, LegacyResourcesAPI and OrbStorageUtility.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Huntress;
using EntityStates.Huntress.HuntressWeapon;
using EntityStates.Huntress.Weapon;
using RoR2.ContentManagement;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    internal static class GameAssets
    {
        const string Huntress = "RoR2/Base/Huntress/";
        static readonly Color Blue = new Color(0.2f, 0.5f, 1f);

        /// <summary>
        /// Only these four name tokens exist here, so a description token or any other name comes
        /// back from GetString unchanged, unlike the game, which has text for each of them.
        /// </summary>
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "HUNTRESS_PRIMARY_NAME", "Strafe" },
            { "HUNTRESS_SECONDARY_NAME", "Laser Glaive" },
            { "HUNTRESS_UTILITY_MINI_NAME", "Phase Blink" },
            { "HUNTRESS_SPECIAL_ALT1_NAME", "Ballista" },
        };

        static Dictionary<string, UnityEngine.Object> assets;
        static readonly Dictionary<Type, EntityStateConfiguration> configs = new Dictionary<Type, EntityStateConfiguration>();
        static readonly List<GameObject> effects = new List<GameObject>();
        static Shader particleShader;

        internal static UnityEngine.Object Find(string key)
        {
            Build();
            UnityEngine.Object asset;
            return key != null && assets.TryGetValue(key, out asset) ? asset : null;
        }

        internal static SkillFamily[] HuntressFamilies()
        {
            return new[] { "Primary", "Secondary", "Utility", "Special" }
                .Select(slot => (SkillFamily)Find(Huntress + "HuntressBody" + slot + "Family.asset")).ToArray();
        }

        internal static void ApplyStateConfig(EntityState state)
        {
            Build();
            EntityStateConfiguration config;
            if (configs.TryGetValue(state.GetType(), out config)) config.Apply(state, false);
        }

        // The game's own content pack: its effects.
        internal static ContentPack BaseContent()
        {
            Build();
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            pack.effectDefs.Add(effects.Select(e => new EffectDef(e)).ToArray());
            return pack;
        }

        static void Build()
        {
            if (assets != null) return;
            assets = new Dictionary<string, UnityEngine.Object>();
            particleShader = new Shader("Particles/Standard", ("_TintColor", ShaderPropertyType.Color),
                ("_MainTex", ShaderPropertyType.Texture), ("_NormalTex", ShaderPropertyType.Texture),
                ("_Boost", ShaderPropertyType.Float));

            assets["Prefabs/Effects/OrbEffects/ArrowOrbEffect"] = Effect("ArrowOrbEffect", Effect("ArrowImpactEffect", null));
            assets["Prefabs/Effects/OrbEffects/HuntressGlaiveOrbEffect"] = Effect("HuntressGlaiveOrbEffect", Effect("GlaiveImpactEffect", null));
            assets["RoR2/Base/Captain/CaptainTazerNova.prefab"] = Effect("CaptainTazerNova", null);
            assets["Materials/matHuntressFlash"] = BlueMaterial("matHuntressFlash");

            var strafe = Skill("HuntressBodyFireSeekingArrow", "HUNTRESS_PRIMARY", typeof(FireSeekingArrow), "Weapon", 1);
            var glaive = Skill("HuntressBodyGlaive", "HUNTRESS_SECONDARY", typeof(ThrowGlaive), "Weapon", 1);
            var blink = Skill("HuntressBodyMiniBlink", "HUNTRESS_UTILITY_MINI", typeof(MiniBlinkState), "Body", 3);
            var ballista = Skill("HuntressBodyArrowSnipe", "HUNTRESS_SPECIAL_ALT1", typeof(BeginArrowSnipe), "Body", 1);
            var shot = Skill("FireArrowSnipe", "HUNTRESS_SPECIAL_ALT1", typeof(FireArrowSnipe), "Weapon", 3);
            assets[Huntress + "HuntressBodyFireSeekingArrow.asset"] = strafe;
            assets[Huntress + "HuntressBodyGlaive.asset"] = glaive;
            assets[Huntress + "FireArrowSnipe.asset"] = shot;
            assets[Huntress + "HuntressBodyPrimaryFamily.asset"] = Family(strafe);
            assets[Huntress + "HuntressBodySecondaryFamily.asset"] = Family(glaive);
            assets[Huntress + "HuntressBodyUtilityFamily.asset"] = Family(blink);
            assets[Huntress + "HuntressBodySpecialFamily.asset"] = Family(ballista);

            Config("EntityStates.Huntress.HuntressWeapon.FireSeekingArrow", typeof(FireSeekingArrow),
                ("muzzleflashEffectPrefab", Effect("MuzzleflashHuntress", null)), ("orbDamageCoefficient", 1.5f),
                ("orbProcCoefficient", 1f), ("baseDuration", 0.5f));
            Config("EntityStates.Huntress.HuntressWeapon.ThrowGlaive", typeof(ThrowGlaive),
                ("chargePrefab", Effect("ChargeGlaive", null)), ("muzzleFlashPrefab", Effect("MuzzleflashGlaive", null)),
                ("maxBounceCount", 6), ("damageCoefficient", 2.5f), ("damageCoefficientPerBounce", 1.1f),
                ("glaiveProcCoefficient", 0.8f), ("glaiveBounceRange", 35f), ("baseDuration", 1f));
            Config("EntityStates.Huntress.MiniBlinkState", typeof(MiniBlinkState),
                ("blinkPrefab", Effect("HuntressBlinkEffect", null)), ("duration", 0.2f), ("blinkSpeed", 40f));
            Config("EntityStates.Huntress.BeginArrowSnipe", typeof(BeginArrowSnipe),
                ("blinkPrefab", Effect("HuntressSnipeLeapEffect", null)), ("baseDuration", 0.3f), ("jumpSpeed", 20f));
            Config("EntityStates.Huntress.AimArrowSnipe", typeof(AimArrowSnipe), ("primarySkillDef", shot));
            Config("EntityStates.Huntress.Weapon.FireArrowSnipe", typeof(FireArrowSnipe),
                ("tracerEffectPrefab", Effect("TracerHuntressSnipe", null)), ("hitEffectPrefab", Effect("HuntressSnipeHit", null)),
                ("muzzleFlashPrefab", Effect("MuzzleflashHuntressSnipe", null)), ("damageCoefficient", 9f),
                ("procCoefficient", 1f), ("force", 100f), ("maxDistance", 1000f), ("bulletRadius", 1f), ("baseDuration", 0.3f));
        }

        static void Config(string name, Type type, params (string field, object value)[] fields)
        {
            var config = new EntityStateConfiguration
            {
                name = name,
                targetType = type,
                serializedFields = fields.Select(f => new EntityStateConfiguration.SerializedField { fieldName = f.field, value = f.value }).ToArray()
            };
            assets[Huntress + name + ".asset"] = config;
            configs[type] = config;
            config.Apply(null, true);
        }

        static SkillDef Skill(string name, string token, Type state, string machine, int stock)
        {
            return new SkillDef
            {
                name = name,
                skillName = name,
                skillNameToken = token + "_NAME",
                skillDescriptionToken = token + "_DESCRIPTION",
                activationState = new SerializableEntityStateType(state),
                activationStateMachineName = machine,
                baseMaxStock = stock,
                icon = Sprite.Create(BlueTexture(name + "Icon", 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f)
            };
        }

        /// <summary>
        /// Each family gets a single variant in this stub, whereas in the game Huntress's utility
        /// and special families each offer two skills; here the utility family offers only Phase
        /// Blink and the special family only Ballista.
        /// </summary>
        static SkillFamily Family(SkillDef skill)
        {
            return new SkillFamily { variants = new[] { new SkillFamily.Variant { skillDef = skill, unlockableName = "" } } };
        }

        // A GPU-only texture: its pixels can be read only through a render texture.
        static Texture2D BlueTexture(string name, int size)
        {
            var texture = new Texture2D(size, size) { name = name };
            texture.SetPixels32(Enumerable.Repeat((Color32)Blue, size * size).ToArray());
            texture.Apply(false, true);
            return texture;
        }

        static Material BlueMaterial(string name)
        {
            var material = new Material(particleShader) { name = name };
            material.SetColor("_TintColor", Blue);
            material.SetTexture("_MainTex", BlueTexture(name + "Tex", 4));
            var normal = new Texture2D(4, 4) { name = name + "Normal" };
            normal.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 255, 255), 16).ToArray());
            material.SetTexture("_NormalTex", normal);
            return material;
        }

        // A blue effect prefab; an orb effect links its impact effect.
        static GameObject Effect(string name, GameObject impact)
        {
            var effect = new GameObject(name) { asset = true };
            effect.AddComponent<EffectComponent>();
            if (impact) effect.AddComponent<OrbEffect>().endEffect = impact;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Blue, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            var particles = effect.AddComponent<ParticleSystem>();
            particles.startColor = new ParticleSystem.MinMaxGradient(Blue);
            particles.lifetimeEnabled = true;
            particles.lifetimeColor = new ParticleSystem.MinMaxGradient(gradient);
            effect.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { BlueMaterial("mat" + name) };
            effect.AddComponent<Light>().color = Blue;
            effects.Add(effect);
            return effect;
        }
    }
}

namespace RoR2.Orbs
{
    // On an orb's effect: the effect spawned where the orb lands.
    public class OrbEffect : MonoBehaviour
    {
        public GameObject endEffect;
    }
}
