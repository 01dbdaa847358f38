/*
 * Builds the mod's whole BepInEx configuration in one constructor pass: each ConfigEntry is bound
 * from the given ConfigFile under a numbered section and a key, with a default and a description.
 * Describe wraps each text in a ConfigDescription that carries an optional AcceptableValueRange
 * and a ConfigurationManagerAttributes object holding the row's Order. The Verification switches
 * are built from the same ConfigFile, each from a label and an explanation. Every field is
 * readonly and set only by the constructor, so one instance, once built, holds every entry.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SteadyFrame.Core
{
    /// <summary>
    /// The mod's BepInEx configuration: the sections, names, defaults and
    /// descriptions shown by r2modman and BepInEx.ConfigurationManager.
    /// </summary>
    internal sealed class SteadySettings
    {
        /// <summary>
        /// Section names carry a numeric prefix, so wherever sections are sorted by name they keep
        /// this order; changing a name or key moves the setting, and a value saved under the old
        /// name is no longer read.
        /// </summary>
        private const string General = "1 - General";
        private const string Modules = "2 - Modules";
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<bool> TransitionsModule;
        public readonly ConfigEntry<bool> SceneStreamingModule;
        public readonly ConfigEntry<bool> TerrainModule;
        public readonly ConfigEntry<bool> StructuresModule;
        public readonly ConfigEntry<bool> GrassModule;
        public readonly ConfigEntry<bool> HousekeepingModule;
        public readonly ConfigEntry<bool> ReuseCollisionCallbacks;
        /// <summary>
        /// Section constants sit next to the fields they hold; only the strings reach the config
        /// file, not where they are declared.
        /// </summary>
        private const string Transitions = "3 - Transitions";
        public readonly ConfigEntry<float> PortalDungeonFade;
        public readonly ConfigEntry<float> PortalCooldown;
        public readonly ConfigEntry<bool> PortalNarrowRange;
        public readonly ConfigEntry<bool> PortalDeferNature;
        private const string Multiplayer = "4 - Multiplayer";
        public readonly ConfigEntry<bool> PortalInterestEnabled;
        public readonly ConfigEntry<bool> PortalSendBoost;
        private const string Streaming = "5 - Object streaming";
        public readonly ConfigEntry<bool> SkipIdlePasses;
        public readonly ConfigEntry<bool> UnloadByZone;
        public readonly ConfigEntry<float> DungeonBudgetMs;
        private const string Grass = "6 - Grass";
        public readonly ConfigEntry<float> GrassBudgetMs;
        public readonly ConfigEntry<bool> GrassDraw;
        public readonly ConfigEntry<bool> GrassArrays;
        public readonly ConfigEntry<bool> GpuGrass;
        public readonly ConfigEntry<bool> MistSnapshot;
        private const string TerrainSection = "8 - Terrain";
        public readonly ConfigEntry<bool> KeepUnchangedMeshes;
        /// <summary>
        /// Verification objects are built from the ConfigFile with a label and an explanation; what
        /// they bind and where is decided by the Verification type.
        /// </summary>
        public readonly Verification VerifyUnchangedMeshes;
        public readonly Verification VerifyIdlePass;
        public readonly Verification VerifyUnload;
        public readonly Verification VerifyGrassDraw;
        public readonly Verification VerifyGpuGrass;
        public readonly Verification VerifyGpuGrassBuffers;
        public readonly Verification VerifyMistSnapshot;
        public readonly Verification VerifyDungeonSpawn;

        /// <summary>
        /// A null range leaves the value unlimited; only Order is set on the attributes, so
        /// Browsable stays null and the row keeps the panel's default visibility.
        /// </summary>
        private static ConfigDescription Describe(string text, int order, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = order });

        /// <summary>
        /// Bind returns the value already saved in the config file when the section and key exist
        /// there; the default given here applies only to a new or missing entry.
        /// </summary>
        public SteadySettings(ConfigFile cfg)
        {
            // Enabled is the only entry in General, so its Order of 0 has nothing to sort against.
            Enabled = cfg.Bind(General, "Enabled", true, Describe(
                "Enable SteadyFrame. Turning it off stops everything that can stop at once; the rest stops after a restart. "
                + "Started with it off, SteadyFrame changes nothing, and turning it on takes effect after a restart.",
                0));
            // Within Modules the Orders run 40, 30, 20, 10, 5, 3, 2, 1; ConfigurationManager lists
            // higher Order first, so Transitions heads the section and Mist emission lookups ends
            // it.
            TransitionsModule = cfg.Bind(Modules, "Transitions", true, Describe(
                "Faster portal travel and dungeon entrances, with the game's arrival checks kept; also everything in 4 - Multiplayer. Restart required.", 40));
            SceneStreamingModule = cfg.Bind(Modules, "Object streaming", true, Describe(
                "How world objects are created and removed around you, including the faster object creation under a portal's loading screen. Restart required.", 30));
            TerrainModule = cfg.Bind(Modules, "Terrain", true, Describe(
                "How ground is built and rebuilt, including creating the destination's zones in a batch under a portal's loading screen. Restart required.", 20));
            StructuresModule = cfg.Bind(Modules, "Structures", true, Describe(
                "Keeps buildings from being judged for support while the objects under them are still appearing. Restart required.", 10));
            GrassModule = cfg.Bind(Modules, "Grass", true, Describe(
                "How grass is rebuilt after the ground around you changes, and kept up as you move without going over every patch each frame. Restart required.", 5));
            HousekeepingModule = cfg.Bind(Modules, "Housekeeping", true, Describe(
                "Small fixes that change no result: less garbage from collisions and world-object data, a loading screen that could hang for ever, log lines written every frame. Restart required.", 3));
            // Mist emission lookups is bound in the Modules section even though its text calls it
            // part of Housekeeping, and its Order of 1 places it after Reuse collision data at 2.
            MistSnapshot = cfg.Bind(Modules, "Mist emission lookups", true, Describe(
                "Mistlands mist reads every mist area's position again for each particle it places. Read them once per update instead; the same particles are placed. Part of Housekeeping. Applies at once.", 1));
            ReuseCollisionCallbacks = cfg.Bind(Modules, "Reuse collision data", true, Describe(
                "Let Unity reuse one collision object for collision callbacks instead of making a new one each time. The game never keeps one; a mod that did would see it overwritten. Applies at once.", 2));
            // The range clamps out-of-bounds values: a saved fade of 3 is read as 2, and a
            // negative one as 0, which the text treats as the instant switch and the default.
            PortalDungeonFade = cfg.Bind(Transitions, "Dungeon fade", 0f, Describe(
                "Seconds of fade to black when entering or leaving a dungeon, 0 to 2. "
                + "The screen darkens over this time, you are moved while it is black, and it clears again over the same time. "
                + "0 keeps the instant switch; vanilla takes about three seconds in all. Portal travel is not affected.", 40,
                new AcceptableValueRange<float>(0f, 2f)));
            // Here the lower bound is 0.1, not 0, so a saved cooldown of 0 is clamped to 0.1; the
            // 0.5 default lies inside the range.
            PortalCooldown = cfg.Bind(Transitions, "Teleport cooldown", 0.5f, Describe(
                "Seconds before another teleport is allowed, 0.1 to 2. Vanilla waits two; a short pause is kept so "
                + "that one key press cannot send you straight back through the portal you arrived at.", 30,
                new AcceptableValueRange<float>(0.1f, 2f)));
            // Both loading-screen options default to true and are plain switches with no range;
            // Order 20 lists this one above Defer distant nature at 10.
            PortalNarrowRange = cfg.Bind(Transitions, "Narrow range while loading", true, Describe(
                "While the loading screen is up, create only the area the arrival waits for (three by three sectors "
                + "instead of five by five). The rest is created after you arrive, so distant vegetation and buildings "
                + "appear over the following seconds. Off: a longer loading screen, a complete view on arrival.", 20));
            PortalDeferNature = cfg.Bind(Transitions, "Defer distant nature", true, Describe(
                "While the loading screen is up, create built pieces and everything the arrival needs before distant "
                + "rocks, trees and bushes. Nothing is skipped; the remaining vegetation appears over the next seconds "
                + "instead of holding the screen.", 10));
            // The Multiplayer entries are bound under their own section, though the Transitions
            // module text claims them; this one comes first with Order 20, Send boost after it
            // with 10.
            PortalInterestEnabled = cfg.Bind(Multiplayer, "Early object delivery", true, Describe(
                "As a client, ask the host to send a portal destination's buildings, rocks, trees and ground edits "
                + "while you walk up to the portal; creatures and items follow in the game's order, after the floors they stand "
                + "on. "
                + "As a host, do this for players who ask. Needs SteadyFrame (or FastLoading 0.5.0 and later) on the "
                + "host as well.", 20));
            PortalSendBoost = cfg.Bind(Multiplayer, "Send boost", true, Describe(
                "As a host, send world objects faster to a player for a few seconds around their portal transition. "
                + "Vanilla sends about 200 KB a second per player however much bandwidth there is; this raises it "
                + "four times. Only for players whose game also runs SteadyFrame or FastLoading.", 10));
            // Skip idle passes (20) and Unload by zone (10) are listed before the spawn budget,
            // which has Order 5.
            SkipIdlePasses = cfg.Bind(Streaming, "Skip idle passes", true, Describe(
                "Skip the game's object create/remove pass while nothing it looks at has changed. Applies at once.", 20));
            UnloadByZone = cfg.Bind(Streaming, "Unload by zone", true, Describe(
                "Find objects to unload by the zones that left the area instead of checking every loaded object. Applies at once.", 10));
            // The budget is clamped to 0 to 20 milliseconds; a saved 25 is read as 20, and 0 is
            // the value the text gives for the game's own placement.
            DungeonBudgetMs = cfg.Bind(Streaming, "Dungeon spawn budget", 4f, Describe(
                "Milliseconds a frame may spend placing the rooms of a dungeon whose zone just loaded, 0 to 20. "
                + "The game places all rooms in one frame (40-110 ms hitches near crypts and caves); here they are "
                + "placed in the game's order over a few frames, each room the same as the game makes it, and the "
                + "zone counts as loading until the last one is in. Behind a loading screen all rooms are placed at "
                + "once. 0: the game's way. Applies at once.",
                5, new AcceptableValueRange<float>(0f, 20f)));
            // In the Grass section the Orders are 10, 8, 5 and 4, so the rebuild budget comes
            // first, then GPU drawing, the lean draw pass and array reuse; the budget is clamped
            // to 0 to 20 like the dungeon one.
            GrassBudgetMs = cfg.Bind(Grass, "Rebuild budget", 3f, Describe(
                "Milliseconds a frame may spend rebuilding grass after the ground changed (a building or a dug area "
                + "streaming in, leaving a dungeon), 0 to 20. The nearest grass comes first; farther patches keep "
                + "their old grass a few frames longer and then get the same grass the game would build. Behind a "
                + "loading screen nothing is seen, so there the rebuild is never limited. 0: the game's way, "
                + "everything in one frame. Applies at once.",
                10, new AcceptableValueRange<float>(0f, 20f)));
            // GpuGrass is a plain switch; the compute-shader fallback its text describes is not
            // decided by this entry.
            GpuGrass = cfg.Bind(Grass, "Draw on the GPU", true, Describe(
                "Draw the grass from the graphics card's memory. Each patch's grass is uploaded once; which patches "
                + "are in view and how much of each the game's fade with distance shows is worked out on the graphics "
                + "card, and each kind of grass is one draw instead of one per patch. The same grass, pixel for pixel. "
                + "At a dense base with grass to 200 m 1-2 ms of main thread and about 0.5 ms of GPU a frame less; "
                + "about 50 MB of video memory. Without compute shader support the game's way is kept. Applies at once.",
                8));
            GrassDraw = cfg.Bind(Grass, "Lean draw pass", true, Describe(
                "Each frame every grass patch asks the engine where the camera is and where the patch is. Read the camera "
                + "once per frame and remember each patch's transform instead; the same grass is drawn the same way. "
                + "Applies at once.", 5));
            GrassArrays = cfg.Bind(Grass, "Reuse grass arrays", true, Describe(
                "Every new grass patch allocates 64 KB per grass type, and patches come and go as you move, so the "
                + "garbage collector runs more often. Reuse the arrays of destroyed patches instead (cleared, so the "
                + "game sees the same data). Applies at once.", 4));
            // The Terrain section holds only this entry, so its Order of 10 sorts against nothing.
            KeepUnchangedMeshes = cfg.Bind(TerrainSection, "Keep unchanged ground meshes", true, Describe(
                "When a piece streaming in or out asks for the ground to be rebuilt but none of the ground's heights changed, keep the "
                + "collision and render meshes instead of building the same ones again. Applies at once.", 10));
            // Verification switches for fixes that change no result: each
            // re-runs the game's way alongside and reports where the two
            // disagree.
            VerifyIdlePass = new Verification(cfg, "Idle pass",
                "Runs every pass predicted idle and reports any that created or removed something.");
            // The label "Unload by zone" repeats the key of the Streaming switch; the two are
            // separate objects, and whether their storage collides is decided by Verification.
            VerifyUnload = new Verification(cfg, "Unload by zone",
                "Computes each unload both by zone and by the game's full check and reports any difference.");
            // Verifications are listed in the order the constructor builds them, which does not
            // match the field declaration order above.
            VerifyUnchangedMeshes = new Verification(cfg, "Keep unchanged ground meshes",
                "Rebuilds the ground meshes it would keep and reports any that come out different.");
            VerifyGrassDraw = new Verification(cfg, "Lean grass draw pass",
                "Runs the game's grass draw and compares the remembered camera, frustum and patch positions with fresh reads.");
            VerifyGpuGrass = new Verification(cfg, "GPU grass",
                "Every 20 seconds renders the view with the game's grass drawing and with the GPU's (the game's "
                + "fade and culling running beside it) and compares them pixel by pixel; on a difference the images go to "
                + "BepInEx/cache/SteadyFrame. Ctrl+Home also saves the screen and the camera's buffers there "
                + "(grass-snapshot) and runs the check at once, keeping its images.");
            VerifyGpuGrassBuffers = new Verification(cfg, "GPU grass buffers",
                "Every 20 seconds reads the GPU grass buffers back and checks them against the game's grass: "
                + "each patch's table entry, matrices and inverses, the slots no two patches share, and the frame's visible list and draw counts.");
            VerifyMistSnapshot = new Verification(cfg, "Mist emission lookups",
                "Runs the game's mist tests and compares the answers from positions read once per update.");
            // Unlike the other verifications, this one only logs a dungeon hash for comparing two
            // runs and checks no single fix.
            VerifyDungeonSpawn = new Verification(cfg, "Dungeon spawn signature",
                "Logs a hash of every spawned dungeon (rooms and every object in them) so a run with the spawn budget "
                + "and a run without it can be compared; it does not change how dungeons are placed.");
        }
    }

    /// <summary>
    /// The BepInEx.ConfigurationManager attributes of one setting: Order sorts
    /// the rows within a section, Browsable false hides one from the panel.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// ConfigurationManager finds these members by field name on objects attached to the
        /// description, so the names Order and Browsable must stay as they are; a null leaves the
        /// panel's default in place.
        /// </summary>
        public int? Order;
        /// <summary>
        /// Browsable is never set by Describe, so it stays null for every entry bound here.
        /// </summary>
        public bool? Browsable;
    }
}
