// Stand-in for Unity's Texture, Texture2D, Texture3D, RenderTexture, Sprite and ImageConversion: only the members the game calls.
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    /// <summary>A texture: its size and sampling settings.</summary>
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A 2D texture holding its pixels.</summary>
    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        readonly TextureFormat format;

        /// <summary>
        /// mipChain is ignored, so the texture always has a single level; Unity allocates the full
        /// mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = Mathf.Max(1, width);
            this.height = Mathf.Max(1, height);
            format = textureFormat;
            pixels = new Color32[this.width * this.height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors != null) System.Array.Copy(colors, pixels, Mathf.Min(colors.Length, pixels.Length));
        }

        public void Apply() { }

        /// <summary>Reads nothing: no frame is drawn, so the pixels stay blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        internal bool HasAlpha => format == TextureFormat.RGBA32;
    }

    /// <summary>A 3D texture holding its pixels.</summary>
    public class Texture3D : Texture
    {
        Color32[] pixels;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height * depth];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors != null) System.Array.Copy(colors, pixels, Mathf.Min(colors.Length, pixels.Length));
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>A render target: its size and settings.</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public int antiAliasing { get; set; } = 1;
        public int depth { get; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public void Release() { }
    }

    /// <summary>A sprite: a texture and the rectangle of it that it shows.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit,
                name = texture ? texture.name : "" };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            var s = Create(texture, rect, pivot, pixelsPerUnit);
            s.border = border;
            return s;
        }
    }

    /// <summary>Encodes textures as PNG (their pixels) or JPEG (a blank grey image of their size).</summary>
    public static class ImageConversion
    {
        static uint[] crcTable;

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, bpp = tex.HasAlpha ? 4 : 3;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + w * bpp];
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0; x < w; x++)
                    {
                        var c = tex.pixels[y * w + x];
                        int o = 1 + x * bpp;
                        row[o] = c.r; row[o + 1] = c.g; row[o + 2] = c.b;
                        if (bpp == 4) row[o + 3] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w); WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = (byte)(bpp == 4 ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>A baseline greyscale JPEG of the texture's size, every block mid-grey.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            // Both quality and the pixels are ignored here; Unity's EncodeToJPG compresses the
            // texture's actual image at the given quality.
            int w = tex.width, h = tex.height;
            int blocks = ((w + 7) / 8) * ((h + 7) / 8);
            var s = new MemoryStream();
            s.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xDB, 0, 67, 0 }, 0, 7);
            for (int i = 0; i < 64; i++) s.WriteByte(1);
            s.Write(new byte[] { 0xFF, 0xC0, 0, 11, 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 1, 1, 0x11, 0 }, 0, 13);
            foreach (byte table in new byte[] { 0x00, 0x10 })
            {
                s.Write(new byte[] { 0xFF, 0xC4, 0, 20, table, 1 }, 0, 6);
                s.Write(new byte[16], 0, 16);
            }
            s.Write(new byte[] { 0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 63, 0 }, 0, 10);
            int bits = blocks * 2;
            s.Write(new byte[bits / 8], 0, bits / 8);
            if (bits % 8 != 0) s.WriteByte((byte)(0xFF >> (bits % 8)));
            s.Write(new byte[] { 0xFF, 0xD9 }, 0, 2);
            return s.ToArray();
        }

        static void WriteBE(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte[] b, int start, int count)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    crcTable[n] = c;
                }
            }
            for (int i = start; i < start + count; i++) crc = crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
