/*
 * Builds a plain-text diagnostic report about a loaded stage and writes it to a file, returning
 * the file's path. Write walks every renderer under the stage root, including inactive ones. For
 * each distinct material it lists the shader, the texture slots and the configured colour
 * properties, and it asks TextureGreyer and Filters whether each texture was converted or why it
 * was left alone. It then tallies shaders and script types and lists lights, the scene's root
 * objects and the global render settings. Path labels objects by their hierarchy, and Safe turns
 * the stage name into a file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MonoStages
{
    internal static class Dump
    {
        /// <summary>
        /// dir must already exist. A later dump for the same stage overwrites the earlier file, and
        /// IO errors are thrown to the caller.
        /// </summary>
        public static string Write(string dir, string stage, GameObject root, TextureGreyer tex, Options opt)
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("MonoStages dump - stage " + stage + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            b.AppendLine("Stage root: " + Path(root.transform) + (root.activeInHierarchy ? " (visible)" : " (hidden)"));
            b.AppendLine();

            // Keyed by instance ID, so a material shared by several renderers is listed once,
            // under the first renderer found using it.
            HashSet<int> done = new HashSet<int>();
            Dictionary<string, int> shaders = new Dictionary<string, int>();
            b.AppendLine("== Materials");
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || !done.Add(m.GetInstanceID())) continue;
                    string shader = m.shader != null ? m.shader.name : "?";
                    // TryGetValue leaves n at 0 for a new shader, so the first sighting stores 1.
                    int n; shaders.TryGetValue(shader, out n); shaders[shader] = n + 1;

                    b.AppendLine(m.name + "   [" + shader + "]   on " + Path(r.transform));
                    string[] props = null;
                    // If the property names cannot be read (exception or null), the configured
                    // fallback slot names are tried instead.
                    try { props = Filters.TexturePropertyNames(m); } catch { }
                    if (props == null) props = opt.FallbackTexProps.ToArray();
                    foreach (string prop in props)
                    {
                        // A slot name the shader lacks may throw here; such slots are skipped just
                        // like empty ones.
                        Texture tx = null; try { tx = m.GetTexture(prop); } catch { }
                        if (tx == null) continue;
                        Texture2D t2 = tx as Texture2D; string what;
                        // Checked in this order: our own mono output, then non-Texture2D textures,
                        // then data slots, then the greyer's reason, with "not processed" when it
                        // gives none.
                        if (tex.IsOutput(tx)) what = "MONO";
                        else if (t2 == null) what = "left alone: " + tx.GetType().Name;
                        else if (Filters.IsDataName(prop) || opt.SkipTexProps.Contains(prop)) what = "left alone: data slot";
                        else what = "left alone: " + (tex.SkipReason(t2) ?? "not processed");
                        b.AppendLine("    tex " + prop + " = " + tx.name + " " + tx.width + "x" + tx.height + (t2 != null ? " " + t2.format : "") + "  -> " + what);
                    }
                    foreach (string cp in opt.ColorProps)
                        if (m.HasProperty(cp)) b.AppendLine("    col " + cp + " = " + m.GetColor(cp));
                }
            }
            b.AppendLine();
            b.AppendLine("== Shaders (material count)");
            foreach (KeyValuePair<string, int> kv in shaders) b.AppendLine("  " + kv.Value + "  " + kv.Key);

            b.AppendLine();
            b.AppendLine("== Stage scripts");
            Dictionary<string, int> comps = new Dictionary<string, int>();
            foreach (MonoBehaviour m in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Unity's overloaded == also treats destroyed components as null, so they are not
                // counted.
                if (m == null) continue;
                string name = m.GetType().FullName; int n; comps.TryGetValue(name, out n); comps[name] = n + 1;
            }
            foreach (KeyValuePair<string, int> kv in comps) b.AppendLine("  " + kv.Value + "  " + kv.Key);

            b.AppendLine();
            b.AppendLine("== Lights");
            // Not limited to the stage root: every active light in the loaded scenes is listed.
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                b.AppendLine("  " + Path(l.transform) + "  " + l.type + "  " + l.color + "  x" + l.intensity);

            b.AppendLine();
            b.AppendLine("== Scene roots (anything coloured outside the stage root would be here)");
            // Only the roots of the scene that holds the stage root.
            foreach (GameObject g in root.scene.GetRootGameObjects())
                b.AppendLine("  " + g.name + "  renderers: " + g.GetComponentsInChildren<Renderer>(true).Length);

            b.AppendLine();
            b.AppendLine("== Environment");
            b.AppendLine("  ambient " + RenderSettings.ambientLight + "  fog " + RenderSettings.fog + " " + RenderSettings.fogColor);
            b.AppendLine("  skybox " + (RenderSettings.skybox != null ? RenderSettings.skybox.name : "none"));

            string path = System.IO.Path.Combine(dir, "MonoStages_dump_" + Safe(stage) + ".txt");
            File.WriteAllText(path, b.ToString());
            return path;
        }

        private static string Path(Transform t)
        {
            List<string> parts = new List<string>();
            // Walks upward from t and keeps at most 12 names. For an object 15 levels deep, the 3
            // outermost ancestors are dropped.
            for (int i = 0; t != null && i < 12; i++, t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts.ToArray());
        }

        private static string Safe(string s)
        {
            StringBuilder sb = new StringBuilder();
            // A null name becomes "stage". Any character that is not a letter, digit or '_'
            // becomes '_', so "ROOM21 2D" gives "ROOM21_2D".
            string v = s ?? "stage";
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            }
            return sb.ToString();
        }
    }
}
