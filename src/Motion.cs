using UnityEngine;

namespace SmoothRunning
{
    /// <summary>
    /// The game moves every craft in steps of a fiftieth of a second and draws the pose the last
    /// step left. So at every frame each loaded craft is carried on by the time since the last
    /// step, along its velocity and turned by its spin about its centre of mass, and the camera
    /// with the craft it follows when it holds that craft still. The game's pose is put back
    /// once the frame is drawn and before each step, so the physics never sees it.
    /// </summary>
    static class Motion
    {
        /// <summary>
        /// Guards Hook and Unhook, so the camera callbacks and the load listener are added at most
        /// once and taken off only when added.
        /// </summary>
        static bool hooked;
        /// <summary>
        /// Starts below any frame count, so the first frame is not taken as already handled.
        /// </summary>
        static int appliedFrame = -1;
        static int stepsSince;
        static int steadyFrames;       // craft put on at a frame's moment this game

        /// <summary>
        /// The game's pose of each transform put on for a frame, put back at the end of it.
        /// </summary>
        static readonly System.Collections.Generic.List<Transform> moved =
            new System.Collections.Generic.List<Transform>();

        /// <summary>
        /// Kept in step with moved and movedTurn: the same index is the same transform's pose
        /// before the carry.
        /// </summary>
        static readonly System.Collections.Generic.List<Vector3> movedWas =
            new System.Collections.Generic.List<Vector3>();

        static readonly System.Collections.Generic.List<Quaternion> movedTurn =
            new System.Collections.Generic.List<Quaternion>();

        /// <summary>
        /// The count is the part's child count when the children were gathered; a different count
        /// later means they are gathered again.
        /// </summary>
        sealed class Held
        {
            public Transform[] Children;
            public int Count;
        }

        /// <summary>The child transforms each part carries that are not parts themselves,
        /// found once per part.</summary>
        static readonly System.Collections.Generic.Dictionary<uint, Held> heldOf =
            new System.Collections.Generic.Dictionary<uint, Held>();

        /// <summary>
        /// One instance holds the handler, so the same target and method are given to Add and to
        /// Remove.
        /// </summary>
        sealed class Listener { public void Loaded(GameScenes scene) => Scene(scene); }
        static Listener listener;

        internal static void Hook()
        {
            // A second Setup would otherwise add every camera callback a second time.
            if (hooked) return;
            hooked = true;
            Camera.onPreCull += PreCull;
            Camera.onPostRender += PostRender;
            listener = new Listener();
            GameEvents.onLevelWasLoaded.Add(listener.Loaded);
            // A scene already loaded when hooking sends no load event, so it is handled here.
            Scene(HighLogic.LoadedScene);
        }

        static void Unhook()
        {
            if (!hooked) return;
            hooked = false;
            // Put back while the callbacks are still on; after they go, nothing would put the
            // carried poses back.
            PutBack();
            Camera.onPreCull -= PreCull;
            Camera.onPostRender -= PostRender;
            if (listener != null)
            {
                GameEvents.onLevelWasLoaded.Remove(listener.Loaded);
                listener = null;
            }
            Stages(false);
        }

        static void Scene(GameScenes scene)
        {
            // Put back before the cache goes, while the transforms of the scene being left are
            // still recorded.
            PutBack();
            heldOf.Clear();   // the parts outlast the scene, their transforms being the scene's
            // Stages removes before it adds, so entering flight again never registers a handler
            // twice.
            if (scene == GameScenes.FLIGHT) Stages(true);
        }

        static void Stages(bool on)
        {
            try
            {
                // Removed first so each handler is on its stage at most once, and taken off when
                // leaving flight.
                TimingManager.FixedUpdateRemove(TimingManager.TimingStage.ObscenelyEarly, OnFixed);
                TimingManager.UpdateRemove(TimingManager.TimingStage.ObscenelyEarly, OnUpdate);
                TimingManager.LateUpdateRemove(TimingManager.TimingStage.BetterLateThanNever, OnLateLast);
                if (!on) return;
                TimingManager.FixedUpdateAdd(TimingManager.TimingStage.ObscenelyEarly, OnFixed);
                TimingManager.UpdateAdd(TimingManager.TimingStage.ObscenelyEarly, OnUpdate);
                TimingManager.LateUpdateAdd(TimingManager.TimingStage.BetterLateThanNever, OnLateLast);
            }
            catch (System.Exception e)
            {
                // A failure while taking the handlers off is not reported; only failing to add
                // them turns the carry off.
                if (!on) return;
                Keystone.Kit.Log("Smooth Running", "could not hook the game's stages (" + e.Message +
                    "): frames are drawn as the game has them");
                Running.motionBroken = true;
            }
        }

