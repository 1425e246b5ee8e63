// The stand-in game's start: it loads the plugin the way BepInEx does, then plays stages from
// commands typed one a line, running frames through the stand-in engine.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using LLHandlers;
using MonoStages;
using StageBackground;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game
{
    public static class Program
    {
        private const string Usage = "commands: stage NAME | leave | key [shift+]KEY | frames N | set KEY VALUE | quit";
        private static GameObject _plugin, _stage;

        public static void Main()
        {
            Start();
            string line;
            while ((line = Console.ReadLine()) != null && Run(line)) { }
            Quit();
        }

        // As BepInEx's chainloader does: a GameObject that carries the plugin's component.
        public static void Start()
        {
            // Unlike BepInEx's chainloader, which marks this object DontDestroyOnLoad, this leaves
            // the flag off, and the object lives until Quit destroys it.
            _plugin = new GameObject("BepInEx_Manager");
            _plugin.AddComponent<MonoStagesPlugin>();
        }

        public static void Quit() { Object.Destroy(_plugin); }

        /// <summary>Runs one command; false when the game should end.</summary>
        public static bool Run(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "stage" when arg.Length > 0:
                    if (_stage != null) Leave();
                    StageHandler.curStage = arg;
                    _stage = BuildStage(arg);
                    StandIn.Frame();
                    break;
                case "leave":
                    Leave();
                    break;
                case "key" when Press(arg):
                    StandIn.Frame();
                    break;
                case "frames" when int.TryParse(arg, out int n):
                    for (int i = 0; i < n; i++) StandIn.Frame();
                    break;
                case "set" when arg.Length > 0:
                    Set(arg);
                    StandIn.Frame();
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
            return true;
        }

        private static void Leave()
        {
            Object.Destroy(_stage);
            StandIn.Frame();
        }

        private static bool Press(string keys)
        {
            KeyCode[] codes = keys.Split('+').Select(k => k.Trim().ToLowerInvariant() == "shift" ? "LeftShift" : k.Trim())
                .Select(k => Enum.TryParse(k, true, out KeyCode c) ? c : KeyCode.None).ToArray();
            if (codes.Contains(KeyCode.None)) return false;
            StandIn.Press(codes);
            return true;
        }

        // As an in-game settings screen would: through the plugin's ConfigFile.
        private static void Set(string arg)
        {
            string[] kv = arg.Split(new[] { ' ' }, 2);
            ConfigFile cfg = _plugin.GetComponent<BaseUnityPlugin>().Config;
            ConfigDefinition def = cfg.Keys.FirstOrDefault(k => string.Equals(k.Key, kv[0], StringComparison.OrdinalIgnoreCase));
            if (def == null) Console.WriteLine("no setting " + kv[0]);
            else cfg[def].SetSerializedValue(kv.Length > 1 ? kv[1] : "");
        }

        // A small stage that gives each kind of recolouring something to do.
        private static GameObject BuildStage(string name)
        {
            GameObject root = new GameObject("Stage_" + name);
            root.AddComponent<BG>();

            Material floor = new Material(Shader.Find("Stage/Lit")) { name = "Floor" };
            floor.SetColor("_Color", new Color(0.9f, 0.3f, 0.2f));
            floor.SetTexture("_MainTex", Checker("floor_albedo", new Color32(200, 60, 40, 255), new Color32(40, 90, 200, 255)));
            floor.SetTexture("_BumpMap", Checker("floor_nrm", new Color32(128, 128, 255, 255), new Color32(120, 140, 250, 255)));
            floor.SetTexture("_EmissionMap", Checker("floor_mask", new Color32(255, 255, 255, 255), new Color32(0, 0, 0, 255)));
            GameObject ground = Child(root, "Floor");
            ground.AddComponent<MeshRenderer>().sharedMaterials = new[] { floor };
            ground.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = "floor", colors32 = new[] { new Color32(255, 0, 0, 255), new Color32(0, 0, 255, 128) }
            };
            Child(root, "Wall").AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(floor) { name = floor.name + " (Instance)" } };

            SpriteRenderer sign = Child(root, "Sign").AddComponent<SpriteRenderer>();
            sign.color = new Color(1f, 0.5f, 0f);
            sign.sprite = Sprite.Create(Checker("sign", new Color32(250, 200, 0, 255), new Color32(250, 0, 120, 255)),
                new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4());

            Light lamp = Child(root, "Lamp").AddComponent<Light>();
            lamp.color = new Color(1f, 0.6f, 0.2f);

            ParticleSystem sparks = Child(root, "Sparks").AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = sparks.main;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.8f, 0.1f));
            ParticleSystem.ColorOverLifetimeModule life = sparks.colorOverLifetime;
            life.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(new Color(1f, 1f, 0f), 0f), new GradientColorKey(new Color(1f, 0f, 0f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            life.color = new ParticleSystem.MinMaxGradient(fade);

            SignBlinker blinker = Child(root, "Blinker").AddComponent<SignBlinker>();
            blinker.tint = new Color(0.2f, 0.9f, 0.4f);
            blinker.cycle = new[] { new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), new Color(0f, 0f, 1f) };
            blinker.glow = Checker("sign_glow", new Color32(0, 255, 120, 255), new Color32(255, 0, 255, 255));

            Child(root, "Main Camera").AddComponent<Camera>().backgroundColor = new Color(0.1f, 0.2f, 0.6f);

            RenderSettings.fog = true;
            RenderSettings.fogColor = new Color(0.4f, 0.5f, 0.9f);
            RenderSettings.ambientLight = new Color(0.6f, 0.4f, 0.3f);
            Material sky = new Material(Shader.Find("Skybox/Procedural")) { name = "Sky_" + name };
            sky.SetColor("_SkyTint", new Color(0.3f, 0.5f, 1f));
            RenderSettings.skybox = sky;
            LightmapSettings.lightmaps = new[]
            {
                new LightmapData { lightmapColor = Checker(name + "_baked0", new Color32(255, 220, 180, 255), new Color32(90, 60, 140, 255)) }
            };
            return root;
        }

        private static GameObject Child(GameObject root, string name)
        {
            GameObject g = new GameObject(name);
            g.transform.parent = root.transform;
            return g;
        }

        // An 8x8 texture in two colours.
        private static Texture2D Checker(string name, Color32 a, Color32 b)
        {
            Texture2D t = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name };
            t.SetPixels32(Enumerable.Range(0, 64).Select(i => (i % 8 + i / 8) % 2 == 0 ? a : b).ToArray());
            t.Apply(false, false);
            return t;
        }
    }
}
