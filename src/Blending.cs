using System;
using System.IO;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;

namespace SmoothRunning {

	/// <summary>
	/// Frame blending on the flight camera: last frame's picture blended into this one's,
	/// along the way each pixel moved since. The shader comes from a pre-built bundle under
	/// PluginData (blend.bundle, blend-windows.bundle); a build that has none of them does
	/// not crash: nothing is drawn, why is logged (once), and said the same on the screen.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public sealed class Blending : MonoBehaviour {
		/// <summary>
		/// Loaded once for every instance; Load sets it, and it stays null when no bundle or shader
		/// could be used.
		/// </summary>
		static Shader shader;                      // from the bundle
		static bool tried;
		static string why = "";
		/// <summary>
		/// Property names must match the shader's; the ids are looked up once per type.
		/// </summary>
		static readonly int idScene = Shader.PropertyToID("_BlendScene");
		static readonly int idRight = Shader.PropertyToID("_BlendRight");
		static readonly int idUp = Shader.PropertyToID("_BlendUp");
		static readonly int idAhead = Shader.PropertyToID("_BlendAhead");
		static readonly int idPrevRight = Shader.PropertyToID("_BlendPrevRight");
		static readonly int idPrevUp = Shader.PropertyToID("_BlendPrevUp");
		static readonly int idPrevAhead = Shader.PropertyToID("_BlendPrevAhead");
		static readonly int idMoved = Shader.PropertyToID("_BlendMoved");
		static readonly int idCam = Shader.PropertyToID("_BlendCam");
		static readonly int idShutter = Shader.PropertyToID("_BlendShutter");
		static Mesh sheet;                          // one triangle bigger than the screen
		Material material;
		CommandBuffer pass;
		Camera on;
		bool askedDepth;
		bool had;
		CelestialBody hadBody;
		Vector3d camWas;
		QuaternionD lookWas;
		float tanXWas, tanYWas;

		internal static string Said = "";

		#region Craft

		/// <summary>
		/// One craft's motion since last frame: how far its root moved and how it turned,
		/// in the planet's frame, and its box, all for the shader; two at once.
		/// </summary>
		sealed class Craft {
			readonly int idC, idX, idY, idZ, idPivot, idMove, idSpin;

			Vessel vessel;
			bool had;
			Vector3d rootWas;
			QuaternionD turnWas;
			Vector3 boxMiddle, boxHalf;             // its box, in its root's own way
			Vector4 c, x, y, z, pivot, move, spin;
			/// <summary>
			/// Start values force a box on the first Track: the frame is far in the past and no
			/// part count equals -1.
			/// </summary>
			int boxFrame = -1000, boxParts = -1;

			internal bool Present;
			internal string Says = "";

			internal Craft(string letter) {
				// The letter makes a separate set of names per craft, such as _BlendAC for "A".
				idC = Shader.PropertyToID("_Blend" + letter + "C");
				idX = Shader.PropertyToID("_Blend" + letter + "X");
				idY = Shader.PropertyToID("_Blend" + letter + "Y");
				idZ = Shader.PropertyToID("_Blend" + letter + "Z");
				idPivot = Shader.PropertyToID("_Blend" + letter + "Pivot");
				idMove = Shader.PropertyToID("_Blend" + letter + "Move");
				idSpin = Shader.PropertyToID("_Blend" + letter + "Spin");
			}

			internal void Forget() { had = false; Present = false; }

