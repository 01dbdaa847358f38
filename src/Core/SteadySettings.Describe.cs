/*
 * Declares every SteadyFrame setting and binds each one to the BepInEx config file in one
 * constructor, beside a static layout that groups the keys into the categories where they are
 * listed. A field initialiser builds the layout. The static constructor then walks its categories
 * and adds every key except the two transition timings to Layout.Machine, and only after that can
 * the instance constructor bind entries through Layout.Bind. Other code reads the module toggles,
 * per-part options and ranges through the public ConfigEntry fields. The Verification objects are
 * made last and register themselves for the periodic summaries.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BrateRix.Shared;

#nullable disable

namespace SteadyFrame.Core
{
    /// <summary>
    /// One instance is made per config file. Every entry field is readonly and is assigned only in
    /// the constructor, so none can be read with a value before that constructor has run.
    /// </summary>
    internal sealed class SteadySettings
    {
        /// <summary>
        /// These strings are the section names stored in the file, numbers included. Changing one
        /// means existing values are no longer found under the new name.
        /// </summary>
        private const string General = "1 - General";
        private const string Modules = "2 - Modules";
        private const string Transitions = "3 - Transitions";
        private const string Multiplayer = "4 - Multiplayer";
        private const string Streaming = "5 - Object streaming";
        private const string Grass = "6 - Grass";
        private const string TerrainSection = "8 - Terrain";
        public readonly ConfigEntry<bool> Enabled;
        /// <summary>
        /// Module toggles. Those named in Layout.Restart are listed as needing a restart; Reuse
        /// collision data and Mist emission lookups are not.
        /// </summary>
        public readonly ConfigEntry<bool> TransitionsModule, SceneStreamingModule, TerrainModule;
        public readonly ConfigEntry<bool> StructuresModule, GrassModule, HousekeepingModule;
        public readonly ConfigEntry<bool> ReuseCollisionCallbacks;
        /// <summary>
        /// Range-limited floats; their bounds are given where they are bound below.
        /// </summary>
        public readonly ConfigEntry<float> PortalDungeonFade, PortalCooldown;
        public readonly ConfigEntry<bool> PortalNarrowRange, PortalDeferNature;
        public readonly ConfigEntry<bool> PortalInterestEnabled;
        public readonly ConfigEntry<bool> PortalSendBoost;
        public readonly ConfigEntry<bool> SkipIdlePasses;
        public readonly ConfigEntry<bool> UnloadByZone;
        public readonly ConfigEntry<float> DungeonBudgetMs;
        public readonly ConfigEntry<float> GrassBudgetMs;
        public readonly ConfigEntry<bool> GrassDraw;
        public readonly ConfigEntry<bool> GrassArrays;
        public readonly ConfigEntry<bool> GpuGrass;
        public readonly ConfigEntry<bool> MistSnapshot;
        public readonly ConfigEntry<bool> KeepUnchangedMeshes;
        // Verification entries in the file only (Verification.cs).
        public readonly Verification VerifyUnchangedMeshes, VerifyIdlePass, VerifyUnload;
        public readonly Verification VerifyGrassDraw, VerifyGpuGrass, VerifyGpuGrassBuffers, VerifyMistSnapshot, VerifyLeanSave;
        public readonly Verification VerifyDungeonSpawn, VerifySupportLookups;

        /// <summary>
        /// Composite keys made from the Modules section name and another section's name. Each is
        /// paired, as the third tuple item, with the groups of that module's own settings, and each
        /// also appears in Restart.
        /// </summary>
        private const string ByTransitions = Modules + "/" + Transitions;
        private const string ByStreaming = Modules + "/" + Streaming;
        private const string ByGrass = Modules + "/" + Grass;
        private const string ByTerrain = Modules + "/" + TerrainSection;

        /// <summary>
        /// Each category tuple holds a heading, a subheading (null for none), the composite module
        /// key the group goes with (null for none) and the keys listed under it. Headings are
        /// separate from file sections: settings stored under 3 - Transitions and 4 - Multiplayer
        /// are both listed under 2 - Transitions. Restart leaves out Reuse collision data and Mist
        /// emission lookups, which matches their applies-at-once text.
        /// </summary>
        private static readonly SettingsLayout Layout = new SettingsLayout
        {
            Categories = new[]
            {
                (General, null!, null!, new[] { General + "/Enabled" }),
                (General, "Modules", null!, new[] { ByTransitions, ByStreaming, ByTerrain,
                    Modules + "/Structures", ByGrass, Modules + "/Housekeeping",
                    Modules + "/Reuse collision data", Modules + "/Mist emission lookups" }),
                ("2 - Transitions", null!, ByTransitions, new[] { Transitions + "/Dungeon fade",
                    Transitions + "/Teleport cooldown", Transitions + "/Narrow range while loading",
                    Transitions + "/Defer distant nature" }),
                ("2 - Transitions", "Multiplayer", ByTransitions, new[] { Multiplayer + "/Early object delivery",
                    Multiplayer + "/Send boost" }),
                ("3 - World", "Object streaming", ByStreaming, new[] { Streaming + "/Skip idle passes",
                    Streaming + "/Unload by zone", Streaming + "/Dungeon spawn budget" }),
                ("3 - World", "Grass", ByGrass, new[] { Grass + "/Rebuild budget", Grass + "/Draw on the GPU",
                    Grass + "/Lean draw pass", Grass + "/Reuse grass arrays" }),
                ("3 - World", "Terrain", ByTerrain, new[] { TerrainSection + "/Keep unchanged ground meshes" }),
            },
            Restart = new HashSet<string>
            {
                General + "/Enabled", ByTransitions, ByStreaming, ByTerrain, Modules + "/Structures",
                ByGrass, Modules + "/Housekeeping",
            },
        };

        /// <summary>
        /// Static field initialisers run before this body, so Layout already exists here. The body
        /// also runs before the first instance is made, so Machine is filled before any Bind call.
        /// </summary>
        static SteadySettings()
        {
            foreach (var category in Layout.Categories)
            {
                foreach (string key in category.Item4)
                {
                    // The categories list 1 + 8 + 4 + 2 + 3 + 4 + 1 = 23 keys; leaving out Dungeon
                    // fade and Teleport cooldown sends 21 of them to Machine.
                    if (key != Transitions + "/Dungeon fade" && key != Transitions + "/Teleport cooldown")
                        Layout.Machine.Add(key);
                }
            }
        }

        /// <summary>
        /// Wraps only the text and an optional range; with the default null range the entry has no
        /// acceptable-values limit.
        /// </summary>
        private static ConfigDescription Describe(string text, AcceptableValueBase? range = null) =>
            new ConfigDescription(text, range);

        /// <summary>
        /// Every entry gets a section, name, default and description through Layout.Bind. The
        /// Verification objects are made after all of these and bind themselves in their own
        /// section instead of through Layout.
        /// </summary>
        public SteadySettings(ConfigFile cfg)
        {
            Enabled = Layout.Bind(cfg, General, "Enabled", true,
                Describe("Enable SteadyFrame. Turning it off stops everything that can stop at once; the rest stops after a restart. Started with it off, SteadyFrame changes nothing, and turning it on takes effect after a restart."));
            TransitionsModule = Layout.Bind(cfg, Modules, "Transitions", true,
                Describe("Faster portal travel and dungeon entrances, with the game's arrival checks kept; also everything in 4 - Multiplayer. Restart required."));
            SceneStreamingModule = Layout.Bind(cfg, Modules, "Object streaming", true,
                Describe("How world objects are created and removed around you, including the faster object creation under a portal's loading screen. Restart required."));
            TerrainModule = Layout.Bind(cfg, Modules, "Terrain", true,
                Describe("How ground is built and rebuilt, including creating the destination's zones in a batch under a portal's loading screen. Restart required."));
            StructuresModule = Layout.Bind(cfg, Modules, "Structures", true,
                Describe("Keeps buildings from being judged for support while the objects under them are still appearing. Restart required."));
            GrassModule = Layout.Bind(cfg, Modules, "Grass", true,
                Describe("How grass is rebuilt after the ground around you changes, and kept up as you move without going over every patch each frame. Restart required."));
            HousekeepingModule = Layout.Bind(cfg, Modules, "Housekeeping", true,
                Describe("Small fixes that change no result: less garbage from collisions and world-object data, a loading screen that could hang for ever, log lines written every frame, a world save that copies only the objects it writes (most of its pause). Restart required."));
            // Stored in the Modules section and listed there in Categories, although the text
            // calls it part of Housekeeping; it is not in Restart.
            MistSnapshot = Layout.Bind(cfg, Modules, "Mist emission lookups", true,
                Describe("Mistlands mist reads every mist area's position again for each particle it places. Read them once per update instead; the same particles are placed. Part of Housekeeping. Applies at once."));
            ReuseCollisionCallbacks = Layout.Bind(cfg, Modules, "Reuse collision data", true,
                Describe("Let Unity reuse one collision object for collision callbacks instead of making a new one each time. The game never keeps one; a mod that did would see it overwritten. Applies at once."));
            // The default 0 lies inside 0 to 2. BepInEx keeps a value within its
            // AcceptableValueRange, so a 5 in the file reads back as 2.
            PortalDungeonFade = Layout.Bind(cfg, Transitions, "Dungeon fade", 0f,
                Describe("Seconds of fade to black when entering or leaving a dungeon, 0 to 2. The screen darkens over this time, you are moved while it is black, and it clears again over the same time. 0 keeps the instant switch; vanilla takes about three seconds in all. Portal travel is not affected.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // The minimum is 0.1, so a 0 written in the file comes back as 0.1 and this entry can
            // never make the cooldown zero.
            PortalCooldown = Layout.Bind(cfg, Transitions, "Teleport cooldown", 0.5f,
                Describe("Seconds before another teleport is allowed, 0.1 to 2. Vanilla waits two; a short pause is kept so that one key press cannot send you straight back through the portal you arrived at.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            PortalNarrowRange = Layout.Bind(cfg, Transitions, "Narrow range while loading", true,
                Describe("While the loading screen is up, create only the area the arrival waits for (three by three sectors instead of five by five). The rest is created after you arrive, so distant vegetation and buildings appear over the following seconds. Off: a longer loading screen, a complete view on arrival."));
            PortalDeferNature = Layout.Bind(cfg, Transitions, "Defer distant nature", true,
                Describe("While the loading screen is up, create built pieces and everything the arrival needs before distant rocks, trees and bushes. Nothing is skipped; the remaining vegetation appears over the next seconds instead of holding the screen."));
            PortalInterestEnabled = Layout.Bind(cfg, Multiplayer, "Early object delivery", true,
                Describe("As a client, ask the host to send a portal destination's buildings, rocks, trees and ground edits while you walk up to the portal; creatures and items follow in the game's order, after the floors they stand on. As a host, do this for players who ask. Needs SteadyFrame (or FastLoading 0.5.0 and later) on the host as well."));
            PortalSendBoost = Layout.Bind(cfg, Multiplayer, "Send boost", true,
                Describe("As a host, send world objects faster to a player for a few seconds around their portal transition. Vanilla sends about 200 KB a second per player however much bandwidth there is; this raises it four times. Only for players whose game also runs SteadyFrame or FastLoading."));
            // VcpTakeover reads this as the wish for SteadyFrame's idle skip, and reads
            // UnloadByZone below for both of its unload handovers.
            SkipIdlePasses = Layout.Bind(cfg, Streaming, "Skip idle passes", true,
                Describe("Skip the game's object create/remove pass while nothing it looks at has changed. Applies at once."));
            UnloadByZone = Layout.Bind(cfg, Streaming, "Unload by zone", true,
                Describe("Find objects to unload by the zones that left the area instead of checking every loaded object. Applies at once."));
            // 0 is allowed and the text names it as the game's way. VcpTakeover counts only a
            // value above 0 as wanting SteadyFrame's dungeon spread.
            DungeonBudgetMs = Layout.Bind(cfg, Streaming, "Dungeon spawn budget", 4f,
                Describe("Milliseconds a frame may spend placing the rooms of dungeons whose zones just loaded, 0 to 20, shared by all of them (at least one room a frame). The game places all rooms in one frame (40-110 ms hitches near crypts and caves); here they are placed in the game's order over a few frames, each room the same as the game makes it, and the zone counts as loading until the last one is in. Behind a loading screen all rooms are placed at once. 0: the game's way. Applies at once.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // Same 0 to 20 range and the same meaning for 0 as the dungeon budget, but the default
            // is 3.
            GrassBudgetMs = Layout.Bind(cfg, Grass, "Rebuild budget", 3f,
                Describe("Milliseconds a frame may spend rebuilding grass after the ground changed (a building or a dug area streaming in, leaving a dungeon), 0 to 20. The nearest grass comes first; farther patches keep their old grass a few frames longer and then get the same grass the game would build. Behind a loading screen nothing is seen, so there the rebuild is never limited. 0: the game's way, everything in one frame. Applies at once.",
                    new AcceptableValueRange<float>(0f, 20f)));
            GpuGrass = Layout.Bind(cfg, Grass, "Draw on the GPU", true,
                Describe("Draw the grass from the graphics card's memory. Each patch's grass is uploaded once; which patches are in view and how much of each the game's fade with distance shows is worked out on the graphics card, and each kind of grass is one draw instead of one per patch. The same grass, pixel for pixel. At a dense base with grass to 200 m 1-2 ms of main thread and about 0.5 ms of GPU a frame less; about 50 MB of video memory. Without compute shader support the game's way is kept. Applies at once."));
            GrassDraw = Layout.Bind(cfg, Grass, "Lean draw pass", true,
                Describe("Each frame every grass patch asks the engine where the camera is and where the patch is. Read the camera once per frame and remember each patch's transform instead; the same grass is drawn the same way. Applies at once."));
            GrassArrays = Layout.Bind(cfg, Grass, "Reuse grass arrays", true,
                Describe("Every new grass patch allocates 64 KB per grass type, and patches come and go as you move, so the garbage collector runs more often. Reuse the arrays of destroyed patches instead (cleared, so the game sees the same data). Applies at once."));
            KeepUnchangedMeshes = Layout.Bind(cfg, TerrainSection, "Keep unchanged ground meshes", true,
                Describe("When a piece streaming in or out asks for the ground to be rebuilt but none of the ground's heights changed, keep the collision and render meshes instead of building the same ones again. Applies at once."));

            // Each Verification binds its own off-by-default entry and joins the static list that
            // Verification.Summary walks, in the order they are made here.
            VerifyIdlePass = new Verification(cfg, "Idle pass",
                "Runs every pass predicted idle and reports any that created or removed something.");
            VerifyUnload = new Verification(cfg, "Unload by zone",
                "Computes each unload both by zone and by the game's full check and reports any difference.");
            VerifyUnchangedMeshes = new Verification(cfg, "Keep unchanged ground meshes",
                "Rebuilds the ground meshes it would keep and reports any that come out different.");
            VerifyGrassDraw = new Verification(cfg, "Lean grass draw pass",
                "Runs the game's grass draw and compares the remembered camera, frustum and patch positions with fresh reads.");
            VerifyGpuGrass = new Verification(cfg, "GPU grass",
                "Every 20 seconds renders the view with the game's grass drawing and with the GPU's (the game's fade and culling running beside it) and compares them pixel by pixel; on a difference the images go to BepInEx/cache/SteadyFrame. Ctrl+Home also saves the screen and the camera's buffers there (grass-snapshot) and runs the check at once, keeping its images.");
            VerifyGpuGrassBuffers = new Verification(cfg, "GPU grass buffers",
                "Every 20 seconds reads the GPU grass buffers back and checks them against the game's grass: each patch's table entry, matrices and inverses, the slots no two patches share, and the frame's visible list and draw counts.");
            VerifyMistSnapshot = new Verification(cfg, "Mist emission lookups",
                "Runs the game's mist tests and compares the answers from positions read once per update.");
            VerifyLeanSave = new Verification(cfg, "Lean save copy",
                "At each world save, writes every saved object from the game's full copy of the world's data and from the lean copy of the saved objects only, and compares the bytes.");
            VerifyDungeonSpawn = new Verification(cfg, "Dungeon spawn signature",
                "Logs a hash of every spawned dungeon (rooms and every object in them) so a run with the spawn budget and a run without it can be compared; it does not change how dungeons are placed.");
            VerifySupportLookups = new Verification(cfg, "Support lookups",
                "Runs the game's owner and own-collider lookups for building support and compares them with the cached ones.");
        }
    }
}
