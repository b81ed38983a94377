/* Stand-in for Windows' shell32.dll, which Mono can't have: the function the installer calls,
   built into libshell32.so, where Mono's DllImport of "shell32.dll" finds it. Mono hands strings over as UTF-8. */
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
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
