/*
 * Checks that each of the three spheres runs one terrain update a frame however many loads pass,
 * with each load's extra updates ended and counted. With terrain off, each load leaves one more
 * update running and nothing is counted.
 */
using System.Linq;
using SmoothRunning.Example;
using Xunit;

namespace SmoothRunning.Tests
{
    public class TerrainTests
    {
        const string Said = "Terrain updates: ";

        [Fact]
        public void EachSphereRunsOneUpdateAFrameWhateverTheLoads()
        {
            Host.Start();
            Host.ChangeScene(GameScenes.SPACECENTER);
            Host.Frames(0.1f);
            // The count is taken after a first scene change and frames, so the baseline includes
            // whatever that change ended.
            int ended = World.Count(Said);

            Host.Launch();
            Host.Frames(0.5f);
            Host.ChangeScene(GameScenes.SPACECENTER);
            Host.Frames(0.5f);

            Assert.Equal(new[] { 1, 1, 1 }, World.PerFrame(World.Spheres()));
            // The launch's own start of the home world's, then the two loads' of all three.
            Assert.Equal(ended + 1 + 3 + 3, World.Count(Said));
        }

        [Fact]
        public void OffEachLoadLeavesOneMoreUpdateRunningAndNoneIsEnded()
        {
            Host.Start();
            Host.ChangeScene(GameScenes.SPACECENTER);
            Host.Frames(0.5f);
            int ended = World.Count(Said);
            World.With("terrain=off", () =>
            {
                int[] before = World.PerFrame(World.Spheres());

                Host.ChangeScene(GameScenes.SPACECENTER);
                Host.Frames(0.5f);

                // Each sphere gets one more: a before of [1, 1, 1] must become [2, 2, 2].
                Assert.Equal(before.Select(n => n + 1), World.PerFrame(World.Spheres()));
                Assert.Equal(Said + "every one run, as the game has it (off).", World.Line(Said));
            });
            Assert.Equal(ended, World.Count(Said));
        }
    }
}
