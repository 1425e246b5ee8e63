/*
 * BepInEx plugin that ties together the settings, the colour look, the texture greyer, the stage
 * recolourer and the stage lookup. Awake builds them all and switches the plugin off if the game's
 * types are missing. Each LateUpdate it reads the toggle key, detects a stage change by comparing
 * the background instance, rebuilds after config edits, and reruns a pass when the stage becomes
 * visible or the rescan timer runs out. It then calls Enforce every frame. Undo restores original
 * colours when toggled off, on a stage change and on destroy.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MonoStages
{
    // Turns the stage mono in Stages mode.
    [BepInPlugin(Guid, PluginName, Version)]
    public sealed class MonoStagesPlugin : BaseUnityPlugin
    {
        public const string Guid = "MonoStages";
        public const string Version = "1.0.0";
        public const string PluginName = "MonoStages";
        /// <summary>
        /// Static so other classes in the plugin can write to the same log.
        /// </summary>
        internal static ManualLogSource Log;

        private Settings _cfg;
        private readonly MonoLook _look = new MonoLook();
        private readonly Options _opt = new Options();
        private TextureGreyer _tex;
        private StageMono _mono;
        private LlbStage _llb;

        /// <summary>
        /// _ready is set only once Awake finishes without error. _dirty is raised by any config
        /// change and handled in the next LateUpdate.
        /// </summary>
        private bool _ready, _on, _dirty, _skipStage;
        private bool _wasVisible;
        private string _stage = "?";
        private MonoBehaviour _bg;
        /// <summary>
        /// Compared against unscaled time, so the time scale does not delay rescans.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// These cap log spam at 5 errors and 20 warnings. Later ones are dropped silently.
        /// </summary>
        private int _errors, _warnings;

        // ------------------------------------------------------------------
        // Startup
        // ------------------------------------------------------------------

        private void Awake()
        {
            Log = Logger;
            try
            {
                _cfg = new Settings(Config);
                _tex = new TextureGreyer(_look);
                // StageMono reports problems through Warn, so they share the warning cap.
                _mono = new StageMono(_look, _tex, _opt, Warn);
                _llb = new LlbStage();
                if (!_llb.Ok)
                {
                    Log.LogError("MonoStages: " + _llb.Problem + ". Is this Lethal League Blaze?");
                    // Disabling the behaviour stops Unity calling LateUpdate. _ready also stays
                    // false.
                    enabled = false;
                    return;
                }
                ApplyConfig();
                _on = _cfg.Enabled.Value;
                // The handler only sets a flag, so several changes before the next LateUpdate lead
                // to a single rebuild.
                Config.SettingChanged += delegate (object s, SettingChangedEventArgs e) { _dirty = true; };
                _ready = true;
                Log.LogInfo("MonoStages " + Version + " loaded (" + _cfg.Preset.Value + "). "
                    + _cfg.ToggleKey.Value + " toggles, Shift+" + _cfg.ToggleKey.Value + " dumps the stage.");
            }
            catch (Exception e)
            {
                Log.LogError("MonoStages failed to start: " + e);
                enabled = false;
            }
        }

        /// <summary>
        /// The look goes first. Its Build refreshes the grey ramps before anything uses them.
        /// </summary>
        private void ApplyConfig()
        {
            _cfg.ApplyTo(_look);
            _cfg.ApplyTo(_opt, _tex);
        }

        // ------------------------------------------------------------------
        // Main loop
        // ------------------------------------------------------------------

        private void LateUpdate()
        {
            if (!_ready) return;
            try
            {
                Keys();

                MonoBehaviour bg = _llb.Current();
                // Reference comparison, so a destroyed background (which Current reports as null)
                // also counts as a change and triggers Undo.
                if (!ReferenceEquals(bg, _bg)) StageChanged(bg);

                if (_dirty && _on && _bg != null) Rebuild("settings changed");
                // Cleared even when no rebuild ran, so edits made while off are not replayed
                // later. Toggling on reloads the config anyway.
                _dirty = false;

                if (_bg == null || !_on || _skipStage) return;

                // Re-apply: if the stage becomes visible again, or on a timer in case something
                // spawned new objects (a few stages create decorations over time).
                bool visible = _bg.gameObject.activeInHierarchy;
                float now = Time.unscaledTime;
                if ((visible && !_wasVisible) || now >= _nextScan)
                {
                    _mono.Pass();
                    _nextScan = now + _cfg.RescanSeconds.Value;
                }
                _wasVisible = visible;

                // Runs every frame, not only on passes.
                _mono.Enforce();
            }
            catch (Exception e)
            {
                if (_errors++ < 5) Log.LogError("MonoStages: " + e);
            }
        }

        private void Keys()
        {
            KeyCode key = _cfg.ToggleKey.Value;
            // KeyCode.None disables both the toggle and the dump.
            if (key == KeyCode.None || !Input.GetKeyDown(key)) return;

            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                DoDump();
                return;
            }

            _on = !_on;
            if (_on)
            {
                // Also a way to pick up config file edits.
                Config.Reload();
                string sig = _look.Signature();
                ApplyConfig();
                // Cached mono textures are dropped only when the look's numbers actually changed;
                // otherwise they are reused.
                if (_look.Signature() != sig) _tex.Clear();
                // Re-read because the reload may have changed SkipStages.
                _skipStage = _cfg.IsSkipped(_stage);
                if (_bg != null && !_skipStage) RecolourStage(_bg, "on");
            }
            else if (_mono.Active)
            {
                _mono.Undo();
                Log.LogInfo("MonoStages: off (original colours restored)");
            }
            // Drops any change flag raised so far, including by the reload, so LateUpdate does not
            // rebuild right after this toggle.
            _dirty = false;
        }

        // ------------------------------------------------------------------
        // Stage changes
        // ------------------------------------------------------------------

        private void StageChanged(MonoBehaviour bg)
        {
            // Restores the previous stage's colours before the reference is replaced.
            if (_mono.Active) _mono.Undo();
            _bg = bg;
            // Reset so the first frame the new stage is visible triggers a pass.
            _wasVisible = false;
            if (bg == null) return;

            _stage = _llb.StageName();
            _skipStage = _cfg.IsSkipped(_stage);
            if (_skipStage)
            {
                Log.LogInfo("MonoStages: " + _stage + " is in SkipStages, leaving it in colour");
                return;
            }
            if (_on) RecolourStage(bg, "loaded");
        }

        private void Rebuild(string why)
        {
            string sig = _look.Signature();
            ApplyConfig();
            if (_mono.Active) _mono.Undo();
            if (_look.Signature() != sig) _tex.Clear();
            _skipStage = _cfg.IsSkipped(_stage);
            if (!_skipStage) RecolourStage(_bg, why);
        }

        /// <summary>
        /// The order matters: start a texture pass, bind StageMono to the stage, recolour, grey the
        /// environment, enforce, then purge textures this pass did not use.
        /// </summary>
        private void RecolourStage(MonoBehaviour bg, string why)
        {
            float t0 = Time.realtimeSinceStartup;
            _tex.BeginPass();
            _mono.Begin(bg.gameObject, _llb.GameAssembly);
            _mono.Pass();
            _mono.Environment();
            _mono.Enforce();

            int purged = _tex.PurgeUnused();
            // Pushes the periodic rescan back, so it does not run straight after a full recolour.
            _nextScan = Time.unscaledTime + _cfg.RescanSeconds.Value;

            float sec = Time.realtimeSinceStartup - t0;
            Log.LogInfo(string.Format(
                "{0}: {1} ({2}) -> {3} materials, {4} textures converted, {5} reused, {6} left alone, {7} stage scripts, {8} particle systems in {9:0.00}s (textures {10:0.00}s){11}",
                PluginName, _stage, why, _mono.Materials, _tex.Converted, _tex.Reused, _tex.SkippedCount,
                _mono.Components, _mono.Particles, sec, _tex.Seconds, purged > 0 ? ", freed " + purged + " from the previous stage" : ""));
        }

        private void DoDump()
        {
            if (_bg == null) { Log.LogInfo("MonoStages: no stage loaded, nothing to dump"); return; }
            try
            {
                // Written to the BepInEx root folder.
                string p = Dump.Write(BepInEx.Paths.BepInExRootPath, _stage, _bg.gameObject, _tex, _opt);
                Log.LogInfo("MonoStages: stage dump written to " + p);
            }
            catch (Exception e) { Log.LogError("MonoStages: dump failed: " + e); }
        }

        private void Warn(string msg)
        {
            if (_warnings++ < 20) Log.LogWarning("MonoStages: " + msg);
        }

        private void OnDestroy()
        {
            // Errors are swallowed, so shutdown is not interrupted.
            try { if (_mono != null && _mono.Active) _mono.Undo(); } catch { }
        }
    }
}
