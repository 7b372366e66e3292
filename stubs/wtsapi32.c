/*
 * Stand-in for the Windows terminal server API (wtsapi32.dll), built as libwtsapi32.so for Mono.
 * It exports the WTS functions that the module's WtsNativeMethods calls, and only those.
 *
 * The servers, sessions and processes live in a plain text state file named by the environment
 * variable WTS_STATE_FILE (see state/sample.state). Every call reads the file, and a call that
 * changes something writes it back: a logoff removes the session and its processes, a disconnect
 * marks the session, a message and a restart are added as lines. An unknown server fails to open
 * and an unknown session fails its calls, with the Windows error code as the last error (errno,
 * which Mono reads for SetLastError). Strings are 1-byte, as Mono marshals CharSet.Auto here.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_LINES 2048
#define LINE_LEN 1024
#define VALUE_LEN 256

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define RPC_S_SERVER_UNAVAILABLE 1722
#define ERROR_CTX_WINSTATION_NOT_FOUND 7022

#define IDOK 1
#define IDASYNC 32001

/* WTS_INFO_CLASS values that the module asks for. */
enum { WTSUserName = 5, WTSWinStationName = 6, WTSDomainName = 7, WTSConnectState = 8,
       WTSClientBuildNumber = 9, WTSClientName = 10, WTSClientAddress = 14,
       WTSClientDisplay = 15, WTSSessionInfo = 24 };

/* WTS_CONNECTSTATE_CLASS, in order. */
static const char *state_names[] = { "Active", "Connected", "ConnectQuery", "Shadowing",
    "Disconnected", "Idle", "Listening", "Reset", "Down", "Initializing" };

typedef struct { uint32_t SessionId; char *pWinStationName; int State; } WTS_SESSION_INFOA;
typedef struct { uint32_t SessionId; uint32_t ProcessId; char *pProcessName; void *pUserSid; } WTS_PROCESS_INFOA;
typedef struct { uint32_t AddressFamily; unsigned char Address[20]; } WTS_CLIENT_ADDRESS;
typedef struct { uint32_t HorizontalResolution, VerticalResolution, ColorDepth; } WTS_CLIENT_DISPLAY;
typedef struct {
    int State;
    uint32_t SessionId, IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames,
             IncomingCompressedBytes, OutgoingCompressedBytes;
    char WinStationName[32];
    char Domain[17];
    char UserName[21];
    int64_t ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
} WTSINFOA;

typedef struct { char name[VALUE_LEN]; } server_t;

static char lines[MAX_LINES][LINE_LEN];
static int line_count;

static int load(void)
{
    const char *path = getenv("WTS_STATE_FILE");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    line_count = 0;
    while (line_count < MAX_LINES && fgets(lines[line_count], LINE_LEN, f)) {
        lines[line_count][strcspn(lines[line_count], "\r\n")] = 0;
        line_count++;
    }
    fclose(f);
    return 1;
}

static int save(void)
{
    FILE *f = fopen(getenv("WTS_STATE_FILE"), "w");
    if (!f) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    for (int i = 0; i < line_count; i++)
        fprintf(f, "%s\n", lines[i]);
    fclose(f);
    return 1;
}

static int is_kind(const char *line, const char *kind)
{
    size_t k = strlen(kind);
    return strncmp(line, kind, k) == 0 && line[k] == ' ';
}

/* Where the value of key=value starts in the line, or NULL. */
static const char *value_at(const char *line, const char *key)
{
    size_t k = strlen(key);
    for (const char *p = strstr(line, key); p; p = strstr(p + 1, key))
        if (p > line && p[-1] == ' ' && p[k] == '=')
            return p + k + 1;
    return NULL;
}

/* The value of key in the line; "-" and a missing key give "". */
static const char *field(const char *line, const char *key)
{
    static char value[VALUE_LEN];
    const char *v = value_at(line, key);
    size_t len = v ? strcspn(v, " ") : 0;
    if (len >= VALUE_LEN)
        len = VALUE_LEN - 1;
    memcpy(value, v ? v : "", len);
    value[len] = 0;
    return strcmp(value, "-") == 0 ? "" : value;
}

static void set_field(int i, const char *key, const char *value)
{
    char line[LINE_LEN];
    const char *v = value_at(lines[i], key);
    if (!v)
        return;
    snprintf(line, sizeof line, "%.*s%s%s", (int)(v - lines[i]), lines[i], value, v + strcspn(v, " "));
    strcpy(lines[i], line);
}

