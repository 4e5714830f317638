/*
 * Stand-in for Unity's textures, sprites and UI components. A texture keeps its pixels in
 * memory (row 0 at the bottom, as in Unity) and EncodeToPNG writes a real PNG. A texture made no
 * longer readable refuses GetPixels32, as on the GPU; Graphics.Blit into a RenderTexture and
 * ReadPixels from it still reach its pixels.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Every texture keeps Color32 pixels in a managed array whatever format is asked, so Blit,
    /// ReadPixels and EncodeToPNG all run on those arrays with no GPU behind them.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        internal Color32[] pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        bool _readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        Color32[] Readable() => _readable ? pixels : throw new InvalidOperationException($"Texture '{name}' is not readable.");

        public Color32[] GetPixels32() => (Color32[])Readable().Clone();

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Readable(), pixels.Length);

        /// <summary>
        /// This is empty here, while Unity's Apply uploads the pixels to the GPU; readers of the
        /// stub see SetPixels32 at once.
        /// </summary>
        public void Apply() { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => _readable &= !makeNoLongerReadable;

        /// <summary>Copies from the active render texture, as from the screen.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // A null active texture throws here; Unity then reads from the screen instead.
            var from = RenderTexture.active ?? throw new InvalidOperationException("No active render texture.");
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        Readable()[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }

        public byte[] EncodeToPNG()
        {
            var rows = new MemoryStream();
            for (var y = height - 1; y >= 0; y--)
            {
                rows.WriteByte(0);
                for (var x = 0; x < width; x++)
                {
                    var c = Readable()[y * width + x];
                    rows.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            Chunk(png, "IHDR", BigEndian((uint)width).Concat(BigEndian((uint)height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", Zlib(rows.ToArray()));
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static void Chunk(Stream png, string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BigEndian((uint)data.Length), 0, 4);
            png.Write(body, 0, body.Length);
            png.Write(BigEndian(Crc32(body)), 0, 4);
        }

        static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        // A zlib stream: header, deflate data, Adler-32 of the plain bytes.
        static byte[] Zlib(byte[] data)
        {
            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x9C);
            using (var deflate = new DeflateStream(z, CompressionMode.Compress, true)) deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (var d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            z.Write(BigEndian((b << 16) | a), 0, 4);
            return z.ToArray();
        }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call allocates a new texture and ignores the depth argument, unlike Unity, which
        /// reuses pooled temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Draws the source over the whole destination, scaled to fit.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // This samples the nearest pixel and leaves the active render texture as it was; Unity
            // filters on the GPU and makes dest the active target.
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public sealed class Canvas : Behaviour
    {
        public float referencePixelsPerUnit { get; set; } = 100f;

        /// <summary>The outermost canvas this one sits in.</summary>
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }
}
