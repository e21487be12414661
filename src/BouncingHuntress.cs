/*
 * Sets up the mod. Awake gives GreenFx the plugin name, then lets each skill module bind its
 * config, build its skill and create its green effects. It then registers a content pack provider
 * and applies the Harmony patches. The modules' Init calls fill static lists in BHContent and
 * GreenFx, and BHContent later turns those lists into the game's content pack. For that reason
 * every module has to be initialised before the game asks providers for static content.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BouncingHuntress.ChainBallista;
using BouncingHuntress.Glaive;
using BouncingHuntress.PhaseBurst;
using BouncingHuntress.Shared;
using BouncingHuntress.Strafe;
using EntityStates;
using EntityStates.Huntress.HuntressWeapon;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BouncingHuntress
{
    [BepInPlugin(GUID, Name, Version)]
    public class BouncingHuntressPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.cyleno.BouncingHuntress";
        public const string Name = "BouncingHuntress";
        public const string Version = "1.1.0";

        void Awake()
        {
            // Set before any module runs, because the modules clone effects and GreenFx uses this
            // prefix in its holder name, clone names and log messages.
            GreenFx.Prefix = Name;

            // Each Init binds its config section, builds its skill, adds the skill and its state
            // types to BHContent and creates its green clones. All of this must be in the lists
            // before LoadStaticContentAsync takes its snapshot.
            GlaiveModule.Init(Config, Logger);
            StrafeModule.Init(Config, Logger);
            PhaseBurstModule.Init(Config, Logger);
            ChainBallistaModule.Init(Config, Logger);

            // Register the skills, their states and the green particle effects.
            ContentManager.collectContentPackProviders += add => add(new BHContent());

            var harmony = new Harmony(GUID);
            // Each PatchAll call applies only the Harmony attributes inside the class it is given.
            // The three LanguagePatches classes live in different namespaces, so they need
            // qualified names.
            harmony.PatchAll(typeof(GlaivePatches));
            harmony.PatchAll(typeof(Strafe.LanguagePatches));
            harmony.PatchAll(typeof(PhaseBurst.LanguagePatches));
            harmony.PatchAll(typeof(ChainBallista.LanguagePatches));
            harmony.PatchAll(typeof(SharedPatches));

            // Counts what the module Init calls added, which shows at load whether skills or
            // effects went missing.
            Logger.LogInfo("Bouncing Huntress loaded: " + BHContent.SkillDefs.Count + " skills, "
                + GreenFx.EffectsToRegister.Count + " green effects.");
        }
    }

    /// <summary>
    /// Feeds the game's content registry from the static lists that the modules fill during Awake.
    /// </summary>
    internal class BHContent : IContentPackProvider
    {
        internal static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        internal static readonly List<Type> StateTypes = new List<Type>();

        private readonly ContentPack contentPack = new ContentPack();

        public string identifier { get { return BouncingHuntressPlugin.GUID; } }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // ToArray snapshots the lists when static content loads, so anything added afterwards
            // is not registered.
            contentPack.skillDefs.Add(SkillDefs.ToArray());
            contentPack.entityStateTypes.Add(StateTypes.ToArray());

            var effectDefs = new List<EffectDef>();
            foreach (var effect in GreenFx.EffectsToRegister)
            {
                // Unity's bool conversion skips entries that are null or whose clone has been
                // destroyed.
                if (effect) effectDefs.Add(new EffectDef(effect));
            }
            contentPack.effectDefs.Add(effectDefs.ToArray());

            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Hands the pack built in LoadStaticContentAsync to the game; nothing is rebuilt here.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }

    // --- Shared: green temporary overlays on character models ---

    internal static class SharedPatches
    {
        /// <summary>
        /// Prefix, so the swap in GreenFx.OverlayPrefix happens before the overlay is attached to
        /// the model.
        /// </summary>
        [HarmonyPatch(typeof(TemporaryOverlayInstance), "AddToCharacterModel")]
        [HarmonyPrefix]
        static void AddOverlay_Prefix(TemporaryOverlayInstance __instance)
        {
            GreenFx.OverlayPrefix(__instance);
        }
    }
}
