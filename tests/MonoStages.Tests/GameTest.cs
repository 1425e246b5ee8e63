/*
 * Gives every test a fresh world: the constructor clears StandIn's static state, makes a uniquely
 * named folder under the system temp path, points BepInEx's Paths.GameRootPath at it and sends
 * Console output into a StringWriter, and Dispose undoes all three. xUnit builds a new instance
 * for each test, so Out holds only what that test printed. The helpers drive the game with command
 * lines, find stage parts by name, and work out expected colours by running sample values through
 * a MonoLook.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using MonoStages;
using StageBackground;
using UnityEngine;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonoStages.Tests
{
    /// <summary>Each test plays the stand-in game in a clean game folder and a clean world.</summary>
    public abstract class GameTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _out = new StringWriter();
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "monostages-" + Guid.NewGuid().ToString("N"));

        protected GameTest()
        {
            StandIn.Reset();
            Directory.CreateDirectory(Dir);
            Paths.GameRootPath = Dir;
            Console.SetOut(_out);
        }

        public void Dispose()
        {
            StandIn.Reset();
            Console.SetOut(_console);
            Directory.Delete(Dir, true);
        }

        protected string Out { get { return _out.ToString(); } }
        protected string ConfigPath { get { return Path.Combine(Dir, "BepInEx", "config", "MonoStages.cfg"); } }

        protected void WriteConfig(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, text);
        }

        protected void EditConfig(string key, string value)
        {
            string text = File.ReadAllText(ConfigPath);
            // Multiline makes ^ and $ match at each line, so only the whole "key = ..." line is
            // replaced; the " = " after the key keeps "Preset" from matching a longer key. If no
            // line matches, the file stays as it was.
            File.WriteAllText(ConfigPath, Regex.Replace(text, "^" + key + " = .*$", key + " = " + value, RegexOptions.Multiline));
        }

        protected static void Play(params string[] lines)
        {
            foreach (string line in lines) Game.Program.Run(line);
        }

        protected static T Part<T>(string name) where T : Component
        {
            // Passing true also finds parts on inactive objects. First throws if no part has that
            // name, and BG.instance must exist, so a stage has to be loaded.
            return BG.instance.gameObject.GetComponentsInChildren<T>(true).First(c => c.name == name);
        }

        protected static MonoLook Look(string preset)
        {
            MonoLook look = new MonoLook();
            // The result of ApplyPreset is ignored, so an unknown preset quietly gives the default
            // look.
            look.ApplyPreset(preset);
            return look;
        }

        protected static Color Mapped(Color c, MonoLook look)
        {
            float r = c.r, g = c.g, b = c.b;
            look.Map(ref r, ref g, ref b);
            return new Color(r, g, b, c.a);
        }

        protected static Color32 Mapped(Color32 c, MonoLook look)
        {
            // c is a copy, so mapping its bytes in place leaves the caller's value unchanged.
            look.MapBytes(ref c.r, ref c.g, ref c.b);
            return c;
        }

        protected static Color Grey(Color c)
        {
            float y = MonoLook.Luma(c.r, c.g, c.b);
            return new Color(y, y, y, c.a);
        }

        protected static void Same(Color expected, Color actual)
        {
            // Each channel, alpha included, may differ by less than 1e-4. The message prints three
            // decimals, so two colours may look alike in it.
            Assert.True(Math.Abs(expected.r - actual.r) < 1e-4f && Math.Abs(expected.g - actual.g) < 1e-4f
                && Math.Abs(expected.b - actual.b) < 1e-4f && Math.Abs(expected.a - actual.a) < 1e-4f,
                "expected " + expected + ", got " + actual);
        }

        // Reads a texture's first pixel the way the GPU would, readable or not.
        protected static Color32 Pixel(Texture t)
        {
            // Blitting into a render target and reading that back works even when the texture is
            // not readable, as the converted ones are not. Only the first pixel is returned.
            RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            Graphics.Blit(t, rt);
            RenderTexture.active = rt;
            Texture2D copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0, false);
            RenderTexture.active = null;
            return copy.GetPixels32()[0];
        }
    }
}
