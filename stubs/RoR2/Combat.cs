// Stand-in for the game's attacks: target searches, bullets, blasts and orbs. Distances are
// measured between object positions; there is no terrain.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance }

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public TeamMask teamMaskFilter;
        public bool filterByLoS;
        public bool filterByDistinctEntity;
        public SortMode sortMode;
        public float maxDistanceFilter = float.PositiveInfinity;
        List<HurtBox> candidates = new List<HurtBox>();

        // Hurtboxes of the masked teams within range, corpses included.
        public void RefreshCandidates()
        {
            // filterByLoS and searchDirection are ignored in this stub, so targets behind walls or
            // off to the side still count; the game's search drops hidden targets when filterByLoS
            // is set and can limit results to an angle around searchDirection.
            IEnumerable<HurtBox> found = Object.FindObjectsOfType<HurtBox>()
                .Where(h => h.healthComponent && teamMaskFilter.HasTeam(TeamComponent.Of(h.gameObject))
                    && Vector3.Distance(h.transform.position, searchOrigin) <= maxDistanceFilter);
            if (filterByDistinctEntity) found = found.GroupBy(h => h.healthComponent).Select(g => g.First());
            if (sortMode == SortMode.Distance) found = found.OrderBy(h => Vector3.Distance(h.transform.position, searchOrigin));
            candidates = found.ToList();
        }

        public IEnumerable<HurtBox> GetResults() { return candidates; }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None }

        public struct BulletHit
        {
            public HurtBox hitHurtBox;
            public Vector3 point;
        }

        // Returns whether the bullet stops at this hit.
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner, weapon;
        public string muzzleName;
        public Vector3 origin, aimVector;
        public float maxDistance = 200f;
        public int bulletCount = 1;
        public float minSpread, maxSpread, radius;
        public bool smartCollision;
        public float damage;
        public bool isCrit;
        public float procCoefficient = 1f;
        public float force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel;
        public GameObject tracerEffectPrefab, hitEffectPrefab;
        public LayerMask hitMask = LayerIndex.entityPrecise.mask;
        public LayerMask stopperMask = LayerIndex.entityPrecise.mask;
        public HitCallback hitCallback = DefaultHitCallback;

        // Hits the living entities of other teams along the line, nearest first, until one stops it.
        public void Fire()
        {
            // This stub fires one line along aimVector and ignores bulletCount, minSpread,
            // maxSpread and smartCollision, unlike the game, which fires bulletCount bullets, each
            // spread between minSpread and maxSpread.
            Vector3 direction = aimVector.normalized;
            TeamIndex team = TeamComponent.Of(owner);
            var hits = Object.FindObjectsOfType<HurtBox>()
                .Where(h => h.healthComponent && h.healthComponent.alive && h.healthComponent.gameObject != owner
                    && TeamComponent.Of(h.gameObject) != team && (hitMask & (1 << h.gameObject.layer)) != 0)
                .GroupBy(h => h.healthComponent).Select(g => g.First())
                .Select(h => new { hurtBox = h, along = Vector3.Dot(h.transform.position - origin, direction) })
                .Where(h => h.along >= 0f && h.along <= maxDistance
                    && Vector3.Distance(h.hurtBox.transform.position, origin + direction * h.along) <= radius)
                .OrderBy(h => h.along).ToList();
            Vector3 end = origin + direction * maxDistance;
            foreach (var hit in hits)
            {
                var info = new BulletHit { hitHurtBox = hit.hurtBox, point = hit.hurtBox.transform.position };
                if (hitCallback(this, ref info)) { end = info.point; break; }
            }
            if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = origin }, true);
        }

        public static bool DefaultHitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            // No force is set on this DamageInfo, so the bullet's force never pushes the body hit,
            // unlike the game, which applies it.
            hitInfo.hitHurtBox.healthComponent.TakeDamage(new DamageInfo
            {
                damage = bulletAttack.damage,
                attacker = bulletAttack.owner,
                crit = bulletAttack.isCrit,
                procCoefficient = bulletAttack.procCoefficient,
                position = hitInfo.point,
                damageType = bulletAttack.damageType
            });
            if (bulletAttack.hitEffectPrefab)
                EffectManager.SpawnEffect(bulletAttack.hitEffectPrefab, new EffectData { origin = hitInfo.point }, true);
            return (bulletAttack.stopperMask & (1 << hitInfo.hitHurtBox.gameObject.layer)) != 0;
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None }
        public enum LoSType { None }

        public struct HitPoint
        {
            public HurtBox hurtBox;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel;
        public float baseDamage, baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient;
        public DamageColorIndex damageColorIndex;
        public LoSType losType;
        public DamageTypeCombo damageType;

        // Every entity of another team within the radius, never the attacker.
        public Result Fire()
        {
            var hits = Object.FindObjectsOfType<HurtBox>()
                .Where(h => h.healthComponent && h.healthComponent.gameObject != attacker
                    && TeamComponent.Of(h.gameObject) != teamIndex
                    && Vector3.Distance(h.transform.position, position) <= radius)
                .GroupBy(h => h.healthComponent).Select(g => g.First()).ToArray();
            foreach (var hurtBox in hits)
            {
                // baseForce and bonusForce are never applied in this stub, unlike the game, which
                // pushes each body hit; losType is ignored as well.
                hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    damage = baseDamage,
                    attacker = attacker,
                    crit = crit,
                    procCoefficient = procCoefficient,
                    position = hurtBox.transform.position,
                    damageType = damageType
                });
            }
            return new Result { hitCount = hits.Length, hitPoints = hits.Select(h => new HitPoint { hurtBox = h }).ToArray() };
        }
    }
}

