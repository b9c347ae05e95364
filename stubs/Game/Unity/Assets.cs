// Stand-in for UnityEngine's assets and their finder: Texture, Texture2D (pixels kept in an
// array), Sprite, Material, Font, and Resources.FindObjectsOfTypeAll, which lists every live
// object of a type, assets and inactive ones included.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        /// <summary>Row by row from the bottom, as many as width times height.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException($"SetPixels wants {_pixels.Length} colours.");
            _pixels = (Color[])colors.Clone();
        }

        // The pixels set are the pixels read; there is no graphics card to send them to.
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Sprite() { }
        public Sprite(IntPtr pointer) : base(pointer) { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Material : Object
    {
        public Material() { }
        public Material(IntPtr pointer) : base(pointer) { }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(IntPtr pointer) : base(pointer) { }
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.Live<T>().ToArray());
    }
}
