// The host's part: loads the plug-in as the loader does, loads content and language as the game
// does, shows Huntress's loadout, then plays a skill in a small scene and prints what happens.
//   dotnet run --project example -- [strafe|glaive|burst|ballista] [x,z,health ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

static class Program
{
    /// <summary>
    /// Slot names in loadout order; index i also chooses the skill locator's slot in Play and
    /// builds the family asset path in Family.
    /// </summary>
    static readonly string[] Slots = { "Primary", "Secondary", "Utility", "Special" };
    /// <summary>
    /// Accepted first arguments; a scene's index here is the slot it tests, so strafe plays the
    /// primary, glaive the secondary, burst the utility and ballista the special.
    /// </summary>
    static readonly string[] Scenes = { "strafe", "glaive", "burst", "ballista" };
    /// <summary>
    /// Fixed time of the latest hit on any body; the onTakeDamage handler sets it and
    /// StepUntilQuiet reads it to find two quiet seconds.
    /// </summary>
    static float lastHit;

    static int Main(string[] args)
    {
        // Enemies are parsed and the skill name checked before anything is loaded, so bad input
        // only prints usage and returns exit code 2.
        var enemies = new List<Vector3>();
        foreach (var arg in args.Skip(1))
        {
            var parts = arg.Split(',');
            float x, z, health;
            if (parts.Length != 3 || !Parse(parts[0], out x) || !Parse(parts[1], out z) || !Parse(parts[2], out health))
                return Usage("'" + arg + "' is not x,z,health");
            // Health is carried in the y component and read back as e.y in Play, which spawns the
            // enemy on the ground; for example '3,8,50' becomes (3, 50, 8).
            enemies.Add(new Vector3(x, health, z));
        }
        // Only the first argument can name a skill, and Skip(1) above never parses it, so a
        // coordinate given first fails here as an unknown skill; no arguments at all plays every
        // scene.
        if (args.Length > 0 && !Scenes.Contains(args[0])) return Usage("unknown skill '" + args[0] + "'");

        // Plug-ins load before content, and the plug-in's pack is then taken as the last loaded
        // one.
        Chainloader.LoadPlugins(AppContext.BaseDirectory);
        ContentManager.LoadContent();
        // Every Language.GetString below needs the language set first.
        Language.SetCurrentLanguage("en");
        // Every hit moves lastHit forward, which keeps StepUntilQuiet stepping while damage is
        // still landing.
        HealthComponent.onTakeDamage += (health, info) => lastHit = Time.fixedTime;

        foreach (var pack in ContentManager.allLoadedContentPacks)
            Console.WriteLine("Content pack " + pack.identifier + ": " + pack.skillDefs.Length + " skill defs, "
                + pack.entityStateTypes.Length + " state types, " + pack.effectDefs.Length + " effect defs");
        // Last() needs at least one loaded pack; the plug-in's own pack is expected to be the
        // final one.
        var ours = ContentManager.allLoadedContentPacks.Last();
        Console.WriteLine("Green effects: " + string.Join(", ", ours.effectDefs.Select(d => d.prefab.name)));
        for (int i = 0; i < 4; i++)
        {
            Console.WriteLine(Slots[i] + ":");
            foreach (var variant in Family(i).variants)
            {
                var skill = variant.skillDef;
                // The "0" format rounds the hue to whole degrees, so 87.6 prints as 88°.
                Console.WriteLine("  " + Language.GetString(skill.skillNameToken) + " (icon hue "
                    + IconHue(skill.icon).ToString("0") + "°): " + Language.GetString(skill.skillDescriptionToken));
            }
        }

        // A named skill plays only its own scene; otherwise all four play in Scenes order, each on
        // a freshly loaded stage.
        foreach (var scene in args.Length > 0 ? new[] { args[0] } : Scenes)
        {
            Console.WriteLine();
            Console.WriteLine("=== " + scene + " ===");
            Play(scene, enemies);
        }
        return 0;
    }

