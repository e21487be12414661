/*
 * Tests that share the "game" collection's GameFixture check what the plugin leaves behind once
 * loaded. They check the config defaults written to disk, the load log line and one added variant
 * in each Huntress skill family. They also check the Harmony patches on Language.LoadStrings and
 * TemporaryOverlayInstance.AddToCharacterModel, and the registered content pack. Further tests
 * build a fresh pack after a queued effect has been destroyed, resolve name tokens before and
 * after switching language, and read description text while single settings are overridden inside
 * Game.Set using blocks. GreenFx.EffectsToRegister is static and shared, so any test that edits it
 * must put it back.
 */
using System.Collections;
using System.IO;
using System.Linq;
using BouncingHuntress.ChainBallista;
using BouncingHuntress.Glaive;
using BouncingHuntress.PhaseBurst;
using BouncingHuntress.Shared;
using BouncingHuntress.Strafe;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace BouncingHuntress.Tests
{
    [Collection("game")]
    public class StartTests
    {
        /// <summary>
        /// Shared fixture; LoadLog and TextAtLoad are read from it rather than recomputed, so they
        /// reflect the state at the moment the plugin loaded.
        /// </summary>
        readonly GameFixture game;
        public StartTests(GameFixture game) { this.game = game; }

        [Fact]
        public void LoaderLoadsThePluginWithItsSettingsSkillsAndPatches()
        {
            // Read from the file on disk, so these lines check the defaults that were written out,
            // not values held in memory.
            string config = File.ReadAllText(GameFixture.ConfigPath);
            foreach (var line in new[] { "[Endless Glaive]", "BounceMode = KeepBouncing", "GrowthStopsAfterBounce = 6",
                "[Bouncing Strafe]", "BouncesPerShot = 3", "FalloffPerBounce = 0.25", "[Phase Burst]", "Radius = 6",
                "[Chain Ballista]", "MaxBounces = 6", "BounceDelay = 0.15" })
                Assert.Contains(line, config);
            // The effect count is taken from the live list, so queueing another green effect does
            // not require editing this string.
            Assert.Contains("Bouncing Huntress loaded: 5 skills, " + GreenFx.EffectsToRegister.Count + " green effects.", game.LoadLog);

            // added[i] pairs with slots[i]: strafe is Primary, glaive Secondary, phase burst
            // Utility and chain ballista Special.
            var added = new[] { StrafeModule.EndlessStrafeSkillDef, GlaiveModule.EndlessGlaiveSkillDef,
                PhaseBurstModule.PhaseBurstSkillDef, ChainBallistaModule.ChainBallistaSkillDef };
            var slots = new[] { "Primary", "Secondary", "Utility", "Special" };
            for (int i = 0; i < 4; i++)
            {
                var family = Addressables.LoadAssetAsync<SkillFamily>("RoR2/Base/Huntress/HuntressBody" + slots[i] + "Family.asset").WaitForCompletion();
                // Comparing a bool sequence checks both count and position: exactly two variants,
                // the existing one first and the added def second.
                Assert.Equal(new[] { false, true }, family.variants.Select(v => v.skillDef == added[i]));
            }
            // The count must be exactly four, so any further postfix on LoadStrings fails this
            // assertion.
            Assert.Equal(4, Harmony.GetPatchInfo(AccessTools.Method(typeof(Language), "LoadStrings")).Postfixes.Count);
            // Harmony returns null patch info for an unpatched method, so NotNull shows at least
            // one patch is present.
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(TemporaryOverlayInstance), "AddToCharacterModel")));
        }

        [Fact]
        public void GameLoadsTheContentPack()
        {
            // Single throws on zero or several matches, so this also proves the pack is registered
            // exactly once.
            var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == BouncingHuntressPlugin.GUID);
            Assert.Equal(5, pack.skillDefs.Length);
            // ChainShotSkillDef sits in no family slot, which is how five skill defs can come from
            // four added skills.
            Assert.Contains(ChainBallistaModule.ChainShotSkillDef, pack.skillDefs);
            Assert.Equal(6, pack.entityStateTypes.Length);
            // Sequence equality is order-sensitive, so effect defs must keep the queue's order.
            Assert.Equal(GreenFx.EffectsToRegister, pack.effectDefs.Select(d => d.prefab));
        }

        [Fact]
        public void ContentPackDropsAGreenEffectDestroyedSinceItWasQueued()
        {
            var doomed = new GameObject("destroyed clone");
            // Queued into the shared static list, then destroyed before a new provider runs, to
            // check that generation skips it.
            GreenFx.EffectsToRegister.Add(doomed);
            Object.Destroy(doomed);
            // A fresh pack and provider leave the game's loaded pack untouched.
            var pack = new ContentPack();
            try
            {
                var provider = new BHContent();
                // Loading must finish before generation; Run steps each phase to completion
                // synchronously.
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                Run(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs { output = pack }));
            }
            finally { GreenFx.EffectsToRegister.Remove(doomed); }
            // After removal the list holds only live effects, so the pack must contain exactly
            // those, in order.
            Assert.Equal(GreenFx.EffectsToRegister, pack.effectDefs.Select(d => d.prefab));
        }

        /// <summary>
        /// Calls MoveNext until it returns false and ignores every yielded value, so no frames pass
        /// between steps.
        /// </summary>
        static void Run(IEnumerator phase) { while (phase.MoveNext()) { } }

        [Fact]
        public void SkillNamesReachALanguageCurrentAtLoadAndOneLoadedAfter()
        {
            var names = new[] { "Bouncing Strafe", "Endless Glaive", "Phase Burst", "Chain Ballista" };
            Assert.Equal(names, Game.NameTokens.Select(t => game.TextAtLoad[t]));
            // The names are expected in English even in a language loaded after the plugin.
            Language.SetCurrentLanguage("fr");
            Assert.Equal(names, Game.NameTokens.Select(Language.GetString));
            // The default of 3 bounces appears in the description.
            Assert.Contains("bounces up to <style=cIsUtility>3</style> times", Language.GetString(StrafeModule.DescriptionToken));
        }

        static string Text(string token)
        {
            // Resets to "en" on every call because another test may have left "fr" current.
            Language.SetCurrentLanguage("en");
            return Language.GetString(token);
        }

        [Theory]
        [InlineData(1, "1st")] [InlineData(2, "2nd")] [InlineData(3, "3rd")] [InlineData(4, "4th")]
        [InlineData(11, "11th")] [InlineData(12, "12th")] [InlineData(13, "13th")] [InlineData(21, "21st")]
        [InlineData(112, "112th")]
        public void DescriptionsNameTheGrowthCapAndTheDetonatingJumpByOrdinal(int n, string ordinal)
        {
            using (Game.Set(GlaiveModule.GrowthStopsAfterBounce, n))
            using (Game.Set(ChainBallistaModule.MaxBounces, n))
            {
                Assert.Contains("up to the <style=cIsDamage>" + ordinal + "</style> bounce.", Text(GlaiveModule.DescriptionToken));
                Assert.Contains("The " + ordinal + " jump detonates", Text(ChainBallistaModule.DescriptionToken));
            }
        }

        [Fact]
        public void DescriptionsFollowTheSettings()
        {
            using (Game.Set(StrafeModule.BouncesPerShot, 1))
                Assert.Contains("bounces up to <style=cIsUtility>1</style> time with", Text(StrafeModule.DescriptionToken));
            using (Game.Set(StrafeModule.FalloffPerBounce, 0f))
                Assert.EndsWith("<style=cIsUtility>3</style> times.", Text(StrafeModule.DescriptionToken));
            using (Game.Set(StrafeModule.BouncesPerShot, 0))
                Assert.EndsWith("bounces <style=cIsUtility>endlessly</style> between enemies.", Text(StrafeModule.DescriptionToken));

            Assert.Contains("bounces <style=cIsUtility>endlessly</style>", Text(GlaiveModule.DescriptionToken));
            using (Game.Set(GlaiveModule.Mode, BounceMode.OncePerEnemy))
                Assert.Contains("bounces to <style=cIsUtility>every enemy in range</style>", Text(GlaiveModule.DescriptionToken));
            using (Game.Set(GlaiveModule.GrowthStopsAfterBounce, 0))
                Assert.EndsWith("Damage increases by <style=cIsDamage>10%</style> per bounce.", Text(GlaiveModule.DescriptionToken));

            using (Game.Set(PhaseBurstModule.DamageCoefficient, 4.5f))
                Assert.Contains("deals <style=cIsDamage>450% damage</style>", Text(PhaseBurstModule.DescriptionToken));

            using (Game.Set(ChainBallistaModule.MaxBounces, 4))
            using (Game.Set(ChainBallistaModule.FinaleDamageFraction, 0.25f))
            {
                string text = Text(ChainBallistaModule.DescriptionToken);
                Assert.Contains("up to <style=cIsUtility>4</style> times", text);
                Assert.Contains("<style=cIsDamage>225% damage</style> in a large area", text);
            }
        }

        [Fact]
        public void FromStateConfigReadsANamedFieldOrGivesNull()
        {
            const string key = "RoR2/Base/Huntress/EntityStates.Huntress.Weapon.FireArrowSnipe.asset";
            // The lookups return null for a missing asset, a missing field, a field that is not a
            // GameObject (damageCoefficient) and an asset that does not supply the field.
            GameObject tracer = GreenFx.FromStateConfig<GameObject>(key, "tracerEffectPrefab");
            Assert.Equal("TracerHuntressSnipe", tracer.name);
            Assert.Null(GreenFx.FromStateConfig<GameObject>("RoR2/Base/Huntress/NoSuchState.asset", "tracerEffectPrefab"));
            Assert.Null(GreenFx.FromStateConfig<GameObject>(key, "noSuchField"));
            Assert.Null(GreenFx.FromStateConfig<GameObject>(key, "damageCoefficient"));
            Assert.Null(GreenFx.FromStateConfig<GameObject>("RoR2/Base/Huntress/HuntressBodyGlaive.asset", "tracerEffectPrefab"));
        }
    }
}
