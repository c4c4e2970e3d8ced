/*
 * Translates strings to Russian from the embedded ru.json. Load puts keys without {N} in an exact
 * table and turns the others into anchored regexes with one lazy named group per placeholder. Get
 * tries the exact table, then each template in file order, and otherwise hands back its argument.
 * Load must run first.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyreTix;

// словарь ru.json: точные строки и шаблоны с {0}, {1}...
internal static class Translator
{
    public static bool LogMisses;
    private static readonly Dictionary<string, string> Exact = new();
    private static readonly List<(Regex en, string ru)> Templates = new();
    private static readonly HashSet<string> Missed = new();
    private static string? missFile;

    public static int ExactCount => Exact.Count;
    public static int TemplateCount => Templates.Count;

    public static void Load(string dir)
    {
        missFile = Path.Combine(dir, "untranslated.txt");
        if (File.Exists(missFile)) Missed.UnionWith(File.ReadAllLines(missFile));
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ru.json")!;
        foreach (var (en, ru) in JsonSerializer.Deserialize<Dictionary<string, string>>(s)!)
        {
            // {N} в шаблоне ловит любой кусок строки
            var esc = Regex.Escape(en);
            // Escape gives \{0} for {0}. So the key "Received {0}x {1}" gets groups p0 and p1, and
            // "Received 2x Cocaine" then captures "2" and "Cocaine".
            var re = Regex.Replace(esc, @"\\\{(\d+)}", "(?<p$1>.*?)");
            if (re == esc) Exact[en] = ru;
            else Templates.Add((new Regex("^" + re + "$", RegexOptions.Singleline), ru));
        }
    }

    // без перевода возвращает ту же самую строку: Patches сравнивают через ReferenceEquals
    public static string Get(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        if (Exact.TryGetValue(s, out var ru)) return ru;
        foreach (var (en, tr) in Templates)
        {
            var m = en.Match(s);
            if (m.Success) return Regex.Replace(tr, @"\{(\d+)}", x => m.Groups["p" + x.Groups[1].Value].Value);
        }
        // Missed is seeded from the file, so each string is appended only once across runs.
        if (LogMisses && missFile != null && Regex.IsMatch(s, "[A-Za-z]") && Missed.Add(s))
            File.AppendAllText(missFile, s + "\n");
        return s;
    }
}