			/// <summary>
			/// This craft this frame, if it is loaded, off rails and around the planet whose
			/// frame the difference is taken in; true if it moved or turned since last frame.
			/// </summary>
			internal bool Track(Vessel v, CelestialBody body, QuaternionD planet, QuaternionD unplanet, Vector3 camPos) {
				if (v == null || v.rootPart == null || !v.loaded || v.packed || v.mainBody != body) {
					Says = v == null ? "no craft"
						: v.GetDisplayName() + " not followed: " + (v.rootPart == null ? "no root part"
						: !v.loaded ? "not loaded" : v.packed ? "packed (on rails)" : "around "
						+ (v.mainBody != null ? v.mainBody.bodyName : "nothing") + ", not "
						+ (body != null ? body.bodyName : "nothing"));
					vessel = null; had = false; Present = false;
					return false;
				}
				// A different craft has no previous pose to compare with, and its box must be
				// rebuilt.
				if (v != vessel) { vessel = v; had = false; boxParts = -1; }

				Transform root = v.rootPart.transform;
				// The box is rebuilt at most once every 60 frames, or sooner when parts are added
				// or lost.
				if (Time.frameCount - boxFrame > 60 || v.parts.Count != boxParts)
					Box(v, root);

				// the root's place and turn this frame
				Vector3 rootAt = Motion.CarryWith(v, root.position);
				Quaternion turnAt = Motion.TurnWith(v, root.rotation);

				// Taken in the planet's own axes, so the planet's turning in a rotating frame is
				// not counted as the craft's motion.
				Vector3d rootIs = unplanet * (rootAt - body.position);      // this frame, in the planet's own way
				QuaternionD turns = unplanet * (QuaternionD)turnAt;

				bool moved = false;
				Present = false;
				if (had) {
					// The difference is turned back into this frame's world axes, the way the
					// shader gets the camera's.
					Vector3d rootDid = planet * (rootIs - rootWas);
					QuaternionD spun = planet * (turns * QuaternionD.Inverse(turnWas)) * QuaternionD.Inverse(planet);
					// Rounding can push w just past ±1, and Acos would then return NaN.
					double spunW = Math.Max(-1, Math.Min(1, spun.w));
					// q and -q are the same turn; a non-negative w gives the short way round, at
					// most π.
					if (spunW < 0) { spun = new QuaternionD(-spun.x, -spun.y, -spun.z, -spun.w); spunW = -spunW; }
					// For example, w = 0.7071 gives 2·acos(0.7071) = π/2, a quarter turn.
					double turn = 2 * Math.Acos(spunW);                     // radians
					double s = Math.Sqrt(Math.Max(0, 1 - spunW * spunW));
					// Axis scaled by the angle; for a turn near zero the axis cannot be divided
					// out, so it is left zero.
					Vector3 axis = (Vector3)((s > 1e-9 ? new Vector3d(spun.x, spun.y, spun.z) / s : Vector3d.zero) * turn);

					Vector3 box = (Motion.CarryWith(v, root.TransformPoint(boxMiddle)) - camPos);
					// Scaled by one over the half size, so a point inside the box measures within
					// -1..1 on each axis; a 4 m half gives length 0.25. The floor keeps thin boxes
					// at 0.5 m.
					Vector3 right = turnAt * Vector3.right / Mathf.Max(boxHalf.x, 0.5f);
					Vector3 up = turnAt * Vector3.up / Mathf.Max(boxHalf.y, 0.5f);
					Vector3 ahead = turnAt * Vector3.forward / Mathf.Max(boxHalf.z, 0.5f);
					Vector3 pivotAt = rootAt - camPos;

					// C's w of 1 marks the slot as filled; Give zeroes C when the craft is absent.
					c = new Vector4(box.x, box.y, box.z, 1f);
					x = right; y = up; z = ahead; pivot = pivotAt;
					move = new Vector4((float)rootDid.x, (float)rootDid.y, (float)rootDid.z, 0);
					spin = axis;
					Present = true;
					// Thresholds are 1 mm of travel (squared 1e-6) or 1e-5 rad of turn.
					moved = rootDid.sqrMagnitude > 1e-6 || turn > 1e-5;

					Says = v.GetDisplayName() + " moved " + rootDid.magnitude.ToString("F2") + " m"
						+ ", turned " + (turn * 180 / Math.PI).ToString("F2") + " degrees"
						+ ", its box " + (2 * boxHalf.x).ToString("F1") + " x "
						+ (2 * boxHalf.y).ToString("F1") + " x " + (2 * boxHalf.z).ToString("F1") + " m";
				}
				// Stored on the first frame too, so the next frame has something to compare with.
				had = true; rootWas = rootIs; turnWas = turns;
				return moved;
			}

