/*
 * Stand-in for the maker's native Marvis_Auth_Core library and for its USB iris camera.
 * It is not the maker's code: it is written from the calls that src/MarVis_Auth.cs makes, so
 * that the library's own code (extraction, P/Invoke, callbacks) runs where neither can be had.
 *
 * The camera is the 8-bit uncompressed BMP file (at most 640x480) that the environment variable
 * MARVIS_STUB_IMAGE names: while it exists one device, IRIS_STUB, is connected, and each frame
 * is that file read afresh. Pixels darker than 64 are the pupil. Matching compares pixels and
 * the anti-spoof call only keeps its parameters: they stand in for the maker's engines.
 */
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define E_PARAM -1001
#define E_NO_DEVICE -1002
#define E_NOT_INIT -1003
#define E_TIMEOUT -1004
#define E_STOPPED -1005
#define E_BUSY -1006
#define E_NO_IMAGE -1007
#define E_BAD_IMAGE -1008
#define E_FORMAT -1009
#define E_NOT_CAPTURING -1010

#define MODEL "IRIS_STUB"
#define MAX_BMP_LEN (1078 + 640 * 480)
#define RETURN(rc) return finish(__func__, (rc))

typedef struct { char Model[12]; } DEVICE_LIST;
typedef struct { char SerialNo[13], Firmware[13], Make[7], Model[12]; int Width, Height, DPI; } MARVIS_DEVICE_INFO;
typedef struct { unsigned char *BitmapImage; int BitmapImageLen; } MARVIS_IMAGE_DATA;
typedef struct { int Quality, X, Y, R; } MARVIS_IMAGE_QUALITY;
typedef struct { int Values[27]; } MARVIS_AUTH_SPOOFFINGER_PARAM;
typedef void (*CAPTURE_CALLBACK)(int, MARVIS_IMAGE_QUALITY *, MARVIS_IMAGE_DATA *);
typedef void (*DETECTION_CALLBACK)(const char *, int);

/* A frame: the BMP bytes as read, and its pixels as grey levels, top row first. */
typedef struct { unsigned char *bmp, *gray; int len, w, h; MARVIS_IMAGE_QUALITY q; } FRAME;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t capture_ended = PTHREAD_COND_INITIALIZER;
static int initialised, capturing, capture_async, stop_requested, thread_running, watcher_started, watcher_stopping;
static pthread_t capture_thread, watcher;
static FRAME kept;
static DETECTION_CALLBACK detection;
static char log_path[4096];
static int spoof_model_len;
static MARVIS_AUTH_SPOOFFINGER_PARAM spoof_param;

static const char *describe(int code)
{
    switch (code) {
    case 0: return "Success";
    case E_PARAM: return "Invalid parameter";
    case E_NO_DEVICE: return "Device not connected";
    case E_NOT_INIT: return "Device not initialised";
    case E_TIMEOUT: return "Capture timed out";
    case E_STOPPED: return "Capture stopped";
    case E_BUSY: return "Capture already running";
    case E_NO_IMAGE: return "No captured image";
    case E_BAD_IMAGE: return "Unsupported image";
    case E_FORMAT: return "Image format not supported";
    case E_NOT_CAPTURING: return "No capture running";
    default: return "Unknown error";
    }
}

