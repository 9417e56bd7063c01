/* Stand-in for the Windows DLLs the worker calls (kernel32, advapi32, shell32, version,
 * wintrust, crypt32) when it runs under Mono on Linux. Built by src/InstallWorker.csproj into
 * the worker's output folder; stubs/windows/App.config maps each DLL here. It answers the
 * worker's calls the way Windows would, on Linux's own objects: handles are file descriptors,
 * a user is the SID S-1-22-1-<uid>, a pipe is a Unix socket. See shared/standin.md. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/un.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;
#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)
#define FD(h) ((int)(intptr_t)(h))
#define HND(fd) ((HANDLE)(intptr_t)(fd))

/* ---- errors: a failing call leaves the Win32 code in errno ---- */

static int win32_error(int e)
{
    switch (e) {
    case ENOENT: return 2;      /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;     /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: case EISDIR: return 5;   /* ERROR_ACCESS_DENIED */
    case EBADF: return 6;       /* ERROR_INVALID_HANDLE */
    case EEXIST: return 183;    /* ERROR_ALREADY_EXISTS */
    case ESRCH: case EINVAL: return 87;   /* ERROR_INVALID_PARAMETER */
    case EPIPE: case ECONNRESET: return 109;   /* ERROR_BROKEN_PIPE */
    default: return 31;         /* ERROR_GEN_FAILURE */
    }
}

static BOOL fail(int code) { errno = code; return 0; }
static BOOL fail_errno(void) { return fail(win32_error(errno)); }

/* ---- strings: UTF-16 in and out ---- */

static char *utf8(const WCHAR *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

/* Writes s as UTF-16 into out (room for cap chars, terminator included) when out is given;
 * returns the length in chars without the terminator. */
static size_t utf16(const char *s, WCHAR *out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c >= 0x10000) {
            if (out && n + 2 < cap) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + (c & 0x3FF); }
            n += 2;
        } else {
            if (out && n + 1 < cap) out[n] = c;
            n++;
        }
    }
    if (out && cap) out[n < cap ? n : cap - 1] = 0;
    return n;
}

/* "X:\a\b.exe" names "/a/b.exe"; other paths are used as they are. */
static char *unix_path(const WCHAR *w)
{
    char *s = utf8(w);
    if (((s[0] | 32) >= 'a' && (s[0] | 32) <= 'z') && s[1] == ':' && (s[2] == '\\' || s[2] == '/')) {
        memmove(s, s + 2, strlen(s + 2) + 1);
        for (char *p = s; *p; p++) if (*p == '\\') *p = '/';
    }
    return s;
}

/* ---- processes: a process handle is a pidfd ---- */

static int pid_of(HANDLE h)
{
    char path[64], line[128];
    snprintf(path, sizeof path, "/proc/self/fdinfo/%d", FD(h));
    FILE *f = fopen(path, "re");
    int pid = -1;
    if (!f) return -1;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "Pid: %d", &pid) == 1) break;
    fclose(f);
    return pid;
}

/* Whether file is the runtime running this process (/proc/self/exe). */
static int is_this_runtime(const char *file)
{
    char self[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    return n > 0 && (self[n] = 0, strcmp(file, self) == 0);
}

static int ends_in_exe(const char *arg)
{
    size_t len = strlen(arg);
    return len >= 4 && strcmp(arg + len - 4, ".exe") == 0;
}

/* Reads the NUL-separated arguments of /proc/PID/cmdline; returns their length, or -1. */
static ssize_t read_cmdline(const char *pid, char *cmd, size_t cap)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%s/cmdline", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    ssize_t n = fd < 0 ? -1 : read(fd, cmd, cap - 1);
    if (fd >= 0) close(fd);
    if (n > 0) cmd[n] = 0;
    return n > 0 ? n : -1;
}

/* The program of a process: /proc/PID/exe, or, for a process of this same runtime, its first
 * argument that ends in ".exe", made absolute against its working directory. */
static int program_of(int pid, char *out, size_t cap)
{
    char path[64], exe[PATH_MAX], cmd[8192], cwd[PATH_MAX];
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t n = readlink(path, exe, sizeof exe - 1), m;
    if (n < 0) return -1;
    exe[n] = 0;
    if (!is_this_runtime(exe)) { snprintf(out, cap, "%s", exe); return 0; }
    snprintf(path, sizeof path, "%d", pid);
    if ((n = read_cmdline(path, cmd, sizeof cmd)) < 0) return -1;
    for (char *a = cmd; a < cmd + n; a += strlen(a) + 1) {
        if (!ends_in_exe(a)) continue;
        snprintf(path, sizeof path, "/proc/%d/cwd", pid);
        if (a[0] == '/' || (m = readlink(path, cwd, sizeof cwd - 1)) < 0) { snprintf(out, cap, "%s", a); return 0; }
        cwd[m] = 0;
        snprintf(out, cap, "%s/%s", cwd, a);
        return 0;
    }
    snprintf(out, cap, "%s", exe);
    return 0;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    int fd = syscall(SYS_pidfd_open, (pid_t)pid, 0);
    if (fd < 0) { fail_errno(); return NULL; }
    return HND(fd);
}

