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
#define _GNU_SOURCE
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
/* CounterIndex (1..COUNTERS), PrinterId, Drawer, Pulse, Feature, PropertyId (1..PROPERTIES) */
enum { LABEL = 1, FEED = 2, CUT = 3, DRAWER = 4, COUNTERS = 4, TOTAL = 0x80 };
enum { MAKER = 1, MODEL = 2 };
enum { DRAWER_1 = 1, DRAWER_2 = 2, PULSE_100 = 1, PULSE_200 = 2 };
enum { FEATURE_FEED = 1, FEATURE_CUT = 2 };
enum { PRINT_SPEED = 1, PRINT_DENSITY = 2, PROPERTIES = 2 };
/* Smart label field kinds, in the order of their names */
enum { TEXT, BARCODE, IMAGE };
static const char *const kinds[] = { "TEXT", "BARCODE", "IMAGE" };

typedef int (*FncCbStatus)(uint32_t status);

typedef struct Field
{
    long map;            /* map id */
    int kind;
    char *data;          /* the printed line, NULL: still empty */
} Field;

typedef struct Printer
{
    char *name;
    uint32_t asb;        /* ASB bits set by events */
    int off;             /* powered off */
    uint32_t mode;       /* smart label mode */
    int lock;            /* handle that holds the lock, 0: free */
    int32_t counter[COUNTERS + 1], total[COUNTERS + 1];
    int32_t property[PROPERTIES + 1];
    int layout;          /* a smart label layout is loaded */
    Field *fields;       /* its fields in map id order */
    int nfields;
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

/* The printer's status changed: releases the mutex, then calls every callback registered on
 * the printer with the new status. */
static int changed(Printer *p)
{
    uint32_t asb = status(p);
    int n = 0;
    for (Handle *h = handles; h; h = h->next) { n += h->printer == p && h->callback; }
    FncCbStatus *calls = malloc((n + 1) * sizeof *calls);
    n = 0;
    for (Handle *h = handles; h; h = h->next)
    {
        if (h->printer == p && h->callback) { calls[n++] = h->callback; }
    }
    pthread_mutex_unlock(&mu);
    for (int i = 0; i < n; i++) { calls[i](asb); }
    free(calls);
    return SUCCESS;
}

static void count(Printer *p, int index, int32_t n)
{
    p->counter[index] += n;
    p->total[index] += n;
}

/* Copies a reply of len bytes into out, cut to *outLen; nothing without a reply area. */
static void reply(const void *data, uint32_t len, uint32_t *outLen, uint8_t *out, int readFlag)
{
    if (!readFlag || !out) { *outLen = 0; return; }
    if (len < *outLen) { *outLen = len; }
    memcpy(out, data, *outLen);
}

/* Drops a loaded smart label layout with its field data. */
static void drop(Printer *p)
{
    for (int i = 0; i < p->nfields; i++) { free(p->fields[i].data); }
    free(p->fields);
    p->fields = NULL;
    p->nfields = 0;
    p->layout = 0;
}

static int byMap(const void *a, const void *b)
{
    long x = ((const Field *)a)->map, y = ((const Field *)b)->map;
    return (x > y) - (x < y);
}

/* Splits a line "<decimal key>=<value>" of a file; 0: malformed, -1: empty line. */
static int pair(char *line, long *key, char **value)
{
    line[strcspn(line, "\r\n")] = 0;
    if (!*line) { return -1; }
    char *eq = strchr(line, '='), *end;
    *value = eq ? eq + 1 : line;
    if (!eq || eq == line) { return 0; }
    *key = strtol(line, &end, 10);
    return end == eq;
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
        p->property[PRINT_SPEED] = 4;
        p->property[PRINT_DENSITY] = 2;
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

int DirectIO(int id, uint32_t cmdLen, const uint8_t *cmd, uint32_t *outLen, uint8_t *out,
             uint32_t timeout, int readFlag, uint8_t option)
{
    (void)timeout; (void)option;
    Handle *h;
    int err = enter(id, 1, &h);
    if (err) { return err; }
    if (cmdLen > 0 && !cmd) { return leave(ERR_PARAM); }
    reply(cmd, cmdLen, outLen, out, readFlag); /* loopback */
    return leave(SUCCESS);
}

int DirectCommand(int id, const char *name, const char *readType, uint32_t *outLen, uint8_t *out,
                  uint32_t timeout, int readFlag)
{
    (void)readType; (void)timeout;
    Handle *h;
    int err = enter(id, 1, &h);
    if (err) { return err; }
    if (!name || !*name) { return leave(ERR_PARAM); }
    char text[16];
    const char *answer = text;
    if (strcmp(name, "MODEL") == 0) { answer = h->printer->name; }
    else if (strcmp(name, "STATUS") == 0) { snprintf(text, sizeof text, "%08X", status(h->printer)); }
    else { return leave(ERR_NOT_SUPPORT); }
    reply(answer, (uint32_t)strlen(answer), outLen, out, readFlag);
    return leave(SUCCESS);
}

int ResetPrinter(int id)
{
    Handle *h;
    int err = enter(id, 1, &h);
    if (err) { return err; }
    h->printer->asb &= ~(uint32_t)(ASB_DRAWER_KICK | ASB_PRINT_SUCCESS);
    h->printer->mode = MODE_MARK;
    drop(h->printer);
    return changed(h->printer);
}

int PowerOff(int id)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    h->printer->off = 1;
    return changed(h->printer);
}

int SetCallback(int id, FncCbStatus callback)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    h->callback = callback;
    uint32_t asb = status(h->printer);
    pthread_mutex_unlock(&mu);
    callback(asb);
    return SUCCESS;
}

