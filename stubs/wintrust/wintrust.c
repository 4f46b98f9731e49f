/*
 * Stand-in for Windows' wintrust.dll, built as libwintrust.so beside the program so that Mono
 * loads it for DllImport("wintrust.dll"). WinVerifyTrust verifies the Authenticode signature of
 * the file named in WINTRUST_DATA by running `osslsigncode verify`. The machine's trusted root
 * store is the PEM file named by the WINTRUST_ROOTS environment variable: only its certificates
 * are trusted.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/wait.h>

#define TRUST_E_PROVIDER_UNKNOWN    ((int32_t)0x800B0001)
#define TRUST_E_SUBJECT_FORM_UNKNOWN ((int32_t)0x800B0003)
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)
#define WTD_CHOICE_FILE 1

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    GUID *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

static const GUID WINTRUST_ACTION_GENERIC_VERIFY_V2 =
    { 0x00AAC56B, 0xCD44, 0x11D0, { 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE } };

/* UTF-16 to UTF-8; the caller frees the result. */
static char *to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

int32_t WinVerifyTrust(void *hwnd, GUID *action, WINTRUST_DATA *data)
{
    (void)hwnd;
    if (memcmp(action, &WINTRUST_ACTION_GENERIC_VERIFY_V2, sizeof(GUID)) != 0)
        return TRUST_E_PROVIDER_UNKNOWN;
    if (data == NULL || data->dwUnionChoice != WTD_CHOICE_FILE || data->pFile == NULL || data->pFile->pcwszFilePath == NULL)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    const char *roots = getenv("WINTRUST_ROOTS");
    if (roots == NULL || *roots == 0)
        return TRUST_E_SUBJECT_NOT_TRUSTED;

    char *path = to_utf8(data->pFile->pcwszFilePath);
    int status = -1;
    pid_t pid = fork();
    if (pid == 0) {
        int null = open("/dev/null", O_WRONLY);
        dup2(null, 1);
        dup2(null, 2);
        execlp("osslsigncode", "osslsigncode", "verify", "-CAfile", roots, "-in", path, (char *)NULL);
        _exit(127);
    }
    if (pid > 0)
        waitpid(pid, &status, 0);
    free(path);
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
