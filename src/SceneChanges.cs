using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SmoothRunning
{
    /// <summary>
    /// HighLogic.bufferedLoad calls Resources.UnloadUnusedAssets itself, right after Unity's
    /// own clean-up of the scene change, and finds nothing more to free. So the scene change's
    /// own call is left out while the setting is on.
    /// </summary>
    internal static class SceneChanges
    {
        static string why = "";
        static int skipped;
        static int found;
        static bool patched;

        public static void Patch(Harmony h)
        {
            try
            {
                // the game's scene change is a coroutine: its state machine is its iterator method
                Type machine = AccessTools.Method(typeof(HighLogic), "bufferedLoad")
                    ?.GetCustomAttribute<IteratorStateMachineAttribute>()?.StateMachineType;
                var moveNext = machine != null ? AccessTools.Method(machine, "MoveNext") : null;
                if (moveNext == null) { why = "the game's scene change was not found as expected: left alone"; return; }

                // Harmony runs the transpiler during Patch, so found counts only the calls
                // replaced by this patch.
                found = 0;
                h.Patch(moveNext, transpiler: new HarmonyMethod(typeof(SceneChanges), nameof(Transpile)));
                // No call found means nothing was changed, and the readout says so.
                patched = found > 0;
                if (!patched) why = "the game's own clean-up was not found in its scene change: left alone";
            }
            catch (Exception e)
            {
                why = "could not be put in: " + e.Message;
                Debug.LogWarning("[Smooth Running] the scene changes were left as the game has them: " + e);
            }
        }

        /// <summary>The game's clean-up call in its scene change, sent to Unload instead;
        /// the rest of the code as it is.</summary>
        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> code)
        {
            var unload = AccessTools.Method(typeof(Resources), nameof(Resources.UnloadUnusedAssets));
            var mine = AccessTools.Method(typeof(SceneChanges), nameof(Unload));
            foreach (var c in code)
            {
                // Every such call in the scene change is sent to Unload.
                if (c.Calls(unload)) { c.operand = mine; found++; }
                yield return c;
            }
        }

        /// <summary>The scene change's clean-up, left out while the setting is on: the
        /// coroutine waits on nothing and goes straight on.</summary>
        static AsyncOperation Unload()
        {
            // With the setting off, the original clean-up runs and its operation is returned.
            if (Running.scenes != null && !Running.scenes) return Resources.UnloadUnusedAssets();
            skipped++;
            // No clean-up is started, so the coroutine gets no operation to wait on.
            return null;
        }

        public static string Said()
        {
            if (!patched) return "Scene changes: " + why;
            if (Running.scenes != null && !Running.scenes) return "Scene changes: every clean-up run, as the game has it (off).";
            return "Scene changes: one clean-up fewer each" +
                (skipped > 0 ? "; " + skipped + " left out so far this game" : "") + ".";
        }
    }
}