    static bool Parse(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    static int Usage(string problem)
    {
        Console.Error.WriteLine(problem + ". Usage: dotnet run --project example -- [strafe|glaive|burst|ballista] [x,z,health ...]");
        return 2;
    }

    static SkillFamily Family(int slot)
    {
        return Addressables.LoadAssetAsync<SkillFamily>("RoR2/Base/Huntress/HuntressBody" + Slots[slot] + "Family.asset").WaitForCompletion();
    }

    // What the loadout screen shows: the hue of the icon's centre pixel, read back from the GPU.
    static float IconHue(Sprite icon)
    {
        // ReadPixels reads from the active render texture, so the sprite's whole texture is first
        // blitted into a temporary ARGB32 target that can be read back.
        var buffer = RenderTexture.GetTemporary(icon.texture.width, icon.texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(icon.texture, buffer);
        RenderTexture.active = buffer;
        var pixel = new Texture2D(1, 1);
        // Reads the one pixel at the centre of the sprite's rect inside its texture; a rect at
        // (64, 0) sized 32×32 reads pixel (80, 16).
        pixel.ReadPixels(new Rect(icon.textureRect.x + icon.textureRect.width / 2, icon.textureRect.y + icon.textureRect.height / 2, 1, 1), 0, 0, false);
        // The active target is cleared before the temporary buffer is released, so the released
        // buffer is not left active.
        RenderTexture.active = null;
        RenderTexture.ReleaseTemporary(buffer);
        float hue, saturation, value;
        Color.RGBToHSV(pixel.GetPixels32()[0], out hue, out saturation, out value);
        // RGBToHSV gives hue from 0 to 1; times 360 gives degrees, so 0.5 becomes 180.
        return hue * 360f;
    }

    static void Play(string scene, List<Vector3> given)
    {
        int slot = Array.IndexOf(Scenes, scene);
        // Enemies from the command line replace the default pack in every scene played.
        var pack = given.Count > 0 ? given : DefaultPack(scene);
        // Loading the stage first clears bodies left over from an earlier scene.
        Stage.Load();
        var loadout = new int[4];
        // Only the tested slot gets its family's last variant, the others stay at index 0; a
        // family with two variants gives index 1 here.
        loadout[slot] = Family(slot).variants.Length - 1;
        var huntress = Stage.SpawnHuntress(Vector3.zero, loadout);
        var enemies = pack.Select(e => Stage.SpawnEnemy(new Vector3(e.x, 0f, e.z), e.y)).ToList();
        foreach (var enemy in enemies)
            Console.WriteLine(enemy.name + " at " + enemy.corePosition + ", health " + enemy.healthComponent.health);
        // Aiming before the press points Huntress at the first living enemy for the state about to
        // start.
        Aim(huntress, enemies);
        // The array follows Slots' order, so indexing by slot picks the skill being tested.
        var skill = new[] { huntress.skillLocator.primary, huntress.skillLocator.secondary, huntress.skillLocator.utility, huntress.skillLocator.special }[slot];
        Console.WriteLine("Huntress uses " + Language.GetString(skill.skillDef.skillNameToken) + " (stock " + skill.stock + "/" + skill.maxStock + ")");
        // The press spends stock at once, but the state only starts on a later step, which is why
        // stock is printed both before and after.
        skill.ExecuteIfReady();
        Console.WriteLine("Stock after the press: " + skill.stock + "/" + skill.maxStock);
        // Ballista swaps the primary for its shots, so Volley fires them before the wait for
        // quiet.
        if (scene == "ballista") Volley(huntress, enemies);
        StepUntilQuiet(huntress);

        if (scene == "burst") Console.WriteLine("Huntress ends at " + huntress.corePosition);
        // Each overlay's hue is taken from its material's _TintColor.
        foreach (var overlay in huntress.GetComponent<CharacterModel>().temporaryOverlays)
        {
            float hue, saturation, value;
            Color.RGBToHSV(overlay.originalMaterial.GetColor("_TintColor"), out hue, out saturation, out value);
            Console.WriteLine("Overlay on Huntress: " + overlay.originalMaterial.name + " (hue " + (hue * 360f).ToString("0") + "°)");
        }
        Console.WriteLine("Stock at the end: " + skill.stock + "/" + skill.maxStock);
        // Corpses stay in the scene, so the living are picked by their health component.
        Console.WriteLine("Alive: " + string.Join(", ", enemies.Where(e => e.healthComponent.alive).Select(e => e.name)));
    }

    // Presses the primary, aiming at the first living enemy, while Ballista's shot is on it.
    static void Volley(CharacterBody huntress, List<CharacterBody> enemies)
    {
        var primary = huntress.skillLocator.primary;
        var strafe = primary.skillDef;
        // Waits at most 100 steps for the special's state to replace the primary's skill def,
        // which marks the start of the override.
        for (int i = 0; i < 100 && primary.skillDef == strafe; i++) Time.Step();
        // Fires while the override lasts and its stock remains, so the loop ends when the primary
        // returns to its own skill or the shots run out.
        while (primary.skillDef != strafe && primary.stock > 0)
        {
            // Aiming again before each shot moves fire to the next living enemy once one dies.
            Aim(huntress, enemies);
            Console.WriteLine("Huntress fires from " + huntress.corePosition);
            primary.ExecuteIfReady();
            // The Body machine is left out because it holds the barrage state the whole time; only
            // the other machines must go idle, within 100 steps.
            for (int i = 0; i < 100 && !huntress.gameObject.GetComponents<EntityStateMachine>().All(m => m.isIdle || m.customName == "Body"); i++) Time.Step();
            Time.Step();
        }
    }

    static void Aim(CharacterBody huntress, List<CharacterBody> enemies)
    {
        var target = enemies.FirstOrDefault(e => e.healthComponent.alive);
        // With every enemy dead the aim stays as it was; the direction is normalized, so only the
        // bearing matters.
        if (target) huntress.aimDirection = (target.corePosition - huntress.corePosition).normalized;
    }

    // Steps the game until its state machines are idle and nothing has been hit for two seconds.
    static void StepUntilQuiet(CharacterBody huntress)
    {
        // Resetting the clock here means at least two seconds are stepped even when nothing is
        // hit.
        lastHit = Time.fixedTime;
        // 30000 steps bound the wait if states never settle or hits keep landing.
        for (int i = 0; i < 30000; i++)
        {
            Time.Step();
            // Both must hold: two seconds without a hit and every state machine idle, so an orb
            // still flying or a state still running keeps the game stepping.
            if (Time.fixedTime - lastHit >= 2f && huntress.gameObject.GetComponents<EntityStateMachine>().All(m => m.isIdle)) return;
        }
    }

    // A few enemies within reach of each skill; (x, health, z).
    static List<Vector3> DefaultPack(string scene)
    {
        switch (scene)
        {
            case "strafe": return new List<Vector3> { new Vector3(0, 100, 10), new Vector3(4, 100, 14), new Vector3(-4, 120, 16) };
            // The last enemy at (40, 60) is about 72 units from Huntress, beyond HuntressTracker's
            // default 60, so it cannot be the first target.
            case "glaive": return new List<Vector3> { new Vector3(0, 60, 10), new Vector3(5, 60, 12), new Vector3(-5, 60, 14), new Vector3(0, 150, 18), new Vector3(40, 60, 60) };
            case "burst": return new List<Vector3> { new Vector3(0, 30, 10), new Vector3(3, 100, 9), new Vector3(0, 100, 20) };
            // Ten enemies in two columns: i % 2 * 4 alternates x between 0 and 4 while z rises by
            // 3 from 10, so i = 3 gives (4, 50, 19).
            default: return Enumerable.Range(0, 10).Select(i => new Vector3(i % 2 * 4, 50, 10 + i * 3)).ToList();
        }
    }
}
