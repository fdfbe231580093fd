/* Stand-in for Windows' winscard.dll (PC/SC), for the agent's NFCReader: one present, idle
 * contactless reader holding one card that never leaves. The card answers the readers' get-data
 * command for its UID (FF CA 00 00 Le) and reports a fixed ATR; every other command is refused.
 * Types follow Windows (LONG and DWORD are 32 bits, handles pointer-sized).
 * Built into libwinscard.dll.so by Native.targets. */
#include <stdint.h>
#include <string.h>
#include <time.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uintptr_t SCARDHANDLE;

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((LONG)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER ((LONG)0x80100008)
#define SCARD_E_UNKNOWN_READER ((LONG)0x80100009)
#define SCARD_E_TIMEOUT ((LONG)0x8010000A)
#define SCARD_STATE_CHANGED 0x0002u
#define SCARD_STATE_PRESENT 0x0020u
#define SCARD_SPECIFIC 6u
#define SCARD_PROTOCOL_T1 2u
#define INFINITE 0xFFFFFFFFu

typedef struct
{
    DWORD dwProtocol;
    DWORD cbPciLength;
} SCARD_IO_REQUEST;

typedef struct
{
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATEA;

static const char readerName[] = "ValviNex Stand-in NFC Reader 0";
/* A MIFARE Classic 1K card as PC/SC readers report it. */
static const unsigned char cardAtr[] = {0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00,
                                        0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A};
static const unsigned char cardUid[] = {0xE3, 0x4F, 0x2A, 0x19};

static int contextValue, cardValue;
#define CONTEXT ((SCARDHANDLE)&contextValue)
#define CARD ((SCARDHANDLE)&cardValue)

static void sleep_ms(DWORD ms)
{
    struct timespec t = {ms / 1000, (long)(ms % 1000) * 1000000L};
    nanosleep(&t, NULL);
}

LONG SCardEstablishContext(DWORD dwScope, const void *pvReserved1, const void *pvReserved2, SCARDHANDLE *phContext)
{
    (void)dwScope;
    (void)pvReserved1;
    (void)pvReserved2;
    *phContext = CONTEXT;
    return SCARD_S_SUCCESS;
}

/* The one reader, as a list of names ending with an empty one. */
LONG SCardListReadersA(SCARDHANDLE hContext, const char *mszGroups, char *mszReaders, DWORD *pcchReaders)
{
    (void)mszGroups;
    DWORD needed = sizeof readerName + 1;
    if (hContext != CONTEXT)
        return SCARD_E_INVALID_HANDLE;
    if (mszReaders == NULL)
    {
        *pcchReaders = needed;
        return SCARD_S_SUCCESS;
    }
    if (*pcchReaders < needed)
    {
        *pcchReaders = needed;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    memcpy(mszReaders, readerName, sizeof readerName);
    mszReaders[sizeof readerName] = 0;
    *pcchReaders = needed;
    return SCARD_S_SUCCESS;
}

LONG SCardConnectA(SCARDHANDLE hContext, const char *szReader, DWORD dwShareMode, DWORD dwPreferredProtocols, SCARDHANDLE *phCard, DWORD *pdwActiveProtocol)
{
    (void)dwShareMode;
    (void)dwPreferredProtocols;
    if (hContext != CONTEXT)
        return SCARD_E_INVALID_HANDLE;
    if (szReader == NULL || strcmp(szReader, readerName) != 0)
        return SCARD_E_UNKNOWN_READER;
    *phCard = CARD;
    *pdwActiveProtocol = SCARD_PROTOCOL_T1;
    return SCARD_S_SUCCESS;
}

LONG SCardDisconnect(SCARDHANDLE hCard, DWORD dwDisposition)
{
    (void)dwDisposition;
    return hCard == CARD ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

LONG SCardStatusA(SCARDHANDLE hCard, char *szReaderName, DWORD *pcchReaderLen, DWORD *pdwState, DWORD *pdwProtocol, unsigned char *pbAtr, DWORD *pcbAtrLen)
{
    if (hCard != CARD)
        return SCARD_E_INVALID_HANDLE;
    if (szReaderName != NULL && *pcchReaderLen >= sizeof readerName)
        memcpy(szReaderName, readerName, sizeof readerName);
    *pcchReaderLen = sizeof readerName;
    *pdwState = SCARD_SPECIFIC;
    *pdwProtocol = SCARD_PROTOCOL_T1;
    if (pbAtr == NULL || *pcbAtrLen < sizeof cardAtr)
    {
        *pcbAtrLen = sizeof cardAtr;
        return pbAtr == NULL ? SCARD_S_SUCCESS : SCARD_E_INSUFFICIENT_BUFFER;
    }
    memcpy(pbAtr, cardAtr, sizeof cardAtr);
    *pcbAtrLen = sizeof cardAtr;
    return SCARD_S_SUCCESS;
}

LONG SCardTransmit(SCARDHANDLE hCard, const SCARD_IO_REQUEST *pioSendPci, const unsigned char *pbSendBuffer, DWORD cbSendLength, SCARD_IO_REQUEST *pioRecvPci, unsigned char *pbRecvBuffer, DWORD *pcbRecvLength)
{
    (void)pioSendPci;
    (void)pioRecvPci;
    if (hCard != CARD)
        return SCARD_E_INVALID_HANDLE;
    if (cbSendLength == 5 && pbSendBuffer[0] == 0xFF && pbSendBuffer[1] == 0xCA && pbSendBuffer[2] == 0x00 && pbSendBuffer[3] == 0x00)
    {
        DWORD n = pbSendBuffer[4] == 0 || pbSendBuffer[4] > sizeof cardUid ? sizeof cardUid : pbSendBuffer[4];
        if (*pcbRecvLength < n + 2)
            return SCARD_E_INSUFFICIENT_BUFFER;
        memcpy(pbRecvBuffer, cardUid, n);
        pbRecvBuffer[n] = 0x90;
        pbRecvBuffer[n + 1] = 0x00;
        *pcbRecvLength = n + 2;
        return SCARD_S_SUCCESS;
    }
    /* 6A 81: function not supported. */
    if (*pcbRecvLength < 2)
        return SCARD_E_INSUFFICIENT_BUFFER;
    pbRecvBuffer[0] = 0x6A;
    pbRecvBuffer[1] = 0x81;
    *pcbRecvLength = 2;
    return SCARD_S_SUCCESS;
}

/* The card is always present: a caller that does not know it yet is told at once, one that
 * does waits out its timeout. */
LONG SCardGetStatusChangeA(SCARDHANDLE hContext, DWORD dwTimeout, SCARD_READERSTATEA *rgReaderStates, DWORD cReaders)
{
    DWORD i;
    int changed = 0;
    if (hContext != CONTEXT)
        return SCARD_E_INVALID_HANDLE;
    for (i = 0; i < cReaders; i++)
    {
        if (rgReaderStates[i].szReader == NULL || strcmp(rgReaderStates[i].szReader, readerName) != 0)
            return SCARD_E_UNKNOWN_READER;
        rgReaderStates[i].dwEventState = SCARD_STATE_PRESENT;
        rgReaderStates[i].cbAtr = sizeof cardAtr;
        memcpy(rgReaderStates[i].rgbAtr, cardAtr, sizeof cardAtr);
        if ((rgReaderStates[i].dwCurrentState & ~SCARD_STATE_CHANGED) != SCARD_STATE_PRESENT)
        {
            rgReaderStates[i].dwEventState |= SCARD_STATE_CHANGED;
            changed = 1;
        }
    }
    if (changed)
        return SCARD_S_SUCCESS;
    if (dwTimeout == INFINITE)
        for (;;)
            sleep_ms(3600000);
    sleep_ms(dwTimeout);
    return SCARD_E_TIMEOUT;
}
