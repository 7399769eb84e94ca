/* Stand-in for the native h264decoder library (the platform video decoder plugin behind
   Evvelor.H264DecoderLib.H264Decoder). It keeps each decoder's state, reads the SPS of the Annex-B
   frames committed to it and reports the picture size as TextureInfo JSON (UTF-16) through the
   registered callback when a size first appears or changes. It decodes no pixels: its render event
   does nothing. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef void (*format_callback)(uint8_t *decoderId, const uint16_t *msg);

typedef struct
{
    int started;
    format_callback callback;
    void *texture;
    int width, height;
} decoder;

static decoder decoders[256];

typedef struct
{
    const uint8_t *p;
    size_t len, bit;
} bits;

static uint32_t u(bits *b, int n)
{
    uint32_t v = 0;
    for (; n > 0; n--, b->bit++)
        v = v << 1 | (b->bit < b->len * 8 ? (b->p[b->bit >> 3] >> (7 - (b->bit & 7))) & 1 : 0);
    return v;
}

static uint32_t ue(bits *b)
{
    int zeros = 0;
    while (!u(b, 1) && zeros < 31)
        zeros++;
    return (1u << zeros) - 1 + u(b, zeros);
}

static int32_t se(bits *b)
{
    uint32_t k = ue(b);
    return k & 1 ? (int32_t)((k + 1) / 2) : -(int32_t)(k / 2);
}

/* nal: one SPS NAL unit without start code; returns 1 and the cropped size when it parses */
static int parse_sps(const uint8_t *nal, size_t n, int *width, int *height)
{
    uint8_t rbsp[4096];
    size_t len = 0;
    int zeros = 0;
    for (size_t i = 1; i < n && len < sizeof rbsp; i++)
    {
        if (zeros >= 2 && nal[i] == 3) { zeros = 0; continue; } /* emulation prevention byte */
        rbsp[len++] = nal[i];
        zeros = nal[i] == 0 ? zeros + 1 : 0;
    }
    bits b = { rbsp, len, 0 };
    uint32_t profile = u(&b, 8);
    u(&b, 16); /* constraint flags, level */
    ue(&b);    /* seq_parameter_set_id */
    uint32_t chroma = 1, separate = 0;
    if (profile == 100 || profile == 110 || profile == 122 || profile == 244 || profile == 44 || profile == 83 ||
        profile == 86 || profile == 118 || profile == 128 || profile == 138 || profile == 139 || profile == 134 || profile == 135)
    {
        chroma = ue(&b);
        if (chroma == 3) separate = u(&b, 1);
        ue(&b); ue(&b); u(&b, 1); /* bit depths, qpprime_y_zero_transform_bypass */
        if (u(&b, 1))             /* seq_scaling_matrix_present */
            for (int i = 0; i < (chroma != 3 ? 8 : 12); i++)
                if (u(&b, 1))
                    for (int j = 0, last = 8, next = 8; j < (i < 6 ? 16 : 64); j++)
                    {
                        if (next) next = (last + se(&b) + 256) % 256;
                        if (next) last = next;
                    }
    }
    ue(&b); /* log2_max_frame_num_minus4 */
    uint32_t poc = ue(&b);
    if (poc == 0)
        ue(&b);
    else if (poc == 1)
    {
        u(&b, 1); se(&b); se(&b);
        for (uint32_t i = ue(&b); i > 0; i--) se(&b);
    }
    ue(&b); u(&b, 1); /* max_num_ref_frames, gaps_in_frame_num_allowed */
    uint32_t widthMbs = ue(&b) + 1, heightMapUnits = ue(&b) + 1, frameMbsOnly = u(&b, 1);
    if (!frameMbsOnly) u(&b, 1);
    u(&b, 1); /* direct_8x8_inference */
    uint32_t left = 0, right = 0, top = 0, bottom = 0;
    if (u(&b, 1))
    {
        left = ue(&b); right = ue(&b); top = ue(&b); bottom = ue(&b);
    }
    if (b.bit > len * 8) return 0;
    int chromaArrayType = separate ? 0 : (int)chroma;
    int cropX = chromaArrayType == 1 || chromaArrayType == 2 ? 2 : 1;
    int cropY = (chromaArrayType == 1 ? 2 : 1) * (2 - (int)frameMbsOnly);
    *width = (int)widthMbs * 16 - cropX * (int)(left + right);
    *height = (2 - (int)frameMbsOnly) * (int)heightMapUnits * 16 - cropY * (int)(top + bottom);
    return *width > 0 && *height > 0;
}

static void report_size(uint8_t decoderId, int width, int height)
{
    decoder *d = &decoders[decoderId];
    if (width == d->width && height == d->height) return;
    d->width = width;
    d->height = height;
    if (!d->callback) return;
    char text[128];
    uint16_t msg[128];
    int n = snprintf(text, sizeof text, "{\"width\":%d,\"height\":%d,\"format\":0}", width, height);
    for (int i = 0; i <= n; i++) msg[i] = (uint8_t)text[i];
    uint8_t id = decoderId;
    d->callback(&id, msg);
}

int H264Decoder_start(uint8_t decoderId, const uint16_t *configString)
{
    memset(&decoders[decoderId], 0, sizeof(decoder));
    decoders[decoderId].started = 1;
    return 1;
}

void H264Decoder_stop(uint8_t decoderId)
{
    memset(&decoders[decoderId], 0, sizeof(decoder));
}

int H264Decoder_registerCallback(uint8_t decoderId, format_callback callback)
{
    decoders[decoderId].callback = callback;
    return decoders[decoderId].started;
}

int H264Decoder_unregisterCallback(uint8_t decoderId)
{
    decoders[decoderId].callback = NULL;
    return 1;
}

int H264Decoder_setNativeTexturePointer(uint8_t decoderId, void *texturePointer, const uint16_t *textureInfo)
{
    decoders[decoderId].texture = texturePointer;
    return decoders[decoderId].started;
}

int H264Decoder_commitFrame(uint8_t decoderId, uint8_t *srcbuf, uint32_t rawbytessize, uint32_t offset, uint32_t length, uint32_t pts)
{
    if (!decoders[decoderId].started || !srcbuf || (uint64_t)offset + length > rawbytessize) return 0;
    const uint8_t *p = srcbuf + offset;
    for (uint32_t i = 0; i + 3 < length; i++)
    {
        if (p[i] != 0 || p[i + 1] != 0 || p[i + 2] != 1) continue;
        uint32_t start = i + 3, end = start;
        while (end + 2 < length && !(p[end] == 0 && p[end + 1] == 0 && (p[end + 2] == 1 || p[end + 2] == 0))) end++;
        if (end + 2 >= length) end = length;
        int width, height;
        if ((p[start] & 0x1F) == 7 && parse_sps(p + start, end - start, &width, &height))
            report_size(decoderId, width, height);
        i = end - 1;
    }
    return 1;
}

static void on_render_event(int eventId)
{
}

void *H264Decoder_nativeRenderEventFunc(void)
{
    return (void *)on_render_event;
}
