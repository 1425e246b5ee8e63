using System;
using System.Globalization;

namespace MonoStages
{
    // The colours the stage is turned into. One mapping, used both for real colours and to
    // make the grey ramps that replace the stage's textures, so flat surfaces and textured
    // surfaces agree.
    //
    //   out = clamp(contrast * (lum - 0.5) + 0.5) * brightness
    //   then mixed toward the tint colour, and a little of the colour itself is put back.
    //
    // Brightness defaults to 0.85 on purpose: a flat grey stage next to full-colour players and
    // a bright ball would be MORE readable, not less. Pushing the stage back is what makes
    // characters pop, which is the whole point of the mod.
    //
    // The tint is what gives the stage its colour, matching NeonHUD (purple). At 0 the
    // stage is pure grey; the default 0.2 keeps most of the colour contrast without losing
    // the brightness control.
    public sealed class MonoLook
    {
        public float Brightness = 0.85f;
        public float Contrast = 1.10f;
        public float TintR = 0.545098f, TintG = 0.360784f, TintB = 0.964706f;
        public float TintStrength = 0.20f;
        public float Saturation;// 0 = fully mono, 1 = original colour kept

        // Named looks. "Mono" is the default; the others are there so it is easy to compare.
        public static readonly string[] PresetNames = { "Mono", "Greyscale", "Noir", "Muted", "Custom" };

        public bool ApplyPreset(string name)
        {
            // Matching is trimmed and case-insensitive, and null acts as an empty name. Any name
            // not listed returns false, so the caller uses its own numbers.
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "mono":      Set(0.85f, 1.10f, 0.20f, 0.00f); SetTint(139, 92, 246); return true;
                case "greyscale": case "grayscale": Set(1.00f, 1.00f, 0.00f, 0.00f); return true; // plain black & white
                case "noir":      Set(0.65f, 1.30f, 0.00f, 0.00f); return true; // dark and punchy, the strongest contrast for players/ball
                case "muted":     Set(0.85f, 1.00f, 0.12f, 0.25f); SetTint(139, 92, 246); return true; // mostly grey, a little colour left
                default: return false; // "Custom" uses the numbers below
            }
        }

        private void Set(float brightness, float contrast, float tintStrength, float saturation)
        {
            Brightness = brightness; Contrast = contrast; TintStrength = tintStrength; Saturation = saturation;
            // Clearing the flag makes the byte ramps rebuild on the next MapBytes, so they never
            // lag behind the numbers.
            _built = false;
        }

        public void SetTint(int r, int g, int b)
        {
            // For example, 139, 92, 246 gives 0.545, 0.361, 0.965, the same as the default fields.
            TintR = r / 255f; TintG = g / 255f; TintB = b / 255f;
            _built = false;
        }

        public bool SetTint(string hex)
        {
            if (hex == null) return false;
            string h = hex.Trim().TrimStart('#');
            // Only exactly six hex digits are accepted, so "#8B5CF6" works and "8B5" does not. Bad
            // digits throw FormatException, which is caught below.
            if (h.Length != 6) return false;
            try
            {
                SetTint(Convert.ToInt32(h.Substring(0, 2), 16),
                        Convert.ToInt32(h.Substring(2, 2), 16),
                        Convert.ToInt32(h.Substring(4, 2), 16));
                return true;
            }
            catch (FormatException) { return false; }
        }

