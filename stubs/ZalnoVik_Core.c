/*
 * STAND-IN for ZalnoVik_Core.dll, the native SDK of ZenleLor fingerprint readers, and for the reader itself.
 * Neither can be had here; this file is written from its callers in this project (Dll.cs, ZalnoVikNative.cs,
 * ZalnoVik.cs) and from nothing of the maker's. Its error codes, texts, serial and version are its own.
 *
 * The reader: the environment variable ZALNOVIK_DEVICES names a folder. Each file in it whose name is a
 * supported model (ZL100, ZL200) is a connected reader of that model: writing the file plugs it in, deleting
 * it unplugs it. The file holds the frame that the sensor sees now, an 8-bit binary PGM (P5).
 * State (the folder, the open reader, the capture) is one per process, as a driver's is.
 *
 * Build: gcc -shared -fPIC -o libZalnoVik_Core.so ZalnoVik_Core.c -lpthread -lm
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <math.h>
#include <time.h>
#include <sys/stat.h>

#define ERR_INVALID_PARAM        -1
#define ERR_UNSUPPORTED_DEVICE   -2
#define ERR_DEVICE_NOT_CONNECTED -3
#define ERR_DEVICE_NOT_OPEN      -4
#define ERR_BAD_FRAME            -5
#define ERR_TIMEOUT              -6
#define ERR_CAPTURE_STOPPED      -7
#define ERR_CAPTURE_RUNNING      -8
#define ERR_NO_CAPTURE_RUNNING   -9
#define ERR_NO_IMAGE             -10
#define ERR_FORMAT_UNSUPPORTED   -11
#define ERR_BAD_TEMPLATE         -12
#define ERR_LOG_FILE             -13

typedef struct { char Model[12]; } DEVICE_LIST;

typedef struct {
    char SerialNo[13];
    char Firmware[13];
    char Make[7];
    char Model[12];
    int Width;
    int Height;
    int DPI;
} ZENLELOR_DEVICE_INFO;

typedef void (*DEVICE_DETECTION)(const char *DeviceName, int DeviceEvent);
typedef void (*PREVIEW_CALLBACK)(int ErrorCode, int Quality, unsigned char *PreviewImage, int PreviewImageLen);
typedef void (*CAPTURE_COMPLETE_CALLBACK)(int ErrorCode, int Quality, int Nfiq);

enum { LOG_LEVEL_OFF, LOG_LEVEL_ERROR };
enum { EVENT_DISCONNECTED, EVENT_CONNECTED };
enum { IMAGE_BMP, IMAGE_JPEG2000, IMAGE_WSQ, IMAGE_RAW };
#define TEMPLATE_FORMAT_COUNT 3          /* FMR_V2005, FMR_V2011, ANSI_V378 */
#define GRID 16                          /* a template: "ZVT", its format, then GRID x GRID block means */
#define TEMPLATE_LEN (4 + GRID * GRID)
#define BMP_HEADER_LEN (14 + 40 + 1024)

static const char *Supported[] = { "ZL100", "ZL200" };
#define SUPPORTED_COUNT ((int)(sizeof(Supported) / sizeof(Supported[0])))

static pthread_mutex_t Lock = PTHREAD_MUTEX_INITIALIZER;
static int LogLevel = LOG_LEVEL_OFF;
static char LogPath[4096];
static int OpenModel = -1;               /* index into Supported, -1 when no reader is open */
static int OpenWidth, OpenHeight;
static DEVICE_DETECTION DetectionCallback;
static unsigned KnownDevices;            /* bit i: Supported[i] was present at the last poll */
static int DetectionStarted;
static int Capturing;
static volatile int StopRequested;
static unsigned char *Captured;          /* the last captured image, CapturedWidth x CapturedHeight */
static int CapturedWidth, CapturedHeight;

