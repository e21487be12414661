/*
 * Loads the game once for the "game" collection and gives tests a small scene API on top of it.
 * `GameFixture` deletes the stale config, loads the plug-in while capturing its console output,
 * snapshots the skill-name strings, loads content and hooks damage events into `Game.Hits`.
 * `Game.Start` clears that list for each scene, so every read of hits, damages or effects covers
 * only the current scene. Config changes made through `Set` are undone when the returned object is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BouncingHuntress;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BouncingHuntress.Tests
{
    // The game, loaded once per run: a language is current, the loader loads the plug-in, then
    // the game loads its content.
    public class GameFixture
    {
        public static readonly string ConfigPath = Path.Combine("BepInEx", "config", BouncingHuntressPlugin.GUID + ".cfg");
        public readonly string LoadLog;
        public readonly Dictionary<string, string> TextAtLoad = new Dictionary<string, string>();

        public GameFixture()
        {
            // Removing the file means the plug-in's entries start from their defaults instead of
            // values saved by an earlier run.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            Language.SetCurrentLanguage("en");
            var console = Console.Out;
            var log = new StringWriter();
            // Output written during plug-in loading goes into `LoadLog`; the `finally` restores
            // the real console even if loading throws.
            Console.SetOut(log);
            try { Chainloader.LoadPlugins(AppContext.BaseDirectory); }
            finally { Console.SetOut(console); }
            LoadLog = log.ToString();
            // Captures the name strings after the plug-in has loaded but before content loads.
            foreach (var token in Game.NameTokens) TextAtLoad[token] = Language.GetString(token);
            ContentManager.LoadContent();
            // Registered once and never removed, so hits from every later scene land in the same
            // static list until `Start` clears it.
            HealthComponent.onTakeDamage += (health, info) => Game.Hits.Add(new Game.Hit { name = health.name, damage = info.damage, proc = info.procCoefficient, time = Time.fixedTime });
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    // A small scene of the loaded game, as the example plays it.
    public static class Game
    {
        public struct Hit { public string name; public float damage, proc, time; }
        public static readonly List<Hit> Hits = new List<Hit>();
        public static readonly string[] NameTokens =
        {
            "HUNTRESS_PRIMARY_ENDLESSSTRAFE_NAME", "HUNTRESS_SECONDARY_ENDLESSGLAIVE_NAME",
            "HUNTRESS_UTILITY_PHASEBURST_NAME", "HUNTRESS_SPECIAL_CHAINBALLISTA_NAME"
        };

        // Huntress at the origin with the new skill in the given slot, aiming at the first enemy.
        public static CharacterBody Start(int slot, params (float x, float z, float health)[] enemies)
        {
            Stage.Load();
            Hits.Clear();
            // Every slot gets variant 0 except the chosen one, which gets variant 1; for example,
            // `Start(3, ...)` builds {0, 0, 0, 1}.
            var loadout = new int[4];
            loadout[slot] = 1;
            var huntress = Stage.SpawnHuntress(Vector3.zero, loadout);
            foreach (var e in enemies) Stage.SpawnEnemy(new Vector3(e.x, 0f, e.z), e.health);
            // Aims from the origin toward the first enemy on the ground plane; with no enemies the
            // aim is left as spawned.
            if (enemies.Length > 0) huntress.aimDirection = new Vector3(enemies[0].x, 0f, enemies[0].z).normalized;
            return huntress;
        }

        public static void Steps(int count)
        {
            for (int i = 0; i < count; i++) Time.Step();
        }

        public static string[] HitNames() { return Hits.Select(h => h.name).ToArray(); }
        /// <summary>
        /// Rounding to two decimals lets tests compare against literals such as 108f exactly.
        /// </summary>
        public static float[] Damages() { return Hits.Select(h => (float)Math.Round(h.damage, 2)).ToArray(); }
        /// <summary>
        /// Throws if no object with that name exists.
        /// </summary>
        public static HealthComponent Enemy(int n) { return GameObject.FindObjectsOfType<HealthComponent>().First(h => h.name == "Enemy " + n); }

        // Names of the effects spawned in this scene.
        public static string[] Effects()
        {
            // Dropping "(Clone)" lets spawned instances compare equal to the prefab names.
            return UnityEngine.Object.FindObjectsOfType<EffectComponent>().Select(e => e.name.Replace("(Clone)", "")).ToArray();
        }

        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            // The old value is captured now, so disposing restores what was set before this call,
            // even if the test fails inside a `using`.
            return new Restore(() => entry.Value = old);
        }

        public static float Hue(Color c)
        {
            float h, s, v;
            // `RGBToHSV` reports hue in the range 0 to 1, which is the scale all the hue
            // assertions use.
            Color.RGBToHSV(c, out h, out s, out v);
            return h;
        }

        class Restore : IDisposable
        {
            readonly Action undo;
            public Restore(Action undo) { this.undo = undo; }
            public void Dispose() { undo(); }
        }
    }
}
