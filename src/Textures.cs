/*
 * Replaces game textures at runtime with PNG images embedded as manifest resources, matching them
 * by texture name, exact size and, optionally, average color. Load indexes the resources once.
 * Apply starts Sweep as a coroutine, which passes every loaded Texture2D to ApplyOne in chunks and
 * then walks all materials. ApplyOne overwrites a texture in place when it can. Otherwise it
 * builds a new texture and records it in Swaps, and SwapIn later puts that texture into material
 * slots. Done, Seen and MatSeen keep each texture or material instance from being examined twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace CyreTix
{
    // Русские картинки поверх английских (логотипов, каталогов, UI-изображений).
    // tex/: <имя>__<шир>x<выс>[__s<rrggbb>].png
    internal static class Textures
    {
        /// <summary>
        /// Upper bound on the summed absolute R, G and B differences on a 0–255 scale, so 40
        /// allows, for example, 15+15+10.
        /// </summary>
        private const float MaxColorDist = 40f;
        public static int Count;
        // ByName: имя -> варианты (ш, в, ресурс); Sig: ресурс -> rrggbb
        private static readonly Dictionary<string, List<(int w, int h, string res)>> ByName = new Dictionary<string, List<(int w, int h, string res)>>(StringComparer.Ordinal);
        /// <summary>
        /// Instance ids that are finished: replaced, rejected by color, failed, or created here as
        /// substitutes.
        /// </summary>
        private static readonly HashSet<int> Done = new HashSet<int>();
        private static readonly Dictionary<string, int> Sig = new Dictionary<string, int>();
        /// <summary>
        /// Instance ids whose name or size matched no variant.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();
        public static bool Enabled = true;
        // оригинал (id) -> подменная текстура, которую вставляем в материалы
        private static readonly Dictionary<int, Texture2D> Swaps = new Dictionary<int, Texture2D>();
        private static readonly HashSet<int> MatSeen = new HashSet<int>();
        /// <summary>
        /// If busy stays set for 60 seconds, Apply starts another sweep regardless.
        /// </summary>
        private static bool busy;
        private static float busySince;
        /// <summary>
        /// Set when a new swap is added, so the next sweep clears MatSeen and visits materials that
        /// were already handled.
        /// </summary>
        private static bool MatRescan;
        private const int CHUNK = 200;

        public static void Load()
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var rn in asm.GetManifestResourceNames())
            {
                if (!rn.StartsWith("tex.") || !rn.EndsWith(".png")) continue;
                // Strips "tex." and ".png", which are 4 characters each. For
                // "tex.logo__256x128__sff8800.png" the key is "logo__256x128__sff8800", the
                // signature is "ff8800", the size is 256x128 and the name is "logo".
                string key = rn.Substring(4, rn.Length - 8);
                string sigHex = null;
                var m = Regex.Match(key, "__s([0-9A-Fa-f]{6})$");
                if (m.Success) { sigHex = m.Groups[1].Value; key = key.Substring(0, m.Index); }
                // LastIndexOf is used, so the name part may itself contain "__".
                int i = key.LastIndexOf("__", StringComparison.Ordinal);
                if (i < 0) continue;
                var p = key.Substring(i + 2).Split('x');
                if (p.Length != 2 || !int.TryParse(p[0], out int w) || !int.TryParse(p[1], out int h)) continue;
                string nm = key.Substring(0, i);
                if (!ByName.TryGetValue(nm, out var lst)) ByName[nm] = lst = new List<(int, int, string)>();
                lst.Add((w, h, rn));
                if (sigHex != null) Sig[rn] = Convert.ToInt32(sigHex, 16);
                Count++;
            }
        }

        /// <summary>
        /// Runs Apply three times: at once, after 3 seconds and after 10 seconds. A call is skipped
        /// while an earlier sweep is still marked busy.
        /// </summary>
        public static IEnumerator AfterScene() { Apply(); yield return new WaitForSeconds(3f); Apply(); yield return new WaitForSeconds(7f); Apply(); }

        public static void Apply()
        {
            if (!Enabled || Count == 0) return;
            if (busy && Time.unscaledTime - busySince < 60f) return;
            busy = true; busySince = Time.unscaledTime;
            MelonCoroutines.Start(Sweep());
        }

        private static IEnumerator Sweep()
        {
            int t = 0;
            Il2CppArrayBase<Texture2D> texs = null;
            // An exception here leaves texs null, and the whole texture phase is skipped.
            try { texs = Resources.FindObjectsOfTypeAll<Texture2D>(); } catch { }
            if (texs != null)
                for (int i = 0; i < texs.Length; i++)
                {
                    try { if (ApplyOne(texs[i])) t++; } catch { }
                    // Yields one frame after every 200th object, at i = 199, 399, and so on.
                    if (i % CHUNK == CHUNK - 1) yield return null;
                }
            if (t > 0) Main.Log.Msg($"Картинок заменено: {t}");
            // вторая фаза: подмена текстур в материалах
            if (Swaps.Count > 0)
            {
                if (MatRescan) { MatSeen.Clear(); MatRescan = false; }
                Il2CppArrayBase<Material> mats = null;
                try { mats = Resources.FindObjectsOfTypeAll<Material>(); } catch { }
                if (mats != null)
                    for (int i = 0; i < mats.Length; i++)
                    {
                        try { SwapIn(mats[i]); } catch { }
                        if (i % CHUNK == CHUNK - 1) yield return null;
                    }
            }
            busy = false;
        }

        private static void SwapIn(Material m)
        {
            // Add returns false for a material already visited, so each material is rewritten at
            // most once until MatRescan clears the set.
            if (m == null || !MatSeen.Add(m.GetInstanceID())) return;
            var names = m.GetTexturePropertyNameIDs();
            for (int j = 0; j < names.Length; j++)
            {
                var old = m.GetTexture(names[j]);
                // Any slot whose current texture has a substitute in Swaps is pointed at that
                // substitute.
                if (old != null && Swaps.TryGetValue(old.GetInstanceID(), out var sub)) m.SetTexture(names[j], sub);
            }
        }

        public static bool ApplyOne(Texture2D t)
        {
            if (!Enabled || Count == 0 || t == null) return false;
            int id = t.GetInstanceID();
            if (Done.Contains(id) || Seen.Contains(id)) return false;
            if (!ByName.TryGetValue(t.name, out var list)) { Seen.Add(id); return false; }   // неизвестное имя
            bool sizeFits = false;
            // A name alone is not enough; some variant must have exactly the same width and
            // height.
            foreach (var it in list) if (it.w == t.width && it.h == t.height) { sizeFits = true; break; }
            if (!sizeFits) { Seen.Add(id); return false; }                                    // размер не совпал ни с одним вариантом
            string file = ByColor(t, list, out float bd);
            // A color rejection goes into Done rather than Seen, so the texture is never measured
            // again.
            if (file == null || bd > MaxColorDist) { Done.Add(id); return false; }
            try
            {
                using var st = Assembly.GetExecutingAssembly().GetManifestResourceStream(file);
                var buf = new byte[st.Length]; st.Read(buf, 0, buf.Length);
                Done.Add(id);
                // текстуру со streamingMipmaps не перезаписываем на месте — грузим в новую Texture2D
                bool sm = false; try { sm = t.streamingMipmaps; } catch { }
                bool rd = false; try { rd = t.isReadable; } catch { }
                // Passing !rd as markNonReadable keeps the texture as readable as it was. Success
                // means the replacement is done in place and no Swaps entry is needed.
                if (!sm && ImageConversion.LoadImage(t, new Il2CppStructArray<byte>(buf), !rd)) return true;
                // Reached for textures with streaming mipmaps or when the in-place load failed.
                var sub = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                Done.Add(sub.GetInstanceID());   // своя текстура: скан её не трогает
                if (!ImageConversion.LoadImage(sub, new Il2CppStructArray<byte>(buf), true)) return false;
                sub.name = t.name; sub.filterMode = t.filterMode; sub.wrapMode = t.wrapMode; sub.anisoLevel = t.anisoLevel;
                // Keeps the substitute alive across scene loads so its Swaps entry stays valid.
                UnityEngine.Object.DontDestroyOnLoad(sub);
                Swaps[id] = sub;
                MatRescan = true;
                return true;
            }
            catch (Exception e) { Main.Log.Warning($"Картинка {t.name}: {e.Message}"); Done.Add(id); return false; }
        }

        /// <summary>Вариант того же размера, сигнатура которого ближе всего к среднему цвету t.</summary>
        private static string ByColor(Texture2D t, List<(int w, int h, string res)> list, out float bd)
        {
            // The active render texture is saved here and restored after ReadPixels.
            var rt0 = RenderTexture.active;
            // Bilinear filtering makes each halving blit average neighboring pixels. The original
            // mode is restored afterwards.
            var fm = t.filterMode; t.filterMode = FilterMode.Bilinear;
            Texture src = t;
            RenderTexture prev = null;
            // уменьшаем вдвое, пока большая сторона больше 64
            int s = Math.Max(t.width, t.height);
            int sw = t.width, sh = t.height;
            // For 512x256 this yields 256x128, then 128x64, then 64x32, and stops once the larger
            // side is 64.
            while (s > 64)
            {
                sw = Math.Max(1, sw / 2); sh = Math.Max(1, sh / 2);
                var nt = RenderTexture.GetTemporary(sw, sh, 0, RenderTextureFormat.ARGB32);
                nt.filterMode = FilterMode.Bilinear;
                Graphics.Blit(src, nt);
                // Only the latest temporary is kept; the one it was blitted from is released.
                if (prev != null) RenderTexture.ReleaseTemporary(prev);
                prev = nt; src = nt;
                s = Math.Max(sw, sh);
            }
            t.filterMode = fm;
            // A texture already at most 64 on its larger side gets a single full-size copy.
            if (prev == null) { prev = RenderTexture.GetTemporary(sw, sh, 0, RenderTextureFormat.ARGB32); Graphics.Blit(t, prev); }
            RenderTexture.active = prev;
            var c = new Texture2D(sw, sh, TextureFormat.RGBA32, false);
            // ReadPixels reads from RenderTexture.active, which is why prev is made active first.
            c.ReadPixels(new Rect(0, 0, sw, sh), 0, 0);
            RenderTexture.active = rt0;
            RenderTexture.ReleaseTemporary(prev);
            float r = 0, g = 0, b = 0, a = 0;
            var pp = c.GetPixels();
            // Averages color in linear space, weighting each pixel by its alpha.
            foreach (var px in pp) { r += Mathf.GammaToLinearSpace(px.r) * px.a; g += Mathf.GammaToLinearSpace(px.g) * px.a; b += Mathf.GammaToLinearSpace(px.b) * px.a; a += px.a; }
            // When the summed alpha is below 0.5, every pixel counts equally and the divisor
            // becomes the pixel count.
            if (a < 0.5f)
            {   // почти прозрачная: среднее без весов по альфе
                r = g = b = 0f; a = pp.Length;
                foreach (var px in pp) { r += Mathf.GammaToLinearSpace(px.r); g += Mathf.GammaToLinearSpace(px.g); b += Mathf.GammaToLinearSpace(px.b); }
            }
            UnityEngine.Object.Destroy(c);
            // Converts the averages back to gamma space on a 0–255 scale to compare them with
            // signatures.
            r = Mathf.LinearToGammaSpace(r / a) * 255f; g = Mathf.LinearToGammaSpace(g / a) * 255f; b = Mathf.LinearToGammaSpace(b / a) * 255f;
            string bf = null; float bb = float.MaxValue;
            foreach (var v in list)
            {
                if (v.w != t.width || v.h != t.height) continue;
                // без сигнатуры вариант подходит при любом цвете
                float dd = !Sig.TryGetValue(v.res, out int c2) ? 0f : Math.Abs(((c2 >> 16) & 255) - r) + Math.Abs(((c2 >> 8) & 255) - g) + Math.Abs((c2 & 255) - b);
                // The comparison is strict, so on a tie the earlier variant in the list wins.
                if (dd < bb) { bb = dd; bf = v.res; }
            }
            bd = bb;
            return bf;
        }
    }
}
