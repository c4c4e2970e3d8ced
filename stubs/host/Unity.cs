// Подмена движка Unity (UnityEngine): объекты сцены, время, текстуры с пикселями, материалы, шрифты
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }

    public class Object
    {
        // все живые объекты: их отдаёт Resources.FindObjectsOfTypeAll
        internal static readonly List<Object> All = new();
        private static int lastId;
        private readonly int id = ++lastId;
        public string name = "";
        public HideFlags hideFlags;

        public Object() => All.Add(this);
        public int GetInstanceID() => id;
        public T? TryCast<T>() where T : Object => this as T;
        // сцена в подмене одна и не выгружается: сохранять не от чего
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// Removes the object at once; Unity destroys it at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => All.Remove(obj);
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.All.OfType<T>().ToArray());
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public class WaitForSeconds
    {
        internal readonly float Until;
        public WaitForSeconds(float seconds) => Until = Time.unscaledTime + seconds;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    }

    public class RectTransform
    {
        public Rect rect;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
        public static Color operator +(Color p, Color q) => new(p.r + q.r, p.g + q.g, p.b + q.b, p.a + q.a);
        public static Color operator /(Color p, float d) => new(p.r / d, p.g / d, p.b / d, p.a / d);
    }

    public static class Mathf
    {
        public static float GammaToLinearSpace(float value) => MathF.Pow(value, 2.2f);
        public static float LinearToGammaSpace(float value) => MathF.Pow(value, 1 / 2.2f);
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        internal Color[] Pixels = Array.Empty<Color>();

        internal void Resize(int w, int h) => (width, height, Pixels) = (w, h, new Color[w * h]);
    }

    public class Texture2D : Texture
    {
        public bool streamingMipmaps, isReadable = true;
        /// <summary>
        /// Format and mip flag are ignored and pixels are held as float Colors; Unity stores them
        /// in the requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors) => Pixels = (Color[])colors.Clone();

        // из RenderTexture.active
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active!;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Pixels[(destY + y) * width + destX + x] = src.Pixels[((int)source.y + y) * src.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture? active;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        // каждый пиксель цели — среднее накрытых им пикселей источника
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity draws the source through its filter mode instead of averaging every covered
            // pixel.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int x0 = x * source.width / dest.width, x1 = Math.Max(x0 + 1, (x + 1) * source.width / dest.width);
                    int y0 = y * source.height / dest.height, y1 = Math.Max(y0 + 1, (y + 1) * source.height / dest.height);
                    var sum = new Color(0, 0, 0, 0);
                    for (int v = y0; v < y1; v++)
                        for (int u = x0; u < x1; u++) sum += source.Pixels[v * source.width + u];
                    dest.Pixels[y * dest.width + x] = sum / ((x1 - x0) * (y1 - y0));
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Rows are kept top row first, as decoded; Unity's textures hold the bottom row first.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            tex.Resize(img.Width, img.Height);
            var d = img.Data;
            for (int i = 0; i < tex.Pixels.Length; i++)
                tex.Pixels[i] = new Color(d[4 * i] / 255f, d[4 * i + 1] / 255f, d[4 * i + 2] / 255f, d[4 * i + 3] / 255f);
            tex.isReadable = !markNonReadable;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture = null!;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Texture> textures = new();
        /// <summary>
        /// Lists only IDs given to SetTexture; Unity lists every texture property of the material's
        /// shader.
        /// </summary>
        public int[] GetTexturePropertyNameIDs() => textures.Keys.ToArray();
        public Texture? GetTexture(int nameID) => textures.GetValueOrDefault(nameID);
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(Il2CppStringArray fontnames, int size) => new() { name = fontnames[0] };
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { RASTER_HINTED = 0x4309, SDFAA = 0x1029 }
}