const char *ZalnoVik_GetErrDescription(int ErrorNo)
{
    switch (ErrorNo) {
    case 0: return "Success";
    case ERR_INVALID_PARAM: return "Invalid parameter";
    case ERR_UNSUPPORTED_DEVICE: return "Device model not supported";
    case ERR_DEVICE_NOT_CONNECTED: return "Device not connected";
    case ERR_DEVICE_NOT_OPEN: return "Device not initialized";
    case ERR_BAD_FRAME: return "Frame unreadable or of another size than at init";
    case ERR_TIMEOUT: return "Capture timed out";
    case ERR_CAPTURE_STOPPED: return "Capture stopped";
    case ERR_CAPTURE_RUNNING: return "A capture is already in progress";
    case ERR_NO_CAPTURE_RUNNING: return "No capture in progress";
    case ERR_NO_IMAGE: return "No image captured";
    case ERR_FORMAT_UNSUPPORTED: return "Format not supported";
    case ERR_BAD_TEMPLATE: return "Template malformed or not of the format asked for";
    case ERR_LOG_FILE: return "Log file cannot be opened";
    default: return "Unknown error";
    }
}

/* Every exported call returns through here, so that an error is logged when logging is on. */
static int Result(const char *Function, int Code)
{
    if (Code < 0 && LogLevel == LOG_LEVEL_ERROR) {
        FILE *Log = fopen(LogPath, "a");
        if (Log) {
            fprintf(Log, "%s: %d %s\n", Function, Code, ZalnoVik_GetErrDescription(Code));
            fclose(Log);
        }
    }
    return Code;
}

static void DevicePath(int Model, char *Path, size_t Size)
{
    const char *Folder = getenv("ZALNOVIK_DEVICES");
    snprintf(Path, Size, "%s/%s", Folder ? Folder : "", Supported[Model]);
}

static int IsPresent(int Model)
{
    char Path[4096];
    struct stat St;
    DevicePath(Model, Path, sizeof Path);
    return getenv("ZALNOVIK_DEVICES") && stat(Path, &St) == 0 && S_ISREG(St.st_mode);
}

static int FindModel(const unsigned char *Name, int Length)
{
    for (int i = 0; Name && Length > 0 && i < SUPPORTED_COUNT; i++)
        if ((int)strlen(Supported[i]) == Length && memcmp(Supported[i], Name, Length) == 0)
            return i;
    return -1;
}

/* Reads the reader's current frame; returns malloc'd pixels, or NULL when the file is not a P5 PGM. */
static unsigned char *ReadFrame(int Model, int *Width, int *Height)
{
    char Path[4096];
    int MaxValue = 0;
    unsigned char *Pixels = NULL;
    DevicePath(Model, Path, sizeof Path);
    FILE *File = fopen(Path, "rb");
    if (!File)
        return NULL;
    if (fscanf(File, "P5 %d %d %d", Width, Height, &MaxValue) == 3 && fgetc(File) != EOF
        && *Width > 0 && *Height > 0 && *Width <= 4096 && *Height <= 4096 && MaxValue > 0 && MaxValue < 256) {
        size_t Size = (size_t)*Width * *Height;
        Pixels = malloc(Size);
        if (Pixels && fread(Pixels, 1, Size, File) != Size) {
            free(Pixels);
            Pixels = NULL;
        }
    }
    fclose(File);
    return Pixels;
}

static int ListDevices(DEVICE_LIST *List, int *Count, int ConnectedOnly)
{
    if (!Count)
        return ERR_INVALID_PARAM;
    int n = 0;
    for (int i = 0; i < SUPPORTED_COUNT; i++) {
        if (ConnectedOnly && !IsPresent(i))
            continue;
        if (List)
            strncpy(List[n].Model, Supported[i], sizeof List[n].Model);
        n++;
    }
    *Count = n;
    return 0;
}

int ZalnoVik_GetSupportedDeviceList(DEVICE_LIST *List, int *Count)
{
    return Result(__func__, ListDevices(List, Count, 0));
}

int ZalnoVik_GetDeviceList(DEVICE_LIST *List, int *Count)
{
    return Result(__func__, ListDevices(List, Count, 1));
}

