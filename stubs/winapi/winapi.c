/*
 * Stand-in for the Windows API that LoggingSDK calls (advapi32, kernel32, wtsapi32, shell32,
 * wevtapi). It is not Windows: it is a small C library, built by the SDK's build with gcc and
 * placed beside the assemblies as libadvapi32.dll.so, libkernel32.dll.so, libshell32.dll.so,
 * libwtsapi32.dll.so and libwevtapi.dll.so, which is where Mono looks for them.
 *
 * The stand-in machine's state lives in one folder, named by the environment variable
 * WINSTUB_MACHINE (by default $TMPDIR/winstub-machine), so that processes share it:
 *   etw/<session>                       a running ETW trace session and its enabled providers
 *   Users/<login>/Documents, AppData/Local   the console user's profile
 *   Windows/System32/winevt/Logs/<channel>.evtx  each channel's event log, named as Windows names it
 *   explorer.log                        the folders that were opened and the items selected
 *   console-signed-out                  present while no user is signed in at the console
 */
#include <dirent.h>
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_BAD_LENGTH 24
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BAD_PATHNAME 161
#define ERROR_ALREADY_EXISTS 183
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201
#define ERROR_EVT_CHANNEL_NOT_FOUND 15007
#define E_INVALIDARG 0x80070057u

#define EVENT_TRACE_REAL_TIME_MODE 0x00000100u
#define EVENT_TRACE_BUFFERING_MODE 0x00000400u
#define EVENT_TRACE_CONTROL_QUERY 0
#define EVENT_TRACE_CONTROL_STOP 1
#define EVENT_TRACE_CONTROL_FLUSH 3
#define EVT_EXPORTLOG_CHANNEL_PATH 0x1

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

/* Windows' layout (x64): WNODE_HEADER is 48 bytes, EVENT_TRACE_PROPERTIES 120. */
typedef struct {
    uint32_t BufferSize, ProviderId;
    uint64_t HistoricalContext;
    int64_t TimeStamp;
    GUID Guid;
    uint32_t ClientContext, Flags;
} WNODE_HEADER;

typedef struct {
    WNODE_HEADER Wnode;
    uint32_t BufferSize, MinimumBuffers, MaximumBuffers, MaximumFileSize, LogFileMode, FlushTimer, EnableFlags;
    int32_t AgeLimit;
    uint32_t NumberOfBuffers, FreeBuffers, EventsLost, BuffersWritten, LogBuffersLost, RealTimeBuffersLost;
    void *LoggerThreadId;
    uint32_t LogFileNameOffset, LoggerNameOffset;
} EVENT_TRACE_PROPERTIES;

static __thread uint32_t last_error;

static uint32_t fail(uint32_t error) { last_error = error; return error; }

static void machine_path(char *out, size_t size, const char *relative)
{
    const char *root = getenv("WINSTUB_MACHINE");
    const char *tmp = getenv("TMPDIR");
    if (root && *root)
        snprintf(out, size, "%s/%s", root, relative);
    else
        snprintf(out, size, "%s/winstub-machine/%s", tmp && *tmp ? tmp : "/tmp", relative);
}

static void make_folders(const char *path)
{
    char buffer[4096];
    snprintf(buffer, sizeof buffer, "%s", path);
    for (char *p = buffer + 1; *p; p++) {
        if (*p == '/') { *p = 0; mkdir(buffer, 0777); *p = '/'; }
    }
    mkdir(buffer, 0777);
}

/* UTF-16 (as the W functions take it) to UTF-8. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static uint16_t *to_utf16(const char *in)
{
    size_t length = strlen(in);
    uint16_t *out = malloc((length + 1) * sizeof *out), *p = out;
    for (const unsigned char *s = (const unsigned char *)in; *s;) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (s[0] & 0x3F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) { c -= 0x10000; *p++ = 0xD800 + (c >> 10); c = 0xDC00 + (c & 0x3FF); }
        *p++ = (uint16_t)c;
    }
    *p = 0;
    return out;
}

static void guid_text(const GUID *g, char *out)
{
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->Data1, g->Data2, g->Data3,
            g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
}

/* ---- advapi32: ETW trace sessions ---- */

static void session_path(const char *name, char *out, size_t size)
{
    char relative[1024];
    snprintf(relative, sizeof relative, "etw/%s", name);
    for (char *p = relative + 4; *p; p++)
        if (*p == '/') *p = '_';
    machine_path(out, size, relative);
}

static uint64_t session_handle(const char *name)
{
    uint64_t hash = 14695981039346656037ull;
    for (; *name; name++) hash = (hash ^ (unsigned char)*name) * 1099511628211ull;
    return hash | 1;
}

