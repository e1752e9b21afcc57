/*
 * Checks, by reading game events' private handler lists through reflection, that leaving flight
 * takes off the handlers whose originators belong to the flown craft while the level-load handlers
 * stay. It also checks that a part set counts as gone only when everything it refers to is
 * destroyed. Originators and VesselOf reach into private fields, and NewPart builds live or
 * destroyed parts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SmoothRunning.Example;
using UnityEngine;
using Xunit;

namespace SmoothRunning.Tests
{
    public class HandlerTests
    {
        /// <summary>Whose handlers an event holds, as the game keeps them.</summary>
        static List<object> Originators(BaseGameEvent e)
        {
            // If the private "events" field is renamed, GetField returns null and the GetValue
            // call throws, so a change to the event class fails every test here.
            var list = (IList)e.GetType().GetField("events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(e);
            // There is one entry per handler and duplicates are kept, so Count counts
            // subscriptions, not distinct originators.
            return list.Cast<object>().Select(h => h.GetType().GetField("originator").GetValue(h)).ToList();
        }

        static Vessel VesselOf(PartSet set) =>
            (Vessel)typeof(PartSet).GetField("vessel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(set);

        static Part NewPart(bool destroyed)
        {
            var part = new GameObject("part").AddComponent<Part>();
            if (destroyed) Object.Destroy(part.gameObject);
            return part;
        }

        [Fact]
        public void LeavingAFlightTakesOffTheHandlersOfItsCraft()
        {
            Host.Start();
            Host.Launch();
            Host.Frames(0.5f);
            Vessel craft = Host.Craft, other = Host.Other;
            Listening listening = craft.GetComponent<Listening>();
            // This count is taken before the scene change, so the later count can show that it
            // neither grew nor shrank.
            int liveLoads = Originators(GameEvents.onLevelWasLoaded).Count;

            Host.ChangeScene(GameScenes.SPACECENTER);

            Assert.DoesNotContain(Originators(GameEvents.onPartResourceFlowStateChange).OfType<PartSet>(),
                s => ReferenceEquals(VesselOf(s), craft) || ReferenceEquals(VesselOf(s), other));
            Assert.DoesNotContain(listening, Originators(GameEvents.onVesselChange));
            // The worlds' terrain and the mod's own listeners stay.
            Assert.Equal(liveLoads, Originators(GameEvents.onLevelWasLoaded).Count);
            Assert.EndsWith("; 3 at the last scene change.", World.Line("Handlers of things that are gone: "));
        }

        [Fact]
        public void APartSetIsGoneOnlyWhenWhatItIsAboutIsAllDestroyed()
        {
            Host.Start();
            var vessel = new GameObject("vessel").AddComponent<Vessel>();
            var sets = new Dictionary<string, PartSet>
            {
                ["vessel destroyed"] = new PartSet(vessel),
                ["ship's parts all destroyed"] = new PartSet(new ShipConstruct { parts = { NewPart(true), NewPart(true) } }),
                ["empty ship"] = new PartSet(new ShipConstruct()),
                ["target parts all destroyed"] = new PartSet(new HashSet<Part> { NewPart(true) }),
                ["some target parts alive"] = new PartSet(new HashSet<Part> { NewPart(true), NewPart(false) }),
                ["no target parts"] = new PartSet(new HashSet<Part>()),
            };
            Object.Destroy(vessel.gameObject);

            // Firing the GUI-ready event for flight runs the sweep. An empty ship or an empty
            // target set is kept, since a set with nothing in it cannot be all destroyed, and one
            // live part is enough to keep a set.
            GameEvents.onLevelWasLoadedGUIReady.Fire(GameScenes.FLIGHT);

            List<object> held = Originators(GameEvents.onPartResourceFlowStateChange);
            // Assert.Equal compares in order, so the expected names follow the order the cases
            // were added.
            Assert.Equal(new[] { "empty ship", "some target parts alive", "no target parts" },
                sets.Where(s => held.Contains(s.Value)).Select(s => s.Key));
        }
    }
}
