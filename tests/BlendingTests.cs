/*
 * Drives the frame-blending add-on through the stub engine's frame loop and checks what it leaves
 * on the near flight camera: its command buffer, the camera's depth mode, its material's vectors
 * and its status line. Each test calls Host.Start and Host.Launch, then steps frames with
 * Loop.Frame or Host.Frames. The add-on is found through the handler it put on Camera.onPreCull,
 * and its private material is read by reflection. A handler of the test's own records where the
 * camera and the craft's root are drawn in two frames, so that the vectors the add-on set can be
 * compared with the motion measured. Status is read back through World.Line under the Said prefix.
 */
using System.Linq;
using System.Reflection;
using SmoothRunning.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SmoothRunning.Tests
{
    public class BlendingTests
    {
        const string Said = "Frame blending: ";

        /// <summary>
        /// Single throws unless exactly one Blending instance is among the pre-cull handlers, so an
        /// add-on that registered twice fails here.
        /// </summary>
        static Blending Addon() => Camera.onPreCull.GetInvocationList().Select(d => d.Target).OfType<Blending>().Single();

        /// <summary>
        /// This reads the private instance field named material. If that field is renamed, GetField
        /// gives null and the GetValue call throws.
        /// </summary>
        static Material MaterialOf(Blending blending) =>
            (Material)typeof(Blending).GetField("material", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(blending);

        /// <summary>
        /// Drops w so a set vector can be compared with a position. The w parts are checked on
        /// their own for _BlendAC and _BlendBC.
        /// </summary>
        static Vector3 V(Vector4 v) => new Vector3(v.x, v.y, v.z);

        /// <summary>Where this frame draws the craft's root, as the kit is told the craft's carry.</summary>
        static Vector3 RootDrawn()
        {
            // With no carry the root is drawn where it stands. Otherwise it is turned by Turn
            // about Centre and then shifted by Move. For example, Centre (0,0,0), a 90° turn about
            // up, root (1,0,0) and Move (0,0,1) give (0,0,-1) + (0,0,1) = (0,0,0).
            Keystone.Motion.Carry c = Keystone.Motion.Of(Host.Craft);
            Vector3 root = Host.Craft.rootPart.transform.position;
            return c == null ? root : c.Centre + c.Turn * (root - c.Centre) + c.Move;
        }

        [Fact]
        public void TheFlightCameraBlendsEachFrameAlongHowThingsMoved()
        {
            Host.Start();
            Host.Launch();
            var theirs = new CommandBuffer { name = "another mod's pass" };
            Host.Near.AddCommandBuffer(CameraEvent.AfterForwardAlpha, theirs);
            Host.Frames(1);

            Vector3 camWas = default, rootWas = default, camIs = default, rootIs = default;
            // This is added after the add-on's handler, so it runs after the add-on has handled
            // the same camera in that frame. It records only for the near camera.
            Camera.CameraCallback look = cam => { if (cam == Host.Near) { camIs = cam.transform.position; rootIs = RootDrawn(); } };
            Camera.onPreCull += look;
            try
            {
                Loop.Frame(1f / Host.Rate);
                // The first frame's view is kept before the second frame overwrites camIs and
                // rootIs, so the asserts below compare the material with exactly one frame's
                // motion.
                camWas = camIs; rootWas = rootIs;
                Loop.Frame(1f / Host.Rate);
            }
            finally { Camera.onPreCull -= look; }

            CommandBuffer[] passes = Host.Near.GetCommandBuffers(CameraEvent.AfterForwardAlpha);
            // The add-on's pass is expected first at this event, with the other mod's buffer kept
            // after it.
            Assert.Equal(new[] { "Smooth Running: frame blending", "another mod's pass" }, passes.Select(p => p.name));
            Assert.Contains("Blit CameraTarget to _BlendScene", passes[0].Commands);
            Assert.Contains("DrawMesh Smooth Running: over the picture through Smooth Running: frame blending", passes[0].Commands);
            Assert.True((Host.Near.depthTextureMode & DepthTextureMode.Depth) != 0);

            Material m = MaterialOf(Addon());
            // _BlendMoved must match the camera's move between the two frames within 1e-3, and
            // _BlendAMove must match the root's drawn move within the same bound.
            Assert.True((V(m.GetVector(Shader.PropertyToID("_BlendMoved"))) - (camIs - camWas)).magnitude < 1e-3f);
            // The 0.25 expected under shutter=90 below is 90/360, set against this 0.5.
            Assert.Equal(0.5f, m.GetVector(Shader.PropertyToID("_BlendShutter")).x);
            Assert.True((V(m.GetVector(Shader.PropertyToID("_BlendAMove"))) - (rootIs - rootWas)).magnitude < 1e-3f);
            Assert.Equal(1f, m.GetVector(Shader.PropertyToID("_BlendAC")).w);
            Assert.Equal(1f, m.GetVector(Shader.PropertyToID("_BlendBC")).w);
            // The move is printed to two decimals, so a move of 1.234 reads "blending: the camera
            // moved 1.23 m".
            Assert.StartsWith(Said + "blending: the camera moved " + (camIs - camWas).magnitude.ToString("F2") + " m", World.Line(Said));

            // A frame is stepped inside each With, so the asserts see values the add-on set while
            // that setting held.
            World.With("shutter=90", () =>
            {
                Loop.Frame(1f / Host.Rate);
                Assert.Equal(0.25f, m.GetVector(Shader.PropertyToID("_BlendShutter")).x);
            });
            World.With("blend=off", () =>
            {
                Loop.Frame(1f / Host.Rate);
                Assert.Equal(new[] { "another mod's pass" }, Host.Near.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Select(p => p.name));
                // Turning blending off must also clear the Depth flag on the camera and take off
                // only the add-on's own pass.
                Assert.True((Host.Near.depthTextureMode & DepthTextureMode.Depth) == 0);
                Assert.Equal(Said + "off", World.Line(Said));
            });

            // Leaving the flight takes the pass off too.
            Loop.Frame(1f / Host.Rate);
            Assert.Equal(2, Host.Near.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Length);
            Host.ChangeScene(GameScenes.SPACECENTER);
            Assert.Equal(new[] { "another mod's pass" }, Host.Near.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Select(p => p.name));
            Assert.Equal(Said + "not in flight", World.Line(Said));
        }

        [Fact]
        public void ACutAStillFrameAndTimeWarpAreDrawnAsTheyAre()
        {
            Host.Start();
            Host.Launch();
            // One frame after the launch the add-on reports a cut and draws that frame unblended.
            Loop.Frame(1f / Host.Rate);
            Assert.Equal(Said + "a cut: this frame drawn as it is", World.Line(Said));

            // The spin is shared static state, so it is put back in finally even if an assert
            // fails.
            Vector3 spin = Pilot.Spin;
            Pilot.Spin = Vector3.zero;
            try
            {
                // Zeroing every loaded part's body velocity along with the spin leaves nothing
                // moving. After 0.2 s the add-on's pass, expected at index 0, should then hold no
                // commands.
                foreach (Vessel v in FlightGlobals.VesselsLoaded)
                    foreach (Part p in v.parts) p.rb.velocity = Vector3.zero;
                Host.Frames(0.2f);
                Assert.Equal(Said + "still: nothing to blend", World.Line(Said));
                Assert.Empty(Host.Near.GetCommandBuffers(CameraEvent.AfterForwardAlpha)[0].Commands);
            }
            finally { Pilot.Spin = spin; }

            // The rate is set back to 0 in finally so that later frames and tests do not run under
            // time warp.
            TimeWarp.SetRate(4);
            try
            {
                Loop.Frame(1f / Host.Rate);
                Assert.Equal(Said + "time warp: frames drawn as they are", World.Line(Said));
            }
            finally { TimeWarp.SetRate(0); }
        }
    }
}
