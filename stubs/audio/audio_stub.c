/*
 * Stand-in for the Windows audio engine (a device, not available here). Built as one shared
 * library that stubs/build holds under the file names mmdevapi.dll and ole32.dll, found by Mono
 * through LD_LIBRARY_PATH; never copy it next to the program, where it would shadow the real
 * DLLs on Windows.
 *
 * mmdevapi.dll: ActivateAudioInterfaceAsync for per-process loopback. The IAudioClient and
 * IAudioCaptureClient it hands out deliver, paced by the clock, the samples of the WAV file that
 * the target process plays (its first command-line argument), in the format Initialize took,
 * scaled by that process's session volume; once the process is gone they answer
 * AUDCLNT_E_DEVICE_INVALIDATED.
 *
 * ole32.dll: CoCreateInstance for the MMDeviceEnumerator class, with the default render endpoint,
 * its audio session manager and one session for each running stand-in player process (a process
 * named Spotify), whose simple volume is the one the capture applies.
 *
 * Methods nothing calls answer E_NOTIMPL.
 */
#include <dirent.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define AUDCLNT_E_NOT_INITIALIZED ((HRESULT)0x88890001)
#define AUDCLNT_E_DEVICE_INVALIDATED ((HRESULT)0x88890004)
#define AUDCLNT_E_UNSUPPORTED_FORMAT ((HRESULT)0x88890008)
#define AUDCLNT_S_BUFFER_EMPTY ((HRESULT)0x08890001)
#define VT_BLOB 65
#define PACKET_FRAMES 480

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IActivateOperation = {0x72A22D78, 0xCDE4, 0x431D, {0xB8, 0xCC, 0x84, 0x3A, 0x71, 0x19, 0x9B, 0x6D}};
static const GUID IID_IAudioClient = {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2}};
static const GUID IID_IAudioCaptureClient = {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17}};
static const GUID CLSID_MMDeviceEnumerator = {0xBCDE0395, 0xE52F, 0x467C, {0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E}};
static const GUID IID_IMMDeviceEnumerator = {0xA95664D2, 0x9614, 0x4F35, {0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6}};
static const GUID IID_IMMDevice = {0xD666063F, 0x1587, 0x4E43, {0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F}};
static const GUID IID_IAudioSessionManager = {0xBFA971F1, 0x4D5E, 0x40BB, {0x93, 0x5E, 0x96, 0x70, 0x39, 0xBF, 0xBE, 0xE4}};
static const GUID IID_IAudioSessionManager2 = {0x77AA99A0, 0x1BD6, 0x484F, {0x8B, 0xC7, 0x2C, 0x65, 0x4C, 0x9A, 0x9B, 0x6F}};
static const GUID IID_IAudioSessionEnumerator = {0xE2F5BB11, 0x0570, 0x40CA, {0xAC, 0xDD, 0x3A, 0xA0, 0x12, 0x77, 0xDE, 0xE8}};
static const GUID IID_IAudioSessionControl = {0xF4B1A599, 0x7266, 0x4319, {0xA8, 0xCA, 0xE7, 0x0A, 0xCB, 0x11, 0xE8, 0xCD}};
static const GUID IID_IAudioSessionControl2 = {0xBFB7FF88, 0x7239, 0x4FC9, {0x8F, 0xA2, 0x07, 0xC9, 0x50, 0xBE, 0x9C, 0x6D}};
static const GUID IID_ISimpleAudioVolume = {0x87CE5498, 0x68D6, 0x44E5, {0x92, 0x15, 0x6D, 0xA4, 0x7E, 0xF8, 0x83, 0xD8}};

static int same(const GUID *a, const GUID *b) { return a && memcmp(a, b, sizeof(GUID)) == 0; }

/* Every object: a vtable pointer first, then a reference count and what it frees. */
typedef HRESULT (*Method)();
typedef struct Object { const Method *vtbl; int refs; void (*destroy)(struct Object *); const GUID *iids[3]; } Object;

