/*
 * Stand-in for the telemetry library ludp.dll, used only off Windows: built as libludp.so beside
 * each program. initialize2 keeps the app id and version; trackEvent2 appends one line per event
 * (app, category, action, label, value, then key=value for each pair, tab-separated) to the file
 * named by the environment variable LUDP_EVENTS, else ludp-events.log in the working directory.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct
{
    uint16_t *appId;
    uint16_t *appVersion;
} LudpConfig;

typedef struct
{
    uint16_t *key;
    uint16_t *value;
} ParamPair;

static char *app;

/* Writes count UTF-16 units as UTF-8. */
static void put_utf16(FILE *out, const uint16_t *text, size_t count)
{
    for (size_t i = 0; i < count; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80)
            fputc((int)c, out);
        else if (c < 0x800)
            fprintf(out, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(out, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(out, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

/* A BSTR keeps its length in bytes in the four bytes before its first character. */
static void put_bstr(FILE *out, const uint16_t *text)
{
    if (text != NULL)
        put_utf16(out, text, *((const uint32_t *)text - 1) / 2);
}

static void put_wstr(FILE *out, const uint16_t *text)
{
    size_t count = 0;
    if (text == NULL)
        return;
    while (text[count] != 0)
        count++;
    put_utf16(out, text, count);
}

int initialize2(void *window, const LudpConfig *config)
{
    size_t size;
    FILE *out = open_memstream(&app, &size);
    put_bstr(out, config->appId);
    fputc(' ', out);
    put_bstr(out, config->appVersion);
    fclose(out);
    return 0;
}

int trackEvent2(const uint16_t *category, const uint16_t *action, const uint16_t *label, int value,
                int pairCount, const ParamPair *pairs)
{
    const char *path = getenv("LUDP_EVENTS");
    char *line;
    size_t size;
    int file;
    FILE *out = open_memstream(&line, &size);

    fputs(app != NULL ? app : "", out);
    fputc('\t', out);
    put_wstr(out, category);
    fputc('\t', out);
    put_wstr(out, action);
    fputc('\t', out);
    put_wstr(out, label);
    fprintf(out, "\t%d", value);
    for (int i = 0; i < pairCount; i++)
    {
        fputc('\t', out);
        put_bstr(out, pairs[i].key);
        fputc('=', out);
        put_bstr(out, pairs[i].value);
    }
    fputc('\n', out);
    fclose(out);

    /* One write with O_APPEND, so lines from several processes do not interleave. */
    file = open(path != NULL && *path != 0 ? path : "ludp-events.log", O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (file >= 0)
    {
        if (write(file, line, size) < 0)
            perror("ludp");
        close(file);
    }
    free(line);
    return 0;
}