        /// <summary>
        /// A physics step: put the game's pose back before the step, so the physics reads the
        /// game's own pose.
        /// </summary>
        static void OnFixed() { PutBack(); stepsSince++; }

        /// <summary>A render frame: put the game's pose back before this frame is run, so the
        /// next step reads what the last one left.</summary>
        static void OnUpdate() { PutBack(); }

        /// <summary>The frame's last late update has run: this frame may be carried on.</summary>
        static void OnLateLast() { lateDone = Time.frameCount; }

        /// <summary>
        /// Runs for every camera: the carry is applied once per frame, by the first camera drawing
        /// to the screen once the frame's last late update has run.
        /// </summary>
        static void PreCull(Camera cam)
        {
            if (appliedFrame == Time.frameCount || cam.targetTexture != null || lateDone != Time.frameCount) return;
            // Marked before the later checks, so a frame skipped for any reason is not tried again
            // by the frame's other cameras.
            appliedFrame = Time.frameCount;
            if (Running.motion == null || !Running.motion || Running.motionBroken) return;
            if (HighLogic.LoadedScene != GameScenes.FLIGHT) return;
            // Paused, stopped or warped: the game's pose is drawn as it is.
            if (FlightDriver.Pause || Time.timeScale <= 0f || TimeWarp.CurrentRate > 1f) return;
            // Only the flight camera's view is carried on.
            if (CameraManager.Instance != null && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight) return;
            // The time since the last physics step; a gap longer than a step and a half is
            // drawn as the game has it
            float ahead = Time.time - Time.fixedTime;
            // With a fixedDeltaTime of 0.02 s, only 0 to 0.03 s is carried; zero means a step has
            // just run at this moment.
            if (ahead <= 0f || ahead >
                1.5f * Time.fixedDeltaTime) return;

            FlightCamera fc = FlightCamera.fetch;
            if (fc == null) return;
            // The camera's vessel, else its part's vessel, else the active vessel; null when none
            // of these is set.
            Vessel target = fc.vesselTarget != null ? fc.vesselTarget
                : (fc.partTarget != null ? fc.partTarget.vessel : FlightGlobals.ActiveVessel);
            // Everything is carried relative to the followed craft, unless that craft
            // carries models of its own
            Vector3 targetV = target != null && !target.packed && !HasModels(target)
                ? (Vector3)target.velocityD : Vector3.zero;
            // The camera's parent is the rig that is moved with the followed craft; it is skipped
            // when carrying parts.
            Transform pivot = fc.transform.parent;
            // Taken before any craft is carried: if carrying a part moves the rig, its position
            // changes and the rig is not moved a second time.
            Vector3 pivotAt = pivot != null ? pivot.position : Vector3.zero;

            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v.packed || v.state == Vessel.State.DEAD || v.parts == null ||
                    v.parts.Count == 0) continue;

                // What the frame's steps did not: the move over the time since the last step,
                // and the turn of the craft's spin over the same time about its centre of mass.
                Vector3 move = ((Vector3)v.velocityD - targetV) * ahead;
                Quaternion turn = Quaternion.identity;
                if (v.ReferenceTransform != null)
                {
                    // The spin is turned into world space by the reference transform's rotation
                    // before it is used as an axis.
                    Vector3 spin = v.ReferenceTransform.rotation * (Vector3)v.angularVelocityD;
                    // At 1 rad/s and 0.01 s ahead: 0.573 degrees.
                    float angle = spin.magnitude * ahead * Mathf.Rad2Deg;
                    // A smaller turn stays the identity, so AngleAxis never gets a near-zero axis.
                    if (angle > 0.0001f) turn = Quaternion.AngleAxis(angle, spin.normalized);
                }