int ZalnoVik_GetVersion(char *Version)
{
    if (!Version)
        return Result(__func__, ERR_INVALID_PARAM);
    strcpy(Version, "1.0.0-stand-in");
    return 0;
}

static int CheckConnected(const unsigned char *Name, int Length, int *Model)
{
    *Model = FindModel(Name, Length);
    if (*Model < 0)
        return ERR_UNSUPPORTED_DEVICE;
    return IsPresent(*Model) ? 0 : ERR_DEVICE_NOT_CONNECTED;
}

int ZalnoVik_IsDeviceConnected(int Fd, const unsigned char *Name, int Length)
{
    int Model;
    (void)Fd;
    return Result(__func__, CheckConnected(Name, Length, &Model));
}

int ZalnoVik_InitDevice(int Fd, const unsigned char *Name, int Length, ZENLELOR_DEVICE_INFO *Info)
{
    int Model, Width, Height;
    (void)Fd;
    int Ret = CheckConnected(Name, Length, &Model);
    if (Ret == 0 && !Info)
        Ret = ERR_INVALID_PARAM;
    if (Ret != 0)
        return Result(__func__, Ret);
    unsigned char *Pixels = ReadFrame(Model, &Width, &Height);
    if (!Pixels)
        return Result(__func__, ERR_BAD_FRAME);
    free(Pixels);
    memset(Info, 0, sizeof *Info);
    strcpy(Info->SerialNo, "ZLSTAND00001");
    strcpy(Info->Firmware, "STAND-IN 1.0");
    strcpy(Info->Make, "Stand");
    strcpy(Info->Model, Supported[Model]);
    Info->Width = Width;
    Info->Height = Height;
    Info->DPI = 500;
    pthread_mutex_lock(&Lock);
    OpenModel = Model;
    OpenWidth = Width;
    OpenHeight = Height;
    free(Captured);
    Captured = NULL;
    pthread_mutex_unlock(&Lock);
    return 0;
}

int ZalnoVik_UninitDevice(void)
{
    pthread_mutex_lock(&Lock);
    int Ret = OpenModel < 0 ? ERR_DEVICE_NOT_OPEN : 0;
    OpenModel = -1;
    free(Captured);
    Captured = NULL;
    pthread_mutex_unlock(&Lock);
    return Result(__func__, Ret);
}

int ZalnoVik_EnableLogs(int Level, const char *Path)
{
    if (Level == LOG_LEVEL_OFF) {
        LogLevel = LOG_LEVEL_OFF;
        return 0;
    }
    if (Level != LOG_LEVEL_ERROR || !Path || strlen(Path) >= sizeof LogPath)
        return Result(__func__, ERR_INVALID_PARAM);
    FILE *Log = fopen(Path, "a");
    if (!Log)
        return Result(__func__, ERR_LOG_FILE);
    fclose(Log);
    strcpy(LogPath, Path);
    LogLevel = LOG_LEVEL_ERROR;
    return 0;
}

typedef struct {
    DEVICE_DETECTION Callback;
    int Model, Event;
} DETECTION_EVENT;

static void *Notify(void *Argument)
{
    DETECTION_EVENT *Event = Argument;
    Event->Callback(Supported[Event->Model], Event->Event);
    return NULL;
}

/* Polls the device folder and tells the registered callback of each reader that comes or goes. Each call
   runs on a short thread of its own, so that a runtime that the callback enters (Mono) does not wait at
   exit for this endless poll. */
static void *DetectionThread(void *Unused)
{
    (void)Unused;
    for (;;) {
        unsigned Present = 0;
        for (int i = 0; i < SUPPORTED_COUNT; i++)
            if (IsPresent(i))
                Present |= 1u << i;
        pthread_mutex_lock(&Lock);
        DEVICE_DETECTION Callback = DetectionCallback;
        unsigned Changed = Present ^ KnownDevices;
        KnownDevices = Present;
        pthread_mutex_unlock(&Lock);
        for (int i = 0; Callback && i < SUPPORTED_COUNT; i++) {
            DETECTION_EVENT Event = { Callback, i, (Present & (1u << i)) ? EVENT_CONNECTED : EVENT_DISCONNECTED };
            pthread_t Thread;
            if ((Changed & (1u << i)) && pthread_create(&Thread, NULL, Notify, &Event) == 0)
                pthread_join(Thread, NULL);
        }
        usleep(150 * 1000);
    }
    return NULL;
}

