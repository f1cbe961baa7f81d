/* Stand-in for the Windows winmm functions this project imports (waveIn*, waveOut*,
 * timeBeginPeriod/timeEndPeriod, used by VoiceAudio), for running under Mono on Linux.
 * Built as out/native/libwinmm.so; Mono finds it for DllImport("winmm.dll") through
 * LD_LIBRARY_PATH. One plain device: 16 kHz mono 16-bit PCM only, device 0 or WAVE_MAPPER,
 * CALLBACK_NULL only (the caller polls WHDR_DONE / WHDR_INQUEUE). A thread per open device
 * completes queued buffers in order, in real time (a 640-byte buffer takes 20 ms).
 *   capture:  each open reads raw s16le 16 kHz mono from the file named by RF4_WAVE_IN, from its
 *             start; silence without the variable, and silence after the file's end (no loop).
 *   playback: each played buffer is appended to the file named by RF4_WAVE_OUT (nothing is
 *             written without the variable); buffers returned by a reset are not written. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct WAVEHDR { /* 48 bytes on 64-bit */
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    struct WAVEHDR *next;
    uintptr_t reserved;
} WAVEHDR;
typedef struct { uint16_t tag, channels; uint32_t rate, bytes; uint16_t align, bits, extra; } WAVEFORMATEX;

enum { DONE = 1, PREPARED = 2, INQUEUE = 16 };
enum { BADDEVICEID = 2, INVALHANDLE = 5, INVALFLAG = 10, INVALPARAM = 11,
       BADFORMAT = 32, STILLPLAYING = 33, UNPREPARED = 34 };

typedef struct {
    int input, fd, running, started;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    WAVEHDR *head, *tail, *timed; /* timed: the head whose completion time is in due */
    int64_t due;                  /* CLOCK_MONOTONIC ns */
} Device;

static int64_t now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000000000 + t.tv_nsec;
}

static void finish(WAVEHDR *h)
{
    __atomic_store_n(&h->flags, (h->flags & ~INQUEUE) | DONE, __ATOMIC_RELEASE);
}

