/*
 * Starts the game stub as its own dotnet process in a new temp directory that holds
 * UserData/MelonPreferences.cfg and the scene, then checks the console lines it prints. The shared
 * scene runs once, when the first test reads Scene.Value, and its log serves all of those tests.
 * Preferences launches a second run with a config. TranslatorRules calls Translator inside the
 * test process.
 */
using System.Diagnostics;
using CyreTix;
using Xunit;

namespace Tests;

// мод грузит подмена игры, как MelonLoader; вывод: лог мода, затем "строка сцены => что на ней в конце"
public class ModTests
{
    private static readonly Lazy<(string log, string dir)> Scene = new(() => Run("""
        text Continue
        settext Day 5
        legacy Settings
        text Back to menu
        scene New Game
        world Open
        hidden Quit
        dialogue Hey, what do you need?
        font ComicNeue-Regular SDF
        font Roboto SDF
        font Arial Cyrillic SDF|АБВЖ
        unityfont OpenSans-SemiBold
        image Logo 256x128 ff8800
        material Logo 256x128 f08808
        image Logo 256x128 2040ff
        image Sign 64x32 2040ff
        """));

    private static (string log, string dir) Run(string scene, string cfg = "")
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "UserData"));
        File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), cfg);
        File.WriteAllText(Path.Combine(dir, "test.scene"), scene);
        var bin = AppContext.BaseDirectory;
        // Both DLLs are looked for beside the test assembly. The relative scene path and the
        // stub's UserData directory are both resolved against WorkingDirectory.
        using var p = Process.Start(new ProcessStartInfo("dotnet", [bin + "Game.dll", bin + "CyreTix.dll", "test.scene"])
            { WorkingDirectory = dir, RedirectStandardOutput = true })!;
        var log = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (log, dir);
    }

    [Fact]
    public void Start() =>
        Assert.Contains("[Schedule_I:_Русификатор] Перевод загружен: 6 строк, 2 шаблонов, 2 картинок. Версия 0.2.0", Scene.Value.log);

    [Fact]
    public void TextsSetAtRunTime()
    {
        var log = Scene.Value.log;
        Assert.Contains("text Continue => Продолжить | 28.8 | 99999", log);   // длиннее: шрифт меньше
        Assert.Contains("settext Day 5 => День 5 | 36 |", log);
        Assert.Contains("legacy Settings => Настройки", log);
        // This text has no entry, so it stays English at the default size.
        Assert.Contains("text Back to menu => Back to menu | 36 |", log);
    }

    [Fact]
    public void TextsOfTheScene()
    {
        var log = Scene.Value.log;
        Assert.Contains("scene New Game => Новая игра | 36 |", log);       // переносится по словам: не ужимается
        // The stub measures width as length × size / 2, so the 4-letter "Open" gives 72. At 72 × 2
        // / 7 ≈ 20.57, the 7-letter "Открыто" fits the same width.
        Assert.Contains("world Open => Открыто | 20.57", log);             // в мире: по ширине оригинала
        Assert.Contains("hidden Quit => Выход | 28.8 |", log);
        Assert.Contains("Надписей в сцене переведено: 1", log);
    }

    [Fact]
    public void DialogueIsTypedOutWhole() =>
        Assert.Contains("dialogue Hey, what do you need? => Привет, что тебе нужно? | 36 | 23", Scene.Value.log);

    [Fact]
    public void CyrillicFallbackFonts()
    {
        var log = Scene.Value.log;
        Assert.Contains("font ComicNeue-Regular SDF => CyreTix_Pangolin-Regular.ttf\n", log);
        Assert.Contains("font Roboto SDF => CyreTix_OpenSans-SemiBold\n", log);
        // Each check ends in a newline, so the fallback list must be exactly that; an empty list
        // means no fallback was added.
        Assert.Contains("font Arial Cyrillic SDF|АБВЖ => \n", log);
        Assert.Contains("Кириллица для Roboto SDF: CyreTix_OpenSans-SemiBold", log);   // шрифт игры загрузился позже
    }

    [Fact]
    public void PicturesNearTheSignature()
    {
        var log = Scene.Value.log;
        Assert.Contains("image Logo 256x128 ff8800 => 256x128 ffffff", log);    // на месте
        Assert.Contains("material Logo 256x128 f08808 => 256x128 ffffff", log); // новая текстура в материале
        Assert.Contains("image Logo 256x128 2040ff => 256x128 2040ff", log);    // цвет далеко от сигнатуры
        Assert.Contains("image Sign 64x32 2040ff => 64x32 ffffff", log);        // без сигнатуры: при любом цвете
        Assert.Contains("Картинок заменено: 1", log);
    }

    [Fact]
    public void Preferences()
    {
        var (log, dir) = Run("scene Back to menu\nscene New Game\nimage Logo 256x128 ff8800\n",
            "[TorriBex]\nLogUntranslated = true\nTranslateTextures = false\n");
        // The category name decides the folder. "New Game" is translated, so only "Back to menu"
        // is logged.
        Assert.Equal("Back to menu\n", File.ReadAllText(Path.Combine(dir, "UserData", "TorriBex", "untranslated.txt")));
        Assert.Contains("image Logo 256x128 ff8800 => 256x128 ff8800", log);
    }

    [Fact]
    public void TranslatorRules()
    {
        Translator.Load(Directory.CreateTempSubdirectory().FullName);
        Assert.Equal("Продолжить", Translator.Get("Continue"));
        Assert.Equal("Получено: Cocaine ×2", Translator.Get("Received 2x Cocaine"));
        var miss = new string("Continue?");
        // This is a fresh instance, so Assert.Same checks that Get hands back the argument itself
        // rather than an equal string.
        Assert.Same(miss, Translator.Get(miss));
        Assert.Null(Translator.Get(null!));
    }
}
