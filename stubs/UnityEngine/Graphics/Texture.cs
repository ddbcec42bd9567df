// Stand-in for the engine (UnityEngine): textures keep size and pixels, sprites keep their rectangle; PNG size read from the header.
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    public sealed partial class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; var px = new Color[16]; for (int i = 0; i < 16; i++) px[i] = Color.white; white.SetPixels(px); }
                return white;
            }
        }

        // Resizes to the given size and drops the pixels (LoadImage uses it).
        internal void Resize(int w, int h) { width = w; height = h; pixels = null; }

        Color[] Pixels => pixels ?? (pixels = new Color[width * height]);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) { if (colors.Length == width * height) pixels = (Color[])colors.Clone(); }
        public void SetPixels32(Color32[] colors) { if (colors.Length == width * height) pixels = System.Array.ConvertAll(colors, c => (Color)c); }
        public void Apply() { }
        /// <summary>
        /// Empty body: format stays as it was, while Unity converts the texture to a compressed
        /// format.
        /// </summary>
        public void Compress(bool highQuality) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static partial class ImageConversion
    {
        static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes width and height from the PNG IHDR chunk; false (texture unchanged) when the data is not a PNG.
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored, so isReadable stays as it was, unlike Unity. Only the size
        /// is taken from the header and the pixels are not decoded. Resize drops the old pixels, so
        /// they read back as default colours.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }
}
