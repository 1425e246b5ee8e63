/*
 * End-to-end tests that start the plugin with Program.Start, play game commands such as "stage",
 * "leave", "key", "set" and "frames", and then check both the stage and the log in Out. The nested
 * Stage class holds references to the loaded stage's parts and checks each of them either against
 * the look's mapping (IsMono) or against the stage's own colours and textures (IsOriginal).
 * Because those references are kept, one Stage can be checked again after toggles, edits to the
 * settings and frames, and this shows that the plugin changes the same objects in place and later
 * restores them.
 */
using System.IO;
using Game;
using UnityEngine;
using Xunit;

namespace MonoStages.Tests
{
    /// <summary>One test a job of the plugin, played through the stand-in game.</summary>
    public sealed class JobTests : GameTest
    {
        // The stand-in game's stage, as a player would look at it.
        private sealed class Stage
        {
            /// <summary>
            /// Field initialisers run when a Stage is built and call Part, which needs BG.instance,
            /// so a Stage can only be made after a "stage" command.
            /// </summary>
            private readonly Material _floor = Part<MeshRenderer>("Floor").sharedMaterials[0];
            private readonly MeshFilter _mesh = Part<MeshFilter>("Floor");
            private readonly SpriteRenderer _sign = Part<SpriteRenderer>("Sign");
            private readonly Light _lamp = Part<Light>("Lamp");
            private readonly ParticleSystem _sparks = Part<ParticleSystem>("Sparks");
            private readonly SignBlinker _blinker = Part<SignBlinker>("Blinker");
            private readonly Camera _camera = Part<Camera>("Main Camera");

            public Color FloorColor { get { return _floor.GetColor("_Color"); } }
            public Light Lamp { get { return _lamp; } }

            public void IsMono(MonoLook look)
            {
                // Materials, textures, vertex colours, fields of stage scripts, particles and the
                // skybox tint must equal the look's mapping. Lights, fog, ambient light and the
                // camera background must equal plain luma grey. For example, the lamp's (1, 0.6,
                // 0.2) becomes Luma(1, 0.6, 0.2) on all three channels.
                Same(Mapped(new Color(0.9f, 0.3f, 0.2f), look), FloorColor);
                // Bytes are compared exactly, so the converted texture must match MapBytes to the
                // last unit.
                Assert.Equal(Mapped(new Color32(200, 60, 40, 255), look), Pixel(_floor.GetTexture("_MainTex")));
                // The normal map and the mask keep their original textures. The dump test gives
                // the reasons: a data slot, and a name that looks like a data texture.
                Assert.Equal("floor_nrm", _floor.GetTexture("_BumpMap").name);
                Assert.Equal("floor_mask", _floor.GetTexture("_EmissionMap").name);
                Same(Mapped(new Color(1f, 0.5f, 0f), look), _sign.color);
                Assert.Equal(Mapped(new Color32(250, 200, 0, 255), look), Pixel(_sign.sprite.texture));
                // Both vertex colours are mapped, and the 128 alpha of the second is expected to
                // carry through unchanged.
                Assert.Equal(new[] { Mapped(new Color32(255, 0, 0, 255), look), Mapped(new Color32(0, 0, 255, 128), look) }, _mesh.sharedMesh.colors32);
                Same(Mapped(new Color(0.2f, 0.9f, 0.4f), look), _blinker.tint);
                Same(Mapped(new Color(1f, 0f, 0f), look), _blinker.cycle[0]);
                Assert.Equal(Mapped(new Color32(0, 255, 120, 255), look), Pixel(_blinker.glow));
                Same(Mapped(new Color(1f, 0.8f, 0.1f), look), _sparks.main.startColor.color);
                Same(Mapped(new Color(1f, 1f, 0f), look), _sparks.colorOverLifetime.color.gradient.colorKeys[0].color);
                Same(Grey(new Color(1f, 0.6f, 0.2f)), _lamp.color);
                Same(Grey(new Color(0.4f, 0.5f, 0.9f)), RenderSettings.fogColor);
                Same(Grey(new Color(0.6f, 0.4f, 0.3f)), RenderSettings.ambientLight);
                Same(Grey(new Color(0.1f, 0.2f, 0.6f)), _camera.backgroundColor);
                Same(Mapped(new Color(0.3f, 0.5f, 1f), look), RenderSettings.skybox.GetColor("_SkyTint"));
                Assert.EndsWith("[mono]", LightmapSettings.lightmaps[0].lightmapColor.name);
            }

