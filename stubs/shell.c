/* Stand-in for the Windows shell's URL association, by which Process.Start of a URL opens the
 * browser. Mono 6.8 gives up on a URL once it has found xdg-open (its shell-execute returns the
 * failure of its first try, which takes the URL for a program in the current folder). Preloaded
 * with LD_PRELOAD, this library lets that first try find such a "program", and execs xdg-open with
 * the URL in its place. Every other path goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* The URL inside a path such as "<current folder>/https://host/page", or NULL. */
static const char *url_in(const char *path)
{
    const char *scheme = path == NULL ? NULL : strstr(path, "://");
    if (scheme == NULL)
        return NULL;
    while (scheme > path && scheme[-1] != '/')
        scheme--;
    return scheme;
}

int access(const char *path, int mode)
{
    static int (*next)(const char *, int);
    if (url_in(path) != NULL)
        return 0;
    if (next == NULL)
        next = dlsym(RTLD_NEXT, "access");
    return next(path, mode);
}

int stat(const char *path, struct stat *info)
{
    static int (*next)(const char *, struct stat *);
    if (url_in(path) != NULL) {
        memset(info, 0, sizeof *info);
        info->st_mode = S_IFREG | 0755;
        return 0;
    }
    if (next == NULL)
        next = dlsym(RTLD_NEXT, "stat");
    return next(path, info);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    static int (*next)(const char *, char *const[], char *const[]);
    if (next == NULL)
        next = dlsym(RTLD_NEXT, "execve");
    const char *url = url_in(path);
    if (url == NULL)
        return next(path, argv, envp);
    char *const browser[] = { "xdg-open", (char *)url, NULL };
    return execvpe("xdg-open", browser, envp);
}
