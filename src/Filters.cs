using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MonoStages
{
    internal static class Filters
    {
        /// <summary>
        /// The words are matched anywhere in the lowercased name, so any name containing, for
        /// example, "alpha" or "camera" counts as data.
        /// </summary>
        private static readonly string[] DataWords = {
            "bump", "normal", "nrm", "mask", "noise", "flow", "disp", "height", "parallax",
            "occlusion", "metallic", "gloss", "rough", "dissolve", "distort", "cutout",
            "depth", "lightmap", "shadowmask", "blink", "alpha", "grab", "camera"
        };

        public static bool IsDataName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            foreach (string p in DataWords)
                if (n.Contains(p)) return true;
            // The suffix test runs on the lowercased name, so "Rock_N" and "rock_NM" both match.
            return n.EndsWith("_n") || n.EndsWith("_nm");
        }

        /// <summary>
        /// Keeping this non-inlined means the call is compiled only when this method itself runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] TexturePropertyNames(Material m) => m.GetTexturePropertyNames();

        /// <summary>
        /// Unity names a material instance the original name plus the literal text
        /// " (Instance)", and appends one per instantiation:
        ///
        ///     Line Renderer
        ///     Line Renderer (Instance)
        ///     Line Renderer (Instance) (Instance)
        ///
        /// Every trailing " (Instance)" is removed so all of these map to one name.
        /// </summary>
        public static string StripInstance(string name)
        {
            while (name != null && name.EndsWith(" (Instance)"))
                name = name.Substring(0, name.Length - " (Instance)".Length);
            // A null name comes back as an empty string, so callers never get null.
            return name ?? "";
        }
    }
}
