/*
 * Checks that in flight the craft's part models and the camera pivot are drawn carried forward to
 * the frame's moment, past the last physics step, and are back where physics left them by the next
 * step. It also checks that nothing is carried when the feature is off, paused, warped, in map
 * view or packed. Frame runs one engine frame and records positions on the Host.Near camera before
 * culling and after rendering.
 */
using System.Collections.Generic;
using System.Linq;
using SmoothRunning.Example;
using UnityEngine;
using Xunit;

namespace SmoothRunning.Tests
{
    public class MotionTests
    {
        /// <summary>A craft's models: its parts' children that are not parts.</summary>
        static Transform[] Models(Vessel v) =>
            v.parts.SelectMany(p => Enumerable.Range(0, p.transform.childCount).Select(i => p.transform.GetChild(i)))
                .Where(t => t.GetComponent<Part>() == null).ToArray();

        /// <summary>
        /// One frame of the engine's loop, with the craft's models and the pivot as Camera 00
        /// draws them and as they stand once it has drawn.
        /// </summary>
        static (Vector3[] drawn, Vector3[] after, float ahead) Frame()
        {
            // Models takes only part children without a Part component. Their order, parts then
            // child index, with the pivot appended last, lets index i name the same object in
            // drawn and after.
            Transform[] looked = Models(Host.Craft).Append(Host.Pivot).ToArray();
            Vector3[] drawn = null, after = null;
            float ahead = 0;
            // ahead is the time since the last fixed step at the moment of culling; other cameras
            // are ignored.
            Camera.CameraCallback pre = cam => { if (cam == Host.Near) { drawn = looked.Select(t => t.position).ToArray(); ahead = Time.time - Time.fixedTime; } };
            Camera.CameraCallback post = cam => { if (cam == Host.Near) after = looked.Select(t => t.position).ToArray(); };
            Camera.onPreCull += pre;
            Camera.onPostRender += post;
            // The finally unhooks both callbacks even when the frame throws, so later frames and
            // tests are not recorded into these arrays.
            try { Loop.Frame(1f / Host.Rate); }
            finally
            {
                Camera.onPreCull -= pre;
                Camera.onPostRender -= post;
            }
            return (drawn, after, ahead);
        }

        [Fact]
        public void EachCraftAndTheCameraAreDrawnWhereTheyHaveGotToByTheFramesMoment()
        {
            Host.Start();
            Host.Launch();
            Host.Frames(1);

            // A frame well between two physics steps.
            var (drawn, after, ahead) = Frame();
            while (ahead < 0.005f) (drawn, after, ahead) = Frame();

            Vessel craft = Host.Craft;
            // Frames are repeated above until at least 5 ms lie past the step, so a craft at 10
            // m/s is carried 0.05 m, well above the 1e-3 tolerance.
            Vector3 move = (Vector3)craft.velocityD * ahead;
            // The angular velocity is turned by the root part's rotation into world space before
            // it is used as an axis.
            Vector3 spin = craft.rootPart.transform.rotation * (Vector3)craft.angularVelocityD;
            // The angle is rate times time in radians, converted to degrees: 0.2 rad/s over 0.01 s
            // gives about 0.115 degrees.
            Quaternion turn = Quaternion.AngleAxis(spin.magnitude * ahead * Mathf.Rad2Deg, spin.normalized);
            // This is the craft's centre of mass, the mass-weighted mean of its parts' centres.
            Vector3 centre = craft.parts.Aggregate(Vector3.zero, (c, p) => c + p.rb.worldCenterOfMass * p.rb.mass) / craft.parts.Sum(p => p.rb.mass);
            // Each model must be drawn where its after position lands once turned about that
            // centre and moved; the last entry, the pivot, is only moved and is checked next.
            for (int i = 0; i < drawn.Length - 1; i++)
                Assert.True((drawn[i] - (centre + turn * (after[i] - centre) + move)).magnitude < 1e-3f, "model " + i);
            Assert.True((drawn[drawn.Length - 1] - (after[after.Length - 1] + move)).magnitude < 1e-3f, "the pivot");
            Assert.Contains("(the craft flown " + move.magnitude.ToString("F2") + " m on the last frame)", World.Line("Each frame at its own moment: "));

            // The next physics step finds each as the physics left it.
            var atStep = new List<Vector3>();
            TimingManager.UpdateAction look = () => atStep.Add(Models(craft)[0].position);
            TimingManager.FixedUpdateAdd(TimingManager.TimingStage.Early, look);
            try { while (atStep.Count == 0) Frame(); }
            finally { TimingManager.FixedUpdateRemove(TimingManager.TimingStage.Early, look); }
            // The position seen at the physics step equals the one after rendering, so the
            // carrying is undone before the step reads it.
            Assert.Equal(after[0], atStep[0]);
        }

        [Fact]
        public void NothingIsCarriedOffPausedWarpedOutsideTheFlightViewOrPacked()
        {
            Host.Start();
            Host.Launch();
            Host.Frames(1);
            void NotCarried()
            {
                for (int i = 0; i < 3; i++)
                {
                    var (drawn, after, _) = Frame();
                    // Only the models are compared, with the pivot left out, and drawn must equal
                    // after exactly.
                    Assert.Equal(after.Take(after.Length - 1), drawn.Take(drawn.Length - 1));
                }
            }

            World.With("motion=off", () =>
            {
                NotCarried();
                Assert.Equal("Each frame at its own moment: off.", World.Line("Each frame at its own moment: "));
            });
            FlightDriver.Pause = true;
            try { NotCarried(); } finally { FlightDriver.Pause = false; }
            TimeWarp.SetRate(4);
            try { NotCarried(); } finally { TimeWarp.SetRate(0); }
            CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Map;
            try { NotCarried(); } finally { CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Flight; }
            Host.Craft.packed = true;
            try { NotCarried(); } finally { Host.Craft.packed = false; }
        }
    }
}
