// Stand-in for the game's own types that the plugin looks up by name in Assembly-CSharp, and one
// stage script of the game's own with colours in it.
using UnityEngine;

namespace StageBackground
{
    public class BG : MonoBehaviour
    {
        // The background of the stage being played; set when a stage's BG wakes.
        public static BG instance;

        private void Awake() { instance = this; }
    }
}

namespace LLHandlers
{
    public class StageHandler
    {
        public static string curStage;
    }
}

namespace Game
{
    // A blinking sign: a tint, a cycle of colours and a texture that a stage script keeps.
    public class SignBlinker : MonoBehaviour
    {
        public Color tint;
        public Color[] cycle;
        public Texture2D glow;
    }
}
