/*
 * Stand-in for the kernel32 calls of Cuistot's Windows layer (Infrastructure.Windows Interops: SetComputerNameEx,
 * CreateFile, DeviceIoControl, CloseHandle), which Linux lacks: built as libkernel32.so beside the
 * assemblies, where .NET finds [DllImport("kernel32")] by name. The state is kept in the stand-in
 * state folder ($CUISTOT_STANDIN_STATE, default: cuistot-standins in the temporary folder):
 * - computername.txt: the physical DNS host name set by SetComputerNameEx (Windows applies it at the
 *   next restart, so the running name does not change);
 * - diskcache-X.txt: the DISK_CACHE_INFORMATION of disk \\.\X: as IOCTL_DISK_SET_CACHE_INFORMATION
 *   leaves it; a disk never set has its read and write caches on, as Windows sets internal disks.
 * Failures set errno to the Win32 error code, which Marshal.GetLastWin32Error reads off Windows.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define IOCTL_DISK_GET_CACHE_INFORMATION 0x000740d4u
#define IOCTL_DISK_SET_CACHE_INFORMATION 0x0007c0d8u

typedef struct
{
    uint8_t ParametersSavable;
    uint8_t ReadCacheEnabled;
    uint8_t WriteCacheEnabled;
    int32_t ReadRetentionPriority;
    int32_t WriteRetentionPriority;
    uint16_t DisablePrefetchTransferLength;
    uint16_t PrefetchScalar;
    uint16_t PrefetchMinimum;
    uint16_t PrefetchMaximum;
    uint16_t PrefetchMaximumBlocks;
} DISK_CACHE_INFORMATION;

/* A handle from CreateFile: the letter of the disk it opened. */
typedef struct
{
    char drive;
} DISK_HANDLE;

static const char *CACHE_FORMAT = "ParametersSavable=%hhu ReadCacheEnabled=%hhu WriteCacheEnabled=%hhu ReadRetentionPriority=%d "
    "WriteRetentionPriority=%d DisablePrefetchTransferLength=%hu PrefetchScalar=%hu PrefetchMinimum=%hu PrefetchMaximum=%hu "
    "PrefetchMaximumBlocks=%hu\n";

/* The stand-in state folder joined with name. */
static void state_path(char *buffer, size_t size, const char *name)
{
    const char *folder = getenv("CUISTOT_STANDIN_STATE");
    const char *tmp = getenv("TMPDIR");
    char fallback[2048];
    if (folder == NULL || *folder == 0)
    {
        snprintf(fallback, sizeof fallback, "%s/cuistot-standins", tmp != NULL && *tmp != 0 ? tmp : "/tmp");
        folder = fallback;
    }
    mkdir(folder, 0777);
    snprintf(buffer, size, "%s/%s", folder, name);
}

