/* Stand-in for the native h264decoder library (the platform video decoder plugin behind
   Evvelor.H264DecoderLib.H264Decoder). It hands the Annex-B frames committed to it on to libavcodec
   (H.264, or H.265 when the configuration asks for it), reports the decoded picture size as
   TextureInfo JSON (UTF-16) through the registered callback when a size first appears or changes,
   and on the render event writes the latest picture, made BGRA by libswscale, into the texture
   given for it when the sizes match, rows bottom-up as Unity keeps a texture. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libavcodec/avcodec.h>
#include <libswscale/swscale.h>

typedef void (*format_callback)(uint8_t decoderId, const uint16_t *msg);

typedef struct
{
    int started;
    format_callback callback;
    uint8_t *texture;
    int textureWidth, textureHeight;
    int width, height; /* the size reported */
    AVCodecContext *codec;
    AVPacket *packet;
    AVFrame *frame;
    struct SwsContext *scaler;
    uint8_t *picture; /* the latest picture, BGRA, top row first */
    int fresh;
} decoder;

static decoder decoders[256];
/* frames come on the stream's thread, render events and textures on the main thread */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* the UTF-16 text as ASCII */
static void narrow(const uint16_t *text, char *out, size_t size)
{
    size_t i = 0;
    for (; text && text[i] && i + 1 < size; i++) out[i] = (char)text[i];
    out[i] = 0;
}

static int json_int(const char *json, const char *key)
{
    const char *p = strstr(json, key);
    return p ? atoi(p + strlen(key)) : 0;
}

static void release(decoder *d)
{
    avcodec_free_context(&d->codec);
    av_packet_free(&d->packet);
    av_frame_free(&d->frame);
    sws_freeContext(d->scaler);
    free(d->picture);
    memset(d, 0, sizeof(decoder));
}

int H264Decoder_start(uint8_t decoderId, const uint16_t *configString)
{
    char config[512];
    narrow(configString, config, sizeof config);
    pthread_mutex_lock(&lock);
    decoder *d = &decoders[decoderId];
    release(d);
    d->codec = avcodec_alloc_context3(avcodec_find_decoder(strstr(config, "\"isH265\":true") ? AV_CODEC_ID_HEVC : AV_CODEC_ID_H264));
    d->packet = av_packet_alloc();
    d->frame = av_frame_alloc();
    if (d->codec) d->codec->flags2 |= AV_CODEC_FLAG2_CHUNKS; /* a commit may hold one NAL unit of a frame */
    d->started = d->codec && d->packet && d->frame && avcodec_open2(d->codec, NULL, NULL) == 0;
    if (!d->started) release(d);
    int started = d->started;
    pthread_mutex_unlock(&lock);
    return started;
}

void H264Decoder_stop(uint8_t decoderId)
{
    pthread_mutex_lock(&lock);
    release(&decoders[decoderId]);
    pthread_mutex_unlock(&lock);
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
    char info[512];
    narrow(textureInfo, info, sizeof info);
    pthread_mutex_lock(&lock);
    decoder *d = &decoders[decoderId];
    d->texture = texturePointer;
    d->textureWidth = json_int(info, "\"width\":");
    d->textureHeight = json_int(info, "\"height\":");
    d->fresh = d->picture != NULL;
    pthread_mutex_unlock(&lock);
    return d->started;
}

/* decodes what the packet completes; keeps the last picture and returns 1 when its size is new */
static int decode(decoder *d)
{
    int resized = 0;
    if (avcodec_send_packet(d->codec, d->packet) < 0) return 0;
    while (avcodec_receive_frame(d->codec, d->frame) == 0)
    {
        AVFrame *f = d->frame;
        if (f->width != d->width || f->height != d->height)
        {
            free(d->picture);
            /* libswscale's vector code may write up to a vector of pixels past a row's end */
            d->picture = malloc((size_t)f->width * f->height * 4 + 64 * 4);
            d->width = f->width;
            d->height = f->height;
            resized = 1;
        }
        d->scaler = sws_getCachedContext(d->scaler, f->width, f->height, f->format, f->width, f->height, AV_PIX_FMT_BGRA, SWS_POINT, NULL, NULL, NULL);
        int stride = f->width * 4;
        if (d->picture && d->scaler && sws_scale(d->scaler, (const uint8_t *const *)f->data, f->linesize, 0, f->height, &d->picture, &stride) > 0)
            d->fresh = 1;
        av_frame_unref(f);
    }
    return resized;
}

int H264Decoder_commitFrame(uint8_t decoderId, uint8_t *srcbuf, uint32_t rawbytessize, uint32_t offset, uint32_t length, uint32_t pts)
{
    decoder *d = &decoders[decoderId];
    pthread_mutex_lock(&lock);
    int ok = d->started && srcbuf && (uint64_t)offset + length <= rawbytessize && av_new_packet(d->packet, (int)length) == 0;
    int resized = 0;
    if (ok)
    {
        memcpy(d->packet->data, srcbuf + offset, length);
        d->packet->pts = pts;
        resized = decode(d);
        av_packet_unref(d->packet);
    }
    format_callback callback = d->callback;
    int width = d->width, height = d->height;
    pthread_mutex_unlock(&lock);
    if (resized && callback)
    {
        char text[128];
        uint16_t msg[128];
        int n = snprintf(text, sizeof text, "{\"width\":%d,\"height\":%d,\"format\":0}", width, height);
        for (int i = 0; i <= n; i++) msg[i] = (uint8_t)text[i];
        callback(decoderId, msg);
    }
    return ok;
}

/* writes each decoder's new picture into its texture, the picture's top row as the texture's last */
static void on_render_event(int eventId)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 256; i++)
    {
        decoder *d = &decoders[i];
        if (!d->fresh || !d->texture || d->textureWidth != d->width || d->textureHeight != d->height) continue;
        size_t row = (size_t)d->width * 4;
        for (int y = 0; y < d->height; y++)
            memcpy(d->texture + (size_t)(d->height - 1 - y) * row, d->picture + (size_t)y * row, row);
        d->fresh = 0;
    }
    pthread_mutex_unlock(&lock);
}

void *H264Decoder_nativeRenderEventFunc(void)
{
    return (void *)on_render_event;
}
