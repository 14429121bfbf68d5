/*
 * Stand-in for Windows' kernel32 on Linux: only LoadLibrary, as NativeDllLoader calls it
 * (DllImport "kernel32", CharSet.Unicode, so the path arrives as UTF-16).
 * It checks that the file opens and returns a non-null handle; nothing is loaded, because
 * on Linux SqlClient uses its managed network layer.
 */
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <uchar.h>

void *LoadLibrary(const char16_t *lpFileName)
{
    char path[4096];
    size_t n = 0;
    FILE *file;

    if (lpFileName == NULL)
        return NULL;
    while (lpFileName[n] != 0 && n < sizeof(path) - 1)
    {
        /* paths are plain ASCII here; anything wider is replaced */
        path[n] = lpFileName[n] < 128 ? (char)lpFileName[n] : '?';
        n++;
    }
    path[n] = 0;

    file = fopen(path, "rb");
    if (file == NULL)
        return NULL;
    fclose(file);
    return (void *)(uintptr_t)1;
}
