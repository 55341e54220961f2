/*
 * Stand-in for Windows logon: advapi32's LogonUser and DuplicateTokenEx, userenv's
 * LoadUserProfile and UnloadUserProfile, and kernel32's CloseHandle. The build makes
 * libadvapi32.so, libuserenv.so and libkernel32.so of this file, which Mono finds for
 * UserWrapper's DllImports. A logon succeeds only for a user name and password that the
 * directory stand-in keeps for that computer or domain (the store of
 * stubs/DirectoryServices/DirectoryStore.cs, under MELNOZO_DIRECTORY_STORE), and is recorded
 * there as the account's LastLogin (a computer) or lastLogon (a domain).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef struct {
    int dwSize;
    int dwFlags;
    char *lpUserName;
    char *lpProfilePath;
    char *lpDefaultPath;
    char *lpServerName;
    char *lpPolicyPath;
    void *hProfile;
} PROFILEINFO;

static intptr_t last_handle = 0x100;

static void *new_handle(void)
{
    return (void *)(last_handle += 4);
}

/* The password arrives as UTF-16; the store keeps UTF-8. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 5 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* The value of a "name=value" line, or NULL when the line is not of that name. */
static const char *value_of(const char *line, const char *name)
{
    size_t length = strlen(name);
    return strncasecmp(line, name, length) == 0 && line[length] == '=' ? line + length + 1 : NULL;
}

/* Checks the user in one store file and records the logon; 1 when the logon succeeds. */
static int logon_in(const char *path, int domain, const char *user, const char *password)
{
    FILE *file = fopen(path, "rb");
    if (!file) {
        return 0;
    }
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    char *text = malloc(size + 1);
    size = (long)fread(text, 1, size, file);
    text[size] = 0;
    fclose(file);

    /* The file's lines, and the object that matches: its first line and the line after it. */
    char **lines = malloc(sizeof(char *) * (size + 2));
    int count = 0;
    for (char *line = strtok(text, "\n"); line; line = strtok(NULL, "\n")) {
        lines[count++] = line;
    }
    int start = -1, end = -1;
    for (int i = 0; i < count && end < 0; i++) {
        if (lines[i][0] != '[') {
            continue;
        }
        int next = i + 1, is_user = 0, is_named = 0, is_password = 0;
        for (; next < count && lines[next][0] != '['; next++) {
            const char *value;
            if ((value = value_of(lines[next], "@class"))) {
                is_user = strcasecmp(value, "user") == 0;
            } else if ((value = value_of(lines[next], "@password"))) {
                is_password = strcmp(value, password) == 0;
            } else if (domain && (value = value_of(lines[next], "sAMAccountName"))) {
                is_named |= strcasecmp(value, user) == 0;
            }
        }
        if (!domain) {
            is_named = strncasecmp(lines[i] + 1, user, strlen(user)) == 0 && lines[i][strlen(user) + 1] == ']';
        }
        if (is_user && is_named && is_password) {
            start = i;
            end = next;
        }
    }

    if (start >= 0) {
        const char *name = domain ? "lastLogon" : "LastLogin";
        char stamp[64];
        time_t now = time(NULL);
        if (domain) {
            snprintf(stamp, sizeof stamp, "%lld", ((long long)now + 11644473600LL) * 10000000LL);
        } else {
            strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
        }
        file = fopen(path, "wb");
        for (int i = 0; i <= count; i++) {
            if (i == end) {
                fprintf(file, "%s=%s\n", name, stamp);
            }
            if (i < count && !(i > start && i < end && value_of(lines[i], name))) {
                fprintf(file, "%s\n", lines[i]);
            }
        }
        fclose(file);
    }

    free(lines);
    free(text);
    return start >= 0;
}

int LogonUser(const char *user, const char *domain, const uint16_t *password, int type, int provider, void **token)
{
    const char *store = getenv("MELNOZO_DIRECTORY_STORE");
    char secret[1024], path[4096];
    to_utf8(password, secret, sizeof secret);
    *token = NULL;
    for (int kind = 0; kind < 2; kind++) {
        int n = snprintf(path, sizeof path, "%s/%s/", store ? store : "directory-store", kind ? "ldap" : "winnt");
        for (const char *c = domain; *c && n < (int)sizeof path - 1; c++) {
            path[n++] = (*c >= 'A' && *c <= 'Z') ? (char)(*c + 32) : *c;
        }
        path[n] = 0;
        if (logon_in(path, kind, user, secret)) {
            *token = new_handle();
            return 1;
        }
    }
    return 0;
}

int DuplicateTokenEx(void *existing, int access, void *attributes, int level, int type, void **token)
{
    *token = existing ? new_handle() : NULL;
    return existing != NULL;
}

int CloseHandle(void *handle)
{
    return handle != NULL;
}

int LoadUserProfile(void *token, PROFILEINFO *info)
{
    if (!token) {
        return 0;
    }
    info->hProfile = new_handle();
    return 1;
}

int UnloadUserProfile(void *token, void *profile)
{
    return token != NULL && profile != NULL;
}
