/* Stand-in for Windows' kernel32.dll: the functions the agent declares with DllImport
 * (Program.cs, DisplayService.cs, HomeController.cs). GetTickCount counts milliseconds since the
 * machine started; SetThreadExecutionState keeps the state and answers the previous one;
 * MoveFileEx renames the file (its UTF-16 paths read as UTF-8; the flags are not read);
 * SetWaitableTimer records the wake time it is given, with the time of the call, in kernel32.log
 * in the current directory (the agent's folder). Built into libkernel32.dll.so by Native.targets. */
#include <stdint.h>
#include <stdio.h>
#include <time.h>

typedef int32_t BOOL;

uint32_t GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)((uint64_t)now.tv_sec * 1000u + (uint64_t)now.tv_nsec / 1000000u);
}

static uint32_t executionState = 0x80000000u; /* ES_CONTINUOUS */

uint32_t SetThreadExecutionState(uint32_t esFlags)
{
    uint32_t previous = executionState;
    executionState = esFlags;
    return previous;
}

/* UTF-16 to UTF-8; false when it does not fit. */
static int utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (n + 5 > size)
            return 0;
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return 1;
}

BOOL MoveFileEx(const uint16_t *lpExistingFileName, const uint16_t *lpNewFileName, uint32_t dwFlags)
{
    char from[4096], to[4096];
    (void)dwFlags;
    return utf16_to_utf8(lpExistingFileName, from, sizeof from) && utf16_to_utf8(lpNewFileName, to, sizeof to) && rename(from, to) == 0;
}

/* Waitable timer (WakeUP.cs): one timer; its due time is kept, nothing is ever woken here. */
static int64_t waitableTimerDueTime = 0;

void *CreateWaitableTimerW(void *lpTimerAttributes, BOOL bManualReset, const uint16_t *lpTimerName)
{
    (void)lpTimerAttributes;
    (void)bManualReset;
    (void)lpTimerName;
    return (void *)&waitableTimerDueTime;
}

BOOL SetWaitableTimer(void *hTimer, const int64_t *pDueTime, int32_t lPeriod, void *pfnCompletionRoutine, void *lpArgToCompletionRoutine, BOOL fResume)
{
    (void)lPeriod;
    (void)pfnCompletionRoutine;
    (void)lpArgToCompletionRoutine;
    (void)fResume;
    if (hTimer != (void *)&waitableTimerDueTime)
        return 0;
    waitableTimerDueTime = *pDueTime;
    FILE *log = fopen("kernel32.log", "a");
    if (log != NULL)
    {
        char stamp[32];
        time_t now = time(NULL);
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
        fprintf(log, "%s SetWaitableTimer %lld\n", stamp, (long long)waitableTimerDueTime);
        fclose(log);
    }
    return 1;
}
