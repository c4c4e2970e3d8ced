/*
 * Gives TextMeshPro font assets without Cyrillic a fallback font that has it. Fix probes each
 * loaded asset once for a Cyrillic letter. If the letter is absent, Fix puts a replacement that
 * Fallback picks from Map at the front of the asset's fallback table. Make builds and caches these
 * replacements from embedded font files that Extract writes to disk, from a system font, or from a
 * Unity font the game has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppTMPro;

namespace CyreTix;

internal static class Fonts
{
    /// <summary>
    /// Instance IDs of assets already handled; Add returns false on a repeat. An ID is removed
    /// again when no fallback could be built, so the next Fix call retries that asset.
    /// </summary>
    private static readonly HashSet<int> Done = new();
    private static readonly Dictionary<string, TMP_FontAsset?> Made = new();

    // имя шрифта в игре -> какой шрифт поставить ему запасным
    private static readonly (string, string)[] Map =
    {
        ("ComicNeue", "file:Pangolin-Regular.ttf"),
        ("Handlee",   "file:Pangolin-Regular.ttf"),
        ("Caveat",    "file:Caveat-Regular.ttf"),
        ("VPPixel",   "file:SweetPixel.ttf"),
        ("OpenSans-Bold",     "OpenSans-Bold"),      // игровые Bold в свой Bold, а не SemiBold
        ("OpenSans-SemiBold", "OpenSans-SemiBold"),
        ("OpenSans-Medium",  "OpenSans-Medium"),
        ("OpenSans-Light", "OpenSans-Light"),
        ("", "OpenSans-SemiBold"),
    };

    public static void Fix()
    {
        foreach (var fa in UnityEngine.Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (fa == null || !Done.Add(fa.GetInstanceID())) continue;
            // Assets built by Make carry this prefix and must not get a fallback themselves.
            if (fa.name.StartsWith("CyreTix_")) continue;
            try
            {
                // у шрифтов со своим запасным из Map в их прежних запасных кириллицу не ищем
                var skip = Array.Exists(Map, e => e.Item1.Length > 0 && !e.Item1.StartsWith("OpenSans")
                    && fa.name.StartsWith(e.Item1, StringComparison.OrdinalIgnoreCase));
                // A font with its own non-OpenSans Map entry, such as "Caveat-Bold" matching
                // "Caveat", is probed without searching its existing fallbacks. Cyrillic found
                // there then does not keep it from getting its matching replacement.
                bool has;
                // tryAddCharacter lets a dynamic asset pull the glyph from its source font. If
                // that throws, the probe is repeated without adding, and a second failure counts
                // as missing.
                try { has = fa.HasCharacter('Ж', searchFallbacks: !skip, tryAddCharacter: true); }
                catch { try { has = fa.HasCharacter('Ж', searchFallbacks: !skip, tryAddCharacter: false); } catch { has = false; } }
                if (has) continue;   // там уже есть русские буквы

                var fb = Fallback(fa.name);
                if (fb == null) { Done.Remove(fa.GetInstanceID()); Main.Log.Warning("Нет запасного шрифта для " + fa.name); continue; }
                fa.fallbackFontAssetTable ??= new Il2CppSystem.Collections.Generic.List<TMP_FontAsset>();
                // Index 0 puts the Cyrillic font ahead of any fallbacks the asset already had.
                fa.fallbackFontAssetTable.Insert(0, fb);
                Main.Log.Msg("Кириллица для " + fa.name + ": " + fb.name);
            }
            catch (Exception ex) { Main.Log.Warning("Шрифт " + fa.name + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Takes the first Map entry whose prefix matches case-insensitively and whose source builds;
    /// the empty prefix matches every name. Example: "OpenSans-Bold SDF" matches "OpenSans-Bold"
    /// and gets Make("OpenSans-Bold"). LiberationSans is the last resort.
    /// </summary>
    private static TMP_FontAsset? Fallback(string gameFont)
    {
        foreach (var (gf, src) in Map)
        {
            if (!gameFont.StartsWith(gf, StringComparison.OrdinalIgnoreCase)) continue;
            var f = Make(src);
            if (f != null) return f;
        }
        return Make("OpenSans-SemiBold") ?? Make("LiberationSans");
    }

    private static TMP_FontAsset? Make(string src)
    {
        // A cached null is returned as well, so a failed file source is not rebuilt.
        if (Made.TryGetValue(src, out var have)) return have;
        TMP_FontAsset? fa = null;

        if (src.StartsWith("file:"))
        {
            var path = Extract(src[5..]);
            if (path != null)
            {
                try
                {
                    // атлас 1024, размер 90
                    fa = TMP_FontAsset.CreateFontAsset(path, 0, 90, 9, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
                                                       1024, 1024, Il2CppTMPro.AtlasPopulationMode.Dynamic, true);
                    // Pre-fills the dynamic atlas with the Russian alphabet in both cases.
                    fa?.TryAddCharacters("АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя", false);
                }
                catch (Exception ex) { Main.Log.Warning("Шрифт " + src + " не создался: " + ex.Message); }
            }
        }
        else if (src.StartsWith("pixel:"))
        {
            // пиксельный шрифт: сначала файл из папки шрифтов Windows, иначе Tahoma из системы
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), src[6..]);
            try
            {
                if (File.Exists(path))
                    fa = TMP_FontAsset.CreateFontAsset(path, 0, 12, 1, UnityEngine.TextCore.LowLevel.GlyphRenderMode.RASTER_HINTED,
                                                       256, 256, Il2CppTMPro.AtlasPopulationMode.Dynamic, true);
            }
            catch (Exception ex) { Main.Log.Warning("Пиксельный шрифт из файла не создался: " + ex.Message); }

            if (fa == null)
            {
                try
                {
                    var os = UnityEngine.Font.CreateDynamicFontFromOSFont(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(new[] { "Tahoma" }), 12);
                    if (os != null)
                        fa = TMP_FontAsset.CreateFontAsset(os, 12, 1, UnityEngine.TextCore.LowLevel.GlyphRenderMode.RASTER_HINTED,
                                                           256, 256, Il2CppTMPro.AtlasPopulationMode.Dynamic, true);
                }
                catch (Exception ex) { Main.Log.Warning("Пиксельный шрифт из Windows не создался: " + ex.Message); }
            }

            // точечная фильтрация вместо билинейной для всех атласов шрифта
            try
            {
                var atlases = fa?.atlasTextures; if (atlases != null)
                    foreach (var t in atlases) if (t != null) t.filterMode = UnityEngine.FilterMode.Point;
                if (fa != null && fa.atlasTexture != null) fa.atlasTexture.filterMode = UnityEngine.FilterMode.Point;
            }
            catch { }
        }
        else
        {
            // Any other source names a Unity Font the game has already loaded; the first exact
            // match is converted with default settings.
            foreach (var f in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Font>())
                if (f.name == src) { fa = TMP_FontAsset.CreateFontAsset(f); break; }
        }

        if (fa != null)
        {
            // Example: "file:Caveat-Regular.ttf" becomes "CyreTix_Caveat-Regular.ttf", which
            // carries the prefix that Fix skips.
            fa.name = "CyreTix_" + src.Replace("file:", "").Replace("pixel:", "");
            UnityEngine.Object.DontDestroyOnLoad(fa);
            // иначе Resources.UnloadUnusedAssets выгрузит созданный шрифт
            fa.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            Done.Add(fa.GetInstanceID());
        }
        // шрифт игры мог ещё не загрузиться: его отсутствие не запоминаем
        if (fa != null || src.Contains(':')) Made[src] = fa;
        return fa;
    }

    /// <summary>
    /// Copies the embedded resource "font." plus the file name into a fonts folder under Main.Dir
    /// and returns its path. Returns null when there is no such resource.
    /// </summary>
    private static string? Extract(string file)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("font." + file);
        if (s is null) return null;
        var path = Path.Combine(Main.Dir, "fonts", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Rewrites the file only when it is missing or its length differs from the resource.
        if (!File.Exists(path) || new FileInfo(path).Length != s.Length)
        {
            using var f = File.Create(path);
            s.CopyTo(f);
        }
        return path;
    }
}