int CancelCallback(int id)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    if (!h->callback) { return leave(ERR_PARAM); }
    h->callback = NULL;
    return leave(SUCCESS);
}

/* ---[Counter and capability]--- */

int GetPrnCounter(int id, uint16_t index, int32_t *value)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    int i = index & ~TOTAL;
    if (i < 1 || i > COUNTERS) { return leave(ERR_PARAM); }
    *value = (index & TOTAL) ? h->printer->total[i] : h->printer->counter[i];
    return leave(SUCCESS);
}

int SetPrnCounter(int id, uint16_t index)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    if (index < 1 || index > COUNTERS) { return leave(ERR_PARAM); }
    h->printer->counter[index] = 0;
    return leave(SUCCESS);
}

int GetCapability(int id, uint8_t *typeId, uint8_t *font, uint8_t *exrom, uint8_t *special)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    *typeId = 0x65;
    *font = 0x01;
    *exrom = 0x02;
    *special = 0x03;
    return leave(SUCCESS);
}

int GetPrnCapability(int id, uint8_t which, uint8_t *len, uint8_t *data)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    const char *answer = which == MAKER ? "ALVIRIO" : which == MODEL ? h->printer->name : NULL;
    if (!answer) { return leave(ERR_NOT_SUPPORT); }
    size_t n = strlen(answer);
    if (n < *len) { *len = (uint8_t)n; }
    memcpy(data, answer, *len);
    return leave(SUCCESS);
}

/* ---[ExtendedControl]--- */

int OpenDrawer(int id, uint8_t drawer, uint8_t pulse)
{
    Handle *h;
    int err = enter(id, 1, &h);
    if (err) { return err; }
    if ((drawer != DRAWER_1 && drawer != DRAWER_2) || (pulse != PULSE_100 && pulse != PULSE_200))
    {
        return leave(ERR_PARAM);
    }
    h->printer->asb |= ASB_DRAWER_KICK;
    count(h->printer, DRAWER, 1);
    return changed(h->printer);
}

