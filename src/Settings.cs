/*
 * Declares the plugin's BepInEx config entries and copies their values into MonoLook, Options and
 * TextureGreyer on request. The constructor binds every entry, grouped into sections, with
 * defaults and, where given, value ranges. The first ApplyTo sets the colour look from a preset or
 * from the custom numbers. The second copies the recolour toggles and the performance limits.
 * IsSkipped and Split read the comma-separated lists anew on every call.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MonoStages
{
    internal sealed class Settings
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<string> Preset;
        public readonly ConfigEntry<KeyCode> ToggleKey;
        public readonly ConfigEntry<string> SkipStages;

        public readonly ConfigEntry<float> Brightness, Contrast, TintStrength, Saturation;
        public readonly ConfigEntry<string> TintColor;

        public readonly ConfigEntry<bool> Lights, FogAndAmbient, Particles, VertexColors, Lightmaps, StageScripts, Sprites;
        public readonly ConfigEntry<bool> CompressTextures;
        public readonly ConfigEntry<int> MaxTextureSize;
        public readonly ConfigEntry<float> RescanSeconds;

        public readonly ConfigEntry<string> ExtraColorProperties;
        public readonly ConfigEntry<string> SkipTextureProperties;

        public Settings(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true, "Turn stages mono. The toggle key flips this while playing.");
            // Limited to the preset names, and "Custom" is among them.
            Preset = cfg.Bind("General", "Preset", "Mono",
                new ConfigDescription("Mono = black & white with a hint of purple (matches NeonHUD). Greyscale = plain black & white. "
                    + "Noir = darker, higher contrast (players and ball pop the most). Muted = mostly grey with a little colour left. "
                    + "Custom = use the [Custom look] numbers.",
                    new AcceptableValueList<string>(MonoLook.PresetNames)));
            ToggleKey = cfg.Bind("General", "ToggleKey", KeyCode.F4,
                "Toggle mono stages on/off (also reloads this file). Shift + this key writes a diagnostic dump of the current stage.");
            SkipStages = cfg.Bind("General", "SkipStages", "",
                "Comma-separated stages to leave in colour, e.g. \"STADIUM, ROOM21_2D\". Names: OUTSKIRTS, SEWERS, JUNKTOWN, CONSTRUCTION, FACTORY, SUBWAY, "
                + "STADIUM, STREETS, POOL, ROOM21, BALLROOM, and the *_2D versions.");

            Brightness = cfg.Bind("Custom look", "Brightness", 0.85f,
                new ConfigDescription("Overall stage brightness. Below 1 pushes the stage back so players and the ball stand out.",
                    new AcceptableValueRange<float>(0.2f, 1.5f)));
            Contrast = cfg.Bind("Custom look", "Contrast", 1.10f,
                new ConfigDescription("1 = unchanged.", new AcceptableValueRange<float>(0.5f, 2.0f)));
            TintColor = cfg.Bind("Custom look", "TintColor", "#8B5CF6",
                "Hex colour of the tint (#8B5CF6 = NeonHUD purple).");
            TintStrength = cfg.Bind("Custom look", "TintStrength", 0.20f,
                new ConfigDescription("0 = pure grey. The tint fades out toward white so highlights stay clean.", new AcceptableValueRange<float>(0f, 1f)));
            Saturation = cfg.Bind("Custom look", "Saturation", 0f,
                new ConfigDescription("How much of the original colour to keep. 0 = fully mono.", new AcceptableValueRange<float>(0f, 1f)));

            Lights = cfg.Bind("What to recolour", "Lights", true, "Make the stage's lights white/grey. Characters are lit by these, so this also removes coloured light from them.");
            FogAndAmbient = cfg.Bind("What to recolour", "FogAndAmbient", true, "Grey fog, ambient light and camera background colour.");
            Particles = cfg.Bind("What to recolour", "Particles", true, "Stage particle effects (dust, steam, sparks).");
            VertexColors = cfg.Bind("What to recolour", "VertexColors", true, "Colours painted into stage meshes (only where the game allows reading the mesh).");
            Lightmaps = cfg.Bind("What to recolour", "Lightmaps", true, "Baked stage lighting.");
            StageScripts = cfg.Bind("What to recolour", "StageScripts", true, "Colours stored in the stage's own scripts (eclipse tints, blinking signs, texture cycles, 2D stage frames).");
            Sprites = cfg.Bind("What to recolour", "Sprites", true, "Sprite-based stage decorations.");

            CompressTextures = cfg.Bind("Performance", "CompressTextures", true, "Compress the mono textures (about 4x less memory, slightly longer stage load).");
            // No range is given, so any integer is accepted.
            MaxTextureSize = cfg.Bind("Performance", "MaxTextureSize", 4096, "Textures larger than this are left alone.");
            RescanSeconds = cfg.Bind("Performance", "RescanSeconds", 1f,
                new ConfigDescription("How often to look for stage objects created after load.", new AcceptableValueRange<float>(0.25f, 10f)));

            ExtraColorProperties = cfg.Bind("Advanced", "ExtraColorProperties", "",
                "Extra material colour properties to recolour (comma-separated, e.g. \"_Color4,_WindowColor\"). The diagnostic dump lists shaders on the current stage.");
            SkipTextureProperties = cfg.Bind("Advanced", "SkipTextureProperties", "",
                "Material texture slots to leave alone (comma-separated), if something looks wrong.");
        }

        /// <summary>
        /// ApplyPreset returns false for "Custom" and for any unknown name, and only then are the
        /// custom numbers used. A recognised preset ignores all custom entries, TintColor included.
        /// An invalid hex string keeps the previous tint.
        /// </summary>
        public void ApplyTo(MonoLook look)
        {
            if (!look.ApplyPreset(Preset.Value))
            {
                look.Brightness = Brightness.Value;
                look.Contrast = Contrast.Value;
                look.TintStrength = TintStrength.Value;
                look.Saturation = Saturation.Value;
                look.SetTint(TintColor.Value);
            }
            // Always rebuilt, because the direct field writes on the custom path do not mark the
            // ramps stale.
            look.Build();
        }

        public void ApplyTo(Options opt, TextureGreyer tex)
        {
            opt.Lights = Lights.Value;
            opt.Fog = FogAndAmbient.Value;
            opt.Particles = Particles.Value;
            opt.VertexColors = VertexColors.Value;
            opt.Lightmaps = Lightmaps.Value;
            opt.ScriptFields = StageScripts.Value;
            opt.Sprites = Sprites.Value;
            // Extra properties are only ever added. Removing a name from the config leaves it in
            // ColorProps, and the case-sensitive Contains stops repeats.
            foreach (string p in Split(ExtraColorProperties.Value))
                if (!opt.ColorProps.Contains(p)) opt.ColorProps.Add(p);
            // Unlike the colour list, the skip list is replaced each time.
            opt.SkipTexProps.Clear();
            opt.SkipTexProps.AddRange(Split(SkipTextureProperties.Value));

            tex.Compress = CompressTextures.Value;
            tex.MaxSize = MaxTextureSize.Value;
        }

        /// <summary>
        /// Names are trimmed and compared case-insensitively, so "room21" matches "ROOM21". An
        /// empty setting skips nothing.
        /// </summary>
        public bool IsSkipped(string stage)
        {
            foreach (string s in Split(SkipStages.Value))
                if (string.Equals(s, stage, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static List<string> Split(string v)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(v)) return list;
            // Empty and blank entries are dropped, e.g. " _Color4, ,_WindowColor " gives "_Color4"
            // and "_WindowColor".
            foreach (string s in v.Split(new char[] { ',' }))
            {
                string t = s.Trim();
                if (t.Length > 0) list.Add(t);
            }
            return list;
        }
    }
}
