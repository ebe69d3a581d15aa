/*
 * Stand-in for Windows on Linux: the kernel32 and advapi32 functions that
 * SafeNativeMethodsWrapper imports, over the Linux file system. A Linux symbolic
 * link is reported as a symbolic-link reparse point. The last error is errno,
 * which P/Invoke with SetLastError reads.
 */
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((void *)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_FUNCTION 1
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_NOT_A_REPARSE_POINT 4390
#define FSCTL_GET_REPARSE_POINT 0x000900A8u
#define IO_REPARSE_TAG_SYMLINK 0xA000000Cu
#define SE_RESTORE_PRIVILEGE_LUID 18
#define REPARSE_HEADER_SIZE 8
#define SYMLINK_FIXED_SIZE 12
#define SYMLINK_FLAG_RELATIVE 1u

/* The token handle. A file handle is a malloc'ed copy of its path, so no descriptor stays open;
   Mono's SafeFileHandle never hands it to CloseHandle, so that small copy is not freed. */
static int process_token;

/* UTF-16 to UTF-8; returns a malloc'ed string. */
static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
        length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (out == NULL)
        return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out; returns the number of UTF-16 units written. */
static size_t utf8_to_utf16(const char *text, uint16_t *out)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        for (; more > 0 && (*s & 0xC0) == 0x80; more--)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 + (c >> 10));
            out[n++] = (uint16_t)(0xDC00 + (c & 0x3FF));
        } else {
            out[n++] = (uint16_t)c;
        }
    }
    return n;
}

static void put16(unsigned char *buffer, size_t offset, uint16_t value)
{
    memcpy(buffer + offset, &value, sizeof value);
}

static void put32(unsigned char *buffer, size_t offset, uint32_t value)
{
    memcpy(buffer + offset, &value, sizeof value);
}

void *CreateFileW(const uint16_t *fileName, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *templateFile)
{
    struct stat st;
    char *path = utf16_to_utf8(fileName);
    if (path == NULL) {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    if (lstat(path, &st) != 0) {
        int error = errno;
        free(path);
        errno = error == ENOENT ? ERROR_FILE_NOT_FOUND
              : error == EACCES ? ERROR_ACCESS_DENIED : ERROR_PATH_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    errno = 0;
    return path;
}

int32_t DeviceIoControl(void *device, uint32_t code, void *in, uint32_t inSize, void *out,
                        uint32_t outSize, uint32_t *bytesReturned, void *overlapped)
{
    char target[PATH_MAX];
    struct stat st;
    if (device == NULL || device == INVALID_HANDLE_VALUE || device == &process_token) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (code != FSCTL_GET_REPARSE_POINT) {
        errno = ERROR_INVALID_FUNCTION;
        return 0;
    }
    ssize_t length;
    if (lstat(device, &st) != 0 || !S_ISLNK(st.st_mode)
        || (length = readlink(device, target, sizeof target - 1)) < 0) {
        errno = ERROR_NOT_A_REPARSE_POINT;
        return 0;
    }
    target[length] = 0;

    /* Substitute name "\??\" + text, then print name text, both UTF-16; as on Windows, a
       relative target has no prefix and is flagged relative. */
    uint16_t names[2 * PATH_MAX + 4];
    int relative = target[0] != '/';
    size_t prefix = relative ? 0 : utf8_to_utf16("\\??\\", names);
    size_t printLength = utf8_to_utf16(target, names + prefix);
    size_t substituteLength = prefix + printLength;
    memcpy(names + substituteLength, names + prefix, printLength * sizeof(uint16_t));
    size_t pathBytes = (substituteLength + printLength) * sizeof(uint16_t);
    size_t total = REPARSE_HEADER_SIZE + SYMLINK_FIXED_SIZE + pathBytes;
    if (out == NULL || outSize < total) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }

    unsigned char *buffer = out;
    put32(buffer, 0, IO_REPARSE_TAG_SYMLINK);
    put16(buffer, 4, (uint16_t)(SYMLINK_FIXED_SIZE + pathBytes));
    put16(buffer, 6, 0);
    put16(buffer, 8, 0);
    put16(buffer, 10, (uint16_t)(substituteLength * sizeof(uint16_t)));
    put16(buffer, 12, (uint16_t)(substituteLength * sizeof(uint16_t)));
    put16(buffer, 14, (uint16_t)(printLength * sizeof(uint16_t)));
    put32(buffer, 16, relative ? SYMLINK_FLAG_RELATIVE : 0);
    memcpy(buffer + REPARSE_HEADER_SIZE + SYMLINK_FIXED_SIZE, names, pathBytes);
    if (bytesReturned != NULL)
        *bytesReturned = (uint32_t)total;
    errno = 0;
    return 1;
}

void *GetCurrentProcess(void)
{
    return (void *)-1;
}

int32_t OpenProcessToken(void *process, uint32_t access, void **token)
{
    *token = &process_token;
    errno = 0;
    return 1;
}

int32_t LookupPrivilegeValueW(const uint16_t *systemName, const uint16_t *name, int64_t *luid)
{
    char *text = utf16_to_utf8(name);
    int known = text != NULL && strcmp(text, "SeRestorePrivilege") == 0;
    free(text);
    if (!known) {
        errno = ERROR_NO_SUCH_PRIVILEGE;
        return 0;
    }
    *luid = SE_RESTORE_PRIVILEGE_LUID;
    errno = 0;
    return 1;
}

/* The restore privilege is held when the process runs as root. */
int32_t AdjustTokenPrivileges(void *token, int32_t disableAll, void *newState, uint32_t length,
                              void *previousState, uint32_t *returnLength)
{
    if (token != &process_token) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    errno = geteuid() == 0 ? 0 : ERROR_NOT_ALL_ASSIGNED;
    return 1;
}

int32_t CloseHandle(void *handle)
{
    if (handle == NULL || handle == INVALID_HANDLE_VALUE) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (handle != &process_token)
        free(handle);
    errno = 0;
    return 1;
}