int ControlFeature(int id, uint8_t feature, int32_t arg1, int32_t arg2)
{
    (void)arg2;
    Handle *h;
    int err = enter(id, 1, &h);
    if (err) { return err; }
    if (feature == FEATURE_FEED)
    {
        if (arg1 < 1) { return leave(ERR_PARAM); }
        count(h->printer, FEED, arg1);
    }
    else if (feature == FEATURE_CUT) { count(h->printer, CUT, 1); }
    else { return leave(ERR_NOT_SUPPORT); }
    return leave(SUCCESS);
}

/* Takes the mutex for a device call and opens a file of "<key>=<value>" lines; on an error the
 * mutex is released again. */
static int load(int id, const char *path, Handle **h, FILE **f)
{
    int err = enter(id, 1, h);
    if (err) { return err; }
    *f = path ? fopen(path, "r") : NULL;
    return *f ? SUCCESS : leave(ERR_NOT_FOUND);
}

/* A settings file: lines "<property id>=<decimal value>", applied all or none. */
int SendDataFile(int id, const char *path)
{
    Handle *h;
    FILE *f;
    int err = load(id, path, &h, &f);
    if (err) { return err; }
    int32_t values[PROPERTIES + 1];
    memcpy(values, h->printer->property, sizeof values);
    char line[256], *value, *end;
    long key;
    while (!err && fgets(line, sizeof line, f))
    {
        int kind = pair(line, &key, &value);
        if (kind < 0) { continue; }
        long v = strtol(value, &end, 10);
        if (!kind || key < 1 || key > PROPERTIES || !*value || *end) { err = ERR_PARAM; }
        else { values[key] = (int32_t)v; }
    }
    fclose(f);
    if (!err) { memcpy(h->printer->property, values, sizeof values); }
    return leave(err);
}

/* Checks devmode and id of a property call; answers the property's index or an error. */
static int property(const void *devmode, uint8_t which)
{
    return devmode || which < 1 || which > PROPERTIES ? ERR_NOT_SUPPORT : which;
}

int GetProperty(int id, const void *devmode, uint8_t which, uint8_t *data, uint32_t *size)
{
    Handle *h;
    int err = enter(id, 0, &h);
    if (err) { return err; }
    int i = property(devmode, which);
    if (i < 0) { return leave(i); }
    if (data)
    {
        if (*size < 4) { return leave(ERR_PARAM); }
        uint32_t v = (uint32_t)h->printer->property[i];
        for (int b = 0; b < 4; b++) { data[b] = (uint8_t)(v >> (8 * b)); }
    }
    *size = 4;
    return leave(SUCCESS);
}

int SetProperty(int id, const void *devmode, uint8_t which, const uint8_t *data, uint32_t *size)
{
    Handle *h;
    int err = enter(id, 1, &h);
    if (err) { return err; }
    int i = property(devmode, which);
    if (i < 0) { return leave(i); }
    if (!data || *size != 4) { return leave(ERR_PARAM); }
    h->printer->property[i] = (int32_t)(data[0] | data[1] << 8 | data[2] << 16 | (uint32_t)data[3] << 24);
    return leave(SUCCESS);
}

/* ---[Smart Label]--- */

/* A layout file: lines "<map id>=<TEXT|BARCODE|IMAGE>". */
int SendSmartLabelFile(int id, const char *path)
{
    Handle *h;
    FILE *f;
    int err = load(id, path, &h, &f);
    if (err) { return err; }
    Field *fields = NULL;
    int n = 0;
    char line[256], *value;
    long map;
    while (!err && fgets(line, sizeof line, f))
    {
        int kind = pair(line, &map, &value);
        if (kind < 0) { continue; }
        int k = IMAGE;
        while (k >= 0 && strcmp(value, kinds[k]) != 0) { k--; }
        if (!kind || k < 0) { err = ERR_PARAM; continue; }
        fields = realloc(fields, (n + 1) * sizeof *fields);
        fields[n++] = (Field){ map, k, NULL };
    }
    fclose(f);
    if (err) { free(fields); return leave(err); }
    qsort(fields, n, sizeof *fields, byMap);
    drop(h->printer);
    h->printer->layout = 1;
    h->printer->fields = fields;
    h->printer->nfields = n;
    return leave(SUCCESS);
}