DWORD GetProcessId(HANDLE h)
{
    int pid = pid_of(h);
    if (pid <= 0) { fail(6); return 0; }
    return pid;
}

BOOL CloseHandle(HANDLE h)
{
    return close(FD(h)) == 0 ? 1 : fail_errno();
}

typedef struct { DWORD low, high; } FILETIME;

static void to_filetime(FILETIME *ft, uint64_t t) { ft->low = (DWORD)t; ft->high = (DWORD)(t >> 32); }

#define EPOCH_1601 116444736000000000ULL

/* Creation time: /proc/PID/stat field 22 (ticks since boot) plus btime from /proc/stat. */
BOOL GetProcessTimes(HANDLE h, FILETIME *creation, FILETIME *exit, FILETIME *kernel, FILETIME *user)
{
    char path[64], buf[1024], *p;
    int pid = pid_of(h);
    if (pid <= 0) return fail(5);
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return fail_errno();
    ssize_t n = read(fd, buf, sizeof buf - 1);
    close(fd);
    if (n <= 0 || !(p = strrchr((buf[n] = 0, buf), ')'))) return fail(31);
    unsigned long long ticks = 0, btime = 0;
    for (int field = 2; field < 22 && p; field++) p = strchr(p + 1, ' ');
    if (!p || sscanf(p + 1, "%llu", &ticks) != 1) return fail(31);
    FILE *f = fopen("/proc/stat", "re");
    if (!f) return fail_errno();
    while (fgets(buf, sizeof buf, f) && sscanf(buf, "btime %llu", &btime) != 1) {}
    fclose(f);
    long hz = sysconf(_SC_CLK_TCK);
    to_filetime(creation, EPOCH_1601 + (btime + ticks / hz) * 10000000ULL + ticks % hz * (10000000ULL / hz));
    to_filetime(exit, 0); to_filetime(kernel, 0); to_filetime(user, 0);
    return 1;
}

DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    struct pollfd p = { FD(h), POLLIN, 0 };
    int r;
    while ((r = poll(&p, 1, ms == 0xFFFFFFFF ? -1 : (int)ms)) < 0 && errno == EINTR) {}
    if (r < 0) { fail_errno(); return 0xFFFFFFFF; }
    return r == 0 ? 0x102 /* WAIT_TIMEOUT */ : 0 /* WAIT_OBJECT_0 */;
}

BOOL QueryFullProcessImageNameW(HANDLE h, DWORD flags, WCHAR *name, DWORD *size)
{
    char prog[PATH_MAX + 64];
    int pid = pid_of(h);
    if (pid <= 0 || program_of(pid, prog, sizeof prog) < 0) return fail(pid <= 0 ? 6 : 5);
    size_t n = utf16(prog, NULL, 0);
    if (n + 1 > *size) return fail(122);   /* ERROR_INSUFFICIENT_BUFFER */
    utf16(prog, name, *size);
    *size = n;
    return 1;
}

/* ---- starting programs ---- */

/* Starts argv with standard input from /dev/null, standard output and error on out (-1:
 * /dev/null too), in dir when one is given, and no other descriptor of this process. Returns
 * its pid once it has started, or -1 with errno set. */
static pid_t spawn(char *const argv[], int out, const char *dir)
{
    int report[2], e = 0;
    if (pipe2(report, O_CLOEXEC) < 0) return -1;
    pid_t pid = fork();
    if (pid == 0) {
        int null = open("/dev/null", O_RDWR);
        dup2(null, 0); dup2(out < 0 ? null : out, 1); dup2(out < 0 ? null : out, 2);
        syscall(SYS_close_range, 3, ~0U, 4 /* CLOSE_RANGE_CLOEXEC */);
        if (dir && chdir(dir) < 0) {}
        execvp(argv[0], argv);
        e = errno;
        if (write(report[1], &e, sizeof e) < 0) {}
        _exit(127);
    }
    if (pid < 0) e = errno;
    close(report[1]);
    ssize_t got = 0;
    while (pid > 0 && (got = read(report[0], &e, sizeof e)) < 0 && errno == EINTR) {}
    close(report[0]);
    if (pid > 0 && got == sizeof e) waitpid(pid, NULL, 0);
    if (pid < 0 || got == sizeof e) { errno = e; return -1; }
    return pid;
}

