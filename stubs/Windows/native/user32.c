/* Stand-in for Windows' user32.dll: the functions the agent declares with DllImport
 * (Program.cs, DisplayService.cs). No key is down, no window is found, nobody has given input
 * since the machine started (unless a test says otherwise with SetLastInputTime), and there is
 * one display whose topology SetDisplayConfig sets and QueryDisplayConfig reports (pc-only at
 * start). SetDisplayConfig and PostMessage (the display
 * mode and the monitor's power) record each call, with the time, in user32.log in the current
 * directory (the agent's folder). Built into libuser32.dll.so by Native.targets. */
#include <stdint.h>
#include <stddef.h>
#include <stdio.h>
#include <time.h>

typedef int32_t BOOL;

typedef struct
{
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

#define DISPLAYCONFIG_TOPOLOGY_INTERNAL 0x1u
#define SDC_TOPOLOGY_MASK 0xFu

static uint32_t topology = DISPLAYCONFIG_TOPOLOGY_INTERNAL;

static void record(const char *call, uint64_t a, int64_t b)
{
    char stamp[32];
    time_t now = time(NULL);
    FILE *log = fopen("user32.log", "a");
    if (log == NULL)
        return;
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(log, "%s %s 0x%llx %lld\n", stamp, call, (unsigned long long)a, (long long)b);
    fclose(log);
}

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
    record("SetDisplayConfig", flags, 0);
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
    record("PostMessage", (uint64_t)wParam, lParam);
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

static uint32_t lastInput = 0;

/* Not Windows': only the agent's tests call it, to say when the last input was, on
 * GetTickCount's clock. */
void SetLastInputTime(uint32_t tickCount)
{
    lastInput = tickCount;
}

BOOL GetLastInputInfo(LASTINPUTINFO *plii)
{
    plii->dwTime = lastInput;
    return 1;
}

/* LockWorkStation (Helpers.LockScreen): there is no session to lock here; it answers success. */
BOOL LockWorkStation(void)
{
    return 1;
}

/* The one display (ScreenCapture): \\.\DISPLAY1, attached to the desktop and primary, at 0,0 in
 * 1920x1080. UTF-16 strings, as the W functions take them. */
typedef struct
{
    uint32_t cb;
    uint16_t DeviceName[32];
    uint16_t DeviceString[128];
    uint32_t StateFlags;
    uint16_t DeviceID[128];
    uint16_t DeviceKey[128];
} DISPLAY_DEVICEW;

typedef struct
{
    uint16_t dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    uint16_t dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;

static const char displayName[] = "\\\\.\\DISPLAY1";

static void to_utf16(const char *in, uint16_t *out, size_t size)
{
    size_t i = 0;
    for (; in[i] && i + 1 < size; i++)
        out[i] = (uint16_t)(unsigned char)in[i];
    out[i] = 0;
}

BOOL EnumDisplayDevicesW(const uint16_t *lpDevice, uint32_t iDevNum, DISPLAY_DEVICEW *lpDisplayDevice, uint32_t dwFlags)
{
    (void)dwFlags;
    if (lpDevice != NULL || iDevNum != 0)
        return 0;
    to_utf16(displayName, lpDisplayDevice->DeviceName, 32);
    to_utf16("Stand-in Display Adapter", lpDisplayDevice->DeviceString, 128);
    lpDisplayDevice->StateFlags = 0x1 | 0x4; /* attached to desktop, primary */
    lpDisplayDevice->DeviceID[0] = 0;
    lpDisplayDevice->DeviceKey[0] = 0;
    return 1;
}

BOOL EnumDisplaySettingsW(const uint16_t *lpszDeviceName, int32_t iModeNum, DEVMODEW *lpDevMode)
{
    (void)lpszDeviceName;
    if (iModeNum != -1 && iModeNum != 0) /* ENUM_CURRENT_SETTINGS, or the one mode */
        return 0;
    to_utf16(displayName, lpDevMode->dmDeviceName, 32);
    lpDevMode->dmPositionX = 0;
    lpDevMode->dmPositionY = 0;
    lpDevMode->dmBitsPerPel = 32;
    lpDevMode->dmPelsWidth = 1920;
    lpDevMode->dmPelsHeight = 1080;
    lpDevMode->dmDisplayFrequency = 60;
    return 1;
}