static void add_line(const char *line)
{
    if (line_count < MAX_LINES)
        snprintf(lines[line_count++], LINE_LEN, "%s", line);
}

static void remove_line(int i)
{
    memmove(lines[i], lines[i + 1], (size_t)(line_count - i - 1) * LINE_LEN);
    line_count--;
}

static int on_server(int i, const char *kind, const server_t *server)
{
    return is_kind(lines[i], kind) && strcmp(field(lines[i], "server"), server->name) == 0;
}

/* Reads the state and finds the session, or sets the last error and answers -1. */
static int find_session(const server_t *server, int id)
{
    if (!server) {
        errno = ERROR_INVALID_PARAMETER;
        return -1;
    }
    if (!load())
        return -1;
    for (int i = 0; i < line_count; i++)
        if (on_server(i, "session", server) && atoi(field(lines[i], "id")) == id)
            return i;
    errno = ERROR_CTX_WINSTATION_NOT_FOUND;
    return -1;
}

static int state_of(const char *line)
{
    const char *name = field(line, "state");
    for (int s = 0; s < (int)(sizeof state_names / sizeof *state_names); s++)
        if (strcmp(name, state_names[s]) == 0)
            return s;
    return 0;
}

/* A time as 2026-12-14T08:00:00 (UTC) to a FILETIME; none gives 0. */
static int64_t filetime(const char *line, const char *key)
{
    struct tm tm = { 0 };
    const char *value = field(line, key);
    if (!*value || !strptime(value, "%Y-%m-%dT%H:%M:%S", &tm))
        return 0;
    return ((int64_t)timegm(&tm) + 11644473600LL) * 10000000LL;
}

/* Checks an enumeration's arguments, reads the state and counts the server's records of kind;
 * -1 with the last error set on failure. */
static int count_records(const server_t *server, uint32_t reserved, uint32_t version, const char *kind)
{
    if (!server || reserved != 0 || version != 1) {
        errno = ERROR_INVALID_PARAMETER;
        return -1;
    }
    if (!load())
        return -1;
    int n = 0;
    for (int i = 0; i < line_count; i++)
        n += on_server(i, kind, server);
    return n;
}

static void *copy_out(const void *data, size_t size, void **buffer, uint32_t *bytes)
{
    *buffer = malloc(size);
    memcpy(*buffer, data, size);
    *bytes = (uint32_t)size;
    return *buffer;
}

void *WTSOpenServer(const char *name)
{
    if (!name || !load())
        return NULL;
    for (int i = 0; i < line_count; i++) {
        if (is_kind(lines[i], "server") && strcmp(field(lines[i], "name"), name) == 0) {
            server_t *server = calloc(1, sizeof *server);
            snprintf(server->name, sizeof server->name, "%s", name);
            return server;
        }
    }
    errno = RPC_S_SERVER_UNAVAILABLE;
    return NULL;
}

