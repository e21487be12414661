/*
 * Adds the Bouncing Strafe primary to the Huntress: a seeking-arrow state whose orb, after its
 * hit, sends a follow-up orb to the nearest other enemy, repeating under a bounce cap and a damage
 * falloff. StrafeModule.Init binds the config, copies the vanilla Strafe SkillDef with the new
 * state and a green icon, and appends it to the Huntress primary family. Init also registers the
 * skill with BHContent and makes green clones of the arrow and muzzle-flash effects.
 * FireEndlessArrow creates the first EndlessArrowOrb, each orb creates the next in OnArrival, and
 * all orbs of one shot share a set of enemies already hit. LanguagePatches writes the skill name
 * and a description built from the current config.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BouncingHuntress.Shared;
using EntityStates;
using EntityStates.Huntress.HuntressWeapon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using RoR2.Orbs;

namespace BouncingHuntress.Strafe
{
    // Vanilla seeking arrow whose orbs bounce on between enemies
    public class FireEndlessArrow : FireSeekingArrow
    {
        // Fallback tracking range when the huntress body has no HuntressTracker.
        // Used as the bounce radius.
        internal const float DefaultHuntressRange = 60f;

        /// <summary>
        /// These are the public instance fields FireSeekingArrow declares itself, read once and
        /// reused for every new state.
        /// </summary>
        private static readonly FieldInfo[] tunedFields = typeof(FireSeekingArrow).GetFields(
            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);

        public FireEndlessArrow()
        {
            var source = new FireSeekingArrow();
            // Copies those fields from a freshly constructed FireSeekingArrow, so this state
            // starts with whatever values that instance holds.
            foreach (var field in tunedFields) field.SetValue(this, field.GetValue(source));
            // The green flash replaces the copied one only when its clone could be made.
            if (StrafeModule.GreenMuzzleFlash)
                muzzleflashEffectPrefab = StrafeModule.GreenMuzzleFlash;
        }

        protected override GenericDamageOrb CreateArrowOrb()
        {
            // The bounce radius follows the Huntress's targeting range, falling back to 60 m when
            // there is no tracker. Each shot gets a new hit set that all of its bounces share.
            var tracker = gameObject ? gameObject.GetComponent<HuntressTracker>() : null;
            return new EndlessArrowOrb
            {
                bounceRange = tracker ? tracker.maxTrackingDistance : DefaultHuntressRange,
                hitThisRound = new HashSet<HealthComponent>()
            };
        }
    }

    public class EndlessArrowOrb : HuntressArrowOrb
    {
        /// <summary>
        /// One search object shared by all orbs; FindNextTarget sets each filter it relies on
        /// before every search.
        /// </summary>
        private static readonly BullseyeSearch search = new BullseyeSearch();
        private const float MinBounceTime = 0.1f;

        public float bounceRange = FireEndlessArrow.DefaultHuntressRange;
        public HashSet<HealthComponent> hitThisRound;
        /// <summary>
        /// Counts bounces already made: 0 on the first orb, one more on each follow-up.
        /// </summary>
        public int bounceCount;
        /// <summary>
        /// The first hit's damage and proc coefficient are copied into every later orb, so falloff
        /// is always measured from them.
        /// </summary>
        public float originalDamage;
        public float originalProcCoefficient;

        protected override GameObject GetOrbEffect()
        {
            return StrafeModule.GreenArrowOrb ? StrafeModule.GreenArrowOrb : base.GetOrbEffect();
        }

        public override void Begin()
        {
            // base.Begin sets the duration from the distance. The minimum applies only to bounces,
            // never to the first orb.
            base.Begin();
            // Bounces only fly a few metres, so give them a minimum flight time
            if (bounceCount > 0 && duration < MinBounceTime)
                duration = MinBounceTime;
        }

        public override void OnArrival()
        {
            // The base class applies this orb's hit first; a bounce is considered only afterwards.
            base.OnArrival();
            if (!target) return;

            int cap = StrafeModule.BouncesPerShot.Value;
            // With cap 3, orbs with bounceCount 0, 1 and 2 spawn a follow-up, giving three bounces
            // and four hits. A cap of 0 skips this check.
            if (cap > 0 && bounceCount >= cap) return;

            if (bounceCount == 0)
            {
                // Damage and proc at every bounce are derived from the first hit, not the previous one.
                originalDamage = damageValue;
                originalProcCoefficient = procCoefficient;
            }

            // Every bounce loses the same fraction of the first hit's damage — 0.25 makes an
            // arrow deal 100% / 75% / 50% / 25% of its original damage over its four hits.
            float multiplier = 1f - Mathf.Max(0f, StrafeModule.FalloffPerBounce.Value) * (bounceCount + 1);
            // The multiplier is for the next orb. With falloff 0.25, count 0 sends 0.75 and count
            // 2 sends 0.25, while count 3 gets 0 and stops, so there are at most three bounces
            // even with cap 0. A falloff at or below 0 gives 1, and bouncing continues until the
            // cap is reached or no target is left.
            if (multiplier <= 0.001f) return;

            var currentHealth = target.healthComponent;
            // The next orb starts from the position of the enemy just hit.
            var origin = target.transform.position;

            // An orb that arrives without a hit set gets an empty one here.
            if (hitThisRound == null) hitThisRound = new HashSet<HealthComponent>();
            if (currentHealth) hitThisRound.Add(currentHealth);

            var nextTarget = FindNextTarget(origin, currentHealth);
            if (!nextTarget)
            {
                // Everything nearby has taken a hit this round — allow repeats from here
                hitThisRound.Clear();
                if (currentHealth) hitThisRound.Add(currentHealth);
                // The second search excludes only the enemy just hit, so a lone enemy next to it
                // can be picked again.
                nextTarget = FindNextTarget(origin, currentHealth);
            }
            if (!nextTarget) return;

            // With base proc 1 and BounceProcMultiplier 0.5, every bounce gets 0.5 whatever its
            // count. Crit, team, damage type and proc chain carry over unchanged, and the shared
            // hit set is passed on.
            var nextOrb = new EndlessArrowOrb
            {
                damageValue = originalDamage * multiplier,
                isCrit = isCrit,
                attacker = attacker,
                teamIndex = teamIndex,
                procCoefficient = originalProcCoefficient * Mathf.Max(0f, StrafeModule.BounceProcMultiplier.Value),
                originalDamage = originalDamage,
                originalProcCoefficient = originalProcCoefficient,
                procChainMask = procChainMask,
                damageColorIndex = damageColorIndex,
                damageType = damageType,
                scale = scale,
                bounceRange = bounceRange,
                hitThisRound = hitThisRound,
                bounceCount = bounceCount + 1,
                origin = origin,
                target = nextTarget
            };
            // The orb manager runs the new orb, and its OnArrival repeats this step.
            OrbManager.instance.AddOrb(nextOrb);
        }

        private HurtBox FindNextTarget(Vector3 from, HealthComponent current)
        {
            // Starts from all teams but neutral, minus the orb's own team, so only other teams are
            // candidates.
            var mask = TeamMask.allButNeutral;
            mask.RemoveTeam(teamIndex); // never pick allies

            search.searchOrigin = from;
            search.searchDirection = Vector3.zero;
            search.teamMaskFilter = mask;
            // Line of sight isn't checked, so bounces can pass through walls; distinct-entity
            // filtering keeps one hurtbox per body.
            search.filterByLoS = false;
            search.filterByDistinctEntity = true;
            // Results come nearest first, so the loop returns the closest eligible enemy within
            // bounceRange.
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.maxDistanceFilter = bounceRange;
            search.RefreshCandidates();

            foreach (var hurtBox in search.GetResults())
            {
                var health = hurtBox ? hurtBox.healthComponent : null;
                // Skips hurtboxes whose body is gone or already dead.
                if (!health || !health.alive) continue;
                if (health == current) continue; // don't ping back to the one just hit
                if (hitThisRound.Contains(health)) continue; // already hit this round
                return hurtBox;
            }
            return null;
        }
    }

    internal static class StrafeModule
    {
        private const string Section = "Bouncing Strafe";
        public const string NameToken = "HUNTRESS_PRIMARY_ENDLESSSTRAFE_NAME";
        public const string DescriptionToken = "HUNTRESS_PRIMARY_ENDLESSSTRAFE_DESCRIPTION";

        // Content keys of the vanilla addressables we reuse
        private const string VanillaStrafeKey = "RoR2/Base/Huntress/HuntressBodyFireSeekingArrow.asset";
        private const string FireSeekingArrowConfigKey = "RoR2/Base/Huntress/EntityStates.Huntress.HuntressWeapon.FireSeekingArrow.asset";
        private const string PrimaryFamilyKey = "RoR2/Base/Huntress/HuntressBodyPrimaryFamily.asset";

        internal static ManualLogSource Log;

        /// <summary>
        /// These values are read at each arrival, so a changed value affects arrows already in
        /// flight.
        /// </summary>
        internal static ConfigEntry<int> BouncesPerShot;
        internal static ConfigEntry<float> FalloffPerBounce;
        internal static ConfigEntry<float> BounceProcMultiplier;

        internal static SkillDef EndlessStrafeSkillDef;
        internal static GameObject GreenArrowOrb, GreenMuzzleFlash;

        /// <summary>
        /// Config is bound first because the description reads it, and the skill and state are
        /// added to BHContent before the content pack loads.
        /// </summary>
        internal static void Init(ConfigFile Config, ManualLogSource logger)
        {
            Log = logger;

            // Diminishing bounces: each one loses a fixed fraction of the first hit's damage.
            FalloffPerBounce = Config.Bind(Section, "FalloffPerBounce", 0.25f,
                "Each bounce loses this fraction of the arrow's original damage. 0.25 = 100% / 75% / 50% / 25%. 0 = no falloff. An arrow stops bouncing once its damage would reach 0.");
            BounceProcMultiplier = Config.Bind(Section, "BounceProcMultiplier", 0.5f,
                "Proc coefficient of bounces, relative to the first hit (0.5 = half as likely to trigger on-hit items). 1 = same as the first hit.");
            BouncesPerShot = Config.Bind(Section, "BouncesPerShot", 3,
                       "How many times each arrow bounces after its first hit. 0 = unlimited.\nOnly the host's setting matters in multiplayer.");

            // CreateSkill leaves EndlessStrafeSkillDef null when the vanilla assets fail to load;
            // only the state type is registered then.
            CreateSkill();
            if (EndlessStrafeSkillDef) BHContent.SkillDefs.Add(EndlessStrafeSkillDef);
            BHContent.StateTypes.Add(typeof(FireEndlessArrow));

            // Green clones for the shot's visual effects
            GreenArrowOrb = GreenFx.CloneEffect(GreenFx.LoadLegacy("Prefabs/Effects/OrbEffects/ArrowOrbEffect"));
            GreenMuzzleFlash = GreenFx.CloneEffect(
                GreenFx.FromStateConfig<GameObject>(FireSeekingArrowConfigKey, "muzzleflashEffectPrefab"));
            Log.LogInfo("Green visuals: arrow " + (GreenArrowOrb ? "ok" : "missing")
                + ", flash " + (GreenMuzzleFlash ? "ok" : "missing") + ".");

            // Writes the strings into whichever language is already loaded; the postfix covers
            // later loads.
            LanguagePatches.ApplyToLoaded();
            Log.LogInfo("Bouncing Strafe loaded (" + BouncesPerShot.Value + " bounces per shot).");
        }

        private static void CreateSkill()
        {
            // Both assets load synchronously, and a missing one aborts before the family is
            // touched.
            var vanilla = Addressables.LoadAssetAsync<SkillDef>(VanillaStrafeKey).WaitForCompletion();
            var family = Addressables.LoadAssetAsync<SkillFamily>(PrimaryFamilyKey).WaitForCompletion();
            if (!vanilla || !family)
            {
                Log.LogError("Could not load the vanilla Strafe skill or Huntress primary family. The game's asset paths may have changed.");
                return;
            }

            // Copy of the vanilla skill — only the names, entity state and icon are swapped.
            var skillDef = UnityEngine.Object.Instantiate(vanilla);
            skillDef.name = "HuntressBodyEndlessStrafe";
            skillDef.skillName = "EndlessStrafe";
            skillDef.skillNameToken = NameToken;
            skillDef.skillDescriptionToken = DescriptionToken;
            skillDef.activationState = new SerializableEntityStateType(typeof(FireEndlessArrow));
            skillDef.icon = GreenFx.GreenIcon(vanilla.icon);
            EndlessStrafeSkillDef = skillDef;

            // The array grows by one and the new skill goes last, so the existing variants keep
            // their indices.
            int index = family.variants.Length;
            Array.Resize(ref family.variants, index + 1);
            family.variants[index] = new SkillFamily.Variant
            {
                skillDef = skillDef,
                unlockableName = "",
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
            };
        }
    }

    internal static class LanguagePatches
    {
        private static string Description()
        {
            // The description is rebuilt from config each time it is applied. Cap 1 gives "bounces
            // up to 1 time", a positive falloff adds the diminishing-damage clause, and cap 0
            // reads "bounces endlessly between enemies".
            int cap = StrafeModule.BouncesPerShot.Value;
            string bounce = cap > 0
                ? "bounces up to <style=cIsUtility>" + cap + "</style> " + (cap == 1 ? "time" : "times")
                  + (StrafeModule.FalloffPerBounce.Value > 0f ? " with <style=cIsDamage>diminishing damage</style>" : "")
                : "bounces <style=cIsUtility>endlessly</style> between enemies";
            return "<style=cIsUtility>Agile</style>. Quickly fire a seeking arrow for <style=cIsDamage>150% damage</style> that " + bounce + ".";
        }

        static void Apply(Language language)
        {
            if (language == null) return;
            language.SetStringByToken(StrafeModule.NameToken, "Bouncing Strafe");
            language.SetStringByToken(StrafeModule.DescriptionToken, Description());
        }

        internal static void ApplyToLoaded()
        {
            // Exceptions are ignored because no language may be loaded yet when Init runs; the
            // postfix then applies the strings.
            try { Apply(Language.currentLanguage); } catch { }
        }

        [HarmonyPatch(typeof(Language), "LoadStrings")]
        [HarmonyPostfix]
        static void LoadStrings_Postfix(Language __instance)
        {
            // Runs after every LoadStrings, so a language switch or reload gets the strings again.
            Apply(__instance);
        }
    }
}
