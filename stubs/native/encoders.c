/*
 * Stand-in for the key-card encoder DLLs that evleVex calls through DllImport -
 * resel\MiCard.dll (MyHttpServer, "Resel"), romdaf\proRFL.dll (KeyRomdaf, "Romdaf"),
 * romdafv2\MFDLL.dll (KeyRomdafV2, "Romdaf V2") - and for user32.dll's FindWindow and
 * PostMessage (evleVexApplication). Mono maps those names to this library through the
 * dllmap entries in evleVex.exe.config (src/App.config).
 *
 * Each encoder keeps the card lying on it in a file in the temp folder ($TMPDIR, else /tmp);
 * a missing file is a fresh card:
 *   evleVex-resel.card     64 blocks of 16 bytes; block 0 starts with the card's serial
 *   evleVex-romdaf.card    lines name=value: Card (what ReadCard reads) and the GuestCard fields
 *   evleVex-romdafv2.card  lines name=value: CardNo (what GetCardNo reads) and the
 *                          IssueGuestCard fields
 * 0 means success.
 *
 * The byte[] arguments arrive as bare pointers with no end mark, so each text field is read as
 * the digits at its start, at most its width (dates yyMMddHHmm: 10).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

static void card_path(char *path, const char *name)
{
    const char *dir = getenv("TMPDIR");
    snprintf(path, 512, "%s/evleVex-%s.card", dir && *dir ? dir : "/tmp", name);
}

/* A fresh card's serial number. */
static uint32_t new_serial(void)
{
    return (uint32_t)time(NULL) ^ ((uint32_t)getpid() << 16);
}

/* Copies the leading digits of p, at most width of them. */
static void digits(char *out, const uint8_t *p, int width)
{
    int i = 0;
    while (i < width && p[i] >= '0' && p[i] <= '9') {
        out[i] = p[i];
        i++;
    }
    out[i] = 0;
}

/* Reads the value of "name=" from a name=value card file; 0 when found. */
static int card_value(const char *path, const char *name, char *value, int size)
{
    char line[256];
    size_t n = strlen(name);
    FILE *f = fopen(path, "r");
    if (!f)
        return 1;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, name, n) == 0 && line[n] == '=') {
            line[strcspn(line, "\n")] = 0;
            snprintf(value, size, "%s", line + n + 1);
            fclose(f);
            return 0;
        }
    }
    fclose(f);
    return 1;
}

/* ---- resel\MiCard.dll ---- */

static uint8_t resel_card[64][16];

static void resel_load(void)
{
    char path[512];
    FILE *f;
    card_path(path, "resel");
    f = fopen(path, "rb");
    if (f) {
        fread(resel_card, 1, sizeof resel_card, f);
        fclose(f);
    } else {
        uint32_t serial = new_serial();
        memset(resel_card, 0, sizeof resel_card);
        memcpy(resel_card[0], &serial, 4);
        f = fopen(path, "wb");
        fwrite(resel_card, 1, sizeof resel_card, f);
        fclose(f);
    }
}

/* port is the number in KeyPortName, -1 when it is empty. */
int OpenPort(int port, int baudrate)
{
    return port < 0 ? 1 : 0;
}

int ClosePort(void)
{
    return 0;
}

int GetCardSN(uint32_t *uid)
{
    resel_load();
    memcpy(uid, resel_card[0], 4);
    return 0;
}

/* Opens a sector with its key; the card here keeps no keys. */
int TransKey(uint8_t *sector, uint8_t *key)
{
    return 0;
}

int WriteBlock(uint8_t block, uint32_t uid, int x, uint8_t *data)
{
    char path[512];
    FILE *f;
    resel_load();
    memcpy(resel_card[block], data, 16);
    card_path(path, "resel");
    f = fopen(path, "wb");
    fwrite(resel_card, 1, sizeof resel_card, f);
    fclose(f);
    return 0;
}

/* ---- romdaf\proRFL.dll ---- */

int initializeUSB(uint8_t fUSB)
{
    return 0;
}

