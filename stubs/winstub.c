/*
 * Stand-in for the parts of Windows' device layer (setupapi.dll, hid.dll, kernel32.dll) that the
 * driver installer library and the HID reader library call; Windows cannot be had here. Mono sends
 * their imports to this library through <dllmap> (see the *.dll.config files beside it). It holds
 * one HID RFID reader (vendor 20DB, product 0013) answering the reader's 9-byte feature reports,
 * the device nodes Windows would list, and a driver store under %WINDIR%/inf.
 * Built with: gcc -shared -fPIC -o libwinstub.so winstub.c
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int32_t cbSize; GUID guid; int32_t flags; void *reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; GUID guid; uint32_t devInst; void *reserved; } SP_DEVINFO_DATA;

#define DIGCF_DEVICEINTERFACE 0x10
#define INVALID_HANDLE ((intptr_t)-1)
#define MAX_HANDLES 64
#define MAX_DEVICES 8

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const char *reader_path = "\\\\?\\hid#vid_20db&pid_0013#6&2a1c3b4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

/* The reader. */
static int present = 1, cdc_locked = 0, resets = 0;
static uint32_t serial = 12345678, challenge = 0, challenges = 0;
static uint8_t fw_major = 2, fw_minor = 5, registers[256] = { 0x40 };
static uint8_t reply[9];
static intptr_t handles[MAX_HANDLES];

/* Device nodes removed with DIF_REMOVE stay away until the reader is plugged in again. */
static int hid_node_removed = 0, cdc_node_removed = 0;

static void node_id(int index, char *out, size_t size)
{
    snprintf(out, size, index == 0 ? "HID\\VID_20DB&PID_0013\\%u" : "USB\\VID_20DB&PID_0012\\%u", serial);
}

static int node_listed(int index)
{
    return index == 0 ? present && !hid_node_removed : !present && !cdc_node_removed;
}

/* ---- test control ---- */

void winstub_plug_in(uint32_t serial_number, uint8_t major, uint8_t minor, int locked)
{
    memset(registers, 0, sizeof registers);
    registers[0] = 0x40;
    serial = serial_number;
    fw_major = major;
    fw_minor = minor;
    cdc_locked = locked;
    present = 1;
    resets = 0;
    hid_node_removed = cdc_node_removed = 0;
}

void winstub_unplug(void) { present = 0; cdc_node_removed = 1; }
int winstub_is_hid(void) { return present; }
int winstub_resets(void) { return resets; }
uint8_t winstub_register(uint8_t index) { return registers[index]; }

/* ---- kernel32 ---- */

/* %WINDIR%, or a folder of its own where the variable is not set. */
static const char *windows_directory(void)
{
    const char *dir = getenv("WINDIR");
    return dir != NULL ? dir : "/tmp/winstub-windows";
}

uint32_t GetWindowsDirectory(char *buffer, uint32_t size)
{
    const char *dir = windows_directory();
    if (strlen(dir) + 1 > size)
        return 0;
    strcpy(buffer, dir);
    return (uint32_t)strlen(dir);
}

intptr_t CreateFile(const uint16_t *name, uint32_t access, int32_t share, void *security, int32_t disposition, int32_t flags, int32_t template_file)
{
    char path[512];
    size_t i;
    for (i = 0; name[i] != 0 && i + 1 < sizeof path; i++)
        path[i] = (char)name[i];
    path[i] = 0;
    if (!present || strcasecmp(path, reader_path) != 0)
    {
        errno = 2;
        return INVALID_HANDLE;
    }
    /* The caller closes the handle itself, so the newest handles are remembered in a ring. */
    static int next_handle = 0;
    int fd = open("/dev/null", O_RDONLY);
    handles[next_handle++ % MAX_HANDLES] = fd;
    return fd;
}

int GetLastError(void) { return errno; }

/* ---- hid ---- */

void HidD_GetHidGuid(GUID *guid) { *guid = hid_guid; }

static int is_open_handle(intptr_t handle)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (handles[i] == handle && handle > 0)
            return 1;
    return 0;
}

static int is_reader_handle(intptr_t handle) { return present && is_open_handle(handle); }

static uint32_t unlock_answer(uint32_t value)
{
    value ^= 0xDEADBEEFu;
    for (uint32_t i = 0; i < serial % 17; i++)
        value = value * 0x015A4E35u + 0x00003039u;
    return value;
}

static void reset_reader(void)
{
    resets++;
    /* Bit 0x40 of register 0 selects HID; without it the reader restarts as a serial (CDC) device. */
    if (!(registers[0] & 0x40))
    {
        present = 0;
        cdc_node_removed = 0;
    }
}

