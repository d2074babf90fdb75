/* Stand-in for Windows: maps the Windows paths the program writes (c:\x\y, dir\file) to real files under Linux. */
/*
 * Build: gcc -shared -fPIC -O2 -o libwinpath.so stubs/winpath/winpath.c -ldl
 * Use:   LD_PRELOAD=/path/libwinpath.so WINPATH_ROOT=/some/root mono prog.exe
 *
 * Only a path containing a backslash is rewritten:
 *  - a component starting with a drive ("c:") restarts the path at $WINPATH_ROOT
 *    (default "/"); Mono passes "c:\x" as "/cwd/c:\x", so the drive is looked for
 *    at every component start;
 *  - a component starting with "\" (the path's first char, or right after "/")
 *    restarts the path at "/";
 *  - every "\" becomes "/", empty components collapse;
 *  - a component that does not exist as written is matched case-insensitively
 *    among its folder's entries; if none matches it is kept as written.
 * Other paths go straight to the real function. Set WINPATH_DEBUG=1 to log mappings.
 */
#undef _FORTIFY_SOURCE
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <sys/types.h>
#include <unistd.h>
#include <utime.h>

#define REAL(f) static __typeof__(f) *real; \
    if (!real) real = (__typeof__(f) *)dlsym(RTLD_NEXT, #f)
#define MAP(x) char buf_##x[PATH_MAX]; x = map(x, buf_##x)

static int real_lstat(const char *p, struct stat *st)
{
    REAL(lstat);
    return real(p, st);
}

static DIR *real_opendir(const char *p)
{
    REAL(opendir);
    return real(p);
}

/* Overwrite name with the entry of dir that matches it case-insensitively; 0 if none. */
static int match(const char *dir, char *name)
{
    DIR *d = real_opendir(dir);
    struct dirent *e;
    int found = 0;
    if (!d) return 0;
    while ((e = readdir(d)) != NULL)
        if (strcasecmp(e->d_name, name) == 0 && strlen(e->d_name) == strlen(name)) {
            memcpy(name, e->d_name, strlen(name));
            found = 1;
            break;
        }
    closedir(d);
    return found;
}

/* Returns p itself when it has no backslash, else the mapped path written to out. */
static const char *map(const char *p, char *out)
{
    size_t i, n = 0, start = 0;
    int restart = 0, abs, probe = 1;
    const char *s, *e;
    struct stat st;

    if (!p || !strchr(p, '\\')) return p;
    for (i = 0; p[i]; i++) {
        if (i > 0 && p[i - 1] != '/') continue;
        if (p[i] == '\\') { restart = 1; start = i; }
        else if (isalpha((unsigned char)p[i]) && p[i + 1] == ':') { restart = 2; start = i + 2; }
    }
    abs = restart || p[0] == '/';
    if (restart == 2) {
        const char *root = getenv("WINPATH_ROOT");
        if (!root || !*root) root = "/";
        n = strlen(root);
        if (n >= PATH_MAX / 2) return p;
        memcpy(out, root, n);
        while (n > 0 && out[n - 1] == '/') n--;
        out[n] = 0;
    }
    for (s = p + start; *s; s = e) {
        size_t dirlen = n, len;
        while (*s == '/' || *s == '\\') s++;
        if (!*s) break;
        for (e = s; *e && *e != '/' && *e != '\\'; e++) ;
        len = (size_t)(e - s);
        if (n + len + 2 >= PATH_MAX) return p;
        if (n > 0 || abs) out[n++] = '/';
        memcpy(out + n, s, len);
        n += len;
        out[n] = 0;
        if (probe && real_lstat(out, &st) != 0) {
            char *name = out + n - len;
            if (dirlen == 0) {
                probe = match(abs ? "/" : ".", name);
            } else {
                out[dirlen] = 0;
                probe = match(out, name);
                out[dirlen] = '/';
            }
        }
    }
    if (n == 0) strcpy(out, abs ? "/" : ".");
    if (getenv("WINPATH_DEBUG")) fprintf(stderr, "winpath: %s -> %s\n", p, out);
    return out;
}

#define NEEDS_MODE(fl) (((fl) & O_CREAT) || ((fl) & O_TMPFILE) == O_TMPFILE)
#define GET_MODE(fl) mode_t mode = 0; \
    if (NEEDS_MODE(fl)) { va_list ap; va_start(ap, fl); mode = va_arg(ap, mode_t); va_end(ap); }

int open(const char *p, int fl, ...)
{
    GET_MODE(fl); REAL(open); MAP(p);
    return real(p, fl, mode);
}

int open64(const char *p, int fl, ...)
{
    GET_MODE(fl); REAL(open64); MAP(p);
    return real(p, fl, mode);
}

/* *at calls: map only paths that resolve the same whatever dirfd is. */
static const char *map_at(int fd, const char *p, char *out)
{
    const char *m = map(p, out);
    return (fd == AT_FDCWD || m[0] == '/') ? m : p;
}

int fstatat(int fd, const char *p, struct stat *st, int fl)
{
    char b[PATH_MAX];
    REAL(fstatat);
    return real(fd, map_at(fd, p, b), st, fl);
}

/* One-path wrappers: RET name(ARGS) { map path; return real(CALL) } */
#define WRAP1(ret, f, args, call) ret f args { REAL(f); MAP(p); return real call; }
WRAP1(int, stat, (const char *p, struct stat *st), (p, st))
WRAP1(int, stat64, (const char *p, struct stat64 *st), (p, st))
WRAP1(int, lstat, (const char *p, struct stat *st), (p, st))
WRAP1(int, lstat64, (const char *p, struct stat64 *st), (p, st))
WRAP1(int, access, (const char *p, int m), (p, m))
WRAP1(DIR *, opendir, (const char *p), (p))
WRAP1(int, rmdir, (const char *p), (p))
WRAP1(int, unlink, (const char *p), (p))
WRAP1(int, remove, (const char *p), (p))
WRAP1(int, creat, (const char *p, mode_t m), (p, m))
WRAP1(FILE *, fopen, (const char *p, const char *m), (p, m))
WRAP1(FILE *, fopen64, (const char *p, const char *m), (p, m))
WRAP1(char *, realpath, (const char *p, char *r), (p, r))
WRAP1(ssize_t, readlink, (const char *p, char *b, size_t n), (p, b, n))
WRAP1(int, chmod, (const char *p, mode_t m), (p, m))
WRAP1(int, chdir, (const char *p), (p))
WRAP1(int, truncate, (const char *p, off_t n), (p, n))
WRAP1(int, utime, (const char *p, const struct utimbuf *t), (p, t))
WRAP1(int, utimes, (const char *p, const struct timeval t[2]), (p, t))

/* Mono sees "x\\y\\z" as one component, so Directory.CreateDirectory makes a single
   mkdir call: create the missing parents of a mapped path too. */
int mkdir(const char *p, mode_t m)
{
    char b[PATH_MAX], *s;
    const char *q = map(p, b);
    int r;
    REAL(mkdir);
    r = real(q, m);
    if (r != 0 && errno == ENOENT && q != p) {
        for (s = b + 1; (s = strchr(s, '/')) != NULL; *s++ = '/') {
            *s = 0;
            real(b, m);
        }
        r = real(b, m);
    }
    return r;
}

/* Two-path calls (File.Move uses link + unlink, or rename). */
#define WRAP2(f) int f(const char *a, const char *b) { REAL(f); MAP(a); MAP(b); return real(a, b); }
WRAP2(rename)
WRAP2(link)
WRAP2(symlink)
