using System.Collections.Generic;
using UnityEngine;

namespace SmoothRunning
{
    /// <summary>
    /// Time warp over a body hands over its surface far too fast for the terrain
    /// system's per-frame budget.
    ///
    /// So while warping on rails (and, above 10,000 m, for a few seconds after the warp
    /// ends) every body's terrain gets the configured budget per frame (8 ms by default).
    /// It is put back when the warp is over, when the setting is off, and on leaving
    /// flight.
    ///
    /// Settings:
    ///   warpbudget   - the budget in ms
    ///   warpafter    - seconds on past the end of a warp it's still held for
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class WarpTerrainInFlight : MonoBehaviour
    {
        private void Update() => WarpTerrain.Frame();
        /// <summary>
        /// Leaving flight destroys this object, so the game's budgets are put back then.
        /// </summary>
        private void OnDestroy() => WarpTerrain.Back();
    }

    internal static class WarpTerrain
    {
        private const float Budget = 8f / 1000f;     // 8 ms, the default budget
        private const float After = 5f;              // seconds held on past a warp, by default

        // Height above which a warp that has just ended is still held for.
        private const double HoldAbove = 10000d;

        private static readonly Dictionary<PQS, float> held = new Dictionary<PQS, float>();
        private static float given = Budget;
        private static int warps;
        /// <summary>
        /// This starts far back, so no after-warp hold is open at load.
        /// </summary>
        static float warpSeen = -100f;
        private static string why = "";

        internal static void Frame()
        {
            bool on = Running.warpTerrain == null || Running.warpTerrain;
            // Warping: on-rails time warp above 1x.
            bool warping = (TimeWarp.fetch != null && TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRate > 1.01f);
            if (warping) warpSeen = Time.unscaledTime;

            // Held while warping, and for a while after it above HoldAbove; otherwise put back.
            Vessel vessel = FlightGlobals.ActiveVessel;
            // Held while warping, or while the last warp ended less than warpafter seconds ago
            // with the vessel above 10,000 m. With the defaults, a warp ending at 50 s still holds
            // at 53 s.
            if (!on || !(warping || ((Time.unscaledTime - warpSeen) < Running.Of(Running.warpAfter, After) && vessel != null && vessel.altitude > HoldAbove)))
            {
                if (held.Count > 0)
                    Back();
                return;
            }

            // The game's budgets are captured once per hold, so a warp resumed within the
            // after-time counts as the same one.
            if (held.Count == 0)
            {
                warps++;
                try
                {
                    foreach (var body in FlightGlobals.Bodies)
                        if (body != null && body.pqsController != null)
                            foreach (var pqs in body.pqsController.GetComponentsInChildren<PQS>(true))
                                if (pqs != null && !held.ContainsKey(pqs))
                                    held[pqs] = pqs.maxFrameTime;
                }
                catch (System.Exception e)
                {
                    why = e.Message;
                }
            }

            // The setting is in ms and the field in seconds: 8 gives 0.008.
            float now = Running.Of(Running.warpBudget, 8f) / 1000f;
            foreach (var it in held)
            {
                PQS p = it.Key;
                if (p == null || p.isBuildingMaps) continue;
                // PQS has no event on the setting starting/stopping, so compare value of it.
                if (Mathf.Approximately(p.maxFrameTime, given))
                {
                    if (!Mathf.Approximately(now, given))
                        p.maxFrameTime = Mathf.Min(now, it.Value);
                }
                else if (p.maxFrameTime > now && p.maxFrameTime < 1f)
                    p.maxFrameTime = now;
            }

            // The budget now given
            given = now;
        }

        // Back to as the game had it, where still the warp's.
        internal static void Back()
        {
            // Only budgets still at the one given are put back. One the game has changed since is
            // left.
            foreach (var it in held)
                if (it.Key != null && !it.Key.isBuildingMaps && Mathf.Approximately(it.Key.maxFrameTime, given))
                    it.Key.maxFrameTime = it.Value;
            held.Clear();
        }

        internal static string Said()
        {
            if (Running.warpTerrain != null && !Running.warpTerrain) return "The terrain under time warp: as the game has it (off).";
            return "The terrain under time warp: " + (held.Count > 0 ? "spread over frames now" : "spread over frames while warping")
                + (warps > 0 ? "; " + warps + " warp" + (warps == 1 ? "" : "s") + " so far this game" : "")
                + (why.Length > 0 ? " (" + why + ")" : "") + ".";
        }
    }
}