static HRESULT obj_query(Object *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    int known = same(iid, &IID_IUnknown);
    for (int i = 0; i < 3 && !known; i++) known = self->iids[i] && same(iid, self->iids[i]);
    if (!known) return E_NOINTERFACE;
    __sync_add_and_fetch(&self->refs, 1);
    *out = self;
    return S_OK;
}
static uint32_t obj_addref(Object *self) { return __sync_add_and_fetch(&self->refs, 1); }
static uint32_t obj_release(Object *self)
{
    int left = __sync_sub_and_fetch(&self->refs, 1);
    if (left == 0) { if (self->destroy) self->destroy(self); free(self); }
    return left;
}
static HRESULT not_implemented() { return E_NOTIMPL; }

static void *new_object(size_t size, const Method *vtbl, const GUID *a, const GUID *b, const GUID *c)
{
    Object *o = calloc(1, size);
    if (!o) return NULL;
    o->vtbl = vtbl;
    o->refs = 1;
    o->iids[0] = a; o->iids[1] = b; o->iids[2] = c;
    return o;
}

/* ---------- processes and their session volume ---------- */

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static struct { int pid; float volume; } g_volumes[64];
static int g_volume_count;

static float session_volume(int pid)
{
    float v = 1.0f;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < g_volume_count; i++) if (g_volumes[i].pid == pid) v = g_volumes[i].volume;
    pthread_mutex_unlock(&g_lock);
    return v;
}

static void set_session_volume(int pid, float volume)
{
    pthread_mutex_lock(&g_lock);
    int i = 0;
    while (i < g_volume_count && g_volumes[i].pid != pid) i++;
    if (i < 64) { g_volumes[i].pid = pid; g_volumes[i].volume = volume; if (i == g_volume_count) g_volume_count++; }
    pthread_mutex_unlock(&g_lock);
}

static int process_alive(int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    char state = 0;
    /* A zombie (Z) or dead (X) process plays nothing any more. */
    int ok = fscanf(f, "%*d (%*[^)]) %c", &state) == 1 && state != 'Z' && state != 'X';
    fclose(f);
    return ok;
}

