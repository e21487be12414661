// Stand-in for the game's entity states: the base state, the bullet state and the Huntress
// states that the plug-in extends. A state takes its tuning from the game's
// EntityStateConfiguration for its own type, so a subclass starts with none.
using System;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge;

        public EntityState() { GameAssets.ApplyStateConfig(this); }

        public GameObject gameObject { get { return outer.gameObject; } }
        protected Transform transform { get { return outer.transform; } }
        protected CharacterBody characterBody { get { return outer.GetComponent<CharacterBody>(); } }
        protected SkillLocator skillLocator { get { return outer.GetComponent<SkillLocator>(); } }
        protected TeamComponent teamComponent { get { return outer.GetComponent<TeamComponent>(); } }
        /// <summary>
        /// Here true whenever a server is running; the game's isAuthority checks authority over the
        /// machine's network identity.
        /// </summary>
        protected bool isAuthority { get { return NetworkServer.active; } }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }

        /// <summary>
        /// Here built from the body's position and aimDirection; the game's GetAimRay reads the
        /// body's input bank.
        /// </summary>
        protected Ray GetAimRay() { return new Ray(characterBody.corePosition, characterBody.aimDirection); }

        protected void SpawnEffect(GameObject prefab)
        {
            if (prefab) EffectManager.SpawnEffect(prefab, new EffectData { origin = characterBody.corePosition }, false);
        }

        // The flash overlay the game puts on Huntress's model as she reappears.
        protected void AddFlashOverlay()
        {
            var model = outer.GetComponent<CharacterModel>();
            if (!model) return;
            var overlay = new TemporaryOverlayInstance(gameObject)
            {
                duration = 0.6f,
                originalMaterial = LegacyResourcesAPI.Load<Material>("Materials/matHuntressFlash")
            };
            overlay.AddToCharacterModel(model);
        }
    }

    public class Idle : EntityState { }

    public class GenericBulletBaseState : EntityState
    {
        public float baseDuration;
        public float damageCoefficient;
        public float procCoefficient;
        public float force;
        public float maxDistance;
        public float bulletRadius;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public GameObject muzzleFlashPrefab;

        public override void OnEnter()
        {
            base.OnEnter();
            Ray aimRay = GetAimRay();
            var bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                maxDistance = maxDistance,
                radius = bulletRadius,
                damage = damageCoefficient * characterBody.damage,
                isCrit = characterBody.RollCrit(),
                procCoefficient = procCoefficient,
                force = force,
                tracerEffectPrefab = tracerEffectPrefab,
                hitEffectPrefab = hitEffectPrefab,
                hitCallback = OnBulletImpact
            };
            ModifyBullet(bullet);
            if (isAuthority)
            {
                bullet.Fire();
                OnFireBulletAuthority(aimRay);
            }
            SpawnEffect(muzzleFlashPrefab);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= baseDuration) outer.SetNextStateToMain();
        }

        protected virtual void ModifyBullet(BulletAttack bulletAttack) { }

        protected virtual bool OnBulletImpact(BulletAttack bulletAttack, ref BulletAttack.BulletHit hitInfo)
        {
            return BulletAttack.DefaultHitCallback(bulletAttack, ref hitInfo);
        }

        protected virtual void OnFireBulletAuthority(Ray aimRay) { }
    }
}

namespace EntityStates.Huntress
{
    public class BlinkState : EntityState
    {
        public static GameObject blinkPrefab;
        public float duration;
        public float blinkSpeed;
        Vector3 blinkVector;

        public override void OnEnter()
        {
            base.OnEnter();
            blinkVector = characterBody.aimDirection.normalized;
            SpawnEffect(blinkPrefab);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            transform.position += blinkVector * blinkSpeed * Time.fixedDeltaTime;
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            SpawnEffect(blinkPrefab);
            AddFlashOverlay();
            base.OnExit();
        }
    }

    public class MiniBlinkState : BlinkState { }

    public class BaseBeginArrowBarrage : EntityState
    {
        public static GameObject blinkPrefab;
        public float baseDuration;
        public float jumpSpeed;
        Vector3 leap;

        public override void OnEnter()
        {
            base.OnEnter();
            leap = (Vector3.up * 2f - characterBody.aimDirection.normalized).normalized;
            SpawnEffect(blinkPrefab);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            transform.position += leap * jumpSpeed * Time.fixedDeltaTime;
            if (fixedAge >= baseDuration) outer.SetNextState(InstantiateNextState());
        }

