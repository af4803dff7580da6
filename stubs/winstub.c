/*
 * Stand-in for the members of kernel32.dll, user32.dll, hid.dll and setupapi.dll that CL calls,
 * so that CL runs unchanged under Mono on Linux (stubs/CL.dll.config maps those DLLs here).
 * It is not Windows: it presents two response boxes (vendor 0x0091, product 0x0001, 65-byte
 * reports with report id 0) and one HID device that is not a box. A box answers each output
 * report with one input report: the same command, the length, ACK or NACK, the same tag and the
 * payload.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define GENERIC_WRITE 0x40000000u
#define REPORT_LENGTH 65
#define CONFIG_LENGTH 60
#define KEYS_LENGTH 32
#define MAX_HANDLES 4096
#define MAX_REPLIES 4

enum
{
    GetVersion = 0, Reset = 5, SetKey = 7, PingPong = 8, SetDeviceName = 9, GetDeviceConfig = 10,
    GetKeysMap = 11, ArmBenchmarkTrigger = 12, DisableBenchmarkTrigger = 13, ExtTriggerSet = 15,
    ExtTriggerArm = 16, ExtTriggerGetStatus = 17, SetSensorPort = 18, StoreCurrentConfig = 19,
    SetLed = 20
};

typedef struct
{
    const char *path;
    uint16_t vendorId, productId;
    const char *serial;
    uint16_t inLength, outLength;
    int isBox;
    int generation;
    uint8_t config[CONFIG_LENGTH], keys[KEYS_LENGTH];
    uint8_t storedConfig[CONFIG_LENGTH], storedKeys[KEYS_LENGTH];
    uint8_t triggerKey, triggerMode, triggerArmed, triggerCaptured, benchmarkArmed;
    uint64_t triggerTicks;
    struct timespec armedAt;
} Device;

typedef struct
{
    Device *device;
    int open, generation;
    uint32_t access;
    int replyCount;
    uint8_t replies[MAX_REPLIES][REPORT_LENGTH];
} Handle;

#define BOX_PATH(n) "\\\\?\\hid#vid_0091&pid_0001#7&rrb&0&000" n "#{4d1e55b2-f16f-11cf-88cb-001111000030}"
static Device _devices[] =
{
    { BOX_PATH("1"), 0x0091, 0x0001, "RRB-2026-0001", REPORT_LENGTH, REPORT_LENGTH, 1 },
    { BOX_PATH("2"), 0x0091, 0x0001, "RRB-2026-0002", REPORT_LENGTH, REPORT_LENGTH, 1 },
    { "\\\\?\\hid#vid_1234&pid_5678#7&kbd&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", 0x1234, 0x5678, "KBD-0001", 9, 2, 0 },
};
#define DEVICE_COUNT ((int)(sizeof(_devices) / sizeof(_devices[0])))

static const uint8_t HID_GUID[16] =
{
    0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30
};

static Handle _handles[MAX_HANDLES];
static int _handleCount = 0;
static int _initialized = 0;
static pthread_mutex_t _lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t _changed = PTHREAD_COND_INITIALIZER;

/* Config layout 0: version and price segment, debounce, name, key count, ready LED, sensor port. */
static void InitializeBoxes(void)
{
    for (int i = 0; i < DEVICE_COUNT; i++)
    {
        Device *d = &_devices[i];
        if (!d->isBox) continue;
        uint8_t *c = d->storedConfig;
        c[0] = 2 << 6;
        c[1] = 10;
        memcpy(c + 2, i == 0 ? "Box A" : "Box B", 5);
        c[19] = 3;
        c[20] = 1;
        memset(d->storedKeys, 0xff, KEYS_LENGTH);
        memcpy(d->storedKeys, "\x00" "a" "\x00\x01" "\x01" "b" "\x00\x01", 8);
        memcpy(d->config, d->storedConfig, CONFIG_LENGTH);
        memcpy(d->keys, d->storedKeys, KEYS_LENGTH);
    }
    _initialized = 1;
}

static Handle *GetHandle(void *h)
{
    intptr_t index = (intptr_t)h - 1;
    if (index < 0 || index >= _handleCount || !_handles[index].open) return NULL;
    return &_handles[index];
}

static uint64_t TicksSince(struct timespec *start)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    uint64_t ns = (uint64_t)(now.tv_sec - start->tv_sec) * 1000000000u + now.tv_nsec - start->tv_nsec;
    return ns * 3 / 2000; /* 1.5 MHz */
}

static int IsTriggerMode(uint8_t mode)
{
    return mode == 0x01 || mode == 0x02 || mode == 0x10 || mode == 0x20;
}

