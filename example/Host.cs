using System;
using System.Collections.Generic;
using Keystone;
using UnityEngine;

namespace SmoothRunning.Example
{
    /// <summary>
    /// The game's part, as the game plays it around the mod, in a few steps: the game's start, a
    /// setting, a launch, frames, a warp, a scene change and the page.
    /// </summary>
    public static class Host
    {
        /// <summary>Frames a second.</summary>
        public const float Rate = 45f;

        public static CelestialBody Home, Moon;
        public static Vessel Craft, Other;
        public static Transform Pivot;
        /// <summary>Camera 00, the flight camera that draws the craft, and Camera 01, the far one.</summary>
        public static Camera Near, Far;

        static bool started;

        /// <summary>
        /// The game's start, once a process: the loaded assemblies, the kept objects, the worlds,
        /// then the add-ons that start at once.
        /// </summary>
        public static void Start()
        {
            if (started) return;
            started = true;
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly("SmoothRunning", typeof(Running).Assembly));
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly("Keystone", typeof(Kit).Assembly));
            Kept<HighLogic>();
            Kept<PSystemSetup>();
            Kept<TimeWarp>();
            Kept<TimingManager>();
            Home = Body("Home", 600000, new Vector3(0, -600000, 0), true);
            Moon = Body("Moon", 200000, new Vector3(0, -600000, 12000000), false);
            AddonLoader.StartAddons(KSPAddon.Startup.Instantly);
        }

        static void Kept<T>() where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<T>();
        }

        /// <summary>A world, its terrain, and under that its ocean's where it has one.</summary>
        static CelestialBody Body(string name, double radius, Vector3 at, bool ocean)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.transform.position = at;
            var body = go.AddComponent<CelestialBody>();
            body.bodyName = name;
            body.Radius = radius;
            body.ocean = ocean;
            body.pqsController = Child(go.transform, name + " terrain").AddComponent<PQS>();
            if (ocean) Child(body.pqsController.transform, name + " ocean").AddComponent<PQS>();
            FlightGlobals.Bodies.Add(body);
            return body;
        }

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            go.transform.position = parent.position;
            return go;
        }

        /// <summary>
        /// A setting given as id=value, set on the page as a player sets it; what the page lacks,
        /// or a value that is not the setting's, is said and left out.
        /// </summary>
        public static bool Set(string given)
        {
            int eq = given.IndexOf('=');
            string id = eq > 0 ? given.Substring(0, eq) : given;
            Setting setting = Kit.Find("Smooth Running")?.Setting(id);
            if (setting == null)
            {
                Console.WriteLine("The page has no setting " + id + ": left out.");
                return false;
            }
            if (eq < 0 || !setting.Enter(given.Substring(eq + 1)))
            {
                Console.WriteLine("The setting " + id + " takes " + (setting is Toggle ? "on or off" : "a number") + ": " + given + " left out.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A new launch: the flight scene loaded, then its things: the craft climbing at 100 m/s
        /// and turning slowly, a second one 50 m off, the flight camera following the first.
        /// </summary>
        public static void Launch()
        {
            HighLogic.LoadScene(GameScenes.FLIGHT);
            Craft = Ship("Craft", 2, new Vector3(0, 100, 0));
            Craft.gameObject.AddComponent<Pilot>();
            Craft.gameObject.AddComponent<Listening>();
            Other = Ship("Other craft", 1, new Vector3(50, 100, 0));

            Pivot = new GameObject("camera pivot").transform;
            Pivot.position = Craft.transform.position;
            GameObject flight = Child(Pivot, "FlightCamera");
            flight.transform.position = Pivot.position + new Vector3(0, 4, -30);
            Far = Child(flight.transform, "Camera 01").AddComponent<Camera>();
            Near = Child(flight.transform, "Camera 00").AddComponent<Camera>();
            Near.depth = 1;
            var camera = flight.AddComponent<FlightCamera>();
            camera.vesselTarget = Craft;
            camera.mainCamera = Near;
            new GameObject("CameraManager").AddComponent<CameraManager>();

            FlightGlobals.ActiveVessel = Craft;
            FlightGlobals.VesselsLoaded = new List<Vessel> { Craft, Other };
            FlightGlobals.physicalObjects = new List<physicalObject>();
            FlightGlobals.currentMainBody = Home;
            FlightGlobals.ready = true;
            FlightDriver.NewLaunch = true;
            new GameObject("FlightDriver").AddComponent<FlightDriver>();
        }

        /// <summary>A craft of parts stacked 2 m apart, each with its model, box and body.</summary>
        static Vessel Ship(string name, int count, Vector3 at)
        {
            Vessel vessel = null;
            Transform parent = null;
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject(name + " part " + (i + 1));
                go.transform.SetParent(parent);
                go.transform.position = at + Vector3.up * (2f * i);
                var part = go.AddComponent<Part>();
                part.rb = go.AddComponent<Rigidbody>();
                part.rb.velocity = new Vector3(0, 100, 0);
                Child(go.transform, "model").AddComponent<BoxCollider>().size = new Vector3(1.25f, 2f, 1.25f);
                if (vessel == null)
                {
                    vessel = go.AddComponent<Vessel>();
                    vessel.vesselName = name;
                    vessel.rootPart = part;
                    vessel.mainBody = Home;
                }
                part.vessel = vessel;
                vessel.parts.Add(part);
                parent = go.transform;
            }
            return vessel;
        }

        /// <summary>So many seconds of frames.</summary>
        public static void Frames(float seconds)
        {
            for (int i = (int)Math.Round(seconds * Rate); i > 0; i--) Loop.Frame(1f / Rate);
        }

        /// <summary>The craft put so high, then time warped on rails at 100x for so long, and back to 1x.</summary>
        public static void Warp(float seconds, double altitude = 80000)
        {
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
                v.transform.position += new Vector3(0, (float)(altitude - Craft.altitude), 0);
            TimeWarp.SetRate(4);
            Frames(seconds);
            TimeWarp.SetRate(0);
        }

        /// <summary>A scene change, and its first frames.</summary>
        public static void ChangeScene(GameScenes scene)
        {
            HighLogic.LoadScene(scene);
            Frames(0.2f);
        }

        /// <summary>The page in its advanced view, with its readout.</summary>
        public static void Page() => Kit.Find("Smooth Running").Show();
    }

    /// <summary>Flies the craft: turning slowly about its centre of mass, its spin told to the game.</summary>
    public sealed class Pilot : MonoBehaviour
    {
        /// <summary>Radians a second, in the craft's own axes.</summary>
        public static Vector3 Spin = new Vector3(0.05f, 0, 0);

        void FixedUpdate()
        {
            var vessel = GetComponent<Vessel>();
            vessel.angularVelocityD = Spin;
            if (vessel.packed) return;
            Transform root = vessel.rootPart.transform;
            Vector3 spin = root.rotation * Spin;
            Quaternion turn = Quaternion.AngleAxis(spin.magnitude * Time.fixedDeltaTime * Mathf.Rad2Deg, spin.normalized);
            Vector3 centre = (Vector3)vessel.CoMD;
            root.SetPositionAndRotation(centre + turn * (root.position - centre), turn * root.rotation);
        }
    }

    /// <summary>Another mod's listener, on the craft: it never takes its handler off.</summary>
    public sealed class Listening : MonoBehaviour
    {
        public int Changes;

        void Awake() { GameEvents.onVesselChange.Add(Changed); }

        void Changed(Vessel vessel) => Changes++;
    }
}