static int is_player(int pid)
{
    char path[64], comm[64] = {0};
    snprintf(path, sizeof path, "/proc/%d/comm", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int ok = fgets(comm, sizeof comm, f) != NULL && strcmp(comm, "Spotify\n") == 0;
    fclose(f);
    return ok && process_alive(pid);
}

/* ---------- the WAV file a process plays ---------- */

typedef struct { float *samples; int channels, rate; long frames; } Wav;

static int wav_path_of(int pid, char *out, size_t size)
{
    char path[64], args[4096];
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(args, 1, sizeof args - 1, f);
    fclose(f);
    args[n] = 0;
    size_t first = strlen(args);
    if (first + 1 >= n) return 0;
    snprintf(out, size, "%s", args + first + 1);
    return 1;
}

static uint32_t le32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t le16(const uint8_t *p) { return p[0] | p[1] << 8; }

/* 16-bit PCM and 32-bit float WAV files, extensible headers included. */
static int wav_load(const char *path, Wav *wav)
{
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *data = malloc(size);
    int ok = data && fread(data, 1, size, f) == (size_t)size && size > 12 && memcmp(data, "RIFF", 4) == 0 && memcmp(data + 8, "WAVE", 4) == 0;
    fclose(f);
    int tag = 0, bits = 0;
    const uint8_t *pcm = NULL;
    uint32_t pcm_size = 0;
    for (long at = 12; ok && at + 8 <= size;) {
        uint32_t len = le32(data + at + 4);
        if (at + 8 + (long)len > size) len = size - at - 8;
        if (memcmp(data + at, "fmt ", 4) == 0 && len >= 16) {
            tag = le16(data + at + 8);
            wav->channels = le16(data + at + 10);
            wav->rate = le32(data + at + 12);
            bits = le16(data + at + 22);
            if (tag == 0xFFFE && len >= 26) tag = le16(data + at + 32);
        } else if (memcmp(data + at, "data", 4) == 0) {
            pcm = data + at + 8;
            pcm_size = len;
        }
        at += 8 + len + (len & 1);
    }
    ok = ok && pcm && wav->channels > 0 && wav->rate > 0 && ((tag == 1 && bits == 16) || (tag == 3 && bits == 32));
    if (ok) {
        int bytes = bits / 8;
        wav->frames = pcm_size / (bytes * wav->channels);
        wav->samples = malloc(sizeof(float) * wav->frames * wav->channels + 1);
        for (long i = 0; i < wav->frames * wav->channels; i++) {
            if (tag == 1) wav->samples[i] = (int16_t)le16(pcm + i * 2) / 32768.0f;
            else { uint32_t u = le32(pcm + i * 4); memcpy(&wav->samples[i], &u, 4); }
        }
        ok = wav->frames > 0;
    }
    free(data);
    return ok;
}

/* ---------- IAudioClient and IAudioCaptureClient ---------- */

typedef struct __attribute__((packed)) {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct AudioClient {
    Object base;
    int pid, initialized, started;
    WAVEFORMATEX format;
    Wav wav;
    double start_seconds;
    long delivered, wav_position;
    uint8_t *packet;
} AudioClient;

typedef struct { Object base; AudioClient *client; } CaptureClient;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static long frames_ready(AudioClient *c)
{
    if (!c->started) return 0;
    long elapsed = (long)((now_seconds() - c->start_seconds) * c->format.nSamplesPerSec);
    /* A reader more than a second behind loses the backlog, as a device buffer would overflow. */
    if (elapsed - c->delivered > (long)c->format.nSamplesPerSec) c->delivered = elapsed - PACKET_FRAMES;
    return elapsed - c->delivered;
}

static void client_destroy(Object *o)
{
    AudioClient *c = (AudioClient *)o;
    free(c->wav.samples);
    free(c->packet);
}

static HRESULT client_initialize(AudioClient *c, int share, uint32_t flags, int64_t duration, int64_t period, const WAVEFORMATEX *format, const GUID *session)
{
    (void)share; (void)flags; (void)duration; (void)period; (void)session;
    if (!format) return E_POINTER;
    if (!((format->wFormatTag == 3 && format->wBitsPerSample == 32) || (format->wFormatTag == 1 && format->wBitsPerSample == 16)) || format->nChannels == 0)
        return AUDCLNT_E_UNSUPPORTED_FORMAT;
    char path[4096];
    if (!process_alive(c->pid) || !wav_path_of(c->pid, path, sizeof path)) return AUDCLNT_E_DEVICE_INVALIDATED;
    if (!wav_load(path, &c->wav)) {
        fprintf(stderr, "[audio stand-in] cannot read the WAV file '%s' of process %d\n", path, c->pid);
        return AUDCLNT_E_DEVICE_INVALIDATED;
    }
    c->format = *format;
    c->packet = malloc((size_t)PACKET_FRAMES * format->nChannels * 4);
    c->initialized = 1;
    return S_OK;
}

static HRESULT client_get_buffer_size(AudioClient *c, uint32_t *frames)
{
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    *frames = c->format.nSamplesPerSec / 10;
    return S_OK;
}

static HRESULT client_get_padding(AudioClient *c, uint32_t *padding)
{
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    *padding = (uint32_t)frames_ready(c);
    return S_OK;
}

static HRESULT client_start(AudioClient *c)
{
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!c->started) c->start_seconds = now_seconds() - (double)c->delivered / c->format.nSamplesPerSec;
    c->started = 1;
    return S_OK;
}

static HRESULT client_stop(AudioClient *c)
{
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!c->started) return S_FALSE;
    c->started = 0;
    return S_OK;
}

static HRESULT client_reset(AudioClient *c)
{
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    c->delivered = 0;
    c->start_seconds = now_seconds();
    return S_OK;
}

static HRESULT client_set_event_handle(AudioClient *c, void *handle) { (void)c; (void)handle; return S_OK; }

static const Method capture_vtbl[];
static void capture_destroy(Object *o);

static HRESULT client_get_service(AudioClient *c, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!same(iid, &IID_IAudioCaptureClient)) return E_NOINTERFACE;
    CaptureClient *cc = new_object(sizeof *cc, capture_vtbl, &IID_IAudioCaptureClient, NULL, NULL);
    if (!cc) return E_OUTOFMEMORY;
    obj_addref(&c->base);
    cc->base.destroy = capture_destroy;
    cc->client = c;
    *out = cc;
    return S_OK;
}