        public string Signature()
        {
            // The numbers are rounded to 3 decimals and use invariant culture, so the text is the
            // same in any locale. Callers compare it before and after to decide whether cached
            // textures are stale. A change under 0.0005 goes unnoticed.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.###}|{1:0.###}|{2:0.###},{3:0.###},{4:0.###}|{5:0.###}|{6:0.###}",
                Brightness, Contrast, TintR, TintG, TintB, TintStrength, Saturation);
        }

        public static float Luma(float r, float g, float b) { return 0.299f * r + 0.587f * g + 0.114f * b; }

        // Luminance to output colour.
        public void MapLuma(float y, out float r, out float g, out float b)
        {
            // With y 0.7, contrast 1.1 and brightness 0.85, lum is 0.72 and v is 0.612.
            float lum = Clamp01((y - 0.5f) * Contrast + 0.5f);
            float v = lum * Brightness;

            // Tint mask: the tint divided by its own luminance, so the brightness is kept.
            float tl = Luma(TintR, TintG, TintB);
            float mr = 1f, mg = 1f, mb = 1f;
            // A near-black tint would divide by about zero, so it falls back to a neutral mask,
            // meaning no tint.
            if (tl > 0.001f) { mr = TintR / tl; mg = TintG / tl; mb = TintB / tl; }

            // Mostly tinted in the shadows and midtones, fading out near white so the
            // brightest parts of the stage do not pick up a coloured cast.
            float keep = TintStrength * (1f - SmoothStep(0.55f, 1f, lum));
            r = Clamp01(v * (1f + (mr - 1f) * keep));
            g = Clamp01(v * (1f + (mg - 1f) * keep));
            b = Clamp01(v * (1f + (mb - 1f) * keep));
        }

        // A colour to the same rule, keeping some of its own hue (Saturation > 0).
        // r/g/b are HDR-able floats; scaling by the max keeps HDR colours from clipping.
        public void Map(ref float r, ref float g, ref float b)
        {
            // m is never below 1, so ordinary colours are untouched. An HDR colour such as (2, 1,
            // 0.5) is mapped as (1, 0.5, 0.25) and then scaled back up by 2.
            float m = Math.Max(1f, Math.Max(r, Math.Max(g, b)));
            float nr = r / m, ng = g / m, nb = b / m;
            float y = Luma(nr, ng, nb);
            float ro, go, bo;
            MapLuma(y, out ro, out go, out bo);
            if (Saturation > 0f)
            {
                ro = Clamp01(ro + (nr - y) * Saturation);
                go = Clamp01(go + (ng - y) * Saturation);
                bo = Clamp01(bo + (nb - y) * Saturation);
            }
            r = ro * m; g = go * m; b = bo * m;
        }

        // ----------------------------------------------------------------------
        // Ramps, used when a whole texture is replaced by its greyscale version.
        // Built once per look instead of once per texel.
        // ----------------------------------------------------------------------

        private readonly byte[] _lr = new byte[256], _lg = new byte[256], _lb = new byte[256];
        private bool _built;

        public void Build()
        {
            for (int i = 0; i < 256; i++)
            {
                float r, g, b;
                MapLuma(i / 255f, out r, out g, out b);
                _lr[i] = ToByte(r); _lg[i] = ToByte(g); _lb[i] = ToByte(b);
            }
            _built = true;
        }

        public void MapBytes(ref byte r, ref byte g, ref byte b)
        {
            if (!_built) Build();
            // These are integer Rec.601 weights that add up to 256, and +128 rounds. White gives
            // (256*255+128)>>8 = 255, so y is always a valid ramp index from 0 to 255.
            int y = (77 * r + 150 * g + 29 * b + 128) >> 8;
            if (Saturation > 0f)
            {
                float s = Saturation;
                // The saturation offset is cut toward zero and can push the sum outside 0 to 255,
                // hence the clamp.
                int ro = _lr[y] + (int)((r - y) * s), go = _lg[y] + (int)((g - y) * s), bo = _lb[y] + (int)((b - y) * s);
                r = ClampByte(ro); g = ClampByte(go); b = ClampByte(bo);
            }
            else
            {
                r = _lr[y]; g = _lg[y]; b = _lb[y];
            }
        }

        // Plain Rec.601 greyscale, straight, nothing applied. Baking Brightness/Contrast/the
        // tint in here too would apply them twice.
        public static void Grey(ref float r, ref float g, ref float b)
        {
            float y = Luma(r, g, b);
            r = g = b = y;
        }

        public static void GreyBytes(ref byte r, ref byte g, ref byte b)
        {
            // This uses the same integer weights as MapBytes, so both agree on a texel's
            // luminance.
            byte y = (byte)((77 * r + 150 * g + 29 * b + 128) >> 8);
            r = g = b = y;
        }

        private static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        private static byte ToByte(float v)
        {
            return (byte)Math.Round(Clamp01(v) * 255f);
        }

        private static byte ClampByte(int v)
        {
            return (byte)(v < 0 ? 0 : (v > 255 ? 255 : v));
        }

        private static float SmoothStep(float a, float b, float x)
        {
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
    }
}