			/// <summary>
			/// The craft's box, in its root's own way, from every part's enabled colliders
			/// that are not triggers (a part with none counts as a metre's box at its place),
			/// grown by 0.3 m on each side.
			/// </summary>
			void Box(Vessel v, Transform root) {
				boxFrame = Time.frameCount; boxParts = v.parts.Count;
				Vector3 least = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), most = -least;
				// Collider bounds can lag transforms moved this frame until synced.
				Physics.SyncTransforms();                               // the colliders' bounds as the parts stand now
				Vector3 rootNow = Motion.CarryWith(v, root.position);
				Quaternion unturn = Quaternion.Inverse(Motion.TurnWith(v, root.rotation));
				foreach (Part p in v.parts) {
					if (p == null) continue;
					bool had = false;
					foreach (Collider f in p.GetComponentsInChildren<Collider>(false)) {
						if (f == null || f.isTrigger || !f.enabled) continue;
						Bounds b = f.bounds;
						// A collider reaching more than 1000 m from its centre is left out of the
						// box.
						if (b.extents.sqrMagnitude > 1e6f) continue;
						had = true;
						Enclose(b, rootNow, unturn, ref least, ref most);
					}
					// A part with no usable collider counts as a 1 m cube, with extents of 0.5.
					if (!had) Enclose(new Bounds(Motion.CarryWith(v, p.transform.position), Vector3.one), rootNow, unturn, ref least, ref most);
				}
				// Nothing enclosed leaves least above most; a 2 m box round the root stands in.
				if (least.x > most.x) { least = -Vector3.one; most = Vector3.one; }
				boxMiddle = (least + most) * 0.5f;
				boxHalf = (most - least) * 0.5f + Vector3.one * 0.3f;
			}

			static void Enclose(Bounds b, Vector3 rootAt, Quaternion unturn, ref Vector3 least, ref Vector3 most) {
				// The bits of i choose the sign on each axis: i = 5 gives (+, -, +).
				for (int i = 0; i < 8; i++) {
					Vector3 corner = b.center + Vector3.Scale(b.extents,
						new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
					// The world-aligned corners are turned into the root's axes, so the result can
					// be larger than the colliders.
					Vector3 inRoot = unturn * (corner - rootAt);
					least = Vector3.Min(least, inRoot);
					most = Vector3.Max(most, inRoot);
				}
			}

			/// <summary>Give the shader values whether or not this one is Present.</summary>
			internal void Give(Material m) {
				// Only C is zeroed for an absent craft; the other vectors keep the values last
				// set.
				m.SetVector(idC, Present ? c : Vector4.zero);
				m.SetVector(idX, x); m.SetVector(idY, y); m.SetVector(idZ, z);
				m.SetVector(idPivot, pivot);
				m.SetVector(idMove, move); m.SetVector(idSpin, spin);
			}
		}
		readonly Craft first = new Craft("A");
		readonly Craft second = new Craft("B");

		/// <summary>
		/// The other craft: the loaded vessel nearest the camera, not packed and not being
		/// flown, at most 300 m away.
		/// </summary>
		static Vessel Second() {
			// 90000 is 300 m squared, because squared distances are compared.
			Vessel best = null; float nearest = 90000;
			Vector3 camSees = FlightCamera.fetch != null ? FlightCamera.fetch.transform.position : Vector3.zero;
			foreach (Vessel v in FlightGlobals.VesselsLoaded) {
				// The active vessel is skipped, so the two slots never follow the same craft.
				if (v == null || v == FlightGlobals.ActiveVessel || v.packed || v.rootPart == null) continue;
				float d = (v.rootPart.transform.position - camSees).sqrMagnitude;
				if (d < nearest) { nearest = d; best = v; }
			}
			return best;
		}