/* ---- ShellExecuteEx: "runas" starts the program with no prompt ---- */

typedef struct {
    DWORD cbSize, fMask;
    void *hwnd;
    const WCHAR *lpVerb, *lpFile, *lpParameters, *lpDirectory;
    int nShow;
    void *hInstApp, *lpIDList;
    const WCHAR *lpClass;
    void *hkeyClass;
    DWORD dwHotKey;
    HANDLE hIcon, hProcess;
} SHELLEXECUTEINFOW;

#define SEE_MASK_NOCLOSEPROCESS 0x40

/* Splits a command line by the Windows rules: 2n backslashes before a quote give n and the
 * quote toggles quoting, 2n+1 give n and a literal quote; other backslashes are literal. */
static int split_args(const char *s, char **argv, int max)
{
    int argc = 0;
    while (argc < max) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        char *a = malloc(strlen(s) + 1), *o = a;
        int quoted = 0;
        while (*s && (quoted || (*s != ' ' && *s != '\t'))) {
            if (*s == '\\') {
                size_t bs = strspn(s, "\\");
                s += bs;
                if (*s == '"') {
                    memset(o, '\\', bs / 2); o += bs / 2;
                    if (bs % 2) { *o++ = '"'; s++; }
                } else { memset(o, '\\', bs); o += bs; }
            } else if (*s == '"') {
                if (quoted && s[1] == '"') { *o++ = '"'; s += 2; }
                else { quoted = !quoted; s++; }
            } else *o++ = *s++;
        }
        *o = 0;
        argv[argc++] = a;
    }
    return argc;
}

BOOL ShellExecuteExW(SHELLEXECUTEINFOW *info)
{
    char *argv[256], cmd[8192];
    int argc = 0;
    char *file = unix_path(info->lpFile);
    if (is_this_runtime(file)) {
        /* the runtime itself: start this process's own arguments up to its program */
        ssize_t n = read_cmdline("self", cmd, sizeof cmd);
        for (char *a = cmd; n > 0 && a < cmd + n && argc < 64; a += strlen(a) + 1) {
            argv[argc++] = a;
            if (ends_in_exe(a)) break;
        }
    }
    if (argc == 0) argv[argc++] = file;
    if (info->lpParameters) {
        char *params = utf8(info->lpParameters);
        argc += split_args(params, argv + argc, 255 - argc);
    }
    argv[argc] = NULL;
    char *dir = info->lpDirectory ? unix_path(info->lpDirectory) : NULL;

    /* a new, hidden console: nothing of the caller's is inherited */
    pid_t pid = spawn(argv, -1, dir);
    if (pid < 0) return fail_errno();
    info->hInstApp = (void *)42;   /* greater than 32: success */
    info->hProcess = NULL;
    if (info->fMask & SEE_MASK_NOCLOSEPROCESS) {
        int fd = syscall(SYS_pidfd_open, pid, 0);
        if (fd >= 0) info->hProcess = HND(fd);
    }
    return 1;
}

/* ---- named pipes: \\.\pipe\NAME is the Unix socket $TMPDIR/CoreFxPipe_NAME ---- */

static pthread_mutex_t pipes_lock = PTHREAD_MUTEX_INITIALIZER;
static struct { char path[108]; int fd; } pipes[16];
static int pipe_count;

static int listener_for(const char *path)
{
    for (int i = 0; i < pipe_count; i++)
        if (strcmp(pipes[i].path, path) == 0) return pipes[i].fd;
    return -1;
}