int ZalnoVik_RegisterDetectionCallback(DEVICE_DETECTION Callback)
{
    pthread_t Thread;
    if (!Callback)
        return Result(__func__, ERR_INVALID_PARAM);
    pthread_mutex_lock(&Lock);
    DetectionCallback = Callback;
    KnownDevices = 0;                    /* a new listener hears of the readers already present */
    if (!DetectionStarted && pthread_create(&Thread, NULL, DetectionThread, NULL) == 0) {
        DetectionStarted = 1;
        pthread_detach(Thread);
    }
    pthread_mutex_unlock(&Lock);
    return 0;
}

/* 0 to 100 from the frame's contrast (its standard deviation); a uniform frame scores 0. */
static int FrameQuality(const unsigned char *Pixels, size_t Size)
{
    double Sum = 0, Squares = 0;
    for (size_t i = 0; i < Size; i++) {
        Sum += Pixels[i];
        Squares += (double)Pixels[i] * Pixels[i];
    }
    double Mean = Sum / Size, Variance = Squares / Size - Mean * Mean;
    int Quality = Variance > 0 ? (int)(sqrt(Variance) * 100 / 64) : 0;
    return Quality > 100 ? 100 : Quality;
}

static void Put32(unsigned char *At, unsigned Value)
{
    for (int i = 0; i < 4; i++)
        At[i] = (unsigned char)(Value >> (8 * i));
}

static int BmpLength(int Width, int Height)
{
    return BMP_HEADER_LEN + ((Width + 3) & ~3) * Height;
}

/* Writes an 8-bit grayscale BMP with its palette, bottom-up; returns its length. */
static int WriteBmp(const unsigned char *Pixels, int Width, int Height, unsigned char *Out)
{
    int Stride = (Width + 3) & ~3, Length = BmpLength(Width, Height);
    memset(Out, 0, Length);
    Out[0] = 'B';
    Out[1] = 'M';
    Put32(Out + 2, Length);
    Put32(Out + 10, BMP_HEADER_LEN);
    Put32(Out + 14, 40);
    Put32(Out + 18, Width);
    Put32(Out + 22, Height);
    Out[26] = 1;                         /* planes */
    Out[28] = 8;                         /* bits per pixel */
    Put32(Out + 34, Stride * Height);
    Put32(Out + 38, 19685);              /* 500 dpi in pixels per metre */
    Put32(Out + 42, 19685);
    Put32(Out + 46, 256);
    for (int i = 0; i < 256; i++)
        memset(Out + 54 + 4 * i, i, 3);
    for (int y = 0; y < Height; y++)
        memcpy(Out + BMP_HEADER_LEN + (size_t)(Height - 1 - y) * Stride, Pixels + (size_t)y * Width, Width);
    return Length;
}

static long ElapsedMs(const struct timespec *Start)
{
    struct timespec Now;
    clock_gettime(CLOCK_MONOTONIC, &Now);
    return (Now.tv_sec - Start->tv_sec) * 1000 + (Now.tv_nsec - Start->tv_nsec) / 1000000;
}

