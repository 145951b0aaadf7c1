/* Stand-in for Windows' kernel32.dll under Mono: GetConsoleWindow answers that the process has no
   console window (NULL). Build: gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c
   Load it with LD_PRELOAD=<absolute path of stubs/kernel32.so>. */
#include <stddef.h>

void *GetConsoleWindow(void)
{
    return NULL;
}
