// Stand-in for the Unity engine (UnityEngine): objects, behaviours and their messages, transforms,
// coroutines, physics bodies, time, the log and the engine's clean-up. Written from what the mod and
// the host call; the host's own part is the small Loop class at the end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        /// <summary>
        /// Unity puts off the destruction until the end of the current frame's update. This stub
        /// destroys at once, so before Destroy returns the object already compares equal to null
        /// and its behaviours have had OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) obj.Gone();
        }

        internal virtual void Gone() => destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.kept = true;
        }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        /// <summary>
        /// This compares references only. Unity's Equals, like its ==, treats a destroyed object as
        /// equal to null.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Loop.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake is sent when a behaviour is added. Unity follows it with OnEnable, but
            // this stub never sends OnEnable or OnDisable, not even when enabled changes.
            if (c is MonoBehaviour b) Loop.Added(b);
            return c;
        }

        public T GetComponent<T>() where T : class => components.FirstOrDefault(c => !c.destroyed && c is T) as T;

        // The object, its components and its children go; every behaviour hears of it.
        internal override void Gone()
        {
            destroyed = true;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.Gone();
            transform.SetParent(null);
            foreach (var c in components.ToArray()) if (!c.destroyed) c.Gone();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>This object's and every descendant's components of the kind, in order.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Gather(transform, found);
            return found.ToArray();
        }

        static void Gather<T>(Transform t, List<T> found) where T : class
        {
            found.AddRange(t.gameObject.components.Where(c => !c.destroyed).OfType<T>());
            for (int i = 0; i < t.childCount; i++) Gather(t.GetChild(i), found);
        }

        internal override void Gone()
        {
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Loop.Start(this, routine);

        internal override void Gone()
        {
            base.Gone();
            Loop.Send(this, "OnDestroy");
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        /// <summary>
        /// Each yield resumes one frame later, after Update, whatever it holds. Unity would instead
        /// honour WaitForSeconds, WaitForFixedUpdate, an AsyncOperation or a nested coroutine.
        /// </summary>
        internal object waiting;
    }

    public sealed class Transform : Component
    {
        Transform parentOf;
        readonly List<Transform> children = new List<Transform>();
        Vector3 localPosition;
        Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentOf;
            set => SetParent(value);
        }

        /// <summary>A new parent; the world pose stays, and is kept under the parent from then on.</summary>
        public void SetParent(Transform p)
        {
            Vector3 at = position;
            Quaternion turn = rotation;
            parentOf?.children.Remove(this);
            parentOf = p;
            p?.children.Add(this);
            SetPositionAndRotation(at, turn);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentOf == null ? localPosition : parentOf.rotation * localPosition + parentOf.position;
            set => localPosition = parentOf == null ? value : Quaternion.Inverse(parentOf.rotation) * (value - parentOf.position);
        }

        public Quaternion rotation
        {
            get => parentOf == null ? localRotation : parentOf.rotation * localRotation;
            set => localRotation = parentOf == null ? value : Quaternion.Inverse(parentOf.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 at, Quaternion turn)
        {
            rotation = turn;
            position = at;
        }

        /// <summary>
        /// Unity's TransformPoint also applies the scale. This transform has no scale, so it works
        /// as if the scale were one.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => rotation * point + position;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
        /// <summary>
        /// This is always the transform's position here. In Unity it is the body's centre of mass,
        /// which the colliders or a set centre can move away from the position.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        /// <summary>The world-aligned box round the turned box.</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 r = transform.right * (size.x * 0.5f), u = transform.up * (size.y * 0.5f), f = transform.forward * (size.z * 0.5f);
                Vector3 half = new Vector3(
                    Math.Abs(r.x) + Math.Abs(u.x) + Math.Abs(f.x),
                    Math.Abs(r.y) + Math.Abs(u.y) + Math.Abs(f.y),
                    Math.Abs(r.z) + Math.Abs(u.z) + Math.Abs(f.z));
                return new Bounds(transform.position, half * 2f);
            }
        }
    }

    public static class Physics
    {
        // Transforms and colliders are never out of step here: nothing to do.
        public static void SyncTransforms() { }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        /// <summary>
        /// Loop.Frame sets this once a frame, and it stays so during FixedUpdate. Unity returns
        /// fixedDeltaTime there and caps the frame's delta by its maximum delta time, while this
        /// value has no cap.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
    }

    public static class GUILayout
    {
        public static void Label(string text) => Console.WriteLine(text);
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>host: how many times the clean-up has run.</summary>
        public static int UnloadCount { get; private set; }

        /// <summary>The engine's walk through its loaded things: those destroyed are let go.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            UnloadCount++;
            Loop.objects.RemoveAll(o => o.destroyed);
            // The operation is done at once here. Unity's finishes over later frames.
            return new AsyncOperation { isDone = true };
        }
    }

    /// <summary>
    /// Stands in for a bundle built by the engine's editor: the file's lines name its shaders.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        string[] lines;

        public static AssetBundle LoadFromFile(string path) =>
            File.Exists(path) ? new AssetBundle { lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray() } : null;

        public T[] LoadAllAssets<T>() where T : Object => lines.Select(l => new Shader(l.Trim())).OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects) => lines = new string[0];
    }

    /// <summary>
    /// host, not the engine's API: the engine's frame and its scene change.
    /// </summary>
    public static class Loop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static double time, fixedTime, unscaled, sinceLoad;

        internal static void Added(MonoBehaviour b)
        {
            behaviours.Add(b);
            Send(b, "Awake");
        }

        /// <summary>Calls a behaviour's message by name, private ones too, where it has one.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception in " + b.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        /// <summary>Runs to the first yield at once; the rest a step a frame.</summary>
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            if (Step(c)) coroutines.Add(c);
            return c;
        }

        static bool Step(Coroutine c)
        {
            if (!c.routine.MoveNext()) return false;
            c.waiting = c.routine.Current;
            return true;
        }

        static MonoBehaviour[] Live() => behaviours.Where(b => !b.destroyed && b.enabled).ToArray();

        /// <summary>One frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt * Time.timeScale;
            time += Time.deltaTime;
            unscaled += dt;
            sinceLoad += Time.deltaTime;
            Time.time = (float)time;
            Time.unscaledTime = (float)unscaled;
            Time.timeSinceLevelLoad = (float)sinceLoad;
            behaviours.RemoveAll(b => b.destroyed);

            foreach (var b in Live().Where(b => !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }
            while (fixedTime + Time.fixedDeltaTime <= time + 1e-7)
            {
                fixedTime += Time.fixedDeltaTime;
                Time.fixedTime = (float)fixedTime;
                foreach (var b in Live()) Send(b, "FixedUpdate");
                Move();
            }
            foreach (var b in Live()) Send(b, "Update");
            foreach (var c in coroutines.ToArray())
            {
                if (c.owner.destroyed || !Step(c)) coroutines.Remove(c);
            }
            foreach (var b in Live()) Send(b, "LateUpdate");
            foreach (var cam in objects.Where(o => !o.destroyed).SelectMany(o => o.components).OfType<Camera>()
                .Where(c => !c.destroyed && c.enabled).OrderBy(c => c.depth).ToArray())
            {
                Camera.onPreCull?.Invoke(cam);
                Camera.onPostRender?.Invoke(cam);
            }
        }

        /// <summary>Every rigid body moved by its velocity over the step, parents before children.</summary>
        static void Move()
        {
            var bodies = objects.Where(o => !o.destroyed).SelectMany(o => o.components).OfType<Rigidbody>()
                .Where(r => !r.destroyed).Select(r => (r, to: r.transform.position + r.velocity * Time.fixedDeltaTime)).ToList();
            foreach (var (r, to) in bodies.OrderBy(p => Depth(p.r.transform)))
                r.transform.position = to;
        }

        static int Depth(Transform t)
        {
            int d = 0;
            for (Transform p = t.parent; p != null; p = p.parent) d++;
            return d;
        }

        /// <summary>
        /// A scene change: every object not kept destroyed, the engine's own clean-up once, and
        /// the scene's time from zero.
        /// </summary>
        public static void ChangeScene()
        {
            foreach (var o in objects.Where(o => !o.destroyed && !o.kept && o.transform.parent == null).ToArray())
                Object.Destroy(o);
            Resources.UnloadUnusedAssets();
            sinceLoad = 0;
            Time.timeSinceLevelLoad = 0;
        }
    }
}
