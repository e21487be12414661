/*
 * Adds a second Ballista to Huntress's special skill family. It clones the stock special and shot
 * SkillDefs, points them at the chain states and appends the special as a new variant. Init binds
 * the config first, because CreateFinaleEffect and the description text read it. It then registers
 * the skill defs only when both clones exist, registers the three states, and builds the green
 * effect prefabs. The static fields are shared state that the chain states and ChainRunner read. A
 * Harmony postfix rewrites the name and description on every language load, so the text follows
 * MaxBounces and FinaleDamageFraction.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BouncingHuntress.Shared;
using EntityStates;
using EntityStates.Huntress;
using EntityStates.Huntress.Weapon;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BouncingHuntress.ChainBallista
{
    /// <summary>
    /// A second Ballista mode: when the final shot of its volley kills, it jumps to the nearest enemy, and keeps
    /// jumping while the jumps kill, up to MaxBounces times. The last jump detonates a green blast instead.
    ///
    /// Flow: BeginChainSnipe -> AimChainSnipe -> FireChainSnipe. The final shot remembers what it hit, and a
    /// ChainRunner (a MonoBehaviour on the Huntress body) runs the jumps. Each jump is a single bullet ray.
    /// </summary>
    internal static class ChainBallistaModule
    {
        /// <summary>
        /// Both tokens are set on the cloned special in CreateSkills and filled with text by
        /// LanguagePatches.Apply.
        /// </summary>
        public const string NameToken = "HUNTRESS_SPECIAL_CHAINBALLISTA_NAME";
        public const string DescriptionToken = "HUNTRESS_SPECIAL_CHAINBALLISTA_DESCRIPTION";
        const string Section = "Chain Ballista";
        // Candidate keys for Ballista's shot skill.
        static readonly string[] SnipeShotKeys =
        {
            "RoR2/Base/Huntress/FireArrowSnipe.asset",
            "RoR2/Base/Huntress/AimArrowSnipe.asset",
            "RoR2/Base/Huntress/Skills.Huntress.Snipe.asset",
        };
        const string SpecialFamilyKey = "RoR2/Base/Huntress/HuntressBodySpecialFamily.asset";

        /// <summary>
        /// Assigned first in Init. ChainRunner.Detonate also logs through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Read both when a chain starts and when the description is built. ChainRunner clamps it
        /// to at least 1, so 0 still allows one bounce, which is also the detonating one.
        /// </summary>
        internal static ConfigEntry<int> MaxBounces;
        internal static ConfigEntry<float> FinaleRadius;
        internal static ConfigEntry<float> FinaleDamageFraction;
        internal static ConfigEntry<float> BounceDelay;

        internal static ConfigEntry<string> VisualEffectKey;
        internal static ConfigEntry<float> VisualScale;

        /// <summary>
        /// After CreateSkills, either both of these are set or both are null. If the special can't
        /// be found, ChainShotSkillDef is cleared again.
        /// </summary>
        internal static SkillDef ChainBallistaSkillDef;
        internal static SkillDef ChainShotSkillDef;

        /// <summary>
        /// The finale detonation, cloned from a stock effect and recolored green.
        /// </summary>
        internal static GameObject FinaleEffectPrefab;

        // Green visuals, made with GreenFx.
        const string FireArrowSnipeConfigKey = "RoR2/Base/Huntress/EntityStates.Huntress.Weapon.FireArrowSnipe.asset";
        internal static GameObject GreenTracer;
        internal static GameObject GreenHitEffect;
        internal static GameObject GreenMuzzleFlash;
        internal static GameObject GreenLeapFlash;

        internal static void Init(ConfigFile Config, ManualLogSource logger)
        {
            Log = logger;

            // These entries must be bound before CreateFinaleEffect and
            // LanguagePatches.ApplyToLoaded, which read their values.
            MaxBounces = Config.Bind(Section, "MaxBounces", 6,
                "Most bounces a killing final shot can make. The big blast only happens if the chain reaches this many.");
            FinaleRadius = Config.Bind(Section, "FinaleRadius", 12f,
                "Radius (meters) of the green blast after the last bounce.");
            FinaleDamageFraction = Config.Bind(Section, "FinaleDamageFraction", 0.5f,
                "Blast damage as a fraction of one Ballista shot (0.5 = half).");
            BounceDelay = Config.Bind(Section, "BounceDelay", 0.15f,
                "Seconds between bounces, so you can see the chain travel.");
            VisualEffectKey = Config.Bind(Section, "EffectAsset", "RoR2/Base/Captain/CaptainTazerNova.prefab",
                "Game effect used for the blast (an Addressables key); it's recolored green. Leave empty for no visual.");
            VisualScale = Config.Bind(Section, "SizeMultiplier", 1f,
                "Multiplies the blast visual's size. 1 = drawn at the damage radius.");

            CreateSkills();
            // States are registered either way, but the skill defs are added only when both clones
            // were built.
            if (ChainBallistaSkillDef && ChainShotSkillDef)
            {
                BHContent.SkillDefs.Add(ChainBallistaSkillDef);
                BHContent.SkillDefs.Add(ChainShotSkillDef);
            }
            BHContent.StateTypes.Add(typeof(BeginChainSnipe));
            BHContent.StateTypes.Add(typeof(AimChainSnipe));
            BHContent.StateTypes.Add(typeof(FireChainSnipe));
            CreateFinaleEffect();

            // Any of these may end up null. FireChainSnipe's constructor and BeginChainSnipe keep
            // the stock prefab for any green one that is missing, and the log line below reports
            // which ones are missing.
            GreenTracer = GreenFx.CloneEffect(GreenFx.FromStateConfig<GameObject>(FireArrowSnipeConfigKey, "tracerEffectPrefab"));
            GreenHitEffect = GreenFx.CloneEffect(GreenFx.FromStateConfig<GameObject>(FireArrowSnipeConfigKey, "hitEffectPrefab"));
            GreenMuzzleFlash = GreenFx.CloneEffect(GreenFx.FromStateConfig<GameObject>(FireArrowSnipeConfigKey, "muzzleFlashPrefab"));
            // If Ballista's begin-state config yields null, the blink prefab is taken from the
            // barrage base state's config instead.
            GreenLeapFlash = GreenFx.CloneEffect(
                GreenFx.FromStateConfig<GameObject>("RoR2/Base/Huntress/EntityStates.Huntress.BeginArrowSnipe.asset", "blinkPrefab")
                ?? GreenFx.FromStateConfig<GameObject>("RoR2/Base/Huntress/EntityStates.Huntress.BaseBeginArrowBarrage.asset", "blinkPrefab"));
            Log.LogInfo($"Green visuals: bolt {(GreenTracer ? "ok" : "missing")}, hit {(GreenHitEffect ? "ok" : "missing")}, " +
                        $"flash {(GreenMuzzleFlash ? "ok" : "missing")}, leap {(GreenLeapFlash ? "ok" : "missing")}, " +
                        $"blast {(FinaleEffectPrefab ? "ok" : "missing")}.");

            // The postfix only fires on later loads, so the language that is already active is
            // patched here directly.
            LanguagePatches.ApplyToLoaded();

            Log.LogInfo("Chain Ballista loaded.");
        }

        /// <summary>Ballista's shot and special skills, retextured green and re-described.</summary>
        static void CreateSkills()
        {
            SkillDef snipeShot = null;
            // Keys are tried in order. The first one that loads and whose activation state is
            // FireArrowSnipe wins, and a key that throws while loading is skipped.
            foreach (string key in SnipeShotKeys)
            {
                SkillDef candidate = null;
                try { candidate = Addressables.LoadAssetAsync<SkillDef>(key).WaitForCompletion(); }
                catch { continue; }
                if (candidate && candidate.activationState.stateType == typeof(FireArrowSnipe))
                {
                    snipeShot = candidate;
                    break;
                }
            }
            if (!snipeShot)
            {
                Log.LogError("Could not find Ballista's shot skill; Chain Ballista won't be added.");
                return;
            }

            // The shot skill AimChainSnipe puts on the primary slot, so each shot runs FireChainSnipe.
            SkillDef chainShot = UnityEngine.Object.Instantiate(snipeShot);
            chainShot.name = "HuntressBodyChainBallistaShot";
            chainShot.skillName = "ChainBallistaShot";
            chainShot.activationState = new SerializableEntityStateType(typeof(FireChainSnipe));
            chainShot.icon = GreenFx.GreenIcon(snipeShot.icon);
            ChainShotSkillDef = chainShot;

            // family is checked only before the variant search. If it is null, snipeSpecial stays
            // null and the method returns before family.variants is touched again.
            SkillFamily family = Addressables.LoadAssetAsync<SkillFamily>(SpecialFamilyKey).WaitForCompletion();
            SkillDef snipeSpecial = null;
            if (family)
            {
                // The stock Ballista is found by its activation state rather than by name.
                foreach (SkillFamily.Variant variant in family.variants)
                {
                    if (variant.skillDef &&
                        variant.skillDef.activationState.stateType == typeof(BeginArrowSnipe))
                    {
                        snipeSpecial = variant.skillDef;
                        break;
                    }
                }
            }
            if (!snipeSpecial)
            {
                Log.LogError("Could not find Ballista in Huntress's special skills; Chain Ballista won't be added.");
                // Cleared so the both-present check in Init fails and neither skill is registered.
                ChainShotSkillDef = null;
                return;
            }

            SkillDef cloned = UnityEngine.Object.Instantiate(snipeSpecial);
            cloned.name = "HuntressBodyChainBallista";
            cloned.skillName = "ChainBallista";
            cloned.skillNameToken = NameToken;
            cloned.skillDescriptionToken = DescriptionToken;
            cloned.activationState = new SerializableEntityStateType(typeof(BeginChainSnipe));
            cloned.icon = GreenFx.GreenIcon(snipeSpecial.icon);
            ChainBallistaSkillDef = cloned;

            // The array grows by one and the new variant goes in the old length's slot. For
            // example, three variants become four, with Chain Ballista at index 3.
            int index = family.variants.Length;
            Array.Resize(ref family.variants, index + 1);
            family.variants[index] = new SkillFamily.Variant
            {
                skillDef = cloned,
                unlockableName = "",
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(cloned.skillNameToken, false, null)
            };
        }

        /// <summary>The blast visual, recolored green via GreenFx.</summary>
        static void CreateFinaleEffect()
        {
            string key = VisualEffectKey.Value;
            // An empty key leaves FinaleEffectPrefab null, and Detonate then spawns no visual.
            if (string.IsNullOrEmpty(key)) return;

            GameObject source = null;
            try { source = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion(); }
            catch (Exception e) { Log.LogWarning($"Blast visual '{key}' failed to load: {e.Message}"); }
            if (!source) return;

            GameObject clone = GreenFx.CloneEffect(source);
            EffectComponent effectComponent = clone ? clone.GetComponent<EffectComponent>() : null;
            // A clone without an EffectComponent is dropped, since EffectManager needs one to
            // spawn and scale it.
            if (!effectComponent) return;

            // With applyScale, the EffectData.scale that Detonate passes (radius × SizeMultiplier)
            // sets the drawn size. For example, 12 × 1 draws the effect at 12.
            effectComponent.applyScale = true;
            FinaleEffectPrefab = clone;
        }

        /// <summary>
        /// Copies, by reflection, every public instance field declared directly on each listed type
        /// from template to target. The state constructors use this to give a subclass instance the
        /// stock tuning values. DeclaredOnly means an inherited field is copied only if its
        /// declaring type is in the list, and static fields are never touched.
        /// </summary>
        internal static void CopyTuning(object target, object template, params Type[] declaringTypes)
        {
            foreach (Type declaringType in declaringTypes)
            {
                foreach (System.Reflection.FieldInfo field in declaringType.GetFields(
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, field.GetValue(template));
                }
            }
        }
    }

    /// <summary>Injects the description and names whenever the game loads language strings.</summary>
    internal static class LanguagePatches
    {
        /// <summary>
        /// Runs after each LoadStrings, so a language switch or reload gets the text again with the
        /// current config values.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Language), "LoadStrings")]
        [HarmonyPostfix]
        static void LoadStrings_Postfix(RoR2.Language __instance) => Apply(__instance);

        static void Apply(RoR2.Language language)
        {
            if (language == null) return;
            int maxBounces = ChainBallistaModule.MaxBounces.Value;
            // 900 is the per-bolt percent in the text. For example, a fraction of 0.5 gives 450,
            // and 0.333 gives 300 after rounding.
            int blastDamagePercent = Mathf.RoundToInt(900f * ChainBallistaModule.FinaleDamageFraction.Value);
            language.SetStringByToken(ChainBallistaModule.NameToken, "Chain Ballista");
            language.SetStringByToken(ChainBallistaModule.DescriptionToken,
                "<style=cIsUtility>Teleport</style> backwards into the sky. Fire up to <style=cIsDamage>3</style> energy " +
                "bolts, dealing <style=cIsDamage>3x900% damage</style>. If the last bolt <style=cIsHealth>kills</style>, " +
                "it jumps to the nearest enemy for <style=cIsDamage>900% damage</style>, and keeps jumping while it kills, " +
                $"up to <style=cIsUtility>{maxBounces}</style> times. The {Ordinal(maxBounces)} jump detonates for " +
                $"<style=cIsDamage>{blastDamagePercent}% damage</style> in a large area.");
        }

        static string Ordinal(int n)
        {
            // 11, 12 and 13 take "th" despite their last digit. For example, 12 gives "12th", 112
            // gives "112th", 22 gives "22nd" and 6 gives "6th".
            if (n % 100 >= 11 && n % 100 <= 13) return n + "th";
            return (n % 10) switch { 1 => n + "st", 2 => n + "nd", 3 => n + "rd", _ => n + "th" };
        }

        /// <summary>Applies the text to the language that is already loaded.</summary>
        internal static void ApplyToLoaded()
        {
            // Exceptions are swallowed so that Init still reaches its final log line if no
            // language is available yet.
            try { Apply(RoR2.Language.currentLanguage); }
            catch { }
        }
    }
}