static void capture_destroy(Object *o) { obj_release(&((CaptureClient *)o)->client->base); }

static HRESULT capture_get_next_packet_size(CaptureClient *cc, uint32_t *frames)
{
    if (!process_alive(cc->client->pid)) return AUDCLNT_E_DEVICE_INVALIDATED;
    *frames = frames_ready(cc->client) >= PACKET_FRAMES ? PACKET_FRAMES : 0;
    return S_OK;
}

static HRESULT capture_get_buffer(CaptureClient *cc, uint8_t **data, uint32_t *frames, uint32_t *flags, uint64_t *device_position, uint64_t *qpc_position)
{
    AudioClient *c = cc->client;
    if (!process_alive(c->pid)) return AUDCLNT_E_DEVICE_INVALIDATED;
    *data = NULL; *frames = 0; *flags = 0;
    if (device_position) *device_position = c->delivered;
    if (qpc_position) *qpc_position = (uint64_t)(now_seconds() * 1e7);
    if (frames_ready(c) < PACKET_FRAMES) return AUDCLNT_S_BUFFER_EMPTY;

    float volume = session_volume(c->pid);
    int channels = c->format.nChannels;
    for (long frame = 0; frame < PACKET_FRAMES; frame++) {
        /* Nearest-sample rate conversion; a channel the file lacks repeats its last one. */
        long source = (long)((double)(c->wav_position + frame) * c->wav.rate / c->format.nSamplesPerSec) % c->wav.frames;
        for (int ch = 0; ch < channels; ch++) {
            int from = ch < c->wav.channels ? ch : c->wav.channels - 1;
            float v = c->wav.samples[source * c->wav.channels + from] * volume;
            if (c->format.wFormatTag == 3) ((float *)c->packet)[frame * channels + ch] = v;
            else ((int16_t *)c->packet)[frame * channels + ch] = (int16_t)(v >= 1.0f ? 32767 : v <= -1.0f ? -32768 : v * 32767.0f);
        }
    }
    *data = c->packet;
    *frames = PACKET_FRAMES;
    return S_OK;
}

static HRESULT capture_release_buffer(CaptureClient *cc, uint32_t frames)
{
    AudioClient *c = cc->client;
    c->delivered += frames;
    c->wav_position = (c->wav_position + frames) % ((long)c->wav.frames * c->format.nSamplesPerSec / c->wav.rate + 1);
    return S_OK;
}

static const Method client_vtbl[] = {
    (Method)obj_query, (Method)obj_addref, (Method)obj_release,
    (Method)client_initialize, (Method)client_get_buffer_size, not_implemented /* GetStreamLatency */,
    (Method)client_get_padding, not_implemented /* IsFormatSupported */, not_implemented /* GetMixFormat */,
    not_implemented /* GetDevicePeriod */, (Method)client_start, (Method)client_stop, (Method)client_reset,
    (Method)client_set_event_handle, (Method)client_get_service,
};

static const Method capture_vtbl[] = {
    (Method)obj_query, (Method)obj_addref, (Method)obj_release,
    (Method)capture_get_buffer, (Method)capture_release_buffer, (Method)capture_get_next_packet_size,
};

/* ---------- ActivateAudioInterfaceAsync ---------- */

typedef struct { Object base; HRESULT result; Object *activated; } Operation;

static void operation_destroy(Object *o)
{
    Operation *op = (Operation *)o;
    if (op->activated) obj_release(op->activated);
}

static HRESULT operation_get_result(Operation *op, HRESULT *result, void **activated)
{
    *result = op->result;
    *activated = NULL;
    if (op->activated) { obj_addref(op->activated); *activated = op->activated; }
    return S_OK;
}

static const Method operation_vtbl[] = {
    (Method)obj_query, (Method)obj_addref, (Method)obj_release, (Method)operation_get_result,
};

typedef struct { uint16_t vt, r1, r2, r3; uint32_t cbSize; void *pBlobData; } PROPVARIANT_BLOB;
typedef struct { int32_t activation_type; uint32_t target_pid; int32_t mode; } ACTIVATION_PARAMS;
typedef struct { const Method *vtbl; } ComRef;

