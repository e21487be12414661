using System;
using System.Collections;
using System.Collections.Generic;
using BouncingHuntress.Shared;
using EntityStates;
using EntityStates.Huntress;
using EntityStates.Huntress.Weapon;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace BouncingHuntress.ChainBallista
{
    /// <summary>The final shot's stats, reused by every bounce so each jump hits as hard as a Ballista shot.</summary>
    internal class ChainShot
    {
        public GameObject owner;
        public TeamIndex team;
        public float damage;
        public bool isCrit;
        public float procCoefficient;
        public float force;
        public DamageTypeCombo damageType;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public float radius;

        public static ChainShot From(BulletAttack bullet, CharacterBody body)
        {
            return new ChainShot
            {
                owner = body.gameObject,
                team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                damage = bullet.damage,
                isCrit = bullet.isCrit,
                procCoefficient = bullet.procCoefficient,
                force = bullet.force,
                damageType = bullet.damageType,
                tracerEffectPrefab = bullet.tracerEffectPrefab,
                hitEffectPrefab = bullet.hitEffectPrefab,
                radius = bullet.radius,
            };
        }
    }

    /// <summary>
    /// Runs the chain on the firing side. EntityState has no update loop, so this rides the Huntress body as its own
    /// MonoBehaviour. A jump continues only once its target is dead; off the server that is waited for briefly.
    /// </summary>
    internal class ChainRunner : MonoBehaviour
    {
        /// <summary>
        /// Client only: how long to wait for a hit enemy to die before treating the shot as not killing.
        /// </summary>
        const float ClientKillWait = 1f;

        /// <summary>
        /// One search is shared by every runner and reset in full before each use; this is only
        /// sound while runners stay on Unity's main thread.
        /// </summary>
        static readonly BullseyeSearch search = new BullseyeSearch();

        public void Begin(ChainShot shot, List<HealthComponent> victims, List<Vector3> positions)
        {
            StartCoroutine(Run(shot, victims, positions));
        }

        IEnumerator Run(ChainShot shot, List<HealthComponent> victims, List<Vector3> positions)
        {
            // Find the victim that died. On the server that's immediate; on a client, wait up to ClientKillWait.
            int killedBy = -1;
            float waited = 0f;
            while (true)
            {
                killedBy = FirstDeadIndex(victims);
                if (killedBy >= 0) break;
                // The server knows right away whether a hit killed; a client gives up after
                // ClientKillWait, at fixed-step granularity (about 1 s at a 0.02 s step, roughly
                // 50 ticks).
                if (NetworkServer.active || waited >= ClientKillWait) break;
                waited += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            // Nothing the shot hit died, so no chain starts.
            if (killedBy < 0) yield break;

            HealthComponent current = victims[killedBy];
            Vector3 from = positions[killedBy];
            // Never fewer than one bounce, so a MaxBounces of 0 or less still allows a single
            // jump, which then detonates.
            int maxBounces = Mathf.Max(1, ChainBallistaModule.MaxBounces.Value);
            float delay = Mathf.Max(0f, ChainBallistaModule.BounceDelay.Value);
            for (int bounce = 1; bounce <= maxBounces; bounce++)
            {
                if (delay > 0f) yield return new WaitForSeconds(delay);

                // Searching from the last victim's position, and excluding it, keeps a just-dead
                // body from being chosen again.
                HurtBox target = FindNearestEnemy(from, current, shot.team);
                if (!target) yield break;

                HealthComponent targetHealth = target.healthComponent;
                // The chain carries on from the target's core position when it has a body; the ray
                // itself aims at the hurtbox position.
                Vector3 targetPosition = targetHealth.body ? targetHealth.body.corePosition : target.transform.position;

                FireBounce(shot, from, target.transform.position);

                // The last bounce doesn't wait for a kill: it detonates instead.
                bool isLast = bounce == maxBounces;
                if (isLast)
                {
                    Detonate(shot, targetPosition);
                    yield break;
                }

                waited = 0f;
                // Only a client polls; on the server the kill is already settled when the bullet
                // returns.
                while (targetHealth && targetHealth.alive && !NetworkServer.active && waited < ClientKillWait)
                {
                    waited += Time.fixedDeltaTime;
                    yield return new WaitForFixedUpdate();
                }
                // A target that survives ends the chain with no blast.
                if (targetHealth && targetHealth.alive) yield break;

                // Only an enemy that just died carries the chain onward.
                current = targetHealth;
                from = targetPosition;
            }
        }

        /// <summary>
        /// The index of the first victim that is dead or gone, or -1.
        /// </summary>
        static int FirstDeadIndex(List<HealthComponent> victims)
        {
            for (int i = 0; i < victims.Count; i++)
            {
                HealthComponent victim = victims[i];
                if (!victim || !victim.alive) return i;
            }
            return -1;
        }

        /// <summary>Nearest living enemy that isn't the one that just died.</summary>
        static HurtBox FindNearestEnemy(Vector3 from, HealthComponent exclude, TeamIndex attackerTeam)
        {
            TeamMask mask = TeamMask.allButNeutral;
            mask.RemoveTeam(attackerTeam);

            search.searchOrigin = from;
            search.searchDirection = Vector3.zero;
            search.teamMaskFilter = mask;
            search.filterByLoS = false;
            // At most one hurtbox per entity, so an enemy with many hurtboxes is not listed more
            // than once.
            search.filterByDistinctEntity = true;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            // Distance is in effect unbounded, so the nearest enemy anywhere on the map qualifies.
            search.maxDistanceFilter = 100000f;
            search.RefreshCandidates();

            foreach (HurtBox candidate in search.GetResults())
            {
                HealthComponent health = candidate ? candidate.healthComponent : null;
                if (health && health.alive && health != exclude) return candidate;
            }
            return null;
        }

        /// <summary>One ray from the last victim to the target, hitting entity colliders only.</summary>
        static void FireBounce(ChainShot shot, Vector3 from, Vector3 to)
        {
            Vector3 aim = to - from;
            float length = aim.magnitude;
            // When the target sits on the origin, the ray points up rather than normalizing a zero
            // vector.
            if (length < 0.01f) aim = Vector3.up;

            BulletAttack bullet = new BulletAttack
            {
                owner = shot.owner,
                weapon = null,
                muzzleName = "",
                origin = from,
                aimVector = aim.normalized,
                maxDistance = length + 2f,
                bulletCount = 1,
                minSpread = 0f,
                maxSpread = 0f,
                radius = Mathf.Max(0.5f, shot.radius),
                smartCollision = false,
                damage = shot.damage,
                isCrit = shot.isCrit,
                procCoefficient = shot.procCoefficient,
                force = shot.force,
                damageType = shot.damageType,
                damageColorIndex = DamageColorIndex.Default,
                falloffModel = BulletAttack.FalloffModel.None,
                tracerEffectPrefab = null,
                hitEffectPrefab = shot.hitEffectPrefab,
            };
            // The ray hits only entity colliders and has no stopper, so terrain between victims
            // never blocks a bounce.
            bullet.hitMask = LayerIndex.entityPrecise.mask;
            bullet.stopperMask = 0;
            bullet.Fire();

            // The tracer is spawned separately, from the bounce origin to the target.
            if (shot.tracerEffectPrefab)
            {
                // The bullet's own tracer is null, so the one spawned here is the only tracer
                // drawn from the bounce origin to the target.
                EffectManager.SpawnEffect(shot.tracerEffectPrefab, new EffectData { origin = to, start = from }, true);
            }
        }

        static void Detonate(ChainShot shot, Vector3 position)
        {
            GameObject owner = shot.owner;
            // A radius below 0.5 m is raised to 0.5 m, so a zero or negative config value still
            // gives a small blast.
            float radius = Mathf.Max(0.5f, ChainBallistaModule.FinaleRadius.Value);
            // The blast counts as special-skill damage.
            DamageTypeCombo blastDamageType = DamageType.Generic;
            blastDamageType.damageSource = DamageSource.Special;

            BlastAttack blast = new BlastAttack
            {
                attacker = owner,
                inflictor = owner,
                teamIndex = shot.team,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = position,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = shot.damage * ChainBallistaModule.FinaleDamageFraction.Value,
                baseForce = 0f,
                bonusForce = Vector3.zero,
                crit = shot.isCrit,
                procCoefficient = 1f,
                damageColorIndex = DamageColorIndex.Default,
                // Walls don't block the blast.
                losType = BlastAttack.LoSType.None,
                damageType = blastDamageType,
            };
            blast.Fire();

            if (ChainBallistaModule.FinaleEffectPrefab)
            {
                EffectManager.SpawnEffect(
                    ChainBallistaModule.FinaleEffectPrefab,
                    new EffectData
                    {
                        origin = position,
                        scale = radius * Mathf.Max(0.01f, ChainBallistaModule.VisualScale.Value)
                    },
                    true);
            }

            ChainBallistaModule.Log.LogInfo($"Chain Ballista: full chain! Detonated at {position}.");
        }
    }

    /// <summary>
    /// Ballista's leap into the sky, leading into AimChainSnipe.
    /// </summary>
    public class BeginChainSnipe : BeginArrowSnipe
    {
        public BeginChainSnipe()
        {
            // Copy the stock state's tuning fields.
            ChainBallistaModule.CopyTuning(this, new BeginArrowSnipe(), typeof(BaseBeginArrowBarrage));
        }

        protected override EntityState InstantiateNextState()
        {
            return new AimChainSnipe();
        }

        // The leap's flash is static on the base class, so it's swapped for the green one around each call and the
        // previous value is restored afterwards.
        public override void OnEnter()
        {
            GameObject leapBlink = BaseBeginArrowBarrage.blinkPrefab;
            if (ChainBallistaModule.GreenLeapFlash) BaseBeginArrowBarrage.blinkPrefab = ChainBallistaModule.GreenLeapFlash;
            try { base.OnEnter(); }
            finally { BaseBeginArrowBarrage.blinkPrefab = leapBlink; }
        }

        public override void FixedUpdate()
        {
            GameObject leapBlink = BaseBeginArrowBarrage.blinkPrefab;
            if (ChainBallistaModule.GreenLeapFlash) BaseBeginArrowBarrage.blinkPrefab = ChainBallistaModule.GreenLeapFlash;
            try { base.FixedUpdate(); }
            finally { BaseBeginArrowBarrage.blinkPrefab = leapBlink; }
        }

        public override void OnExit()
        {
            GameObject leapBlink = BaseBeginArrowBarrage.blinkPrefab;
            if (ChainBallistaModule.GreenLeapFlash) BaseBeginArrowBarrage.blinkPrefab = ChainBallistaModule.GreenLeapFlash;
            // Overlays added while exiting are tinted green.
            GreenFx.GreenOverlays = true;
            try { base.OnExit(); }
            finally { BaseBeginArrowBarrage.blinkPrefab = leapBlink; GreenFx.GreenOverlays = false; }
        }
    }

    /// <summary>Ballista's hold, but with the primary slot temporarily swapped to the green fire state.</summary>
    public class AimChainSnipe : AimArrowSnipe
    {
        GenericSkill primary;

        public AimChainSnipe()
        {
            ChainBallistaModule.CopyTuning(this, new AimArrowSnipe(), typeof(BaseArrowBarrage));
        }

        public override void OnEnter()
        {
            base.OnEnter();
            primary = skillLocator ? skillLocator.primary : null;
            if (primary && ChainBallistaModule.ChainShotSkillDef)
            {
                // Replaces the stock shot override that the base OnEnter installed with the chain
                // shot at the same priority; the shot only changes when the chain def exists.
                primary.UnsetSkillOverride(this, primarySkillDef, GenericSkill.SkillOverridePriority.Contextual);
                primary.SetSkillOverride(this, ChainBallistaModule.ChainShotSkillDef, GenericSkill.SkillOverridePriority.Contextual);
            }
        }

        public override void OnExit()
        {
            if (primary && ChainBallistaModule.ChainShotSkillDef)
            {
                // Removed before base.OnExit so the base class sees the slot the way it set it up.
                primary.UnsetSkillOverride(this, ChainBallistaModule.ChainShotSkillDef, GenericSkill.SkillOverridePriority.Contextual);
            }
            base.OnExit();
        }
    }

    /// <summary>
    /// Ballista's shot, with the chain attached to the final one.
    /// </summary>
    public class FireChainSnipe : FireArrowSnipe
    {
        bool isFinalShot;
        BulletAttack firedBullet;
        readonly List<HealthComponent> victims = new List<HealthComponent>();
        readonly List<Vector3> victimPositions = new List<Vector3>();

        public FireChainSnipe()
        {
            // Stock tuning is copied first; the green prefabs below then overwrite it only where
            // they exist, so a missing one leaves the stock visual.
            ChainBallistaModule.CopyTuning(this, new FireArrowSnipe(), typeof(GenericBulletBaseState), typeof(FireArrowSnipe));
            if (ChainBallistaModule.GreenTracer) tracerEffectPrefab = ChainBallistaModule.GreenTracer;
            if (ChainBallistaModule.GreenHitEffect) hitEffectPrefab = ChainBallistaModule.GreenHitEffect;
            if (ChainBallistaModule.GreenMuzzleFlash) muzzleFlashPrefab = ChainBallistaModule.GreenMuzzleFlash;
        }

        public override void OnEnter()
        {
            // Only the authority tracks whether this is the last shot of the volley.
            isFinalShot = isAuthority && skillLocator && skillLocator.primary && skillLocator.primary.stock == 0;
            base.OnEnter();
        }

        protected override void ModifyBullet(BulletAttack bulletAttack)
        {
            base.ModifyBullet(bulletAttack);
            // Kept so the runner can copy the exact damage, crit and effects this shot fired with.
            firedBullet = bulletAttack;
        }

        protected override bool OnBulletImpact(BulletAttack bulletAttack, ref BulletAttack.BulletHit hitInfo)
        {
            // Remember each living enemy the final shot hits, and where it was.
            if (isFinalShot)
            {
                HurtBox hurtBox = hitInfo.hitHurtBox;
                HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
                // Each enemy is recorded once, with its position at impact, so the lists stay
                // aligned index for index.
                if (victim && victim.alive && !victims.Contains(victim) && IsEnemy(victim))
                {
                    victims.Add(victim);
                    victimPositions.Add(victim.body ? victim.body.corePosition : hitInfo.point);
                }
            }
            return base.OnBulletImpact(bulletAttack, ref hitInfo);
        }

        protected override void OnFireBulletAuthority(Ray aimRay)
        {
            base.OnFireBulletAuthority(aimRay);

            if (!isFinalShot || firedBullet == null || victims.Count == 0 || !characterBody) return;

            ChainRunner runner = characterBody.GetComponent<ChainRunner>();
            if (!runner) runner = characterBody.gameObject.AddComponent<ChainRunner>();
            // The lists are copied, so the runner's data is independent of this state's lists.
            runner.Begin(ChainShot.From(firedBullet, characterBody), new List<HealthComponent>(victims), new List<Vector3>(victimPositions));
        }

        bool IsEnemy(HealthComponent hc)
        {
            TeamIndex myTeam = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
            // A victim with no body or team component is never counted as an enemy.
            return hc.body && hc.body.teamComponent && hc.body.teamComponent.teamIndex != myTeam;
        }
    }
}
