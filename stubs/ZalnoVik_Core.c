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
#include <sys/stat.h>

#define ERR_INVALID_PARAM        -1
#define ERR_UNSUPPORTED_DEVICE   -2
#define ERR_DEVICE_NOT_CONNECTED -3
#define ERR_DEVICE_NOT_OPEN      -4
#define ERR_BAD_FRAME            -5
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

enum { LOG_LEVEL_OFF, LOG_LEVEL_ERROR };
enum { EVENT_DISCONNECTED, EVENT_CONNECTED };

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

const char *ZalnoVik_GetErrDescription(int ErrorNo)
{
    switch (ErrorNo) {
    case 0: return "Success";
    case ERR_INVALID_PARAM: return "Invalid parameter";
    case ERR_UNSUPPORTED_DEVICE: return "Device model not supported";
    case ERR_DEVICE_NOT_CONNECTED: return "Device not connected";
    case ERR_DEVICE_NOT_OPEN: return "Device not initialized";
    case ERR_BAD_FRAME: return "Frame unreadable or of another size than at init";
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
    pthread_mutex_unlock(&Lock);
    return 0;
}

int ZalnoVik_UninitDevice(void)
{
    pthread_mutex_lock(&Lock);
    int Ret = OpenModel < 0 ? ERR_DEVICE_NOT_OPEN : 0;
    OpenModel = -1;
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

/* Polls the device folder and tells the registered callback of each reader that comes or goes. */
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
        for (int i = 0; Callback && i < SUPPORTED_COUNT; i++)
            if (Changed & (1u << i))
                Callback(Supported[i], (Present & (1u << i)) ? EVENT_CONNECTED : EVENT_DISCONNECTED);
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
