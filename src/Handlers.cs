using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SmoothRunning
{
    /// <summary>
    /// A long game leaves small things behind: the events' handlers whose owner is
    /// gone (Infernal Robotics hooks every vessel change, and the vessel's gone - and every
    /// vessel change walks all of them) - and a game that sat overnight came back slow.
    ///
    /// The handlers are taken off when their owner is gone (a destroyed object, or a part
    /// set whose vessel or parts are gone) at the end of each scene change. A part that
    /// KSP has destroyed is still a real object, so the test is Unity's ==, not null
    /// outright. An empty part set is not taken as gone.
    /// </summary>
    internal static class Handlers
    {
        static int cleared, sets, sweeps, lastSweep;
        static string why = "";

        static readonly Dictionary<Type, FieldInfo> listOf = new Dictionary<Type, FieldInfo>();
        static readonly Dictionary<Type, FieldInfo> ownerOf = new Dictionary<Type, FieldInfo>();

        static List<BaseGameEvent> all = null;
        static AccessTools.FieldRef<PartSet, Vessel> setVessel;
        static AccessTools.FieldRef<PartSet, ShipConstruct> setShip;
        static AccessTools.FieldRef<PartSet, HashSet<Part>> setParts;
        static AccessTools.FieldRef<PartSet, bool> setWide;

        static Listener listener = null;

        public static void Hook()
        {
            // A second Hook takes the earlier listener off first, so each scene change gets one
            // sweep, not one per call.
            if (listener != null)
                GameEvents.onLevelWasLoadedGUIReady.Remove(listener.Loaded);
            listener = new Listener();
            GameEvents.onLevelWasLoadedGUIReady.Add(listener.Loaded);
        }

        class Listener
        {
            public void Loaded(GameScenes scene)
            {
                // Only an explicit false turns the sweep off; an unset setting leaves it on.
                if (Running.handlers != null && !Running.handlers) return;
                Sweep();
            }
        }

        // Takes off the handlers whose owner is gone. Run at the new scene's first frame,
        // when the new scene's own have just been added.
        public static string Sweep()
        {
            // These count this sweep only. They reach the totals only if the whole sweep finishes.
            int taken = 0, takenSets = 0;

            try
            {
                // The accessors and the event list are built at the first sweep and kept, so an
                // event put into a field later is not gone through.
                if (all == null)
                {
                    // The fields of a part set: its vessel, its ship (the editor's), its
                    // parts, and whether it is vessel-wide - all private.
                    setVessel = AccessTools.FieldRefAccess<PartSet, Vessel>("vessel");
                    setShip = AccessTools.FieldRefAccess<PartSet, ShipConstruct>("ship");
                    setParts = AccessTools.FieldRefAccess<PartSet, HashSet<Part>>("targetParts");
                    setWide = AccessTools.FieldRefAccess<PartSet, bool>("vesselWide");

                    all = new List<BaseGameEvent>();
                    var types = new List<Type> { typeof(GameEvents) };
                    types.AddRange(typeof(GameEvents).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic));

                    foreach (var t in types)
                        foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
                            if (typeof(BaseGameEvent).IsAssignableFrom(f.FieldType))
                            {
                                var ev = f.GetValue(null) as BaseGameEvent;
                                if (ev != null) all.Add(ev);
                            }
                }

                foreach (var ev in all)
                {
                    // An event with no list field, or with a null list, is passed over.
                    var list = ListOf(ev.GetType())?.GetValue(ev) as IList;
                    if (list == null) continue;

                    // The walk goes from the end so that RemoveAt does not shift a handler not yet
                    // looked at.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var hr = list[i];
                        if (hr == null) continue;

                        // A handler class without an originator field gives a null origin, which
                        // matches neither test below, so the handler stays.
                        var origin = OwnerOf(hr.GetType())?.GetValue(hr);
                        bool gone = false, set = false;

                        if (origin is UnityEngine.Object uo)
                            gone = uo == null;                       // destroyed: the ==-test
                        else if (origin is PartSet ps)
                            gone = set = SetGone(ps);
                        // (an origin of another kind is left as the game has it)

                        if (gone)
                        {
                            list.RemoveAt(i);
                            taken++;
                            // The part-set count is part of the total, not added to it.
                            if (set) takenSets++;
                        }
                    }
                }

                cleared += taken; sets += takenSets; sweeps++; lastSweep = taken;
                return taken + " handlers of things that are gone taken off (" + takenSets + " of them part sets' own)";
            }
            catch (Exception e)
            {
                why = e.Message;
                Debug.LogWarning("[Smooth Running] the events' handlers could not be gone through: " + e);
                return "could not: " + e.Message;
            }
        }

        // The events' storing fields, from any of their classes (they are members of
        // an intermediate base).
        static FieldInfo ListOf(Type t)
        {
            if (listOf.TryGetValue(t, out var f)) return f;
            // This climbs the base classes until one declares the field. The result, null
            // included, is cached per concrete type, so a miss is not searched again.
            for (Type c = t; c != null && f == null; c = c.BaseType)
                f = c.GetField("events", BindingFlags.NonPublic | BindingFlags.Instance);
            // A field named events that is not a list counts as none.
            if (f != null && !typeof(IList).IsAssignableFrom(f.FieldType)) f = null;
            return listOf[t] = f;
        }

        // Where a handler comes from, if the class of it says which.
        static FieldInfo OwnerOf(Type t)
        {
            if (ownerOf.TryGetValue(t, out var f)) return f;
            return ownerOf[t] = t.GetField("originator", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        // True when the thing a part set is about (its vessel, its construction, or its
        // parts - whichever a given event's set is) is gone. An empty set (or one not
        // there yet) is not taken as gone.
        static bool SetGone(PartSet set)
        {
            if (setWide(set))
            {
                var v = setVessel(set);
                // ReferenceEquals tells a vessel never set apart from a destroyed one, which is a
                // real object that Unity's == calls null.
                if (!ReferenceEquals(v, null)) return v == null;
                var ship = setShip(set);
                // With no vessel the editor's ship decides. It is gone only when it has parts and
                // every one of them is destroyed.
                if (ship == null || ship.parts == null || ship.parts.Count == 0) return false;
                foreach (var p in ship.parts) if (p != null) return false;
                return true;
            }

            var ps = setParts(set);
            // The same holds for the target parts: gone only when there are some and none is left.
            if (ps == null || ps.Count == 0) return false;
            foreach (var p in ps) if (p != null) return false;
            return true;
        }

        public static string Said()
        {
            // A failed sweep's message stands in place of the counts from then on.
            if (why != "") return "Handlers of things that are gone: " + why;
            if (Running.handlers != null && !Running.handlers) return "Handlers of things that are gone: left as the game has them.";
            return "Handlers of things that are gone: " + cleared + " taken off so far this game"
                + (sets > 0 ? " (" + sets + " of them the game's part sets)" : "")
                + (sweeps > 0 ? "; " + lastSweep + " at the last scene change." : ".");
        }
    }
}