/* UTF-16 (the Unicode strings of the calls) to UTF-8. */
static void to_utf8(const uint16_t *text, char *buffer, size_t size)
{
    size_t n = 0;
    for (; *text != 0 && n + 4 < size; text++)
    {
        uint32_t c = *text;
        if (c >= 0xd800 && c < 0xdc00 && text[1] >= 0xdc00 && text[1] < 0xe000)
        {
            c = 0x10000 + ((c - 0xd800) << 10) + (*++text - 0xdc00);
        }
        if (c < 0x80)
        {
            buffer[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            buffer[n++] = (char)(0xc0 | (c >> 6));
            buffer[n++] = (char)(0x80 | (c & 0x3f));
        }
        else if (c < 0x10000)
        {
            buffer[n++] = (char)(0xe0 | (c >> 12));
            buffer[n++] = (char)(0x80 | ((c >> 6) & 0x3f));
            buffer[n++] = (char)(0x80 | (c & 0x3f));
        }
        else
        {
            buffer[n++] = (char)(0xf0 | (c >> 18));
            buffer[n++] = (char)(0x80 | ((c >> 12) & 0x3f));
            buffer[n++] = (char)(0x80 | ((c >> 6) & 0x3f));
            buffer[n++] = (char)(0x80 | (c & 0x3f));
        }
    }
    buffer[n] = 0;
}

int SetComputerNameEx(int nameType, const uint16_t *lpBuffer)
{
    char name[1024], path[4096];
    FILE *file;
    (void)nameType;
    if (lpBuffer == NULL || *lpBuffer == 0)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    to_utf8(lpBuffer, name, sizeof name);
    state_path(path, sizeof path, "computername.txt");
    if ((file = fopen(path, "w")) == NULL)
    {
        return 0;
    }
    fprintf(file, "%s\n", name);
    fclose(file);
    return 1;
}

/* Opens the disk device \\.\X: (the only files the Windows layer opens). */
intptr_t CreateFile(const uint16_t *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode, uint32_t lpSecurityAttributes,
    uint32_t dwCreationDisposition, uint32_t dwFlagsAndAttributes, uint32_t hTemplateFile)
{
    char name[1024];
    DISK_HANDLE *handle;
    (void)dwDesiredAccess; (void)dwShareMode; (void)lpSecurityAttributes; (void)dwCreationDisposition; (void)dwFlagsAndAttributes; (void)hTemplateFile;
    to_utf8(lpFileName, name, sizeof name);
    if (strlen(name) != 6 || strncmp(name, "\\\\.\\", 4) != 0 || name[4] < 'A' || name[4] > 'Z' || name[5] != ':')
    {
        errno = ERROR_FILE_NOT_FOUND;
        return -1;
    }
    handle = malloc(sizeof *handle);
    handle->drive = name[4];
    return (intptr_t)handle;
}

int DeviceIoControl(intptr_t hDevice, uint32_t dwIoControlCode, void *lpInBuffer, uint32_t nInBufferSize,
    void *lpOutBuffer, uint32_t nOutBufferSize, uint32_t *lpBytesReturned, uint32_t lpOverlapped)
{
    char name[32], path[4096];
    DISK_CACHE_INFORMATION info = { 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
    FILE *file;
    (void)lpOverlapped;
    if (hDevice <= 0)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    snprintf(name, sizeof name, "diskcache-%c.txt", ((DISK_HANDLE *)hDevice)->drive);
    state_path(path, sizeof path, name);
    if (lpBytesReturned != NULL)
    {
        *lpBytesReturned = 0;
    }

    if (dwIoControlCode == IOCTL_DISK_GET_CACHE_INFORMATION)
    {
        if (lpOutBuffer == NULL || nOutBufferSize < sizeof info)
        {
            errno = ERROR_INVALID_PARAMETER;
            return 0;
        }
        if ((file = fopen(path, "r")) != NULL)
        {
            if (fscanf(file, CACHE_FORMAT, &info.ParametersSavable, &info.ReadCacheEnabled, &info.WriteCacheEnabled,
                    &info.ReadRetentionPriority, &info.WriteRetentionPriority, &info.DisablePrefetchTransferLength,
                    &info.PrefetchScalar, &info.PrefetchMinimum, &info.PrefetchMaximum, &info.PrefetchMaximumBlocks) != 10)
            {
                fclose(file);
                errno = ERROR_NOT_SUPPORTED;
                return 0;
            }
            fclose(file);
        }
        memcpy(lpOutBuffer, &info, sizeof info);
        if (lpBytesReturned != NULL)
        {
            *lpBytesReturned = sizeof info;
        }
        return 1;
    }

    if (dwIoControlCode == IOCTL_DISK_SET_CACHE_INFORMATION)
    {
        if (lpInBuffer == NULL || nInBufferSize < sizeof info)
        {
            errno = ERROR_INVALID_PARAMETER;
            return 0;
        }
        memcpy(&info, lpInBuffer, sizeof info);
        if ((file = fopen(path, "w")) == NULL)
        {
            return 0;
        }
        fprintf(file, CACHE_FORMAT, info.ParametersSavable, info.ReadCacheEnabled, info.WriteCacheEnabled,
            info.ReadRetentionPriority, info.WriteRetentionPriority, info.DisablePrefetchTransferLength,
            info.PrefetchScalar, info.PrefetchMinimum, info.PrefetchMaximum, info.PrefetchMaximumBlocks);
        fclose(file);
        return 1;
    }

    errno = ERROR_NOT_SUPPORTED;
    return 0;
}

int CloseHandle(intptr_t hObject)
{
    if (hObject <= 0)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free((DISK_HANDLE *)hObject);
    return 1;
}
