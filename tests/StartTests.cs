/*
 * Checks that Host.Start registers one settings page with eight toggles and five sliders, and that
 * it puts patches owned by "smoothrunning" on every method in Patched. It also checks that a short
 * flight gives an eight-line readout, one line per fix in a fixed order. Finally it checks that a
 * second Running.Setup adds neither a page nor patches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Keystone;
using SmoothRunning.Example;
using Xunit;

namespace SmoothRunning.Tests
{
    public class StartTests
    {
        /// <summary>The game's methods the mod patches, each with the kinds of patch it takes.</summary>
        static IEnumerable<(MethodBase method, int patches)> Patched() => new[]
        {
            (Method(typeof(PQS), "UpdateSphere"), 1),
            (MoveNext(typeof(PQS), "UpdateSphere"), 1),
            (Method(typeof(PQS), "ResetAndWaitCoroutine"), 1),
            (MoveNext(typeof(PQS), "ResetAndWaitCoroutine"), 1),
            (MoveNext(typeof(HighLogic), "bufferedLoad"), 1),
            (Method(typeof(FlightDriver), "setStartupNewVessel"), 2),
            (typeof(PSystemSetup).GetMethod("SetPQSActive", new[] { typeof(PQS) }), 1),
            (typeof(PSystemSetup).GetMethod("SetPQSActive", new System.Type[0]), 1),
        };

        static MethodBase Method(System.Type type, string name) => AccessTools.Method(type, name);

        /// <summary>
        /// An iterator's body runs in the MoveNext of the state-machine type named by
        /// IteratorStateMachineAttribute, so that method is patched as well as the iterator itself.
        /// A method without the attribute makes this throw.
        /// </summary>
        static MethodBase MoveNext(System.Type type, string name) =>
            AccessTools.Method(Method(type, name).GetCustomAttribute<IteratorStateMachineAttribute>().StateMachineType, "MoveNext");

        /// <summary>
        /// Sums all four kinds of patch, the total that each entry of Patched expects;
        /// setStartupNewVessel is the one expecting two.
        /// </summary>
        static int Patches(MethodBase method)
        {
            Patches info = Harmony.GetPatchInfo(method);
            // A method never patched has no patch info, and that counts as zero instead of
            // throwing.
            return info == null ? 0 : info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count + info.Finalizers.Count;
        }

        [Fact]
        public void TheGamesStartRegistersThePageAndPutsThePatchesIn()
        {
            Host.Start();

            Mod page = World.Page;
            Assert.Equal("0.4.0", page.Version);
            Assert.Equal(8, page.Settings.OfType<Toggle>().Count());
            Assert.Equal(5, page.Settings.OfType<Slider>().Count());
            // Order matters: the advanced ids must come in the page's own order.
            Assert.Equal(new[] { "warpbudget", "warpafter", "looks", "longest" }, page.Settings.Where(s => s.Advanced).Select(s => s.Id));
            // GetPatchInfo gives null on an unpatched method, so the Owners check also fails if a
            // listed method has no patch.
            foreach (var (method, patches) in Patched())
                Assert.Equal(new[] { "smoothrunning" }, Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void TheReadoutTellsOfEachFixAfterAShortFlight()
        {
            Host.Start();
            Host.Launch();
            Host.Frames(5);

            string[] lines = World.Readout();
            Assert.Equal(8, lines.Length);
            Assert.Matches(@"^Terrain updates: one per sphere; \d+ extra updates? ended so far this game\.$", lines[0]);
            Assert.Matches(@"^Scene changes: one clean-up fewer each; \d+ left out so far this game\.$", lines[1]);
            Assert.Matches(@"^Handlers of things that are gone: \d+ taken off so far this game( \(\d+ of them the game's part sets\))?; \d+ at the last scene change\.$", lines[2]);
            Assert.Matches(@"^Each frame at its own moment: the craft and the camera carried on between the game's steps \(the craft flown \d+\.\d\d m on the last frame\)\.$", lines[3]);
            Assert.Matches(@"^The first lift-off's code: \d+ methods \(the game's and the mods'\) made ready ahead, in \d+\.\d ms spread over frames\.$", lines[4]);
            Assert.Matches(@"^The terrain under time warp: spread over frames while warping(; \d+ warps? so far this game)?\.$", lines[5]);
            Assert.Matches(@"^A launch's terrain: built once; \d+ second buildings? left out so far this game\.$", lines[6]);
            Assert.Matches(@"^Frame blending: blending: the camera moved \d+\.\d\d m and turned \d+\.\d\d degrees since the last frame; shutter 180 degrees; Craft moved .+; Other craft moved .+$", lines[7]);
        }

        [Fact]
        public void SetupAgainRegistersNoSecondPageAndPatchesOnce()
        {
            Host.Start();
            Mod page = World.Page;

            Running.Setup();

            Assert.Same(page, World.Page);
            // Thirteen is the eight toggles and the five sliders, so the second setup added no
            // settings.
            Assert.Equal(13, page.Settings.Count);
            // The counts are exact per method, so a method patched a second time would show a
            // higher number.
            foreach (var (method, patches) in Patched())
                Assert.Equal(patches, Patches(method));
        }
    }
}
