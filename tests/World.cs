using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Keystone;
using SmoothRunning.Example;
using UnityEngine;
using Xunit;

// The mod's state is static and its patches hold for the process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmoothRunning.Tests
{
    /// <summary>What the tests read of the page, and settings set for one test.</summary>
    static class World
    {
        public static Mod Page => Kit.Find("Smooth Running");

        /// <summary>The panel's lines as the page draws them.</summary>
        public static string[] Readout()
        {
            TextWriter was = Console.Out;
            var drawn = new StringWriter();
            Console.SetOut(drawn);
            try { Page.Panel(); }
            finally { Console.SetOut(was); }
            return drawn.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The readout's line that starts so.</summary>
        public static string Line(string start) => Readout().Single(l => l.StartsWith(start));

        /// <summary>The first whole number in the readout's line that starts so, 0 where it has none.</summary>
        public static int Count(string start)
        {
            Match m = Regex.Match(Line(start).Substring(start.Length), @"\d+");
            return m.Success ? int.Parse(m.Value) : 0;
        }

        /// <summary>Every world's terrain: the home world's, its ocean's and the moon's.</summary>
        public static PQS[] Spheres() =>
            Host.Home.pqsController.GetComponentsInChildren<PQS>(true).Concat(new[] { Host.Moon.pqsController }).ToArray();

        /// <summary>How many steps each sphere's updates run in one frame.</summary>
        public static int[] PerFrame(params PQS[] spheres)
        {
            int[] before = spheres.Select(s => s.Steps).ToArray();
            Loop.Frame(1f / Host.Rate);
            return spheres.Select((s, i) => s.Steps - before[i]).ToArray();
        }

        /// <summary>A setting given as id=value for the length of a test, then as it was.</summary>
        public static void With(string given, Action test)
        {
            Setting setting = Page.Setting(given.Split('=')[0]);
            string was = setting is Toggle t ? (t.Value ? "on" : "off") : ((Slider)setting).Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(Host.Set(given));
            try { test(); }
            finally { setting.Enter(was); }
        }
    }
}