/* Reads the open reader's frame about every 100 ms, previews each, and keeps the first good enough. */
static int CaptureLoop(int MinQuality, int TimeOut, int *Quality, int *Nfiq, PREVIEW_CALLBACK Preview)
{
    struct timespec Start;
    clock_gettime(CLOCK_MONOTONIC, &Start);
    for (;;) {
        int Width, Height;
        pthread_mutex_lock(&Lock);
        int Model = OpenModel, ExpectedWidth = OpenWidth, ExpectedHeight = OpenHeight;
        pthread_mutex_unlock(&Lock);
        if (StopRequested)
            return ERR_CAPTURE_STOPPED;
        if (Model < 0)
            return ERR_DEVICE_NOT_OPEN;
        unsigned char *Pixels = ReadFrame(Model, &Width, &Height);
        if (!Pixels)
            return IsPresent(Model) ? ERR_BAD_FRAME : ERR_DEVICE_NOT_CONNECTED;
        if (Width != ExpectedWidth || Height != ExpectedHeight) {
            free(Pixels);
            return ERR_BAD_FRAME;
        }
        int FrameQ = FrameQuality(Pixels, (size_t)Width * Height);
        unsigned char *Bmp = Preview ? malloc(BmpLength(Width, Height)) : NULL;
        if (Bmp) {
            Preview(0, FrameQ, Bmp, WriteBmp(Pixels, Width, Height, Bmp));
            free(Bmp);
        }
        if (FrameQ >= MinQuality) {
            pthread_mutex_lock(&Lock);
            free(Captured);
            Captured = Pixels;
            CapturedWidth = Width;
            CapturedHeight = Height;
            pthread_mutex_unlock(&Lock);
            *Quality = FrameQ;
            *Nfiq = 5 - FrameQ / 21;     /* 1 (best) to 5 */
            return 0;
        }
        free(Pixels);
        for (int Slept = 0; Slept < 100 && !StopRequested; Slept += 10)
            usleep(10 * 1000);
        if (ElapsedMs(&Start) >= TimeOut)
            return ERR_TIMEOUT;
    }
}

static int BeginCapture(void)
{
    pthread_mutex_lock(&Lock);
    int Ret = OpenModel < 0 ? ERR_DEVICE_NOT_OPEN : Capturing ? ERR_CAPTURE_RUNNING : 0;
    if (Ret == 0) {
        Capturing = 1;
        StopRequested = 0;
    }
    pthread_mutex_unlock(&Lock);
    return Ret;
}

static void EndCapture(void)
{
    pthread_mutex_lock(&Lock);
    Capturing = 0;
    pthread_mutex_unlock(&Lock);
}

int ZalnoVik_AutoCapture(int MinQuality, int TimeOut, int *Quality, int *Nfiq, PREVIEW_CALLBACK Preview)
{
    if (!Quality || !Nfiq)
        return Result(__func__, ERR_INVALID_PARAM);
    *Quality = *Nfiq = 0;
    int Ret = BeginCapture();
    if (Ret == 0) {
        Ret = CaptureLoop(MinQuality, TimeOut, Quality, Nfiq, Preview);
        EndCapture();
    }
    return Result(__func__, Ret);
}

typedef struct {
    int MinQuality, TimeOut;
    PREVIEW_CALLBACK Preview;
    CAPTURE_COMPLETE_CALLBACK Complete;
} CAPTURE_JOB;

static void *CaptureThread(void *Argument)
{
    CAPTURE_JOB Job = *(CAPTURE_JOB *)Argument;
    int Quality = 0, Nfiq = 0;
    free(Argument);
    int Ret = Result("ZalnoVik_StartCapture", CaptureLoop(Job.MinQuality, Job.TimeOut, &Quality, &Nfiq, Job.Preview));
    EndCapture();
    if (Job.Complete)
        Job.Complete(Ret, Quality, Nfiq);
    return NULL;
}

int ZalnoVik_StartCapture(int MinQuality, int TimeOut, PREVIEW_CALLBACK Preview, CAPTURE_COMPLETE_CALLBACK Complete)
{
    pthread_t Thread;
    int Ret = BeginCapture();
    if (Ret == 0) {
        CAPTURE_JOB *Job = malloc(sizeof *Job);
        *Job = (CAPTURE_JOB){ MinQuality, TimeOut, Preview, Complete };
        if (pthread_create(&Thread, NULL, CaptureThread, Job) == 0) {
            pthread_detach(Thread);
        } else {
            free(Job);
            EndCapture();
            Ret = ERR_INVALID_PARAM;
        }
    }
    return Result(__func__, Ret);
}

