/*
 * Translates text as the game sets it: Harmony prefixes replace strings with Translator.Get
 * results on TextMeshPro and legacy UI text. When a translation is longer, Remember stores a
 * per-object length ratio, which TmpVisible applies to maxVisibleCharacters. Fit then shrinks the
 * font so the line keeps its original width. OnEnable prefixes and RetranslateAll catch text
 * already stored in objects that never passed a setter.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppTMPro;
using UnityEngine.UI;
using UnityEngine;

namespace CyreTix;

[HarmonyPatch]
internal static class Patches
{
    [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter)]
    [HarmonyPrefix]
    private static void TmpText(TMP_Text __instance, ref string value)
    {
        var was = value;
        value = Translator.Get(value);
        Remember(__instance, was, value);
        // Fit runs only when Get returned a different string object from the one it was given.
        if (!ReferenceEquals(was, value)) Fit(__instance, was, value);
    }

    [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.SetText), new[] { typeof(string), typeof(bool) })]
    [HarmonyPrefix]
    private static void TmpSetText(TMP_Text __instance, ref string? sourceText)
    {
        var was = sourceText;
        sourceText = Translator.Get(sourceText!);
        Remember(__instance, was, sourceText);
    }

    // если перевод длиннее оригинала, счётчик видимых символов (эффект печати)
    // растягивается в той же пропорции, чтобы текст допечатывался целиком
    private static readonly Dictionary<int, float> Longer = new();
    /// <summary>
    /// Font size first seen for each object. Fit always scales from it, so translating one label
    /// again and again does not shrink it step by step.
    /// </summary>
    private static readonly Dictionary<int, float> BaseSize = new();

    /// <summary>
    /// Example: "Buy" to "Купить" stores 6/3 = 2. A translation that is not longer removes the
    /// object's ratio, and the Count check skips that lookup when nothing is stored.
    /// </summary>
    private static void Remember(TMP_Text t, string? en, string? ru)
    {
        try
        {
            if (t == null) return;
            var id = t.GetInstanceID();
            if (!ReferenceEquals(en, ru) && en != null && ru != null && en.Length > 0 && ru.Length > en.Length)
                Longer[id] = (float)ru.Length / en.Length;
            else if (Longer.Count > 0) Longer.Remove(id);
        }
        catch { }
    }

    [HarmonyPatch(typeof(TMP_Text), "maxVisibleCharacters", MethodType.Setter)]
    [HarmonyPrefix]
    private static void TmpVisible(TMP_Text __instance, ref int value)
    {
        // Nonpositive and very large values are left alone. Example: with ratio 1.5, a reveal
        // count of 3 becomes ceil(4.5) = 5, so the longer text still finishes typing.
        if (Longer.Count == 0 || value <= 0 || value >= 99999) return;
        try { if (Longer.TryGetValue(__instance.GetInstanceID(), out var k)) value = (int)Math.Ceiling(value * k); }
        catch { }
    }

    // перевод длиннее оригинала: уменьшаем шрифт, чтобы надпись влезла по ширине
    internal static void Fit(TMP_Text t, string en, string ru)
    {
        try
        {
            if (t == null || en == null || ru == null || t.enableAutoSizing) return;
            // многострочный или переносимый по словам текст интерфейса не трогаем,
            // надписи TextMeshPro в мире подгоняем всегда
            var mesh = t.TryCast<TextMeshPro>() != null;
            if (!mesh && (ru.IndexOf('\n') >= 0
                          || t.enableWordWrapping && ru.Trim().IndexOf(' ') >= 0)) return;

            var id = t.GetInstanceID();
            if (!BaseSize.TryGetValue(id, out var baseSize)) BaseSize[id] = baseSize = t.fontSize;
            t.fontSize = baseSize;
            // World text is scaled by English width over Russian width once the translation is
            // more than 2% wider. English 80 and Russian 120 give two thirds of the base size,
            // with no lower bound.
            var ruWidth = t.GetPreferredValues(ru).x;
            // у TextMeshPro сравниваем с шириной оригинала, в интерфейсе — ещё и с шириной рамки
            if (mesh) { var enWidth = t.GetPreferredValues(en).x; if (enWidth > 0 && ruWidth > enWidth * 1.02f) t.fontSize = baseSize * enWidth / ruWidth; }
            else
            {
                // Interface text may fill the larger of its rect width and the English width, and
                // never drops below 60% of the base size. Example: base 30, room 100 and Russian
                // 150 give 20; Russian 300 would give 10, which is clamped to 18.
                var width = t.rectTransform.rect.width;
                var room = Math.Max(width, t.GetPreferredValues(en).x);
                if (width > 1 && ruWidth > room * 1.02f)
                    t.fontSize = Math.Max(baseSize * 0.6f, baseSize * room / ruWidth);
            }
        }
        catch { }
    }

    // то же для старого UI.Text
    [HarmonyPatch(typeof(Text), nameof(Text.text), MethodType.Setter)]
    [HarmonyPrefix]
    private static void UiText(ref string? value) => value = Translator.Get(value!);

    // текст, заданный прямо в префабе, переводится при включении объекта
    [HarmonyPatch(typeof(TextMeshProUGUI), "OnEnable")]
    [HarmonyPrefix]
    private static void UguiEnable(TextMeshProUGUI __instance) => Fix(__instance);

    // у TextMeshPro в мире свой OnEnable
    [HarmonyPatch(typeof(TextMeshPro), "OnEnable")]
    [HarmonyPrefix]
    private static void TmpEnable(TextMeshPro __instance) => Fix(__instance);

    /// <summary>
    /// Reads the stored m_text directly, because text set in a prefab never went through a setter.
    /// Assigning text re-enters the TmpText prefix with the already translated string, so Remember
    /// and Fit are called afterwards with the English original.
    /// </summary>
    private static void Fix(TMP_Text t)
    {
        try
        {
            var cur = t.m_text;
            var ru = Translator.Get(cur);
            if (!ReferenceEquals(ru, cur) && ru != cur)
            {
                t.text = ru;
                Remember(t, cur, ru); Fit(t, cur, ru);
            }
        }
        catch { }
    }

    // после загрузки сцены: всё, что уже стоит на сцене по-английски, перевести заново
    internal static void RetranslateAll()
    {
        // FindObjectsOfTypeAll also returns inactive objects. Legacy Text gets only the
        // translation, with no ratio or resizing, and the number of changed labels is logged.
        int n = 0;
        foreach (var t in Resources.FindObjectsOfTypeAll<TMP_Text>())
        {
            var cur = t.m_text;
            var ru = Translator.Get(cur);
            if (ru == cur) continue;
            t.text = ru;
            Remember(t, cur, ru); Fit(t, cur, ru); n++;
        }
        foreach (var t in Resources.FindObjectsOfTypeAll<Text>())
        {
            var cur = t.m_Text;
            var ru = Translator.Get(cur);
            if (ru == cur) continue;
            t.text = ru;
            n++;
        }
        Main.Log.Msg($"Надписей в сцене переведено: {n}");
    }
}

// подмена картинок с надписями при включении графики и смене спрайта, перевод диалогов
internal static class ImgPatches
{
    /// <summary>
    /// An Image uses its sprite's texture; anything else is tried as a RawImage whose texture is a
    /// Texture2D.
    /// </summary>
    private static void GraphicEnable(MaskableGraphic __instance)
    {
        try
        {
            var img = __instance.TryCast<Image>();
            if (img != null) { var sp = img.sprite; if (sp != null) Textures.ApplyOne(sp.texture); return; }
            var ri = __instance.TryCast<RawImage>();
            if (ri != null) Textures.ApplyOne(ri.texture?.TryCast<Texture2D>());
        }
        catch { }
    }
    private static void ImgSprite(Image __instance)
    {
        try { var sp = __instance.sprite; if (sp != null) Textures.ApplyOne(sp.texture); }
        catch { }
    }

    // строка диалога переводится до того, как окно начнёт её печатать
    private static void Rollout(ref string? text) { try { text = Translator.Get(text!); } catch { } }

    /// <summary>
    /// Patches are applied at run time. Each postfix goes through P, which logs a failed patch and
    /// moves on. The dialogue class is looked up by name, so a missing type only logs a warning.
    /// </summary>
    internal static void Install(Harmony h)
    {
        void P(MethodBase m, string post)
        {
            try { h.Patch(m, postfix: new HarmonyMethod(typeof(ImgPatches), post)); }
            catch (Exception ex) { Main.Log.Warning("Перехват картинок " + post + " не встал: " + ex.Message); }
        }
        P(AccessTools.DeclaredMethod(typeof(MaskableGraphic), "OnEnable"), nameof(GraphicEnable));
        P(AccessTools.PropertySetter(typeof(Image), nameof(Image.sprite)), nameof(ImgSprite));
        var dc = AccessTools.TypeByName("Il2CppScheduleOne.UI.DialogueCanvas");
        if (dc != null)
        {
            try { h.Patch(AccessTools.Method(dc, "RolloutDialogue"),
                        prefix: new HarmonyMethod(typeof(ImgPatches), nameof(Rollout))); }
            catch (Exception ex) { Main.Log.Warning("Перехват диалогов не встал: " + ex.Message); }
        }
        else Main.Log.Warning("Не нашёл DialogueCanvas — диалоги могут обрезаться");
    }
}
