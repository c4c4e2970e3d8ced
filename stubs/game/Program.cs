// Подмена игры Schedule I: грузит мод через подмену MelonLoader, строит сцену из файла (объект в строке),
// включает объекты, загружает сцену, задаёт тексты, гоняет 60 секунд кадров и печатает, что стало с каждым
using System.Globalization;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var mod = Core.Load(args[0]);
var shown = new List<(string line, Func<string> state)>();
var enable = new List<MaskableGraphic>();
var later = new List<Action>();

foreach (var line in File.ReadAllLines(args[1]))
{
    var sp = line.IndexOf(' ');
    if (sp < 0 || line.StartsWith('#')) continue;
    var (kind, v) = (line[..sp], line[(sp + 1)..]);
    Func<string> state;
    switch (kind)
    {
        case "text" or "settext" or "scene" or "world" or "hidden":
            TMP_Text t = kind == "world" ? new TextMeshPro() : new TextMeshProUGUI();
            // рамка под английский текст
            t.rectTransform.rect = new Rect(0, 0, t.GetPreferredValues(v).x, t.fontSize);
            if (kind == "text") later.Add(() => t.text = v);
            else if (kind == "settext") later.Add(() => t.SetText(v, true));
            else t.m_text = v;
            if (kind is "scene" or "world") enable.Add(t);
            state = () => Show(t);
            break;
        case "legacy":
            var u = new Text();
            later.Add(() => u.text = v);
            state = () => u.text;
            break;
        case "dialogue":
            var d = new DialogueCanvas();
            later.Add(() => d.RolloutDialogue(v));
            state = () => Show(d.dialogueText);
            break;
        case "font":
            // имя|символы сверх латиницы
            var p = v.Split('|');
            var f = new TMP_FontAsset { name = p[0] };
            f.TryAddCharacters(string.Concat(Enumerable.Range(32, 95).Select(c => (char)c)) + p.ElementAtOrDefault(1), false);
            state = () => string.Join(", ", f.fallbackFontAssetTable?.Select(x => x.name) ?? []);
            break;
        case "unityfont":
            later.Add(() => new Font { name = v });   // шрифт игры грузится после сцены
            state = () => "";
            break;
        case "image" or "material":
            // имя ШxВ rrggbb
            var q = v.Split(' ');
            var size = q[^2].Split('x').Select(int.Parse).ToArray();
            var c = Convert.ToInt32(q[^1], 16);
            var tex = new Texture2D(size[0], size[1], TextureFormat.RGBA32, true) { name = string.Join(' ', q[..^2]), streamingMipmaps = kind == "material" };
            tex.SetPixels(Enumerable.Repeat(new Color((c >> 16) / 255f, (c >> 8 & 255) / 255f, (c & 255) / 255f), size[0] * size[1]).ToArray());
            if (kind == "image")
            {
                var img = new Image { sprite = new Sprite { texture = tex } };
                enable.Add(img);
                state = () => Pic(img.sprite!.texture);
            }
            else
            {
                var m = new Material();
                m.SetTexture(0, tex);
                state = () => Pic((Texture2D)m.GetTexture(0)!);
            }
            break;
        default: continue;
    }
    shown.Add((line, state));
}

foreach (var g in enable) g.OnEnable();
mod.OnSceneWasLoaded(1, Path.GetFileNameWithoutExtension(args[1]));
foreach (var a in later) a();
// The step is a fixed 0.02 s with no rendering, so 3000 frames advance unscaledTime by about 60
// seconds, unlike the game, whose frame time varies.
for (int i = 0; i < 3000; i++) Core.Frame(mod, 0.02f);

foreach (var (line, state) in shown) Console.WriteLine($"{line} => {state()}");

static string Show(TMP_Text t) => $"{t.text} | {t.fontSize} | {t.maxVisibleCharacters}";

static string Pic(Texture2D t)
{
    var px = t.GetPixels();
    var s = px.Aggregate(new Color(0, 0, 0, 0), (a, b) => a + b) / px.Length;
    return $"{t.width}x{t.height} {(int)MathF.Round(s.r * 255):x2}{(int)MathF.Round(s.g * 255):x2}{(int)MathF.Round(s.b * 255):x2}";
}