static void *run(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (d->running) {
        WAVEHDR *h = d->head;
        if (!h || !d->started) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        int64_t t = now();
        if (h != d->timed) { /* 32000 bytes per second */
            d->timed = h;
            d->due = (d->due > t ? d->due : t) + (int64_t)h->length * 1000000000 / 32000;
        }
        if (t < d->due) {
            struct timespec w = { d->due / 1000000000, d->due % 1000000000 };
            pthread_cond_timedwait(&d->wake, &d->lock, &w);
            continue;
        }
        d->head = h->next;
        if (!d->head) d->tail = NULL;
        d->timed = NULL;
        if (d->input) {
            uint32_t got = 0;
            ssize_t r;
            while (d->fd >= 0 && got < h->length && (r = read(d->fd, h->data + got, h->length - got)) > 0)
                got += (uint32_t)r;
            memset(h->data + got, 0, h->length - got);
            h->recorded = h->length;
        } else if (d->fd >= 0) {
            if (write(d->fd, h->data, h->length) < 0) { /* a lost frame, as on a real device */ }
        }
        finish(h);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

static uint32_t open_device(Device **out, uint32_t id, const WAVEFORMATEX *f, uint32_t flags, int input)
{
    if (!out || !f) return INVALPARAM;
    if (id != 0 && id != 0xFFFFFFFF) return BADDEVICEID;
    if (flags != 0) return INVALFLAG;
    if (f->tag != 1 || f->channels != 1 || f->rate != 16000 || f->bits != 16
        || f->align != 2 || f->bytes != 32000)
        return BADFORMAT;
    Device *d = calloc(1, sizeof *d);
    if (!d) return 7; /* NOMEM */
    const char *path = getenv(input ? "RF4_WAVE_IN" : "RF4_WAVE_OUT");
    d->fd = !path || !*path ? -1
          : input ? open(path, O_RDONLY | O_CLOEXEC)
                  : open(path, O_WRONLY | O_CREAT | O_APPEND | O_CLOEXEC, 0644);
    d->input = input;
    d->started = !input;
    d->running = 1;
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&d->wake, &a);
    pthread_condattr_destroy(&a);
    pthread_mutex_init(&d->lock, NULL);
    if (pthread_create(&d->thread, NULL, run, d) != 0) {
        if (d->fd >= 0) close(d->fd);
        free(d);
        return 1; /* MMSYSERR_ERROR */
    }
    *out = d;
    return 0;
}

static uint32_t prepare(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return INVALHANDLE;
    if (!h || size < sizeof *h) return INVALPARAM;
    h->flags |= PREPARED;
    return 0;
}

static uint32_t unprepare(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return INVALHANDLE;
    if (!h || size < sizeof *h) return INVALPARAM;
    if (__atomic_load_n(&h->flags, __ATOMIC_ACQUIRE) & INQUEUE) return STILLPLAYING;
    h->flags &= ~PREPARED;
    return 0;
}

static uint32_t queue(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return INVALHANDLE;
    if (!h || size < sizeof *h) return INVALPARAM;
    if (!(h->flags & PREPARED)) return UNPREPARED;
    pthread_mutex_lock(&d->lock);
    if (h->flags & INQUEUE) { pthread_mutex_unlock(&d->lock); return STILLPLAYING; }
    h->recorded = 0;
    h->next = NULL;
    h->flags = (h->flags & ~DONE) | INQUEUE;
    if (d->tail) d->tail->next = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* Returns every queued buffer as done; capture stops until the next waveInStart. */
static uint32_t reset(Device *d)
{
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (WAVEHDR *h = d->head, *n; h; h = n) { n = h->next; finish(h); }
    d->head = d->tail = d->timed = NULL;
    d->due = 0;
    if (d->input) d->started = 0;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static uint32_t close_device(Device *d)
{
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return STILLPLAYING; }
    d->running = 0;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    if (d->fd >= 0) close(d->fd);
    free(d);
    return 0;
}

uint32_t waveInOpen(Device **h, uint32_t id, const WAVEFORMATEX *f, uintptr_t cb, uintptr_t inst, uint32_t flags)
{ (void)cb; (void)inst; return open_device(h, id, f, flags, 1); }
uint32_t waveOutOpen(Device **h, uint32_t id, const WAVEFORMATEX *f, uintptr_t cb, uintptr_t inst, uint32_t flags)
{ (void)cb; (void)inst; return open_device(h, id, f, flags, 0); }
uint32_t waveInPrepareHeader(Device *d, WAVEHDR *h, uint32_t size) { return prepare(d, h, size); }
uint32_t waveOutPrepareHeader(Device *d, WAVEHDR *h, uint32_t size) { return prepare(d, h, size); }
uint32_t waveInUnprepareHeader(Device *d, WAVEHDR *h, uint32_t size) { return unprepare(d, h, size); }
uint32_t waveOutUnprepareHeader(Device *d, WAVEHDR *h, uint32_t size) { return unprepare(d, h, size); }
uint32_t waveInAddBuffer(Device *d, WAVEHDR *h, uint32_t size) { return queue(d, h, size); }
uint32_t waveOutWrite(Device *d, WAVEHDR *h, uint32_t size) { return queue(d, h, size); }
uint32_t waveInReset(Device *d) { return reset(d); }
uint32_t waveOutReset(Device *d) { return reset(d); }
uint32_t waveInClose(Device *d) { return close_device(d); }
uint32_t waveOutClose(Device *d) { return close_device(d); }
uint32_t timeBeginPeriod(uint32_t period) { return period ? 0 : 97; /* TIMERR_NOCANDO */ }
uint32_t timeEndPeriod(uint32_t period) { return period ? 0 : 97; }

uint32_t waveInStart(Device *d)
{
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->started = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}
