/*
 * A stand-in for Windows' winmm.dll on Linux, built as libwinmm.so so that Mono resolves the
 * program's "winmm.dll" imports to it. There is no sound card behind it.
 *
 * waveOut: each open device has a thread that "plays" the queued buffers one after another at
 * the pace of their format (bytes / nAvgBytesPerSec), then marks each WHDR_DONE, which is what
 * the caller polls. Where DESKTOP_RAIN_WAVE_LOG names a file, everything played is appended to
 * it as one WAV file whose sizes are fixed up after every buffer, so it can be read while the
 * program still runs.
 *
 * mciSendString: the commands of a looping custom sound (open, play, setaudio, close) are
 * parsed and kept per alias with no sound; open succeeds only for a file that exists, and the
 * error codes are the ones the real MCI returns.
 */
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

typedef struct __attribute__((packed)) {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct WAVEHDR {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct WAVEHDR *lpNext; /* reserved for the driver: here it links the play queue */
    uintptr_t reserved;
} WAVEHDR;

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WAVE_MAPPER 0xFFFFFFFFu
#define WAVE_FORMAT_QUERY 0x0001u
#define WAVE_FORMAT_PCM 1

#define WHDR_DONE 0x01u
#define WHDR_PREPARED 0x02u
#define WHDR_INQUEUE 0x10u

/* ---- The WAV log ---- */

static pthread_mutex_t log_lock = PTHREAD_MUTEX_INITIALIZER;
static FILE *wav;
static int wav_tried;
static uint32_t wav_bytes;

static void put16(unsigned char *p, uint32_t v) { p[0] = v & 0xFF; p[1] = (v >> 8) & 0xFF; }
static void put32(unsigned char *p, uint32_t v) { put16(p, v & 0xFFFF); put16(p + 2, v >> 16); }

/* Opened by the first device of the process, which gives the log its format: the program only
 * ever opens one format, so later devices append in the same one. */
static void log_open(const WAVEFORMATEX *f)
{
    pthread_mutex_lock(&log_lock);
    const char *path = getenv("DESKTOP_RAIN_WAVE_LOG");
    if (!wav_tried && path && *path) {
        wav_tried = 1;
        if ((wav = fopen(path, "wb"))) {
            unsigned char h[44];
            memcpy(h, "RIFF\0\0\0\0WAVEfmt ", 16);
            put32(h + 4, 36);
            put32(h + 16, 16);
            put16(h + 20, WAVE_FORMAT_PCM);
            put16(h + 22, f->nChannels);
            put32(h + 24, f->nSamplesPerSec);
            put32(h + 28, f->nAvgBytesPerSec);
            put16(h + 32, f->nBlockAlign);
            put16(h + 34, f->wBitsPerSample);
            memcpy(h + 36, "data\0\0\0\0", 8);
            fwrite(h, 1, sizeof h, wav);
            fflush(wav);
        }
    }
    pthread_mutex_unlock(&log_lock);
}

static void log_append(const void *data, uint32_t size)
{
    pthread_mutex_lock(&log_lock);
    if (wav && data && size) {
        unsigned char n[4];
        fseek(wav, 0, SEEK_END);
        fwrite(data, 1, size, wav);
        wav_bytes += size;
        put32(n, 36 + wav_bytes);
        fseek(wav, 4, SEEK_SET);
        fwrite(n, 1, 4, wav);
        put32(n, wav_bytes);
        fseek(wav, 40, SEEK_SET);
        fwrite(n, 1, 4, wav);
        fflush(wav);
    }
    pthread_mutex_unlock(&log_lock);
}

/* ---- waveOut ---- */

typedef struct Device {
    struct Device *next;
    WAVEFORMATEX format;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    WAVEHDR *head, *tail;
    struct timespec clock; /* when the buffer now playing ends, or the last one ended */
    unsigned int generation; /* bumped by a reset, so the player drops what it was timing */
    int closing;
} Device;

static pthread_mutex_t devices_lock = PTHREAD_MUTEX_INITIALIZER;
static Device *devices;

static Device *device(intptr_t handle)
{
    pthread_mutex_lock(&devices_lock);
    Device *d = devices;
    while (d && (intptr_t)d != handle)
        d = d->next;
    pthread_mutex_unlock(&devices_lock);
    return d;
}

static int earlier(const struct timespec *a, const struct timespec *b)
{
    return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

static void *player(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        WAVEHDR *h = d->head;
        if (!h) {
            pthread_cond_wait(&d->wake, &d->lock);
            continue;
        }
        unsigned int generation = d->generation;
        struct timespec now, end;
        clock_gettime(CLOCK_MONOTONIC, &now);
        /* Buffers queued in time follow on seamlessly; after a gap the pace restarts from now. */
        if (earlier(&d->clock, &now))
            d->clock = now;
        uint64_t ns = (uint64_t)h->dwBufferLength * 1000000000u / d->format.nAvgBytesPerSec;
        end.tv_sec = d->clock.tv_sec + (time_t)(ns / 1000000000u);
        end.tv_nsec = d->clock.tv_nsec + (long)(ns % 1000000000u);
        if (end.tv_nsec >= 1000000000) {
            end.tv_sec++;
            end.tv_nsec -= 1000000000;
        }
        while (!d->closing && d->generation == generation
               && pthread_cond_timedwait(&d->wake, &d->lock, &end) != ETIMEDOUT)
            ;
        if (d->closing || d->generation != generation)
            continue;
        d->clock = end;
        log_append(h->lpData, h->dwBufferLength);
        d->head = h->lpNext;
        if (!d->head)
            d->tail = NULL;
        __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

/* Only PCM the way a real driver would take it. The callback (RainAudio passes an event) is not
 * raised: the event is a Mono wait handle that native code cannot set, and the caller polls the
 * WHDR_DONE flags on a short timeout anyway. */
uint32_t waveOutOpen(intptr_t *handle, uint32_t id, const WAVEFORMATEX *f, uintptr_t callback, uintptr_t instance,
                     uint32_t flags)
{
    (void)callback; (void)instance;
    if (id != WAVE_MAPPER && id != 0)
        return MMSYSERR_BADDEVICEID;
    if (!f)
        return MMSYSERR_INVALPARAM;
    if (f->wFormatTag != WAVE_FORMAT_PCM || f->nChannels < 1 || f->nChannels > 2
        || (f->wBitsPerSample != 8 && f->wBitsPerSample != 16) || f->nSamplesPerSec == 0
        || f->nBlockAlign != f->nChannels * f->wBitsPerSample / 8
        || f->nAvgBytesPerSec != f->nSamplesPerSec * f->nBlockAlign)
        return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY)
        return MMSYSERR_NOERROR;
    if (!handle)
        return MMSYSERR_INVALPARAM;

    Device *d = calloc(1, sizeof *d);
    if (!d)
        return MMSYSERR_NOMEM;
    d->format = *f;
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &attr);
    pthread_condattr_destroy(&attr);
    pthread_mutex_init(&d->lock, NULL);
    if (pthread_create(&d->thread, NULL, player, d) != 0) {
        pthread_cond_destroy(&d->wake);
        pthread_mutex_destroy(&d->lock);
        free(d);
        return MMSYSERR_NOMEM;
    }
    log_open(f);
    pthread_mutex_lock(&devices_lock);
    d->next = devices;
    devices = d;
    pthread_mutex_unlock(&devices_lock);
    *handle = (intptr_t)d;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(intptr_t handle, WAVEHDR *h, uint32_t size)
{
    if (!device(handle))
        return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h)
        return MMSYSERR_INVALPARAM;
    if (h->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(intptr_t handle, WAVEHDR *h, uint32_t size)
{
    if (!device(handle))
        return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h)
        return MMSYSERR_INVALPARAM;
    if (h->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutWrite(intptr_t handle, WAVEHDR *h, uint32_t size)
{
    Device *d = device(handle);
    if (!d)
        return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h)
        return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    if (h->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&d->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->tail)
        d->tail->lpNext = h;
    else
        d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Stops playing and hands every queued buffer back as done. */
uint32_t waveOutReset(intptr_t handle)
{
    Device *d = device(handle);
    if (!d)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (WAVEHDR *h = d->head; h; h = h->lpNext)
        __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
    d->head = d->tail = NULL;
    d->generation++;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Like the real one, refuses while buffers are still queued. */
uint32_t waveOutClose(intptr_t handle)
{
    Device *d = device(handle);
    if (!d)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->head) {
        pthread_mutex_unlock(&d->lock);
        return WAVERR_STILLPLAYING;
    }
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);

    pthread_mutex_lock(&devices_lock);
    Device **p = &devices;
    while (*p != d)
        p = &(*p)->next;
    *p = d->next;
    pthread_mutex_unlock(&devices_lock);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}

/* ---- MCI ---- */

#define MCIERR_UNRECOGNIZED_KEYWORD 259
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_OUT_OF_MEMORY 264
#define MCIERR_MISSING_PARAMETER 273
#define MCIERR_BAD_INTEGER 270
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_OUTOFRANGE 282
#define MCIERR_DUPLICATE_ALIAS 289

typedef struct {
    char alias[256];
    int id, playing, repeat, volume;
} Media;

static pthread_mutex_t mci_lock = PTHREAD_MUTEX_INITIALIZER;
static Media media[16];
static int next_id = 1;

static Media *find_media(const char *alias)
{
    for (int i = 0; i < 16; i++)
        if (media[i].id && strcasecmp(media[i].alias, alias) == 0)
            return &media[i];
    return NULL;
}

/* Splits the command into words; a word in double quotes may hold spaces. */
static int split(char *s, char **words, int max)
{
    int n = 0;
    while (n < max) {
        while (isspace((unsigned char)*s))
            s++;
        if (!*s)
            break;
        if (*s == '"') {
            words[n++] = ++s;
            while (*s && *s != '"')
                s++;
        } else {
            words[n++] = s;
            while (*s && !isspace((unsigned char)*s))
                s++;
        }
        if (*s)
            *s++ = 0;
    }
    return n;
}

/* UTF-16 to UTF-8, so that the file name can be looked up. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n])
        n++;
    char *s = malloc(n * 3 + 1), *o = s;
    if (!s)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80)
            *o++ = (char)c;
        else if (c < 0x800)
            *o++ = (char)(0xC0 | c >> 6), *o++ = (char)(0x80 | (c & 0x3F));
        else if (c < 0x10000)
            *o++ = (char)(0xE0 | c >> 12), *o++ = (char)(0x80 | ((c >> 6) & 0x3F)), *o++ = (char)(0x80 | (c & 0x3F));
        else
            *o++ = (char)(0xF0 | c >> 18), *o++ = (char)(0x80 | ((c >> 12) & 0x3F)),
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F)), *o++ = (char)(0x80 | (c & 0x3F));
    }
    *o = 0;
    return s;
}

/* open "file" [type T] [alias A]: the device id goes back in the return string, as MCI does. */
static uint32_t mci_open(char **w, int n, uint16_t *ret, uint32_t length)
{
    if (n < 2)
        return MCIERR_MISSING_PARAMETER;
    const char *alias = w[1];
    for (int i = 2; i < n; i++)
        if (strcasecmp(w[i], "alias") == 0 && i + 1 < n)
            alias = w[++i];
        else if (strcasecmp(w[i], "type") == 0 && i + 1 < n)
            i++;
        else if (strcasecmp(w[i], "shareable") != 0 && strcasecmp(w[i], "wait") != 0)
            return MCIERR_UNRECOGNIZED_KEYWORD;
    struct stat st;
    if (stat(w[1], &st) != 0 || !S_ISREG(st.st_mode))
        return MCIERR_FILE_NOT_FOUND;
    if (find_media(alias))
        return MCIERR_DUPLICATE_ALIAS;
    for (int i = 0; i < 16; i++)
        if (!media[i].id) {
            media[i] = (Media){ .id = next_id++, .volume = 1000 };
            snprintf(media[i].alias, sizeof media[i].alias, "%s", alias);
            if (ret && length > 0) {
                char id[16];
                int k = snprintf(id, sizeof id, "%d", media[i].id);
                for (int j = 0; j <= k && (uint32_t)j < length; j++)
                    ret[j] = (uint16_t)id[j];
                ret[length - 1] = 0;
            }
            return 0;
        }
    return MCIERR_OUT_OF_MEMORY;
}

uint32_t mciSendStringW(const uint16_t *command, uint16_t *ret, uint32_t length, intptr_t callback)
{
    (void)callback;
    if (ret && length > 0)
        ret[0] = 0;
    if (!command)
        return MCIERR_UNRECOGNIZED_COMMAND;
    char *text = utf8(command), *w[32];
    if (!text)
        return MCIERR_UNRECOGNIZED_COMMAND;
    int n = split(text, w, 32);
    uint32_t result = 0;
    pthread_mutex_lock(&mci_lock);
    Media *m = n >= 2 ? find_media(w[1]) : NULL;
    if (n == 0)
        result = MCIERR_UNRECOGNIZED_COMMAND;
    else if (strcasecmp(w[0], "open") == 0)
        result = mci_open(w, n, ret, length);
    else if (strcasecmp(w[0], "close") == 0 && n >= 2 && strcasecmp(w[1], "all") == 0)
        memset(media, 0, sizeof media);
    else if (strcasecmp(w[0], "play") != 0 && strcasecmp(w[0], "setaudio") != 0 && strcasecmp(w[0], "close") != 0)
        result = MCIERR_UNRECOGNIZED_COMMAND;
    else if (n < 2)
        result = MCIERR_MISSING_PARAMETER;
    else if (!m)
        result = MCIERR_INVALID_DEVICE_NAME;
    else if (strcasecmp(w[0], "close") == 0)
        memset(m, 0, sizeof *m);
    else if (strcasecmp(w[0], "play") == 0) {
        m->playing = 1;
        for (int i = 2; i < n; i++)
            if (strcasecmp(w[i], "repeat") == 0)
                m->repeat = 1;
    } else {
        /* setaudio A volume to N */
        char *end;
        long v;
        if (n < 5 || strcasecmp(w[2], "volume") != 0 || strcasecmp(w[3], "to") != 0)
            result = MCIERR_MISSING_PARAMETER;
        else if ((v = strtol(w[4], &end, 10)), *end || end == w[4])
            result = MCIERR_BAD_INTEGER;
        else if (v < 0 || v > 1000)
            result = MCIERR_OUTOFRANGE;
        else
            m->volume = (int)v;
    }
    pthread_mutex_unlock(&mci_lock);
    free(text);
    return result;
}
