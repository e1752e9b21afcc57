/*
 * Compiles ahead of time a fixed list of the game's and other mods' methods that the first
 * lift-off runs, a slice in each frame, so that their first calls do not stall the frame.
 * AheadInFlight's Update calls Ahead.Frame every frame in flight. Frame waits until the flight is
 * ready, builds the queue once through List, which resolves each "Type: methods" string by
 * reflection, and then forces compilation of queued methods within about 1.5 ms per frame. All
 * progress is kept in static fields, so the work runs once per game session, however many flights
 * are loaded, and Said reads the same fields for a report line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace SmoothRunning
{
    // To have the first lift-off's code made ready at a time we choose.
    // The problem it answers: code is compiled a method at a time, the first
    // time anything calls it, and that holds the frame up. The engines coming
    // alive at ignition run many such methods at once. So the methods a
    // lift-off runs, in the game and in other mods, are compiled ahead at the
    // launch pad, a little in each frame.
    internal static class Ahead
    {
        // By type and method name, resolved when the game's assemblies are alive.
        private static readonly string[] Lift = new string[]
        {
            "AudioFX: OnEvent", "CollisionEventsHandler: OnCollisionExit",
            "CoroutineHost/<RunAndDispose>d__3: MoveNext System.Collections.IEnumerator.get_Current",
            "CoroutineHost: .ctor Create RunAndDispose StartCoroutine Terminate", "DeltaVEngineInfo: RequiresAir",
            "DestructibleBuilding: OnCollisionExit", "EffectBehaviour: OnEvent", "EffectList: Event",
            "EventReport: .ctor", "FXGroup/<VolumeFade>d__31: MoveNext",
            "FXGroup: Burst SetPower VolumeFade setActiveWithAudioFade set_Power",
            "FlightGlobals: GetSqrAltitude getExternalTemperature",
            "FlightLog: AddEntryUnique HasEntry", "FlightLogger: LogEvent get_LiftOff get_missionTimestamp onLaunch",
            "GameVariables: EVAIsPossible UnlockedEVA", "KSP.UI.Screens.ProtoStageIcon: DisplayInfo",
            "KSP.UI.Screens.ProtoStageIconInfo: .ctor SetMessage SetMsgBgColor SetMsgTextColor SetProgressBarBgColor SetProgressBarColor SetValue StartInfoBox",
            "KSP.UI.Screens.StageIcon: DisplayInfo ExpandGroupInUIOnly",
            "KSP.UI.Screens.StageIconInfoBox: Awake Expand SetCaption SetMessage SetMsgBgColor SetMsgTextColor SetProgressBarBgColor SetProgressBarColor SetValue",
            "KSP.UI.Screens.StageManager/<cooldownSeparation>d__110: MoveNext System.Collections.IEnumerator.get_Current",
            "KSP.UI.Screens.StageManager: ActivateNextStage ActivateStage cooldownSeparation",
            "KSP.UI.UIExtensions: Lock", "KSPAchievements.FirstLaunch/<TestFlight>d__2: MoveNext System.Collections.IEnumerator.get_Current",
            "KSPAchievements.FirstLaunch: TestFlight", "KSPUtil/DefaultDateTimeFormatter: PrintTimeStamp", "KSPUtil: PrintTimeStamp",
            "Kerbal: CheckEVAUnlocked", "LaunchPadFX: AddFX",
            "ModuleEngines: Activate ActivateRunningFX CalculateThrust CheckDeprived EngineExhaustDamage FXReset ModifyFlow OnActive PlayEngageFX RequestPropellant RequiredPropellantMass UnFlameout UpdatePropellantGauge UpdatePropellantStatus get_throttleSetting",
            "ModuleEnginesFX: FXReset PlayEngageFX", "ModuleGimbal: ApplyControlAdjustments GimbalRotation OnActive", "ModuleJettison: OnActive",
            "ModuleResourceHandler: UpdateModuleResourceOutputs", "ModuleTestSubject: OnActive RunTest",
            "ModuleTripLogger: InvokeLogVessel LogNewSituation LogSituation LogVesselSituation",
            "Part: AddThermalFlux CheckOtherGroundContact Effect InternalFixedUpdate ModulesOnActivate ModulesOnFixedUpdate OnCollisionExit RequestResource force_activate get_isControllable onActiveFixedUpdate onActiveUpdate onPartActivate",
            "PartModule: OnActive OnFixedUpdate ResetWheelGroundCheck",
            "PhysicsGlobals: get_InternalHeatProductionFactor get_StagingCooldownTimer",
            "Propellant: UpdateConnectedResources get_totalResourceAvailable", "ProtoCrewMember: UpdateExperience",
            "ScenarioAchievements: CheckAchievement OnLaunch", "TimeWarp: setMode",
            "Vessel: IsClearToSave RequestResource UpdateResourceSetsIfDirty",
            "VesselDeltaV: OnEngineActiveChange OnStageActivate ProcessActiveUpdateEngines",
            "VesselValues/<>c: <.ctor>b__0_2 <.ctor>b__0_3 <.ctor>b__0_4 <.ctor>b__0_5 <.ctor>b__0_6 <.ctor>b__0_7"
        };

        // Other mods' in-flight code, by "Type: methods". Missing from a later
        // install is not an error.
        private static readonly string[] Mods = new string[]
        {
            "VolumetricExplosions.Site: Balanced Begin Craft Ends Feeding Feeds Has Laying Moves Passed TopUp Track Trench TurnsOnly Wants YoungFar get_HandFar get_Leaving",
            "VolumetricExplosions.Air: TakeSmoke get_SmokeQuality", "VolumetricExplosions.Pad: Feed",
            "VolumetricExplosions.Pads: Overlap", "VolumetricExplosions.Sending: Put",
            "RocketSmoke.Trails: Frozen HideTheirs Measure", "RocketSmoke.Feed: Burning",
            "EngineFlames.Flames: HideOthers", "EngineFlames.Feed: Flame get_KnowsFuels",
            "Keystone.Engines: Flame",
            "Keystone.Water: HeightAt", "NaturalLight.EngineLamps: Hang TintOf", "NaturalWeather.Bridge: Wind",
            "NaturalWeather.Aero: Pushing", "NaturalOcean.Ocean/SeaWater: HeightAt",
            "Fragmentation.Crashes: BodyOf Note Remember Step Water", "Fragmentation.Water: Depth Height Keystones",
            "MissionMusic.Watch: At Km Moons Sting", "SmoothRunning.Motion: CentreOfMass",
            "SmoothRunning.Blending/Craft: Give"
        };

        /// <summary>
        /// Index of the next queue entry to compile; it only moves forward, and reaching
        /// queue.Count ends the work.
        /// </summary>
        private static int next;
        private static int compiled;
        /// <summary>
        /// Counts methods found but whose compilation threw, and names or types that could not be
        /// resolved.
        /// </summary>
        private static int failed;
        private static int missing;
        /// <summary>
        /// Total milliseconds across all frames, including the one-off List call.
        /// </summary>
        private static double spent;
        /// <summary>
        /// Guards List so the queue is built only once, in the first frame that passes the waits.
        /// </summary>
        private static bool listed;
        private static bool done;
        private static readonly List<MethodBase> queue = new List<MethodBase>();
        /// <summary>
        /// Text of the exception that stopped the work early, or empty.
        /// </summary>
        private static string why = "";

        // A slice of the work, spread over the frames.
        internal static void Frame()
        {
            // Returns when the work is finished or the setting is false or unset.
            if (done || Running.ahead == null || !Running.ahead)
            {
                return;
            }
            // Waits until a flight has been running for a few seconds.
            if (!FlightGlobals.ready || FlightGlobals.ActiveVessel == null || Time.timeSinceLevelLoad < 4f)
            {
                return;
            }
            long start = Stopwatch.GetTimestamp();
            try
            {
                if (!listed)
                {
                    // Set before List runs, so a List that throws is not retried every frame.
                    listed = true;
                    List();
                }
                // The 1.5 ms budget is checked before each method, so one slow method can overrun
                // it. Because start is taken before List, a frame in which List itself takes over
                // 1.5 ms compiles nothing.
                while (next < queue.Count && Ms(start) < 1.5)
                {
                    // Asking for the method's code address has it compiled.
                    try { queue[next].MethodHandle.GetFunctionPointer(); compiled++; }
                    catch (Exception) { failed++; }
                    // Moves on even after a failure, so each method is tried only once.
                    next++;
                }
            }
            catch (Exception e)
            {
                why = "stopped: " + e.Message;
                // Skipping to the end makes the check below mark the work done in this same call,
                // with whatever counts were reached.
                next = queue.Count;
            }
            spent += Ms(start);
            if (next >= queue.Count)
            {
                done = true;
                // Drops the MethodBase references once nothing more will be compiled; done makes
                // every later Frame return at once.
                queue.Clear();
                // The brackets appear only when something was missing or failed, e.g. "(2 not
                // found, 0 could not be)".
                Keystone.Kit.Log("Smooth Running", "the first lift-off's code made ready: " + compiled + " methods compiled (the game's and the mods') in " + spent.ToString("F1") + " ms" +
                    (missing + failed > 0 ? " (" + missing + " not found, " + failed + " could not be)" : ""));
            }
        }

        /// <summary>
        /// Converts the tick difference to milliseconds: with a Frequency of 10,000,000 ticks per
        /// second, 15,000 ticks give 1.5 ms.
        /// </summary>
        private static double Ms(long from) { return (Stopwatch.GetTimestamp() - from) * 1000.0 / Stopwatch.Frequency; }

        private static void List()
        {
            // Game lines are looked up only in the assembly that declares Part; GetType with false
            // gives null rather than throwing for a missing type.
            Assembly game = typeof(Part).Assembly;
            foreach (string line in Lift)
            {
                // Only game lines count a missing type, adding one per method name on the line.
                Add(line, name => game.GetType(name, false), true);
            }
            foreach (string line in Mods)
            {
                Add(line, Mod, false);
            }
            // Generic types, closed over the type arguments the game uses.
            Add(typeof(EventData<int>), "Fire");
            // These closed generic types are passed as Type objects straight to the overload that
            // takes one, because names alone would not give their type arguments.
            Add(typeof(DictionaryValueList<Collider, int>), "Remove", "get_Item", "set_Item");
            Add(typeof(DictionaryValueList<int, DeltaVEngineBurnTotals>), "Remove");
            Add(typeof(VesselValues.PartValuesComparison<float>), "get_value");
        }

        private static void Add(string line, Func<string, Type> find, bool counted)
        {
            // Everything before the colon is the type path, and everything after it is the
            // space-separated method names.
            int colon = line.IndexOf(':');
            // A slash separates nested types, e.g. "FXGroup/<VolumeFade>d__31" gives the outer
            // FXGroup and then its nested compiler-named type.
            string[] names = line.Substring(0, colon).Split('/');
            Type t = find(names[0]);
            for (int i = 1; t != null && i < names.Length; i++)
            {
                // Nested types are searched public and non-public; any missing level leaves t null
                // and stops the loop.
                t = t.GetNestedType(names[i], BindingFlags.Public | BindingFlags.NonPublic);
            }
            string[] methods = line.Substring(colon + 1).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A missing mod type is not counted, but once a mod type is found, each of its names
            // that matches nothing still counts in the overload below.
            if (t == null) { if (counted) { missing += methods.Length; } return; }
            Add(t, methods);
        }

        private static Type Mod(string name)
        {
            // This mod's own assembly is tried first, then every assembly the game's loader holds,
            // in its order; the first match wins.
            Type t = typeof(Ahead).Assembly.GetType(name, false);
            if (t != null) { return t; }
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
            {
                Type u = null;
                // An exception here is ignored, and the search goes on with the next assembly.
                try { u = la.assembly == null ? null : la.assembly.GetType(name, false); } catch (Exception) { }  // a type that will not load inside the loader
                if (u != null) { return u; }
            }
            return null;
        }

        // Every method of the type with the name (all overloads, all kinds of
        // member bodies – a constructor, too). A generic method with no type
        // argument cannot be compiled on its own, and is left out.
        private static void Add(Type t, params string[] names)
        {
            // DeclaredOnly keeps inherited methods out, so each name must be declared on the type
            // itself.
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            foreach (string name in names)
            {
                bool any = false;
                // Constructors are not returned by GetMethods, so ".ctor" is matched through
                // GetConstructors instead.
                if (name == ".ctor")
                {
                    foreach (ConstructorInfo c in t.GetConstructors(all))
                    {
                        queue.Add(c);
                        any = true;
                    }
                }
                else
                {
                    foreach (MethodInfo m in t.GetMethods(all))
                    {
                        // Abstract methods are skipped because they have no body to compile.
                        if (m.Name == name && !m.IsAbstract && !m.ContainsGenericParameters)
                        {
                            queue.Add(m);
                            any = true;
                        }
                    }
                }
                // Each name that matched nothing counts once as missing, however many overloads
                // were expected.
                if (!any) { missing++; }
            }
        }

        // A line on where this stands, for the report.
        public static string Said()
        {
            // Only an explicit false reports off; an unset value falls through to the pending
            // line, though Frame does nothing while it stays unset.
            if (Running.ahead != null && !Running.ahead)
            {
                return "The first lift-off's code: compiled as it is first needed (off).";
            }
            if (!done)
            {
                return "The first lift-off's code: to be made ready a few seconds into the first flight." + (why.Length > 0 ? " " + why : "");
            }
            // For example: "The first lift-off's code: 800 methods (the game's and the mods') made
            // ready ahead, in 23.4 ms spread over frames."
            return "The first lift-off's code: " + compiled + " methods (the game's and the mods') made ready ahead, in " +
                spent.ToString("F1") + " ms spread over frames" + (why.Length > 0 ? "; " + why : "") + ".";
        }
    }

    // Drives the making-ready frame by frame when a flight is loaded.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class AheadInFlight : MonoBehaviour
    {
        /// <summary>
        /// Unity calls Update once per frame while the addon lives. The game creates the addon on
        /// each flight scene load, but Ahead's static state survives, so after the first completion
        /// each call returns at once.
        /// </summary>
        private void Update() { Ahead.Frame(); }
    }
}