        public override void OnExit()
        {
            AddFlashOverlay();
            base.OnExit();
        }

        protected virtual EntityState InstantiateNextState() { return new Idle(); }
    }

    public class BeginArrowSnipe : BaseBeginArrowBarrage
    {
        protected override EntityState InstantiateNextState() { return new AimArrowSnipe(); }
    }

    // Holds the primary overridden with the barrage's shot until its stock is spent.
    public class BaseArrowBarrage : EntityState
    {
        public SkillDef primarySkillDef;

        public override void OnEnter()
        {
            base.OnEnter();
            skillLocator.primary.SetSkillOverride(this, primarySkillDef, GenericSkill.SkillOverridePriority.Contextual);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (skillLocator.primary.stock <= 0) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            skillLocator.primary.UnsetSkillOverride(this, primarySkillDef, GenericSkill.SkillOverridePriority.Contextual);
            base.OnExit();
        }
    }

    public class AimArrowSnipe : BaseArrowBarrage { }
}

namespace EntityStates.Huntress.HuntressWeapon
{
    public class FireSeekingArrow : EntityState
    {
        public float baseDuration;
        public float orbDamageCoefficient;
        public float orbProcCoefficient;
        public GameObject muzzleflashEffectPrefab;

        // Fires one arrow at the tracked target.
        public override void OnEnter()
        {
            base.OnEnter();
            var tracker = outer.GetComponent<HuntressTracker>();
            HurtBox target = tracker ? tracker.GetTrackingTarget() : null;
            if (target)
            {
                GenericDamageOrb orb = CreateArrowOrb();
                orb.damageValue = characterBody.damage * orbDamageCoefficient;
                orb.isCrit = characterBody.RollCrit();
                orb.teamIndex = teamComponent.teamIndex;
                orb.attacker = gameObject;
                orb.procCoefficient = orbProcCoefficient;
                orb.origin = characterBody.corePosition;
                orb.target = target;
                OrbManager.instance.AddOrb(orb);
            }
            SpawnEffect(muzzleflashEffectPrefab);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= baseDuration) outer.SetNextStateToMain();
        }

        protected virtual GenericDamageOrb CreateArrowOrb() { return new HuntressArrowOrb(); }
    }

    public class ThrowGlaive : EntityState
    {
        public static GameObject chargePrefab;
        public static GameObject muzzleFlashPrefab;
        public static int maxBounceCount;
        public static float damageCoefficient;
        public static float damageCoefficientPerBounce;
        public static float glaiveProcCoefficient;
        public static float glaiveBounceRange;
        public static float baseDuration;
        GameObject chargeEffect;
        HurtBox target;
        bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            var tracker = outer.GetComponent<HuntressTracker>();
            target = tracker ? tracker.GetTrackingTarget() : null;
            if (chargePrefab)
            {
                chargeEffect = UnityEngine.Object.Instantiate(chargePrefab, transform);
                Debug.Log(gameObject.name + " charges " + chargeEffect.name);
            }
        }

        // Throws halfway through.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!thrown && fixedAge >= baseDuration / 2f)
            {
                thrown = true;
                FireOrbGlaive();
            }
            if (fixedAge >= baseDuration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (chargeEffect) UnityEngine.Object.Destroy(chargeEffect);
            base.OnExit();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void FireOrbGlaive()
        {
            if (chargeEffect) UnityEngine.Object.Destroy(chargeEffect);
            if (!target) return;
            OrbManager.instance.AddOrb(new LightningOrb
            {
                lightningType = LightningOrb.LightningType.HuntressGlaive,
                damageValue = characterBody.damage * damageCoefficient,
                isCrit = characterBody.RollCrit(),
                attacker = gameObject,
                teamIndex = teamComponent.teamIndex,
                procCoefficient = glaiveProcCoefficient,
                bouncesRemaining = maxBounceCount,
                bouncedObjects = new System.Collections.Generic.List<HealthComponent>(),
                damageCoefficientPerBounce = damageCoefficientPerBounce,
                range = glaiveBounceRange,
                origin = characterBody.corePosition,
                target = target
            });
            SpawnEffect(muzzleFlashPrefab);
        }
    }
}

namespace EntityStates.Huntress.Weapon
{
    public class FireArrowSnipe : GenericBulletBaseState { }
}