/* Finds the session by handle, or by name when the handle is 0; fills its file's path. */
static int find_session(uint64_t handle, const uint16_t *wname, char *path, size_t size)
{
    char name[1024];
    if (handle == 0) {
        to_utf8(wname, name, sizeof name);
        session_path(name, path, size);
        return access(path, F_OK) == 0;
    }
    char folder[4096];
    machine_path(folder, sizeof folder, "etw");
    DIR *list = opendir(folder);
    if (!list)
        return 0;
    int found = 0;
    for (struct dirent *entry; !found && (entry = readdir(list));) {
        snprintf(path, size, "%s/%s", folder, entry->d_name);
        FILE *f = fopen(path, "r");
        unsigned long long h = 0;
        if (f) { found = fscanf(f, "session %*[^\n]\nhandle %llu", &h) == 1 && h == handle; fclose(f); }
    }
    closedir(list);
    return found;
}

/* The log file name that the properties hold at LogFileNameOffset, or "" when they name none. */
static void log_file_name(const EVENT_TRACE_PROPERTIES *properties, char *out, size_t size)
{
    *out = 0;
    if (properties->LogFileNameOffset)
        to_utf8((const uint16_t *)((const char *)properties + properties->LogFileNameOffset), out, size);
}

uint32_t StartTraceW(uint64_t *handle, const uint16_t *wname, EVENT_TRACE_PROPERTIES *properties)
{
    char name[1024], path[4096], folder[4096], logFile[1024];
    *handle = 0;
    to_utf8(wname, name, sizeof name);
    /* The name is copied to LoggerNameOffset, which must lie past the struct, inside BufferSize. */
    size_t nameBytes = 2;
    for (const uint16_t *p = wname; *p; p++) nameBytes += 2;
    if (properties->LoggerNameOffset < sizeof *properties || properties->LoggerNameOffset + nameBytes > properties->Wnode.BufferSize)
        return fail(ERROR_BAD_LENGTH);
    session_path(name, path, sizeof path);
    if (access(path, F_OK) == 0)
        return fail(ERROR_ALREADY_EXISTS);
    log_file_name(properties, logFile, sizeof logFile);
    if (!(properties->LogFileMode & (EVENT_TRACE_REAL_TIME_MODE | EVENT_TRACE_BUFFERING_MODE)) && !*logFile)
        return fail(ERROR_BAD_PATHNAME);

    machine_path(folder, sizeof folder, "etw");
    make_folders(folder);
    FILE *f = fopen(path, "w");
    if (!f)
        return fail(ERROR_FILE_NOT_FOUND);
    *handle = session_handle(name);
    fprintf(f, "session %s\nhandle %llu\nbuffersize %u\nlogfilemode %u\nmaximumfilesize %u\n", name,
            (unsigned long long)*handle, properties->BufferSize, properties->LogFileMode, properties->MaximumFileSize);
    fclose(f);
    memcpy((char *)properties + properties->LoggerNameOffset, wname, nameBytes);
    return 0;
}

uint32_t EnableTrace(uint32_t enable, uint32_t flags, uint32_t level, const GUID *provider, uint64_t handle)
{
    char path[4096], guid[40];
    (void)flags;
    if (!find_session(handle, NULL, path, sizeof path))
        return fail(ERROR_INVALID_HANDLE);
    FILE *f = fopen(path, "a");
    if (!f)
        return fail(ERROR_INVALID_HANDLE);
    guid_text(provider, guid);
    fprintf(f, "provider %s %u%s\n", guid, level, enable ? "" : " disabled");
    fclose(f);
    return 0;
}

uint32_t ControlTraceW(uint64_t handle, const uint16_t *wname, EVENT_TRACE_PROPERTIES *properties, uint32_t code)
{
    char path[4096], logFile[1024];
    if (!find_session(handle, wname, path, sizeof path))
        return fail(ERROR_WMI_INSTANCE_NOT_FOUND);
    switch (code) {
    case EVENT_TRACE_CONTROL_QUERY:
        return 0;
    case EVENT_TRACE_CONTROL_STOP:
        remove(path);
        return 0;
    case EVENT_TRACE_CONTROL_FLUSH: {
        if (properties->LogFileNameOffset)
            to_utf8((const uint16_t *)((char *)properties + properties->LogFileNameOffset), logFile, sizeof logFile);
        if (!*logFile)
            return fail(ERROR_BAD_PATHNAME);
        FILE *in = fopen(path, "r"), *out = fopen(logFile, "w");
        if (!in || !out) {
            if (in) fclose(in);
            if (out) fclose(out);
            return fail(ERROR_BAD_PATHNAME);
        }
        fputs("ETW trace (Windows API stand-in)\n", out);
        char line[1024];
        while (fgets(line, sizeof line, in)) fputs(line, out);
        fclose(in);
        fclose(out);
        return 0;
    }
    default:
        return fail(ERROR_INVALID_PARAMETER);
    }
}