                // Under 1 mm of move and no turn: no transform of the craft is touched, but the
                // kit is still told below.
                bool none = move.sqrMagnitude < 1e-6f && turn == Quaternion.identity;
                // The mass-weighted centre is worked out only when something is to be turned about
                // it.
                Vector3 centre = none ? (Vector3)v.CoMD : CentreOfMass(v);
                // The count before this craft, so the check below can tell whether any of its
                // transforms were moved.
                int movedBefore = moved.Count;
                for (int p = 0; p < v.parts.Count && !none; p++)
                    foreach (Transform t in Carried(v.parts[p]))
                    {
                        if (t == null || t == pivot) continue;
                        Vector3 pos = t.position;
                        Quaternion rot = t.rotation;
                        // The pose is recorded before the move so PutBack can restore it exactly.
                        moved.Add(t);
                        movedWas.Add(pos);
                        movedTurn.Add(rot);
                        // Turned about the centre, then moved: a point 2 m from the centre, turned
                        // 90 degrees and moved 0.02 m, lands 2 m off in the turned direction plus
                        // 0.02 m.
                        t.SetPositionAndRotation(centre + turn * (pos - centre) + move, turn * rot);
                    }

                // The craft's move is told to the kit, and the camera moved with its target
                if (moved.Count != movedBefore || none)
                {
                    Keystone.Motion.Set(v, move, turn, centre, ahead, Time.frameCount);
                    if (v == FlightGlobals.ActiveVessel) lastAhead = move.magnitude;
                    // The rig is moved only when carrying the craft left it where it was, so it is
                    // never moved twice.
                    if (v == target && !Keystone.Motion.CameraKept &&
                        pivot != null && pivot.position == pivotAt)
                    {
                        // This camera follows the craft, so it is moved with it; a locked
                        // camera turns with it too.
                        pivotMoved = pivot;
                        // Recorded for PutBack, which restores both position and rotation.
                        pivotWas = pivot.position;
                        pivotTurnWas = pivot.rotation;
                        // A locked camera turns about the craft's centre with it; any other mode
                        // only moves.
                        if (fc.mode == FlightCamera.Modes.LOCKED)
                        {
                            pivot.position = centre + turn * (pivotWas - centre) + move;
                            pivot.rotation = turn * pivotTurnWas;
                        }
                        else pivot.position = pivotWas + move;
                    }
                }
            }

            // Other things the scene shows of the same steps, moved the stretch of their own.
            Vector3 frameV = Krakensbane.GetFrameVelocityV3f();
            // Each rigid body's velocity with frameV added and the followed craft's velocity taken
            // off, as for the craft; only the position is changed.
            foreach (physicalObject p in FlightGlobals.physicalObjects)
            {
                if (p == null || p.rb == null) continue;
                Transform t = p.transform;
                moved.Add(t);
                movedWas.Add(t.position);
                movedTurn.Add(t.rotation);
                t.position += (p.rb.velocity + frameV - targetV) * ahead;
            }

