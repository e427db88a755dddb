/*
 * Stand-in for the closed native Valina terminal library (comValina, loaded by
 * 004_Elvotor/src/ComValinaNet.cs). Built with -DVALINA_BE (see ../valinabe/comValinaBE.c) it
 * stands in for comValinaBE (020_Elvotor/src/ComValinaBENet.cs) instead.
 * Written from the wrappers' bindings only; it simulates the terminal behind the library API:
 *
 *  - The terminal is "there" when the device given to InitializeRs232KISS can be opened (a
 *    regular file or a pty will do); otherwise that call fails and the state stays NOT_CONNECTED.
 *  - The customer's actions are read from the control file "<device>.ctl", one command; the file
 *    is removed once the command is taken:
 *        approve        the card is presented and the authorisation is accepted
 *        refuse <code>  the card is presented and the authorisation is refused with <code>
 *        clearing       the terminal runs a clearing (telecollecte): new clearing dates and tickets
 *  - Autorisation blocks (INSERT_CARD) until approve/refuse is written or Cancel() is called.
 *  - Receipts are made from the amounts asked and handed out once by GetTicket.
 */
#include <stdint.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <fcntl.h>
#include <unistd.h>
#include <pthread.h>

#ifdef VALINA_BE
#define API(name) ComValinaBE_DLL_##name
#define LIBNAME "comValinaBE"
#else
#define API(name) ComValina_DLL_##name
#define LIBNAME "comValina"
#endif

#define ST_NOT_CONNECTED 0x0u
#define ST_IDLE 0x2u
#define ST_CARD_INSERTED 0x100u
#define ST_INSERT_CARD 0x200000u

#define ERR_NOT_OPEN (-1)
#define ERR_BAD_STATE (-2)
#define ERR_CANCELLED 1
#define ERR_NO_TICKET 2
#define ERR_APP_ABSENT 6161
#define ERR_UNSUPPORTED 99

static pthread_mutex_t mtx = PTHREAD_MUTEX_INITIALIZER;
static volatile uint32_t state = ST_NOT_CONNECTED;
static volatile int cancelled;
static int fd = -1;
static char ctlPath[512];
static char logPath[512];
static int logLevel;
static unsigned holdAmount, txNumber;
static char *tickets[0x50]; /* pending ticket text by ticket type */

static void now12(char *out) /* YYMMDDhhmmss */
{
  time_t t = time(NULL);
  struct tm tmv;
  localtime_r(&t, &tmv);
  strftime(out, 13, "%y%m%d%H%M%S", &tmv);
}