/* ---- kernel32 and wtsapi32 ---- */

uint32_t GetLastError(void) { return last_error; }

int Wow64DisableWow64FsRedirection(void **oldValue) { *oldValue = NULL; return 1; }

int Wow64RevertWow64FsRedirection(void *oldValue) { (void)oldValue; return 1; }

uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }

static const char *login_name(void)
{
    struct passwd *user = getpwuid(geteuid());
    return user ? user->pw_name : "user";
}

int WTSQuerySessionInformationA(void *server, uint32_t sessionId, int infoClass, char **buffer, uint32_t *bytes)
{
    (void)server; (void)sessionId;
    if (infoClass != 5) { /* WTSUserName */
        fail(ERROR_INVALID_PARAMETER);
        return 0;
    }
    char signedOut[4096];
    machine_path(signedOut, sizeof signedOut, "console-signed-out");
    *buffer = strdup(access(signedOut, F_OK) == 0 ? "" : login_name());
    *bytes = (uint32_t)strlen(*buffer) + 1;
    return 1;
}

void WTSFreeMemory(void *memory) { free(memory); }

/* ---- shell32 ---- */

static const GUID FOLDERID_UserProfiles = {0x0762D272, 0xC50A, 0x4BB0, {0xA3, 0x82, 0x69, 0x7D, 0xCD, 0x72, 0x9B, 0x80}};

uint32_t SHGetKnownFolderPath(const GUID *folderId, uint32_t flags, void *token, uint16_t **path)
{
    char users[4096], profile[4096];
    (void)flags; (void)token;
    *path = NULL;
    if (memcmp(folderId, &FOLDERID_UserProfiles, sizeof(GUID)) != 0)
        return E_INVALIDARG;
    machine_path(users, sizeof users, "Users");
    snprintf(profile, sizeof profile, "%.3000s/%s/Documents", users, login_name());
    make_folders(profile);
    snprintf(profile, sizeof profile, "%.3000s/%s/AppData/Local", users, login_name());
    make_folders(profile);
    *path = to_utf16(users);
    return 0;
}

/* An id is the path itself, in memory that CoTaskMemFree (free) releases; a missing path has none. */
uint32_t SHParseDisplayName(const uint16_t *name, void *bindingContext, void **pidl, uint32_t sfgaoIn, uint32_t *sfgaoOut)
{
    char path[4096];
    (void)bindingContext; (void)sfgaoIn;
    *sfgaoOut = 0;
    to_utf8(name, path, sizeof path);
    *pidl = access(path, F_OK) == 0 ? strdup(path) : NULL;
    return *pidl ? 0 : 0x80070002u;
}

uint32_t SHOpenFolderAndSelectItems(const char *folder, uint32_t count, const char **items, uint32_t flags)
{
    char path[4096];
    (void)flags;
    if (!folder)
        return E_INVALIDARG;
    machine_path(path, sizeof path, "");
    make_folders(path);
    machine_path(path, sizeof path, "explorer.log");
    FILE *f = fopen(path, "a");
    if (!f)
        return E_INVALIDARG;
    fprintf(f, "open %s\n", folder);
    for (uint32_t i = 0; i < count; i++)
        fprintf(f, "select %s\n", items[i]);
    fclose(f);
    return 0;
}

/* ---- wevtapi ---- */

int EvtExportLog(void *session, const uint16_t *wpath, const uint16_t *query, const uint16_t *wtarget, uint32_t flags)
{
    char name[1024], source[4096], target[4096], relative[1200];
    (void)session; (void)query;
    to_utf8(wpath, name, sizeof name);
    to_utf8(wtarget, target, sizeof target);
    if (flags & EVT_EXPORTLOG_CHANNEL_PATH) {
        /* Windows names a channel's file with '/' written as %4. */
        char file[1100] = "";
        for (char *p = name; *p; p++)
            strncat(file, *p == '/' ? "%4" : (char[]){*p, 0}, sizeof file - strlen(file) - 1);
        snprintf(relative, sizeof relative, "Windows/System32/winevt/Logs/%s.evtx", file);
        machine_path(source, sizeof source, relative);
    } else {
        snprintf(source, sizeof source, "%s", name);
    }

    FILE *in = fopen(source, "rb");
    if (!in) {
        fail(flags & EVT_EXPORTLOG_CHANNEL_PATH ? ERROR_EVT_CHANNEL_NOT_FOUND : ERROR_FILE_NOT_FOUND);
        return 0;
    }
    FILE *out = fopen(target, "wb");
    if (!out) {
        fclose(in);
        fail(errno == ENOENT ? 3 : 5);
        return 0;
    }
    char buffer[8192];
    size_t n;
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0) fwrite(buffer, 1, n, out);
    fclose(in);
    fclose(out);
    return 1;
}
