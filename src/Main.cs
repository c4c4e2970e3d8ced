/*
 * Mod entry point. On initialization it sets the shared log and data folder, reads two
 * preferences, loads translations and textures, and installs the patches resolved at run time.
 * After each scene load, and every five seconds during updates, Fonts.Fix runs again, while
 * textures are reapplied on a slower timer.
 */
using System;
using System.IO;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppTMPro;
using UnityEngine.UI;
using UnityEngine;

[assembly: MelonInfo(typeof(CyreTix.Main), "Schedule I: Русификатор", CyreTix.Main.Version, "ByMarta")]
[assembly: MelonGame]

namespace CyreTix;

// Перевод Schedule I на русский
public class Main : MelonMod
{
    public const string Version = "0.2.0";
    /// <summary>
    /// Log and Dir stay null until OnInitializeMelon assigns them, and the other classes read both.
    /// </summary>
    internal static MelonLogger.Instance Log = null!;
    internal static string Dir = null!;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Dir = Path.Combine(MelonEnvironment.UserDataDirectory, "TorriBex");
        Directory.CreateDirectory(Dir);

        var cat = MelonPreferences.CreateCategory("TorriBex");
        var logMisses = cat.CreateEntry("LogUntranslated", false,
            description: "Записывать непереведённые строки в UserData/TorriBex/untranslated.txt");
        var doTex = cat.CreateEntry("TranslateTextures", true,
            description: "Подменять картинки с надписями на русские (читается при запуске игры)");
        Translator.LogMisses = logMisses.Value;

        Translator.Load(Dir);
        Textures.Enabled = doTex.Value;
        Textures.Load();
        ImgPatches.Install(HarmonyInstance);

        Log.Msg($"Перевод загружен: {Translator.ExactCount} строк, {Translator.TemplateCount} шаблонов, {Textures.Count} картинок. Версия {Version}");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // кириллица подкладывается всем TMP-шрифтам, и тем что создались при запуске игры
        Fonts.Fix();
        Patches.RetranslateAll();
        MelonCoroutines.Start(Textures.AfterScene());
    }

    /// <summary>
    /// Starts at zero, so the first update runs Fonts.Fix at once.
    /// </summary>
    private float nextFontCheck;

    // шрифты и картинки появляются и после загрузки сцены; редкая проверка подхватывает новые
    private float nextTexCheck = 30f;

    public override void OnUpdate()
    {
        // Unscaled time keeps the checks running even when the game's time scale is zero.
        if (Time.unscaledTime < nextFontCheck) return;
        nextFontCheck = Time.unscaledTime + 5f;
        Fonts.Fix();
        // Nested behind the five-second gate. Textures are therefore first reapplied on the first
        // tick at or after 30 seconds, then at least 15 seconds apart.
        if (Time.unscaledTime >= nextTexCheck) { nextTexCheck = Time.unscaledTime + 15f; Textures.Apply(); }
    }
}
