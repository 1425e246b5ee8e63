/*
 * Looks up the game's background type and its static fields by reflection once, at construction,
 * then reads their live values on each call. Problem holds the first lookup that failed, and Ok is
 * true only when none did. The stage-name field is optional, so its absence leaves Ok true and
 * makes StageName return "?".
 */
using System;
using System.Reflection;
using UnityEngine;

namespace MonoStages
{
    // How the plugin finds the stage BG in Stages mode, through StageBackground.BG's static instance.
    internal sealed class LlbStage
    {
        private readonly FieldInfo _instance;
        private readonly FieldInfo _curStage;
        public readonly Assembly GameAssembly;
        public readonly string Problem;

        public LlbStage()
        {
            Type bg = Type.GetType("StageBackground.BG, Assembly-CSharp");
            if (bg == null) { Problem = "StageBackground.BG not found in Assembly-CSharp"; return; }
            GameAssembly = bg.Assembly;

            _instance = bg.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Construction carries on after this, so GameAssembly is still set and the stage-name
            // lookup still runs.
            if (_instance == null) Problem = "StageBackground.BG.instance not found";

            // Pinpoint backup for "which stage is this": LLHandlers.StageHandler.curStage (string).
            Type handler = GameAssembly.GetType("LLHandlers.StageHandler");
            if (handler != null)
                _curStage = handler.GetField("curStage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public bool Ok { get { return Problem == null; } }

        public MonoBehaviour Current()
        {
            if (_instance == null) return null;
            MonoBehaviour bg = _instance.GetValue(null) as MonoBehaviour;
            // Unity's == turns a destroyed component into a real null here, so callers comparing
            // references see the stage as gone.
            return bg != null ? bg : null;
        }

        public string StageName()
        {
            try
            {
                if (_curStage == null) return "?";
                // A null field value gives an empty string here, not "?".
                return Convert.ToString(_curStage.GetValue(null));
            }
            catch { return "?"; }
        }
    }
}
