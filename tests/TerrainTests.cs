using System.Linq;
using SmoothRunning.Example;
using UnityEngine;
using Xunit;

namespace SmoothRunning.Tests
{
    public class TerrainTests
    {
        const string Said = "Terrain updates: ";

        static PQS[] Spheres() =>
            Host.Home.pqsController.GetComponentsInChildren<PQS>(true).Concat(new[] { Host.Moon.pqsController }).ToArray();

        /// <summary>How many steps each sphere's updates run in one frame.</summary>
        static int[] PerFrame()
        {
            PQS[] spheres = Spheres();
            int[] before = spheres.Select(s => s.Steps).ToArray();
            Loop.Frame(1f / Host.Rate);
            return spheres.Select((s, i) => s.Steps - before[i]).ToArray();
        }

        [Fact]
        public void EachSphereRunsOneUpdateAFrameWhateverTheLoads()
        {
            Host.Start();
            Host.ChangeScene(GameScenes.SPACECENTER);
            Host.Frames(0.1f);
            int ended = World.Count(Said);

            Host.Launch();
            Host.Frames(0.5f);
            Host.ChangeScene(GameScenes.SPACECENTER);
            Host.Frames(0.5f);

            Assert.Equal(new[] { 1, 1, 1 }, PerFrame());
            // The launch's own start of the home world's, then the two loads' of all three.
            Assert.Equal(ended + 1 + 3 + 3, World.Count(Said));
        }

        [Fact]
        public void OffEachLoadLeavesOneMoreUpdateRunningAndNoneIsEnded()
        {
            Host.Start();
            Host.ChangeScene(GameScenes.SPACECENTER);
            Host.Frames(0.5f);
            World.With("terrain=off", () =>
            {
                int ended = World.Count(Said);
                int[] before = PerFrame();

                Host.ChangeScene(GameScenes.SPACECENTER);
                Host.Frames(0.5f);

                Assert.Equal(before.Select(n => n + 1), PerFrame());
                Assert.Equal(ended, World.Count(Said));
            });
        }
    }
}
