/* Stand-in for Windows' user32.dll: the functions the agent declares with DllImport
 * (Program.cs, DisplayService.cs). No key is down, no window is found, nobody has given input
 * since the machine started, and there is one display whose topology SetDisplayConfig sets and
 * QueryDisplayConfig reports (pc-only at start). Built into libuser32.dll.so by Native.targets. */
#include <stdint.h>
#include <stddef.h>

typedef int32_t BOOL;

typedef struct
{
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

#define DISPLAYCONFIG_TOPOLOGY_INTERNAL 0x1u
#define SDC_TOPOLOGY_MASK 0xFu

static uint32_t topology = DISPLAYCONFIG_TOPOLOGY_INTERNAL;

int16_t GetAsyncKeyState(int32_t virtualKey)
{
    (void)virtualKey;
    return 0;
}

void *FindWindow(const char *className, const char *windowName)
{
    (void)className;
    (void)windowName;
    return NULL;
}

void *RegisterPowerSettingNotification(void *recipient, const void *powerSettingGuid, uint32_t flags)
{
    (void)recipient;
    (void)powerSettingGuid;
    (void)flags;
    return (void *)1;
}

BOOL UnregisterPowerSettingNotification(void *handle)
{
    (void)handle;
    return 1;
}

int32_t SetDisplayConfig(uint32_t numPathArrayElements, void *pathArray, uint32_t numModeInfoArrayElements, void *modeInfoArray, uint32_t flags)
{
    (void)numPathArrayElements;
    (void)pathArray;
    (void)numModeInfoArrayElements;
    (void)modeInfoArray;
    if (flags & SDC_TOPOLOGY_MASK)
        topology = flags & SDC_TOPOLOGY_MASK;
    return 0;
}

int32_t GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *numPathArrayElements, uint32_t *numModeInfoArrayElements)
{
    (void)flags;
    *numPathArrayElements = 1;
    *numModeInfoArrayElements = 2;
    return 0;
}

int32_t QueryDisplayConfig(uint32_t flags, uint32_t *numPathArrayElements, void *pathArray, uint32_t *numModeInfoArrayElements, void *modeInfoArray, uint32_t *currentTopologyId)
{
    (void)flags;
    (void)numPathArrayElements;
    (void)pathArray;
    (void)numModeInfoArrayElements;
    (void)modeInfoArray;
    *currentTopologyId = topology;
    return 0;
}

BOOL PostMessage(void *hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    (void)hWnd;
    (void)msg;
    (void)wParam;
    (void)lParam;
    return 1;
}

void mouse_event(uint32_t dwFlags, int32_t dx, int32_t dy, uint32_t dwData, void *dwExtraInfo)
{
    (void)dwFlags;
    (void)dx;
    (void)dy;
    (void)dwData;
    (void)dwExtraInfo;
}

BOOL GetLastInputInfo(LASTINPUTINFO *plii)
{
    plii->dwTime = 0;
    return 1;
}
