/*
 * Stand-in for the instrument's native XdsIII driver, so that the library runs without a device.
 * It keeps its connections in memory and answers from what it is sent: "ERROR <id> <text>" comes
 * back as an error event, "USER <id> <text>" as a user event, and any other message is echoed.
 * Built with gcc into libXdsIII.so by stubs/XdsIII.targets.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>

#define MAX_CONNECTIONS 64
#define MAX_LISTENERS 32
#define ERR_NOT_CONNECTED 1

enum { XDSEVENT_ERROR = 1, XDSEVENT_MESSAGE_RECEIVED, XDSEVENT_FRAMEWORK, XDSEVENT_USER };
enum { ID_FRAMEWORK_RAW_SEND = 12, ID_FRAMEWORK_RAW_RECEIVE = 13 };
enum { STATUS_CODE_WITH_ONE_WHITESPACE_TERMINATOR = 2, INVALID_TERMINATOR = 11 };

#pragma pack(push, 1)
typedef struct
{
    uint32_t uiVersion;
    int64_t lConnection;
    int32_t uiListenerHandle;
    uint32_t uiType;
    uint32_t uiId;
    uint32_t uiSubClass;
    uint32_t uiTimeStampSec;
    uint32_t uiTimeStampMicroSec;
    const uint8_t *byData;
    uint32_t uiDataLength;
    const uint16_t *lpwstrDesc;
    uint16_t wszModuleName[128];
    uint32_t uiModuleLineNumber;
    void *pData;
} XdsEvent;
#pragma pack(pop)

typedef int (*XdsListener)(XdsEvent *pEvent, uint32_t uiListenerData);

typedef struct
{
    uint32_t uiHandle;
    int iType;
    XdsListener pfnListener;
    uint32_t uiListenerData;
} Listener;

typedef struct
{
    int64_t lHandle;
    int bConnected;
    int bHasError;
    uint32_t uiErrorId;
    uint32_t uiErrorSubClass;
    int iMsgTimeout;
    int eTerminator;
    Listener listeners[MAX_LISTENERS];
} Connection;

static Connection s_connections[MAX_CONNECTIONS];
static int64_t s_lLastHandle;
static uint32_t s_uiLastListener;

static Connection *Find(int64_t lHandle)
{
    for (int i = 0; lHandle != 0 && i < MAX_CONNECTIONS; i++)
    {
        if (s_connections[i].lHandle == lHandle)
            return &s_connections[i];
    }
    return NULL;
}

static int64_t NewConnection(const char *strTarget)
{
    if (strTarget == NULL || strTarget[0] == '\0')
        return 0;
    Connection *pConn = NULL;
    for (int i = 0; i < MAX_CONNECTIONS && pConn == NULL; i++)
    {
        if (s_connections[i].lHandle == 0)
            pConn = &s_connections[i];
    }
    if (pConn == NULL)
        return 0;
    memset(pConn, 0, sizeof(*pConn));
    pConn->lHandle = ++s_lLastHandle;
    pConn->iMsgTimeout = 5000;
    pConn->eTerminator = STATUS_CODE_WITH_ONE_WHITESPACE_TERMINATOR;
    return pConn->lHandle;
}

static int64_t NewConnectionEx(const char *strTarget, int *piReturnCode)
{
    int64_t lHandle = NewConnection(strTarget);
    *piReturnCode = lHandle == 0 ? 1 : 0;
    return lHandle;
}

/* Delivers an event to every listener of the connection registered for its type. */
static void Raise(Connection *pConn, int iType, uint32_t uiId, const uint8_t *byData, uint32_t uiLength, const char *strDesc, size_t nDescLength)
{
    uint16_t wszDesc[512];
    XdsEvent event;
    struct timeval tv;
    size_t i;

    if (nDescLength >= sizeof(wszDesc) / sizeof(wszDesc[0]))
        nDescLength = sizeof(wszDesc) / sizeof(wszDesc[0]) - 1;
    for (i = 0; i < nDescLength; i++)
        wszDesc[i] = (uint8_t)strDesc[i];
    wszDesc[i] = 0;

    memset(&event, 0, sizeof(event));
    gettimeofday(&tv, NULL);
    event.uiVersion = 1;
    event.lConnection = pConn->lHandle;
    event.uiType = (uint32_t)iType;
    event.uiId = uiId;
    event.uiTimeStampSec = (uint32_t)tv.tv_sec;
    event.uiTimeStampMicroSec = (uint32_t)tv.tv_usec;
    event.byData = byData;
    event.uiDataLength = uiLength;
    event.lpwstrDesc = wszDesc;
    for (i = 0; i < 6; i++)
        event.wszModuleName[i] = (uint16_t)"XdsIII"[i];
    event.uiModuleLineNumber = __LINE__;

    for (i = 0; i < MAX_LISTENERS; i++)
    {
        Listener *pListener = &pConn->listeners[i];
        if (pListener->uiHandle != 0 && pListener->iType == iType)
        {
            event.uiListenerHandle = (int32_t)pListener->uiHandle;
            pListener->pfnListener(&event, pListener->uiListenerData);
        }
    }
}

