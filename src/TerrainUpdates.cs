using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SmoothRunning
{
    /// <summary>
    /// Every load of a world and every scene change starts that world's terrain update again
    /// without the last one having stopped, so over a session the old updates pile up.
    ///
    /// So only the newest update of each world and kind runs: every older one of the same
    /// world ends at its next step, finishing as a completed run would.
    ///
    /// Whatever is not found in the game's code as expected is left as the game has it.
    /// </summary>
    internal static class TerrainUpdates
    {
        /// <summary>The two terrain coroutines of a world.</summary>
        static readonly string[] Kinds = { "UpdateSphere", "ResetAndWaitCoroutine" };

        /// <summary>For each kind, each world (its PQS's instance id) and the newest update of it.</summary>
        static readonly Dictionary<int, object>[] newest =
            { new Dictionary<int, object>(), new Dictionary<int, object>() };

        /// <summary>A coroutine's state machine's type, to the kind and its PQS's field in it.</summary>
        static readonly Dictionary<Type, int> kindOf = new Dictionary<Type, int>();
        /// <summary>
        /// For each kind, the state machine's field holding the PQS that started it.
        /// </summary>
        static readonly AccessTools.FieldRef<object, PQS>[] owner = new AccessTools.FieldRef<object, PQS>[2];

        static int ended;
        static bool patched;
        static string why = "";

        public static void Patch(Harmony h)
        {
            try
            {
                for (int k = 0; k < Kinds.Length; k++)
                {
                    // each kind's coroutine, whose state machine is the method's own
                    MethodInfo method = AccessTools.Method(typeof(PQS), Kinds[k]);
                    Type machine = method?.GetCustomAttribute<IteratorStateMachineAttribute>()?.StateMachineType;
                    // The other kind is still tried; why keeps the last reason.
                    if (machine == null) { why = "the game's terrain coroutine " + Kinds[k] + " was not found as expected: left alone"; continue; }
                    kindOf[machine] = k;
                    // A missing field throws, which sends the rest to the catch below.
                    owner[k] = AccessTools.FieldRefAccess<PQS>(machine, "<>4__this");

                    // the iterator as it is returned is remembered per world; the run is
                    // stopped on its MoveNext
                    h.Patch(method, postfix: new HarmonyMethod(typeof(TerrainUpdates), nameof(Started)));
                    h.Patch(AccessTools.Method(machine, "MoveNext"), prefix: new HarmonyMethod(typeof(TerrainUpdates), nameof(Step)));
                    // Set as soon as one kind is patched.
                    patched = true;
                }
            }
            catch (Exception e)
            {
                why = "could not be put in: " + e.Message;
                Debug.LogWarning("[Smooth Running] the terrain's updates were left as the game has them: " + e);
            }
        }

        /// <summary>Each started update, after the game's own set-up: remembered as the
        /// newest of its world.</summary>
        static void Started(PQS __instance, IEnumerator __result)
        {
            // Iterators of any other type are not terrain runs and are ignored.
            if (__instance == null || __result == null || !kindOf.TryGetValue(__result.GetType(), out int kind)) return;
            // Replaces the world's earlier newest, whose next step then ends it.
            newest[kind][__instance.GetInstanceID()] = __result;
        }

        /// <summary>
        /// Each step before the work it does: an update that is no longer its world's newest
        /// stops here, its MoveNext reporting the run finished.
        /// </summary>
        static bool Step(object __instance, ref bool __result)
        {
            // A missing toggle leaves the fix on.
            if (Running.terrain != null && !Running.terrain) return true;
            if (!kindOf.TryGetValue(__instance.GetType(), out int kind)) return true;
            PQS pqs = owner[kind](__instance);
            if (pqs == null) return true;

            int id = pqs.GetInstanceID();
            if (!newest[kind].TryGetValue(id, out object current))
            {
                // an update not seen starting: it becomes the newest
                newest[kind][id] = __instance;
                return true;
            }
            // Compared by reference: only that very iterator goes on.
            if (current == __instance) return true;

            ended++;
            // Skipping the step with MoveNext false reports the run finished, so Unity drops the
            // coroutine.
            __result = false;
            return false;
        }

        public static string Said()
        {
            if (!patched) return "Terrain updates: " + why;
            if (Running.terrain != null && !Running.terrain) return "Terrain updates: every one run, as the game has it (off).";
            return "Terrain updates: one per sphere" +
                (ended > 0 ? "; " + ended + " extra update" + (ended == 1 ? "" : "s") + " ended so far this game" : "") + ".";
        }
    }
}