/* Runs one command on the box; returns the reply payload length, or -1 for NACK. */
static int RunCommand(Device *d, uint8_t command, const uint8_t *p, int length, uint8_t *reply)
{
    uint8_t keyCount = d->config[19];
    switch (command)
    {
    case GetVersion:
        memcpy(reply, "\x01\x01\x04\x01", 4);
        return 4;
    case GetDeviceConfig:
        memcpy(reply, d->config, CONFIG_LENGTH);
        return CONFIG_LENGTH;
    case GetKeysMap:
        memcpy(reply, d->keys, KEYS_LENGTH);
        return KEYS_LENGTH;
    case SetKey:
        if (length != 4 || p[0] >= keyCount) return -1;
        memcpy(d->keys + 4 * p[0], p, 4);
        break;
    case SetDeviceName:
        if (length < 2 || p[0] > 16 || p[0] != length - 1) return -1;
        memset(d->config + 2, 0, 17);
        memcpy(d->config + 2, p + 1, p[0]);
        break;
    case SetLed:
        if (length != 1 || p[0] > 1) return -1;
        d->config[20] = p[0];
        break;
    case SetSensorPort:
        if (length != 2 || p[0] > 3 || p[1] > 1) return -1;
        memcpy(d->config + 21, p, 2);
        break;
    case StoreCurrentConfig:
        memcpy(d->storedConfig, d->config, CONFIG_LENGTH);
        memcpy(d->storedKeys, d->keys, KEYS_LENGTH);
        break;
    case PingPong:
        break;
    case ArmBenchmarkTrigger:
        if (length != 2 || p[0] >= keyCount || p[1] >= keyCount) return -1;
        d->benchmarkArmed = 1;
        break;
    case DisableBenchmarkTrigger:
        d->benchmarkArmed = 0;
        break;
    case ExtTriggerSet:
        if (length != 2 || p[0] >= keyCount || !IsTriggerMode(p[1])) return -1;
        d->triggerKey = p[0];
        d->triggerMode = p[1];
        d->triggerArmed = 0;
        break;
    case ExtTriggerArm:
        if (!IsTriggerMode(d->triggerMode) || d->triggerMode == 0x01) return -1;
        d->triggerArmed = 1;
        d->triggerCaptured = 0;
        clock_gettime(CLOCK_MONOTONIC, &d->armedAt);
        break;
    case ExtTriggerGetStatus:
        if (d->triggerArmed)
        {
            /* The trigger key fires just before this read: ticks since arming, high part in
               units of 0xFFFF. */
            if (!d->triggerCaptured) d->triggerTicks = TicksSince(&d->armedAt);
            d->triggerCaptured = 1;
            uint32_t high = (uint32_t)(d->triggerTicks / 0xFFFF);
            uint16_t low = (uint16_t)(d->triggerTicks % 0xFFFF);
            reply[0] = 0x02;
            for (int i = 0; i < 4; i++) reply[1 + i] = (uint8_t)(high >> (8 * i));
            reply[5] = (uint8_t)low;
            reply[6] = (uint8_t)(low >> 8);
            reply[7] = d->triggerKey;
        }
        return 8;
    default:
        return -1;
    }
    memcpy(reply, p, length);
    return length;
}

int AllocConsole(void) { return TRUE; }
int FreeConsole(void) { return TRUE; }

void *RegisterDeviceNotification(void *recipient, const int32_t *filter, int flags)
{
    /* Accepts a DEV_BROADCAST_DEVICEINTERFACE filter (type 5) for a window handle. */
    return recipient != NULL && filter != NULL && filter[0] >= 28 && filter[1] == 5 && flags == 0
        ? (void *)(intptr_t)0x4e4f : NULL;
}

void HidD_GetHidGuid(uint8_t *guid)
{
    memcpy(guid, HID_GUID, 16);
}

typedef struct
{
    uint32_t cbSize;
    uint8_t classGuid[16];
    uint32_t flags;
    uintptr_t reserved;
} InterfaceData;

void *SetupDiGetClassDevs(const uint8_t *guid, void *enumerator, void *parent, int flags)
{
    return memcmp(guid, HID_GUID, 16) == 0 ? (void *)(intptr_t)0x5e7 : INVALID_HANDLE;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const uint8_t *guid, int index, InterfaceData *data)
{
    if (set == INVALID_HANDLE || index < 0 || index >= DEVICE_COUNT) return FALSE;
    memcpy(data->classGuid, guid, 16);
    data->flags = 1;
    data->reserved = (uintptr_t)index;
    return TRUE;
}

/* The detail is cbSize (4 bytes) followed by the path. */
int SetupDiGetDeviceInterfaceDetail(void *set, InterfaceData *data, uint8_t *detail, int size, int *required, void *info)
{
    const char *path = _devices[data->reserved].path;
    int need = 4 + (int)strlen(path) + 1;
    if (required != NULL) *required = need;
    if (detail == NULL || size < need) return FALSE;
    strcpy((char *)detail + 4, path);
    return TRUE;
}

int SetupDiDestroyDeviceInfoList(void *set) { return TRUE; }

void *CreateFile(const char *path, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *templateFile)
{
    void *result = INVALID_HANDLE;
    pthread_mutex_lock(&_lock);
    if (!_initialized) InitializeBoxes();
    for (int i = 0; i < DEVICE_COUNT && _handleCount < MAX_HANDLES; i++)
    {
        if (strcasecmp(path, _devices[i].path) != 0) continue;
        Handle *h = &_handles[_handleCount++];
        h->device = &_devices[i];
        h->open = 1;
        h->generation = _devices[i].generation;
        h->access = access;
        result = (void *)(intptr_t)_handleCount;
    }
    pthread_mutex_unlock(&_lock);
    return result;
}

