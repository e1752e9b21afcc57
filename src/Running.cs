/*
 * Starts the mod and holds its settings: a one-shot addon made as the game starts calls Setup,
 * which registers the settings page with the Keystone kit, puts in the Harmony patches and hooks
 * each feature. The toggles and sliders are static fields that the other classes read while the
 * game runs, each checking for null before reading the value. Setup may run more than once: the
 * page is registered only when the kit does not already hold this one, and this id's patches are
 * taken out before they are put in again. Readout gathers each feature's own line for the page's
 * panel.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SmoothRunning
{
    /// <summary>Starts the mod as soon as the game starts, before the menu is drawn.</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class RunningAtStart : MonoBehaviour
    {
        void Awake()
        {
            Running.Setup();
            // The object only carries Setup, so it is destroyed as soon as Setup has run.
            Destroy(gameObject);
        }
    }

    public static class Running
    {
        public const string Version = "0.4.0";
        internal const string Id = "smoothrunning";

        static Harmony harmony;
        static Keystone.Mod mod;

        /// <summary>
        /// Filled by Setup only when the page is registered; until then each is null, and the
        /// readers decide what null means (Motion takes a null motion as off, SceneChanges and
        /// TerrainUpdates take null as on).
        /// </summary>
        internal static Keystone.Toggle terrain, handlers, scenes, motion, blend, ahead, warpTerrain, launchTerrain;
        internal static Keystone.Slider shutter, warpBudget, warpAfter, blendLooks, blendLongest;
        /// <summary>
        /// Set by Motion when it cannot hook the game's stages; from then on Motion leaves every
        /// frame as the game draws it.
        /// </summary>
        internal static bool motionBroken;

        /// <summary>
        /// The looks slider's starting figure, within its range of 2 to 16.
        /// </summary>
        internal const int Looks = 12;

        /// <summary>A slider's value when the slider is there, else the figure given.</summary>
        internal static float Of(Keystone.Slider slider, float installed) =>
            slider != null ? slider : installed;

        /// <summary>
        /// Switches the page to its advanced or simple view for what is registered next, each
        /// through its own method. A view the kit does not have raises and is left out.
        /// </summary>
        static void Fine(bool fine)
        {
            // Exceptions are swallowed, so with a kit that lacks these views every setting still
            // registers, all in one view.
            try { if (fine) Advanced(mod); else Simple(mod); }
            catch (Exception) { }
        }

        /// <summary>
        /// Kept out of line so that a kit without this method fails at the call inside Fine's try,
        /// not when Fine itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Advanced(Keystone.Mod page) => page.Advanced();

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Simple(Keystone.Mod page) => page.Simple();

        public static void Setup()
        {
            // A second Setup with the kit still holding this page keeps the toggles and sliders
            // made the first time, and their values.
            if (mod == null || Keystone.Kit.Find("Smooth Running") != mod)
            {
                mod = Keystone.Kit.Register("Smooth Running", Version,
                    "The game made faster where it wastes its time, each fix measured in the game first. Each can be switched off here.");

                terrain = mod.Toggle("terrain", "One update per terrain sphere", true,
                    "The game starts a world's terrain update again at every load and scene change without stopping the last one: after a while of play it runs dozens of times a frame. Off: as the game has it.");
                scenes = mod.Toggle("scenes", "One clean-up fewer at every scene change", true,
                    "At every scene change the game has Unity go through all its loaded things for any no longer used, a fifth of a second each time, three times over; the game asks for the second itself, right after Unity has done the first, and it never finds anything. With this on, that second one is left out. Off: as the game has it.");
                handlers = mod.Toggle("handlers", "Clear the handlers of things that are gone", true,
                    "The game's events keep a list of whom to tell. Things that are destroyed stay on those lists, and the game's records of which parts share resources never take themselves off: every scene change leaves hundreds more, still told of every event and keeping the parts of craft long gone in memory. With this on they are cleared at every scene change. Off: as the game has it.");
                motion = mod.Toggle("motion", "Each frame at its own moment", true,
                    "The game moves everything in steps of a fiftieth of a second and draws the pose the last step left, so the world on screen goes in jumps: at 45 frames a second it beats five times a second, at 120 it stands still in most frames. With this on, every craft (and the camera with the one it follows) is carried on to where it has got to by the moment each frame is drawn, and put back after: the world flows evenly at any frame rate. Physics never sees it. Off: as the game has it.");
                blend = mod.Toggle("blend", "Frame blending", true,
                    "Each frame blended along the way each thing in it moved since the last one, as a film camera's shutter blends it: at a low frame rate the jumps between frames read as motion, not as a string of stills. The ground and sky stream past; the craft the camera follows moves with it and stays sharp. At sixty frames a second it is slight, at ten long. Off: each frame as sharp as the game draws it.");
                ahead = mod.Toggle("ahead", "The first lift-off's code made ready", true,
                    "The game's code is compiled the first time it runs, and a game's first lift-off runs some 140 of its methods for the first time, 11 ms of compiling in the busiest frames of a flight (and the smoke's, flames' and lamps' mods 21 ms more, where they are installed). With this on they are compiled a few seconds into the first flight scene instead, a little in each frame. Off: as the game has it.");
                warpTerrain = mod.Toggle("warpterrain", "The terrain spread over frames under time warp", true,
                    "The game lets a world's terrain take up to a tenth of a second of any frame building the ground it needs, and under time warp, with the craft racing over the ground, it does at every change of the rate: frames of a tenth of a second and more, the picture stopping. With this on, while time is warped on rails (where nothing meets the ground) and for a few seconds after, high up, it takes at most 8 ms of a frame, its building going on in the frames after; the nearest ground first, as the game has it. Off: as the game has it.");
                // the sliders below in the advanced view
                Fine(true);
                // Fine(true) just before puts this slider and the next in the advanced view; Of
                // falls back to a caller's own figure when a slider is null.
                warpBudget = mod.Slider("warpbudget", "Its share of a frame", 8f, 2f, 50f, " ms", 0,
                    "Under time warp, how much of a frame a world's terrain may take building the ground it needs, the rest going on in the frames after: less, smoother frames and the far ground built later; the game's own is 100 ms.");
                warpAfter = mod.Slider("warpafter", "And for so long after a warp", 5f, 0f, 30f, " s", 0,
                    "How long after time warp ends the terrain keeps that share, while the craft is more than 10 km up.");
                // Back to the simple view for the launch toggle and the shutter slider.
                Fine(false);
                launchTerrain = mod.Toggle("launchterrain", "A launch's terrain built once", true,
                    "Setting a craft on its launch site, the game builds the home world's terrain round the site, a second and more, and then tells every world's terrain to start again: the one just built is thrown away and built a second time on the spot. With this on, that second time is left out. Off: as the game has it.");
                shutter = mod.Slider("shutter", "Frame blending: shutter", 180f, 45f, 360f, " degrees", 0,
                    "How much of each frame's motion is blended, as a film camera's shutter angle: 180 degrees (half of it) is a film's, 360 all of it (the smoothest), 90 a sharper look.");
                // The blending's finer sliders go in the advanced view, and Fine(false) after them
                // returns the page to the simple view.
                Fine(true);
                blendLooks = mod.Slider("looks", "Frame blending: looks along the way", Looks, 2f, 16f, "", 0,
                    "How many looks along the way each pixel moved the blending takes at the most (as many as a smear needs, one for every two and a half pixels of it): more, smoother long smears; each look is two reads of the picture.");
                blendLongest = mod.Slider("longest", "Frame blending: longest smear", 0.1f, 0.02f, 0.3f, "", 2,
                    "How long a smear may be, as a share of the picture's height: what whips across the view is blended no further than this.");
                Fine(false);
                // Set only when the page is registered here, so a page the kit already held keeps
                // its panel.
                mod.Panel = Readout;
            }

            // The same id each time, so UnpatchAll below finds the patches of an earlier Setup.
            harmony = new Harmony(Id);
            // Takes out anything this id patched before, so a second Setup does not patch the same
            // methods twice; a failure here is ignored.
            try { harmony.UnpatchAll(Id); } catch (Exception) { }

            // TerrainUpdates and SceneChanges each catch their own failures and keep a reason for
            // their Said line, so one failing patch leaves the later ones to be put in.
            TerrainUpdates.Patch(harmony);
            SceneChanges.Patch(harmony);
            LaunchTerrain.Patch(harmony);
            Handlers.Hook();
            // Motion.Hook does nothing once hooked; its stages are added only when the loaded
            // scene is flight.
            Motion.Hook();
        }

        static void Readout()
        {
            GUILayout.Label(TerrainUpdates.Said());
            GUILayout.Label(SceneChanges.Said());
            GUILayout.Label(Handlers.Said());
            GUILayout.Label(Motion.Said());
            GUILayout.Label(Ahead.Said());
            GUILayout.Label(WarpTerrain.Said());
            GUILayout.Label(LaunchTerrain.Said());
            // An empty or null blending line is read as not being in a flight.
            GUILayout.Label("Frame blending: " + (string.IsNullOrEmpty(Blending.Said) ? "not in flight" : Blending.Said));
        }
    }
}
