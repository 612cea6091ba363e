/*
 * Stand-in for FlvSharp-Webbrowser-Program.dll, the embedded browser that UseIE.IeInstance
 * loads. Built with gcc as a shared library under that exact file name. It runs no script and
 * renders nothing: a page is resolved by running the console stand-in FlvSharp-Console.exe
 * (from the same folder) with -url and -cookies, and its output is kept for WaitForUrlM.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

static pthread_mutex_t browserLock = PTHREAD_MUTEX_INITIALIZER;
static int initialized;
static int pageLoaded;
static char *pageOutput;

int Initialize(int sw)
{
    (void)sw;
    initialized = 1;
    return 1;
}

void EnterM(void)
{
    pthread_mutex_lock(&browserLock);
}

void ReleaseM(void)
{
    pthread_mutex_unlock(&browserLock);
}

int loadedM(void)
{
    return initialized;
}

/* Runs "mono FlvSharp-Console.exe -url URL -cookies COOKIES" and keeps what it printed. */
void loadpageM(const char *url, const char *cookies, const char *js)
{
    Dl_info info;
    char helper[4096] = "FlvSharp-Console.exe";
    const char *slash;
    char *output = NULL;
    size_t length = 0;
    char buffer[4096];
    ssize_t count;
    int fds[2];
    pid_t pid;

    (void)js;
    if (dladdr((void *)loadpageM, &info) && info.dli_fname != NULL && (slash = strrchr(info.dli_fname, '/')) != NULL)
    {
        snprintf(helper, sizeof(helper), "%.*s/FlvSharp-Console.exe", (int)(slash - info.dli_fname), info.dli_fname);
    }
    if (pipe(fds) != 0)
    {
        return;
    }
    pid = fork();
    if (pid == 0)
    {
        dup2(fds[1], 1);
        close(fds[0]);
        close(fds[1]);
        execlp("mono", "mono", helper, "-url", url ? url : "", "-cookies", cookies ? cookies : "", (char *)NULL);
        _exit(127);
    }
    close(fds[1]);
    while (pid > 0 && (count = read(fds[0], buffer, sizeof(buffer))) > 0)
    {
        output = realloc(output, length + (size_t)count + 1);
        memcpy(output + length, buffer, (size_t)count);
        length += (size_t)count;
        output[length] = '\0';
    }
    close(fds[0]);
    if (pid > 0)
    {
        waitpid(pid, NULL, 0);
    }
    pthread_mutex_lock(&browserLock);
    free(pageOutput);
    pageOutput = output;
    pageLoaded = 1;
    pthread_mutex_unlock(&browserLock);
}

int WaitForLoadPageM(int timeoutsec)
{
    (void)timeoutsec;
    return pageLoaded;
}

/* Copies at most capacity-1 characters of the kept output; 1 where it holds the link marker. */
int WaitForUrlM(int timeoutsec, char *buffer, int capacity)
{
    int found = 0;

    (void)timeoutsec;
    pthread_mutex_lock(&browserLock);
    if (pageOutput != NULL && buffer != NULL && capacity > 0)
    {
        snprintf(buffer, (size_t)capacity, "%s", pageOutput);
        found = strstr(pageOutput, "### HTML_URL:") != NULL;
    }
    pthread_mutex_unlock(&browserLock);
    return found;
}

int SendMessageToClientcs(char *message, int timeout)
{
    (void)message;
    (void)timeout;
    return 1;
}

int RecvMessageFromClientcs(char *message, int timeout, int maxcount)
{
    (void)message;
    (void)timeout;
    (void)maxcount;
    return 0;
}