            // Once the stage is left, its lights and camera are gone with it.
            public void IsOriginal(bool left = false)
            {
                Same(new Color(0.9f, 0.3f, 0.2f), FloorColor);
                // The original texture name shows that the source object itself is back on the
                // material, not a converted copy.
                Assert.Equal("floor_albedo", _floor.GetTexture("_MainTex").name);
                Same(new Color(1f, 0.5f, 0f), _sign.color);
                Assert.Equal("sign", _sign.sprite.texture.name);
                Assert.Equal(new[] { new Color32(255, 0, 0, 255), new Color32(0, 0, 255, 128) }, _mesh.sharedMesh.colors32);
                Same(new Color(0.2f, 0.9f, 0.4f), _blinker.tint);
                Same(new Color(1f, 0f, 0f), _blinker.cycle[0]);
                Assert.Equal("sign_glow", _blinker.glow.name);
                Same(new Color(1f, 0.8f, 0.1f), _sparks.main.startColor.color);
                Same(new Color(1f, 1f, 0f), _sparks.colorOverLifetime.color.gradient.colorKeys[0].color);
                Same(new Color(0.4f, 0.5f, 0.9f), RenderSettings.fogColor);
                Same(new Color(0.6f, 0.4f, 0.3f), RenderSettings.ambientLight);
                if (!left) Same(new Color(1f, 0.6f, 0.2f), _lamp.color);
                if (!left) Same(new Color(0.1f, 0.2f, 0.6f), _camera.backgroundColor);
                Same(new Color(0.3f, 0.5f, 1f), RenderSettings.skybox.GetColor("_SkyTint"));
                Assert.EndsWith("_baked0", LightmapSettings.lightmaps[0].lightmapColor.name);
            }
        }

        [Fact]
        public void Start_writes_every_setting_and_a_value_in_the_file_wins()
        {
            WriteConfig("[General]\nPreset = Noir\n");
            // The file holds only Preset, so Start must add every other key and keep Noir rather
            // than put back the default.
            Program.Start();
            string cfg = File.ReadAllText(ConfigPath);
            // Each of the 21 keys must begin a line and be followed by " = ".
            foreach (string key in new[] { "Enabled", "Preset", "ToggleKey", "SkipStages", "Brightness", "Contrast", "TintColor",
                "TintStrength", "Saturation", "Lights", "FogAndAmbient", "Particles", "VertexColors", "Lightmaps", "StageScripts",
                "Sprites", "CompressTextures", "MaxTextureSize", "RescanSeconds", "ExtraColorProperties", "SkipTextureProperties" })
                Assert.Matches("(?m)^" + key + " = ", cfg);
            Assert.Contains("Preset = Noir", cfg);
            Assert.Contains("MonoStages 1.0.0 loaded (Noir). F4 toggles, Shift+F4 dumps the stage.", Out);
            Play("stage STADIUM");
            Same(Mapped(new Color(0.9f, 0.3f, 0.2f), Look("Noir")), new Stage().FloorColor);
        }

        [Fact]
        public void A_loaded_stage_is_mapped_through_the_look()
        {
            Program.Start();
            Play("stage STADIUM");
            new Stage().IsMono(Look("Mono"));
            // The exact summary is checked, so any change in the counts for STADIUM fails this
            // test.
            Assert.Contains("MonoStages: STADIUM (loaded) -> 3 materials, 4 textures converted, 1 reused, 2 left alone, 2 stage scripts, 1 particle systems", Out);
        }

        [Fact]
        public void The_key_restores_the_originals_and_again_reapplies_with_the_edited_file()
        {
            Program.Start();
            Play("stage STADIUM", "key F4");
            Stage stage = new Stage();
            stage.IsOriginal();
            Assert.Contains("MonoStages: off (original colours restored)", Out);
            // The file is edited while the plugin is off. The Greyscale result after the next key
            // press shows that turning it on reads the file again.
            EditConfig("Preset", "Greyscale");
            Play("key F4");
            stage.IsMono(Look("Greyscale"));
            Assert.Contains("STADIUM (on) -> ", Out);
        }

        [Fact]
        public void Shift_and_the_key_dump_the_stage()
        {
            Program.Start();
            // Without a stage, the dump only prints a message and writes no file.
            Play("key shift+F4");
            Assert.Contains("MonoStages: no stage loaded, nothing to dump", Out);
            string dump = Path.Combine(Dir, "BepInEx", "MonoStages_dump_STADIUM.txt");
            Assert.False(File.Exists(dump));

            Play("stage STADIUM", "key shift+F4");
            Assert.Contains("stage dump written to " + dump, Out);
            string text = File.ReadAllText(dump);
            // The dump lists each material with its shader and owner, a line per texture with its
            // size, format and verdict, counts per shader and per script type, the lights and the
            // skybox.
            Assert.Contains("Floor   [Stage/Lit]   on Stage_STADIUM/Floor", text);
            Assert.Contains("tex _MainTex = floor_albedo [mono] 8x8 RGBA32  -> MONO", text);
            Assert.Contains("tex _BumpMap = floor_nrm 8x8 RGBA32  -> left alone: data slot", text);
            Assert.Contains("tex _EmissionMap = floor_mask 8x8 RGBA32  -> left alone: looks like a data texture (floor_mask)", text);
            Assert.Contains("  2  Stage/Lit", text);
            Assert.Contains("  1  Game.SignBlinker", text);
            Assert.Contains("  Stage_STADIUM/Lamp  Point  ", text);
            Assert.Contains("  skybox Sky_STADIUM", text);
            // The dump does not toggle.
            new Stage().IsMono(Look("Mono"));
        }

