/*
 * Plays the Chain Ballista special against enemy rows and checks the hit order, the damage, the
 * effects and the states' tuning. `Volley` drives every scenario: it starts a scene with the skill
 * in the special slot, fires the special, and then fires the overridden primary until the override
 * ends or its stock runs out. Hits and effects are read back through `Game`, which records every
 * damage event in one shared list.
 */
using System.Linq;
using BouncingHuntress.ChainBallista;
using RoR2;
using UnityEngine;
using Xunit;

namespace BouncingHuntress.Tests
{
    [Collection("game")]
    public class ChainBallistaTests
    {
        /// <summary>
        /// Ten enemies in a zigzag three units apart along z, each with 50 health, so one
        /// 108-damage hit kills any of them; for example, i = 3 gives (4, 19, 50).
        /// </summary>
        static readonly (float, float, float)[] Weak = Enumerable.Range(0, 10).Select(i => (i % 2 * 4f, 10f + i * 3, 50f)).ToArray();
        /// <summary>
        /// Spawned copies carry a "(Clone)" suffix, so an exact-name lookup of a live instance
        /// appends it to this name.
        /// </summary>
        const string Nova = "BouncingHuntress_Green_CaptainTazerNova";

        // Uses the special, then presses the primary at the first living enemy until the volley is spent.
        static CharacterBody Volley(params (float, float, float)[] enemies)
        {
            var huntress = Game.Start(3, enemies);
            huntress.skillLocator.special.ExecuteIfReady();
            var primary = huntress.skillLocator.primary;
            var strafe = primary.skillDef;
            // Waits up to 100 steps for the special to replace the primary; if the replacement
            // never happens, the loop below is skipped entirely.
            for (int i = 0; i < 100 && primary.skillDef == strafe; i++) Time.Step();
            while (primary.skillDef != strafe && primary.stock > 0)
            {
                // `First` throws when no living enemy is left, so each scenario must run out of
                // shots before it runs out of targets.
                var target = Object.FindObjectsOfType<HealthComponent>().First(h => h.alive && h.name.StartsWith("Enemy"));
                huntress.aimDirection = (target.transform.position - huntress.corePosition).normalized;
                primary.ExecuteIfReady();
                // Thirty steps between presses give each shot and its jumps time to land before
                // the next target is chosen.
                Game.Steps(30);
            }
            // Lets the trailing jumps and the blast finish before the caller reads `Hits`.
            Game.Steps(200);
            return huntress;
        }

        static float[] Repeat(float value, int count) { return Enumerable.Repeat(value, count).ToArray(); }

        [Fact]
        public void KillingFinalShotJumpsWhileItKillsAndDetonatesOnTheLastJump()
        {
            var huntress = Volley(Weak);
            // Each enemy is hit exactly once, in order, so every kill jumps on to the next enemy
            // in the row.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => "Enemy " + i), Game.HitNames());
            // With the `3 + jumps` split used below, nine full hits are the three shots plus six
            // jumps, and the final 54 is the blast.
            Assert.Equal(Repeat(108f, 9).Concat(new[] { 54f }), Game.Damages());
            var effects = Game.Effects();
            foreach (var name in new[] { "HuntressSnipeLeapEffect", "TracerHuntressSnipe", "HuntressSnipeHit", "MuzzleflashHuntressSnipe", "CaptainTazerNova" })
                Assert.Contains("BouncingHuntress_Green_" + name, effects);
            Assert.Equal(12f, Object.FindObjectsOfType<EffectComponent>().Single(e => e.name == Nova + "(Clone)").transform.localScale.x, 3);
            Assert.Equal(Shared.GreenFx.GreenHue, Game.Hue(huntress.GetComponent<CharacterModel>().temporaryOverlays.Single().originalMaterial.GetColor("_TintColor")), 2);
            // Once the volley ends, the primary is back on its own skill definition.
            Assert.Equal("HuntressBodyFireSeekingArrow", huntress.skillLocator.primary.skillDef.name);
        }

        [Fact]
        public void OnlyAKillingFinalShotChainsAndASurvivingJumpTargetEndsIt()
        {
            // The first enemy survives 108 three times (324 < 500), so no shot chains and only the
            // three shots land.
            Volley((0, 10, 500), (4, 13, 50));
            Assert.Equal(Repeat(108f, 3), Game.Damages());

            // Shots kill enemies 1 to 3 and jump on, but the 500-health fourth enemy survives its
            // jump, so exactly four hits land and no blast follows.
            Volley((0, 10, 50), (4, 13, 50), (0, 16, 50), (4, 19, 500), (0, 22, 50));
            Assert.Equal(new[] { "Enemy 1", "Enemy 2", "Enemy 3", "Enemy 4" }, Game.HitNames());
            Assert.DoesNotContain(Nova, Game.Effects());
        }

        [Fact]
        public void TheBlastGoesOffOnlyOnTheLastJump()
        {
            // Pairs of setting and expected jumps; a setting of 0 still yields one jump.
            foreach (var (setting, jumps) in new[] { (2, 2), (0, 1) })
            {
                using (Game.Set(ChainBallistaModule.MaxBounces, setting))
                {
                    Volley(Weak);
                    var damages = Game.Damages();
                    Assert.Equal(Repeat(108f, 3 + jumps), damages.Take(3 + jumps));
                    // There must be at least one hit after the full-damage ones, and each of them
                    // is blast damage.
                    Assert.NotEmpty(damages.Skip(3 + jumps));
                    Assert.All(damages.Skip(3 + jumps), d => Assert.Equal(54f, d));
                    Assert.Contains(Nova, Game.Effects());
                }
            }
        }

        [Fact]
        public void ChainStatesTakeBallistasTuningAndTheGreenPrefabs()
        {
            var shot = new FireChainSnipe();
            Assert.Equal(9f, shot.damageCoefficient);
            Assert.Equal(1f, shot.bulletRadius);
            Assert.Same(ChainBallistaModule.GreenTracer, shot.tracerEffectPrefab);
            Assert.Same(ChainBallistaModule.GreenHitEffect, shot.hitEffectPrefab);
            Assert.Same(ChainBallistaModule.GreenMuzzleFlash, shot.muzzleFlashPrefab);
            // The begin state's wind-up matches the vanilla arrow snipe, but it also has a nonzero
            // leap speed.
            Assert.Equal(new EntityStates.Huntress.BeginArrowSnipe().baseDuration, new BeginChainSnipe().baseDuration);
            Assert.NotEqual(0f, new BeginChainSnipe().jumpSpeed);
            Assert.Equal("FireArrowSnipe", new AimChainSnipe().primarySkillDef.name);
        }
    }
}
