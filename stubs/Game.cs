// Stand-in for the game (its own assembly, global namespace): its add-on start, scenes and their
// change, events, timing stages, time warp and the small statics the mod reads. Written from what the
// mod calls; the members marked host are the host's, not the game's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre, EditorAny, TrackingStation, Flight }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public string name;
        public Assembly assembly;

        public LoadedAssembly(string name, Assembly assembly)
        {
            this.name = name;
            this.assembly = assembly;
        }
    }

    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

/// <summary>
/// host: the game's add-on loader. Each [KSPAddon] class of a startup, found in the loaded
/// assemblies, is put on a new object of its own; a once class only the first time.
/// </summary>
public static class AddonLoader
{
    static readonly HashSet<Type> started = new HashSet<Type>();

    public static void StartAddons(KSPAddon.Startup startup)
    {
        foreach (var loaded in AssemblyLoader.loadedAssemblies.ToArray())
            foreach (Type t in loaded.assembly.GetTypes())
            {
                var addon = t.GetCustomAttribute<KSPAddon>();
                if (addon == null || addon.startup != startup || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                if (addon.once && !started.Add(t)) continue;
                new GameObject(t.Name).AddComponent(t);
            }
    }
}

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

public class HighLogic : MonoBehaviour
{
    public static HighLogic fetch;
    public static GameScenes LoadedScene = GameScenes.LOADING;

    void Awake() { fetch = this; }

    /// <summary>
    /// Unlike the game, which loads a Unity scene here and so destroys every object not kept with
    /// DontDestroyOnLoad, this stub loads no scene: the last scene's objects live on, and only the
    /// coroutine's steps are run.
    /// </summary>
    public static void LoadScene(GameScenes scene) => fetch.StartCoroutine(fetch.bufferedLoad(scene));

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator bufferedLoad(GameScenes scene)
    {
        Loop.ChangeScene();
        LoadedScene = scene;
        AddonLoader.StartAddons(scene == GameScenes.FLIGHT ? KSPAddon.Startup.Flight
            : scene == GameScenes.SPACECENTER ? KSPAddon.Startup.SpaceCentre
            : scene == GameScenes.EDITOR ? KSPAddon.Startup.EditorAny
            : scene == GameScenes.TRACKSTATION ? KSPAddon.Startup.TrackingStation : KSPAddon.Startup.MainMenu);
        yield return null;
        // The game's own clean-up, right after the engine's.
        yield return Resources.UnloadUnusedAssets();
        GameEvents.onLevelWasLoaded.Fire(scene);
        GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
    }
}

public abstract class BaseGameEvent
{
    public string EventName;

    protected BaseGameEvent(string eventName) { EventName = eventName; }
}

public class EventData<T> : BaseGameEvent
{
    public delegate void OnEvent(T data);

    class EvtDelegate
    {
        public object originator;
        public OnEvent evt;
    }

    List<EvtDelegate> events = new List<EvtDelegate>();

    public EventData(string eventName) : base(eventName) { }

    public void Add(OnEvent evt) => events.Add(new EvtDelegate { originator = evt.Target, evt = evt });

    public void Remove(OnEvent evt)
    {
        int i = events.FindIndex(e => e.evt == evt);
        if (i >= 0) events.RemoveAt(i);
    }

    public void Fire(T data)
    {
        foreach (var e in events.ToArray()) e.evt(data);
    }
}

public static class GameEvents
{
    public static EventData<GameScenes> onLevelWasLoaded = new EventData<GameScenes>("onLevelWasLoaded");
    public static EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>("onLevelWasLoadedGUIReady");
    public static EventData<Vessel> onVesselChange = new EventData<Vessel>("onVesselChange");
    /// <summary>The one that part sets add themselves to.</summary>
    public static EventData<Part> onPartResourceFlowStateChange = new EventData<Part>("onPartResourceFlowStateChange");
}

public class TimingManager : MonoBehaviour
{
    public enum TimingStage { ObscenelyEarly, Early, Precalc, Earlyish, Normal, FashionablyLate, FlightIntegrator, Late, BetterLateThanNever }

    public delegate void UpdateAction();

    static readonly List<(TimingStage stage, UpdateAction action)> fixedUpdates = new List<(TimingStage, UpdateAction)>(),
        updates = new List<(TimingStage, UpdateAction)>(), lateUpdates = new List<(TimingStage, UpdateAction)>();

    public static void FixedUpdateAdd(TimingStage stage, UpdateAction action) => fixedUpdates.Add((stage, action));
    public static void FixedUpdateRemove(TimingStage stage, UpdateAction action) => Remove(fixedUpdates, stage, action);
    public static void UpdateAdd(TimingStage stage, UpdateAction action) => updates.Add((stage, action));
    public static void UpdateRemove(TimingStage stage, UpdateAction action) => Remove(updates, stage, action);
    public static void LateUpdateAdd(TimingStage stage, UpdateAction action) => lateUpdates.Add((stage, action));
    public static void LateUpdateRemove(TimingStage stage, UpdateAction action) => Remove(lateUpdates, stage, action);

    static void Remove(List<(TimingStage stage, UpdateAction action)> list, TimingStage stage, UpdateAction action)
    {
        int i = list.FindIndex(e => e.stage == stage && e.action == action);
        if (i >= 0) list.RemoveAt(i);
    }

    // Each stage's actions in stage order.
    static void Run(List<(TimingStage stage, UpdateAction action)> list)
    {
        foreach (var e in list.OrderBy(e => e.stage).ToArray()) e.action();
    }

    void FixedUpdate() => Run(fixedUpdates);
    void Update() => Run(updates);
    void LateUpdate() => Run(lateUpdates);
}

public class TimeWarp : MonoBehaviour
{
    public enum Modes { HIGH, LOW }

    static readonly float[] rates = { 1, 5, 10, 50, 100, 1000, 10000, 100000 };

    public static TimeWarp fetch;
    public static Modes WarpMode = Modes.HIGH;
    public static int CurrentRateIndex { get; private set; }
    public static float CurrentRate => rates[CurrentRateIndex];

    void Awake() { fetch = this; }

    /// <summary>host: a rate by its index; above 1x the loaded craft go on rails, at 1x off them.</summary>
    public static void SetRate(int index)
    {
        CurrentRateIndex = index;
        foreach (Vessel v in FlightGlobals.VesselsLoaded)
            if (v != null) v.packed = CurrentRate > 1f;
    }
}

public class Krakensbane : MonoBehaviour
{
    /// <summary>host: the floating frame's velocity.</summary>
    public static Vector3 FrameVelocity;

    public static Vector3 GetFrameVelocityV3f() => FrameVelocity;
}

public class MapView : MonoBehaviour
{
    public static bool MapIsEnabled;
}

public static class KSPUtil
{
    /// <summary>The game's folder, where its program is.</summary>
    public static string ApplicationRootPath => AppContext.BaseDirectory.Replace('\\', '/').TrimEnd('/') + "/";
}

// Named by the mod by typeof alone.
public class DictionaryValueList<TKey, TValue> { }

public class DeltaVEngineBurnTotals { }

public class VesselValues
{
    public class PartValuesComparison<T> { }
}