int ZalnoVik_StopCapture(void)
{
    pthread_mutex_lock(&Lock);
    int Ret = Capturing ? 0 : ERR_NO_CAPTURE_RUNNING;
    if (Capturing)
        StopRequested = 1;
    pthread_mutex_unlock(&Lock);
    return Result(__func__, Ret);
}

int ZalnoVik_GetImage(unsigned char *Image, int *Length, int Format, int CompressionRatio)
{
    int Ret = 0;
    (void)CompressionRatio;
    if (!Image || !Length)
        return Result(__func__, ERR_INVALID_PARAM);
    pthread_mutex_lock(&Lock);
    if (!Captured) {
        Ret = ERR_NO_IMAGE;
    } else if (Format == IMAGE_BMP) {
        *Length = WriteBmp(Captured, CapturedWidth, CapturedHeight, Image);
    } else if (Format == IMAGE_RAW) {
        *Length = CapturedWidth * CapturedHeight;
        memcpy(Image, Captured, *Length);
    } else {
        Ret = ERR_FORMAT_UNSUPPORTED;
    }
    pthread_mutex_unlock(&Lock);
    return Result(__func__, Ret);
}

int ZalnoVik_GetTemplate(unsigned char *Template, int *Length, int Format, int CompressionRatio)
{
    long Sums[GRID * GRID] = { 0 }, Counts[GRID * GRID] = { 0 };
    int Ret = 0;
    (void)CompressionRatio;
    if (!Template || !Length)
        return Result(__func__, ERR_INVALID_PARAM);
    if (Format < 0 || Format >= TEMPLATE_FORMAT_COUNT)
        return Result(__func__, ERR_FORMAT_UNSUPPORTED);
    pthread_mutex_lock(&Lock);
    if (!Captured) {
        Ret = ERR_NO_IMAGE;
    } else {
        for (int y = 0; y < CapturedHeight; y++)
            for (int x = 0; x < CapturedWidth; x++) {
                int Block = y * GRID / CapturedHeight * GRID + x * GRID / CapturedWidth;
                Sums[Block] += Captured[(size_t)y * CapturedWidth + x];
                Counts[Block]++;
            }
        memcpy(Template, "ZVT", 3);
        Template[3] = (unsigned char)Format;
        for (int i = 0; i < GRID * GRID; i++)
            Template[4 + i] = (unsigned char)(Counts[i] ? Sums[i] / Counts[i] : 0);
        *Length = TEMPLATE_LEN;
    }
    pthread_mutex_unlock(&Lock);
    return Result(__func__, Ret);
}

static int IsTemplate(const unsigned char *Template, int Length, int Format)
{
    return Template && Length == TEMPLATE_LEN && memcmp(Template, "ZVT", 3) == 0 && Template[3] == Format;
}

/* The score, 0 to 100, is the correlation of the two grids of block means; none below 0. */
int ZalnoVik_MatchTemplate(const unsigned char *Probe, int ProbeLen, const unsigned char *Gallery, int GalleryLen,
                           int *Score, int Format)
{
    double P = 0, G = 0, PP = 0, GG = 0, PG = 0, n = GRID * GRID;
    if (!Score)
        return Result(__func__, ERR_INVALID_PARAM);
    *Score = 0;
    if (!IsTemplate(Probe, ProbeLen, Format) || !IsTemplate(Gallery, GalleryLen, Format))
        return Result(__func__, ERR_BAD_TEMPLATE);
    for (int i = 4; i < TEMPLATE_LEN; i++) {
        P += Probe[i];
        G += Gallery[i];
        PP += Probe[i] * Probe[i];
        GG += Gallery[i] * Gallery[i];
        PG += Probe[i] * Gallery[i];
    }
    double Covariance = PG - P * G / n, VarianceP = PP - P * P / n, VarianceG = GG - G * G / n;
    double Correlation = VarianceP > 0 && VarianceG > 0 ? Covariance / sqrt(VarianceP * VarianceG) : 0;
    *Score = Correlation > 0 ? (int)(Correlation * 100 + 0.5) : 0;
    return 0;
}
