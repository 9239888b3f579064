/*
 * Stand-in for the BribetroFD Windows kernel driver (a device), used only under Mono.
 * SolteTia.dll.config maps kernel32.dll/advapi32.dll to this library, so BribetroFD's own
 * P/Invoke calls (OpenSCManagerW, CreateService, CloseServiceHandle, CreateFile,
 * DeviceIoControl, CloseHandle) land here. It keeps its own state:
 *   1507332  UDP local DNS port (2 bytes)        1507340  local TCP forwarder port (2 bytes)
 *   1507336  add one 532-byte rule               1507344  clear the rules
 *   1507370  hand out one queued packet record (blocks up to 200 ms, then fails)
 *   1507410  take a record the engine injects    1507450  recompute IP/TCP/UDP checksums in place
 * Tests queue records and read what the engine sent through the FakeDriver_* exports.
 * Build: gcc -shared -fPIC -O2 -Wl,-soname,libBribetroFakeDriver.so -o stubs/FakeDriver/bin/libBribetroFakeDriver.so stubs/FakeDriver/fakedriver.c -lpthread
 */
#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <pthread.h>
#include <time.h>
#include <errno.h>

#define QMAX 64
#define RMAX 256

typedef struct { int len; uint8_t *data; } rec_t;
typedef struct { rec_t q[QMAX]; int head, count; } queue_t;

static pthread_mutex_t mtx = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cnd = PTHREAD_COND_INITIALIZER;
static queue_t inq, sentq;
static uint8_t rules[RMAX][532];
static int rule_count, dns_port, tcp_port, services, next_handle = 0x4D000001;

static void push(queue_t *q, const uint8_t *d, int len)
{
    if (q->count == QMAX) { free(q->q[q->head].data); q->head = (q->head + 1) % QMAX; q->count--; }
    rec_t *r = &q->q[(q->head + q->count) % QMAX];
    r->data = malloc(len > 0 ? len : 1); memcpy(r->data, d, len); r->len = len; q->count++;
    pthread_cond_broadcast(&cnd);
}

/* waits up to ms for a record; copies at most cap bytes; returns length or -1 */
static int pop(queue_t *q, uint8_t *out, int cap, int ms)
{
    struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts);
    ts.tv_sec += ms / 1000; ts.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts.tv_nsec >= 1000000000L) { ts.tv_sec++; ts.tv_nsec -= 1000000000L; }
    while (q->count == 0)
        if (pthread_cond_timedwait(&cnd, &mtx, &ts) == ETIMEDOUT) return -1;
    rec_t *r = &q->q[q->head]; int n = r->len < cap ? r->len : cap;
    memcpy(out, r->data, n); free(r->data); q->head = (q->head + 1) % QMAX; q->count--;
    return n;
}

static uint32_t sum16(const uint8_t *p, int len, uint32_t s)
{
    for (int i = 0; i + 1 < len; i += 2) s += (p[i] << 8) | p[i + 1];
    if (len & 1) s += p[len - 1] << 8;
    return s;
}

static uint16_t fold(uint32_t s)
{
    while (s >> 16) s = (s & 0xFFFF) + (s >> 16);
    return (uint16_t)~s;
}

static void checksum(uint8_t *ip, int len)
{
    if (len < 20) return;
    int hl = (ip[0] & 0x0F) * 4, tl = len - hl;
    if (hl < 20 || hl > len) return;
    ip[10] = ip[11] = 0;
    uint16_t c = fold(sum16(ip, hl, 0)); ip[10] = c >> 8; ip[11] = c & 0xFF;
    int off = ip[9] == 6 ? 16 : ip[9] == 17 ? 6 : -1;
    if (off < 0 || tl < off + 2 || ((ip[6] & 0x3F) | ip[7])) return;
    uint8_t *t = ip + hl; t[off] = t[off + 1] = 0;
    uint32_t s = sum16(ip + 12, 8, 0) + ip[9] + tl;
    c = fold(sum16(t, tl, s)); if (ip[9] == 17 && c == 0) c = 0xFFFF;
    t[off] = c >> 8; t[off + 1] = c & 0xFF;
}

void *OpenSCManagerW(void *machine, void *db, uint32_t access) { return (void *)(intptr_t)0x5C000001; }

void *CreateService(void *scm, const char *name, const char *display, uint32_t access, uint32_t type,
                    uint32_t start, uint32_t err, const char *path, const char *group, const char *tag,
                    const char *deps, const char *user, const char *pwd)
{
    pthread_mutex_lock(&mtx); services++; pthread_mutex_unlock(&mtx);
    return (void *)(intptr_t)0x5C000002;
}

int CloseServiceHandle(void *h) { return 1; }

intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *sec, uint32_t disp, uint32_t flags, void *tmpl)
{
    pthread_mutex_lock(&mtx); intptr_t h = next_handle++; pthread_mutex_unlock(&mtx);
    return h;
}

void CloseHandle(intptr_t h) { pthread_mutex_lock(&mtx); pthread_cond_broadcast(&cnd); pthread_mutex_unlock(&mtx); }

int DeviceIoControl(intptr_t h, uint32_t code, uint8_t *in, uint32_t inlen, uint8_t *out, uint32_t outlen, uint32_t *ret, void *ovl)
{
    int ok = 1, n;
    pthread_mutex_lock(&mtx);
    if (ret) *ret = 0;
    switch (code) {
    case 1507332: if (in && inlen >= 2) dns_port = in[0] | (in[1] << 8); else ok = 0; break;
    case 1507340: if (in && inlen >= 2) tcp_port = in[0] | (in[1] << 8); else ok = 0; break;
    case 1507336: if (in && inlen >= 532 && rule_count < RMAX) memcpy(rules[rule_count++], in, 532); else ok = 0; break;
    case 1507344: rule_count = 0; break;
    case 1507370:
        n = out ? pop(&inq, out, (int)outlen, 200) : -1;
        if (n < 0) ok = 0; else if (ret) *ret = (uint32_t)n;
        break;
    case 1507410: if (out && outlen > 0) push(&sentq, out, (int)outlen); else ok = 0; break;
    case 1507450: if (out) { checksum(out, (int)outlen); if (ret) *ret = outlen; } else ok = 0; break;
    default: ok = 0;
    }
    pthread_mutex_unlock(&mtx);
    return ok;
}

/* ---- test side ---- */
void FakeDriver_QueueRecord(const uint8_t *rec, int len) { pthread_mutex_lock(&mtx); push(&inq, rec, len); pthread_mutex_unlock(&mtx); }

int FakeDriver_TakeSent(uint8_t *buf, int cap, int ms)
{
    pthread_mutex_lock(&mtx); int n = pop(&sentq, buf, cap, ms); pthread_mutex_unlock(&mtx);
    return n < 0 ? 0 : n;
}

/* what: 0 dns port, 1 tcp forwarder port, 2 rule count, 3 services created */
int FakeDriver_GetValue(int what)
{
    pthread_mutex_lock(&mtx);
    int v = what == 0 ? dns_port : what == 1 ? tcp_port : what == 2 ? rule_count : services;
    pthread_mutex_unlock(&mtx);
    return v;
}

int FakeDriver_GetRule(int idx, uint8_t *out)
{
    pthread_mutex_lock(&mtx); int ok = idx >= 0 && idx < rule_count; if (ok) memcpy(out, rules[idx], 532);
    pthread_mutex_unlock(&mtx); return ok;
}