HANDLE CreateNamedPipeW(const WCHAR *name, DWORD openMode, DWORD pipeMode, DWORD maxInstances,
                        DWORD outBuf, DWORD inBuf, DWORD timeout, void *sa)
{
    char *n = utf8(name);
    const char *tmp = getenv("TMPDIR");
    struct sockaddr_un addr = { AF_UNIX };
    if (strncmp(n, "\\\\.\\pipe\\", 9) != 0) { free(n); fail(123); return INVALID_HANDLE; }   /* ERROR_INVALID_NAME */
    snprintf(addr.sun_path, sizeof addr.sun_path, "%s/CoreFxPipe_%s", tmp && *tmp ? tmp : "/tmp", n + 9);
    free(n);
    pthread_mutex_lock(&pipes_lock);
    int listener = listener_for(addr.sun_path);
    if (listener < 0 && pipe_count < 16) {
        listener = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        unlink(addr.sun_path);   /* a stale socket of an earlier run */
        if (listener < 0 || bind(listener, (struct sockaddr *)&addr, sizeof addr) < 0
            || chmod(addr.sun_path, 0666) < 0 || listen(listener, 128) < 0) {
            int e = errno;
            if (listener >= 0) close(listener);
            pthread_mutex_unlock(&pipes_lock);
            errno = e; fail_errno();
            return INVALID_HANDLE;
        }
        strcpy(pipes[pipe_count].path, addr.sun_path);
        pipes[pipe_count++].fd = listener;
    }
    int fd = listener < 0 ? -1 : fcntl(listener, F_DUPFD_CLOEXEC, 3);
    pthread_mutex_unlock(&pipes_lock);
    if (fd < 0) { fail(listener < 0 ? 231 : win32_error(errno)); return INVALID_HANDLE; }   /* ERROR_PIPE_BUSY */
    return HND(fd);
}

/* Mono interrupts a blocking call with a signal to stop its thread: the call then fails, as an
 * aborted operation, so that the thread returns to managed code. */
#define ERROR_OPERATION_ABORTED 995

/* Waits for a client; the instance's handle becomes the connection. */
BOOL ConnectNamedPipe(HANDLE h, void *overlapped)
{
    int c = accept4(FD(h), NULL, NULL, SOCK_CLOEXEC);
    if (c < 0) return errno == EINTR ? fail(ERROR_OPERATION_ABORTED) : fail_errno();
    dup3(c, FD(h), O_CLOEXEC);
    close(c);
    return 1;
}

/* Closes the connection; the handle listens again. */
BOOL DisconnectNamedPipe(HANDLE h)
{
    struct sockaddr_un addr;
    socklen_t len = sizeof addr;
    memset(&addr, 0, sizeof addr);
    if (getsockname(FD(h), (struct sockaddr *)&addr, &len) < 0) return fail_errno();
    pthread_mutex_lock(&pipes_lock);
    int listener = listener_for(addr.sun_path);
    pthread_mutex_unlock(&pipes_lock);
    if (listener < 0) return fail(6);
    return dup3(listener, FD(h), O_CLOEXEC) < 0 ? fail_errno() : 1;
}

static BOOL peer(HANDLE h, struct ucred *cred)
{
    socklen_t len = sizeof *cred;
    return getsockopt(FD(h), SOL_SOCKET, SO_PEERCRED, cred, &len) < 0 ? fail_errno() : 1;
}

BOOL GetNamedPipeClientProcessId(HANDLE h, DWORD *pid)
{
    struct ucred cred;
    if (!peer(h, &cred)) return 0;
    *pid = cred.pid;
    return 1;
}

/* ---- reading and writing: pipes and files alike ---- */

BOOL ReadFile(HANDLE h, void *buf, DWORD toRead, DWORD *read_, void *overlapped)
{
    ssize_t n = read(FD(h), buf, toRead);
    if (n < 0) return errno == EINTR ? fail(ERROR_OPERATION_ABORTED) : fail_errno();
    *read_ = (DWORD)n;
    return 1;
}

BOOL WriteFile(HANDLE h, const void *buf, DWORD toWrite, DWORD *written, void *overlapped)
{
    DWORD done = 0;
    while (done < toWrite) {
        ssize_t n = send(FD(h), (const char *)buf + done, toWrite - done, MSG_NOSIGNAL);
        if (n < 0 && errno == ENOTSOCK) n = write(FD(h), (const char *)buf + done, toWrite - done);
        if (n < 0 && errno == EINTR) continue;
        if (n < 0) { *written = done; return fail_errno(); }
        done += n;
    }
    *written = done;
    return 1;
}

BOOL FlushFileBuffers(HANDLE h)
{
    return fsync(FD(h)) == 0 || errno == EINVAL || errno == EROFS ? 1 : fail_errno();
}

/* ---- security: SIDs, tokens, impersonation ---- */

/* No ACL is enforced beyond file modes: a descriptor is a copy of its SDDL text. */
BOOL ConvertStringSecurityDescriptorToSecurityDescriptorW(const WCHAR *sddl, DWORD revision, void **sd, DWORD *size)
{
    size_t n = 0;
    while (sddl[n]) n++;
    *sd = malloc((n + 1) * 2);
    if (!*sd) return fail(8);
    memcpy(*sd, sddl, (n + 1) * 2);
    if (size) *size = (DWORD)(n + 1) * 2;
    return 1;
}