/* Fills the 74-byte buffer with the card's data; a blank card starts with "551501". */
int ReadCard(uint8_t fUSB, uint8_t *data)
{
    char path[512], card[128];
    card_path(path, "romdaf");
    if (card_value(path, "Card", card, sizeof card) != 0) {
        FILE *f = fopen(path, "w");
        snprintf(card, sizeof card, "551501%010u", new_serial());
        memset(card + 16, '0', 74 - 16);
        card[74] = 0;
        fprintf(f, "Card=%s\n", card);
        fclose(f);
    }
    memset(data, 0, 74);
    memcpy(data, card, strlen(card) < 74 ? strlen(card) : 74);
    return 0;
}

int GuestCard(uint8_t fUSB, int dlsCoID, uint8_t CardNo, uint8_t dai, uint8_t LLock, uint8_t pdoors,
              uint8_t *BTime, uint8_t *ETime, uint8_t *LockNo, uint8_t *CardHexStr)
{
    char path[512], card[128], btime[11], etime[11], lockno[9];
    FILE *f;
    card_path(path, "romdaf");
    if (card_value(path, "Card", card, sizeof card) != 0)
        return 1;
    digits(btime, BTime, 10);
    digits(etime, ETime, 10);
    digits(lockno, LockNo, 8);
    f = fopen(path, "w");
    fprintf(f, "Card=%s\ndlsCoID=%d\nCardNo=%u\ndai=%u\nLLock=%u\npdoors=%u\nBTime=%s\nETime=%s\nLockNo=%s\n",
            card, dlsCoID, CardNo, dai, LLock, pdoors, btime, etime, lockno);
    fclose(f);
    return 0;
}

int Buzzer(uint8_t fUSB, uint8_t t)
{
    return 0;
}

/* ---- romdafv2\MFDLL.dll ---- */

static int v2_connected;

/* path is the lock software's folder (KeySoftwarePath). */
int initconnect(const char *path)
{
    v2_connected = 1;
    return 0;
}

/* Copies the card number, ended by a zero byte; 1 (communication error) before initconnect. */
int GetCardNo(char *number)
{
    char path[512], card[32];
    if (!v2_connected)
        return 1;
    card_path(path, "romdafv2");
    if (card_value(path, "CardNo", card, sizeof card) != 0) {
        FILE *f = fopen(path, "w");
        snprintf(card, sizeof card, "%010u", new_serial());
        fprintf(f, "CardNo=%s\n", card);
        fclose(f);
    }
    strcpy(number, card);
    return 0;
}

int IssueGuestCard(uint8_t *Room, uint8_t *MoreRoom, uint8_t *subroom, uint8_t *TLoss,
                   uint8_t *CBgnDate, uint8_t *CEndDate, uint8_t *CNum)
{
    char path[512], card[32], room[9], moreroom[9], sub[3], tloss[3], bgn[11], end[11], cnum[11];
    FILE *f;
    if (!v2_connected)
        return 1;
    card_path(path, "romdafv2");
    if (card_value(path, "CardNo", card, sizeof card) != 0)
        return 4;
    digits(room, Room, 8);
    digits(moreroom, MoreRoom, 8);
    digits(sub, subroom, 2);
    digits(tloss, TLoss, 2);
    digits(bgn, CBgnDate, 10);
    digits(end, CEndDate, 10);
    digits(cnum, CNum, 10);
    f = fopen(path, "w");
    fprintf(f, "CardNo=%s\nRoom=%s\nMoreRoom=%s\nsubroom=%s\nTLoss=%s\nCBgnDate=%s\nCEndDate=%s\nCNum=%s\n",
            card, room, moreroom, sub, tloss, bgn, end, cnum);
    fclose(f);
    return 0;
}

int Beep(int time)
{
    return 0;
}

/* ---- user32.dll ---- */

/* There are no windows to find here, so a second launch just exits. */
intptr_t FindWindow(const char *className, const char *title)
{
    return 0;
}

intptr_t PostMessage(intptr_t hWnd, intptr_t msg, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
