/*
 * Stand-in for the Windows host's kernel32.dll on Linux (libkernel32.so, mapped by API.dll.config).
 * It holds only the kernel32 functions that the project's code calls and does their work on this
 * machine's files. Paths come as UTF-8 (Mono marshals them so); a leading "\\?\" is dropped and
 * '\' is read as '/'. Win32 error codes are handed back through errno (SetLastError).
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NO_MORE_FILES 18
#define ERROR_FILE_EXISTS 80
#define ERROR_DISK_FULL 112
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_DIRECTORY 267
#define INVALID_HANDLE ((intptr_t)-1)

/* WIN32_FIND_DATAW as API.Win32Native declares it: 592 bytes. */
typedef struct {
    uint32_t attributes;
    uint32_t creation[2], access[2], write[2]; /* FILETIME: low, high */
    uint32_t size_high, size_low;
    uint32_t reserved0, reserved1;
    uint16_t file_name[260];
    uint16_t alternate[14];
} find_data;

typedef struct {
    DIR *dir;
    char *pattern;
} find_handle;

static int fail(int code)
{
    errno = code;
    return 0;
}

static int win32_error(int e, int not_found)
{
    switch (e) {
    case ENOENT: return not_found;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case ENOSPC: return ERROR_DISK_FULL;
    default: return ERROR_ACCESS_DENIED;
    }
}

static char *unix_path(const char *path)
{
    if (strncmp(path, "\\\\?\\", 4) == 0)
        path += 4;
    char *p = strdup(path);
    for (char *c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

/* UTF-8 to UTF-16; writes at most max units, returns the count the whole string needs. */
static int utf16(const char *s, uint16_t *out, int max)
{
    int n = 0;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        uint32_t c = *u++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        for (; more && (*u & 0xC0) == 0x80; more--)
            c = (c << 6) | (*u++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 1 < max) {
                out[n] = 0xD800 | ((c - 0x10000) >> 10);
                out[n + 1] = 0xDC00 | (c & 0x3FF);
            }
            n += 2;
        } else {
            if (n < max)
                out[n] = c;
            n++;
        }
    }
    return n;
}

static void filetime(uint32_t ft[2], struct timespec t)
{
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + t.tv_nsec / 100;
    ft[0] = (uint32_t)ticks;
    ft[1] = (uint32_t)(ticks >> 32);
}

static void fill(find_data *d, const char *name, const struct stat *st)
{
    memset(d, 0, sizeof *d);
    d->attributes = S_ISDIR(st->st_mode) ? 0x10 : 0x80;
    if (S_ISLNK(st->st_mode)) {
        d->attributes = 0x400;      /* FILE_ATTRIBUTE_REPARSE_POINT */
        d->reserved0 = 0xA000000C;  /* IO_REPARSE_TAG_SYMLINK */
    }
    filetime(d->creation, st->st_ctim);
    filetime(d->access, st->st_atim);
    filetime(d->write, st->st_mtim);
    d->size_high = (uint32_t)((uint64_t)st->st_size >> 32);
    d->size_low = (uint32_t)st->st_size;
    utf16(name, d->file_name, 259);
}

static int next_match(find_handle *h, find_data *d)
{
    struct dirent *e;
    struct stat st;
    while (h->dir && (e = readdir(h->dir)) != NULL) {
        if (fnmatch(h->pattern, e->d_name, 0) == 0
            && fstatat(dirfd(h->dir), e->d_name, &st, AT_SYMLINK_NOFOLLOW) == 0) {
            fill(d, e->d_name, &st);
            return 1;
        }
    }
    return fail(ERROR_NO_MORE_FILES);
}

int FindClose(intptr_t handle)
{
    find_handle *h = (find_handle *)handle;
    if (h->dir)
        closedir(h->dir);
    free(h->pattern);
    free(h);
    return 1;
}

intptr_t FindFirstFileW(const char *name, find_data *data)
{
    char *path = unix_path(name);
    char *slash = strrchr(path, '/');
    char *last = slash ? slash + 1 : path;
    find_handle *h = calloc(1, sizeof *h);
    struct stat st;
    int error = 0;

    if (strpbrk(last, "*?")) {
        /* A wildcard lists the folder, "." and ".." included, as Windows does. */
        h->pattern = strdup(last);
        *last = '\0';
        h->dir = opendir(slash ? path : ".");
        if (!h->dir)
            error = win32_error(errno, ERROR_PATH_NOT_FOUND);
        else if (!next_match(h, data))
            error = ERROR_FILE_NOT_FOUND;
    } else if (lstat(path, &st) == 0) {
        fill(data, last, &st);
    } else {
        error = win32_error(errno, ERROR_FILE_NOT_FOUND);
    }
    free(path);
    if (error) {
        FindClose((intptr_t)h);
        errno = error;
        return INVALID_HANDLE;
    }
    return (intptr_t)h;
}

int FindNextFileW(intptr_t handle, find_data *data)
{
    return next_match((find_handle *)handle, data);
}

int CreateDirectoryW(const char *name, void *security)
{
    char *path = unix_path(name);
    int r = mkdir(path, 0777);
    int e = errno;
    free(path);
    return r == 0 ? 1 : fail(win32_error(e, ERROR_PATH_NOT_FOUND));
}

int RemoveDirectoryW(const char *name)
{
    char *path = unix_path(name);
    int r = rmdir(path);
    int e = errno;
    free(path);
    if (r == 0)
        return 1;
    return fail(e == EEXIST ? ERROR_DIR_NOT_EMPTY : e == ENOTDIR ? ERROR_DIRECTORY : win32_error(e, ERROR_FILE_NOT_FOUND));
}

