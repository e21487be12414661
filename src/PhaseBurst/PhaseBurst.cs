/*
 * Adds a Phase Burst variant to Huntress's utility skill family. Init binds the config, clones the
 * skill whose activation state is MiniBlinkState onto PhaseBurstState, builds a recolored burst
 * effect and a green blink flash, and fills in the skill's text. PhaseBurstState performs the
 * normal blink with the green flash swapped into BlinkState's static prefab, then calls
 * PhaseBurstAttack.Fire from OnExit. Fire runs a BlastAttack at the body's core, spawns the scaled
 * visual, and hands any hit bodies that were alive beforehand to a PhaseBurstRefund component on
 * the body. That component gives back one utility charge if a watched body dies within its window
 * while Phase Burst is still equipped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BouncingHuntress.Shared;
using EntityStates;
using EntityStates.Huntress;
using EntityStates.Huntress.HuntressWeapon;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;


namespace BouncingHuntress.PhaseBurst
{
    // ===============================================================================================
    // Phase Burst — a new utility skill built from Phase Blink.
    // -----------------------------------------------------------------------------------------------
    // Same Agile blink as Phase Blink, then a burst of damage where it ended.
    //
    // Fired from PhaseBurstState.OnExit, after the base state has finished the blink. Only the
    // body's authority fires the burst.
    // ===============================================================================================
    internal static class PhaseBurstModule
    {
        private const string Section = "Phase Burst";

        public const string NameToken = "HUNTRESS_UTILITY_PHASEBURST_NAME";
        public const string DescriptionToken = "HUNTRESS_UTILITY_PHASEBURST_DESCRIPTION";

        /// <summary>
        /// Addressables key of the utility family; CreateSkill both searches it for Phase Blink and
        /// appends the new variant to it.
        /// </summary>
        private const string UtilityFamilyKey = "RoR2/Base/Huntress/HuntressBodyUtilityFamily.asset";

        internal static ManualLogSource Log;

        /// <summary>
        /// Radius and DamageCoefficient are read on every Fire, so edits apply from the next burst;
        /// DamageCoefficient is also built into the description text.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> DamageCoefficient;
        /// <summary>
        /// Read only by CreateBurstEffect during Init.
        /// </summary>
        internal static ConfigEntry<string> VisualEffectKey;
        internal static ConfigEntry<float> VisualScale;

        // The cloned Phase Blink skill.
        internal static SkillDef PhaseBurstSkillDef;
        /// <summary>
        /// Null when the key is empty or the asset isn't usable as an effect; Fire then skips the
        /// visual.
        /// </summary>
        internal static GameObject BurstEffectPrefab;
        /// <summary>
        /// Null if neither blink prefab was found; the state then leaves the vanilla flash in
        /// place.
        /// </summary>
        internal static GameObject GreenBlinkEffect;

        // ---------------------------------------------------------------------------

        internal static void Init(ConfigFile Config, ManualLogSource logger)
        {
            Log = logger;

            DamageCoefficient = Config.Bind(Section, "Damage", 3.0f,
                "Burst damage as a multiple of Huntress's base damage (3 = 300%, about Laser Glaive's 2nd bounce).");
            Radius = Config.Bind(Section, "Radius", 6.0f,
                "Radius (meters) of the damage burst at the end of each blink (the green visual follows it).");
            VisualEffectKey = Config.Bind(Section, "EffectAsset", "RoR2/Base/Captain/CaptainTazerNova.prefab",
                "Game effect used for the burst (an Addressables key); it's recolored green. Leave empty for no visual.");
            VisualScale = Config.Bind(Section, "SizeMultiplier", 1.0f,
                "Multiplies the visual's size. 1 = drawn at the damage radius. Tweak if it looks bigger or smaller than the hit area.");

            // If CreateSkill fails, PhaseBurstSkillDef stays null and only the state type is
            // registered.
            CreateSkill();
            if (PhaseBurstSkillDef) BHContent.SkillDefs.Add(PhaseBurstSkillDef);
            BHContent.StateTypes.Add(typeof(PhaseBurstState));

            CreateBurstEffect();

            // Green blink flash: a recolored clone of Phase Blink's flash, falling back to the full
            // blink's flash if that one can't be found.
            GreenBlinkEffect = GreenFx.CloneEffect(
                GreenFx.FromStateConfig<GameObject>("RoR2/Base/Huntress/EntityStates.Huntress.MiniBlinkState.asset", "blinkPrefab")
                ?? GreenFx.FromStateConfig<GameObject>("RoR2/Base/Huntress/EntityStates.Huntress.BlinkState.asset", "blinkPrefab"));
            Log.LogInfo("Green visuals: burst " + (BurstEffectPrefab ? "ok" : "missing")
                + ", blink " + (GreenBlinkEffect ? "ok" : "missing") + ".");

            // Must come after the binds because Description reads DamageCoefficient.
            LanguagePatches.ApplyToLoaded();
            Log.LogInfo("Phase Burst loaded.");
        }

        private static void CreateBurstEffect()
        {
            string key = VisualEffectKey.Value;
            // An empty key turns the visual off without any warning.
            if (string.IsNullOrEmpty(key)) return;

            GameObject loaded = null;
            // Load failures are caught and logged so Init continues; the skill still works without
            // a visual.
            try { loaded = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion(); }
            catch (Exception e) { Log.LogWarning("Burst visual '" + key + "' failed to load: " + e.Message); }

            if (!loaded)
            {
                Log.LogWarning("Burst visual '" + key + "' not found; the burst will be invisible.");
                return;
            }

            GameObject clone = GreenFx.CloneEffect(loaded);
            EffectComponent ec = clone ? clone.GetComponent<EffectComponent>() : null;
            // A clone without an EffectComponent isn't kept, which leaves BurstEffectPrefab null.
            if (!ec)
            {
                Log.LogWarning("Burst visual '" + key + "' isn't a game effect; the burst will be invisible.");
                return;
            }

            // Let EffectData.scale size the effect.
            ec.applyScale = true;
            BurstEffectPrefab = clone;
        }

        private static void CreateSkill()
        {
            AsyncOperationHandle<SkillFamily> handle =
                Addressables.LoadAssetAsync<SkillFamily>(UtilityFamilyKey);
            SkillFamily family = handle.WaitForCompletion();
            if (!family)
            {
                Log.LogError("Could not load Huntress's utility skill family.");
                return;
            }

            SkillDef phaseBlink = null;
            // Takes the first variant whose state type is exactly MiniBlinkState; subclasses such
            // as PhaseBurstState don't match the equality check.
            foreach (var variant in family.variants)
            {
                if (variant.skillDef && variant.skillDef.activationState.stateType == typeof(MiniBlinkState))
                {
                    phaseBlink = variant.skillDef;
                    break;
                }
            }
            if (!phaseBlink)
            {
                Log.LogError("Could not find Phase Blink in Huntress's utility skills.");
                return;
            }

            // The copy keeps Phase Blink's stock, cooldown and other settings; only the fields set
            // below change.
            SkillDef clone = UnityEngine.Object.Instantiate(phaseBlink);
            clone.name = "HuntressBodyPhaseBurst";
            clone.skillName = "PhaseBurst";
            clone.skillNameToken = NameToken;
            clone.skillDescriptionToken = DescriptionToken;
            clone.activationState = new SerializableEntityStateType(typeof(PhaseBurstState));
            clone.icon = GreenFx.GreenIcon(phaseBlink.icon);

            PhaseBurstSkillDef = clone;

            int old = family.variants.Length;
            // Same in-place growth as the glaive's family: the array is replaced by a copy one
            // slot longer, and the new variant goes in the last slot.
            Array.Resize(ref family.variants, old + 1);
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

    internal static class LanguagePatches
    {
        private static string Description()
        {
            // For example, 3.0 gives 300 and 2.5 gives 250; rounding keeps fractional coefficients
            // readable.
            int pct = Mathf.RoundToInt(PhaseBurstModule.DamageCoefficient.Value * 100f);
            return "<style=cIsUtility>Agile</style>. <style=cIsUtility>Disappear</style> and "
                + "<style=cIsUtility>teleport</style> a short distance, then release a burst that "
                + "deals <style=cIsDamage>" + pct + "% damage</style> around you. If it kills, "
                + "<style=cIsUtility>restore a charge</style>. Can store up to <style=cIsUtility>3</style> charges.";
        }

        private static void Apply(Language language)
        {
            if (language == null) return;
            language.SetStringByToken(PhaseBurstModule.NameToken, "Phase Burst");
            language.SetStringByToken(PhaseBurstModule.DescriptionToken, Description());
        }

        internal static void ApplyToLoaded()
        {
            // Fills the language that is current at Init, since later loads go through
            // LoadStrings_Postfix. Exceptions are swallowed so Init still finishes.
            try { Apply(Language.currentLanguage); } catch { }
        }

        /// <summary>
        /// Runs after every language load, so the tokens are filled again after a language switch.
        /// </summary>
        [HarmonyPatch(typeof(Language), "LoadStrings")]
        [HarmonyPostfix]
        private static void LoadStrings_Postfix(Language __instance) { Apply(__instance); }
    }

    // ---------------------------------------------------------------------------

    public class PhaseBurstState : MiniBlinkState
    {
        // The public instance fields BlinkState declares (the blink's tuning).
        private static readonly FieldInfo[] tunedFields = typeof(BlinkState).GetFields(
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

        /// <summary>
        /// Copies each public instance field that BlinkState declares from a freshly made
        /// MiniBlinkState into this instance, so the blink starts with the same tuning a plain
        /// Phase Blink instance gets. Fields declared only by MiniBlinkState are not included. The
        /// reflection lookup is done once, in the static field.
        /// </summary>
        public PhaseBurstState()
        {
            MiniBlinkState blink = new MiniBlinkState();
            foreach (FieldInfo f in tunedFields) f.SetValue(this, f.GetValue(blink));
        }

        // Swap in the green blink flash while the base state spawns it.
        public override void OnEnter()
        {
            // blinkPrefab is a static shared with every blink state, so the green flash is in
            // place only for the base.OnEnter call. The finally block restores it even if that
            // call throws, so Phase Blink keeps its own flash.
            GameObject old = BlinkState.blinkPrefab;
            if (PhaseBurstModule.GreenBlinkEffect) BlinkState.blinkPrefab = PhaseBurstModule.GreenBlinkEffect;
            try { base.OnEnter(); }
            finally { BlinkState.blinkPrefab = old; }
        }

        /// <summary>
        /// destroying is captured before base.OnExit runs, and both static swaps are undone in
        /// finally before the burst fires. Fire therefore sees the vanilla prefab and overlay
        /// setting.
        /// </summary>
        public override void OnExit()
        {
            // No burst when the state machine is being destroyed.
            bool destroying = outer && outer.destroying;

            // Green reappear flash and overlays while the base state finishes the blink.
            GameObject oldBlink = BlinkState.blinkPrefab;
            if (PhaseBurstModule.GreenBlinkEffect) BlinkState.blinkPrefab = PhaseBurstModule.GreenBlinkEffect;
            // GreenOverlays is a static flag, held true only while base.OnExit runs and cleared in
            // finally.
            GreenFx.GreenOverlays = true;
            try { base.OnExit(); }
            finally
            {
                BlinkState.blinkPrefab = oldBlink;
                GreenFx.GreenOverlays = false;
            }

            // isAuthority limits the burst to the instance that controls the body, and a missing
            // body skips the burst.
            if (!destroying && isAuthority && characterBody)
            {
                PhaseBurstAttack.Fire(characterBody);
            }
        }
    }

    // ---------------------------------------------------------------------------

    internal static class PhaseBurstAttack
    {
        private static bool loggedFirst;

        // Laser Glaive's damage on its last bounce, or 443% if that doesn't come out positive.
        internal static float GlaiveFinalBounceCoefficient()
        {
            // damageCoefficient * pow(damageCoefficientPerBounce, maxBounceCount)
            float v = ThrowGlaive.damageCoefficient
                      * Mathf.Pow(ThrowGlaive.damageCoefficientPerBounce,
                                  ThrowGlaive.maxBounceCount);
            // The result is damageCoefficient times perBounce to the power of maxBounceCount. For
            // example, with 2.5, 1.1 and 6 this is 2.5 × 1.7716 ≈ 4.43. A zero or negative product
            // falls back to 4.43.
            return v > 0f ? v : 4.43f;
        }

        internal static void Fire(CharacterBody body)
        {
            // The radius is clamped to at least 0.5 m, so a zero or negative config still makes a
            // small blast; for example, -1 becomes 0.5.
            float radius = Mathf.Max(0.5f, PhaseBurstModule.Radius.Value);
            Vector3 position = body.corePosition;
            TeamIndex attackerTeam = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;

            // Remember who was alive near the blast before it goes off; only they count toward a refund.
            var preTargets = new HashSet<HealthComponent>();
            // The search sphere is 2 m wider than the blast (8 m for the default 6 m) and includes
            // trigger colliders, so bodies at the blast's edge are recorded too. The caster's own
            // body is left out.
            foreach (Collider col in Physics.OverlapSphere(position, radius + 2f,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hb = col.GetComponent<HurtBox>();
                HealthComponent hc = hb ? hb.healthComponent : null;
                if (hc && hc.alive && hc.gameObject != body.gameObject) preTargets.Add(hc);
            }

            // Damage is flat, with no falloff and no line-of-sight check. Everything hit takes
            // body.damage times the coefficient, for example 12 × 3.0 = 36 before crit, and a
            // negative coefficient is clamped to 0. The proc coefficient follows the glaive's, or
            // 1 if that isn't positive.
            var attack = new BlastAttack
            {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                teamIndex = attackerTeam,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = position,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = body.damage * Mathf.Max(0f, PhaseBurstModule.DamageCoefficient.Value),
                baseForce = 0f,
                bonusForce = Vector3.zero,
                crit = body.RollCrit(),
                procCoefficient = ThrowGlaive.glaiveProcCoefficient > 0f
                    ? ThrowGlaive.glaiveProcCoefficient : 1f,
                damageColorIndex = DamageColorIndex.Default,
                losType = BlastAttack.LoSType.None,
                damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageSource = DamageSource.Utility }
            };
            BlastAttack.Result result = attack.Fire();

            // The visual is drawn at the damage radius times the size multiplier.
            if (PhaseBurstModule.BurstEffectPrefab)
            {
                // The scale is the damage radius times SizeMultiplier, with the multiplier clamped
                // to at least 0.01. For example, 6 m × 1.0 gives 6, and a multiplier of 0 gives
                // 0.06. The final true transmits the effect to other clients.
                EffectManager.SpawnEffect(PhaseBurstModule.BurstEffectPrefab, new EffectData
                {
                    origin = position,
                    scale = radius * Mathf.Max(0.01f, PhaseBurstModule.VisualScale.Value)
                }, true);
            }

            if (!loggedFirst)
            {
                loggedFirst = true;
                PhaseBurstModule.Log.LogInfo("First Phase Burst: " + (PhaseBurstModule.DamageCoefficient.Value * 100f).ToString("0")
                    + "% damage, radius " + radius + "m, hit " + result.hitCount + ".");
            }

            // Refund a charge if one of the bodies that were hit dies.
            var killPool = new List<HealthComponent>();
            // Builds a list of distinct bodies that were both alive before the blast and hit by
            // it. A body hit through several hurt boxes is added once, and a body already dead
            // beforehand isn't watched.
            if (result.hitPoints != null)
            {
                foreach (BlastAttack.HitPoint hp in result.hitPoints)
                {
                    HealthComponent hc = hp.hurtBox ? hp.hurtBox.healthComponent : null;
                    if (hc && preTargets.Contains(hc) && !killPool.Contains(hc)) killPool.Add(hc);
                }
            }
            if (killPool.Count == 0) return; // nobody hit, nothing to wait for
            // One PhaseBurstRefund per body is reused across bursts, and each burst adds its own
            // pending entry.
            var refund = body.GetComponent<PhaseBurstRefund>();
            if (!refund) refund = body.gameObject.AddComponent<PhaseBurstRefund>();
            refund.Watch(killPool);
        }
    }

    // ---------------------------------------------------------------------------
    // Waits up to a second for one of the hit bodies to die, counted in time rather than frames.
    internal class PhaseBurstRefund : MonoBehaviour
    {
        /// <summary>
        /// Watch window in seconds, counted down by Time.fixedDeltaTime in FixedUpdate.
        /// </summary>
        private const float WatchSeconds = 1.0f;
        /// <summary>
        /// One entry per burst, so overlapping bursts are tracked separately and each can refund at
        /// most one charge.
        /// </summary>
        private readonly List<Pending> pending = new List<Pending>();
        private CharacterBody body;

        private class Pending { public List<HealthComponent> victims; public float timeLeft; }

        /// <summary>
        /// Runs when AddComponent attaches this component, so body is set before Watch is first
        /// called.
        /// </summary>
        private void Awake() { body = GetComponent<CharacterBody>(); }

        public void Watch(List<HealthComponent> victims)
        {
            // On the server TryRefund runs once and the entry is dropped whatever the result;
            // elsewhere an entry that hasn't refunded yet is queued.
            var p = new Pending { victims = victims, timeLeft = WatchSeconds };
            // Checked right away; only clients keep watching afterwards.
            if (!TryRefund(p) && !NetworkServer.active) pending.Add(p);
        }

        private void FixedUpdate()
        {
            // Iterates backwards so RemoveAt doesn't shift entries not yet visited. An entry
            // leaves on its first refund or once its time runs out; for example, 1.0 s at a 0.02 s
            // step lasts 50 fixed updates.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending p = pending[i];
                p.timeLeft -= Time.fixedDeltaTime;
                if (TryRefund(p) || p.timeLeft <= 0f) pending.RemoveAt(i);
            }
        }

        private bool TryRefund(Pending p)
        {
            // A destroyed or a dead victim both count. The first one found refunds and stops the
            // check, so several kills from one burst still give back one charge.
            foreach (HealthComponent hc in p.victims)
            {
                if (!hc || !hc.alive) { RefundOneCharge(); return true; }
            }
            return false;
        }

        private void RefundOneCharge()
        {
            // The utility slot is looked up at refund time, not when the burst fired.
            GenericSkill gs = body && body.skillLocator ? body.skillLocator.utility : null;
            if (!gs || gs.skillDef != PhaseBurstModule.PhaseBurstSkillDef) return; // not on Phase Burst now
            // Stock never goes above maxStock, so at full stock the refund is dropped.
            if (gs.stock < gs.maxStock) gs.stock += 1;
        }
    }
}
