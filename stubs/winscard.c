/* Stand-in for Windows' Smart Card service (winscard.dll) with an ACS ACR1552U reader and an NFC
   Type 2 tag on it; not the real service or device. Built into libwinscard.so beside PririLia.exe,
   where Mono finds it for DllImport("winscard.dll"). Only the six calls the program makes.
   WINSCARD_READERS: reader names separated by '|', no names ('|') for none (unset: one ACR1552 with a
   PICC and a SAM interface).
   WINSCARD_TAG: file holding the tag's memory, 4 bytes a page from page 0 (unset or missing: no tag). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_READERS 0x8010002E
#define UNKNOWN_READER 0x80100009
#define REMOVED_CARD 0x80100069
#define INSUFFICIENT_BUFFER 0x80100008

static const char *readers(void)
{
    const char *r = getenv("WINSCARD_READERS");
    return r ? r : "ACS ACR1552 1S CL Reader PICC 0|ACS ACR1552 1S CL Reader SAM 0";
}

int32_t SCardEstablishContext(uint32_t scope, void *r1, void *r2, intptr_t *context) { *context = 1; return 0; }
int32_t SCardReleaseContext(intptr_t context) { return 0; }
int32_t SCardDisconnect(intptr_t card, uint32_t disposition) { return 0; }

/* The list is a multi-string of UTF-16 names, each ending in a null, with one more null at the end. */
int32_t SCardListReadersW(intptr_t context, const uint16_t *groups, uint16_t *list, uint32_t *count)
{
    const char *r = readers();
    uint32_t n = 0, i;
    if (!r[strspn(r, "|")]) return NO_READERS;
    for (i = 0; r[i]; i++) n++;
    n += 2;
    if (list && *count < n) return INSUFFICIENT_BUFFER;
    if (list) {
        for (i = 0; r[i]; i++) list[i] = r[i] == '|' ? 0 : (uint8_t)r[i];
        list[i] = list[i + 1] = 0;
    }
    *count = n;
    return 0;
}

int32_t SCardConnectW(intptr_t context, const uint16_t *reader, uint32_t share, uint32_t protocols, intptr_t *card, uint32_t *active)
{
    const char *r = readers(), *tag = getenv("WINSCARD_TAG");
    size_t i = 0;
    FILE *f;
    for (;;) {
        while (reader[i] && reader[i] == (uint8_t)r[i]) i++;
        if (!reader[i] && (!r[i] || r[i] == '|')) break;
        r = strchr(r, '|');
        if (!r) return UNKNOWN_READER;
        r++, i = 0;
    }
    if (!tag || !(f = fopen(tag, "rb"))) return REMOVED_CARD;
    fclose(f);
    *card = 1;
    *active = protocols & 2 ? 2 : 1;
    return 0;
}

/* Reader commands: FF CA get UID, FF B0 read a page, FF D6 write a page; each answers 90 00. */
int32_t SCardTransmit(intptr_t card, const void *pci, const uint8_t *send, uint32_t length, void *recvPci, uint8_t *recv, uint32_t *recvLength)
{
    uint8_t page[8];
    uint32_t n = 0;
    int ok = 0;
    FILE *f = fopen(getenv("WINSCARD_TAG") ? getenv("WINSCARD_TAG") : "", "r+b");
    if (*recvLength < 9) return INSUFFICIENT_BUFFER;
    if (f && length == 5 && !memcmp(send, "\xFF\xCA\x00\x00\x00", 5) && fread(page, 1, 8, f) == 8) {
        memcpy(recv, page, 3);
        memcpy(recv + 3, page + 4, 4);
        n = 7, ok = 1;
    } else if (f && length == 5 && !memcmp(send, "\xFF\xB0\x00", 3) && send[4] == 4) {
        ok = !fseek(f, send[3] * 4L, SEEK_SET) && fread(recv, 1, 4, f) == 4;
        n = ok ? 4 : 0;
    } else if (f && length == 9 && !memcmp(send, "\xFF\xD6\x00", 3) && send[4] == 4) {
        fseek(f, 0, SEEK_END);
        ok = (send[3] + 1) * 4L <= ftell(f) && !fseek(f, send[3] * 4L, SEEK_SET) && fwrite(send + 5, 1, 4, f) == 4;
    }
    if (f) fclose(f);
    recv[n] = ok ? 0x90 : 0x6A;
    recv[n + 1] = ok ? 0x00 : 0x82;
    *recvLength = n + 2;
    return 0;
}
