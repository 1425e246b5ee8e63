using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MonoStages
{
    /// <summary>
    /// Makes greyscale copies of textures, cached per source texture and kind of
    /// conversion, and keeps track of which copies the current pass still uses.
    /// </summary>
    internal sealed class TextureGreyer
    {
        /// <summary>How a texture is converted before it is assigned back.</summary>
        public enum Kind
        {
            /// <summary>Pixels mapped through the look.</summary>
            Look = 0,
            /// <summary>Pixels mapped through the look; the result stays CPU-readable and
            /// is never compressed.</summary>
            Readable = 1,
            /// <summary>Greyscale only.</summary>
            Plain = 2,
        }

        private readonly MonoLook _look;
        public int Converted;
        public int Reused;
        public int SkippedCount;
        public double Seconds;
        private readonly Dictionary<long, Texture2D> _cache = new Dictionary<long, Texture2D>();
        private readonly HashSet<int> _outputs = new HashSet<int>();
        /// <summary>For each converted texture, the cache key that produced it. This lets a
        /// conversion be reused as its own source -- which is what makes re-running over an
        /// already-greyscale scene free instead of a second round of work.</summary>
        private readonly Dictionary<int, long> _outputKey = new Dictionary<int, long>();
        /// <summary>For each converted texture, its original.</summary>
        private readonly Dictionary<int, Texture2D> _outputSrc = new Dictionary<int, Texture2D>();
        private readonly HashSet<long> _usedThisPass = new HashSet<long>();
        /// <summary>Textures deliberately left alone, with why. Remembered so they are not
        /// re-examined every pass and so the log can say what was skipped and for what reason.</summary>
        private readonly Dictionary<int, string> _skipped = new Dictionary<int, string>();

        /// <summary>Whether converted textures are block-compressed.</summary>
        public bool Compress = true;
        /// <summary>Compressed formats need dimensions that are multiples of 4, and tiny
        /// textures gain nothing from it, so only large ones are compressed.</summary>
        public int CompressMinSize = 256;

        /// <summary>Largest texture that will be converted.</summary>
        public int MaxSize = 4096;

        public TextureGreyer(MonoLook look)
        {
            _look = look;
        }

        /// <summary>True if this texture is one of OUR conversions.</summary>
        public bool IsOutput(Texture t)
        {
            return t != null && _outputs.Contains(t.GetInstanceID());
        }

        /// <summary>The original texture a conversion was made from. Lets code that can only
        /// read through CPU memory reach the pixels of one of our conversions.</summary>
        public Texture2D SourceOf(Texture t)
        {
            if (t != null && _outputSrc.TryGetValue(t.GetInstanceID(), out Texture2D src))
                return src;
            return null;
        }

        /// <summary>Why a texture was left alone, or null if it was converted.</summary>
        public string SkipReason(Texture2D t)
        {
            if (t != null && _skipped.TryGetValue(t.GetInstanceID(), out string why))
                return why;
            return null;
        }

        public void BeginPass()
        {
            _usedThisPass.Clear();
            // Only the per-pass counters reset; the cache and the skip list carry over between
            // passes.
            Converted = Reused = SkippedCount = 0;
            Seconds = 0;
        }

        public Texture2D Get(Texture2D src, Kind kind)
        {
            if (src == null) return null;
            int id = src.GetInstanceID();

            // Already one of our own conversions -- reuse it rather than converting twice.
            // This is what keeps running the greyscale pass a second time free.
            long vkey;
            // The reuse path counts neither as Reused nor as Converted, but it marks the key that
            // made this texture as used, so PurgeUnused keeps it.
            if (_outputKey.TryGetValue(id, out vkey))
            {
                _usedThisPass.Add(vkey);
                return src;
            }

            // Kind fills the low two bits, so each source has one key per kind: id 5 as Readable
            // gives 5 << 2 | 1 = 21. Negative ids still give distinct keys, because the shifted
            // value's low two bits are always zero.
            long key = ((long)id << 2) | (uint)kind;
            // A cached texture destroyed elsewhere compares equal to null, so it falls through and
            // is converted again under the same key.
            if (_cache.TryGetValue(key, out Texture2D existing) && existing != null)
            {
                _usedThisPass.Add(key);
                Reused++;
                return existing;
            }

            // Skips are recorded per source id, not per key, so a texture skipped for one kind is
            // skipped for every kind until Clear.
            if (_skipped.ContainsKey(id))
            {
                SkippedCount++;
                return null;
            }

            string why = WhySkip(src);
            if (why != null)
            {
                _skipped[id] = why;
                SkippedCount++;
                return null;
            }

            // The finally below adds the time even when Convert throws, so Seconds also covers
            // failed attempts.
            float t0 = Time.realtimeSinceStartup;
            Texture2D converted = null;
            try { converted = Convert(src, kind); }
            catch (Exception ex)
            {   // A texture that cannot be converted must skip rather than stop the pass
                // everything else still needs.
                _skipped[id] = "conversion failed: " + ex.Message;
                SkippedCount++;
                return null;
            }
            finally { Seconds += Time.realtimeSinceStartup - t0; }

            if (converted == null)
            {
                _skipped[id] = "conversion failed";
                SkippedCount++;
                return null;
            }
            _cache[key] = converted;
            _outputs.Add(converted.GetInstanceID());
            _outputKey[converted.GetInstanceID()] = key;
            _outputSrc[converted.GetInstanceID()] = src;
            _usedThisPass.Add(key);
            Converted++;
            return converted;
        }

        /// <summary>
        /// Why a texture must not be converted, or null if converting it is safe.
        /// Empty, oversized, data/HDR-format and data-named textures are skipped.
        /// </summary>
        private string WhySkip(Texture2D t)
        {
            int w = t.width, h = t.height;
            if (w <= 0 || h <= 0) return "empty";
            // Either side over MaxSize is enough: 4096x4097 is skipped.
            if (w > MaxSize || h > MaxSize) return "larger than MaxTextureSize";

            // Formats are matched by enum name; the Half and Float checks also catch any
            // multi-channel HDR format not listed.
            string fmt = t.format.ToString();
            if (fmt == "Alpha8" || fmt == "R8" || fmt == "R16" || fmt == "RHalf" || fmt == "RFloat" ||
                fmt == "RG16" || fmt == "RGHalf" || fmt == "RGFloat" ||
                fmt.StartsWith("BC4") || fmt.StartsWith("BC5") || fmt.StartsWith("BC6H") || fmt.StartsWith("EAC_R") ||
                fmt.Contains("Half") || fmt.Contains("Float"))
                return "data/HDR format " + fmt;

            if (Filters.IsDataName(t.name)) return "looks like a data texture (" + t.name + ")";
            return null;
        }

        private Texture2D Convert(Texture2D src, Kind kind)
        {
            int w = src.width, h = src.height;
            bool mips = src.mipmapCount > 1;
            // Keep mips only when the source had them; they are rebuilt after editing.

            // Draw through a plain RenderTexture and read that back. This works whether or
            // not the source is CPU-readable, and is the standard way to get pixels out of
            // a compressed or formatted texture.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            // The active target is restored in the finally block, so later rendering never draws
            // into the temporary texture, even when the copy fails.
            RenderTexture prev = RenderTexture.active;
            Texture2D result;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                // ReadPixels reads from RenderTexture.active, so rt must be made active first.
                result = new Texture2D(w, h, TextureFormat.RGBA32, mips);
                result.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }

            // This holds only the top mip level; the Apply calls below rebuild the rest from it
            // when mips is true.
            Color32[] px = result.GetPixels32();
            if (kind == Kind.Plain)
            {
                for (int i = 0; i < px.Length; i++)
                    MonoLook.GreyBytes(ref px[i].r, ref px[i].g, ref px[i].b);
            }
            else
            {
                for (int i = 0; i < px.Length; i++)
                    _look.MapBytes(ref px[i].r, ref px[i].g, ref px[i].b);
            }
            result.SetPixels32(px);

            result.name = src.name + " [mono]";
            result.wrapModeU = src.wrapModeU;
            result.wrapModeV = src.wrapModeV;
            result.filterMode = src.filterMode;
            result.anisoLevel = src.anisoLevel;
            result.mipMapBias = src.mipMapBias;
            // This stops Unity's unused-asset unloading from destroying a conversion the cache
            // still holds. PurgeUnused and Clear destroy it instead.
            result.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Readable stays readable: something on the other end is going to GetPixels32 it
            // again, which is the whole point of asking for it. Everything else is freed.
            bool readable = kind == Kind.Readable;
            // The sizes are tested separately: 512x300 is compressed, while 258x512 stays RGBA32
            // because 258 is not a multiple of 4.
            if (!readable && Compress && w >= CompressMinSize && h >= CompressMinSize && w % 4 == 0 && h % 4 == 0)
            {
                // Uploads the pixels and rebuilds the mip chain before compressing.
                result.Apply(mips, false);
                result.Compress(false);              // never CPU-readable after this
                // Passing true frees the CPU copy, since the compressed data is only needed on the
                // GPU.
                result.Apply(false, true);
            }
            else result.Apply(mips, !readable);
            return result;
        }

        /// <summary>Destroy conversions the current pass no longer references, so repeated
        /// runs do not keep adding copies to VRAM.</summary>
        public int PurgeUnused()
        {
            // Keys are gathered first because _cache cannot be changed while it is being
            // enumerated.
            List<long> dead = new List<long>();
            foreach (var kv in _cache)
                if (!_usedThisPass.Contains(kv.Key)) dead.Add(kv.Key);

            foreach (long k in dead)
            {
                Texture2D t = _cache[k];
                _cache.Remove(k);
                if (t != null)
                {
                    int id = t.GetInstanceID();
                    _outputs.Remove(id);
                    _outputKey.Remove(id);
                    _outputSrc.Remove(id);
                    UnityEngine.Object.Destroy(t);
                }
            }
            return dead.Count;
        }

        /// <summary>
        /// This also forgets every skip, so the next pass checks all textures again.
        /// </summary>
        public void Clear()
        {
            foreach (var t in _cache.Values)
                if (t != null) UnityEngine.Object.Destroy(t);
            _cache.Clear();
            _outputs.Clear();
            _outputKey.Clear();
            _outputSrc.Clear();
            _usedThisPass.Clear();
            _skipped.Clear();
        }

        public int CacheCount { get { return _cache.Count; } }
    }
}