HRESULT ActivateAudioInterfaceAsync(const uint16_t *path, const GUID *iid, const PROPVARIANT_BLOB *params, ComRef *handler, void **operation)
{
    static const char expected[] = "VAD\\Process_Loopback";
    if (!path || !handler || !operation) return E_POINTER;
    for (size_t i = 0; i < sizeof expected; i++)
        if (path[i] != (uint16_t)(unsigned char)expected[i]) return E_INVALIDARG;

    Operation *op = new_object(sizeof *op, operation_vtbl, &IID_IActivateOperation, NULL, NULL);
    if (!op) return E_OUTOFMEMORY;
    const ACTIVATION_PARAMS *ap = params && params->vt == VT_BLOB && params->cbSize >= sizeof(ACTIVATION_PARAMS) ? params->pBlobData : NULL;
    if (!same(iid, &IID_IAudioClient) || !ap || ap->activation_type != 1) op->result = E_INVALIDARG;
    else if (!process_alive((int)ap->target_pid)) op->result = E_INVALIDARG;
    else {
        AudioClient *c = new_object(sizeof *c, client_vtbl, &IID_IAudioClient, NULL, NULL);
        if (!c) op->result = E_OUTOFMEMORY;
        else { c->base.destroy = client_destroy; c->pid = (int)ap->target_pid; op->activated = &c->base; op->result = S_OK; }
    }
    op->base.destroy = operation_destroy;

    /* ActivateCompleted is the handler's fourth slot, after the IUnknown methods. */
    obj_addref(&op->base);
    *operation = op;
    handler->vtbl[3](handler, op);
    obj_release(&op->base);
    return S_OK;
}

/* ---------- sessions of the default render endpoint ---------- */

typedef struct { const Method *vtbl; const Method *volume_vtbl; int refs; int pid; } Session;

static Session *session_of_volume(void *volume_this) { return (Session *)((char *)volume_this - offsetof(Session, volume_vtbl)); }

static HRESULT session_query(Session *s, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (same(iid, &IID_IUnknown) || same(iid, &IID_IAudioSessionControl) || same(iid, &IID_IAudioSessionControl2)) *out = s;
    else if (same(iid, &IID_ISimpleAudioVolume)) *out = &s->volume_vtbl;
    else return E_NOINTERFACE;
    __sync_add_and_fetch(&s->refs, 1);
    return S_OK;
}
static uint32_t session_addref(Session *s) { return __sync_add_and_fetch(&s->refs, 1); }
static uint32_t session_release(Session *s)
{
    int left = __sync_sub_and_fetch(&s->refs, 1);
    if (left == 0) free(s);
    return left;
}
static HRESULT session_get_process_id(Session *s, uint32_t *pid) { *pid = (uint32_t)s->pid; return S_OK; }

static HRESULT volume_query(void *v, const GUID *iid, void **out) { return session_query(session_of_volume(v), iid, out); }
static uint32_t volume_addref(void *v) { return session_addref(session_of_volume(v)); }
static uint32_t volume_release(void *v) { return session_release(session_of_volume(v)); }
static HRESULT volume_set(void *v, float level, const GUID *context)
{
    (void)context;
    if (level < 0.0f || level > 1.0f) return E_INVALIDARG;
    set_session_volume(session_of_volume(v)->pid, level);
    return S_OK;
}
static HRESULT volume_get(void *v, float *level) { *level = session_volume(session_of_volume(v)->pid); return S_OK; }

static const Method session_vtbl[] = {
    (Method)session_query, (Method)session_addref, (Method)session_release,
    /* IAudioSessionControl: GetState .. UnregisterAudioSessionNotification */
    not_implemented, not_implemented, not_implemented, not_implemented, not_implemented,
    not_implemented, not_implemented, not_implemented, not_implemented,
    /* IAudioSessionControl2: GetSessionIdentifier, GetSessionInstanceIdentifier, GetProcessId, ... */
    not_implemented, not_implemented, (Method)session_get_process_id, not_implemented, not_implemented,
};

static const Method volume_vtbl[] = {
    (Method)volume_query, (Method)volume_addref, (Method)volume_release,
    (Method)volume_set, (Method)volume_get, not_implemented /* SetMute */, not_implemented /* GetMute */,
};

typedef struct { Object base; int count; Session *sessions[64]; } SessionEnumerator;