void *LocalFree(void *p)
{
    free(p);
    return NULL;
}

static __thread int impersonating;
static __thread uid_t impersonated_uid;

BOOL ImpersonateNamedPipeClient(HANDLE h)
{
    struct ucred cred;
    if (!peer(h, &cred)) return 0;
    impersonated_uid = cred.uid;
    impersonating = 1;
    return 1;
}

BOOL RevertToSelf(void)
{
    impersonating = 0;
    return 1;
}

HANDLE GetCurrentThread(void) { return HND(-2); }

/* A token is a small memory file holding the uid it stands for. */
BOOL OpenThreadToken(HANDLE thread, DWORD access, BOOL openAsSelf, HANDLE *token)
{
    if (!impersonating) return fail(1008);   /* ERROR_NO_TOKEN */
    int fd = memfd_create("token", MFD_CLOEXEC);
    if (fd < 0 || write(fd, &impersonated_uid, sizeof impersonated_uid) != sizeof impersonated_uid) {
        if (fd >= 0) close(fd);
        return fail(31);
    }
    *token = HND(fd);
    return 1;
}

typedef struct { uint8_t revision, count, authority[6]; uint32_t sub[2]; } SID;
typedef struct { SID *sid; DWORD attributes; SID storage; } TOKEN_USER;

BOOL GetTokenInformation(HANDLE token, int infoClass, void *info, DWORD len, DWORD *needed)
{
    uid_t uid;
    if (infoClass != 1) return fail(87);   /* TokenUser only */
    if (pread(FD(token), &uid, sizeof uid, 0) != sizeof uid) return fail(6);
    *needed = sizeof(TOKEN_USER);
    if (!info || len < sizeof(TOKEN_USER)) return fail(122);
    TOKEN_USER *t = info;
    SID sid = { 1, 2, { 0, 0, 0, 0, 0, 22 }, { 1, uid } };   /* S-1-22-1-<uid> */
    t->storage = sid;
    t->sid = &t->storage;
    t->attributes = 0;
    return 1;
}

BOOL ConvertSidToStringSidW(SID *sid, WCHAR **out)
{
    char s[256];
    unsigned long long authority = 0;
    for (int i = 0; i < 6; i++) authority = authority << 8 | sid->authority[i];
    int n = snprintf(s, sizeof s, "S-%u-%llu", sid->revision, authority);
    for (int i = 0; i < sid->count && n < 200; i++)
        n += snprintf(s + n, sizeof s - n, "-%u", sid->sub[i]);
    *out = malloc((n + 1) * 2);
    utf16(s, *out, n + 1);
    return 1;
}

/* ---- files ---- */

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u

/* ENOENT is 2 when the folder exists and 3 when it does not. */
static int missing_code(const char *path)
{
    char *dir = strdup(path), *slash = strrchr(dir, '/');
    struct stat st;
    int code = 2;
    if (slash && slash != dir) { *slash = 0; if (stat(dir, &st) < 0 || !S_ISDIR(st.st_mode)) code = 3; }
    free(dir);
    return code;
}

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *sa, DWORD creation, DWORD flags, HANDLE tmpl)
{
    static const int create[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    char *path = unix_path(name);
    int oflags = O_CLOEXEC | (creation <= 5 ? create[creation] : 0);
    if ((access & GENERIC_READ) && (access & GENERIC_WRITE)) oflags |= O_RDWR;
    else if (access & GENERIC_WRITE) oflags |= O_WRONLY;
    if (flags & FILE_FLAG_OPEN_REPARSE_POINT) oflags |= O_NOFOLLOW;
    int fd = open(path, oflags, 0600);
    if (fd < 0 && errno == ELOOP && (flags & FILE_FLAG_OPEN_REPARSE_POINT))
        fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);   /* the link itself */
    if (fd < 0) {
        int code = errno == EEXIST ? 80 /* ERROR_FILE_EXISTS */ : errno == ENOENT ? missing_code(path) : win32_error(errno);
        free(path);
        fail(code);
        return INVALID_HANDLE;
    }
    free(path);
    struct stat st;
    if (fstat(fd, &st) == 0 && S_ISDIR(st.st_mode) && !(flags & FILE_FLAG_BACKUP_SEMANTICS)) {
        close(fd);
        fail(5);
        return INVALID_HANDLE;
    }
    return HND(fd);
}

