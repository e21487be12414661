/*
 * Throws the Endless Glaive and the vanilla glaive at fixed enemy groups and checks which enemies
 * are hit, the damage per bounce and the effect prefabs. It also checks that the throw's static
 * fields are restored afterwards, even when firing throws. Some tests build a `LightningOrb`
 * directly through `Endless` and call `PickNextTarget` or `Begin` on it, which tests target
 * choice, the damage cap and the orb colour without a throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BouncingHuntress.Glaive;
using EntityStates.Huntress.HuntressWeapon;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using Xunit;

namespace BouncingHuntress.Tests
{
    [Collection("game")]
    public class GlaiveTests
    {
        /// <summary>
        /// Four 1000-health enemies close together near z 10 to 18, none of which can die, plus a
        /// fifth far off at (40, 60) that the assertions expect never to be hit.
        /// </summary>
        static readonly (float, float, float)[] Four = { (0, 10, 1000), (5, 12, 1000), (-5, 14, 1000), (0, 18, 1000), (40, 60, 1000) };

        static CharacterBody Throw(bool endless, int steps)
        {
            // Slot 1 puts the new variant on the secondary; slot 0 puts it on the primary instead,
            // so the secondary throws the vanilla glaive.
            var huntress = Game.Start(endless ? 1 : 0, Four);
            huntress.skillLocator.secondary.ExecuteIfReady();
            Game.Steps(steps);
            return huntress;
        }

        static string[] Once(int count) { return Enumerable.Range(1, count).Select(i => "Enemy " + i).ToArray(); }

        [Fact]
        public void EndlessGlaiveBouncesPastTheVanillaCountThroughEveryEnemyInRangeInGreen()
        {
            // One step is enough for the green charge effect to exist.
            Throw(true, 1);
            Assert.Contains("BouncingHuntress_Green_ChargeGlaive", Game.Effects());
            Game.Steps(400);
            var names = Game.HitNames();
            // The vanilla count is 6 bounces, shown below, which makes 7 hits with the first one,
            // so more than 7 proves the glaive bounced past it.
            Assert.True(names.Length > 7);
            // The set of enemies hit is exactly 1 to 4, so the far fifth enemy is never reached.
            Assert.Equal(Once(4), names.Distinct().OrderBy(n => n));
            // The index passed to the lambda is the position in the skipped sequence, so each name
            // is compared with the one before it: no enemy is hit twice in a row.
            Assert.All(names.Skip(1), (n, i) => Assert.NotEqual(names[i], n));
            var effects = Game.Effects();
            Assert.Contains("BouncingHuntress_Green_MuzzleflashGlaive", effects);
            Assert.Contains("BouncingHuntress_Green_HuntressGlaiveOrbEffect", effects);
            Assert.DoesNotContain("HuntressGlaiveOrbEffect", effects);
        }

        [Fact]
        public void ThrowStaticsAreRestoredAfterAnEndlessThrowAndLeftToAVanillaOne()
        {
            Throw(true, 60);
            // After an endless throw, the static bounce count and muzzle flash are back to their
            // vanilla values.
            Assert.Equal(6, ThrowGlaive.maxBounceCount);
            Assert.Equal("MuzzleflashGlaive", ThrowGlaive.muzzleFlashPrefab.name);

            // Taken together, these two assertions show the vanilla throw still hits each enemy
            // once and uses only the uncoloured effects.
            Throw(false, 400);
            Assert.Equal(Once(4), Game.HitNames().OrderBy(n => n));
            Assert.Equal(new[] { "HuntressGlaiveOrbEffect", "MuzzleflashGlaive" }, Game.Effects().Distinct().OrderBy(n => n));

            var failing = new ThrowEndlessGlaive();
            // The state has no owner here, so setting its private target by reflection and
            // invoking the fire method makes it throw; reflection wraps that in
            // `TargetInvocationException`.
            typeof(ThrowGlaive).GetField("target", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(failing, Game.Enemy(1).GetComponent<HurtBox>());
            Assert.Throws<TargetInvocationException>(() => typeof(ThrowGlaive).GetMethod("FireOrbGlaive", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(failing, null));
            // The statics must be restored on the throwing path as well.
            Assert.Equal(6, ThrowGlaive.maxBounceCount);
            Assert.Equal("MuzzleflashGlaive", ThrowGlaive.muzzleFlashPrefab.name);
        }

        [Fact]
        public void OncePerEnemyHitsEachEnemyInRangeOnce()
        {
            using (Game.Set(GlaiveModule.Mode, BounceMode.OncePerEnemy))
            {
                Throw(true, 400);
                Assert.Equal(Once(4), Game.HitNames().OrderBy(n => n));
            }
        }

        [Fact]
        public void DamageGrowsTenPercentABounceUpToTheCapAndNeverPasses1e30()
        {
            foreach (var cap in new[] { 6, 2, 0 })
            {
                using (Game.Set(GlaiveModule.GrowthStopsAfterBounce, cap))
                {
                    Throw(true, 400);
                    // Expected damage at bounce k is 30 × 1.1^min(k, cap), or uncapped when cap is
                    // 0; for example, cap 2 gives 30, 33, 36.3, 36.3, and cap 0 at k = 9 gives
                    // about 70.74.
                    var expected = Enumerable.Range(0, 10).Select(k => (float)Math.Round(30 * Math.Pow(1.1, cap > 0 ? Math.Min(k, cap) : k), 2));
                    Assert.Equal(expected, Game.Damages().Take(10), (a, b) => Math.Abs(a - b) < 0.02f);
                }
            }

            var orb = Endless(new Vector3(0f, 0f, 10f));
            orb.damageValue = 1e31f;
            // Choosing the next target clamps an oversized damage value down to 1e30.
            orb.PickNextTarget(orb.origin);
            Assert.Equal(1e30f, orb.damageValue);
        }

        static LightningOrb Endless(Vector3 origin)
        {
            return new LightningOrb
            {
                lightningType = LightningOrb.LightningType.HuntressGlaive,
                bouncesRemaining = int.MaxValue,
                bouncedObjects = new List<HealthComponent>(),
                teamIndex = TeamIndex.Player,
                range = 35f,
                origin = origin
            };
        }

        [Fact]
        public void AnEndlessGlaivePicksAgainPastACorpse()
        {
            // Enemy 1 has 0 health and sits 1 unit from the orb, while Enemy 2 is 10 units away.
            Game.Start(1, (0, 11, 0), (0, 20, 100));
            var vanilla = Endless(new Vector3(0f, 0f, 10f));
            vanilla.bouncesRemaining = 6;
            // A 6-bounce orb still picks the corpse, but the endless orb skips it and picks Enemy
            // 2.
            Assert.Equal("Enemy 1", vanilla.PickNextTarget(vanilla.origin).name);
            Assert.Equal("Enemy 2", Endless(vanilla.origin).PickNextTarget(vanilla.origin).name);
        }

        [Fact]
        public void OnlyAnEndlessOrbIsDrawnGreen()
        {
            Game.Start(1, (0, 10, 100));
            var endless = Endless(Vector3.zero);
            endless.target = Game.Enemy(1).GetComponent<HurtBox>();
            endless.Begin();
            Assert.Equal(new[] { "BouncingHuntress_Green_HuntressGlaiveOrbEffect" }, Game.Effects());

            // A fresh scene clears the effect spawned by the first `Begin`.
            Game.Start(1, (0, 10, 100));
            endless.bouncesRemaining = 6;
            endless.Begin();
            Assert.Equal(new[] { "HuntressGlaiveOrbEffect" }, Game.Effects());
            // The green clone does not replace the vanilla prefab under the shared storage path.
            Assert.Equal("HuntressGlaiveOrbEffect", OrbStorageUtility.Get("Prefabs/Effects/OrbEffects/HuntressGlaiveOrbEffect").name);
        }
    }
}
