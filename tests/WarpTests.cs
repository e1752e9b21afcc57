/*
 * Checks that time warp in flight sets each sphere's maxFrameTime to 0.008, that it stays so after
 * Host.Frames(4) and is back to 0.1 after 1.5 more. It also checks that a warpbudget of 20 gives
 * 0.02 except to a sphere building maps. A second Warp argument of 5000, or a scene change,
 * restores 0.1.
 */
using System.Linq;
using SmoothRunning.Example;
using UnityEngine;
using Xunit;

namespace SmoothRunning.Tests
{
    public class WarpTests
    {
        const string Said = "The terrain under time warp: ";

        static float[] Budgets() =>
            World.Spheres().Select(p => p.maxFrameTime).ToArray();

        [Fact]
        public void UnderTimeWarpEachSphereTakesItsShareOfAFrameAndTheGamesAfter()
        {
            Host.Start();
            Host.Launch();
            Host.Frames(0.5f);
            int warps = World.Count(Said);

            Host.Warp(1);

            Assert.Equal(new[] { 0.008f, 0.008f, 0.008f }, Budgets());
            // The count is one up and plural after the first warp: from 0 warps the line reads "1
            // warp".
            Assert.Equal(Said + "spread over frames now; " + (warps + 1) + " warp" + (warps == 0 ? "" : "s") + " so far this game.", World.Line(Said));
            Host.Frames(4);
            Assert.Equal(new[] { 0.008f, 0.008f, 0.008f }, Budgets());
            Host.Frames(1.5f);
            Assert.Equal(new[] { 0.1f, 0.1f, 0.1f }, Budgets());

            World.With("warpbudget=20", () =>
            {
                Host.Moon.pqsController.isBuildingMaps = true;
                try
                {
                    Host.Warp(1);
                    // The moon, third in Spheres order, is building maps and keeps 0.1.
                    Assert.Equal(new[] { 0.02f, 0.02f, 0.1f }, Budgets());
                }
                finally { Host.Moon.pqsController.isBuildingMaps = false; }
            });
        }

        [Fact]
        public void BelowTenKilometresOrLeavingFlightTheGamesShareIsBack()
        {
            Host.Start();
            Host.Launch();
            Host.Frames(0.5f);

            Host.Warp(1, 5000);
            Loop.Frame(1f / Host.Rate);
            Assert.Equal(new[] { 0.1f, 0.1f, 0.1f }, Budgets());

            TimeWarp.SetRate(4);
            try
            {
                Host.Frames(0.5f);
                Assert.Equal(new[] { 0.008f, 0.008f, 0.008f }, Budgets());
                Host.ChangeScene(GameScenes.SPACECENTER);
                // The budgets are restored straight after the scene change, with no frame run in
                // between.
                Assert.Equal(new[] { 0.1f, 0.1f, 0.1f }, Budgets());
            }
            finally { TimeWarp.SetRate(0); }
        }
    }
}
