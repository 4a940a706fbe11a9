/*
 * Stand-in for the printer maker's native SLP library (libSlpApi.so) and the printers behind
 * it. It is not the real library: every printer is a plain simulation in memory, and each
 * answer is computed from that printer's state and the call's input. The test project and the
 * example build it with gcc into libSlpApi.so beside their assemblies.
 *
 * A name that begins with "SLP" is a printer of its own, made on its first open and kept for
 * the life of the process. One mutex guards all state; it is released while a lock is waited
 * for and while callbacks run.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

/* ErrorCode */
enum { SUCCESS = 0, ERR_TYPE = -1, ERR_OPENED = -2, ERR_NO_PRINTER = -3, ERR_HANDLE = -4,
       ERR_TIMEOUT = -5, ERR_PARAM = -6, ERR_NOT_SUPPORT = -7, ERR_OFFLINE = -8,
       ERR_NOT_FOUND = -9, ERR_ABORT = -10 };
/* ASB */
enum { ASB_NO_RESPONSE = 0x1, ASB_PRINT_SUCCESS = 0x2, ASB_DRAWER_KICK = 0x4, ASB_OFF_LINE = 0x8 };
/* OpenType, PrintSmartLabelMode */
enum { TYPE_PRINTER = 1 };
enum { MODE_MARK = 0, MODE_GAP = 1 };

typedef int (*FncCbStatus)(uint32_t status);

typedef struct Printer
{
    char *name;
    uint32_t asb;        /* ASB bits set by events */
    int off;             /* powered off */
    uint32_t mode;       /* smart label mode */
    int lock;            /* handle that holds the lock, 0: free */
    struct Printer *next;
} Printer;

typedef struct Handle
{
    int id;
    Printer *printer;
    FncCbStatus callback;
    struct Handle *next;
} Handle;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t unlocked = PTHREAD_COND_INITIALIZER;
static Printer *printers;
static Handle *handles;
static int lastHandle;
static unsigned traceMask;

static Handle *find(int id)
{
    Handle *h = handles;
    while (h && h->id != id) { h = h->next; }
    return h;
}

/* Takes the mutex and finds the handle. On an error the mutex is released again; device: the
 * call needs a printer that is powered on. */
static int enter(int id, int device, Handle **out)
{
    pthread_mutex_lock(&mu);
    Handle *h = find(id);
    int err = !h ? ERR_HANDLE : (device && h->printer->off) ? ERR_OFFLINE : SUCCESS;
    if (err) { pthread_mutex_unlock(&mu); } else { *out = h; }
    return err;
}

static int leave(int err)
{
    pthread_mutex_unlock(&mu);
    return err;
}

static uint32_t status(const Printer *p)
{
    return p->asb | (p->off ? ASB_OFF_LINE | ASB_NO_RESPONSE : 0);
}

/* ---[Library]--- */

int Initialize(const char *param)
{
    (void)param;
    const char *mask = getenv("SLP_TRACE");
    pthread_mutex_lock(&mu);
    traceMask = mask ? (unsigned)strtoul(mask, NULL, 0) : 0;
    return leave(SUCCESS);
}

int Configure(const char *param)
{
    (void)param;
    return SUCCESS;
}

int GetCurrentThreadId(void)
{
    return (int)syscall(SYS_gettid);
}

void OutputDebugMessage(unsigned level, const char *module, const char *caller, const char *file,
                        int line, unsigned pid, unsigned tid, const char *message)
{
    (void)module;
    pthread_mutex_lock(&mu);
    unsigned mask = traceMask;
    pthread_mutex_unlock(&mu);
    if (level & mask)
    {
        fprintf(stderr, "SLP[%u] %u/%u %s %s:%d %s\n", level, pid, tid, caller ? caller : "",
                file ? file : "", line, message ? message : "");
    }
}

/* ---[Printer]--- */

int OpenPrinterMonitor(int type, const char *name)
{
    if (type != TYPE_PRINTER) { return ERR_TYPE; }
    if (!name || !*name) { return ERR_PARAM; }
    if (strncmp(name, "SLP", 3) != 0) { return ERR_NO_PRINTER; }
    pthread_mutex_lock(&mu);
    Printer *p = printers;
    while (p && strcmp(p->name, name) != 0) { p = p->next; }
    if (!p)
    {
        p = calloc(1, sizeof *p);
        p->name = strdup(name);
        p->mode = MODE_MARK;
        p->next = printers;
        printers = p;
    }
    Handle *h = calloc(1, sizeof *h);
    h->id = ++lastHandle;
    h->printer = p;
    h->next = handles;
    handles = h;
    return leave(h->id);
}

int ClosePrinter(int id)
{
    pthread_mutex_lock(&mu);
    Handle **link = &handles;
    while (*link && (*link)->id != id) { link = &(*link)->next; }
    Handle *h = *link;
    if (!h) { return leave(ERR_HANDLE); }
    *link = h->next;
    if (h->printer->lock == id)
    {
        h->printer->lock = 0;
        pthread_cond_broadcast(&unlocked);
    }
    free(h);
    return leave(SUCCESS);
}

int GetStatus(int id, uint32_t *asb)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    *asb = status(h->printer);
    return leave(SUCCESS);
}

int GetLabelMode(int id, uint32_t *mode)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    *mode = h->printer->mode;
    return leave(SUCCESS);
}

int SetLabelMode(int id, uint32_t mode)
{
    Handle *h;
    int err = enter(id, 1, &h);
    if (err) { return err; }
    if (mode != MODE_MARK && mode != MODE_GAP) { return leave(ERR_PARAM); }
    h->printer->mode = mode;
    return leave(SUCCESS);
}

int LockPrinter(int id, uint32_t timeout)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    struct timespec end;
    clock_gettime(CLOCK_REALTIME, &end);
    end.tv_sec += timeout / 1000;
    end.tv_nsec += (long)(timeout % 1000) * 1000000L;
    if (end.tv_nsec >= 1000000000L) { end.tv_sec++; end.tv_nsec -= 1000000000L; }
    Printer *p = h->printer;
    while (p->lock != 0 && p->lock != id)
    {
        if (pthread_cond_timedwait(&unlocked, &mu, &end) == ETIMEDOUT && p->lock != 0 && p->lock != id)
        {
            return leave(ERR_TIMEOUT);
        }
        if (!find(id)) { return leave(ERR_HANDLE); } /* closed while waiting */
    }
    p->lock = id;
    return leave(SUCCESS);
}

int UnlockPrinter(int id)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    if (h->printer->lock != id) { return leave(ERR_PARAM); }
    h->printer->lock = 0;
    pthread_cond_broadcast(&unlocked);
    return leave(SUCCESS);
}
