/*
 * Stand-in for kernel32.dll (Windows itself) under Mono on Linux, built with gcc as
 * libkernel32.so beside VideoDownloader.exe. The program's App.config sends its kernel32.dll
 * imports here. Exports only what UseIE calls: SetErrorMode, LoadLibraryA, GetProcAddress and
 * FreeLibrary.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

static int errorMode;

/* Keeps the new mode and returns the one before it. */
int SetErrorMode(int newMode)
{
    return __sync_lock_test_and_set(&errorMode, newMode);
}

/* A bare name is looked for in this library's own folder first, as Windows looks in the
 * application's folder; then dlopen searches as usual. NULL on failure. */
void *LoadLibraryA(const char *name)
{
    Dl_info info;
    char path[4096];
    const char *slash;
    void *handle;

    if (name == NULL)
    {
        return NULL;
    }
    if (strchr(name, '/') == NULL && dladdr((void *)LoadLibraryA, &info) && info.dli_fname != NULL)
    {
        slash = strrchr(info.dli_fname, '/');
        if (slash != NULL)
        {
            snprintf(path, sizeof(path), "%.*s/%s", (int)(slash - info.dli_fname), info.dli_fname, name);
            handle = dlopen(path, RTLD_NOW);
            if (handle != NULL)
            {
                return handle;
            }
        }
    }
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
    if (module == NULL)
    {
        return NULL;
    }
    return dlsym(module, procName);
}

/* Non-zero on success. */
int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}
