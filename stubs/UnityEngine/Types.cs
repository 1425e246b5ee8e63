// Stand-in for Unity's value types, input, time, gradients and particle systems
// (UnityEngine.dll cannot be had here). Particles are not simulated: a system keeps its colours.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    /// <summary>
    /// Unlike Unity's Color32, this one has no implicit conversion to or from Color.
    /// </summary>
    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    /// <summary>
    /// This stub has no x, y, z or w and no members, unlike Unity's Vector4.
    /// </summary>
    public struct Vector4
    {
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when Time is first used, so realtimeSinceStartup counts from then, not
        /// from application start as in Unity.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // Advanced by StandIn.Frame.
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    public static class Input
    {
        // A key pressed through StandIn.Press is both down and held for one frame.
        public static bool GetKeyDown(KeyCode key) { return StandIn.Keys.Contains(key); }
        public static bool GetKey(KeyCode key) { return StandIn.Keys.Contains(key); }
    }

    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        /// <summary>
        /// A new Gradient here has no keys, whereas Unity's starts with white keys at times 0 and
        /// 1.
        /// </summary>
        private GradientColorKey[] _colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[0];

        // Both getters hand out copies, as in Unity.
        public GradientColorKey[] colorKeys { get { return (GradientColorKey[])_colorKeys.Clone(); } }
        public GradientAlphaKey[] alphaKeys { get { return (GradientAlphaKey[])_alphaKeys.Clone(); } }
        public GradientMode mode { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        private readonly Dictionary<string, bool> _enabled = new Dictionary<string, bool>();
        private readonly Dictionary<string, MinMaxGradient> _colors = new Dictionary<string, MinMaxGradient>();

        // The modules are handles: setting a property on a copy changes the system.
        public MainModule main { get { return new MainModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public ColorBySpeedModule colorBySpeed { get { return new ColorBySpeedModule(this); } }

        private bool Enabled(string module)
        {
            bool on;
            _enabled.TryGetValue(module, out on);
            return on;
        }

        private MinMaxGradient ColorOf(string module)
        {
            MinMaxGradient c;
            return _colors.TryGetValue(module, out c) ? c : new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get { return _ps._startColor; } set { _ps._startColor = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get { return _ps.Enabled("life"); } set { _ps._enabled["life"] = value; } }
            public MinMaxGradient color { get { return _ps.ColorOf("life"); } set { _ps._colors["life"] = value; } }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem _ps;
            internal ColorBySpeedModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get { return _ps.Enabled("speed"); } set { _ps._enabled["speed"] = value; } }
            public MinMaxGradient color { get { return _ps.ColorOf("speed"); } set { _ps._colors["speed"] = value; } }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            // The single colour and gradient are the max ones, as in Unity.
            public Color color { get { return colorMax; } set { colorMax = value; } }
            public Gradient gradient { get { return gradientMax; } set { gradientMax = value; } }
        }
    }
}
