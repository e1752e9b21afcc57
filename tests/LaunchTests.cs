using System.Linq;
using SmoothRunning.Example;
using Xunit;

namespace SmoothRunning.Tests
{
    public class LaunchTests
    {
        const string Said = "A launch's terrain: ";

        /// <summary>How many updates the home world's terrain and the moon's run in a frame.</summary>
        static int[] Running() => World.PerFrame(Host.Home.pqsController, Host.Moon.pqsController);

        /// <summary>
        /// How many more updates each runs after a launch: with the terrain's own fix off, every
        /// start stays in the count.
        /// </summary>
        static int[] Launched()
        {
            int[] before = null;
            World.With("terrain=off", () =>
            {
                before = Running();
                Host.Launch();
                Host.Frames(0.5f);
                before = Running().Select((n, i) => n - before[i]).ToArray();
            });
            return before;
        }

        [Fact]
        public void ALaunchBuildsTheHomeWorldsTerrainOnce()
        {
            Host.Start();
            Host.ChangeScene(GameScenes.SPACECENTER);
            int skipped = World.Count(Said);

            // The home world's: its start at the launch and the scene load's; the moon's: the load's.
            Assert.Equal(new[] { 2, 1 }, Launched());
            Assert.Equal(skipped + 1, World.Count(Said));
        }

        [Fact]
        public void OffOrOutsideALaunchEveryWorldsTerrainStartsAgain()
        {
            Host.Start();
            Host.ChangeScene(GameScenes.SPACECENTER);
            int skipped = World.Count(Said);

            World.With("launchterrain=off", () =>
            {
                Assert.Equal(new[] { 3, 2 }, Launched());
                Assert.Equal(Said + "built twice, as the game has it (off).", World.Line(Said));
            });

            World.With("terrain=off", () =>
            {
                int[] before = Running();
                PSystemSetup.Instance.SetPQSActive();
                Host.Frames(0.1f);
                Assert.Equal(before.Select(n => n + 1), Running());
            });
            Assert.Equal(skipped, World.Count(Said));
        }
    }
}
