/*
 * Checks that a scene change into flight unloads resources once, fires the level-loaded and then
 * the GUI-ready event, starts the flight add-ons and records one left-out clean-up. With scenes
 * off, both unloads run and nothing is recorded.
 */
using System.Collections.Generic;
using System.Linq;
using SmoothRunning.Example;
using UnityEngine;
using Xunit;

namespace SmoothRunning.Tests
{
    public class SceneTests
    {
        const string Said = "Scene changes: ";

        [Fact]
        public void ASceneChangeRunsTheCleanUpOnceAndStillFinishes()
        {
            Host.Start();
            // These are baselines, since Host.Start may already have changed scenes; the asserts
            // compare differences.
            int leftOut = World.Count(Said);
            int cleanUps = Resources.UnloadCount;
            var heard = new List<string>();
            EventData<GameScenes>.OnEvent loaded = s => heard.Add("loaded " + s), ready = s => heard.Add("ready " + s);
            GameEvents.onLevelWasLoaded.Add(loaded);
            GameEvents.onLevelWasLoadedGUIReady.Add(ready);
            try
            {
                Host.Launch();
                Host.Frames(0.2f);
            }
            finally
            {
                // The handlers are removed in finally so they do not outlive the test if the
                // launch throws.
                GameEvents.onLevelWasLoaded.Remove(loaded);
                GameEvents.onLevelWasLoadedGUIReady.Remove(ready);
            }

            Assert.Equal(1, Resources.UnloadCount - cleanUps);
            Assert.Equal(new[] { "loaded FLIGHT", "ready FLIGHT" }, heard);
            // The flight's add-ons were started: the blending listens to the cameras.
            Assert.Contains(Camera.onPreCull.GetInvocationList(), d => d.Target is Blending);
            Assert.Equal(leftOut + 1, World.Count(Said));
        }

        [Fact]
        public void OffTheGameRunsItsCleanUpTooAndNothingIsLeftOut()
        {
            Host.Start();
            int leftOut = World.Count(Said);
            World.With("scenes=off", () =>
            {
                int cleanUps = Resources.UnloadCount;

                Host.ChangeScene(GameScenes.SPACECENTER);

                // There are two unloads here against one in the first test, because when off, the
                // left-out clean-up runs too.
                Assert.Equal(2, Resources.UnloadCount - cleanUps);
                Assert.Equal(Said + "every clean-up run, as the game has it (off).", World.Line(Said));
            });
            Assert.Equal(leftOut, World.Count(Said));
        }
    }
}
