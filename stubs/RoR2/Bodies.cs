// Stand-in for the game's characters: teams, bodies, health, hurtboxes, skills and their state
// machines, the character model's overlays, Huntress's tracker, and the host's spawning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { Neutral, Player, Monster }

    public struct TeamMask
    {
        int bits;
        public static TeamMask allButNeutral
        {
            get { return new TeamMask { bits = (1 << (int)TeamIndex.Player) | (1 << (int)TeamIndex.Monster) }; }
        }
        public void RemoveTeam(TeamIndex team) { bits &= ~(1 << (int)team); }
        public bool HasTeam(TeamIndex team) { return (bits & (1 << (int)team)) != 0; }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;

        internal static TeamIndex Of(GameObject go)
        {
            var team = go ? go.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.Neutral;
        }
    }

    [Flags] public enum DamageType { Generic = 0 }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special }
    public enum DamageColorIndex { Default }
    public enum AttackerFiltering { Default, NeverHitSelf }
    public struct ProcChainMask { }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        public static implicit operator DamageTypeCombo(DamageType type) { return new DamageTypeCombo { damageType = type }; }
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public bool crit;
        public float procCoefficient;
        public Vector3 position;
        public DamageTypeCombo damageType;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask { get { return 1 << intVal; } }
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 10 };
    }

    public class CharacterBody : MonoBehaviour
    {
        public float damage;
        public float crit;
        // Where the body aims; the host sets it as a player's camera would.
        public Vector3 aimDirection;
        static readonly System.Random random = new System.Random();

        /// <summary>
        /// Here the object's own position; the game's corePosition uses the body's core transform
        /// when it has one.
        /// </summary>
        public Vector3 corePosition { get { return transform.position; } }
        public TeamComponent teamComponent { get { return GetComponent<TeamComponent>(); } }
        public SkillLocator skillLocator { get { return GetComponent<SkillLocator>(); } }
        public HealthComponent healthComponent { get { return GetComponent<HealthComponent>(); } }

        /// <summary>
        /// Rolls with System.Random; the game's RollCrit goes through Util.CheckRoll with the
        /// master's luck.
        /// </summary>
        public bool RollCrit() { return crit > 0f && random.NextDouble() * 100.0 < crit; }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public bool alive { get { return health > 0f; } }
        public CharacterBody body { get { return GetComponent<CharacterBody>(); } }

        // Every hit a body takes, for the host to watch.
        public static event Action<HealthComponent, DamageInfo> onTakeDamage;

        // A corpse takes no more damage and stays in the scene.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive) return;
            // Raw damage comes straight off health here; the game's TakeDamage first applies armor
            // and spends barrier and shield.
            health -= damageInfo.damage;
            Debug.Log(name + " hit for " + damageInfo.damage.ToString("0.##") + (damageInfo.crit ? " (crit)" : "")
                + " by " + (damageInfo.attacker ? damageInfo.attacker.name : "nobody")
                + ", proc " + damageInfo.procCoefficient.ToString("0.##") + ": "
                + (alive ? health.ToString("0.##") + " health left" : "dies"));
            if (onTakeDamage != null) onTakeDamage(this, damageInfo);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Contextual, Replacement }

        public SkillDef skillDef { get; private set; }
        public int stock;
        public int maxStock { get { return skillDef ? skillDef.baseMaxStock : 0; } }

        SkillDef baseSkill;
        int baseStock;
        readonly List<(object source, SkillDef def)> overrides = new List<(object, SkillDef)>();

        internal void SetBaseSkill(SkillDef def) { skillDef = def; stock = maxStock; }

        // The host's part, a key press: spends a stock and starts the skill's state.
        public bool ExecuteIfReady()
        {
            // Only stock is checked here and nothing recharges it; the game's GenericSkill also
            // asks the skill def whether it is ready and regains stock over time.
            if (stock <= 0) return false;
            stock--;
            var machine = gameObject.GetComponents<EntityStateMachine>().First(m => m.customName == skillDef.activationStateMachineName);
            machine.SetNextState((EntityState)Activator.CreateInstance(skillDef.activationState.stateType));
            return true;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (overrides.Count == 0) { baseSkill = this.skillDef; baseStock = stock; }
            overrides.Add((source, skillDef));
            // The newest override wins whatever its priority; the game picks the override with the
            // highest priority.
            this.skillDef = skillDef;
            stock = maxStock;
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            int index = overrides.FindIndex(o => o.source == source && o.def == skillDef);
            if (index < 0) return;
            overrides.RemoveAt(index);
            if (overrides.Count == 0) { this.skillDef = baseSkill; stock = baseStock; }
            else { this.skillDef = overrides[overrides.Count - 1].def; stock = maxStock; }
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityState state { get; private set; }
        public bool destroying { get; private set; }
        EntityState nextState;

        public bool isIdle { get { return state is Idle && nextState == null; } }

        // The switch happens on the machine's next update.
        public void SetNextState(EntityState newState) { nextState = newState; }
        /// <summary>
        /// Always Idle in this stub; the game enters the machine's configured main state type.
        /// </summary>
        public void SetNextStateToMain() { nextState = new Idle(); }

        void FixedUpdate()
        {
            if (nextState != null)
            {
                var entering = nextState;
                nextState = null;
                if (state != null) state.OnExit();
                state = entering;
                entering.outer = this;
                entering.OnEnter();
            }
            if (state != null) state.FixedUpdate();
        }

        void OnDestroy()
        {
            destroying = true;
            if (state != null) state.OnExit();
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
    }

    public class TemporaryOverlayInstance
    {
        public readonly GameObject gameObject;
        public Material originalMaterial;
        public float duration;

        public TemporaryOverlayInstance(GameObject gameObject) { this.gameObject = gameObject; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddToCharacterModel(CharacterModel characterModel)
        {
            characterModel.temporaryOverlays.Add(this);
        }
    }

    public class HuntressTracker : MonoBehaviour
    {
        public float maxTrackingDistance = 60f;

        // The living enemy within range nearest the body's aim line.
        public HurtBox GetTrackingTarget()
        {
            var body = GetComponent<CharacterBody>();
            TeamIndex team = TeamComponent.Of(gameObject);
            // No aim angle limit here, so a target behind the body can be chosen; the game's
            // tracker searches only a cone around the aim.
            return UnityEngine.Object.FindObjectsOfType<HurtBox>()
                .Where(h => h.healthComponent && h.healthComponent.alive && TeamComponent.Of(h.gameObject) != team
                    && Vector3.Distance(h.transform.position, body.corePosition) <= maxTrackingDistance)
                .OrderBy(h => -Vector3.Dot((h.transform.position - body.corePosition).normalized, body.aimDirection.normalized))
                .FirstOrDefault();
        }
    }

    // The host's part: a new scene, and the bodies the game spawns in it.
    public static class Stage
    {
        static int enemies;

        // Destroys the scene's objects but those kept on load, and starts the scene's OrbManager.
        public static void Load()
        {
            foreach (var go in GameObject.live.ToArray())
            {
                if (go && go.transform.parent == null && go.scene.IsValid() && !UnityEngine.Object.keptOnLoad.Contains(go))
                    UnityEngine.Object.Destroy(go);
            }
            enemies = 0;
            new GameObject("OrbManager").AddComponent<OrbManager>();
        }

        // Huntress with one variant of each skill family (primary, secondary, utility, special).
        public static CharacterBody SpawnHuntress(Vector3 position, params int[] loadout)
        {
            var body = SpawnBody("Huntress", position, 110f, TeamIndex.Player);
            body.damage = 12f;
            var locator = body.gameObject.AddComponent<SkillLocator>();
            var skills = new GenericSkill[4];
            for (int i = 0; i < 4; i++)
            {
                skills[i] = body.gameObject.AddComponent<GenericSkill>();
                skills[i].SetBaseSkill(GameAssets.HuntressFamilies()[i].variants[loadout.Length > i ? loadout[i] : 0].skillDef);
            }
            locator.primary = skills[0];
            locator.secondary = skills[1];
            locator.utility = skills[2];
            locator.special = skills[3];
            body.gameObject.AddComponent<CharacterModel>();
            body.gameObject.AddComponent<HuntressTracker>();
            foreach (var name in new[] { "Body", "Weapon" })
            {
                var machine = body.gameObject.AddComponent<EntityStateMachine>();
                machine.customName = name;
                machine.SetNextStateToMain();
            }
            return body;
        }

        public static CharacterBody SpawnEnemy(Vector3 position, float health)
        {
            return SpawnBody("Enemy " + ++enemies, position, health, TeamIndex.Monster);
        }

        static CharacterBody SpawnBody(string name, Vector3 position, float health, TeamIndex team)
        {
            var go = new GameObject(name) { layer = LayerIndex.entityPrecise.intVal };
            go.transform.position = position;
            go.AddComponent<TeamComponent>().teamIndex = team;
            var healthComponent = go.AddComponent<HealthComponent>();
            healthComponent.health = health;
            go.AddComponent<HurtBox>().healthComponent = healthComponent;
            go.AddComponent<Collider>();
            var body = go.AddComponent<CharacterBody>();
            body.aimDirection = new Vector3(0f, 0f, 1f);
            return body;
        }
    }
}
