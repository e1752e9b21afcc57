using System;
using System.Reflection;
using HarmonyLib;
using Keystone;
using UnityEngine;

namespace SmoothRunning {
	/// At a launch the game activates one body's terrain and then every body's again:
	/// the second pass is left out. KSP Community Fixes does the same, and is left to it
	/// where it is installed.
	static class LaunchTerrain {

		#region Where the place is already built

		/// True while the game starts a newly launched vessel.
		static bool launching;
		/// Yes once one body's terrain has been activated in it.
		static bool started;

		static string why = "";
		static bool patched;
		/// Second buildings left out this game.
		static int skipped;

		/// <summary>
		/// The game's start of a new vessel marks the launch; activating one body's terrain
		/// in it marks the first building; activating every body's after that is skipped.
		/// </summary>
		public static void Patch(Harmony h) {
			try {
				// Returning here leaves patched false, so Said reports why.
				foreach (AssemblyLoader.LoadedAssembly l in AssemblyLoader.loadedAssemblies)
					if (l.name == "KSPCommunityFixes") {
						why = "KSP Community Fixes is installed and does the same: left to it";
						return;
					}
				MethodInfo start = AccessTools.Method(typeof(FlightDriver), "setStartupNewVessel");
				// The two overloads are told apart by their parameter types; one takes a PQS, the
				// other none.
				MethodInfo one = AccessTools.Method(typeof(PSystemSetup), "SetPQSActive", new[] { typeof(PQS) });
				MethodInfo all = AccessTools.Method(typeof(PSystemSetup), "SetPQSActive", Type.EmptyTypes);
				// When any of the three is missing, nothing is patched, so no half-installed set
				// is left.
				if (start == null || one == null || all == null) {
					why = "the game's launch was not found as expected: left alone";
					return;
				}
				// A finalizer runs even when the start throws, so launching never stays set; the
				// exception is passed on unchanged.
				h.Patch(start, prefix: new HarmonyMethod(typeof(LaunchTerrain), "Begin"),
					finalizer: new HarmonyMethod(typeof(LaunchTerrain), "End"));
				// A postfix, so started is set only once the first activation has finished.
				h.Patch(one, postfix: new HarmonyMethod(typeof(LaunchTerrain), "One"));
				h.Patch(all, prefix: new HarmonyMethod(typeof(LaunchTerrain), "Every"));
				patched = true;
			} catch (Exception e) {
				why = "could not be put in: " + e.Message;
				Debug.LogWarning("[Smooth Running] a launch's terrain was left as the game has it: " + e);
			}
		}

		static void Begin() { launching = true; started = false; }
		static Exception End(Exception __exception) { launching = false; started = false; return __exception; }
		static void One() { if (launching) started = true; }

		/// Every body's terrain, activated again at a launch after one body's, is skipped
		/// (unless switched off).
		static bool Every() {
			// true lets the game's method run; with no setting, the skip stays on.
			if (!launching || !started || (Running.launchTerrain != null && !Running.launchTerrain)) return true;
			skipped++;
			// A prefix returning false makes Harmony skip the game's method.
			return false;
		}

		/// <summary>What is said of it.</summary>
		public static string Said() {
			if (!patched) return "A launch's terrain: " + why;
			if (Running.launchTerrain != null && !Running.launchTerrain)
				return "A launch's terrain: built twice, as the game has it (off).";
			return "A launch's terrain: built once" + (skipped > 0
				? "; " + skipped + " second building" + (skipped == 1 ? "" : "s") + " left out so far this game" : "") + ".";
		}
		#endregion
	}
}