BOOL CreateDirectoryW(const WCHAR *name, void *sa)
{
    char *path = unix_path(name);
    int r = mkdir(path, 0700), e = errno;
    int code = r == 0 ? 0 : e == ENOENT ? 3 : win32_error(e);
    free(path);
    return r == 0 ? 1 : fail(code);
}

typedef struct {
    DWORD attributes;
    FILETIME created, accessed, written;
    DWORD volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
} BY_HANDLE_FILE_INFORMATION;

static uint64_t filetime_of(struct timespec t) { return EPOCH_1601 + t.tv_sec * 10000000ULL + t.tv_nsec / 100; }

BOOL GetFileInformationByHandle(HANDLE h, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    if (fstat(FD(h), &st) < 0) return fail_errno();
    info->attributes = S_ISLNK(st.st_mode) ? 0x400 /* REPARSE_POINT */
                     : S_ISDIR(st.st_mode) ? 0x10 /* DIRECTORY */ : 0x20 /* ARCHIVE */;
    to_filetime(&info->created, filetime_of(st.st_ctim));
    to_filetime(&info->accessed, filetime_of(st.st_atim));
    to_filetime(&info->written, filetime_of(st.st_mtim));
    info->volume = (DWORD)st.st_dev;
    info->sizeHigh = (DWORD)((uint64_t)st.st_size >> 32);
    info->sizeLow = (DWORD)st.st_size;
    info->links = (DWORD)st.st_nlink;
    info->indexHigh = (DWORD)((uint64_t)st.st_ino >> 32);
    info->indexLow = (DWORD)st.st_ino;
    return 1;
}

DWORD GetFileType(HANDLE h)
{
    struct stat st;
    if (fstat(FD(h), &st) < 0) { fail_errno(); return 0; }
    if (S_ISREG(st.st_mode) || S_ISDIR(st.st_mode)) return 1;   /* FILE_TYPE_DISK */
    if (S_ISCHR(st.st_mode)) return 2;                           /* FILE_TYPE_CHAR */
    if (S_ISFIFO(st.st_mode) || S_ISSOCK(st.st_mode)) return 3;  /* FILE_TYPE_PIPE */
    errno = 0;
    return 0;
}

BOOL SetFilePointerEx(HANDLE h, int64_t distance, int64_t *newPointer, DWORD method)
{
    off_t at = lseek(FD(h), distance, method == 1 ? SEEK_CUR : method == 2 ? SEEK_END : SEEK_SET);
    if (at < 0) return fail_errno();
    if (newPointer) *newPointer = at;
    return 1;
}

/* ---- Authenticode: WinVerifyTrust hands the check on to osslsigncode ---- */

typedef struct { DWORD cbStruct; const WCHAR *path; HANDLE hFile; void *knownSubject; } WINTRUST_FILE_INFO;
typedef struct {
    DWORD cbStruct;
    void *policyCallbackData, *sipClientData;
    DWORD uiChoice, revocationChecks, unionChoice;
    WINTRUST_FILE_INFO *file;
    DWORD stateAction;
    void *stateData;
    WCHAR *urlReference;
    DWORD provFlags, uiContext;
    void *signatureSettings;
} WINTRUST_DATA;

typedef struct { DWORD cbStruct; void *pCert; } CRYPT_PROVIDER_CERT;
typedef struct { char cn[512], subject[1024]; } CERT_NAMES;   /* what pCert stands for */
/* hWVTStateData: the provider data, its one signer and that signer's leaf certificate */
typedef struct { CRYPT_PROVIDER_CERT cert; CERT_NAMES names; } TRUST_STATE;

#define TRUST_E_NOSIGNATURE 0x800B0100
#define TRUST_E_BAD_DIGEST 0x80096010
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004
#define TRUST_E_PROVIDER_UNKNOWN 0x800B0001
#define CERT_E_REVOKED 0x800B010C