static void RaiseText(Connection *pConn, int iType, uint32_t uiId, const char *strText)
{
    Raise(pConn, iType, uiId, (const uint8_t *)strText, (uint32_t)strlen(strText), strText, strlen(strText));
}

static void RecordError(Connection *pConn, uint32_t uiId)
{
    pConn->bHasError = 1;
    pConn->uiErrorId = uiId;
    pConn->uiErrorSubClass = 0;
}

/* A send on an unknown or unconnected handle fails with an error event; 1 means it may go on. */
static int CheckConnected(Connection *pConn)
{
    if (pConn == NULL)
        return 0;
    if (!pConn->bConnected)
    {
        RecordError(pConn, ERR_NOT_CONNECTED);
        RaiseText(pConn, XDSEVENT_ERROR, ERR_NOT_CONNECTED, "Not connected");
        return 0;
    }
    return 1;
}

/* Answers "<word> <id> <text>" with an event of that id carrying <text>; 0 when the message is not of that form. */
static int AnswerCommand(Connection *pConn, const char *strMessage, const char *strWord, int iType)
{
    size_t nWord = strlen(strWord);
    char *pEnd;
    if (strncmp(strMessage, strWord, nWord) != 0 || strMessage[nWord] != ' ')
        return 0;
    uint32_t uiId = (uint32_t)strtoul(strMessage + nWord + 1, &pEnd, 10);
    if (pEnd == strMessage + nWord + 1)
        return 0;
    if (*pEnd == ' ')
        pEnd++;
    if (iType == XDSEVENT_ERROR)
        RecordError(pConn, uiId);
    RaiseText(pConn, iType, uiId, pEnd);
    return 1;
}

int64_t CreateUSBConnection(uint32_t uiDeviceId, const char *strSerialNumber, int eProtocol)
{
    return NewConnection(strSerialNumber);
}

int64_t CreateSerialConnection(const char *strPort, uint32_t uiBaudRate, int eParity, uint32_t uiBits, int eStopBits, int bUseCTS, int eProtocol)
{
    return NewConnection(strPort);
}

int64_t CreateUSBConnectionEx(uint32_t uiDeviceId, const char *strSerialNumber, int eProtocol, const char *strPluginName, int *piReturnCode)
{
    return NewConnectionEx(strSerialNumber, piReturnCode);
}

int64_t CreateSerialConnectionEx(const char *strPort, uint32_t uiBaudRate, int eParity, uint32_t uiBits, int eStopBits, int bUseCTS, int eProtocol, const char *strPluginName, int *piReturnCode)
{
    return NewConnectionEx(strPort, piReturnCode);
}

int64_t CreateEthernetConnectionEx(const char *strIPAddress, uint32_t uiPort, int eProtocol, const char *strPluginName, int *piReturnCode)
{
    return NewConnectionEx(strIPAddress, piReturnCode);
}

static unsigned char SetConnected(int64_t lHandle, int bConnected)
{
    Connection *pConn = Find(lHandle);
    if (pConn == NULL)
        return 0;
    pConn->bConnected = bConnected;
    return 1;
}

static unsigned char Reconnect(int64_t lHandle, const char *strTarget)
{
    return strTarget != NULL && strTarget[0] != '\0' && SetConnected(lHandle, 1);
}

unsigned char ReconnectSerial(int64_t lHandle, const char *strPort, uint32_t uiBaudRate, int eParity, uint32_t uiBits, int eStopBits, int bUseCTS, int eProtocol)
{
    return Reconnect(lHandle, strPort);
}

unsigned char ReconnectUSB(int64_t lHandle, uint32_t uiDeviceId, const char *strSerialNumber, int eProtocol)
{
    return Reconnect(lHandle, strSerialNumber);
}

unsigned char ReconnectEthernet(int64_t lHandle, const char *strIPAddress, uint32_t uiPort, int eProtocol)
{
    return Reconnect(lHandle, strIPAddress);
}

void DestroyConnection(int64_t lHandle)
{
    Connection *pConn = Find(lHandle);
    if (pConn != NULL)
        memset(pConn, 0, sizeof(*pConn));
}

unsigned char Connect(int64_t lHandle)
{
    return SetConnected(lHandle, 1);
}

unsigned char Disconnect(int64_t lHandle)
{
    return SetConnected(lHandle, 0);
}

