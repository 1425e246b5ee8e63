/*
 * Holds one set of settings: seven boolean switches, all starting true, and three lists of
 * property-name strings. Every field is a public member with a default value, so callers can
 * change any of them after construction.
 */
using System.Collections.Generic;

namespace MonoStages {
    internal sealed class Options {
        public bool Lights = true;
        public bool Fog = true;
        public bool Particles = true;
        public bool VertexColors = true;
        public bool Lightmaps = true;
        public bool ScriptFields = true;
        public bool Sprites = true;

        /// <summary>
        /// Readonly fixes only the list reference, so entries can still be added or removed. Each
        /// instance builds its own list, so an edit changes only that Options object.
        /// </summary>
        public readonly List<string> ColorProps = new List<string> {
            "_Color", "_LitColor", "_ShadowColor", "_EffectColor", "_OutlineColor",
            "_EmissionColor", "_TintColor", "_RimColor", "_SpecColor", "_BaseColor",
            "_MainColor", "_Color1", "_Color2", "_Color3", "_ColorA", "_ColorB",
            "_TopColor", "_BottomColor", "_SkyTint", "_GroundColor", "_HighlightColor",
            "_GlowColor", "_AmbientColor", "_SecondaryColor", "_FogColor", "_ReflectColor",
            "_EdgeColor", "_LineColor", "_FresnelColor",
        };

        public readonly List<string> FallbackTexProps = new List<string> {
            "_MainTex", "_DetailAlbedoMap", "_EmissionMap", "_AlbedoMap", "_PaternTex",
            "_Ramp", "_RampTex", "_ShadowTex", "_LitTex", "_Tex", "_MatCap",
            "_FrontTex", "_BackTex", "_LeftTex", "_RightTex", "_UpTex", "_DownTex",
        };

        /// <summary>
        /// Starts empty, so it holds no names until a caller adds some.
        /// </summary>
        public readonly List<string> SkipTexProps = new List<string>();
    }
}
