/*
 * Stand-in for D-Logic's uFCoder library and a uFR reader, which cannot be had on a development
 * machine. It exports the functions that UfrReader calls, with the same signatures, and plays one
 * reader that is driven by a text file named by the UFR_STUB_CARD environment variable:
 *   - the reader is attached while the file exists;
 *   - the file's first word is the hex UID of the card on the reader (no word: no card);
 *   - an optional second word is the card's DLogic card-type byte (e.g. 33 or 0x21).
 * Every ReaderUISignal is appended as "light=N beep=N" to the file named by UFR_STUB_CARD with
 * ".signals" added (stderr when UFR_STUB_CARD is unset).
 * Build: gcc -shared -fPIC -o libuFCoder.so uFCoder.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum {
    UFR_OK = 0x00,
    UFR_NO_CARD = 0x08,
    UFR_UNSUPPORTED_CARD_TYPE = 0x11,
    UFR_COMMUNICATION_BREAK = 0x50,
    UFR_CAN_NOT_OPEN_READER = 0x52,
    UFR_READER_PORT_NOT_OPENED = 0x55,
};

static int opened;

/* Reads the card file: 0 when it does not exist, else 1 with the UID (size 0: no card) and type. */
static int read_card(uint8_t *uid, uint8_t *size, int *type)
{
    const char *path = getenv("UFR_STUB_CARD");
    FILE *file = path ? fopen(path, "r") : NULL;
    char hex[64] = "", kind[16] = "";
    if (!file)
        return 0;
    int words = fscanf(file, "%63s %15s", hex, kind);
    fclose(file);

    *size = 0;
    *type = words == 2 ? (int)strtol(kind, NULL, 0) : -1;
    for (size_t i = 0; words >= 1 && i + 1 < strlen(hex) && *size < 10; i += 2) {
        unsigned int byte;
        if (sscanf(hex + i, "%2x", &byte) != 1)
            break;
        uid[(*size)++] = (uint8_t)byte;
    }
    return 1;
}

static int attached(void)
{
    uint8_t uid[10], size;
    int type;
    return read_card(uid, &size, &type);
}

int ReaderOpen(void)
{
    opened = attached();
    return opened ? UFR_OK : UFR_CAN_NOT_OPEN_READER;
}

int ReaderOpenEx(uint32_t reader_type, const char *port_name, uint32_t port_interface, void *arg)
{
    (void)reader_type; (void)port_name; (void)port_interface; (void)arg;
    return ReaderOpen();
}

int ReaderClose(void)
{
    opened = 0;
    return UFR_OK;
}

int GetReaderType(uint32_t *reader_type) { *reader_type = 0xD1180022; return UFR_OK; }
int GetReaderSerialNumber(uint32_t *serial) { *serial = 12345678; return UFR_OK; }
const char *GetReaderDescription(void) { return "ReaderType: uFR stand-in\nFile-driven stand-in for a uFR reader"; }
int GetReaderFirmwareVersion(uint8_t *major, uint8_t *minor) { *major = 0; *minor = 1; return UFR_OK; }
int GetReaderHardwareVersion(uint8_t *major, uint8_t *minor) { *major = 0; *minor = 1; return UFR_OK; }
const char *GetDllVersionStr(void) { return "stand-in"; }

int GetCardIdEx(uint8_t *sak, uint8_t *uid, uint8_t *uid_size)
{
    int type;
    if (!opened)
        return UFR_READER_PORT_NOT_OPENED;
    if (!read_card(uid, uid_size, &type))
        return UFR_COMMUNICATION_BREAK;
    *sak = 0x08;
    return *uid_size ? UFR_OK : UFR_NO_CARD;
}

int GetDlogicCardType(uint8_t *card_type)
{
    uint8_t uid[10], size;
    int type;
    if (!opened)
        return UFR_READER_PORT_NOT_OPENED;
    if (!read_card(uid, &size, &type))
        return UFR_COMMUNICATION_BREAK;
    if (size == 0)
        return UFR_NO_CARD;
    if (type < 0)
        return UFR_UNSUPPORTED_CARD_TYPE;
    *card_type = (uint8_t)type;
    return UFR_OK;
}

int ReaderUISignal(uint8_t light_signal_mode, uint8_t beep_signal_mode)
{
    const char *path = getenv("UFR_STUB_CARD");
    char log[4096];
    FILE *file = stderr;
    if (!opened)
        return UFR_READER_PORT_NOT_OPENED;
    if (path && snprintf(log, sizeof log, "%s.signals", path) < (int)sizeof log)
        file = fopen(log, "a");
    if (!file)
        return UFR_OK;
    fprintf(file, "light=%d beep=%d\n", light_signal_mode, beep_signal_mode);
    if (file != stderr)
        fclose(file);
    return UFR_OK;
}
