/*
 * Fires the primary at enemies given as (x, z, health) and runs 300 steps. Each test then checks
 * the recorded hits for target order, damage, proc coefficient and effect names. Game.Set blocks
 * override one setting at a time.
 */
using System.Linq;
using BouncingHuntress.Strafe;
using RoR2;
using UnityEngine;
using Xunit;

namespace BouncingHuntress.Tests
{
    [Collection("game")]
    public class StrafeTests
    {
        /// <summary>
        /// Three enemies with 100 health each, the first straight ahead at z 10 and the others
        /// offset left and right further out.
        /// </summary>
        static readonly (float, float, float)[] Three = { (0, 10, 100), (4, 14, 100), (-4, 16, 100) };

        static void Shoot(params (float x, float z, float health)[] enemies)
        {
            Game.Start(0, enemies).skillLocator.primary.ExecuteIfReady();
            Game.Steps(300);
        }

        [Fact]
        public void ArrowHitsTheTrackedEnemyThenBouncesWithFallingDamage()
        {
            Shoot(Three);
            // Four hits are the first hit plus the default three bounces; Enemy 1 returns after
            // two others because only the enemy just hit is excluded.
            Assert.Equal(new[] { "Enemy 1", "Enemy 2", "Enemy 3", "Enemy 1" }, Game.HitNames());
            // Each bounce loses a quarter of the first hit's damage: 18 × (1 − 0.25) = 13.5, then
            // 9, then 4.5.
            Assert.Equal(new[] { 18f, 13.5f, 9f, 4.5f }, Game.Damages());
            Assert.Equal(new[] { 1f, 0.5f, 0.5f, 0.5f }, Game.Hits.Select(h => h.proc));
            var effects = Game.Effects();
            Assert.Contains("BouncingHuntress_Green_ArrowOrbEffect", effects);
            Assert.Contains("BouncingHuntress_Green_MuzzleflashHuntress", effects);
            // Only the green copies should play, never the original orb effect.
            Assert.DoesNotContain("ArrowOrbEffect", effects);
        }

        [Fact]
        public void SettingsCapTheBouncesEndThemAtZeroDamageAndScaleTheirProc()
        {
            using (Game.Set(StrafeModule.BouncesPerShot, 1))
            {
                Shoot(Three);
                Assert.Equal(new[] { 18f, 13.5f }, Game.Damages());
            }
            using (Game.Set(StrafeModule.BouncesPerShot, 0))
            using (Game.Set(StrafeModule.FalloffPerBounce, 0.5f))
            {
                Shoot(Three);
                // Endless bounces with falloff 0.5 give 18, then 9; the next hit would deal 0, so
                // the chain ends after two hits.
                Assert.Equal(new[] { 18f, 9f }, Game.Damages());
            }
            using (Game.Set(StrafeModule.BounceProcMultiplier, 1f))
            {
                Shoot(Three);
                Assert.All(Game.Hits, h => Assert.Equal(1f, h.proc));
            }
            using (Game.Set(StrafeModule.BouncesPerShot, 0))
            using (Game.Set(StrafeModule.FalloffPerBounce, 0f))
            {
                // Without falloff, 18 per hit kills each 40-health enemy on its third hit (54).
                // Only the 100-health enemy survives, and it alone cannot be bounced to again.
                Shoot((0, 10, 40), (4, 14, 40), (-4, 16, 100));
                Assert.True(Game.Hits.Count >= 8);
                Assert.All(Game.Damages(), d => Assert.Equal(18f, d));
                Assert.Equal(1, Object.FindObjectsOfType<HealthComponent>().Count(h => h.alive && h.name.StartsWith("Enemy")));
            }
        }

        [Fact]
        public void BouncesNeverReturnToTheOneJustHitAndSkipAlliesAndCorpses()
        {
            Shoot((0, 10, 100));
            // A lone enemy has no other target, so there is no bounce.
            Assert.Equal(new[] { "Enemy 1" }, Game.HitNames());

            // The zero-health middle enemy and the Huntress spawned at z 12 are never chosen, so
            // the chain alternates between Enemy 1 and Enemy 3.
            Game.Start(0, (0, 10, 100), (0, 11, 0), (0, 20, 100)).skillLocator.primary.ExecuteIfReady();
            Stage.SpawnHuntress(new Vector3(0f, 0f, 12f));
            Game.Steps(300);
            Assert.Equal(new[] { "Enemy 1", "Enemy 3", "Enemy 1", "Enemy 3" }, Game.HitNames());

            Shoot((0, 10, 100), (0, 10.5f, 100));
            // Even for neighbouring enemies, the bounce lands at least about 0.1 s after the first
            // hit; 0.099 allows for float error.
            Assert.True(Game.Hits[1].time - Game.Hits[0].time >= 0.099f);
        }
    }
}