static int finish(const char *function, int rc)
{
    pthread_mutex_lock(&lock);
    FILE *f = rc && log_path[0] ? fopen(log_path, "a") : NULL;
    if (f) {
        char stamp[32];
        time_t now = time(NULL);
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
        fprintf(f, "%s\t%s\t%d\t%s\n", stamp, function, rc, describe(rc));
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

static int device_present(void)
{
    const char *path = getenv("MARVIS_STUB_IMAGE");
    return path && access(path, F_OK) == 0;
}

static unsigned read_le(const unsigned char *p, int n)
{
    unsigned v = 0;
    while (n--) v = v << 8 | p[n];
    return v;
}

/* Checks an 8-bit uncompressed BMP of len bytes and fills w, h and gray (to be freed). */
static int parse_bmp(const unsigned char *b, long len, FRAME *f)
{
    if (len < 54 || len > MAX_BMP_LEN || b[0] != 'B' || b[1] != 'M') return E_BAD_IMAGE;
    long offset = read_le(b + 10, 4), header = read_le(b + 14, 4);
    int w = (int)read_le(b + 18, 4), h = (int)read_le(b + 22, 4), top_down = h < 0;
    if (top_down) h = -h;
    if (read_le(b + 28, 2) != 8 || read_le(b + 30, 4) != 0 || w < 1 || w > 640 || h < 1 || h > 480)
        return E_BAD_IMAGE;
    long stride = (w + 3) & ~3, colours = (offset - 14 - (long)header) / 4;
    if (14 + (long)header > offset || offset + stride * h > len) return E_BAD_IMAGE;
    unsigned char level[256];
    for (int i = 0; i < 256; i++) {
        const unsigned char *c = b + 14 + header + 4 * i;
        level[i] = i < colours ? (c[0] + c[1] + c[2]) / 3 : i;
    }
    f->gray = malloc((size_t)w * h);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            f->gray[y * w + x] = level[b[offset + stride * (top_down ? y : h - 1 - y) + x]];
    f->w = w;
    f->h = h;
    return 0;
}

static void find_eye(FRAME *f)
{
    long count = 0, sum_x = 0, sum_y = 0;
    double pupil = 0, other = 0;
    for (int y = 0; y < f->h; y++)
        for (int x = 0; x < f->w; x++) {
            int g = f->gray[y * f->w + x];
            if (g < 64) { count++; sum_x += x; sum_y += y; pupil += g; } else other += g;
        }
    memset(&f->q, 0, sizeof f->q);
    if (!count) return;
    long rest = (long)f->w * f->h - count;
    int quality = (int)(((rest ? other / rest : 0) - pupil / count) * 100 / 128);
    f->q.Quality = quality > 100 ? 100 : quality < 1 ? 1 : quality;
    f->q.X = (int)lround((double)sum_x / count);
    f->q.Y = (int)lround((double)sum_y / count);
    f->q.R = (int)lround(sqrt(count / M_PI));
}

static void free_frame(FRAME *f)
{
    free(f->bmp);
    free(f->gray);
    memset(f, 0, sizeof *f);
}

/* Reads the camera's current frame. */
static int take_frame(FRAME *f)
{
    memset(f, 0, sizeof *f);
    const char *path = getenv("MARVIS_STUB_IMAGE");
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (!file) return E_NO_DEVICE;
    f->bmp = malloc(MAX_BMP_LEN + 1);
    f->len = (int)fread(f->bmp, 1, MAX_BMP_LEN + 1, file);
    fclose(file);
    int rc = parse_bmp(f->bmp, f->len, f);
    if (rc) free_frame(f);
    else find_eye(f);
    return rc;
}

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

/* Takes a frame every 100 ms, each to preview, until one has an eye of at least min_quality:
   that one is kept for GetImage and copied to q and image. */
static int capture_frames(int timeout, int min_quality, CAPTURE_CALLBACK preview, MARVIS_IMAGE_QUALITY *q, MARVIS_IMAGE_DATA *image)
{
    long start = now_ms();
    for (;;) {
        pthread_mutex_lock(&lock);
        int stop = stop_requested;
        pthread_mutex_unlock(&lock);
        if (stop) return E_STOPPED;
        FRAME f;
        int rc = take_frame(&f);
        if (rc) return rc;
        MARVIS_IMAGE_DATA data = { f.bmp, f.len };
        if (preview) preview(0, &f.q, &data);
        if (f.q.Quality > 0 && f.q.Quality >= min_quality) {
            memcpy(image->BitmapImage, f.bmp, f.len);
            image->BitmapImageLen = f.len;
            *q = f.q;
            pthread_mutex_lock(&lock);
            free_frame(&kept);
            kept = f;
            pthread_mutex_unlock(&lock);
            return 0;
        }
        free_frame(&f);
        if (now_ms() - start >= timeout) return E_TIMEOUT;
        usleep(100000);
    }
}

static int begin_capture(int async)
{
    if (!initialised) return E_NOT_INIT;
    if (capturing) return E_BUSY;
    capturing = 1;
    capture_async = async;
    stop_requested = 0;
    return 0;
}

/* Asks a running capture to stop and, unless called from its own thread, waits for that thread. */
static int stop_capture(void)
{
    if (!capturing) return E_NOT_CAPTURING;
    stop_requested = 1;
    if (capture_async && !pthread_equal(capture_thread, pthread_self()))
        while (thread_running) pthread_cond_wait(&capture_ended, &lock);
    return 0;
}

int MARVIS_Auth_GetVersion(char *version)
{
    if (!version) RETURN(E_PARAM);
    strcpy(version, "1.0.0-stub");
    return 0;
}

const char *MARVIS_Auth_GetErrDescription(int code)
{
    return describe(code);
}

static int list_devices(DEVICE_LIST *list, int *count, int n)
{
    if (!count) return E_PARAM;
    /* *count comes in holding the size of list, as the library's count-then-fill caller leaves it. */
    if (list)
        for (int i = 0; i < n && i < *count; i++) strcpy(list[i].Model, MODEL);
    *count = n;
    return 0;
}

int MARVIS_Auth_GetSupportedDeviceList(DEVICE_LIST *list, int *count)
{
    RETURN(list_devices(list, count, 1));
}

int MARVIS_Auth_GetDeviceList(DEVICE_LIST *list, int *count)
{
    RETURN(list_devices(list, count, device_present()));
}

static int is_connected(const char *name, int len)
{
    if (!name || len < 0) return E_PARAM;
    return len == (int)strlen(MODEL) && !memcmp(name, MODEL, len) && device_present() ? 0 : E_NO_DEVICE;
}

int MARVIS_Auth_IsDeviceConnected(int fd, const char *name, int len)
{
    RETURN(is_connected(name, len));
}

int MARVIS_Auth_InitDevice(int fd, const char *name, int len, MARVIS_DEVICE_INFO *info)
{
    int rc = info ? is_connected(name, len) : E_PARAM;
    FRAME f;
    if (!rc) rc = take_frame(&f);
    if (rc) RETURN(rc);
    memset(info, 0, sizeof *info);
    strcpy(info->SerialNo, "STUB0000001");
    strcpy(info->Firmware, "STUB-1.0");
    strcpy(info->Make, "STUB");
    strcpy(info->Model, MODEL);
    info->Width = f.w;
    info->Height = f.h;
    free_frame(&f);
    pthread_mutex_lock(&lock);
    initialised = 1;
    free_frame(&kept);
    pthread_mutex_unlock(&lock);
    return 0;
}

int MARVIS_Auth_UninitDevice(void)
{
    pthread_mutex_lock(&lock);
    int rc = initialised ? 0 : E_NOT_INIT;
    if (!rc) {
        stop_capture();
        initialised = 0;
    }
    pthread_mutex_unlock(&lock);
    RETURN(rc);
}

int MARVIS_Auth_AutoCapture(int timeout, int *quality, CAPTURE_CALLBACK preview, MARVIS_IMAGE_DATA *image)
{
    if (!quality || !image || !image->BitmapImage) RETURN(E_PARAM);
    pthread_mutex_lock(&lock);
    int rc = begin_capture(0);
    pthread_mutex_unlock(&lock);
    if (rc) RETURN(rc);
    MARVIS_IMAGE_QUALITY q;
    rc = capture_frames(timeout, 1, preview, &q, image);
    if (!rc) *quality = q.Quality;
    pthread_mutex_lock(&lock);
    capturing = 0;
    pthread_mutex_unlock(&lock);
    RETURN(rc);
}

typedef struct { int min_quality, timeout; CAPTURE_CALLBACK preview, complete; } CAPTURE_JOB;

static void *capture_main(void *arg)
{
    CAPTURE_JOB job = *(CAPTURE_JOB *)arg;
    free(arg);
    unsigned char *buffer = malloc(MAX_BMP_LEN);
    MARVIS_IMAGE_QUALITY q;
    MARVIS_IMAGE_DATA data = { buffer, 0 };
    int rc = capture_frames(job.timeout, job.min_quality, job.preview, &q, &data);
    if (rc) {
        memset(&q, 0, sizeof q);
        data.BitmapImage = NULL;
    }
    pthread_mutex_lock(&lock);
    capturing = 0;
    pthread_mutex_unlock(&lock);
    job.complete(rc, &q, &data);
    free(buffer);
    pthread_mutex_lock(&lock);
    if (pthread_equal(capture_thread, pthread_self())) {
        thread_running = 0;
        pthread_cond_broadcast(&capture_ended);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

int MARVIS_Auth_StartCapture(int min_quality, int timeout, CAPTURE_CALLBACK preview, CAPTURE_CALLBACK complete)
{
    if (!complete) RETURN(E_PARAM);
    CAPTURE_JOB *job = malloc(sizeof *job);
    *job = (CAPTURE_JOB){ min_quality, timeout, preview, complete };
    pthread_mutex_lock(&lock);
    int rc = begin_capture(1);
    if (!rc) {
        pthread_attr_t attr;
        pthread_attr_init(&attr);
        pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
        thread_running = 1;
        if (pthread_create(&capture_thread, &attr, capture_main, job)) {
            rc = E_PARAM;
            capturing = thread_running = 0;
        }
        pthread_attr_destroy(&attr);
    }
    pthread_mutex_unlock(&lock);
    if (rc) free(job);
    RETURN(rc);
}

int MARVIS_Auth_StopCapture(void)
{
    pthread_mutex_lock(&lock);
    int rc = stop_capture();
    pthread_mutex_unlock(&lock);
    RETURN(rc);
}

int MARVIS_Auth_GetImage(unsigned char *buffer, int *len, int format, int ratio)
{
    if (!buffer || !len) RETURN(E_PARAM);
    pthread_mutex_lock(&lock);
    int rc = !kept.bmp ? E_NO_IMAGE : format > 1 || format < 0 ? E_FORMAT : 0;
    if (!rc && format == 0) {
        memcpy(buffer, kept.bmp, kept.len);
        *len = kept.len;
    } else if (!rc) {
        memcpy(buffer, kept.gray, (size_t)kept.w * kept.h);
        *len = kept.w * kept.h;
    }
    pthread_mutex_unlock(&lock);
    RETURN(rc);
}

int MARVIS_Auth_MatchIrisData(const unsigned char *gallery, const unsigned char *probe, int *score)
{
    if (!gallery || !probe || !score) RETURN(E_PARAM);
    FRAME a = { 0 }, b = { 0 };
    int rc = parse_bmp(gallery, read_le(gallery + 2, 4), &a);
    if (!rc) rc = parse_bmp(probe, read_le(probe + 2, 4), &b);
    if (!rc) {
        double difference = 0;
        long n = (long)a.w * a.h;
        if (a.w == b.w && a.h == b.h) {
            for (long i = 0; i < n; i++) difference += abs(a.gray[i] - b.gray[i]);
            *score = (int)lround(100 - difference / n * 100 / 255);
        } else *score = 0;
    }
    free(a.gray);
    free(b.gray);
    RETURN(rc);
}

int MARVIS_Auth_EnableLogs(int level, const char *folder)
{
    struct stat s;
    if (!folder || stat(folder, &s) || !S_ISDIR(s.st_mode)) RETURN(E_PARAM);
    pthread_mutex_lock(&lock);
    if (level) snprintf(log_path, sizeof log_path, "%s/MarVis_Auth_Core.log", folder);
    else log_path[0] = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int MARVIS_Auth_mSSDSetParam(const unsigned char *model, int len, MARVIS_AUTH_SPOOFFINGER_PARAM param, unsigned char is_set)
{
    if (!model || len < 0) RETURN(E_PARAM);
    pthread_mutex_lock(&lock);
    spoof_model_len = len;
    spoof_param = param;
    pthread_mutex_unlock(&lock);
    return 0;
}

typedef struct { DETECTION_CALLBACK callback; int event; } DETECTION_JOB;

/* Each event goes out on its own short thread, which ends when the callback returns. */
static void *report_detection(void *arg)
{
    DETECTION_JOB job = *(DETECTION_JOB *)arg;
    free(arg);
    job.callback(MODEL, job.event);
    return NULL;
}

static void *watch_device(void *arg)
{
    int connected = 0;
    for (;;) {
        pthread_mutex_lock(&lock);
        int stopping = watcher_stopping;
        pthread_mutex_unlock(&lock);
        if (stopping) break;
        int present = device_present();
        if (present != connected) {
            DETECTION_JOB *job = malloc(sizeof *job);
            pthread_mutex_lock(&lock);
            *job = (DETECTION_JOB){ detection, present };
            pthread_mutex_unlock(&lock);
            pthread_t t;
            if (pthread_create(&t, NULL, report_detection, job)) free(job);
            else pthread_detach(t);
            connected = present;
        }
        usleep(100000);
    }
    return NULL;
}

int MARVIS_Auth_RegisterDetectionCallback(DETECTION_CALLBACK callback)
{
    if (!callback) RETURN(E_PARAM);
    pthread_mutex_lock(&lock);
    detection = callback;
    int start = !watcher_started;
    watcher_started = 1;
    pthread_mutex_unlock(&lock);
    if (start && pthread_create(&watcher, NULL, watch_device, NULL)) watcher_started = 0;
    return 0;
}

/* Runs when the library is unloaded, before its code is unmapped: the watcher ends first. */
__attribute__((destructor)) static void stop_watcher(void)
{
    pthread_mutex_lock(&lock);
    int started = watcher_started;
    watcher_stopping = 1;
    pthread_mutex_unlock(&lock);
    if (started) pthread_join(watcher, NULL);
}
