/*
 * Casts Phase Burst, the utility variant that blinks and then bursts, and checks the burst's hits,
 * damage, size and effects. It also checks that a kill refunds a charge only below the maximum and
 * only while this skill is the utility's active definition. `Blink` starts the scene and casts
 * once; tests step time and read hits, stock and the nova clone found by `Burst`.
 */
using System.Linq;
using BouncingHuntress.PhaseBurst;
using BouncingHuntress.Shared;
using EntityStates.Huntress;
using RoR2;
using UnityEngine;
using Xunit;

namespace BouncingHuntress.Tests
{
    [Collection("game")]
    public class PhaseBurstTests
    {
        static CharacterBody Blink(params (float x, float z, float health)[] enemies)
        {
            // Slot 2 selects the new utility variant.
            var huntress = Game.Start(2, enemies);
            huntress.skillLocator.utility.ExecuteIfReady();
            return huntress;
        }

        static GameObject Burst()
        {
            // Returns null when no burst exists; `SingleOrDefault` throws if there are two.
            return Object.FindObjectsOfType<EffectComponent>().Select(e => e.gameObject)
                .SingleOrDefault(e => e.name == "BouncingHuntress_Green_CaptainTazerNova(Clone)");
        }

        [Fact]
        public void BlinkEndsInAGreenBurstWhoseKillRefundsTheCharge()
        {
            var huntress = Blink((0, 10, 30), (3, 9, 100), (0, 20, 100));
            // The cast spends a charge at once, so the stock reads 2.
            Assert.Equal(2, huntress.skillLocator.utility.stock);
            Game.Steps(100);

            Assert.Equal(8.8f, huntress.corePosition.z, 2);
            // The 30-health first enemy dies to 36 damage and the second takes the same hit; the
            // third, at z 20, is outside the burst.
            Assert.Equal(new[] { "Enemy 1", "Enemy 2" }, Game.HitNames());
            Assert.Equal(new[] { 36f, 36f }, Game.Damages());
            // The kill refunds the spent charge, bringing the stock from 2 back to 3.
            Assert.Equal(3, huntress.skillLocator.utility.stock);
            Assert.Equal(6f, Burst().transform.localScale.x, 3);
            Assert.Equal(new[] { "BouncingHuntress_Green_CaptainTazerNova", "BouncingHuntress_Green_HuntressBlinkEffect" },
                Game.Effects().Distinct().OrderBy(n => n));
            var overlay = huntress.GetComponent<CharacterModel>().temporaryOverlays.Single();
            Assert.Equal(GreenFx.GreenHue, Game.Hue(overlay.originalMaterial.GetColor("_TintColor")), 2);
        }

        [Fact]
        public void ChargeComesBackOnlyForAKillBelowTheMaximumWhilePhaseBurstIsTheUtility()
        {
            var huntress = Blink((0, 10, 100));
            Game.Steps(100);
            // The 100-health enemy survives 36 damage, so no charge comes back.
            Assert.Equal(2, huntress.skillLocator.utility.stock);

            huntress = Blink((0, 10, 30));
            // The stock is already at 3, and it stays there after the kill.
            huntress.skillLocator.utility.stock = 3;
            Game.Steps(100);
            Assert.Equal(3, huntress.skillLocator.utility.stock);

            huntress = Blink((0, 10, 30));
            var utility = huntress.skillLocator.utility;
            // A copy of the definition counts as a different skill, so while it overrides the
            // utility the kill refunds nothing.
            var phaseBlink = Object.Instantiate(utility.skillDef);
            utility.SetSkillOverride(this, phaseBlink, GenericSkill.SkillOverridePriority.Contextual);
            utility.stock = 0;
            Game.Steps(100);
            Assert.False(Game.Enemy(1).alive);
            Assert.Equal(0, utility.stock);
            utility.UnsetSkillOverride(this, phaseBlink, GenericSkill.SkillOverridePriority.Contextual);
            // Removing the override shows the Phase Burst stock at 2, the charge spent on the
            // cast.
            Assert.Equal(2, utility.stock);
        }

        [Fact]
        public void NoBurstWhenTheStateMachineIsDestroyed()
        {
            var huntress = Blink((0, 3, 30));
            Game.Steps(3);
            // Destroying the body a few steps into the blink must stop both the damage and the
            // burst.
            Object.Destroy(huntress.gameObject);
            Game.Steps(100);
            Assert.Empty(Game.Hits);
            Assert.Null(Burst());
        }

        [Fact]
        public void RadiusHasAFloorAndTheVisualFollowsRadiusTimesSize()
        {
            // A radius of 0 is raised to a floor that still reaches the first enemy but not the
            // one 0.7 further along.
            using (Game.Set(PhaseBurstModule.Radius, 0f))
            using (Game.Set(PhaseBurstModule.VisualScale, 2f))
            {
                Blink((0, 9.2f, 100), (0, 9.9f, 100));
                Game.Steps(100);
                Assert.Equal(new[] { "Enemy 1" }, Game.HitNames());
                // Scale 1 with a visual size of 2 puts the floored radius at 0.5, by the
                // radius-times-size rule.
                Assert.Equal(1f, Burst().transform.localScale.x, 3);
            }
        }

        [Fact]
        public void PhaseBurstTakesPhaseBlinksTuning()
        {
            var burst = new PhaseBurstState();
            var blink = new MiniBlinkState();
            Assert.NotEqual(0f, blink.duration);
            // Duration and blink speed are copied from the mini blink state, whose duration is
            // nonzero.
            Assert.Equal(blink.duration, burst.duration);
            Assert.Equal(blink.blinkSpeed, burst.blinkSpeed);
        }
    }
}