void WTSCloseServer(void *server)
{
    free(server);
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WTSEnumerateSessions(server_t *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFOA **info, uint32_t *count)
{
    int records = count_records(server, reserved, version, "session");
    if (records < 0)
        return 0;
    uint32_t n = (uint32_t)records;
    /* One block: the array, then its strings, so that one WTSFreeMemory frees it all. */
    WTS_SESSION_INFOA *list = malloc(n * (sizeof *list + VALUE_LEN) + 1);
    char *strings = (char *)(list + n);
    n = 0;
    for (int i = 0; i < line_count; i++) {
        if (!on_server(i, "session", server))
            continue;
        list[n].SessionId = (uint32_t)atoi(field(lines[i], "id"));
        list[n].State = state_of(lines[i]);
        list[n].pWinStationName = strcpy(strings + n * VALUE_LEN, field(lines[i], "station"));
        n++;
    }
    *info = list;
    *count = n;
    return 1;
}

int WTSQuerySessionInformation(server_t *server, uint32_t id, int info_class, void **buffer, uint32_t *bytes)
{
    int i = find_session(server, (int)id);
    if (i < 0)
        return 0;
    const char *line = lines[i];
    const char *text = NULL;
    switch (info_class) {
    case WTSUserName: text = field(line, "user"); break;
    case WTSWinStationName: text = field(line, "station"); break;
    case WTSDomainName: text = field(line, "domain"); break;
    case WTSClientName: text = field(line, "client"); break;
    case WTSConnectState: {
        int state = state_of(line);
        copy_out(&state, sizeof state, buffer, bytes);
        return 1;
    }
    case WTSClientBuildNumber: {
        uint32_t build = (uint32_t)atoi(field(line, "build"));
        copy_out(&build, sizeof build, buffer, bytes);
        return 1;
    }
    case WTSClientAddress: {
        /* The address bytes start at offset 2, as Windows gives them. */
        WTS_CLIENT_ADDRESS address = { (uint32_t)atoi(field(line, "family")), { 0 } };
        inet_pton(address.AddressFamily == 2 ? AF_INET : AF_INET6, field(line, "address"), address.Address + 2);
        copy_out(&address, sizeof address, buffer, bytes);
        return 1;
    }
    case WTSClientDisplay: {
        WTS_CLIENT_DISPLAY display = { 0, 0, 0 };
        sscanf(field(line, "display"), "%ux%ux%u", &display.HorizontalResolution, &display.VerticalResolution, &display.ColorDepth);
        copy_out(&display, sizeof display, buffer, bytes);
        return 1;
    }
    case WTSSessionInfo: {
        WTSINFOA info;
        memset(&info, 0, sizeof info);
        info.State = state_of(line);
        info.SessionId = id;
        snprintf(info.WinStationName, sizeof info.WinStationName, "%s", field(line, "station"));
        snprintf(info.Domain, sizeof info.Domain, "%s", field(line, "domain"));
        snprintf(info.UserName, sizeof info.UserName, "%s", field(line, "user"));
        info.ConnectTime = filetime(line, "connect");
        info.DisconnectTime = filetime(line, "disconnect");
        info.LastInputTime = filetime(line, "lastinput");
        info.LogonTime = filetime(line, "logon");
        info.CurrentTime = filetime(line, "current");
        copy_out(&info, sizeof info, buffer, bytes);
        return 1;
    }
    default:
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    copy_out(text, strlen(text) + 1, buffer, bytes);
    return 1;
}

int WTSLogoffSession(server_t *server, uint32_t id, int wait)
{
    int i = find_session(server, (int)id);
    if (i < 0)
        return 0;
    remove_line(i);
    for (i = line_count - 1; i >= 0; i--)
        if (on_server(i, "process", server) && atoi(field(lines[i], "session")) == (int)id)
            remove_line(i);
    return save();
}

int WTSDisconnectSession(server_t *server, uint32_t id, int wait)
{
    int i = find_session(server, (int)id);
    if (i < 0)
        return 0;
    set_field(i, "state", "Disconnected");
    return save();
}

int WTSSendMessage(server_t *server, uint32_t id, const char *title, uint32_t title_length,
                   const char *message, uint32_t message_length, uint32_t style, uint32_t timeout,
                   uint32_t *response, int wait)
{
    char line[LINE_LEN];
    if (find_session(server, (int)id) < 0)
        return 0;
    snprintf(line, sizeof line, "message server=%s session=%u style=%u timeout=%u wait=%d title=\"%.*s\" text=\"%.*s\"",
             server->name, id, style, timeout, wait, (int)title_length, title, (int)message_length, message);
    add_line(line);
    *response = wait ? IDOK : IDASYNC;
    return save();
}

int WTSShutdownSystem(server_t *server, uint32_t flag)
{
    char line[LINE_LEN];
    if (!server || !load())
        return 0;
    snprintf(line, sizeof line, "restart server=%s flag=%u", server->name, flag);
    add_line(line);
    return save();
}

int WTSEnumerateProcesses(server_t *server, uint32_t reserved, uint32_t version, WTS_PROCESS_INFOA **info, uint32_t *count)
{
    int records = count_records(server, reserved, version, "process");
    if (records < 0)
        return 0;
    uint32_t n = (uint32_t)records;
    WTS_PROCESS_INFOA *list = malloc(n * (sizeof *list + VALUE_LEN) + 1);
    char *strings = (char *)(list + n);
    n = 0;
    for (int i = 0; i < line_count; i++) {
        if (!on_server(i, "process", server))
            continue;
        list[n].SessionId = (uint32_t)atoi(field(lines[i], "session"));
        list[n].ProcessId = (uint32_t)atoi(field(lines[i], "pid"));
        list[n].pProcessName = strcpy(strings + n * VALUE_LEN, field(lines[i], "name"));
        list[n].pUserSid = NULL;
        n++;
    }
    *info = list;
    *count = n;
    return 1;
}