int DeleteFileW(const char *name)
{
    char *path = unix_path(name);
    struct stat st;
    int r = -1;
    if (lstat(path, &st) == 0 && S_ISDIR(st.st_mode))
        errno = EISDIR;
    else
        r = unlink(path);
    int e = errno;
    free(path);
    return r == 0 ? 1 : fail(win32_error(e, ERROR_FILE_NOT_FOUND));
}

/* Copies the bytes and, as Windows does, gives the copy the source's times. */
int CopyFileW(const char *source, const char *destination, int fail_if_exists)
{
    char *src = unix_path(source), *dst = unix_path(destination);
    int in = open(src, O_RDONLY), out = -1, error = 0;
    struct stat st;
    char buf[65536];
    ssize_t n;

    if (in < 0 || fstat(in, &st) != 0)
        error = win32_error(errno, ERROR_FILE_NOT_FOUND);
    else if (S_ISDIR(st.st_mode))
        error = ERROR_ACCESS_DENIED;
    else if ((out = open(dst, O_WRONLY | O_CREAT | O_TRUNC | (fail_if_exists ? O_EXCL : 0), st.st_mode & 0777)) < 0)
        error = errno == EEXIST ? ERROR_FILE_EXISTS : win32_error(errno, ERROR_PATH_NOT_FOUND);
    while (!error && (n = read(in, buf, sizeof buf)) != 0) {
        for (ssize_t done = 0, w; !error && n > 0 && done < n; done += w)
            if ((w = write(out, buf + done, n - done)) < 0)
                error = win32_error(errno, ERROR_FILE_NOT_FOUND);
        if (n < 0)
            error = win32_error(errno, ERROR_FILE_NOT_FOUND);
    }
    if (!error) {
        struct timespec times[2] = { st.st_atim, st.st_mtim };
        futimens(out, times);
    }
    if (in >= 0)
        close(in);
    if (out >= 0)
        close(out);
    free(src);
    free(dst);
    return error ? fail(error) : 1;
}

/* No progress routine is called; flag 1 is COPY_FILE_FAIL_IF_EXISTS. */
int CopyFileEx(const char *source, const char *destination, void *progress, void *data, int cancel, uint32_t flags)
{
    return CopyFileW(source, destination, flags & 1);
}

intptr_t CreateFileW(const char *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t attributes, void *template_file)
{
    /* CREATE_NEW, CREATE_ALWAYS, OPEN_EXISTING, OPEN_ALWAYS, TRUNCATE_EXISTING */
    static const int flags[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    char *path = unix_path(name);
    int mode = (access & 0x80000000) ? ((access & 0x40000000) ? O_RDWR : O_RDONLY) : O_WRONLY;
    int fd = open(path, mode | (disposition < 6 ? flags[disposition] : 0), 0666);
    int e = errno;
    free(path);
    if (fd < 0) {
        errno = e == EEXIST ? ERROR_FILE_EXISTS : win32_error(e, ERROR_PATH_NOT_FOUND);
        return INVALID_HANDLE;
    }
    return fd;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0 ? 1 : fail(6); /* ERROR_INVALID_HANDLE */
}

/*
 * The absolute form of a path, written with '\': relative paths are taken from the current
 * folder, repeated separators collapsed, "." and ".." resolved, a trailing separator kept.
 * A buffer too small gets nothing and the length needed, null included, is returned.
 */
int GetFullPathNameW(const char *name, int length, uint16_t *buffer, void *file_part)
{
    char cwd[4096] = "";
    if (name[0] != '/' && name[0] != '\\' && !getcwd(cwd, sizeof cwd))
        return fail(ERROR_PATH_NOT_FOUND);
    size_t size = strlen(cwd) + strlen(name) + 3;
    char *joined = malloc(size), *full = malloc(size);
    char *save, *part;
    size_t n = 0;

    strcpy(joined, cwd);
    strcat(joined, "/");
    strcat(joined, name);
    for (part = strtok_r(joined, "/\\", &save); part; part = strtok_r(NULL, "/\\", &save)) {
        if (strcmp(part, ".") == 0)
            continue;
        if (strcmp(part, "..") == 0) {
            while (n > 0 && full[--n] != '\\')
                ;
            continue;
        }
        full[n++] = '\\';
        strcpy(full + n, part);
        n += strlen(part);
    }
    size_t end = strlen(name);
    if (n == 0 || (end > 0 && (name[end - 1] == '/' || name[end - 1] == '\\')))
        full[n++] = '\\';
    full[n] = '\0';

    int needed = utf16(full, NULL, 0);
    if (needed + 1 > length) {
        needed++;
    } else {
        utf16(full, buffer, length);
        buffer[needed] = 0;
    }
    free(joined);
    free(full);
    return needed;
}

/* This machine has no 8.3 names: as Windows does on such a volume, the path itself. */
uint32_t GetShortPathName(const char *long_path, char *short_path, uint32_t length)
{
    char *path = unix_path(long_path);
    struct stat st;
    int r = stat(path, &st);
    int e = errno;
    free(path);
    if (r != 0)
        return fail(win32_error(e, ERROR_FILE_NOT_FOUND));
    uint32_t n = strlen(long_path);
    if (n + 1 > length)
        return n + 1;
    strcpy(short_path, long_path);
    return n;
}
