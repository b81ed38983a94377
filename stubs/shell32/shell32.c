/* Stand-in for Windows' shell32.dll, which Mono can't have: the two functions the installer calls,
   built into libshell32.so, where Mono's DllImport of "shell32.dll" finds it. Mono hands strings over as UTF-8. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>

typedef struct
{
    int cbSize;
    unsigned fMask;
    void *hwnd;
    const char *lpVerb, *lpFile, *lpParameters, *lpDirectory;
    int nShow;
    void *hInstApp, *lpIDList;
    const char *lpClass;
    void *hkeyClass;
    unsigned dwHotKey;
    void *hIcon, *hProcess;
} SHELLEXECUTEINFO;

/* Opens the file as the shell would, a .exe under mono with the parameters, and waits for it.
   Returns above 32 when it ran, else 32 or below (2: no such file, 31: nothing opens that kind of file). */
long ShellExecute(void *hwnd, const char *operation, const char *file, const char *parameters, const char *directory, int show)
{
    struct stat st;
    size_t length = strlen(file);
    if (stat(file, &st) != 0)
        return 2;
    if (length < 4 || strcmp(file + length - 4, ".exe") != 0)
        return 31;
    char *command = malloc(length + strlen(parameters) + 16);
    sprintf(command, "mono \"%s\" %s", file, parameters);
    int status = system(command);
    free(command);
    return status != -1 && WEXITSTATUS(status) != 127 ? 42 : 0;
}

/* The verb "properties": what the file's properties dialog would show, as text on standard output. */
int ShellExecuteEx(SHELLEXECUTEINFO *info)
{
    struct stat st;
    char changed[32];
    if (strcmp(info->lpVerb, "properties") != 0 || stat(info->lpFile, &st) != 0)
        return 0;
    strftime(changed, sizeof changed, "%Y-%m-%d %H:%M:%S", localtime(&st.st_mtime));
    printf("%s\nsize: %lld bytes\nlast change: %s\n", info->lpFile, (long long)st.st_size, changed);
    fflush(stdout);
    return 1;
}
