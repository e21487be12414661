/*
 * Adds an Endless Glaive variant to Huntress's secondary skill family. Init binds the config,
 * clones the vanilla Laser Glaive SkillDef onto a ThrowEndlessGlaive state, builds green copies of
 * the glaive's effects and pushes the skill's text into the loaded language. At throw time
 * ThrowEndlessGlaive swaps in the green charge effect, and the Harmony patches raise ThrowGlaive's
 * static bounce count to int.MaxValue for that single FireOrbGlaive call, which marks the
 * resulting orb as endless. Every later target pick by that orb passes through the PickNextTarget
 * postfix, which caps damage growth, skips dead bodies and, in KeepBouncing mode, starts new
 * rounds. Static flags scope each swap to one call, and finally blocks or finalizers restore them.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using BouncingHuntress.Shared;
using EntityStates;
using EntityStates.Huntress.HuntressWeapon;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;


namespace BouncingHuntress.Glaive
{
    /// <summary>
    /// Holds the config entries, the cloned SkillDef and the green effect prefabs that
    /// ThrowEndlessGlaive and GlaivePatches read; Init sets all of them once.
    /// </summary>
    internal static class GlaiveModule
    {
        private const string Section = "Endless Glaive";

        /// <summary>
        /// Localization tokens the cloned SkillDef points at; ApplyLanguage fills them with the
        /// skill's name and description.
        /// </summary>
        public const string NameToken = "HUNTRESS_SECONDARY_ENDLESSGLAIVE_NAME";
        public const string DescriptionToken = "HUNTRESS_SECONDARY_ENDLESSGLAIVE_DESCRIPTION";

        /// <summary>
        /// Addressables key of the vanilla Laser Glaive SkillDef that CreateSkill clones.
        /// </summary>
        private const string VanillaGlaiveKey = "RoR2/Base/Huntress/HuntressBodyGlaive.asset";

        // The Huntress secondary family asset.
        private const string SecondaryFamilyKey = "RoR2/Base/Huntress/HuntressBodySecondaryFamily.asset";

        internal static ManualLogSource Log;

        /// <summary>
        /// Both entries are read on every target pick and every time Description builds the text,
        /// so a changed value applies to orbs already in flight.
        /// </summary>
        internal static ConfigEntry<BounceMode> Mode;
        internal static ConfigEntry<int> GrowthStopsAfterBounce;

        /// <summary>
        /// Stays null when CreateSkill cannot load the vanilla assets, and Init then leaves it out
        /// of BHContent.
        /// </summary>
        internal static SkillDef EndlessGlaiveSkillDef;

        // Recolored copies of the glaive's visuals.
        internal static GameObject GreenGlaiveOrb;
        internal static GameObject GreenChargeEffect;
        internal static GameObject GreenMuzzleFlash;
        /// <summary>
        /// Key of ThrowGlaive's entity state config; the charge and muzzle flash prefabs are read
        /// from it by field name.
        /// </summary>
        private const string ThrowGlaiveConfigKey =
            "RoR2/Base/Huntress/EntityStates.Huntress.HuntressWeapon.ThrowGlaive.asset";

        // ---------------------------------------------------------------------------
        // Init
        // ---------------------------------------------------------------------------
        internal static void Init(ConfigFile Config, ManualLogSource logger)
        {
            // Set first because CreateSkill and CreateGreenVisuals log through it.
            Log = logger;

            Mode = Config.Bind(Section, "BounceMode", BounceMode.KeepBouncing,
                "KeepBouncing: the glaive hits every enemy in range, then starts another round, and only stops when there is no other living enemy within bounce range.\n" +
                "OncePerEnemy: like vanilla (never hits the same enemy twice), but with no limit on the number of bounces.\n" +
                "Only the host's setting matters in multiplayer.");

            // Each bounce multiplies the orb's damage, so without a cap an endless glaive keeps
            // growing. 6 is the vanilla last bounce, around 443%. 0 removes the cap.
            GrowthStopsAfterBounce = Config.Bind(Section, "GrowthStopsAfterBounce", 6,
                "The +10% damage per bounce stops after this many bounces (6 = vanilla Laser Glaive's last bounce, ~443%). " +
                "Every bounce after that hits for the same damage. 0 = no limit (damage keeps growing forever).");

            // CreateSkill returns early on missing assets, so the SkillDef is registered only when
            // it exists, while the state type is registered regardless.
            CreateSkill();
            if (EndlessGlaiveSkillDef) BHContent.SkillDefs.Add(EndlessGlaiveSkillDef);
            BHContent.StateTypes.Add(typeof(ThrowEndlessGlaive));
            CreateGreenVisuals();
            // Must follow the Config.Bind calls because Description reads both entries.
            GlaivePatches.ApplyLanguageToLoaded();
            Log.LogInfo("Endless Glaive loaded. Mode = " + Mode.Value);
        }

        private static void CreateGreenVisuals()
        {
            // Each clone may come back null when its source isn't found; the patches check each
            // prefab before swapping it in, so a missing one leaves the vanilla visual.
            GreenGlaiveOrb = GreenFx.CloneEffect(
                GreenFx.LoadLegacy("Prefabs/Effects/OrbEffects/HuntressGlaiveOrbEffect"));
            GreenChargeEffect = GreenFx.CloneEffect(
                GreenFx.FromStateConfig<GameObject>(ThrowGlaiveConfigKey, "chargePrefab"));
            GreenMuzzleFlash = GreenFx.CloneEffect(
                GreenFx.FromStateConfig<GameObject>(ThrowGlaiveConfigKey, "muzzleFlashPrefab"));
            Log.LogInfo("Green visuals: glaive " + (GreenGlaiveOrb ? "ok" : "missing")
                + ", charge " + (GreenChargeEffect ? "ok" : "missing")
                + ", flash " + (GreenMuzzleFlash ? "ok" : "missing") + ".");
        }

        // ---------------------------------------------------------------------------
        // SkillDef: clone the vanilla Laser Glaive and repoint it at our state. Cooldown, stock and
        // the rest are inherited; the icon is a green copy.
        // ---------------------------------------------------------------------------
        private static void CreateSkill()
        {
            // WaitForCompletion blocks until the asset is loaded, so the clone below is built
            // synchronously during Init.
            AsyncOperationHandle<SkillDef> glaiveHandle =
                Addressables.LoadAssetAsync<SkillDef>(VanillaGlaiveKey);
            SkillDef glaive = glaiveHandle.WaitForCompletion();

            AsyncOperationHandle<SkillFamily> familyHandle =
                Addressables.LoadAssetAsync<SkillFamily>(SecondaryFamilyKey);
            SkillFamily family = familyHandle.WaitForCompletion();

            if (!glaive || !family)
            {
                Log.LogError("Could not load the vanilla Laser Glaive skill or Huntress secondary family. The game's asset paths may have changed.");
                return;
            }

            // Instantiate copies the vanilla SkillDef, so cooldown, stock and the rest carry over
            // while the vanilla asset stays untouched; only the fields set below differ.
            SkillDef clone = UnityEngine.Object.Instantiate(glaive);
            clone.name = "HuntressBodyEndlessGlaive";
            clone.skillName = "EndlessGlaive";
            clone.skillNameToken = NameToken;
            clone.skillDescriptionToken = DescriptionToken;
            clone.activationState = new SerializableEntityStateType(typeof(ThrowEndlessGlaive));
            clone.icon = GreenFx.GreenIcon(glaive.icon);

            EndlessGlaiveSkillDef = clone;

            // Grow the family in place.
            int old = family.variants.Length;
            // Array.Resize allocates a longer array and writes it back through ref into the
            // family's field. For example, with 2 existing variants the new one lands at index 2.
            Array.Resize(ref family.variants, old + 1);
            // No unlockable is attached to the variant, and its viewable node is keyed by the name
            // token.
            family.variants[old] = new SkillFamily.Variant
            {
                skillDef = clone,
                unlockableName = "",
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(clone.skillNameToken, false, null)
            };
        }
    }

    // ---------------------------------------------------------------------------
    // Laser Glaive with a green charge effect. The FireOrbGlaive patches recognize this type and
    // raise the bounce count for its throw only.
    // ---------------------------------------------------------------------------
    public class ThrowEndlessGlaive : ThrowGlaive
    {
        /// <summary>
        /// chargePrefab is a static shared by every ThrowGlaive, so it is replaced only while
        /// base.OnEnter spawns the charge effect. The finally block restores it even if
        /// base.OnEnter throws, so a plain Laser Glaive keeps the vanilla effect.
        /// </summary>
        public override void OnEnter()
        {
            GameObject oldCharge = ThrowGlaive.chargePrefab;
            if (GlaiveModule.GreenChargeEffect) ThrowGlaive.chargePrefab = GlaiveModule.GreenChargeEffect;
            try { base.OnEnter(); }
            finally { ThrowGlaive.chargePrefab = oldCharge; }
        }
    }

    // ---------------------------------------------------------------------------
    // Patches: bounce count, endless targeting, green orb and the skill's text.
    // ---------------------------------------------------------------------------
    internal static class GlaivePatches
    {
        // Endless orbs start with int.MaxValue bounces; anything above the threshold is one of ours.
        private const int EndlessBounceCount = int.MaxValue;
        /// <summary>
        /// Half of int.MaxValue, rounded down. An endless orb stays above it for over a billion
        /// bounces.
        /// </summary>
        private const int EndlessThreshold = 1073741823;
        /// <summary>
        /// Ceiling for the orb's damageValue. A float overflows to infinity near 3.4e38, and
        /// repeated growth would eventually reach that without this cap.
        /// </summary>
        private const float MaxDamage = 1e30f;
        /// <summary>
        /// Bounds PickLivingTarget's loop, so a single pick does at most 512 extra target searches.
        /// </summary>
        private const int MaxPicksPerSearch = 512;

        // ---- bounce count, scoped to the one throw ---------------------------------------------------

        private static bool swappedBounceCount;
        /// <summary>
        /// These hold the vanilla values that the prefix saves and the finalizer restores.
        /// swappedBounceCount tells the finalizer whether a swap happened.
        /// </summary>
        private static int savedBounceCount;
        private static GameObject savedMuzzleFlash;

        /// <summary>
        /// Acts only for ThrowEndlessGlaive. For that one call it raises the static bounce count so
        /// the orb being fired starts endless, and it swaps in the green muzzle flash.
        /// </summary>
        [HarmonyPatch(typeof(ThrowGlaive), "FireOrbGlaive")]
        [HarmonyPrefix]
        private static void FireOrbGlaive_Prefix(ThrowGlaive __instance)
        {
            if (!(__instance is ThrowEndlessGlaive)) return;
            savedBounceCount = ThrowGlaive.maxBounceCount;
            ThrowGlaive.maxBounceCount = EndlessBounceCount;
            savedMuzzleFlash = ThrowGlaive.muzzleFlashPrefab;
            if (GlaiveModule.GreenMuzzleFlash)
                ThrowGlaive.muzzleFlashPrefab = GlaiveModule.GreenMuzzleFlash;
            swappedBounceCount = true;

            // loggedFirstThrow is never reset, so this message is logged once per process.
            if (!loggedFirstThrow)
            {
                loggedFirstThrow = true;
                GlaiveModule.Log.LogInfo("First Endless Glaive thrown (vanilla bounce count is " + savedBounceCount + ").");
            }
        }

        /// <summary>
        /// Harmony finalizers run whether or not FireOrbGlaive throws, so the statics are restored
        /// every time. Returning __exception unchanged lets any exception propagate as before. For
        /// vanilla throws the flag is false and nothing is touched.
        /// </summary>
        [HarmonyPatch(typeof(ThrowGlaive), "FireOrbGlaive")]
        [HarmonyFinalizer]
        private static Exception FireOrbGlaive_Finalizer(Exception __exception)
        {
            if (swappedBounceCount)
            {
                ThrowGlaive.maxBounceCount = savedBounceCount;
                ThrowGlaive.muzzleFlashPrefab = savedMuzzleFlash;
                swappedBounceCount = false;
            }
            return __exception;
        }

        // An orb is endless when it is a Huntress glaive with more bounces left than any vanilla throw.
        private static bool IsEndless(LightningOrb orb)
        {
            // The lightningType check is needed because lightning orbs of other types share this
            // class and could also carry a large bounce count.
            return orb.lightningType == LightningOrb.LightningType.HuntressGlaive
                && orb.bouncesRemaining > EndlessThreshold;
        }

        private static bool IsAlive(HurtBox hurtBox)
        {
            // Unity's overloaded bool treats destroyed objects as false, so a despawned hurt box
            // or health component counts as dead.
            return hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive;
        }

        // Keeps picking until a living target turns up, giving up after MaxPicksPerSearch tries.
        private static HurtBox PickLivingTarget(LightningOrb orb, Vector3 position)
        {
            // Each PickNextTarget call here re-enters the postfix, but inOurPick is set by then,
            // so the call returns the unpatched result. A null result means nothing is left to
            // pick and ends the search at once.
            for (int i = 0; i < MaxPicksPerSearch; i++)
            {
                HurtBox hurtBox = orb.PickNextTarget(position);
                if (!hurtBox) return null;
                if (IsAlive(hurtBox)) return hurtBox;
            }
            // Returning null ends the chain.
            return null;
        }

        [HarmonyPatch(typeof(LightningOrb), nameof(LightningOrb.PickNextTarget))]
        [HarmonyPostfix]
        private static void PickNextTarget_Postfix(LightningOrb __instance, Vector3 position, ref HurtBox __result)
        {
            // inOurPick stops the nested PickNextTarget calls made by PickLivingTarget from
            // running this logic again.
            if (inOurPick || !IsEndless(__instance)) return;

            inOurPick = true;
            try
            {
                // Keep the orb's damage finite.
                if (__instance.damageValue > MaxDamage) __instance.damageValue = MaxDamage;

                int stopGrowingAfter = GlaiveModule.GrowthStopsAfterBounce.Value;
                // Counts the bounces done so far from the starting int.MaxValue. With the default
                // cap of 6, once bouncesRemaining is int.MaxValue - 6 this is 6, and the
                // per-bounce multiplier becomes 1, so damage stays at the value it has reached. A
                // cap of 0 skips this step, and growth continues up to MaxDamage.
                int bounceNumber = EndlessBounceCount - __instance.bouncesRemaining;
                if (stopGrowingAfter > 0 && bounceNumber >= stopGrowingAfter)
                {
                    __instance.damageCoefficientPerBounce = 1f;
                }

                // A dead body can still be chosen; in that case pick again for a living one.
                if (__result && !IsAlive(__result))
                {
                    // Runs only when vanilla picked a dead body; a null vanilla result is left for
                    // the KeepBouncing step below.
                    __result = PickLivingTarget(__instance, position);
                }

                // KeepBouncing: once every living target in range has been hit, forget who it already
                // hit (keeping the one it just hit) and start another round.
                if (!__result && GlaiveModule.Mode.Value == BounceMode.KeepBouncing && __instance.bouncedObjects != null)
                {
                    // Clearing bouncedObjects makes every enemy in range pickable again. The
                    // current target is re-added so the new round does not start with the enemy
                    // just hit. If that enemy is the only one alive in range, the pick returns
                    // null and the chain ends. In OncePerEnemy mode the list is never cleared, so
                    // the chain ends once every enemy in range has been hit.
                    __instance.bouncedObjects.Clear();
                    HurtBox current = __instance.target;
                    if (current && current.healthComponent) __instance.bouncedObjects.Add(current.healthComponent);

                    __result = PickLivingTarget(__instance, position);
                }
            }
            finally
            {
                // Cleared in finally so an exception inside the postfix can't leave the guard on
                // and disable the patch for later picks.
                inOurPick = false;
            }
        }

        // ---- the orb effect ----------------------------------------------------------------------

        private static bool beginningEndlessOrb;
        /// <summary>
        /// True only while the PickNextTarget postfix is running.
        /// </summary>
        private static bool inOurPick;
        private static bool loggedFirstThrow;

        [HarmonyPatch(typeof(LightningOrb), nameof(LightningOrb.Begin))]
        [HarmonyPrefix]
        private static void LightningOrbBegin_Prefix(LightningOrb __instance)
        {
            // Marks the span of Begin for the OrbStorageUtility.Get postfix, so only effect
            // lookups made while an endless orb begins get the green version.
            beginningEndlessOrb = IsEndless(__instance);
        }

        [HarmonyPatch(typeof(LightningOrb), nameof(LightningOrb.Begin))]
        [HarmonyFinalizer]
        private static Exception LightningOrbBegin_Finalizer(Exception __exception)
        {
            // Cleared even when Begin throws, so later non-endless orbs never see a stale true.
            beginningEndlessOrb = false;
            return __exception;
        }

        // While an endless orb begins, hand out the green glaive effect in place of the vanilla one.
        [HarmonyPatch(typeof(OrbStorageUtility), "Get")]
        [HarmonyPostfix]
        private static void OrbStorageGet_Postfix(string __0, ref GameObject __result)
        {
            if (!beginningEndlessOrb) return;
            if (!GlaiveModule.GreenGlaiveOrb) return;
            // __0 is Get's first argument. Only keys naming the glaive orb effect are replaced;
            // other lookups made during Begin pass through.
            if (__0 != null && __0.Contains("HuntressGlaiveOrbEffect"))
                __result = GlaiveModule.GreenGlaiveOrb;
        }

        // ---------------------------------------------------------------------------
        // Skill description, with the growth cap baked into the wording.
        // ---------------------------------------------------------------------------
        private static string Description()
        {
            // Mode and cap are read when the text is built, so the description matches the config
            // as of Init or the last language load.
            string pattern = GlaiveModule.Mode.Value == BounceMode.KeepBouncing
                ? "bounces <style=cIsUtility>endlessly</style> between enemies"
                : "bounces to <style=cIsUtility>every enemy in range</style>";

            int cap = GlaiveModule.GrowthStopsAfterBounce.Value;
            // For example, a cap of 6 gives "up to the 6th bounce", and 0 drops the limit clause.
            string growth = cap > 0
                ? "Damage increases by <style=cIsDamage>10%</style> per bounce, up to the <style=cIsDamage>" + Ordinal(cap) + "</style> bounce."
                : "Damage increases by <style=cIsDamage>10%</style> per bounce.";

            return "Throw a seeking glaive that " + pattern + " for <style=cIsDamage>250% damage</style>. "
                + growth;
        }

        private static string Ordinal(int n)
        {
            // 11, 12 and 13 (and 111, 112, 113) take "th" even though they end in 1, 2 or 3. For
            // example, 12 gives "12th", 22 gives "22nd" and 103 gives "103rd".
            if (n % 100 >= 11 && n % 100 <= 13) return n + "th";
            switch (n % 10)
            {
                case 1:  return n + "st";
                case 2:  return n + "nd";
                case 3:  return n + "rd";
                default: return n + "th";
            }
        }

        private static void ApplyLanguage(Language language)
        {
            if (language == null) return;
            language.SetStringByToken(GlaiveModule.NameToken, "Endless Glaive");
            language.SetStringByToken(GlaiveModule.DescriptionToken, Description());
        }

        internal static void ApplyLanguageToLoaded()
        {
            // Fills the language that is current at Init, since later loads go through
            // LoadStrings_Postfix. Any exception is swallowed so skill setup still finishes.
            try { ApplyLanguage(Language.currentLanguage); } catch { }
        }

        /// <summary>
        /// Runs after every language load, so the tokens are filled again after a language switch.
        /// </summary>
        [HarmonyPatch(typeof(Language), "LoadStrings")]
        [HarmonyPostfix]
        private static void LoadStrings_Postfix(Language __instance) { ApplyLanguage(__instance); }
    }
}