		/// <summary>
		/// Starting at -10 means the first frame never counts as coming right after a drawn one.
		/// </summary>
		int hadFrame = -10;

		#endregion

		#region Finding the shader

		/// <summary>
		/// The shader from its bundle under PluginData: blend.bundle on OpenGL Core,
		/// blend-windows.bundle on every other kind; then the triangle it is drawn on.
		/// </summary>
		static void Load() {
			// Set first, so a failed load is neither retried nor logged again every frame.
			tried = true;
			try {
				string bundle = KSPUtil.ApplicationRootPath + "GameData/SmoothRunning/PluginData/"
					+ (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore
						? "blend.bundle" : "blend-windows.bundle");
				if (!File.Exists(bundle))
					why = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore
						? "its shader's file is not there"
						: "no shader for " + SystemInfo.graphicsDeviceType + " in this build yet";
				else {
					AssetBundle b = AssetBundle.LoadFromFile(bundle);
					if (b != null) {
						foreach (Shader s in b.LoadAllAssets<Shader>())
							if (s != null && s.name == "SmoothRunning/Blend" && s.isSupported) shader = s;
						// With false, the bundle is freed but the shader taken from it stays
						// loaded.
						b.Unload(false);
					}
					if (shader == null) why = "its shader did not load";
				}
			} catch (Exception e) { shader = null; why = "its shader did not load (" + e.Message + ")"; }
			Kit.Log("Smooth Running", "frame blending: " + (shader != null ? "shader loaded" : "not drawn: " + why));

			if (sheet == null) {
				// A triangle big enough to cover the screen.
				sheet = new Mesh {
					name = "Smooth Running: over the picture",
					vertices = new[] {
						new Vector3(-1, -1, 0), new Vector3(3, -1, 0), new Vector3(-1, 3, 0) },
					triangles = new[] { 0, 1, 2 }
				};
				// Huge bounds stop the mesh from being culled.
				sheet.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
			}
		}

		#endregion

		#region Attaching

