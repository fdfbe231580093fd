/* Stand-in for the receipt printer's Msprintsdk.dll: the functions SelfCheckoutService declares
 * with DllImport. It answers as one present, idle printer: every call succeeds (0), and GetStatus
 * answers 0, the printer's "ready" status. Built into libMsprintsdk.dll.so by Native.targets. */
#include <stdint.h>

int32_t PrintSelfcheck(void)
{
    return 0;
}

int32_t PrintFeedline(int32_t iLine)
{
    (void)iLine;
    return 0;
}

int32_t GetStatus(void)
{
    return 0;
}

int32_t SetInit(void)
{
    return 0;
}

int32_t SetUsbportauto(void)
{
    return 0;
}

int32_t PrintCutpaper(int32_t iMode)
{
    (void)iMode;
    return 0;
}
