/*
 * Stand-in for the Windows host libraries the scanner calls through P/Invoke, for Mono on Linux
 * (mapped in LocalAssetScanner.exe.config with dllmap):
 *   wtsapi32.dll  Terminal Services sessions, read from the file named by WTS_SESSIONS:
 *                 one "id;winstation;user;domain" line per session (user and domain may be empty).
 *   kernel32.dll  GlobalMemoryStatusEx, from sysinfo().
 *   QstInst.dll   the QST controller's command function: it checks the command header and
 *                 answers QST_GET_SUBSYSTEM_STATUS.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/sysinfo.h>

typedef struct {
    uint32_t SessionId;
    char *pWinStationName;
    int32_t State;
} WTS_SESSION_INFO;

typedef struct {
    char line[512];
    char *fields[4];
} session_line;

enum { WTSUserName = 5, WTSDomainName = 7, WTSActive = 0, WTSListen = 6 };

/* Splits line on ';' into id, winstation, user, domain; missing fields are empty. */
static int split_session(session_line *s)
{
    char *rest = s->line;
    s->line[strcspn(s->line, "\r\n")] = '\0';
    for (int i = 0; i < 4; i++) {
        s->fields[i] = rest;
        rest += strcspn(rest, ";");
        if (*rest == ';')
            *rest++ = '\0';
    }
    return s->fields[0][0] != '\0';
}

static FILE *open_sessions(void)
{
    const char *path = getenv("WTS_SESSIONS");
    return path ? fopen(path, "r") : NULL;
}

void *WTSOpenServer(const char *serverName)
{
    (void)serverName;
    return (void *)1;
}

void WTSCloseServer(void *server)
{
    (void)server;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WTSEnumerateSessions(void *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFO **sessions, uint32_t *count)
{
    session_line lines[64];
    size_t names = 0;
    uint32_t n = 0;
    FILE *file = open_sessions();
    (void)server; (void)reserved;
    if (version != 1 || file == NULL) {
        if (file) fclose(file);
        return 0;
    }
    while (n < 64 && fgets(lines[n].line, sizeof lines[n].line, file))
        if (split_session(&lines[n]))
            names += strlen(lines[n++].fields[1]) + 1;
    fclose(file);
    /* One block holds the array and the station names, so one WTSFreeMemory frees it all. */
    WTS_SESSION_INFO *info = malloc(n * sizeof *info + names + 1);
    char *text = (char *)(info + n);
    for (uint32_t i = 0; i < n; i++) {
        info[i].SessionId = (uint32_t)atoi(lines[i].fields[0]);
        info[i].pWinStationName = strcpy(text, lines[i].fields[1]);
        text += strlen(text) + 1;
        info[i].State = lines[i].fields[2][0] ? WTSActive : WTSListen;
    }
    *sessions = info;
    *count = n;
    return 1;
}

int WTSQuerySessionInformation(void *server, uint32_t sessionId, int infoClass, char **buffer, uint32_t *bytes)
{
    session_line s;
    FILE *file = open_sessions();
    (void)server;
    if (file == NULL || (infoClass != WTSUserName && infoClass != WTSDomainName)) {
        if (file) fclose(file);
        return 0;
    }
    while (fgets(s.line, sizeof s.line, file)) {
        if (split_session(&s) && (uint32_t)atoi(s.fields[0]) == sessionId) {
            fclose(file);
            *buffer = strdup(infoClass == WTSUserName ? s.fields[2] : s.fields[3]);
            *bytes = (uint32_t)strlen(*buffer) + 1;
            return 1;
        }
    }
    fclose(file);
    return 0;
}

typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct sysinfo info;
    if (status->dwLength != sizeof *status || sysinfo(&info) != 0)
        return 0;
    status->ullTotalPhys = (uint64_t)info.totalram * info.mem_unit;
    status->ullAvailPhys = (uint64_t)info.freeram * info.mem_unit;
    status->ullTotalPageFile = status->ullTotalPhys + (uint64_t)info.totalswap * info.mem_unit;
    status->ullAvailPageFile = status->ullAvailPhys + (uint64_t)info.freeswap * info.mem_unit;
    status->ullTotalVirtual = UINT64_C(1) << 47;
    status->ullAvailVirtual = status->ullTotalVirtual;
    status->ullAvailExtendedVirtual = 0;
    status->dwMemoryLoad = (uint32_t)(100 - status->ullAvailPhys * 100 / status->ullTotalPhys);
    return 1;
}

#pragma pack(push, 1)
typedef struct { uint8_t Command; uint16_t CommandLength; uint16_t ResponseLength; } QST_CMD_HEADER;
typedef struct {
    uint8_t Status;
    uint8_t SubsystemStatus[7];
    uint8_t LockMask;
    uint8_t ConfigStatus;
} QST_GET_SUBSYSTEM_STATUS_RSP;
#pragma pack(pop)

enum {
    QST_GET_SUBSYSTEM_STATUS = 0x00, QST_LAST_CMD_CODE = 0x8D,
    QST_CMD_SUCCESSFUL = 0x00, QST_CMD_REJECTED_UNSUPPORTED = 0x01,
    QST_CMD_REJECTED_INVALID = 0x09, QST_CMD_REJECTED_CMD_SIZE = 0x0A, QST_CMD_REJECTED_RSP_SIZE = 0x0B
};

/* FALSE when the command cannot be delivered; otherwise the response's status byte tells. */
int QstCommand(const void *command, size_t commandSize, void *response, size_t responseSize)
{
    QST_CMD_HEADER header;
    uint8_t *status = response;
    if (commandSize < sizeof header || responseSize < 1 || commandSize > 512)
        return 0;
    memcpy(&header, command, sizeof header);
    memset(response, 0, responseSize);
    if (header.CommandLength != commandSize)
        *status = QST_CMD_REJECTED_CMD_SIZE;
    else if (header.ResponseLength != responseSize)
        *status = QST_CMD_REJECTED_RSP_SIZE;
    else if (header.Command > QST_LAST_CMD_CODE)
        *status = QST_CMD_REJECTED_INVALID;
    else if (header.Command != QST_GET_SUBSYSTEM_STATUS)
        *status = QST_CMD_REJECTED_UNSUPPORTED;
    else if (commandSize != sizeof header || responseSize != sizeof(QST_GET_SUBSYSTEM_STATUS_RSP))
        *status = header.CommandLength != sizeof header ? QST_CMD_REJECTED_CMD_SIZE : QST_CMD_REJECTED_RSP_SIZE;
    else
        *status = QST_CMD_SUCCESSFUL;
    return 1;
}