int HidD_SetFeature(intptr_t handle, uint8_t *report, int32_t length)
{
    if (!is_reader_handle(handle) || length < 9)
        return 0;
    memset(reply, 0, sizeof reply);
    switch (report[1])
    {
    case 0x02:
        reply[1] = registers[report[2]];
        break;
    case 0x01:
        if (report[2] == 0 && !(report[3] & 0x40) && cdc_locked)
            reply[1] = 0x01; /* the switch to serial mode is refused until unlocked */
        else
            registers[report[2]] = report[3];
        break;
    case 0x07:
        memcpy(&reply[1], &serial, 4);
        reply[5] = fw_minor;
        reply[6] = fw_major;
        break;
    case 0x00:
        if (report[2] == 0xFA)
            reset_reader();
        else
            reply[1] = 0x01;
        break;
    case 0x09:
    {
        uint32_t answer;
        memcpy(&answer, &report[2], 4);
        if (answer == 0)
        {
            challenge = 0x6D2B79F5u * ++challenges;
            memcpy(&reply[2], &challenge, 4);
        }
        else if (challenge != 0 && answer == unlock_answer(challenge))
        {
            /* Unlocked: the reader switches itself into serial mode and restarts. */
            cdc_locked = 0;
            challenge = 0;
            registers[0] &= (uint8_t)~0x40;
            reset_reader();
        }
        else
            reply[1] = 0x01;
        break;
    }
    default:
        reply[1] = 0x01;
    }
    return 1;
}

int HidD_GetFeature(intptr_t handle, uint8_t *report, int32_t length)
{
    if (!is_open_handle(handle) || length < 9)
        return 0;
    memcpy(report, reply, 9);
    report[0] = 0;
    return 1;
}

/* ---- setupapi: device information sets ---- */

typedef struct { int interfaces; } DEVICE_SET;

void *SetupDiGetClassDevs(const GUID *class_guid, const void *enumerator, void *parent, int32_t flags)
{
    DEVICE_SET *set = malloc(sizeof *set);
    set->interfaces = (flags & DIGCF_DEVICEINTERFACE) != 0;
    return set;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    if (set == NULL || set == (void *)INVALID_HANDLE)
        return 0;
    free(set);
    return 1;
}

int SetupDiEnumDeviceInterfaces(void *set, void *device, const GUID *guid, int32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index != 0 || !present || memcmp(guid, &hid_guid, sizeof hid_guid) != 0)
    {
        errno = 259; /* ERROR_NO_MORE_ITEMS */
        return 0;
    }
    data->guid = hid_guid;
    data->flags = 1;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, int32_t size, int32_t *required, void *device)
{
    int32_t needed = 4 + (int32_t)strlen(reader_path) + 1;
    if (required != NULL)
        *required = needed;
    if (detail == NULL || size < needed)
    {
        errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    strcpy((char *)detail + 4, reader_path);
    return 1;
}

/* Enumerates the listed device nodes; devInst is the node's index plus one. */
int SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    for (int node = 0, listed = 0; node < 2; node++)
        if (node_listed(node) && listed++ == (int)index)
        {
            data->devInst = (uint32_t)node + 1;
            return 1;
        }
    errno = 259;
    return 0;
}

int32_t CM_Get_Device_ID(uint32_t dev_inst, char *buffer, int32_t length, int32_t flags)
{
    if (dev_inst < 1 || dev_inst > 2)
        return 5; /* CR_INVALID_DEVNODE */
    node_id((int)dev_inst - 1, buffer, (size_t)length);
    return 0;
}

int SetupDiCallClassInstaller(uint32_t function, void *set, SP_DEVINFO_DATA *data)
{
    if (function != 5 || data->devInst < 1 || data->devInst > 2) /* DIF_REMOVE */
        return 0;
    if (data->devInst == 1)
        hid_node_removed = 1;
    else
        cdc_node_removed = 1;
    return 1;
}

/* ---- setupapi: driver store ---- */

static void inf_path(char *out, size_t size, const char *name)
{
    snprintf(out, size, "%s/inf/%s", windows_directory(), name);
}

static long read_file(const char *path, char **content)
{
    FILE *file = fopen(path, "rb");
    if (file == NULL)
        return -1;
    fseek(file, 0, SEEK_END);
    long length = ftell(file);
    fseek(file, 0, SEEK_SET);
    *content = malloc((size_t)length + 1);
    length = (long)fread(*content, 1, (size_t)length, file);
    fclose(file);
    return length;
}

int SetupCopyOEMInf(const char *source, const char *media, int media_type, int style, char *destination, int destination_size, int *required, char **component)
{
    char *content, *other, path[1024], dir[1024];
    long length = read_file(source, &content);
    if (length < 0)
    {
        errno = 2;
        return 0;
    }
    inf_path(dir, sizeof dir, "");
    mkdir(windows_directory(), 0755);
    mkdir(dir, 0755);

    /* A package already in the store is not copied again. */
    for (int n = 0;; n++)
    {
        char name[32];
        snprintf(name, sizeof name, "oem%d.inf", n);
        inf_path(path, sizeof path, name);
        long other_length = read_file(path, &other);
        if (other_length < 0)
            break;
        int same = other_length == length && memcmp(other, content, (size_t)length) == 0;
        free(other);
        if (same)
        {
            free(content);
            return 1;
        }
    }

    FILE *file = fopen(path, "wb");
    if (file == NULL)
    {
        free(content);
        errno = 5;
        return 0;
    }
    fwrite(content, 1, (size_t)length, file);
    fclose(file);
    free(content);
    return 1;
}

int SetupUninstallOEMInf(const char *name, uint32_t flags, void *reserved)
{
    char path[1024];
    inf_path(path, sizeof path, name);
    if (strncasecmp(name, "oem", 3) != 0 || strchr(name, '/') != NULL || unlink(path) != 0)
    {
        errno = 2;
        return 0;
    }
    return 1;
}
