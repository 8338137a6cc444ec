/*
 * Stand-in for the Windows Terminal Services API (wtsapi32.dll) and kernel32.dll's
 * WTSGetActiveConsoleSessionId, for TurnItOffNowService under Mono. Built by stubs/build.sh as
 * libWtsapi32.so, libwtsapi32.so and libkernel32.so, it holds just the calls the service makes.
 * It works on a session table in the folder named by STUB_STATE: the file "sessions", a line a
 * session "id state logon-time station", state 0 active or 4 disconnected, logon time in unix
 * seconds. A disconnect sets the session to 4; each message is appended to the file "messages"
 * as "session<TAB>title<TAB>message".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WTS_ACTIVE 0
#define WTS_DISCONNECTED 4
#define IDASYNC 32001
#define MAX_SESSIONS 64

typedef struct {
    int SessionId;
    char *pWinStationName;
    int State;
} WTS_SESSION_INFOA;

typedef struct {
    int id;
    int state;
    long long logon;
    char station[64];
} session_t;

static void state_path(char *path, size_t size, const char *name)
{
    const char *dir = getenv("STUB_STATE");
    snprintf(path, size, "%s/%s", dir ? dir : ".", name);
}

static int read_sessions(session_t *sessions)
{
    char path[4096], line[256];
    int count = 0;
    state_path(path, sizeof path, "sessions");
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (count < MAX_SESSIONS && fgets(line, sizeof line, f)) {
        session_t *s = &sessions[count];
        if (sscanf(line, "%d %d %lld %63s", &s->id, &s->state, &s->logon, s->station) == 4) count++;
    }
    fclose(f);
    return count;
}

static int write_sessions(const session_t *sessions, int count)
{
    char path[4096];
    state_path(path, sizeof path, "sessions");
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    for (int i = 0; i < count; i++)
        fprintf(f, "%d %d %lld %s\n", sessions[i].id, sessions[i].state, sessions[i].logon, sessions[i].station);
    fclose(f);
    return 1;
}

int WTSEnumerateSessions(void *hServer, int reserved, int version, WTS_SESSION_INFOA **ppSessionInfo, int *pCount)
{
    session_t sessions[MAX_SESSIONS];
    int count = read_sessions(sessions);
    /* One block holds the array and then the station names, so WTSFreeMemory frees it all. */
    WTS_SESSION_INFOA *info = malloc(count * (sizeof *info + sizeof sessions[0].station) + 1);
    if (!info) return 0;
    char *names = (char *)(info + count);
    for (int i = 0; i < count; i++) {
        info[i].SessionId = sessions[i].id;
        info[i].State = sessions[i].state;
        info[i].pWinStationName = strcpy(names + i * sizeof sessions[0].station, sessions[i].station);
    }
    *ppSessionInfo = info;
    *pCount = count;
    return 1;
}

void WTSFreeMemory(void *pMemory)
{
    free(pMemory);
}

int WTSDisconnectSession(void *hServer, int sessionId, int wait)
{
    session_t sessions[MAX_SESSIONS];
    int count = read_sessions(sessions);
    for (int i = 0; i < count; i++) {
        if (sessions[i].id == sessionId) {
            sessions[i].state = WTS_DISCONNECTED;
            return write_sessions(sessions, count);
        }
    }
    return 0;
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
    session_t sessions[MAX_SESSIONS];
    int count = read_sessions(sessions);
    for (int i = 0; i < count; i++)
        if (sessions[i].state == WTS_ACTIVE) return (uint32_t)sessions[i].id;
    return 0xFFFFFFFFu;
}

/* Writes UTF-16 text of the given length in bytes as UTF-8. */
static void put_utf16(FILE *f, const uint16_t *text, int bytes)
{
    int n = bytes / 2;
    for (int i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) fputc((int)c, f);
        else if (c < 0x800) fprintf(f, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(f, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(f, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

int WTSSendMessage(void *hServer, int sessionId, const uint16_t *title, int titleLength,
                   const uint16_t *message, int messageLength, int style, int timeout, int *response, int wait)
{
    session_t sessions[MAX_SESSIONS];
    int count = read_sessions(sessions), found = 0;
    for (int i = 0; i < count; i++)
        if (sessions[i].id == sessionId && sessions[i].state == WTS_ACTIVE) found = 1;
    if (!found) return 0;

    char path[4096];
    state_path(path, sizeof path, "messages");
    FILE *f = fopen(path, "a");
    if (!f) return 0;
    fprintf(f, "%d\t", sessionId);
    put_utf16(f, title, titleLength);
    fputc('\t', f);
    put_utf16(f, message, messageLength);
    fputc('\n', f);
    fclose(f);
    *response = IDASYNC;
    return 1;
}