static void enumerator_destroy(Object *o)
{
    SessionEnumerator *e = (SessionEnumerator *)o;
    for (int i = 0; i < e->count; i++) session_release(e->sessions[i]);
}
static HRESULT enumerator_get_count(SessionEnumerator *e, int *count) { *count = e->count; return S_OK; }
static HRESULT enumerator_get_session(SessionEnumerator *e, int index, void **out)
{
    if (!out) return E_POINTER;
    if (index < 0 || index >= e->count) return E_INVALIDARG;
    session_addref(e->sessions[index]);
    *out = e->sessions[index];
    return S_OK;
}
static const Method enumerator_vtbl[] = {
    (Method)obj_query, (Method)obj_addref, (Method)obj_release,
    (Method)enumerator_get_count, (Method)enumerator_get_session,
};

static HRESULT manager_get_session_enumerator(Object *m, void **out)
{
    (void)m;
    SessionEnumerator *e = new_object(sizeof *e, enumerator_vtbl, &IID_IAudioSessionEnumerator, NULL, NULL);
    if (!e) return E_OUTOFMEMORY;
    e->base.destroy = enumerator_destroy;
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    while (proc && (entry = readdir(proc)) && e->count < 64) {
        int pid = atoi(entry->d_name);
        if (pid <= 0 || !is_player(pid)) continue;
        Session *s = calloc(1, sizeof *s);
        s->vtbl = session_vtbl;
        s->volume_vtbl = volume_vtbl;
        s->refs = 1;
        s->pid = pid;
        e->sessions[e->count++] = s;
    }
    if (proc) closedir(proc);
    *out = e;
    return S_OK;
}
static HRESULT accept_notification(Object *m, void *client) { (void)m; (void)client; return S_OK; }

static const Method manager_vtbl[] = {
    (Method)obj_query, (Method)obj_addref, (Method)obj_release,
    not_implemented /* GetAudioSessionControl */, not_implemented /* GetSimpleAudioVolume */,
    (Method)manager_get_session_enumerator, (Method)accept_notification, (Method)accept_notification,
    not_implemented /* RegisterDuckNotification */, not_implemented /* UnregisterDuckNotification */,
};

static HRESULT device_activate(Object *d, const GUID *iid, uint32_t context, void *params, void **out)
{
    (void)d; (void)context; (void)params;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same(iid, &IID_IAudioSessionManager) && !same(iid, &IID_IAudioSessionManager2)) return E_NOINTERFACE;
    Object *m = new_object(sizeof(Object), manager_vtbl, &IID_IAudioSessionManager, &IID_IAudioSessionManager2, NULL);
    if (!m) return E_OUTOFMEMORY;
    *out = m;
    return S_OK;
}
static const Method device_vtbl[] = {
    (Method)obj_query, (Method)obj_addref, (Method)obj_release,
    (Method)device_activate, not_implemented /* OpenPropertyStore */, not_implemented /* GetId */, not_implemented /* GetState */,
};

static HRESULT device_enumerator_default_endpoint(Object *e, int flow, int role, void **out)
{
    (void)e; (void)role;
    if (!out) return E_POINTER;
    *out = NULL;
    if (flow != 0) return (HRESULT)0x80070490; /* E_NOTFOUND: only a render endpoint exists */
    *out = new_object(sizeof(Object), device_vtbl, &IID_IMMDevice, NULL, NULL);
    return *out ? S_OK : E_OUTOFMEMORY;
}
static const Method device_enumerator_vtbl[] = {
    (Method)obj_query, (Method)obj_addref, (Method)obj_release,
    not_implemented /* EnumAudioEndpoints */, (Method)device_enumerator_default_endpoint,
    not_implemented /* GetDevice */, not_implemented, not_implemented,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (outer || !same(clsid, &CLSID_MMDeviceEnumerator)) return REGDB_E_CLASSNOTREG;
    Object *e = new_object(sizeof(Object), device_enumerator_vtbl, &IID_IMMDeviceEnumerator, NULL, NULL);
    if (!e) return E_OUTOFMEMORY;
    HRESULT hr = obj_query(e, iid, out);
    obj_release(e);
    return hr;
}