/* Takes the mutex and finds the field mapId of a kind in the loaded layout; on an error the
 * mutex is released again. */
static int field(int id, int map, int kind, Field **out)
{
    Handle *h;
    int err = enter(id, 1, &h);
    if (err) { return err; }
    Printer *p = h->printer;
    if (!p->layout) { return leave(ERR_NOT_FOUND); }
    for (int i = 0; i < p->nfields; i++)
    {
        if (p->fields[i].map == map && p->fields[i].kind == kind) { *out = &p->fields[i]; return SUCCESS; }
    }
    return leave(ERR_PARAM);
}

/* Fills a field with the line it prints (taken over) and releases the mutex. */
static int fill(Field *f, char *line)
{
    free(f->data);
    f->data = line;
    return leave(SUCCESS);
}

int ReplaceSmartLabelTextData(int id, int map, const char *text)
{
    Field *f;
    int err = field(id, map, TEXT, &f);
    if (err) { return err; }
    if (!text) { return leave(ERR_PARAM); }
    return fill(f, strdup(text));
}

/* Barcode data of two areas: "B<digits>C<digits>". */
int ReplaceSmartLabelBarcodeData(int id, int map, const char *data)
{
    Field *f;
    int err = field(id, map, BARCODE, &f);
    if (err) { return err; }
    const char *digits = "0123456789";
    int b = data && data[0] == 'B' ? (int)strspn(data + 1, digits) : 0;
    const char *c = b ? data + 1 + b : "";
    size_t n = c[0] == 'C' ? strspn(c + 1, digits) : 0;
    if (!n || c[1 + n]) { return leave(ERR_PARAM); }
    char *line;
    asprintf(&line, "B%.*s C%s", b, data + 1, c + 1);
    return fill(f, line);
}

/* A bitmap file: it must begin with "BM". */
int ReplaceSmartLabelImageData(int id, int map, const char *path)
{
    Field *f;
    int err = field(id, map, IMAGE, &f);
    if (err) { return err; }
    FILE *in = path ? fopen(path, "rb") : NULL;
    if (!in) { return leave(ERR_NOT_FOUND); }
    char magic[2] = { 0 };
    size_t got = fread(magic, 1, 2, in);
    fseek(in, 0, SEEK_END);
    long size = ftell(in);
    fclose(in);
    if (got != 2 || magic[0] != 'B' || magic[1] != 'M') { return leave(ERR_PARAM); }
    char *line;
    asprintf(&line, "%s %ld", path, size);
    return fill(f, line);
}

/* Prints the label: one line a field, appended to the file $SLP_PAPER names, else stdout. */
int PrintSmartLabelImageData(int id, int timeout, uint8_t option)
{
    (void)timeout; (void)option;
    Handle *h;
    int err = enter(id, 1, &h);
    if (err) { return err; }
    Printer *p = h->printer;
    if (!p->layout) { return leave(ERR_NOT_FOUND); }
    for (int i = 0; i < p->nfields; i++)
    {
        if (!p->fields[i].data) { return leave(ERR_PARAM); }
    }
    const char *paper = getenv("SLP_PAPER");
    FILE *out = paper ? fopen(paper, "a") : stdout;
    if (!out) { return leave(ERR_NOT_FOUND); }
    for (int i = 0; i < p->nfields; i++) { fprintf(out, "%s\n", p->fields[i].data); }
    if (paper) { fclose(out); } else { fflush(out); }
    count(p, LABEL, 1);
    p->asb |= ASB_PRINT_SUCCESS;
    return changed(p);
}