/* Runs argv with its standard output and error read into out; returns its exit status. */
static int run_capture(char *const argv[], char *out, size_t cap)
{
    int p[2];
    if (pipe2(p, O_CLOEXEC) < 0) return -1;
    pid_t pid = spawn(argv, p[1], NULL);
    close(p[1]);
    size_t n = 0;
    ssize_t r;
    while ((r = read(p[0], out + n, cap - 1 - n)) != 0) {
        if (r < 0 && errno == EINTR) continue;
        if (r < 0) break;
        n += r;
        if (n == cap - 1) { char sink[4096]; while (read(p[0], sink, sizeof sink) > 0) {} break; }
    }
    out[n] = 0;
    close(p[0]);
    int status = -1;
    if (pid < 0) return -1;   /* osslsigncode could not start */
    while (waitpid(pid, &status, 0) < 0 && errno == EINTR) {}
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

/* The leaf signer's names from osslsigncode's "Subject: /CN=.../O=..." line. */
static void signer_names(const char *out, CERT_NAMES *names)
{
    const char *s = strstr(out, "Signer's certificate:");
    s = s ? strstr(s, "Subject: ") : NULL;
    names->cn[0] = names->subject[0] = 0;
    if (!s) return;
    s += 9;
    size_t len = strcspn(s, "\r\n"), o = 0;
    for (size_t i = *s == '/' ? 1 : 0; i < len && o + 3 < sizeof names->subject; i++) {
        if (s[i] == '/') { names->subject[o++] = ','; names->subject[o++] = ' '; }
        else names->subject[o++] = s[i];
    }
    names->subject[o] = 0;
    for (const char *cn = s; (cn = strstr(cn, "CN=")) && cn < s + len; cn += 3)
        if (cn == s || cn[-1] == '/') {
            size_t n = strcspn(cn + 3, "/\r\n");
            snprintf(names->cn, sizeof names->cn, "%.*s", (int)n, cn + 3);
            break;
        }
}

int WinVerifyTrust(HANDLE hwnd, const void *action, WINTRUST_DATA *data)
{
    if (data->stateAction == 2) {   /* WTD_STATEACTION_CLOSE */
        free(data->stateData);
        data->stateData = NULL;
        return 0;
    }
    if (data->unionChoice != 1 || !data->file) return TRUST_E_PROVIDER_UNKNOWN;   /* WTD_CHOICE_FILE only */
    char path[PATH_MAX], *out = malloc(65536);
    const char *ca = getenv("WINTRUST_CA_FILE"), *crl = getenv("WINTRUST_CRL_FILE");
    if (data->file->hFile && data->file->hFile != INVALID_HANDLE)
        snprintf(path, sizeof path, "/proc/%d/fd/%d", getpid(), FD(data->file->hFile));
    else {
        char *p = unix_path(data->file->path);
        snprintf(path, sizeof path, "%s", p);
        free(p);
    }
    char *argv[] = { "osslsigncode", "verify", "-CAfile",
                     (char *)(ca && *ca ? ca : "/etc/ssl/certs/ca-certificates.crt"), "-in", path, NULL, NULL, NULL };
    /* WTD_REVOKE_NONE checks no revocation; otherwise the CRLs of WINTRUST_CRL_FILE count, as those
     * in Windows' stores do, besides those that osslsigncode fetches from a CRL distribution point. */
    if (data->revocationChecks == 0) argv[6] = "-ignore-crl";
    else if (crl && *crl) { argv[6] = "-CRLfile"; argv[7] = (char *)crl; }
    int status = run_capture(argv, out, 65536), result = 0;
    if (strstr(out, "No signature found")) result = TRUST_E_NOSIGNATURE;
    else if (strstr(out, "MISMATCH")) result = TRUST_E_BAD_DIGEST;
    else if (strstr(out, "certificate revoked")) result = CERT_E_REVOKED;
    else if (status != 0 || !strstr(out, "Signature verification: ok")) result = TRUST_E_SUBJECT_NOT_TRUSTED;
    if (result == 0 && data->stateAction == 1) {   /* WTD_STATEACTION_VERIFY: keep the signer */
        TRUST_STATE *state = calloc(1, sizeof *state);
        signer_names(out, &state->names);
        state->cert.cbStruct = sizeof state->cert;
        state->cert.pCert = &state->names;
        data->stateData = state;
    }
    free(out);
    return result;
}

void *WTHelperProvDataFromStateData(void *state) { return state; }

void *WTHelperGetProvSignerFromChain(void *provData, DWORD signer, BOOL counterSigner, DWORD counter)
{
    return provData && signer == 0 && !counterSigner ? provData : NULL;
}

CRYPT_PROVIDER_CERT *WTHelperGetProvCertFromChain(void *signer, DWORD cert)
{
    return signer && cert == 0 ? &((TRUST_STATE *)signer)->cert : NULL;
}

/* CERT_NAME_SIMPLE_DISPLAY_TYPE (4): the subject's CN; CERT_NAME_RDN_TYPE (2): the whole
 * subject. Returns the length with the terminator, and asks only for it with no buffer. */
DWORD CertGetNameStringW(const CERT_NAMES *cert, DWORD type, DWORD flags, void *para, WCHAR *name, DWORD cch)
{
    const char *s = type == 4 ? cert->cn : type == 2 ? cert->subject : "";
    DWORD len = (DWORD)utf16(s, NULL, 0) + 1;
    if (!name || cch == 0) return len;
    utf16(s, name, cch);
    return len <= cch ? len : cch;
}

/* ---- file versions: the RT_VERSION resource of a PE file ---- */

static uint32_t u16at(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t u32at(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* Reads the first RT_VERSION resource of the file into a new buffer. */
static unsigned char *version_resource(const WCHAR *name, DWORD *size)
{
    char *path = unix_path(name);
    FILE *f = fopen(path, "rbe");
    free(path);
    if (!f) return NULL;
    unsigned char *pe = NULL, *res = NULL;
    long n = fseek(f, 0, SEEK_END) == 0 ? ftell(f) : -1;
    if (n > 64 && n < (1L << 30) && (pe = malloc(n)) && fseek(f, 0, SEEK_SET) == 0 && fread(pe, 1, n, f) == (size_t)n) {
#define IN(off, len) ((uint64_t)(off) + (len) <= (uint64_t)n)
        uint64_t hdr = u32at(pe + 0x3C), root = 0, dir, opt = hdr + 24;
        uint32_t sections = 0, rsrc = 0, dataRva = 0, dataSize = 0;
        if (IN(hdr, 24) && memcmp(pe + hdr, "PE\0\0", 4) == 0) {
            uint64_t dirs = opt + (u16at(pe + opt) == 0x20B ? 112 : 96), table = opt + u16at(pe + hdr + 20);
            sections = u16at(pe + hdr + 6);
            if (IN(dirs, 24)) rsrc = u32at(pe + dirs + 16);   /* data directory 2: resources */
            for (uint32_t i = 0; rsrc && i < sections && IN(table + i * 40, 40); i++) {
                const unsigned char *s = pe + table + i * 40;
                uint32_t va = u32at(s + 12), span = u32at(s + 8) > u32at(s + 16) ? u32at(s + 8) : u32at(s + 16);
                if (rsrc >= va && rsrc < va + span) root = u32at(s + 20) + (uint64_t)(rsrc - va);
            }
        }
        /* the type 16 (RT_VERSION) entry, then the first name, then the first language */
        dir = root;
        for (int level = 0; dir && level < 3; level++) {
            uint32_t count = IN(dir, 16) ? u16at(pe + dir + 12) + u16at(pe + dir + 14) : 0, next = 0, i;
            for (i = 0; i < count && IN(dir + 16 + i * 8, 8); i++)
                if (level > 0 || u32at(pe + dir + 16 + i * 8) == 16) { next = u32at(pe + dir + 20 + i * 8); break; }
            if (i == count) break;
            if (level < 2) dir = next & 0x80000000 ? root + (next & 0x7FFFFFFF) : 0;
            else if (!(next & 0x80000000) && IN(root + next, 8)) {
                dataRva = u32at(pe + root + next);
                dataSize = u32at(pe + root + next + 4);
            }
        }
        uint64_t data = root + (uint64_t)(dataRva - rsrc);
        if (dataRva >= rsrc && dataSize && IN(data, dataSize) && (res = malloc(dataSize))) {
            memcpy(res, pe + data, dataSize);
            *size = dataSize;
        }
#undef IN
    }
    free(pe);
    fclose(f);
    return res;
}

DWORD GetFileVersionInfoSizeW(const WCHAR *path, DWORD *handle)
{
    DWORD size = 0;
    unsigned char *res = version_resource(path, &size);
    if (handle) *handle = 0;
    if (!res) { fail(1813); return 0; }   /* ERROR_RESOURCE_TYPE_NOT_FOUND */
    free(res);
    return size;
}

BOOL GetFileVersionInfoW(const WCHAR *path, DWORD handle, DWORD len, void *data)
{
    DWORD size = 0;
    unsigned char *res = version_resource(path, &size);
    if (!res) return fail(1813);
    memcpy(data, res, size < len ? size : len);
    free(res);
    return 1;
}

/* "\" answers the VS_FIXEDFILEINFO, found by its signature 0xFEEF04BD. */
BOOL VerQueryValueW(const void *block, const WCHAR *sub, void **value, DWORD *len)
{
    const unsigned char *b = block;
    uint32_t total = u16at(b);
    if (sub[0] != '\\' || sub[1] != 0) return fail(1813);
    for (uint32_t i = 4; i + 52 <= total; i += 4)
        if (u32at(b + i) == 0xFEEF04BD) { *value = (void *)(b + i); *len = 52; return 1; }
    return fail(1813);
}
