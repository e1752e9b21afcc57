// Stand-in for the Keystone kit (namespace Keystone), the mod that holds other mods' settings pages
// and their shared records. Written from what the mod calls; the members marked host are the host's.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        static readonly List<Mod> pages = new List<Mod>();

        /// <summary>A new page; it replaces one of that name.</summary>
        public static Mod Register(string name, string version, string about)
        {
            pages.RemoveAll(p => p.Name == name);
            var page = new Mod(name, version, about);
            pages.Add(page);
            return page;
        }

        public static Mod Find(string name) => pages.Find(p => p.Name == name);

        public static void Log(string mod, string text) => Debug.Log("[" + mod + "] " + text);
    }

    /// <summary>A mod's settings page.</summary>
    public class Mod
    {
        public readonly string Name, Version, About;
        /// <summary>Drawn under the settings.</summary>
        public Action Panel;
        bool advanced;

        /// <summary>host: the settings in the order they were added.</summary>
        public readonly List<Setting> Settings = new List<Setting>();

        internal Mod(string name, string version, string about)
        {
            Name = name; Version = version; About = about;
        }

        public Toggle Toggle(string id, string label, bool value, string about)
        {
            var toggle = new Toggle(id, label, about, advanced) { Value = value };
            Settings.Add(toggle);
            return toggle;
        }

        public Slider Slider(string id, string label, float value, float least, float most, string unit, int decimals, string about)
        {
            var slider = new Slider(id, label, about, advanced, least, most, unit, decimals) { Value = value };
            Settings.Add(slider);
            return slider;
        }

        public void Advanced() => advanced = true;
        public void Simple() => advanced = false;

        /// <summary>host: a setting by its id, or null.</summary>
        public Setting Setting(string id) => Settings.Find(s => s.Id == id);

        /// <summary>host: the page in its advanced view: each setting and its value, then the panel.</summary>
        public void Show()
        {
            Console.WriteLine(Name + " " + Version);
            foreach (Setting s in Settings)
                Console.WriteLine("  " + s.Label + ": " + s.Shown + (s.Advanced ? "  (advanced)" : ""));
            Panel?.Invoke();
        }
    }

    public abstract class Setting
    {
        public readonly string Id, Label, About;
        public readonly bool Advanced;

        protected Setting(string id, string label, string about, bool advanced)
        {
            Id = id; Label = label; About = about; Advanced = advanced;
        }

        /// <summary>host: the value as the page shows it.</summary>
        public abstract string Shown { get; }

        /// <summary>host: set from what a player enters; false when it is not a value of this setting.</summary>
        public abstract bool Enter(string text);
    }

    public sealed class Toggle : Setting
    {
        public bool Value;

        internal Toggle(string id, string label, string about, bool advanced) : base(id, label, about, advanced) { }

        public static implicit operator bool(Toggle toggle) => toggle.Value;

        public override string Shown => Value ? "on" : "off";

        public override bool Enter(string text)
        {
            if (text != "on" && text != "off") return false;
            Value = text == "on";
            return true;
        }
    }

    public sealed class Slider : Setting
    {
        readonly float least, most;
        readonly string unit;
        readonly int decimals;
        float value;

        internal Slider(string id, string label, string about, bool advanced, float least, float most, string unit, int decimals)
            : base(id, label, about, advanced)
        {
            this.least = least; this.most = most; this.unit = unit; this.decimals = decimals;
        }

        /// <summary>Kept between its least and most.</summary>
        public float Value
        {
            get => value;
            set => this.value = Math.Min(most, Math.Max(least, value));
        }

        public static implicit operator float(Slider slider) => slider.Value;

        public override string Shown => Value.ToString("F" + decimals, CultureInfo.InvariantCulture) + unit;

        public override bool Enter(string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return false;
            Value = v;
            return true;
        }
    }

    /// <summary>The kit's record of this frame's carry, for other mods that move things with a craft.</summary>
    public static class Motion
    {
        public sealed class Carry
        {
            public Vector3 Move, Centre;
            public Quaternion Turn;
            public float Ahead;
            public int Frame;
        }

        static readonly Dictionary<Vessel, Carry> crafts = new Dictionary<Vessel, Carry>();

        /// <summary>The transforms other mods ride on the frame.</summary>
        public static readonly List<Transform> FrameRiders = new List<Transform>();

        /// <summary>True while another mod holds the camera.</summary>
        public static bool CameraKept;

        /// <summary>The frame's own carry, or null.</summary>
        public static Carry Frame { get; private set; }

        public static void Set(Vessel vessel, Vector3 move, Quaternion turn, Vector3 centre, float ahead, int frame) =>
            crafts[vessel] = new Carry { Move = move, Turn = turn, Centre = centre, Ahead = ahead, Frame = frame };

        public static void SetFrame(Vector3 move, float ahead, int frame) =>
            Frame = new Carry { Move = move, Turn = Quaternion.identity, Ahead = ahead, Frame = frame };

        /// <summary>A craft's carry this frame, or null.</summary>
        public static Carry Of(Vessel vessel) => crafts.TryGetValue(vessel, out Carry c) ? c : null;

        /// <summary>This frame's records forgotten.</summary>
        public static void Clear()
        {
            crafts.Clear();
            Frame = null;
        }
    }

    public static class Names
    {
        public static bool Is(UnityEngine.Object obj, string name) => obj != null && obj.name == name;
    }

    public static class Lens
    {
        /// <summary>True while another mod's lens smears the picture.</summary>
        public static bool Smearing;
    }
}
