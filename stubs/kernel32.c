/*
 * Stand-in for the Windows calls that Telmetra.Lib imports from kernel32.dll and advapi32.dll,
 * built into libkernel32.so and mapped by Telmetra.Lib.dll.config. The working folder stands for
 * the machine: drive letter X is in use when it holds a folder named "X:", and physical disk N is
 * the file "PhysicalDriveN". Events are real manual-reset events; files are real files; a security
 * descriptor is stored on its file as the extended attribute "user.ntsd".
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <sys/xattr.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((void *)-1)
#define WAIT_TIMEOUT 0x102
#define IOCTL_DISK_GET_LENGTH_INFO 0x7405C

typedef struct
{
    int is_event;
    int fd;
    int signalled;
    pthread_mutex_t mutex;
    pthread_cond_t cond;
} handle_t;

/* UTF-16 to a newly allocated UTF-8 string; \\.\PhysicalDriveN becomes PhysicalDriveN. */
static char *to_utf8(const uint16_t *s)
{
    static const uint16_t device[] = { '\\', '\\', '.', '\\' };
    if (memcmp(s, device, sizeof device) == 0)
        s += 4;
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else if (c < 0x800)
            *p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            *p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
        else
            *p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 0x3F), *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
    }
    *p = 0;
    return out;
}

uint32_t GetLogicalDrives(void)
{
    uint32_t drives = 0;
    char name[3] = "A:";
    struct stat st;
    for (int i = 0; i < 26; i++)
    {
        name[0] = 'A' + i;
        if (stat(name, &st) == 0 && S_ISDIR(st.st_mode))
            drives |= 1u << i;
    }
    return drives;
}

void *CreateEventW(void *attributes, int manualReset, int initialState, const uint16_t *name)
{
    handle_t *h = calloc(1, sizeof *h);
    h->is_event = 1;
    h->signalled = initialState;
    pthread_mutex_init(&h->mutex, NULL);
    pthread_cond_init(&h->cond, NULL);
    return h;
}

int SetEvent(handle_t *h)
{
    pthread_mutex_lock(&h->mutex);
    h->signalled = 1;
    pthread_cond_broadcast(&h->cond);
    pthread_mutex_unlock(&h->mutex);
    return 1;
}

uint32_t WaitForSingleObject(handle_t *h, uint32_t milliseconds)
{
    struct timeval now;
    struct timespec until;
    gettimeofday(&now, NULL);
    uint64_t ns = (uint64_t)now.tv_usec * 1000 + (uint64_t)milliseconds * 1000000;
    until.tv_sec = now.tv_sec + ns / 1000000000;
    until.tv_nsec = ns % 1000000000;

    pthread_mutex_lock(&h->mutex);
    int rc = 0;
    while (!h->signalled && rc != ETIMEDOUT)
        rc = pthread_cond_timedwait(&h->cond, &h->mutex, &until);
    int signalled = h->signalled;
    pthread_mutex_unlock(&h->mutex);
    return signalled ? 0 : WAIT_TIMEOUT;
}

int CloseHandle(handle_t *h)
{
    if (h->is_event)
    {
        pthread_cond_destroy(&h->cond);
        pthread_mutex_destroy(&h->mutex);
    }
    else
        close(h->fd);
    free(h);
    return 1;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *attributes,
                  uint32_t disposition, uint32_t flags, void *templateFile)
{
    /* The library opens existing files and disks for reading only. */
    char *path = to_utf8(name);
    int fd = open(path, O_RDONLY);
    free(path);
    if (fd < 0)
        return INVALID_HANDLE_VALUE;
    handle_t *h = calloc(1, sizeof *h);
    h->fd = fd;
    return h;
}

int ReadFile(handle_t *h, void *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
    ssize_t n = read(h->fd, buffer, count);
    if (read_count)
        *read_count = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}

int SetFilePointerEx(handle_t *h, int64_t distance, int64_t *newPosition, uint32_t method)
{
    off_t pos = lseek(h->fd, distance, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
    if (newPosition && pos >= 0)
        *newPosition = pos;
    return pos >= 0;
}

int DeviceIoControl(handle_t *h, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize,
                    uint32_t *returned, void *overlapped)
{
    struct stat st;
    if (code != IOCTL_DISK_GET_LENGTH_INFO || outSize < 8 || fstat(h->fd, &st) != 0)
        return 0;
    *(int64_t *)out = st.st_size;
    if (returned)
        *returned = 8;
    return 1;
}

/* Length of a self-relative descriptor: the header and every SID or ACL it points to. */
static size_t descriptor_length(const uint8_t *sd)
{
    size_t length = 20;
    for (int i = 0; i < 4; i++)
    {
        uint32_t offset;
        memcpy(&offset, sd + 4 + 4 * i, 4);
        if (offset == 0)
            continue;
        /* owner and group are SIDs (8 bytes and 4 per sub-authority); SACL and DACL carry their size */
        size_t size = i < 2 ? 8 + 4 * (size_t)sd[offset + 1] : (size_t)(sd[offset + 2] | sd[offset + 3] << 8);
        if (offset + size > length)
            length = offset + size;
    }
    return length;
}

int SetFileSecurityW(const uint16_t *name, uint32_t information, const uint8_t *descriptor)
{
    char *path = to_utf8(name);
    int rc = setxattr(path, "user.ntsd", descriptor, descriptor_length(descriptor), 0);
    free(path);
    return rc == 0;
}