            // the frame's own move, for what the kit has riding on it
            Vector3 frameMove = (frameV - targetV) * ahead;
            // The kit is told the move first; its riders are then moved by the same amount and
            // recorded for PutBack.
            Keystone.Motion.SetFrame(frameMove, ahead, Time.frameCount);
            foreach (Transform t in Keystone.Motion.FrameRiders)
            {
                moved.Add(t);
                movedWas.Add(t.position);
                movedTurn.Add(t.rotation);
                t.position += frameMove;
            }
            // Counts applied frames; Said shows the waiting line until the first.
            steadyFrames++;
        }

        /// <summary>Where a craft's own mass is, from every part's mass over the centre each one's
        /// rigid body reports; the craft's own centre of mass when none has a mass.</summary>
        static Vector3 CentreOfMass(Vessel v)
        {
            // Mass-weighted: 1 t at x = 0 and 3 t at x = 4 give x = 3.
            Vector3 sum = Vector3.zero;
            float mass = 0f;
            for (int p = 0; p < v.parts.Count; p++)
            {
                Rigidbody rb = v.parts[p].rb;
                if (rb == null) continue;
                float m = rb.mass;
                sum += rb.worldCenterOfMass * m;
                mass += m;
            }
            // With no rigid body, or all of zero mass, the craft's own CoMD is used instead of
            // dividing by zero.
            return mass > 0f ? sum / mass : (Vector3)v.CoMD;
        }

        /// <summary>Whether any of a craft's parts carries a child transform that is not a
        /// part itself.</summary>
        static bool HasModels(Vessel v)
        {
            // Any part with such a child makes the followed craft count as carrying models, and
            // nothing is then taken relative to its velocity.
            for (int p = 0; p < v.parts.Count; p++)
                if (Carried(v.parts[p]).Length > 0) return true;
            return false;
        }

        /// <summary>A part's child transforms that are not parts themselves, found once.
        /// The count catches a child added or cut since.</summary>
        static Transform[] Carried(Part p)
        {
            Transform tr = p.transform;
            int count = tr.childCount;
            // Cached by flightID; the same child count reuses the list found before.
            if (heldOf.TryGetValue(p.flightID, out Held held) && held.Count == count)
                return held.Children;
            var kept = new System.Collections.Generic.List<Transform>(count);
            for (int c = 0; c < count; c++)
            {
                Transform child = tr.GetChild(c);
                // Child parts are left out: each is in the craft's parts list itself, and moving
                // it would move its own children twice.
                if (child.GetComponent<Part>() == null) kept.Add(child);
            }
            held = new Held { Children = kept.ToArray(), Count = count };
            heldOf[p.flightID] = held;
            return held.Children;
        }

        /// <summary>Where this frame draws a point of the craft: carried as the kit was told, else as it is.</summary>
        internal static Vector3 CarryWith(Vessel v, Vector3 point)
        {
            Keystone.Motion.Carry c = v != null ? Keystone.Motion.Of(v) : null;
            return c != null ? c.Centre + c.Turn * (point - c.Centre) + c.Move : point;
        }

        /// <summary>How this frame draws a turn of the craft: turned as the kit was told, else as it is.</summary>
        internal static Quaternion TurnWith(Vessel v, Quaternion rotation)
        {
            Keystone.Motion.Carry c = v != null ? Keystone.Motion.Of(v) : null;
            return c != null ? c.Turn * rotation : rotation;
        }

        /// <summary>
        /// Set only while the rig is carried; PutBack restores it and clears this.
        /// </summary>
        static Transform pivotMoved;       // this camera's own rig, put on as its vessel is
        static Vector3 pivotWas;
        static Quaternion pivotTurnWas;

        /// <summary>How far the active craft was carried on the last applied frame, in metres.</summary>
        static float lastAhead;

        /// <summary>The settings page's line: the craft and the camera carried on, or the
        /// waiting said.</summary>
        internal static string Said()
        {
            // Off also when the page holds no toggle.
            if (Running.motion == null || !Running.motion) return "Each frame at its own moment: off.";
            return "Each frame at its own moment: " + (steadyFrames > 0
                ? "the craft and the camera carried on between the game's steps (the craft flown "
                    + lastAhead.ToString("F2") + " m on the last frame)."
                : "waiting for a flight.");
        }

        static int lateDone = -1;

        /// <summary>
        /// Only the main flight camera's render ends the frame's carry; the game's pose is back
        /// before the next update or step.
        /// </summary>
        static void PostRender(Camera cam)
        {
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null || cam != fc.mainCamera) return;
            PutBack();
        }

        /// <summary>
        /// The rig first, then every recorded transform; the lists are cleared together so their
        /// indices stay matched.
        /// </summary>
        static void PutBack()
        {
            if (pivotMoved != null)
            {
                pivotMoved.position = pivotWas;
                pivotMoved.rotation = pivotTurnWas;
                pivotMoved = null;
            }
            for (int i = 0; i < moved.Count; i++)
                if (moved[i] != null) moved[i].SetPositionAndRotation(movedWas[i], movedTurn[i]);
            moved.Clear();
            movedWas.Clear();
            movedTurn.Clear();
            Keystone.Motion.Clear();
        }
    }
}
