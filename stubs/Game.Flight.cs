// Stand-in for the game's flight (its own assembly, global namespace): craft and their parts, the
// records of which parts share resources, worlds and their terrain, the flight's camera and its
// globals. Written from what the mod calls; the members marked host are the host's.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Vessel : MonoBehaviour
{
    public enum State { INACTIVE, ACTIVE, DEAD }

    public string vesselName = "";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true;
    public bool packed;
    public State state = State.ACTIVE;
    public CelestialBody mainBody;
    public double altitude, terrainAltitude, srfSpeed, obt_speed;
    public Vector3d velocityD, angularVelocityD, CoMD;

    /// <summary>The craft-wide record of its parts' resources.</summary>
    PartSet resources;

    public Transform ReferenceTransform => rootPart != null ? rootPart.transform : transform;

    public string GetDisplayName() => vesselName;

    void Awake() { resources = new PartSet(this); }

    // The craft's centre, velocity and height from its parts' bodies, at each step.
    void FixedUpdate()
    {
        double mass = 0;
        Vector3d centre = Vector3d.zero, velocity = Vector3d.zero;
        foreach (Part p in parts)
        {
            if (p == null || p.rb == null) continue;
            mass += p.rb.mass;
            centre += (Vector3d)p.rb.worldCenterOfMass * p.rb.mass;
            velocity += (Vector3d)p.rb.velocity * p.rb.mass;
        }
        if (mass <= 0) return;
        CoMD = centre / mass;
        velocityD = velocity / mass + Krakensbane.GetFrameVelocityV3f();
        srfSpeed = obt_speed = velocityD.magnitude;
        if (mainBody != null) altitude = (CoMD - mainBody.position).magnitude - mainBody.Radius;
    }
}

public class Part : MonoBehaviour
{
    static uint lastID;

    public Vessel vessel;
    public Rigidbody rb;
    public uint flightID = ++lastID;
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

/// <summary>
/// A record of parts that share resources: a craft's, a ship's (both craft-wide) or a set's. Each
/// listens to the game's event and never takes its handler off.
/// </summary>
public class PartSet
{
    Vessel vessel;
    ShipConstruct ship;
    HashSet<Part> targetParts;
    bool vesselWide;

    /// <summary>Set when one of its parts changes how its resources flow.</summary>
    public bool dirty;

    public PartSet(Vessel vessel)
    {
        this.vessel = vessel;
        vesselWide = true;
        GameEvents.onPartResourceFlowStateChange.Add(FlowChanged);
    }

    public PartSet(ShipConstruct ship)
    {
        this.ship = ship;
        vesselWide = true;
        GameEvents.onPartResourceFlowStateChange.Add(FlowChanged);
    }

    public PartSet(HashSet<Part> parts)
    {
        targetParts = parts;
        GameEvents.onPartResourceFlowStateChange.Add(FlowChanged);
    }

    void FlowChanged(Part part)
    {
        if (vesselWide ? vessel != null && part.vessel == vessel || ship != null && ship.parts.Contains(part) : targetParts.Contains(part))
            dirty = true;
    }
}

public class physicalObject : MonoBehaviour
{
    public Rigidbody rb;
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName = "";
    public double Radius;
    public PQS pqsController;
    public bool ocean;

    public Vector3d position => transform.position;
}

/// <summary>A world's terrain; an ocean is one too, under its world's.</summary>
public class PQS : MonoBehaviour
{
    public float maxFrameTime = 0.1f;
    public bool isBuildingMaps;

    /// <summary>host: every step any update of this sphere has run.</summary>
    public int Steps;

    // The game starts the update again at every scene load, without stopping the last one.
    void Awake() { GameEvents.onLevelWasLoaded.Add(Loaded); }

    void Loaded(GameScenes scene) => StartCoroutine(UpdateSphere());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator UpdateSphere()
    {
        while (true)
        {
            Steps++;
            yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ResetAndWaitCoroutine()
    {
        yield return null;
        StartCoroutine(UpdateSphere());
    }
}

public class PSystemSetup : MonoBehaviour
{
    public static PSystemSetup Instance;

    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPQSActive(PQS pqs) => pqs.StartCoroutine(pqs.UpdateSphere());

    /// <summary>Every world's terrain started again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPQSActive()
    {
        foreach (CelestialBody body in FlightGlobals.Bodies)
            if (body.pqsController != null)
                body.pqsController.StartCoroutine(body.pqsController.ResetAndWaitCoroutine());
    }
}

public class FlightDriver : MonoBehaviour
{
    public static bool Pause;

    /// <summary>host: whether this flight is a new launch.</summary>
    public static bool NewLaunch;

    void Start()
    {
        if (NewLaunch) setStartupNewVessel();
    }

    /// <summary>A new launch's craft on its site: the home world's terrain, then every world's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setStartupNewVessel()
    {
        // The first world is the home one.
        PSystemSetup.Instance.SetPQSActive(FlightGlobals.Bodies[0].pqsController);
        PSystemSetup.Instance.SetPQSActive();
    }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static List<Vessel> VesselsLoaded = new List<Vessel>();
    public static List<physicalObject> physicalObjects = new List<physicalObject>();
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static CelestialBody currentMainBody;
    public static bool RefFrameIsRotating;
    public static bool ready;
}

/// <summary>On the flight camera's object, whose parent is the camera's pivot.</summary>
public class FlightCamera : MonoBehaviour
{
    public enum Modes { AUTO, FREE, ORBITAL, CHASE, LOCKED }

    public static FlightCamera fetch;

    public Vessel vesselTarget;
    public Part partTarget;
    public Modes mode = Modes.FREE;
    public Camera mainCamera;

    void Awake() { fetch = this; }

    // The pivot follows the craft.
    void LateUpdate()
    {
        if (vesselTarget != null && transform.parent != null)
            transform.parent.position = vesselTarget.transform.position;
    }
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }

    public static CameraManager Instance;

    public CameraMode currentCameraMode = CameraMode.Flight;

    void Awake() { Instance = this; }
}
