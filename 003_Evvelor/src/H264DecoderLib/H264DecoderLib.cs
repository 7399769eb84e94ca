using System;
using Unity.Collections;

namespace Evvelor.H264DecoderLib
{
    /// <summary>
    /// Enumeration for selecting the colorspace that the native decoder should operate in.<para/>
    /// Note: On the native side this is a two bit bitfield value.
    /// </summary>
    public enum COLORSPACE : int
    {
        BGRA32 = 0, /**< Native decoder value in little endian (if system = little endian) <para
                        ARGB TEXTURE FORMAT:
                        Uncompressed: TextureFormat.ARGB32 or TextureFormat.ARGB32 (or GL.UNSIGNED_INT_8_8_8_8), 
                        Compressed: TextureFormat.DXT5, Type: unmanagedTextureBuffer(BGRA), Channel Layout: BGRA, Compression Format: DXT5 (same as DXT5, i.e 4 channels compressed with high quality and low factor), */
        RGBA32 = 1, /**< Native decoder value in little endian (if system = little endian) <para
                        BGRA TEXTURE FORMAT:
                        Uncompressed: TextureFormat.BGRA32 or TextureFormat.BGRA32 (or GL.RGBA8), 
                        Compressed: -/-, Type: unmanagedTextureBuffer(RGBA), Channel Layout: RGBA -> TextureFormat.RGBA32 for native and legacy OpenGL platforms, Compression Format: -/- */
        RGB24 = 2, /**< Native decoder value in little endian (if system = little endian) <para
                        BGRA TEXTURE FORMAT:
                        Uncompressed: TextureFormat.RGB24, 
                        Compressed: TextureFormat.DXT1, Type: unmanagedTextureBuffer(BGRA), Channel Layout: - NOT SUPPORTED - Converted internally to RGBA, Compression Format: DXT1 (same as ST1, i.e 3 channels compressed with high quality and low factor) */
        UNKNOWN = -1, /*< No colorspace determined */
    }

    /// <summary>
    /// Enumeration for selecting the colorspace that the native decoder should operate in.<para/>
    /// Note: On the native side this is a two bit bitfield value.
    /// </summary>
    public enum DECODERCOLORFORMAT : int
    {
        YUV420P = 19, /*< Platform Specific pixel-format for decoding. For Android see android:ImageFormat, YV12: Android.graphics.ImageFormat.YV12 */
        YUV420SP = 21, /*< Platform Specific pixel-format for decoding. For Android see android:ImageFormat, NV21: Android.graphics.ImageFormat.NV21, YCbCr_420_SP */
        UNKNOWN = -1, /*< No Colorformat received */
    }
}
