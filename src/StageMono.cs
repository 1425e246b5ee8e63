/*
 * Converts one loaded stage to a grey look in place and can put its changes back. Begin sets the
 * root and the game assembly, then Pass walks renderers, materials, sprites, meshes, particles,
 * lights and the colour-bearing fields of game scripts under that root, while Environment handles
 * the skybox, same-scene lights and lightmaps. Enforce greys ambient, fog, light and camera
 * colours again on each call. Each change pushes a closure onto an undo list, and sets of instance
 * IDs and references keep repeated passes from converting anything twice. Undo runs the closures
 * newest first, restores saved globals, destroys mesh copies and clears all state so the instance
 * can be reused.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MonoStages
{
    /// <summary>One loaded stage subjected to greying. Touches renderers,
    /// materials, script fields, particles and scene lighting. An undo
    /// stack restores everything on revert.</summary>
    internal sealed class StageMono
    {
        private readonly MonoLook _look;
        private readonly TextureGreyer _tex;
        private readonly Options _opt;
        private readonly Action<string> _warn;

        public GameObject Root { get; private set; }
        /// <summary>
        /// Restore closures in the order the changes were made; Undo runs them backwards, so a
        /// target written twice ends at its first saved value.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();
        /// <summary>
        /// Instance IDs of renderers, materials, particle systems, lights and scripts already
        /// handled; one set serves all kinds because Unity instance IDs are unique per object.
        /// </summary>
        private readonly HashSet<int> _doneObjects = new HashSet<int>();
        /// <summary>
        /// Name after Filters.StripInstance, mapped to colour property name, mapped to a pair
        /// holding the original colour at index 0 and its converted colour at index 1.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Color[]>> _matColors =
            new Dictionary<string, Dictionary<string, Color[]>>();
        /// <summary>
        /// Arrays, gradients and game-class objects already converted, compared by identity so a
        /// type that overrides Equals can't make two distinct objects look like one.
        /// </summary>
        private readonly HashSet<object> _doneRefs = new HashSet<object>(RefEq.Instance);
        /// <summary>
        /// Source mesh ID to its recoloured copy; a null value marks a mesh found to have no vertex
        /// colours, so it is not examined again.
        /// </summary>
        private readonly Dictionary<int, Mesh> _meshCopies = new Dictionary<int, Mesh>();
        /// <summary>
        /// Lights whose colour Enforce keeps grey; destroyed entries are pruned there.
        /// </summary>
        private readonly List<Light> _lights = new List<Light>();

        // globals: saved at apply, restored at revert
        private Color _ambient, _sky, _equator, _ground, _fog;
        /// <summary>
        /// Set once ambient and fog values are captured, so later Enforce calls don't overwrite the
        /// originals with already greyed values.
        /// </summary>
        private bool _envSaved;
        private Texture _fogTexOrig;

        // lighting enforcement: colours saved at apply, re-greyed per frame
        private readonly Dictionary<int, Color> _lightOrig = new Dictionary<int, Color>();
        private readonly Dictionary<int, Color> _camOrig = new Dictionary<int, Color>();

        /// <summary>
        /// Colour-relevant fields per type, built once by FieldsOf because the reflection walk over
        /// the base chain would otherwise repeat for every component of that type.
        /// </summary>
        private readonly Dictionary<Type, FieldInfo[]> _fieldCache =
            new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Types from this assembly count as game code; scripts and nested types from any other
        /// assembly are not walked.
        /// </summary>
        private Assembly _gameAsm;

        /// <summary>
        /// Tallies for the current stage, reset by Begin; each counts first visits only.
        /// </summary>
        public int Materials, Components, Particles, Meshes;

        /// <summary>
        /// Set once Filters.TexturePropertyNames throws MissingMethodException, after which every
        /// material uses the configured fallback names.
        /// </summary>
        private bool _texPropApiMissing;

        public StageMono(MonoLook look, TextureGreyer tex, Options opt, Action<string> warn)
        {
            _look = look;
            _tex = tex;
            _opt = opt;
            _warn = warn;
        }

        /// <summary>
        /// Uses a reference test instead of Unity's overloaded null check, so a stage whose root
        /// object was destroyed still reads as active until Undo clears Root.
        /// </summary>
        public bool Active { get { return !ReferenceEquals(Root, null); } }

        /// <summary>
        /// Only sets the root, assembly and counters; the visited sets, caches and undo list are
        /// emptied by Undo, so state from an earlier stage stays until Undo runs.
        /// </summary>
        public void Begin(GameObject root, Assembly gameAsm)
        {
            Root = root;
            _gameAsm = gameAsm;
            Materials = Components = Particles = Meshes = 0;
        }

        public void Pass()
        {
            // Unity's overloaded comparison here also stops the pass when the root object has been
            // destroyed.
            if (Root == null) { return; }
            // Passing true includes inactive children in every walk below.
            foreach (Renderer r in Root.GetComponentsInChildren<Renderer>(true)) { ProcessRenderer(r); }
            if (_opt.ScriptFields)
            {
                foreach (MonoBehaviour mb in Root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    ProcessScript(mb);
                }
            }
            if (_opt.Lights)
            {
                foreach (Light l in Root.GetComponentsInChildren<Light>(true)) { AddLight(l); }
            }
            if (_opt.Particles)
            {
                foreach (ParticleSystem ps in Root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ProcessParticles(ps);
                }
            }
        }

        // skybox, scene lights and lightmaps live outside the stage object
        public void Environment()
        {
            // The skybox goes through the normal material path, so its dedupe and undo come from
            // ProcessMaterial; this runs whatever the options say.
            if (RenderSettings.skybox != null) { ProcessMaterial(RenderSettings.skybox); }
            if (_opt.Lights && Root != null)
            {
                // The parameterless FindObjectsOfType returns only active objects; the scene test
                // keeps lights of other loaded scenes out.
                foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                {
                    if (l == null || l.gameObject.scene != Root.scene) { continue; }
                    AddLight(l);
                }
            }
            if (_opt.Lightmaps)
            {
                // The edited array is written back to LightmapSettings only when at least one slot
                // actually changed.
                LightmapData[] ld = LightmapSettings.lightmaps;
                if (ld != null && ld.Length > 0)
                {
                    // orig keeps the source texture per slot, null for empty slots, and is
                    // captured by the undo closure.
                    Texture2D[] orig = new Texture2D[ld.Length];
                    bool changed = false;
                    for (int i = 0; i < ld.Length; i++)
                    {
                        if (ld[i] == null) { continue; }
                        orig[i] = ld[i].lightmapColor;
                        Texture2D g = _tex.Get(orig[i], TextureGreyer.Kind.Plain);
                        // A result equal to the source means no new texture was made, so the slot
                        // is left as is.
                        if (g != null && g != orig[i]) { ld[i].lightmapColor = g; changed = true; }
                    }
                    if (changed)
                    {
                        LightmapSettings.lightmaps = ld;
                        // The closure matches slots by index against whatever lightmaps are
                        // current at revert, stopping at the shorter array; three saved slots
                        // against two current ones restores slots 0 and 1 only.
                        _undo.Add(delegate
                        {
                            LightmapData[] cur = LightmapSettings.lightmaps;
                            for (int i = 0; i < cur.Length && i < orig.Length; i++)
                            {
                                if (cur[i] != null && orig[i] != null) { cur[i].lightmapColor = orig[i]; }
                            }
                            LightmapSettings.lightmaps = cur;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Ambient and fog colours are greyed on every call, while lights and cameras are written
        /// only when their colour has drifted from grey.
        /// </summary>
        public void Enforce()
        {
            if (_opt.Fog)
            {
                // Originals are captured on the first call only; any later call would see values
                // greyed by the previous one.
                if (!_envSaved)
                {
                    _ambient = RenderSettings.ambientLight;
                    _sky = RenderSettings.ambientSkyColor;
                    _equator = RenderSettings.ambientEquatorColor;
                    _ground = RenderSettings.ambientGroundColor;
                    _fog = RenderSettings.fogColor;
                    _envSaved = true;
                    // Read before any greying, so Undo can put the scene's own fog texture back.
                    _fogTexOrig = Shader.GetGlobalTexture("_FogTexture");
                }
                RenderSettings.ambientLight = Grey(RenderSettings.ambientLight);
                RenderSettings.ambientSkyColor = Grey(RenderSettings.ambientSkyColor);
                RenderSettings.ambientEquatorColor = Grey(RenderSettings.ambientEquatorColor);
                RenderSettings.ambientGroundColor = Grey(RenderSettings.ambientGroundColor);
                RenderSettings.fogColor = Grey(RenderSettings.fogColor);
                // the global fog texture is greyed as well, on every call
                Texture2D fogTex = Shader.GetGlobalTexture("_FogTexture") as Texture2D;
                // IsOutput skips a texture the greyer produced itself, so repeated calls don't
                // grey a grey copy.
                if (fogTex != null && !_tex.IsOutput(fogTex))
                {
                    Texture2D g = _tex.Get(fogTex, TextureGreyer.Kind.Plain);
                    if (g != null) { Shader.SetGlobalTexture("_FogTexture", g); }
                }
            }
            if (_opt.Lights)
            {
                // Counting down lets RemoveAt drop destroyed lights without skipping the entry
                // that follows.
                for (int i = _lights.Count - 1; i >= 0; i--)
                {
                    Light l = _lights[i];
                    if (l == null) { _lights.RemoveAt(i); continue; }
                    Color c = l.color;
                    if (!IsGrey(c)) { l.color = Grey(c); }
                }
            }
            if (_opt.Fog)
            {
                foreach (Camera cam in Camera.allCameras)
                {
                    if (cam == null) { continue; }
                    Color c = cam.backgroundColor;
                    if (IsGrey(c)) { continue; }
                    int id = cam.GetInstanceID();
                    // Only the first non-grey colour per camera is kept; a camera recoloured later
                    // is still reverted to that first value.
                    if (!_camOrig.ContainsKey(id)) { _camOrig[id] = c; }
                    cam.backgroundColor = Grey(c);
                }
            }
        }

        public void Undo()
        {
            // A failing closure is ignored so the remaining ones still run.
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                try { _undo[i](); } catch { }
            }
            _undo.Clear();
            // Light and camera colours come from their own maps rather than the undo list, since
            // Enforce rewrites them repeatedly.
            foreach (Light l in _lights)
            {
                Color c;
                if (l != null && _lightOrig.TryGetValue(l.GetInstanceID(), out c)) { l.color = c; }
            }
            if (_camOrig.Count > 0)
            {
                foreach (Camera cam in Camera.allCameras)
                {
                    Color c;
                    if (cam != null && _camOrig.TryGetValue(cam.GetInstanceID(), out c))
                    {
                        cam.backgroundColor = c;
                    }
                }
            }
            // Ambient and fog values are restored only if Enforce captured them.
            if (_envSaved)
            {
                RenderSettings.ambientLight = _ambient;
                RenderSettings.ambientSkyColor = _sky;
                RenderSettings.ambientEquatorColor = _equator;
                RenderSettings.ambientGroundColor = _ground;
                RenderSettings.fogColor = _fog;
                if (_fogTexOrig != null) { Shader.SetGlobalTexture("_FogTexture", _fogTexOrig); }
            }
            // Copies are destroyed only after the undo closures have pointed renderers back at
            // their source meshes.
            foreach (Mesh m in _meshCopies.Values) { if (m != null) { UnityEngine.Object.Destroy(m); } }
            _meshCopies.Clear();
            _lights.Clear();
            _lightOrig.Clear();
            _camOrig.Clear();
            _doneObjects.Clear();
            _matColors.Clear();
            _doneRefs.Clear();
            _envSaved = false;
            _fogTexOrig = null;
            // Clearing Root makes Active false and turns further Pass calls into no-ops.
            Root = null;
        }

        private void ProcessRenderer(Renderer r)
        {
            if (r == null) { return; }
            // first is false for a renderer seen on an earlier pass; its materials are still read
            // each time and ProcessMaterial skips those already handled, so a material assigned
            // later still gets converted.
            bool first = _doneObjects.Add(r.GetInstanceID());
            Material[] mats = r.sharedMaterials;
            if (mats != null) { foreach (Material m in mats) { ProcessMaterial(m); } }
            ParticleSystemRenderer psr = r as ParticleSystemRenderer;
            if (psr != null && psr.trailMaterial != null) { ProcessMaterial(psr.trailMaterial); }
            // Sprite and mesh replacement run on the first visit only.
            if (!first) { return; }

            if (_opt.Sprites)
            {
                SpriteRenderer sr = r as SpriteRenderer;
                if (sr != null) { ProcessSprite(sr); }
            }
            if (_opt.VertexColors)
            {
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null)
                {
                    // MeshCopy returns null for unreadable meshes, meshes without vertex colours
                    // and meshes that are already copies, leaving the renderer unchanged.
                    Mesh cp = MeshCopy(smr.sharedMesh);
                    if (cp != null)
                    {
                        Mesh orig = smr.sharedMesh;
                        smr.sharedMesh = cp;
                        _undo.Add(delegate { smr.sharedMesh = orig; });
                    }
                }
                else if (r is MeshRenderer)
                {
                    // A MeshRenderer draws the mesh held by its sibling MeshFilter, so the copy is
                    // swapped in there.
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf != null)
                    {
                        Mesh cp = MeshCopy(mf.sharedMesh);
                        if (cp != null)
                        {
                            Mesh orig = mf.sharedMesh;
                            mf.sharedMesh = cp;
                            _undo.Add(delegate { mf.sharedMesh = orig; });
                        }
                    }
                }
            }
        }

        public void ProcessMaterial(Material m)
        {
            // Each material is handled once per stage, however many renderers or script fields
            // reference it.
            if (m == null || !_doneObjects.Add(m.GetInstanceID())) { return; }
            Materials++;
            string family = Filters.StripInstance(m.name);

            // Materials sharing a name share one greyscale conversion per
            // property.
            Dictionary<string, Color[]> conv = null;
            // known is true only when StripInstance changes the name and that family was already
            // recorded; any other material starts a fresh table for its family, replacing an older
            // one.
            bool known = m.name != family && _matColors.TryGetValue(family, out conv);
            if (!known) { conv = new Dictionary<string, Color[]>(); _matColors[family] = conv; }

            foreach (string name in TextureProps(m))
            {
                // Properties are excluded by name through Filters.IsDataName and the configured
                // skip list.
                if (Filters.IsDataName(name) || _opt.SkipTexProps.Contains(name)) { continue; }
                Texture tx;
                // A name the material can't read throws; such names are skipped.
                try { tx = m.GetTexture(name); } catch { continue; }
                Texture2D src = tx as Texture2D;
                if (src == null) { continue; }
                Texture2D g = _tex.Get(src, TextureGreyer.Kind.Look);
                if (g == null) { continue; }
                string prop = name;
                // The greyer handing back the same texture means the material already holds a
                // converted one, for example copied from a greyed material, so only the revert to
                // its source is recorded.
                if (g == src)
                {
                    // already a greyed texture: restore its source on revert
                    Texture2D orig = _tex.SourceOf(src);
                    if (orig != null) { _undo.Add(delegate { m.SetTexture(prop, orig); }); }
                    continue;
                }
                m.SetTexture(name, g);
                _undo.Add(delegate { m.SetTexture(prop, src); });
            }

            foreach (string cp in _opt.ColorProps)
            {
                if (!m.HasProperty(cp)) { continue; }
                Color c = m.GetColor(cp);
                string prop = cp;

                Color[] cc;
                if (known && conv.TryGetValue(cp, out cc))
                {
                    // Already equal to the converted value, so this copy inherited the grey and
                    // only the revert is recorded; a family base that went from red to grey leaves
                    // a later copy reading grey, which gets an undo back to red.
                    if (Same(c, cc[1]))
                    {
                        Color orig = cc[0];
                        _undo.Add(delegate { m.SetColor(prop, orig); });
                        continue;
                    }
                    // A colour matching neither value was set on this copy itself and is left
                    // untouched; one equal to the original falls through and is converted like the
                    // base.
                    if (!Same(c, cc[0])) { continue; }
                    // shared colour still converted: share the conversion
                }
                Color d = Map(c);
                // Only a fresh table is filled, so the first material of a family defines the pair
                // later copies are compared against.
                if (!known) { conv[cp] = new Color[] { c, d }; }
                if (!Same(c, d))
                {
                    m.SetColor(cp, d);
                    _undo.Add(delegate { m.SetColor(prop, c); });
                }
            }
        }

        private IEnumerable<string> TextureProps(Material m)
        {
            // After the first MissingMethodException the lookup is not attempted again.
            if (!_texPropApiMissing)
            {
                string[] names = null;
                try { names = Filters.TexturePropertyNames(m); }
                catch (MissingMethodException) { _texPropApiMissing = true; }
                // A null result also falls back to the configured list.
                if (names != null) { return names; }
            }
            return _opt.FallbackTexProps;
        }

        private void ProcessSprite(SpriteRenderer sr)
        {
            Color c = sr.color;
            Color d = Map(c);
            if (!Same(c, d))
            {
                sr.color = d;
                _undo.Add(delegate { sr.color = c; });
            }
            Sprite s = sr.sprite;
            if (s == null || s.texture == null) { return; }
            // A null result, or one identical to the source texture, leaves the sprite as is.
            Texture2D g = _tex.Get(s.texture, TextureGreyer.Kind.Look);
            if (g == null || g == s.texture) { return; }
            try
            {
                // Packed atlas sprites use their rect inside the texture, unpacked ones their own
                // rect.
                Rect rect = s.packed ? s.textureRect : s.rect;
                // Sprite.pivot is in pixels but Sprite.Create takes a fraction of the rect; a
                // pivot of (16, 8) in a 32 by 16 rect becomes (0.5, 0.5).
                Vector2 pivot = new Vector2(s.pivot.x / s.rect.width, s.pivot.y / s.rect.height);
                // No extrusion and a full-rect mesh, keeping the original pixels per unit and
                // border.
                Sprite ns = Sprite.Create(g, rect, pivot, s.pixelsPerUnit, 0u, SpriteMeshType.FullRect, s.border);
                ns.name = s.name + " [mono]";
                sr.sprite = ns;
                // Revert puts the original sprite back and destroys the created one.
                _undo.Add(delegate { sr.sprite = s; UnityEngine.Object.Destroy(ns); });
            }
            catch (Exception ex) { _warn("sprite " + s.name + ": " + ex.Message); }
        }

        private Mesh MeshCopy(Mesh mesh)
        {
            if (mesh == null || !mesh.isReadable) { return null; }
            int id = mesh.GetInstanceID();
            Mesh cp;
            // A cached null also returns here, for meshes found earlier to have no vertex colours.
            if (_meshCopies.TryGetValue(id, out cp)) { return cp; }
            // A mesh that is itself a stored copy yields null, so a copy is never copied again.
            if (_meshCopies.ContainsValue(mesh)) { return null; }     // it is our own output
            Color32[] c32 = mesh.colors32;
            if (c32 == null || c32.Length == 0) { _meshCopies[id] = null; return null; }
            // Instantiate duplicates the whole mesh; only its vertex colours are then replaced,
            // with alpha kept because MapBytes receives only r, g and b.
            cp = UnityEngine.Object.Instantiate(mesh);
            cp.name = mesh.name + " [mono]";
            for (int i = 0; i < c32.Length; i++)
            {
                _look.MapBytes(ref c32[i].r, ref c32[i].g, ref c32[i].b);
            }
            cp.colors32 = c32;
            // Cached under the source ID, so every renderer sharing that source gets the same
            // copy.
            _meshCopies[id] = cp;
            Meshes++;
            return cp;
        }

        private void ProcessParticles(ParticleSystem ps)
        {
            if (ps == null || !_doneObjects.Add(ps.GetInstanceID())) { return; }
            Particles++;
            // Particle module structs write through to their system, so assigning via a local
            // changes ps; the undo closures fetch the module from ps again.
            ParticleSystem.MainModule main = ps.main;
            ParticleSystem.MinMaxGradient start = main.startColor;
            // Start colour is always converted; the two modules below only when enabled.
            main.startColor = MapGradient(start);
            _undo.Add(delegate
            {
                ParticleSystem.MainModule mm = ps.main;
                mm.startColor = start;
            });
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            if (col.enabled)
            {
                ParticleSystem.MinMaxGradient c0 = col.color;
                col.color = MapGradient(c0);
                _undo.Add(delegate
                {
                    ParticleSystem.ColorOverLifetimeModule cm = ps.colorOverLifetime;
                    cm.color = c0;
                });
            }
            ParticleSystem.ColorBySpeedModule spd = ps.colorBySpeed;
            if (spd.enabled)
            {
                ParticleSystem.MinMaxGradient c0 = spd.color;
                spd.color = MapGradient(c0);
                _undo.Add(delegate
                {
                    ParticleSystem.ColorBySpeedModule cm = ps.colorBySpeed;
                    cm.color = c0;
                });
            }
        }

        private ParticleSystem.MinMaxGradient MapGradient(ParticleSystem.MinMaxGradient g)
        {
            // Each mode keeps its shape; alpha stays as it was because Map preserves it.
            switch (g.mode)
            {
            case ParticleSystemGradientMode.Color:
                return new ParticleSystem.MinMaxGradient(Map(g.color));
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(Map(g.colorMin), Map(g.colorMax));
            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(MappedGradient(g.gradientMin), MappedGradient(g.gradientMax));
            case ParticleSystemGradientMode.RandomColor:
                // The single-gradient constructor yields Gradient mode, so RandomColor has to be
                // set again afterwards.
                ParticleSystem.MinMaxGradient rc = new ParticleSystem.MinMaxGradient(MappedGradient(g.gradient));
                rc.mode = ParticleSystemGradientMode.RandomColor;
                return rc;
            default:
                return new ParticleSystem.MinMaxGradient(MappedGradient(g.gradient));
            }
        }

        private Gradient MappedGradient(Gradient g)
        {
            // A null gradient stays null.
            if (g == null) { return null; }
            // Builds a new Gradient from mapped colour keys, the original alpha keys and the
            // original blend mode, leaving the source untouched.
            Gradient r = new Gradient();
            GradientColorKey[] ck = g.colorKeys;
            for (int i = 0; i < ck.Length; i++) { ck[i].color = Map(ck[i].color); }
            r.SetKeys(ck, g.alphaKeys);
            r.mode = g.mode;
            return r;
        }

        private void AddLight(Light l)
        {
            if (l == null || !_doneObjects.Add(l.GetInstanceID())) { return; }
            _lights.Add(l);
            // The colour seen at first contact is what Undo restores; Enforce greys the light
            // afterwards.
            _lightOrig[l.GetInstanceID()] = l.color;
        }

        private void ProcessScript(MonoBehaviour mb)
        {
            if (mb == null) { return; }
            Type t = mb.GetType();
            // Only scripts from the game assembly are walked.
            if (t.Assembly != _gameAsm) { return; }   // UnityEngine & .NET internals
            string ns = t.Namespace ?? "";
            // Scripts in namespaces starting with any of these four prefixes are not walked at
            // all.
            if (ns.StartsWith("GameplayEntities") || ns.StartsWith("LLScreen")
                || ns.StartsWith("LLGUI") || ns.StartsWith("LLHandlers")) { return; }
            // A repeat visit still walks the script, but in refsOnly mode.
            bool first = _doneObjects.Add(mb.GetInstanceID());
            if (first) { Components++; }
            // An exception from the walk is reported with the type name instead of stopping the
            // pass.
            try { Fields(mb, t, 0, !first); }
            catch (Exception ex) { _warn(t.Name + ": " + ex.Message); }
        }

        private FieldInfo[] FieldsOf(Type t)
        {
            FieldInfo[] cached;
            if (_fieldCache.TryGetValue(t, out cached)) { return cached; }
            List<FieldInfo> list = new List<FieldInfo>();
            // Climbs the base chain while types stay in the game assembly; DeclaredOnly lists each
            // field once, at the class declaring it, private ones included.
            for (Type b = t; b != null && b.Assembly == _gameAsm; b = b.BaseType)
            {
                foreach (FieldInfo f in b.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!Relevant(f.FieldType)) { continue; }
                    list.Add(f);
                }
            }
            cached = list.ToArray();
            _fieldCache[t] = cached;
            return cached;
        }

        private bool Relevant(Type ft)
        {
            // Field types that can hold no colour data are rejected first.
            if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) { return false; }
            // Arrays are judged by their element type.
            if (ft.IsArray) { return Relevant(ft.GetElementType()); }
            if (ft == typeof(Color) || ft == typeof(Color32) || ft == typeof(Gradient)) { return true; }
            if (typeof(Texture).IsAssignableFrom(ft)) { return true; }
            if (typeof(Material).IsAssignableFrom(ft)) { return true; }
            if (typeof(Renderer).IsAssignableFrom(ft)) { return true; }
            if (typeof(Light).IsAssignableFrom(ft)) { return true; }
            // Any other game type that isn't a Unity object qualifies so Fields can descend into
            // it; fields referencing other components are therefore not followed.
            if (ft.Assembly == _gameAsm && !typeof(UnityEngine.Object).IsAssignableFrom(ft)) { return true; }
            return false;
        }

        // refsOnly: on a repeat visit, value-typed fields and objects of game
        // classes are skipped; only references such as textures, materials,
        // renderers, lights and arrays are looked at again.
        private void Fields(object target, Type t, int depth, bool refsOnly)
        {
            FieldInfo[] fs = FieldsOf(t);
            for (int i = 0; i < fs.Length; i++)
            {
                FieldInfo f = fs[i];
                Type ft = f.FieldType;
                object v = f.GetValue(target);
                // Null fields are skipped before any type test.
                if (v == null) { continue; }
                if (refsOnly && (ft.IsValueType || (!ft.IsArray && ft.Assembly == _gameAsm))) { continue; }

                if (ft == typeof(Color))
                {
                    Color c = (Color)v; Color d = Map(c);
                    // Written only when mapping actually changes the colour.
                    if (!Same(c, d)) { f.SetValue(target, d); _undo.Add(delegate { f.SetValue(target, c); }); }
                }
                else if (ft == typeof(Color32))
                {
                    Color32 c = (Color32)v; Color32 d = Map32(c);
                    // Color32 fields are written and recorded even when the mapping leaves them
                    // unchanged.
                    f.SetValue(target, d); _undo.Add(delegate { f.SetValue(target, c); });
                }
                else if (ft == typeof(Color[]))
                {
                    Color[] a = (Color[])v;
                    // Converted in place once; a second field sharing the same array finds it in
                    // _doneRefs.
                    if (!_doneRefs.Add(a)) { continue; }
                    Color[] orig = (Color[])a.Clone();
                    for (int j = 0; j < a.Length; j++) { a[j] = Map(a[j]); }
                    // The revert copies back over the same array, at most the shorter of the two
                    // lengths.
                    _undo.Add(delegate { Array.Copy(orig, a, Math.Min(orig.Length, a.Length)); });
                }
                else if (ft == typeof(Color32[]))
                {
                    Color32[] a = (Color32[])v;
                    if (!_doneRefs.Add(a)) { continue; }
                    Color32[] orig = (Color32[])a.Clone();
                    for (int j = 0; j < a.Length; j++) { a[j] = Map32(a[j]); }
                    _undo.Add(delegate { Array.Copy(orig, a, Math.Min(orig.Length, a.Length)); });
                }
                else if (ft == typeof(Gradient))
                {
                    Gradient g = (Gradient)v;
                    if (!_doneRefs.Add(g)) { continue; }
                    // Keys are edited as a local array and applied with SetKeys along with the
                    // unchanged alpha keys; the clone holds the colours for revert.
                    GradientColorKey[] ck = g.colorKeys;
                    GradientColorKey[] orig = (GradientColorKey[])ck.Clone();
                    GradientAlphaKey[] ak = g.alphaKeys;
                    for (int j = 0; j < ck.Length; j++) { ck[j].color = Map(ck[j].color); }
                    g.SetKeys(ck, ak);
                    _undo.Add(delegate { g.SetKeys(orig, ak); });
                }
                else if (typeof(Texture).IsAssignableFrom(ft))
                {
                    Texture2D tex = v as Texture2D;
                    if (tex == null || Filters.IsDataName(f.Name)) { continue; }
                    // Script textures ask for the Readable kind, unlike materials and sprites.
                    Texture2D g = _tex.Get(tex, TextureGreyer.Kind.Readable);
                    // IsInstanceOfType keeps the assignment from happening when the field's
                    // declared type can't hold the returned Texture2D.
                    if (g == null || !ft.IsInstanceOfType(g)) { continue; }
                    // An already greyed texture only records a revert to its source, and only on a
                    // first visit, so repeat passes don't pile up identical closures.
                    if (g == tex) { if (!refsOnly) { Texture2D orig = _tex.SourceOf(tex); if (orig != null) { _undo.Add(delegate { f.SetValue(target, orig); }); } } }
                    else { f.SetValue(target, g); _undo.Add(delegate { f.SetValue(target, tex); }); }
                }
                else if (ft.IsArray && typeof(Texture).IsAssignableFrom(ft.GetElementType()))
                {
                    Array a = (Array)v;
                    // Texture arrays are edited in place once per array, each slot's revert
                    // recorded by index.
                    if (Filters.IsDataName(f.Name) || !_doneRefs.Add(a)) { continue; }
                    for (int j = 0; j < a.Length; j++)
                    {
                        Texture2D tex = a.GetValue(j) as Texture2D;
                        if (tex == null) { continue; }
                        Texture2D g = _tex.Get(tex, TextureGreyer.Kind.Readable);
                        if (g == null) { continue; }
                        // idx is a fresh copy per iteration, so each closure keeps its own slot.
                        int idx = j;
                        if (g == tex)
                        {
                            Texture2D orig = _tex.SourceOf(tex);
                            if (orig != null) { _undo.Add(delegate { a.SetValue(orig, idx); }); }
                        }
                        else
                        {
                            a.SetValue(g, j);
                            _undo.Add(delegate { a.SetValue(tex, idx); });
                        }
                    }
                }
                else if (typeof(Material).IsAssignableFrom(ft))
                {
                    ProcessMaterial((Material)v);
                }
                else if (ft == typeof(Material[]))
                {
                    foreach (Material m in (Material[])v) { ProcessMaterial(m); }
                }
                else if (typeof(Renderer).IsAssignableFrom(ft))
                {
                    // A renderer referenced by a field takes the same path as those under the
                    // root, even when it lies outside the root.
                    ProcessRenderer((Renderer)v);
                }
                else if (ft.IsArray && typeof(Renderer).IsAssignableFrom(ft.GetElementType()))
                {
                    foreach (object o in (Array)v) { ProcessRenderer(o as Renderer); }
                }
                else if (typeof(Light).IsAssignableFrom(ft))
                {
                    // Lights from fields are tracked only when the Lights option is on.
                    if (_opt.Lights) { AddLight((Light)v); }
                }
                else if (ft.IsArray && typeof(Light).IsAssignableFrom(ft.GetElementType()))
                {
                    if (_opt.Lights) { foreach (object o in (Array)v) { AddLight(o as Light); } }
                }
                else if (depth < 3 && ft.IsValueType)
                {
                    // v is already a boxed copy; the walk edits that box and writes it back, while
                    // before is a separate box kept for revert; nesting stops once depth reaches
                    // 3.
                    object before = f.GetValue(target);
                    Fields(v, ft, depth + 1, false);
                    f.SetValue(target, v);
                    // A revert is recorded for every nested struct, whether or not anything inside
                    // it changed.
                    _undo.Add(delegate { f.SetValue(target, before); });
                }
                else if (depth < 3 && ft.IsArray && ft.GetElementType().IsValueType && ft.GetElementType().Assembly == _gameAsm)
                {
                    Array a = (Array)v;
                    if (!_doneRefs.Add(a)) { continue; }
                    Type et = ft.GetElementType();
                    for (int j = 0; j < a.Length; j++)
                    {
                        // before and box are two boxes of the same element: box is edited and
                        // written back, before is kept for revert.
                        object before = a.GetValue(j);
                        object box = a.GetValue(j);
                        Fields(box, et, depth + 1, false);
                        a.SetValue(box, j);
                        int idx = j;
                        _undo.Add(delegate { a.SetValue(before, idx); });
                    }
                }
                else if (depth < 3 && !ft.IsValueType && !ft.IsArray && ft.Assembly == _gameAsm && _doneRefs.Add(v))
                {
                    // Game-class objects are walked by their runtime type; the _doneRefs test in
                    // the condition stops cycles and shared objects from being walked twice.
                    Fields(v, v.GetType(), depth + 1, false);
                }
            }
        }

        private Color Map(Color c)
        {
            // Alpha is carried over unchanged; only r, g and b pass through the look.
            float r = c.r, g = c.g, b = c.b;
            _look.Map(ref r, ref g, ref b);
            return new Color(r, g, b, c.a);
        }

        private Color32 Map32(Color32 c)
        {
            byte r = c.r, g = c.g, b = c.b;
            _look.MapBytes(ref r, ref g, ref b);
            return new Color32(r, g, b, c.a);
        }

        private static Color Grey(Color c)
        {
            // Uses MonoLook's static Grey rather than the instance look; this path serves lights,
            // cameras and scene-wide colours.
            float r = c.r, g = c.g, b = c.b;
            MonoLook.Grey(ref r, ref g, ref b);
            return new Color(r, g, b, c.a);
        }

        private static bool IsGrey(Color c)
        {
            // Channels equal within 0.0001 count as grey.
            return Math.Abs(c.r - c.g) < 0.0001f && Math.Abs(c.g - c.b) < 0.0001f;
        }

        private static bool Same(Color a, Color b)
        {
            // Colours within 1e-5 on every channel, alpha included, count as equal.
            return Math.Abs(a.r - b.r) < 1e-5f && Math.Abs(a.g - b.g) < 1e-5f
                && Math.Abs(a.b - b.b) < 1e-5f && Math.Abs(a.a - b.a) < 1e-5f;
        }

        private sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq Instance = new RefEq();
            /// <summary>
            /// Identity test and identity hash, ignoring any Equals or GetHashCode override on the
            /// stored objects.
            /// </summary>
            public bool Equals(object a, object b) { return a == b; }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