uint32_t RegisterListener(int64_t lHandle, int eEventType, XdsListener pfnListener, uint32_t uiListenerData, int bRegisterLast)
{
    Connection *pConn = Find(lHandle);
    for (int i = 0; pConn != NULL && pfnListener != NULL && i < MAX_LISTENERS; i++)
    {
        Listener *pListener = &pConn->listeners[i];
        if (pListener->uiHandle == 0)
        {
            pListener->uiHandle = ++s_uiLastListener;
            pListener->iType = eEventType;
            pListener->pfnListener = pfnListener;
            pListener->uiListenerData = uiListenerData;
            return pListener->uiHandle;
        }
    }
    return 0;
}

int UnregisterListener(int64_t lHandle, uint32_t uiListenerHandle)
{
    Connection *pConn = Find(lHandle);
    for (int i = 0; pConn != NULL && uiListenerHandle != 0 && i < MAX_LISTENERS; i++)
    {
        if (pConn->listeners[i].uiHandle == uiListenerHandle)
        {
            memset(&pConn->listeners[i], 0, sizeof(Listener));
            return 1;
        }
    }
    return 0;
}

unsigned char SendAsync(int64_t lHandle, const uint8_t *bySendBuffer, uint32_t uiSendBufferLen, unsigned char byDeviceID, int eIcpMessageType)
{
    Connection *pConn = Find(lHandle);
    if (!CheckConnected(pConn))
        return 0;
    Raise(pConn, XDSEVENT_FRAMEWORK, ID_FRAMEWORK_RAW_SEND, bySendBuffer, uiSendBufferLen, "Raw send", 8);

    char *strMessage = malloc(uiSendBufferLen + 1);
    if (strMessage == NULL)
        return 0;
    memcpy(strMessage, bySendBuffer, uiSendBufferLen);
    strMessage[uiSendBufferLen] = '\0';
    if (!AnswerCommand(pConn, strMessage, "ERROR", XDSEVENT_ERROR) && !AnswerCommand(pConn, strMessage, "USER", XDSEVENT_USER))
    {
        Raise(pConn, XDSEVENT_FRAMEWORK, ID_FRAMEWORK_RAW_RECEIVE, bySendBuffer, uiSendBufferLen, "Raw receive", 11);
        Raise(pConn, XDSEVENT_MESSAGE_RECEIVED, 0, bySendBuffer, uiSendBufferLen, strMessage, uiSendBufferLen);
    }
    free(strMessage);
    return 1;
}

unsigned char SendAndReceive(int64_t lHandle, const uint8_t *bySendBuffer, uint32_t uiSendBufferLen, unsigned char byDeviceId, int eIcpMessageType,
                             uint8_t *byRecvBuffer, uint32_t uiRecvBufLen, uint32_t uiTimeOut, uint32_t *puiNumBytesRecvd, uint32_t *puiStatusCode)
{
    Connection *pConn = Find(lHandle);
    if (!CheckConnected(pConn))
        return 0;
    Raise(pConn, XDSEVENT_FRAMEWORK, ID_FRAMEWORK_RAW_SEND, bySendBuffer, uiSendBufferLen, "Raw send", 8);
    Raise(pConn, XDSEVENT_FRAMEWORK, ID_FRAMEWORK_RAW_RECEIVE, bySendBuffer, uiSendBufferLen, "Raw receive", 11);
    uint32_t uiCopied = uiSendBufferLen < uiRecvBufLen ? uiSendBufferLen : uiRecvBufLen;
    memcpy(byRecvBuffer, bySendBuffer, uiCopied);
    *puiNumBytesRecvd = uiCopied;
    *puiStatusCode = 0;
    return 1;
}

unsigned char GetLastError(int64_t lHandle, uint32_t *puiId, uint32_t *puiSubClass)
{
    Connection *pConn = Find(lHandle);
    if (pConn == NULL || !pConn->bHasError)
        return 0;
    *puiId = pConn->uiErrorId;
    *puiSubClass = pConn->uiErrorSubClass;
    return 1;
}

int SetMsgTimeout(int64_t lHandle, int iMsgTimeOut)
{
    Connection *pConn = Find(lHandle);
    if (pConn == NULL)
        return -1;
    int iPrevious = pConn->iMsgTimeout;
    pConn->iMsgTimeout = iMsgTimeOut;
    return iPrevious;
}

int SetMsgTerminator(int64_t lHandle, int eMessageTerminatorType)
{
    Connection *pConn = Find(lHandle);
    if (pConn == NULL)
        return INVALID_TERMINATOR;
    int ePrevious = pConn->eTerminator;
    pConn->eTerminator = eMessageTerminatorType;
    return ePrevious;
}
