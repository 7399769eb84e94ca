/* Stand-in for the native aacdecoder library (the platform audio decoder plugin behind
   Evvelor.AACDecoderLib.AACDecoder). It keeps each decoder's state and reports the format of the
   first ADTS header committed to it (sample rate, channels, object type) as JSON (UTF-16) through the
   registered callback. It plays no sound. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef void (*format_callback)(uint8_t *decoderId, const uint16_t *msg);

typedef struct
{
    int started, reported;
    format_callback callback;
} decoder;

static decoder decoders[256];

static const int sample_rates[16] = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350, 0, 0, 0 };

int AACDecoder_start(uint8_t decoderId)
{
    memset(&decoders[decoderId], 0, sizeof(decoder));
    decoders[decoderId].started = 1;
    return 1;
}

void AACDecoder_stop(uint8_t decoderId)
{
    memset(&decoders[decoderId], 0, sizeof(decoder));
}

int AACDecoder_registerCallback(uint8_t decoderId, format_callback callback)
{
    decoders[decoderId].callback = callback;
    return decoders[decoderId].started;
}

int AACDecoder_unregisterCallback(uint8_t decoderId)
{
    decoders[decoderId].callback = NULL;
    return 1;
}

int AACDecoder_commitFrame(uint8_t decoderId, uint8_t *srcbuf, uint32_t rawbytessize, uint32_t offset, uint32_t length, uint32_t pts)
{
    decoder *d = &decoders[decoderId];
    if (!d->started || !srcbuf || (uint64_t)offset + length > rawbytessize) return 0;
    const uint8_t *p = srcbuf + offset;
    if (d->reported || length < 7 || p[0] != 0xFF || (p[1] & 0xF6) != 0xF0) return 1;
    d->reported = 1;
    if (!d->callback) return 1;
    char text[128];
    uint16_t msg[128];
    int n = snprintf(text, sizeof text, "{\"sampleRate\":%d,\"channels\":%d,\"objectType\":%d}",
        sample_rates[(p[2] >> 2) & 0x0F], (p[2] & 1) << 2 | p[3] >> 6, (p[2] >> 6) + 1);
    for (int i = 0; i <= n; i++) msg[i] = (uint8_t)text[i];
    uint8_t id = decoderId;
    d->callback(&id, msg);
    return 1;
}