        [Fact]
        public void A_setting_changed_while_playing_rebuilds_from_the_originals()
        {
            Program.Start();
            Play("stage STADIUM", "set Preset Noir");
            Stage stage = new Stage();
            stage.IsMono(Look("Noir"));
            // A setting changed through "set" rebuilds the stage and logs "(settings changed)".
            Assert.Contains("STADIUM (settings changed) -> ", Out);

            Play("set Preset Custom", "set Brightness 0.5");
            MonoLook custom = Look("Mono");
            custom.Brightness = 0.5f;
            // The floor equals the Mono look with Brightness 0.5 applied to the original colour,
            // not to the colour Noir had already mapped, so every rebuild starts from the stored
            // originals.
            Same(Mapped(new Color(0.9f, 0.3f, 0.2f), custom), stage.FloorColor);

            Play("set Lights false");
            // Turning Lights off puts the lamp back to its original colour while the rest stays
            // mono.
            Same(new Color(1f, 0.6f, 0.2f), stage.Lamp.color);
        }

        [Fact]
        public void A_stage_in_SkipStages_stays_in_colour_until_taken_out()
        {
            // Both spaces and lower case in the list still match STADIUM.
            WriteConfig("[General]\nEnabled = false\nSkipStages = pool,  stadium \n");
            Program.Start();
            Play("stage STADIUM");
            Stage stage = new Stage();
            Assert.Contains("MonoStages: STADIUM is in SkipStages, leaving it in colour", Out);
            // While the stage is skipped, neither the key nor the dump converts anything: the dump
            // shows no "-> MONO".
            Play("key F4", "key shift+F4");
            stage.IsOriginal();
            Assert.DoesNotContain("-> MONO", File.ReadAllText(Path.Combine(Dir, "BepInEx", "MonoStages_dump_STADIUM.txt")));

            EditConfig("SkipStages", "");
            Play("key F4", "key F4");
            stage.IsMono(Look("Mono"));
            // Game code resets the fog to red. One frame later it is grey again, so scene colours
            // are enforced every frame.
            RenderSettings.fogColor = new Color(1f, 0f, 0f);
            Play("frames 1");
            Same(Grey(new Color(1f, 0f, 0f)), RenderSettings.fogColor);
        }

        [Fact]
        public void Leaving_restores_the_stage_and_the_next_one_frees_its_textures()
        {
            Program.Start();
            Play("stage STADIUM");
            Stage stadium = new Stage();
            Play("leave");
            stadium.IsOriginal(true);
            Play("stage POOL");
            Assert.Contains("POOL (loaded) -> ", Out);
            // The 4 textures converted for STADIUM are freed once the next stage has been
            // converted.
            Assert.Contains(", freed 4 from the previous stage", Out);
            new Stage().IsMono(Look("Mono"));
        }

        [Fact]
        public void Later_objects_are_rescanned_and_game_colours_enforced()
        {
            Program.Start();
            Play("stage STADIUM");
            Stage stage = new Stage();
            GameObject late = new GameObject("Late");
            late.transform.parent = Part<Transform>("Stage_STADIUM");
            SpriteRenderer sprite = late.AddComponent<SpriteRenderer>();
            sprite.color = new Color(0f, 1f, 0f);
            stage.Lamp.color = new Color(0f, 0f, 1f);

            // After one frame the new sprite is still green while the lamp is already grey. Lights
            // are enforced every frame, but new objects wait for a rescan, which has run by the
            // end of the 61 frames.
            Play("frames 1");
            Same(new Color(0f, 1f, 0f), sprite.color);
            Same(Grey(new Color(0f, 0f, 1f)), stage.Lamp.color);
            Play("frames 60");
            Same(Mapped(new Color(0f, 1f, 0f), Look("Mono")), sprite.color);
            // The rescan does not map the stage a second time.
            Same(Mapped(new Color(0.9f, 0.3f, 0.2f), Look("Mono")), stage.FloorColor);
        }

        [Fact]
        public void Closing_the_game_restores_the_stage()
        {
            Program.Start();
            Play("stage STADIUM");
            Stage stage = new Stage();
            // The stage was not left, so the lamp and the camera are restored as well.
            Program.Quit();
            stage.IsOriginal();
        }

        [Fact]
        public void When_disabled_a_stage_loads_in_colour_and_the_key_turns_it_mono()
        {
            WriteConfig("[General]\nEnabled = false\n");
            Program.Start();
            Play("stage STADIUM");
            Stage stage = new Stage();
            stage.IsOriginal();
            // With Enabled false the stage loads in colour. The key then turns it mono with the
            // default Mono look.
            Play("key F4");
            stage.IsMono(Look("Mono"));
        }
    }
}
