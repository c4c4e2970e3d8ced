// Подмена TextMeshPro (Il2CppTMPro): тексты и шрифты с набором символов и запасными шрифтами
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace Il2CppTMPro;

public enum AtlasPopulationMode { Static, Dynamic }

public class TMP_Text : MaskableGraphic
{
    public string m_text = "";
    public float fontSize = 36;
    public bool enableAutoSizing, enableWordWrapping = true;
    public RectTransform rectTransform = new();
    private int visible = 99999;

    public string text { get => m_text; [MethodImpl(MethodImplOptions.NoInlining)] set => m_text = value; }
    public int maxVisibleCharacters { get => visible; [MethodImpl(MethodImplOptions.NoInlining)] set => visible = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string sourceText, bool syncTextInputBox) => m_text = sourceText;

    // ширина растёт с длиной текста и размером шрифта
    public Vector2 GetPreferredValues(string text) => new(text.Length * fontSize / 2, fontSize);
}

public class TextMeshProUGUI : TMP_Text
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnable() => base.OnEnable();
}

public class TextMeshPro : TMP_Text
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnable() => base.OnEnable();
}

public class TMP_FontAsset : UnityEngine.Object
{
    public string characters = "";
    public Il2CppSystem.Collections.Generic.List<TMP_FontAsset>? fallbackFontAssetTable;
    public Texture2D[] atlasTextures = Array.Empty<Texture2D>();
    public Texture2D? atlasTexture;

    public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
        characters.IndexOf(character) >= 0
        || searchFallbacks && fallbackFontAssetTable != null && fallbackFontAssetTable.Exists(f => f.HasCharacter(character, true, tryAddCharacter));

    /// <summary>
    /// Takes every character and reports success; TextMeshPro adds only those the font's source
    /// file has glyphs for, and returns false if any could not be added.
    /// </summary>
    public bool TryAddCharacters(string characters, bool includeFontFeatures)
    {
        this.characters += characters;
        return true;
    }

    public static TMP_FontAsset? CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
        int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport) =>
        File.Exists(fontFilePath) ? new TMP_FontAsset { name = Path.GetFileNameWithoutExtension(fontFilePath) } : null;

    public static TMP_FontAsset CreateFontAsset(Font font) => new() { name = font.name };

    public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
        int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport) => CreateFontAsset(font);
}