namespace RoR2.Orbs
{
    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance { get; private set; }
        readonly List<(Orb orb, float arrival)> flying = new List<(Orb, float)>();

        void Awake() { instance = this; }

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            flying.Add((orb, Time.fixedTime + orb.duration));
        }

        // Orbs arrive once their duration has passed.
        void FixedUpdate()
        {
            foreach (var entry in flying.ToArray())
            {
                if (entry.arrival > Time.fixedTime + 1e-4f) continue;
                flying.Remove(entry);
                entry.orb.OnArrival();
            }
        }
    }

    public class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;

        protected float distanceToTarget
        {
            get { return target ? Vector3.Distance(origin, target.transform.position) : 0f; }
        }

        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    public class GenericDamageOrb : Orb
    {
        public float speed = 60f;
        public float damageValue;
        public bool isCrit;
        public GameObject attacker;
        public TeamIndex teamIndex;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public float scale = 1f;

        public override void Begin()
        {
            duration = distanceToTarget / speed;
            GameObject effect = GetOrbEffect();
            if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = origin, scale = scale }, true);
        }

        protected virtual GameObject GetOrbEffect() { return null; }

        public override void OnArrival()
        {
            if (!target || !target.healthComponent) return;
            target.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damageValue,
                attacker = attacker,
                crit = isCrit,
                procCoefficient = procCoefficient,
                position = target.transform.position,
                damageType = damageType
            });
        }
    }

    public class HuntressArrowOrb : GenericDamageOrb
    {
        protected override GameObject GetOrbEffect()
        {
            return OrbStorageUtility.Get("Prefabs/Effects/OrbEffects/ArrowOrbEffect");
        }
    }

    public class LightningOrb : Orb
    {
        public enum LightningType { HuntressGlaive }

        public LightningType lightningType;
        public float damageValue;
        public bool isCrit;
        public GameObject attacker;
        public TeamIndex teamIndex;
        public float procCoefficient = 1f;
        public int bouncesRemaining;
        public List<HealthComponent> bouncedObjects;
        public float damageCoefficientPerBounce = 1f;
        public float range = 20f;
        public float speed = 40f;
        static readonly BullseyeSearch search = new BullseyeSearch();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Begin()
        {
            duration = distanceToTarget / speed;
            if (lightningType == LightningType.HuntressGlaive)
            {
                GameObject effect = OrbStorageUtility.Get("Prefabs/Effects/OrbEffects/HuntressGlaiveOrbEffect");
                if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = origin }, true);
            }
        }

        // Damages the target, then bounces on from it while bounces remain.
        public override void OnArrival()
        {
            if (!target) return;
            HealthComponent health = target.healthComponent;
            if (health) health.TakeDamage(new DamageInfo
            {
                damage = damageValue,
                attacker = attacker,
                crit = isCrit,
                procCoefficient = procCoefficient,
                position = target.transform.position
            });
            if (bouncesRemaining <= 0) return;
            if (bouncedObjects != null && health) bouncedObjects.Add(health);
            HurtBox next = PickNextTarget(target.transform.position);
            if (!next) return;
            var orb = (LightningOrb)MemberwiseClone();
            orb.bouncesRemaining = bouncesRemaining - 1;
            orb.damageValue = damageValue * damageCoefficientPerBounce;
            orb.origin = target.transform.position;
            orb.target = next;
            OrbManager.instance.AddOrb(orb);
        }

        // The nearest enemy within range not yet bounced to; corpses are not skipped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HurtBox PickNextTarget(Vector3 position)
        {
            var mask = TeamMask.allButNeutral;
            mask.RemoveTeam(teamIndex);
            search.searchOrigin = position;
            search.teamMaskFilter = mask;
            search.filterByDistinctEntity = true;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.maxDistanceFilter = range;
            search.RefreshCandidates();
            foreach (HurtBox hurtBox in search.GetResults())
            {
                if (bouncedObjects != null && bouncedObjects.Contains(hurtBox.healthComponent)) continue;
                if (bouncedObjects != null) bouncedObjects.Add(hurtBox.healthComponent);
                return hurtBox;
            }
            return null;
        }
    }
}
