/*
 * Tests the plugin's parts directly, without Game.Program: MonoLook's presets, tint and mapping,
 * the name filters, the list settings, TextureGreyer's skip rules, cache and output formats, and
 * StageMono's passes and Undo on an object tree built by hand. Mono wires a StageMono to the Mono
 * look and starts it on the root with the assembly that holds SignBlinker, and each of these tests
 * then calls Pass and Undo itself.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Game;
using UnityEngine;
using Xunit;
using Kind = MonoStages.TextureGreyer.Kind;

namespace MonoStages.Tests
{
    /// <summary>The rules that the plugin's jobs rest on.</summary>
    public sealed class RuleTests : GameTest
    {
        private static Texture2D Tex(string name, int w, int h, TextureFormat format = TextureFormat.RGBA32)
        {
            return new Texture2D(w, h, format, false) { name = name };
        }

        private static T Add<T>(GameObject root, string name) where T : Component
        {
            GameObject g = new GameObject(name);
            g.transform.parent = root.transform;
            return g.AddComponent<T>();
        }

        private static StageMono Mono(GameObject root)
        {
            // Any warning sent to the callback fails the test through Assert.Fail.
            StageMono mono = new StageMono(Look("Mono"), new TextureGreyer(Look("Mono")), new Options(), w => Assert.Fail(w));
            mono.Begin(root, typeof(SignBlinker).Assembly);
            return mono;
        }

        [Fact]
        public void MonoLook_presets_tint_and_mapping()
        {
            MonoLook look = new MonoLook();
            string sig = look.Signature();
            // Preset names are matched after trimming and without regard to case, and a different
            // look gives a different Signature.
            Assert.True(look.ApplyPreset("  NOIR "));
            Assert.Equal(0.65f, look.Brightness);
            Assert.NotEqual(sig, look.Signature());
            // An unknown preset returns false and leaves the look as it was.
            Assert.False(look.ApplyPreset("Sepia"));
            Assert.Equal(0.65f, look.Brightness);

            look.SetTint(0, 0, 0);
            // 0x8B is 139, so the red tint is 139/255. The three-digit form and non-hex digits are
            // refused and the tint is kept.
            Assert.True(look.SetTint("#8B5CF6"));
            Assert.Equal(139 / 255f, look.TintR);
            Assert.False(look.SetTint("8B5"));
            Assert.False(look.SetTint("GGGGGG"));
            Assert.Equal(139 / 255f, look.TintR);
        }

        [Fact]
        public void MonoLook_keeps_HDR_scale_and_puts_back_saturation()
        {
            MonoLook look = Look("Mono");
            Color hdr = Mapped(new Color(2f, 1f, 0.5f), look), plain = Mapped(new Color(1f, 0.5f, 0.25f), look);
            // (2, 1, 0.5) is twice (1, 0.5, 0.25), and its mapping is also exactly twice, so
            // values above 1 keep their scale.
            Same(new Color(plain.r * 2, plain.g * 2, plain.b * 2), hdr);

            look = Look("Greyscale");
            Color grey = Mapped(new Color(1f, 0f, 0f), look);
            Assert.Equal(grey.r, grey.g);
            look.Saturation = 0.5f;
            Color some = Mapped(new Color(1f, 0f, 0f), look);
            // Greyscale turns pure red into equal channels. At Saturation 0.5, red again leads
            // green by more than 0.4.
            Assert.True(some.r > some.g + 0.4f);
        }

        [Fact]
        public void Filters_data_names_and_instance_names()
        {
            Assert.True(Filters.IsDataName("Wall_Normal"));
            Assert.True(Filters.IsDataName("Rock_N"));
            Assert.True(Filters.IsDataName("rock_NM"));
            // The suffixes _Normal, _N and _NM count as data names in any case, but _nx does not.
            Assert.False(Filters.IsDataName("rock_nx"));
            Assert.False(Filters.IsDataName(null));
            Assert.Equal("Line Renderer", Filters.StripInstance("Line Renderer (Instance) (Instance)"));
            Assert.Equal("", Filters.StripInstance(null));
        }

        [Fact]
        public void Settings_skip_list_and_property_lists()
        {
            Settings s = new Settings(new ConfigFile(Path.Combine(Dir, "rules.cfg")));
            // With the default settings, an empty stage name is not skipped.
            Assert.False(s.IsSkipped(""));
            s.SkipStages.Value = " stadium ,, ROOM21_2D";
            Assert.True(s.IsSkipped("STADIUM"));
            Assert.True(s.IsSkipped("room21_2d"));
            // Entries are trimmed, compared without case, and empty ones are ignored. Only whole
            // names match, so ROOM21 is not skipped by ROOM21_2D.
            Assert.False(s.IsSkipped("ROOM21"));

            Options opt = new Options();
            TextureGreyer tex = new TextureGreyer(new MonoLook());
            s.ExtraColorProperties.Value = "_Color4, _Color";
            s.SkipTextureProperties.Value = "_DetailTex";
            s.ApplyTo(opt, tex);
            s.SkipTextureProperties.Value = "_LitTex, ,_Ramp";
            s.ApplyTo(opt, tex);
            // ApplyTo runs twice and "_Color" is also among the defaults, yet each colour property
            // appears once. The skip list, however, is replaced by the latest value, with blank
            // entries dropped.
            Assert.Equal(1, opt.ColorProps.Count(p => p == "_Color4"));
            Assert.Equal(1, opt.ColorProps.Count(p => p == "_Color"));
            Assert.Equal(new[] { "_LitTex", "_Ramp" }, opt.SkipTexProps);
        }

        [Fact]
        public void TextureGreyer_leaves_alone_what_must_not_be_converted()
        {
            // MaxSize 16 rejects the 8x17 texture because of its 17-pixel height.
            TextureGreyer tex = new TextureGreyer(Look("Mono")) { MaxSize = 16 };
            tex.BeginPass();
            foreach (var (t, why) in new[]
            {
                (Tex("empty", 0, 0), "empty"),
                (Tex("big", 8, 17), "larger than MaxTextureSize"),
                (Tex("hdr", 8, 8, TextureFormat.RGBAHalf), "data/HDR format RGBAHalf"),
                (Tex("rock_mask", 8, 8), "looks like a data texture (rock_mask)"),
            })
            {
                Assert.Null(tex.Get(t, Kind.Look));
                Assert.Equal(why, tex.SkipReason(t));
            }
            Assert.Equal(4, tex.SkippedCount);
        }

        [Fact]
        public void TextureGreyer_reuses_conversions_and_frees_those_a_pass_did_not_use()
        {
            TextureGreyer tex = new TextureGreyer(Look("Mono"));
            Texture2D a = Tex("a", 8, 8), b = Tex("b", 8, 8);
            tex.BeginPass();
            Texture2D ga = tex.Get(a, Kind.Look);
            Assert.Same(ga, tex.Get(a, Kind.Look));
            // Passing in a conversion returns it unchanged. Reused stays 1, so that does not count
            // as a reuse.
            Assert.Same(ga, tex.Get(ga, Kind.Look));
            Assert.Equal(1, tex.Converted);
            Assert.Equal(1, tex.Reused);

            tex.BeginPass();
            tex.Get(b, Kind.Look);
            // The second pass used only b, so purging frees a's conversion: ga then equals null,
            // is no longer an output, and only b's conversion stays cached.
            Assert.Equal(1, tex.PurgeUnused());
            Assert.True(ga == null);
            Assert.False(tex.IsOutput(ga));
            Assert.Equal(1, tex.CacheCount);
        }

        [Fact]
        public void TextureGreyer_compresses_only_large_sides_in_fours_and_keeps_Readable_readable()
        {
            TextureGreyer tex = new TextureGreyer(Look("Mono"));
            tex.BeginPass();
            // 512x300 has both sides divisible by 4 and is compressed to DXT5. 258 is not
            // divisible by 4, so that texture stays RGBA32.
            Assert.Equal(TextureFormat.DXT5, tex.Get(Tex("wide", 512, 300), Kind.Look).format);
            Assert.Equal(TextureFormat.RGBA32, tex.Get(Tex("odd", 258, 512), Kind.Look).format);
            Texture2D small = tex.Get(Tex("small", 128, 128), Kind.Look);
            Assert.Equal(TextureFormat.RGBA32, small.format);
            // A small Look conversion stays RGBA32 but cannot be read, whereas Readable output
            // stays readable even at 512x512.
            Assert.Throws<UnityException>(() => small.GetPixels32());
            Texture2D readable = tex.Get(Tex("script", 512, 512), Kind.Readable);
            Assert.Equal(TextureFormat.RGBA32, readable.format);
            Assert.Equal(512 * 512, readable.GetPixels32().Length);
        }

        [Fact]
        public void StageMono_materials_of_one_family_share_one_conversion()
        {
            GameObject root = new GameObject("root");
            Texture2D albedo = Tex("albedo", 8, 8);
            Material neon = new Material(Shader.Find("Lit")) { name = "Neon" };
            neon.SetColor("_Color", new Color(1f, 0f, 0f));
            neon.SetTexture("_MainTex", albedo);
            Add<MeshRenderer>(root, "a").sharedMaterials = new[] { neon };
            StageMono mono = Mono(root);
            mono.Pass();

            // The game makes an instance of the mono material after the stage was recoloured.
            Material instance = new Material(neon) { name = "Neon (Instance)" };
            Add<MeshRenderer>(root, "b").sharedMaterials = new[] { instance };
            mono.Pass();
            Same(Mapped(new Color(1f, 0f, 0f), Look("Mono")), instance.GetColor("_Color"));
            // The instance shares neon's converted texture.
            Assert.Same(neon.GetTexture("_MainTex"), instance.GetTexture("_MainTex"));

            mono.Undo();
            Same(new Color(1f, 0f, 0f), instance.GetColor("_Color"));
            // Undo gives the instance neon's original colour and source texture, values the
            // instance never held itself.
            Assert.Same(albedo, instance.GetTexture("_MainTex"));
        }

        [Fact]
        public void StageMono_converts_once_and_Undo_restores_the_oldest_value()
        {
            GameObject root = new GameObject("root");
            SignBlinker sign = Add<SignBlinker>(root, "sign");
            Texture2D glow = Tex("glow", 8, 8);
            sign.tint = new Color(0f, 1f, 0f);
            sign.cycle = new[] { new Color(0f, 0f, 1f) };
            sign.glow = glow;
            StageMono mono = Mono(root);
            mono.Pass();

            // The game swaps the texture; the next pass converts the new one too.
            sign.glow = Tex("other", 8, 8);
            mono.Pass();
            // The swapped texture is converted on the next pass, while tint and cycle are still
            // mapped only once.
            Assert.Equal("other [mono]", sign.glow.name);
            Same(Mapped(new Color(0f, 1f, 0f), Look("Mono")), sign.tint);
            Same(Mapped(new Color(0f, 0f, 1f), Look("Mono")), sign.cycle[0]);

            mono.Undo();
            // Undo restores the first texture, not the swapped one, and leaves the StageMono
            // inactive.
            Assert.Same(glow, sign.glow);
            Same(new Color(0f, 1f, 0f), sign.tint);
            Same(new Color(0f, 0f, 1f), sign.cycle[0]);
            Assert.False(mono.Active);
        }
    }
}
