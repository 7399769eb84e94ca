// Stand-in of Unity's textures (Texture, Texture2D, RenderTexture, Sprite), Graphics.Blit and
// GL.IssuePluginEvent: pixels live in pinned managed memory, rows bottom-up as in Unity; SkiaSharp
// decodes and encodes images.
using System;
using System.Threading;
using SkiaSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        internal byte[] pixels;
        internal TextureFormat format = TextureFormat.RGBA32;
        internal static long count;

        /// <summary>The Texture2D objects made and not yet destroyed.</summary>
        public static ulong nonStreamingTextureCount => (ulong)Interlocked.Read(ref count);

        public int width { get; private set; }
        public int height { get; private set; }

        internal void Allocate(int w, int h)
        {
            this.width = w;
            this.height = h;
            this.pixels = GC.AllocateArray<byte>(w * h * 4, pinned: true);
        }

        /// <summary>
        /// Gives the address of the pinned managed pixel array, unlike Unity, where it is the
        /// graphics API's native texture handle.
        /// </summary>
        public unsafe IntPtr GetNativeTexturePtr()
        {
            fixed (byte* p = this.pixels) return (IntPtr)p;
        }

        // Byte offsets of R, G, B, A within a pixel of the format.
        internal static int[] Channels(TextureFormat f) => f == TextureFormat.ARGB32 ? new[] { 1, 2, 3, 0 } : f == TextureFormat.BGRA32 ? new[] { 2, 1, 0, 3 } : new[] { 0, 1, 2, 3 };

        /// <summary>Copies pixel number s of src into pixel number d of dst, from one channel order to another.</summary>
        internal static void CopyPixel(byte[] src, int s, int[] from, byte[] dst, int d, int[] to)
        {
            for (int c = 0; c < 4; c++) dst[d * 4 + to[c]] = src[s * 4 + from[c]];
        }

        internal override void DestroyNow()
        {
            this.pixels = null;
            base.DestroyNow();
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// mipChain and linear are ignored: no mipmaps are made and there is no colour-space
        /// handling.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.format = textureFormat;
            this.Allocate(width, height);
            Interlocked.Increment(ref count);
        }

        internal override void DestroyNow()
        {
            Interlocked.Decrement(ref count);
            base.DestroyNow();
        }

        /// <summary>Decodes a PNG or JPEG, resizing the texture to the image.</summary>
        public bool LoadImage(byte[] data)
        {
            using SKCodec codec = SKCodec.Create(new System.IO.MemoryStream(data));
            if (codec == null) return false;
            using SKBitmap image = SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            if (image == null) return false;
            this.Allocate(image.Width, image.Height);
            byte[] rgba = image.Bytes;
            int[] from = Channels(TextureFormat.RGBA32), to = Channels(this.format);
            for (int y = 0; y < this.height; y++)
                for (int x = 0; x < this.width; x++) CopyPixel(rgba, (this.height - 1 - y) * this.width + x, from, this.pixels, y * this.width + x, to);
            return true;
        }

        public byte[] EncodeToPNG()
        {
            var rgba = new byte[this.pixels.Length];
            int[] from = Channels(this.format), to = Channels(TextureFormat.RGBA32);
            for (int y = 0; y < this.height; y++)
                for (int x = 0; x < this.width; x++) CopyPixel(this.pixels, (this.height - 1 - y) * this.width + x, from, rgba, y * this.width + x, to);
            using var image = new SKBitmap(new SKImageInfo(this.width, this.height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            System.Runtime.InteropServices.Marshal.Copy(rgba, 0, image.GetPixels(), rgba.Length);
            using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }

        /// <summary>Reads the rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            int[] from = Channels(src.format), to = Channels(this.format);
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    CopyPixel(src.pixels, ((int)source.y + y) * src.width + (int)source.x + x, from, this.pixels, (destY + y) * this.width + destX + x, to);
        }

        /// <summary>The pixel memory is the texture itself: nothing to upload.</summary>
        public void Apply(bool updateMipmaps = true) { }

        public void LoadRawTextureData(byte[] data) => Buffer.BlockCopy(data, 0, this.pixels, 0, this.pixels.Length);
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// depthBuffer, format and readWrite are ignored, so the texture keeps the RGBA32 channel
        /// order. Each call also makes a new texture, where Unity reuses released ones from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var texture = new RenderTexture();
            texture.Allocate(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// pivot and pixelsPerUnit are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect };
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, converting the channel order and scaling (nearest pixel) when sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            int[] from = Texture.Channels(source.format), to = Texture.Channels(dest.format);
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    Texture.CopyPixel(source.pixels, y * source.height / dest.height * source.width + x * source.width / dest.width, from, dest.pixels, y * dest.width + x, to);
        }
    }

    public static class GL
    {
        /// <summary>
        /// Calls the function at once, on the calling thread, unlike Unity, which queues the event
        /// for its render thread.
        /// </summary>
        public static unsafe void IssuePluginEvent(IntPtr callback, int eventID) => ((delegate* unmanaged[Cdecl]<int, void>)callback)(eventID);
    }
}