static void logLine(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
static void logLine(const char *fmt, ...)
{
  if (!logPath[0] || logLevel == 0) return;
  FILE *f = fopen(logPath, "a");
  if (!f) return;
  va_list ap;
  va_start(ap, fmt);
  char d[13];
  now12(d);
  fprintf(f, "%s " LIBNAME ": ", d);
  vfprintf(f, fmt, ap);
  fputc('\n', f);
  va_end(ap);
  fclose(f);
}

static void setTicket(unsigned type, const char *fmt, ...)
{
  char buf[512];
  va_list ap;
  va_start(ap, fmt);
  vsnprintf(buf, sizeof buf, fmt, ap);
  va_end(ap);
  free(tickets[type]);
  tickets[type] = strdup(buf);
}

/* Takes the command from the control file when it starts with one of the words wanted. */
static int takeCommand(const char *w1, const char *w2, char *cmd, size_t len)
{
  FILE *f = fopen(ctlPath, "r");
  if (!f) return 0;
  int ok = fgets(cmd, (int)len, f) != NULL;
  fclose(f);
  if (!ok || !((w1 && !strncmp(cmd, w1, strlen(w1))) || (w2 && !strncmp(cmd, w2, strlen(w2)))))
    return 0;
  unlink(ctlPath);
  return 1;
}

static void receipts(const char *what, unsigned cents, const char *result)
{
  char d[13];
  now12(d);
  for (unsigned type = 1; type <= 2; type++)
  {
#ifdef VALINA_BE
    if (type == 2) break; /* the BE library hands out the customer receipt only */
#endif
    setTicket(type, "%s\nTICKET %s\nTRANSACTION %06u\nDATE %.6s %.6s\n%s %u.%02u EUR\n%s\n",
              LIBNAME, type == 1 ? "CLIENT" : "COMMERCANT", txNumber, d, d + 6, what, cents / 100, cents % 100, result);
  }
}

void API(SetLogFile)(const char *path) { snprintf(logPath, sizeof logPath, "%s", path ? path : ""); }
void API(SetLogLevel)(uint8_t level) { logLevel = level; }
void API(SetWaitCardTimeout)(uint8_t sec) { logLine("wait card timeout %u s", sec); }
void API(SetProductDeliveryTimeout)(uint16_t sec) { logLine("product delivery timeout %u s", sec); }
uint32_t API(GetCurrentState)(void) { return state; }
const char *API(GetVersion)(void) { return LIBNAME " stand-in 1.0"; }
void API(FreeBuffer)(void *p) { free(p); }

int32_t API(InitializeTcpServer)(uint16_t port)
{
  logLine("InitializeTcpServer(%u) not offered by the stand-in", port);
  return ERR_UNSUPPORTED;
}

int32_t API(InitializeRs232KISS)(const char *dev, uint32_t speed)
{
  pthread_mutex_lock(&mtx);
  if (fd >= 0) close(fd);
  fd = open(dev, O_RDWR | O_NOCTTY | O_NONBLOCK);
  snprintf(ctlPath, sizeof ctlPath, "%s.ctl", dev);
  state = fd >= 0 ? ST_IDLE : ST_NOT_CONNECTED;
  pthread_mutex_unlock(&mtx);
  logLine("InitializeRs232KISS(%s, %u) -> %s", dev, speed, fd >= 0 ? "terminal idle" : "cannot open");
  return fd >= 0 ? 0 : ERR_NOT_OPEN;
}

void API(Close)(void)
{
  pthread_mutex_lock(&mtx);
  if (fd >= 0) close(fd);
  fd = -1;
  state = ST_NOT_CONNECTED;
  pthread_mutex_unlock(&mtx);
}

static int32_t autorisation(uint32_t cents)
{
  char cmd[128];
  if (fd < 0) return ERR_NOT_OPEN;
  if (state != ST_IDLE || holdAmount) return ERR_BAD_STATE;
  cancelled = 0;
  txNumber++;
  state = ST_INSERT_CARD;
  logLine("Autorisation %u: insert card", cents);
  int32_t res;
  for (;;)
  {
    if (cancelled) { res = ERR_CANCELLED; break; }
    if (takeCommand("approve", "refuse", cmd, sizeof cmd))
    {
      state = ST_CARD_INSERTED;
      usleep(300000); /* card read; long enough for a 100 ms state poll to see it */
      res = !strncmp(cmd, "approve", 7) ? 0 : (atoi(cmd + 6) ? atoi(cmd + 6) : 5);
      break;
    }
    usleep(50000);
  }
  pthread_mutex_lock(&mtx);
  if (res == 0) holdAmount = cents;
  receipts("AUTORISATION", cents, res == 0 ? "ACCEPTEE" : res == ERR_CANCELLED ? "ANNULEE" : "REFUSEE");
  state = fd >= 0 ? ST_IDLE : ST_NOT_CONNECTED;
  pthread_mutex_unlock(&mtx);
  logLine("Autorisation %u -> %d", cents, res);
  return res;
}

int32_t API(Record)(uint32_t cents)
{
  pthread_mutex_lock(&mtx);
  int32_t res = fd < 0 ? ERR_NOT_OPEN : (!holdAmount || cents > holdAmount) ? ERR_BAD_STATE : 0;
  if (res == 0)
  {
    receipts(cents ? "DEBIT" : "ANNULATION AUTORISATION", cents ? cents : holdAmount, "EFFECTUE");
    holdAmount = 0;
  }
  pthread_mutex_unlock(&mtx);
  logLine("Record %u -> %d", cents, res);
  return res;
}

static int32_t payment(uint32_t cents)
{
  int32_t res = autorisation(cents);
  return res ? res : API(Record)(cents);
}

int32_t API(Cancel)(void)
{
  if (state != ST_INSERT_CARD) return ERR_BAD_STATE;
  cancelled = 1;
  return 0;
}

int32_t API(GetTicket)(uint32_t type, char **buf, uint32_t *len)
{
  pthread_mutex_lock(&mtx);
  char *t = type < 0x50 ? tickets[type] : NULL;
  if (t) tickets[type] = NULL;
  pthread_mutex_unlock(&mtx);
  *buf = t;
  *len = t ? (uint32_t)strlen(t) : 0;
  return t ? 0 : ERR_NO_TICKET;
}

int32_t API(SendCommand)(uint16_t cmdNumber, const char *in, uint32_t inLen, char **out, uint32_t *outLen, uint32_t ms)
{
  (void)in; (void)ms;
  logLine("SendCommand %u (%u bytes) not known to the stand-in", cmdNumber, inLen);
  *out = NULL;
  *outLen = 0;
  return ERR_UNSUPPORTED;
}

#ifdef VALINA_BE
int32_t API(Autorisation)(uint32_t cents, uint32_t actionId) { logLine("action %u", actionId); return autorisation(cents); }
int32_t API(Payment)(uint32_t cents, uint32_t actionId) { logLine("action %u", actionId); return payment(cents); }
#else
static char transactionId[64];
static char dateClearing[2][13] = {"000000000000", "000000000000"}; /* EMV, NFC */
int32_t API(Autorisation)(uint32_t cents) { return autorisation(cents); }
int32_t API(Payment)(uint32_t cents) { return payment(cents); }
void API(SetTransactionId)(const char *id) { snprintf(transactionId, sizeof transactionId, "%s", id ? id : ""); logLine("transaction id %s", transactionId); }

int32_t API(InitializeRs232)(const char *dev, uint32_t speed) { return API(InitializeRs232KISS)(dev, speed); }

/* Applications 1 (EMV) and 2 (NFC) are present. Block: u16 status, ..., three 12-char dates at 8, 20, 32. */
int32_t API(GetAppState)(uint32_t app, uint8_t *blk)
{
  char cmd[128];
  if (fd < 0) return ERR_NOT_OPEN;
  if (app != 1 && app != 2) return ERR_APP_ABSENT;
  pthread_mutex_lock(&mtx);
  if (takeCommand("clearing", NULL, cmd, sizeof cmd))
  {
    for (unsigned a = 0; a < 2; a++)
    {
      now12(dateClearing[a]);
      setTicket(a ? 0x20 : 0x10, LIBNAME "\nTELECOLLECTE %s\nDATE %.6s %.6s\n%u TRANSACTION(S)\n", a ? "NFC" : "EMV",
                dateClearing[a], dateClearing[a] + 6, txNumber);
    }
    logLine("clearing done");
  }
  memset(blk, 0, 45);
  memcpy(blk + 8, dateClearing[app - 1], 12);
  memcpy(blk + 20, "000000000000", 12);
  memcpy(blk + 32, "000000000000", 12);
  pthread_mutex_unlock(&mtx);
  return 0;
}

int32_t API(ForceAppCall)(uint32_t app, uint32_t callType) { logLine("ForceAppCall %u %u not offered", app, callType); return ERR_UNSUPPORTED; }
int32_t API(DisplayMenu)(uint32_t ms) { logLine("DisplayMenu %u not offered", ms); return ERR_UNSUPPORTED; }
int32_t API(SetOIDInt)(const char *oid, uint32_t inst, uint32_t v) { (void)oid; (void)inst; (void)v; return ERR_UNSUPPORTED; }
int32_t API(SetOID)(const char *oid, uint32_t inst, const char *v, uint32_t len) { (void)oid; (void)inst; (void)v; (void)len; return ERR_UNSUPPORTED; }
int32_t API(GetOID)(const char *oid, uint32_t inst, char *buf, uint32_t *len, uint32_t *type) { (void)oid; (void)inst; (void)buf; *len = 0; *type = 0; return ERR_UNSUPPORTED; }
int32_t API(GetOIDInt)(const char *oid, uint32_t inst, uint32_t *v) { (void)oid; (void)inst; *v = 0; return ERR_UNSUPPORTED; }
#endif
