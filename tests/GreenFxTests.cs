/*
 * Checks the shared green recolouring: the cloned skill prefabs, `Shift` on single colours and
 * every particle gradient mode, `GreenMaterial`, `CloneEffect` following prefab references,
 * `GreenIcon` cropping, and the overlay flag. Several tests build their own shaders, textures,
 * prefabs and sprites so the exact input is known. `EffectsToRegister` is shared with the loaded
 * plug-in, so the cloning test records its length and trims back to it afterwards.
 */
using System.Linq;
using BouncingHuntress.ChainBallista;
using BouncingHuntress.Glaive;
using BouncingHuntress.PhaseBurst;
using BouncingHuntress.Shared;
using BouncingHuntress.Strafe;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace BouncingHuntress.Tests
{
    /// <summary>
    /// A component whose GameObject fields hold references between prefabs, so tests can build
    /// chains and cycles for `CloneEffect` to follow.
    /// </summary>
    public class Linker : MonoBehaviour
    {
        public GameObject link;
        public GameObject[] links;
    }

    [Collection("game")]
    public class GreenFxTests
    {
        const float Green = GreenFx.GreenHue;
        /// <summary>
        /// Hue about 0.604, with saturation 0.8 and value 1: the maximum is b = 1, the minimum is r
        /// = 0.2, and (4 + (0.2 − 0.5) / 0.8) / 6 = 0.604.
        /// </summary>
        static readonly Color Blue = new Color(0.2f, 0.5f, 1f);

        static float StartHue(GameObject effect)
        {
            return Game.Hue(effect.GetComponent<ParticleSystem>().main.startColor.color);
        }

        [Fact]
        public void LoadedSkillsUseGreenClonesWhileTheVanillaPrefabsStayBlue()
        {
            var clones = new[] { StrafeModule.GreenArrowOrb, StrafeModule.GreenMuzzleFlash, GlaiveModule.GreenGlaiveOrb,
                GlaiveModule.GreenChargeEffect, GlaiveModule.GreenMuzzleFlash, PhaseBurstModule.BurstEffectPrefab,
                PhaseBurstModule.GreenBlinkEffect, ChainBallistaModule.GreenTracer, ChainBallistaModule.GreenHitEffect,
                ChainBallistaModule.GreenMuzzleFlash, ChainBallistaModule.GreenLeapFlash, ChainBallistaModule.FinaleEffectPrefab };
            foreach (var clone in clones)
            {
                Assert.StartsWith("BouncingHuntress_Green_", clone.name);
                // Each clone must have its particle start colour, light and first material tint
                // shifted, and must be queued for registration.
                Assert.Equal(Green, StartHue(clone), 2);
                Assert.Equal(Green, Game.Hue(clone.GetComponent<Light>().color), 2);
                Assert.Equal(Green, Game.Hue(clone.GetComponent<Renderer>().sharedMaterials[0].GetColor("_TintColor")), 2);
                Assert.Contains(clone, GreenFx.EffectsToRegister);
            }

            // The vanilla arrow orb keeps its blue particles and tint, which shows the clones are
            // copies rather than edits.
            var vanilla = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OrbEffects/ArrowOrbEffect");
            Assert.Equal(Game.Hue(Blue), StartHue(vanilla), 2);
            Assert.Equal(Game.Hue(Blue), Game.Hue(vanilla.GetComponent<Renderer>().sharedMaterials[0].GetColor("_TintColor")), 2);
            // The green orb's end effect is itself a green clone, while the vanilla orb still
            // points at the vanilla impact.
            var greenImpact = StrafeModule.GreenArrowOrb.GetComponent<OrbEffect>().endEffect;
            Assert.Equal("BouncingHuntress_Green_ArrowImpactEffect", greenImpact.name);
            Assert.Contains(greenImpact, GreenFx.EffectsToRegister);
            Assert.Equal("ArrowImpactEffect", vanilla.GetComponent<OrbEffect>().endEffect.name);
            // The endless strafe icon is recoloured too, checked on its first pixel.
            Assert.Equal(Green, Game.Hue(StrafeModule.EndlessStrafeSkillDef.icon.texture.GetPixels32()[0]), 2);
        }

        [Fact]
        public void ShiftChangesOnlyTheHueAndLeavesGreysAlone()
        {
            Color shifted = GreenFx.Shift(new Color(0.2f, 0.5f, 1f, 0.4f));
            float h, s, v;
            Color.RGBToHSV(shifted, out h, out s, out v);
            Assert.Equal(Green, h, 3);
            // Saturation and value come through unchanged from Blue, and so does the 0.4 alpha.
            Assert.Equal(0.8f, s, 3);
            Assert.Equal(1f, v, 3);
            Assert.Equal(0.4f, shifted.a, 3);

            Color.RGBToHSV(GreenFx.Shift(new Color(0.5f, 1f, 3f)), out h, out s, out v);
            // A channel above 1 keeps its value of 3, so HDR brightness is not clamped.
            Assert.Equal(3f, v, 3);

            // Saturation here is only 0.02 / 0.52 ≈ 0.038; a colour this close to grey comes back
            // unchanged.
            var grey = new Color(0.5f, 0.5f, 0.52f, 0.7f);
            Assert.Equal(grey, GreenFx.Shift(grey));
        }

        [Theory]
        [InlineData(ParticleSystemGradientMode.Color)]
        [InlineData(ParticleSystemGradientMode.TwoColors)]
        [InlineData(ParticleSystemGradientMode.Gradient)]
        [InlineData(ParticleSystemGradientMode.TwoGradients)]
        [InlineData(ParticleSystemGradientMode.RandomColor)]
        public void EveryGradientModeIsShiftedAndKept(ParticleSystemGradientMode mode)
        {
            var gradient = new Gradient { mode = GradientMode.Fixed };
            gradient.SetKeys(new[] { new GradientColorKey(Blue, 0f), new GradientColorKey(Blue, 1f) },
                new[] { new GradientAlphaKey(0.3f, 0f), new GradientAlphaKey(1f, 1f) });
            // Every field of the min-max gradient is filled with blue data, so whichever mode is
            // set has something to shift.
            var m = new ParticleSystem.MinMaxGradient(Blue, Blue) { mode = mode, color = Blue, gradient = gradient, gradientMin = gradient, gradientMax = gradient };

            var shifted = GreenFx.Shift(m);

            Assert.Equal(mode, shifted.mode);
            Color[] colors;
            Gradient[] gradients;
            switch (mode)
            {
                case ParticleSystemGradientMode.Color: colors = new[] { shifted.color }; gradients = new Gradient[0]; break;
                case ParticleSystemGradientMode.TwoColors: colors = new[] { shifted.colorMin, shifted.colorMax }; gradients = new Gradient[0]; break;
                case ParticleSystemGradientMode.TwoGradients: colors = new Color[0]; gradients = new[] { shifted.gradientMin, shifted.gradientMax }; break;
                // The Gradient and RandomColor modes both read the single `gradient` field.
                default: colors = new Color[0]; gradients = new[] { shifted.gradient }; break;
            }
            foreach (var g in gradients)
            {
                colors = colors.Concat(g.colorKeys.Select(k => k.color)).ToArray();
                Assert.Equal(GradientMode.Fixed, g.mode);
                // Shifting keeps the fixed mode and the 0.3 and 1 alpha keys.
                Assert.Equal(new[] { 0.3f, 1f }, g.alphaKeys.Select(k => k.alpha));
            }
            // Guards against `Assert.All` passing on an empty list.
            Assert.NotEmpty(colors);
            Assert.All(colors, c => Assert.Equal(Green, Game.Hue(c), 2));
            // The source gradient keeps its blue first key, so `Shift` does not edit its input.
            Assert.Equal(Game.Hue(Blue), Game.Hue(gradient.colorKeys[0].color), 3);
        }

        static Texture2D Texture(string name, int size, Color32 inside, Color32 outside, Rect region)
        {
            var texture = new Texture2D(size, size) { name = name };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = x >= region.x && x < region.x + region.width && y >= region.y && y < region.y + region.height ? inside : outside;
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        [Fact]
        public void GreenMaterialShiftsColoursAndColourTexturesButNotNormalMaps()
        {
            var shader = new Shader("test", ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
                ("_BumpMap", ShaderPropertyType.Texture), ("_NormalTex", ShaderPropertyType.Texture), ("_DistortionTex", ShaderPropertyType.Texture));
            var blue = Texture("blue", 4, Blue, Blue, new Rect(0, 0, 4, 4));
            var original = new Material(shader) { name = "matTest" };
            original.SetColor("_TintColor", Blue);
            // The same texture object sits in all four slots, so identity checks show which slots
            // were copied.
            foreach (var property in new[] { "_MainTex", "_BumpMap", "_NormalTex", "_DistortionTex" }) original.SetTexture(property, blue);

            var green = GreenFx.GreenMaterial(original);

            Assert.Equal("matTest_Green", green.name);
            Assert.Equal(Green, Game.Hue(green.GetColor("_TintColor")), 2);
            Assert.Equal(Game.Hue(Blue), Game.Hue(original.GetColor("_TintColor")), 3);
            var main = (Texture2D)green.GetTexture("_MainTex");
            // The main texture is replaced by a new, recoloured copy in which every pixel is
            // green.
            Assert.NotSame(blue, main);
            Assert.All(main.GetPixels32(), p => Assert.Equal(Green, Game.Hue(p), 2));
            // The bump, normal and distortion slots keep the original object unchanged.
            foreach (var map in new[] { "_BumpMap", "_NormalTex", "_DistortionTex" }) Assert.Same(blue, green.GetTexture(map));
            // A second call with the same original returns the cached result, and passing in an
            // already green material returns it unchanged.
            Assert.Same(green, GreenFx.GreenMaterial(original));
            Assert.Same(green, GreenFx.GreenMaterial(green));
        }

        static GameObject Prefab(string name)
        {
            // Marked as an asset, unlike the scene object built in the next test, which lacks the
            // flag and must not be cloned.
            var prefab = new GameObject(name) { asset = true };
            prefab.AddComponent<EffectComponent>();
            prefab.AddComponent<Linker>();
            return prefab;
        }

        [Fact]
        public void LinkedEffectsAreClonedThreeLinksDeepOnceEachAndNeverLiveObjects()
        {
            // The length before the test, so the `finally` removes only what this test queued.
            int queued = GreenFx.EffectsToRegister.Count;
            try
            {
                var chain = Enumerable.Range(0, 5).Select(i => Prefab("chain" + i)).ToArray();
                // Builds the chain chain0 → chain1 → chain2 → chain3 → chain4 through `link`;
                // `links` on chain0 holds the live object.
                for (int i = 0; i < 4; i++) chain[i].GetComponent<Linker>().link = chain[i + 1];
                var live = new GameObject("live");
                live.AddComponent<EffectComponent>();
                chain[0].GetComponent<Linker>().links = new[] { live };

                var clone = GreenFx.CloneEffect(chain[0]);

                var link = clone;
                for (int depth = 1; depth <= 3; depth++)
                {
                    link = link.GetComponent<Linker>().link;
                    Assert.Equal("BouncingHuntress_Green_chain" + depth, link.name);
                }
                // Cloning stops three links deep: the green chain3 still points at the original
                // chain4.
                Assert.Same(chain[4], link.GetComponent<Linker>().link);
                Assert.Same(live, clone.GetComponent<Linker>().links[0]);
                // The original prefab's reference is left untouched.
                Assert.Same(chain[1], chain[0].GetComponent<Linker>().link);
                Assert.Same(clone, GreenFx.CloneEffect(chain[0]));
                // Four queued: chain0's clone plus three linked ones, and the repeated call adds
                // none.
                Assert.Equal(4, GreenFx.EffectsToRegister.Count - queued);

                var a = Prefab("cycleA");
                var b = Prefab("cycleB");
                // A two-prefab cycle: a points to b and b points back to a.
                a.GetComponent<Linker>().links = new[] { b };
                b.GetComponent<Linker>().link = a;
                var greenA = GreenFx.CloneEffect(a);
                var greenB = greenA.GetComponent<Linker>().links[0];
                Assert.Equal("BouncingHuntress_Green_cycleB", greenB.name);
                // The green b links back to the green a rather than cloning a again.
                Assert.Same(greenA, greenB.GetComponent<Linker>().link);
                Assert.Same(b, a.GetComponent<Linker>().links[0]);
            }
            finally { GreenFx.EffectsToRegister.RemoveRange(queued, GreenFx.EffectsToRegister.Count - queued); }
        }

        [Fact]
        public void GreenIconIsCroppedToTheSpritesRectAndKeepsItsPivot()
        {
            var region = new Rect(4, 4, 8, 8);
            // Sixteen-pixel square: the 8 × 8 region at (4, 4) is full-bright blue, and the border
            // has value 0.5.
            var atlas = Texture("atlas", 16, Blue, new Color(0.1f, 0.25f, 0.5f), region);
            // Pivot (0.25, 0.75) is normalized; over an 8-pixel sprite it is (2, 6) in pixels,
            // which is what the green copy must report.
            var icon = Sprite.Create(atlas, region, new Vector2(0.25f, 0.75f), 50f);

            var green = GreenFx.GreenIcon(icon);

            Assert.Equal(8, green.texture.width);
            Assert.Equal(8, green.texture.height);
            Assert.Equal(2f, green.pivot.x, 3);
            Assert.Equal(6f, green.pivot.y, 3);
            Assert.Equal(50f, green.pixelsPerUnit);
            Assert.All(green.texture.GetPixels32(), p =>
            {
                float h, s, v;
                Color.RGBToHSV(p, out h, out s, out v);
                Assert.Equal(Green, h, 2);
                // Value 1 on every pixel shows no value-0.5 border pixel was copied, so the
                // texture was cropped to the region.
                Assert.Equal(1f, v, 2);
            });
        }

        [Fact]
        public void OverlaysTurnGreenOnlyWhileTheFlagIsSet()
        {
            var model = new GameObject("model").AddComponent<CharacterModel>();
            var flash = LegacyResourcesAPI.Load<Material>("Materials/matHuntressFlash");
            // With the flag off, the overlay keeps the same material object.
            var plain = new TemporaryOverlayInstance(model.gameObject) { originalMaterial = flash };
            plain.AddToCharacterModel(model);
            Assert.Same(flash, plain.originalMaterial);

            var tinted = new TemporaryOverlayInstance(model.gameObject) { originalMaterial = flash };
            GreenFx.GreenOverlays = true;
            // The flag is static, so `finally` clears it to keep it from leaking into other tests.
            try { tinted.AddToCharacterModel(model); }
            finally { GreenFx.GreenOverlays = false; }
            Assert.Equal(Green, Game.Hue(tinted.originalMaterial.GetColor("_TintColor")), 2);
            // Both overlays are added in order; the tinted one only had its material swapped.
            Assert.Equal(new[] { plain, tinted }, model.temporaryOverlays);
        }
    }
}