		void Off() {
			if (on != null) {
				// Only this pass is removed; other buffers on the camera stay.
				if (pass != null) on.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, pass);
				// put back the bit, if this turned it on
				if (askedDepth) on.depthTextureMode &= ~DepthTextureMode.Depth;
			}
			on = null; askedDepth = false;
		}

		/// <summary>Put the pass onto one camera, move the other passes at the same point after it, and make sure it has the depth to know which way each pixel looks.</summary>
		void Attach(Camera cam) {
			// Leaves the previous camera as it was before this pass was attached.
			Off();
			if (pass == null) pass = new CommandBuffer { name = "Smooth Running: frame blending" };
			// The others are taken off and put back, so this pass runs before them at the same
			// event.
			CommandBuffer[] had = cam.GetCommandBuffers(CameraEvent.AfterForwardAlpha);
			foreach (CommandBuffer b in had) cam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, b);
			cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, pass);
			foreach (CommandBuffer b in had) if (b != pass) cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, b);
			// The flag is set only when the bit was off, so Off clears only what this code turned
			// on.
			if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0) {
				cam.depthTextureMode |= DepthTextureMode.Depth;
				askedDepth = true;
			}
			on = cam;
		}

		#endregion

		#region Every camera, every frame

		void BeforeCamera(Camera cam) {
			// The flight camera only.
			if (!Names.Is(cam, "Camera 00")) return;

			// Clearing had means that turning blending back on starts with no previous frame.
			if (Running.blend == null || !Running.blend.Value || MapView.MapIsEnabled) {
				if (on != null) Off();
				had = false; Said = "off"; return;
			}
			if (Lens.Smearing) {
				// A lens's own shutter already smears the picture: a blend on top of it
				// would be a blur on a blur.
				if (pass != null) pass.Clear();
				had = false;
				Said = "a lens's own shutter smears the picture (Cinema Camera's): frames not blended twice";
				return;
			}
			if (TimeWarp.fetch != null && TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRateIndex > 0) {
				// On-rails warp: frames drawn as they come.
				if (pass != null) pass.Clear();
				had = false;
				Said = "time warp: frames drawn as they are";
				return;
			}

			// Tried once per game session, whatever the outcome.
			if (!tried) Load();
			if (shader == null) { Said = "not drawn: " + why; return; }

			if (material == null) material = new Material(shader) { name = "Smooth Running: frame blending" };
			if (on != cam) Attach(cam);
			// Cleared every frame and filled again only when there is something to blend.
			pass.Clear();

			CelestialBody body = FlightGlobals.currentMainBody;
			if (body == null) { had = false; return; }

			Transform f = cam.transform;
			// When the frame is not rotating, planet is the identity and the planet's axes are the
			// world's.
			bool rotating = FlightGlobals.RefFrameIsRotating;              // KSP's floating origin swims with the planet it is fixed in
			QuaternionD planet = rotating ? (QuaternionD)body.transform.rotation : QuaternionD.identity;
			QuaternionD unplanet = QuaternionD.Inverse(planet);
			// Taken from the body's centre, so a floating-origin shift moves both points and
			// cancels out.
			Vector3d camIs = f.position - body.position;
			Vector3d camNow = unplanet * camIs;                            // this frame, in the planet's own way
			QuaternionD camTurns = unplanet * (QuaternionD)f.rotation;
			// A 60° field gives tanY = tan 30° ≈ 0.577; at 16:9, tanX ≈ 1.026.
			float tanY = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);   // toward the top edge at distance 1
			float tanX = tanY * cam.aspect;

			// Only when last frame, just before this one, was drawn around this planet:
			// otherwise there is nothing on screen that this one's differences are from.
			bool same = had && hadBody == body && hadFrame == Time.frameCount - 1;

			// How far the camera moved since then, in this frame's way; more than twice what
			// the craft flies in a frame plus 30 m, over 2 km, or a turn of over 30 degrees
			// is a cut.
			Vector3d moved = same ? planet * (camNow - camWas) : Vector3d.zero;
			if (same) {
				Vessel flying = FlightGlobals.ActiveVessel;
				// Surface speed in a rotating frame and orbital speed otherwise, to match the
				// frame camWas was taken in.
				double speed = flying != null ? (rotating ? flying.srfSpeed : flying.obt_speed) : 0;
				// At 100 m/s and 0.02 s: 100·0.02·2 + 30 = 34 m. The floor of 0.001 s keeps a zero
				// frame time from lowering the limit.
				double limit = speed * Math.Max(Time.deltaTime, 0.001) * 2 + 30;
				double turned = Vector3.Angle((Vector3)(planet * lookWas * Vector3d.forward), f.forward);
				// 4e6 is 2 km squared.
				if (moved.magnitude > limit || moved.sqrMagnitude > 4e6 || turned > 30) same = false;
			}

			// A shutter angle in degrees as a share of a full turn; with no setting, 0.5, which is
			// 180°.
			float shutter = Running.shutter != null ? Running.shutter.Value / 360f : 0.5f;
			bool foundSomething = false;
			if (same) {
				// |= rather than ||, so the second craft is still tracked when the first has
				// moved.
				foundSomething |= first.Track(FlightGlobals.ActiveVessel, body, planet, unplanet, f.position);
				foundSomething |= second.Track(Second(), body, planet, unplanet, f.position);
			} else { first.Forget(); second.Forget(); }

			if (same) {
				// Last frame's camera axes, turned into this frame's world axes.
				QuaternionD turns0 = planet * lookWas;
				Vector3 right0 = (Vector3)(turns0 * Vector3d.right);
				Vector3 up0 = (Vector3)(turns0 * Vector3d.up);
				Vector3 ahead0 = (Vector3)(turns0 * Vector3d.forward);

				bool turned = Vector3.Angle(ahead0, f.forward) > 0.01f
					|| Vector3.Angle(up0, f.up) > 0.01f || Mathf.Abs(tanY - tanYWas) > 1e-5f;

				// When nothing moved, the pass stays empty and the picture is left untouched.
				if (moved.sqrMagnitude > 1e-6 || turned || foundSomething) {
					// the camera and the craft for the shader, then this frame's picture
					// copied aside and drawn back over the screen through it
					bool depth = (cam.depthTextureMode & DepthTextureMode.Depth) != 0;
					Vector3 right = f.right * tanX, up = f.up * tanY;
					// Planet radius plus the active craft's terrain altitude, never below zero,
					// and only for a body with terrain.
					double farthest = body.Radius + (body.pqsController != null
						? Math.Max(0, FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.terrainAltitude : 0) : 0);
					material.SetVector(idRight, new Vector4(right.x, right.y, right.z, depth ? 1 : 0));
					material.SetVector(idUp, new Vector4(up.x, up.y, up.z, Time.frameCount % 977));
					material.SetVector(idAhead, new Vector4(f.forward.x, f.forward.y, f.forward.z, SystemInfo.usesReversedZBuffer ? 1 : 0));
					material.SetVector(idPrevRight, new Vector4(right0.x, right0.y, right0.z, tanXWas));
					material.SetVector(idPrevUp, new Vector4(up0.x, up0.y, up0.z, tanYWas));
					material.SetVector(idPrevAhead, new Vector4(ahead0.x, ahead0.y, ahead0.z, cam.pixelHeight));
					material.SetVector(idMoved, new Vector4((float)moved.x, (float)moved.y, (float)moved.z, (float)farthest));
					material.SetVector(idCam, new Vector4((float)camIs.x, (float)camIs.y, (float)camIs.z, body.pqsController != null || body.ocean ? 1 : 0));
					material.SetVector(idShutter, new Vector4(shutter, Running.Of(Running.blendLooks, Running.Looks), Running.Of(Running.blendLongest, 0.1f), cam.aspect));
					first.Give(material);
					second.Give(material);
					// The picture is copied aside so the draw can read the copy while writing to
					// the camera's target; -1 means the camera's pixel size.
					pass.GetTemporaryRT(idScene, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
					pass.Blit(BuiltinRenderTextureType.CameraTarget, idScene);
					pass.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
					pass.DrawMesh(sheet, Matrix4x4.identity, material, 0, 0);
					pass.ReleaseTemporaryRT(idScene);

					Said = "blending: the camera moved " + moved.magnitude.ToString("F2") + " m"
						+ " and turned " + Vector3.Angle(ahead0, f.forward).ToString("F2") + " degrees"
						+ " since the last frame; shutter " + Mathf.RoundToInt(shutter * 360) + " degrees"
						+ (first.Says.Length > 0 ? "; " + first.Says : "")
						+ (second.Present ? "; " + second.Says : "");
				} else Said = "still: nothing to blend";
			} else Said = "a cut: this frame drawn as it is";

			// Recorded even after a cut, so the next frame is measured from this one.
			had = true; hadFrame = Time.frameCount; hadBody = body;
			camWas = camNow; lookWas = camTurns; tanXWas = tanX; tanYWas = tanY;
		}

		/// <summary>
		/// onPreCull fires for every camera; BeforeCamera picks the flight camera out.
		/// </summary>
		void Awake() { Camera.onPreCull += BeforeCamera; }

		void OnDestroy() {
			// The event is static and would keep calling a destroyed object.
			Camera.onPreCull -= BeforeCamera;
			Off();
			// Leaving the flight: the page says so again.
			Said = "";
			if (pass != null) { pass.Release(); pass = null; }
			if (material != null) Destroy(material);
		}
		#endregion
	}
}