int CloseHandle(void *handle)
{
    pthread_mutex_lock(&_lock);
    Handle *h = GetHandle(handle);
    if (h != NULL) h->open = 0;
    pthread_cond_broadcast(&_changed);
    pthread_mutex_unlock(&_lock);
    return h != NULL;
}

/* Blocks until the box replies, the handle is closed or the box resets. */
int ReadFile(void *handle, uint8_t *buffer, int length, int *read, void *overlapped)
{
    int result = FALSE;
    pthread_mutex_lock(&_lock);
    Handle *h = GetHandle(handle);
    while (h != NULL && h->open && h->generation == h->device->generation && h->replyCount == 0)
        pthread_cond_wait(&_changed, &_lock);
    if (h != NULL && h->open && h->replyCount > 0)
    {
        int n = length < REPORT_LENGTH ? length : REPORT_LENGTH;
        memcpy(buffer, h->replies[0], n);
        memmove(h->replies[0], h->replies[1], (size_t)(--h->replyCount) * REPORT_LENGTH);
        *read = n;
        result = TRUE;
    }
    pthread_mutex_unlock(&_lock);
    return result;
}

/* A handle opened before the box's last reset fails, as the box dropped off the bus. */
int WriteFile(void *handle, const uint8_t *buffer, int length, int *written, void *overlapped)
{
    int result = FALSE;
    pthread_mutex_lock(&_lock);
    Handle *h = GetHandle(handle);
    if (h != NULL && (h->access & GENERIC_WRITE) && length == h->device->outLength
        && h->generation == h->device->generation)
    {
        Device *d = h->device;
        result = TRUE;
        *written = length;
        if (d->isBox && buffer[1] == Reset)
        {
            d->generation++;
            d->triggerArmed = d->triggerMode = d->benchmarkArmed = 0;
            memcpy(d->config, d->storedConfig, CONFIG_LENGTH);
            memcpy(d->keys, d->storedKeys, KEYS_LENGTH);
        }
        else if (d->isBox && h->replyCount < MAX_REPLIES)
        {
            uint8_t *reply = h->replies[h->replyCount++];
            int payloadLength = buffer[2] < 4 || buffer[2] > REPORT_LENGTH - 1 ? 0 : buffer[2] - 4;
            memset(reply, 0, REPORT_LENGTH);
            int replyLength = RunCommand(d, buffer[1], buffer + 5, payloadLength, reply + 5);
            reply[1] = buffer[1];
            reply[2] = (uint8_t)(4 + (replyLength < 0 ? 0 : replyLength));
            reply[3] = replyLength < 0 ? 0 : 1;
            reply[4] = buffer[4];
        }
        pthread_cond_broadcast(&_changed);
    }
    pthread_mutex_unlock(&_lock);
    return result;
}

typedef struct
{
    uint32_t size;
    uint16_t vendorId, productId, versionNumber;
} Attributes;

int HidD_GetAttributes(void *handle, Attributes *attributes)
{
    pthread_mutex_lock(&_lock);
    Handle *h = GetHandle(handle);
    if (h != NULL)
    {
        attributes->vendorId = h->device->vendorId;
        attributes->productId = h->device->productId;
        attributes->versionNumber = 0x0100;
    }
    pthread_mutex_unlock(&_lock);
    return h != NULL;
}

/* Writes the serial number in UTF-16, with its terminator. */
int HidD_GetSerialNumberString(void *handle, uint8_t *buffer, int length)
{
    pthread_mutex_lock(&_lock);
    Handle *h = GetHandle(handle);
    int n = h != NULL ? (int)strlen(h->device->serial) + 1 : 0;
    int result = h != NULL && 2 * n <= length;
    for (int i = 0; result && i < n; i++)
    {
        buffer[2 * i] = (uint8_t)h->device->serial[i];
        buffer[2 * i + 1] = 0;
    }
    pthread_mutex_unlock(&_lock);
    return result;
}

int HidD_GetPreparsedData(void *handle, Device **preparsed)
{
    pthread_mutex_lock(&_lock);
    Handle *h = GetHandle(handle);
    if (h != NULL) *preparsed = h->device;
    pthread_mutex_unlock(&_lock);
    return h != NULL;
}

int HidD_FreePreparsedData(Device *preparsed) { return TRUE; }

typedef struct
{
    uint16_t usage, usagePage, inputLength, outputLength, featureLength;
    uint16_t rest[27];
} Caps;

int HidP_GetCaps(Device *preparsed, Caps *caps)
{
    memset(caps, 0, sizeof(Caps));
    caps->usage = preparsed->isBox ? 0x01 : 0x06;
    caps->usagePage = preparsed->isBox ? 0xff00 : 0x01;
    caps->inputLength = preparsed->inLength;
    caps->outputLength = preparsed->outLength;
    return 0x00110000;
}
