/*
 * Stand-in for the native Mac application that hosts the managed client (not the real host).
 * It embeds Mono, registers the InternalCalls of Gardalia.Mac.Facade and Gardalia.Mac.ResponseHandler
 * and does their work on this machine: log file, per-user settings in the host's home folder,
 * machine facts, server address from the host's config, directory search over the real file
 * system, descriptors, SHA-256 and CRC-32. Every event and request is printed as one line.
 *
 *   gardalia-host [--home DIR] [--config FILE] --exec FILE.exe [ARGS...]
 *
 * The home folder is --home, else $GARDALIA_HOST_HOME, else ~/.gardalia-host; the config file is
 * --config, else HOME/host.conf ("key=value" lines). When $GARDALIA_HOST_EVENTS names a file,
 * each printed line is appended there too.
 */
#define _GNU_SOURCE
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>
#include <mono/metadata/object.h>
#include <mono/metadata/class.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/environment.h>
#include <mono/metadata/metadata.h>
#include <mono/metadata/threads.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <stdarg.h>
#include <errno.h>
#include <time.h>
#include <unistd.h>
#include <fnmatch.h>
#include <dirent.h>
#include <pthread.h>
#include <signal.h>
#include <libgen.h>
#include <ifaddrs.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <sys/stat.h>
#include <strings.h>
#include <sys/types.h>
#include <sys/statvfs.h>
#include <sys/sysinfo.h>
#include <sys/utsname.h>
#include <sys/time.h>

static char g_home[4096];
static char g_config[4096];
static void mount_notice(void);
static char g_exec_dir[4096];
static time_t g_last_input;
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t g_out_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---------- small helpers ---------- */

static const char *home_dir(void)
{
    static char buf[4096];
    const char *env = getenv("GARDALIA_HOST_HOME");
    if (g_home[0]) return g_home;
    if (env && *env) return env;
    snprintf(buf, sizeof buf, "%s/.gardalia-host", getenv("HOME") ? getenv("HOME") : "/tmp");
    return buf;
}

static void make_dirs(const char *path)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0755); *p = '/'; }
    mkdir(tmp, 0755);
}

static void home_path(char *out, size_t n, const char *name)
{
    make_dirs(home_dir());
    snprintf(out, n, "%s/%s", home_dir(), name);
}

static char *utf8(MonoString *s)
{
    return s ? mono_string_to_utf8(s) : NULL;
}

static MonoString *mstr(const char *s)
{
    return s ? mono_string_new(mono_domain_get(), s) : NULL;
}

/* One printed line per event; also appended to $GARDALIA_HOST_EVENTS when set. */
static void emit(const char *fmt, ...)
{
    char line[16384];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    pthread_mutex_lock(&g_out_lock);
    printf("host: %s\n", line);
    fflush(stdout);
    const char *ev = getenv("GARDALIA_HOST_EVENTS");
    if (ev && *ev) {
        FILE *f = fopen(ev, "a");
        if (f) { fprintf(f, "%s\n", line); fclose(f); }
    }
    pthread_mutex_unlock(&g_out_lock);
}

/* Reads "key=value" from the config file; returns def when absent. */
static const char *config_value(const char *key, const char *def, char *out, size_t n)
{
    char path[4096], line[4096];
    if (g_config[0]) snprintf(path, sizeof path, "%s", g_config);
    else snprintf(path, sizeof path, "%s/host.conf", home_dir());
    FILE *f = fopen(path, "r");
    snprintf(out, n, "%s", def ? def : "");
    if (!f) return out;
    size_t kl = strlen(key);
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, key, kl) == 0 && line[kl] == '=') { snprintf(out, n, "%s", line + kl + 1); break; }
    }
    fclose(f);
    return out;
}

static void write_text(const char *name, const char *text)
{
    char path[4096];
    home_path(path, sizeof path, name);
    FILE *f = fopen(path, "w");
    if (f) { fputs(text ? text : "", f); fclose(f); }
}

static void read_text(const char *name, char *out, size_t n)
{
    char path[4096];
    home_path(path, sizeof path, name);
    out[0] = 0;
    FILE *f = fopen(path, "r");
    if (!f) return;
    size_t r = fread(out, 1, n - 1, f);
    out[r] = 0;
    out[strcspn(out, "\r\n")] = 0;
    fclose(f);
}

/* ---------- logging ---------- */

static void log_line(const char *level, MonoString *msg)
{
    char path[4096], cfg[4096], stamp[64];
    char *m = utf8(msg);
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    home_path(path, sizeof path, "gardalia.log");
    config_value("log", path, cfg, sizeof cfg);
    pthread_mutex_lock(&g_lock);
    FILE *f = fopen(cfg, "a");
    if (f) { fprintf(f, "%s %-7s %s\n", stamp, level, m ? m : ""); fclose(f); }
    pthread_mutex_unlock(&g_lock);
    if (m) mono_free(m);
}

static void LogNormal(MonoString *m) { log_line("NORMAL", m); }
static void LogVerbose(MonoString *m) { log_line("VERBOSE", m); }
static void LogDetail(MonoString *m) { log_line("DETAIL", m); }
static void LogError(MonoString *m) { log_line("ERROR", m); }

/* ---------- SHA-256 with a 104-byte suspend/resume context ---------- */

typedef struct { uint32_t h[8]; uint64_t bits; uint8_t buf[64]; } sha_ctx; /* 32 + 8 + 64 = 104 */
typedef struct sha_entry { uint64_t id; sha_ctx ctx; struct sha_entry *next; } sha_entry;
static sha_entry *g_sha;

static const uint32_t K[64] = {
 0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,
 0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,
 0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
 0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,
 0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,
 0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
 0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,
 0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2};
#define ROR(x,n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha_block(sha_ctx *c, const uint8_t *p)
{
    uint32_t w[64], a, b, d, e, f, g, h, cc, t1, t2;
    for (int i = 0; i < 16; i++) w[i] = (uint32_t)p[4*i] << 24 | (uint32_t)p[4*i+1] << 16 | (uint32_t)p[4*i+2] << 8 | p[4*i+3];
    for (int i = 16; i < 64; i++) {
        uint32_t s0 = ROR(w[i-15],7) ^ ROR(w[i-15],18) ^ (w[i-15] >> 3);
        uint32_t s1 = ROR(w[i-2],17) ^ ROR(w[i-2],19) ^ (w[i-2] >> 10);
        w[i] = w[i-16] + s0 + w[i-7] + s1;
    }
    a = c->h[0]; b = c->h[1]; cc = c->h[2]; d = c->h[3]; e = c->h[4]; f = c->h[5]; g = c->h[6]; h = c->h[7];
    for (int i = 0; i < 64; i++) {
        t1 = h + (ROR(e,6) ^ ROR(e,11) ^ ROR(e,25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
        t2 = (ROR(a,2) ^ ROR(a,13) ^ ROR(a,22)) + ((a & b) ^ (a & cc) ^ (b & cc));
        h = g; g = f; f = e; e = d + t1; d = cc; cc = b; b = a; a = t1 + t2;
    }
    c->h[0] += a; c->h[1] += b; c->h[2] += cc; c->h[3] += d; c->h[4] += e; c->h[5] += f; c->h[6] += g; c->h[7] += h;
}

static void sha_init(sha_ctx *c)
{
    static const uint32_t iv[8] = {0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19};
    memcpy(c->h, iv, sizeof iv); c->bits = 0; memset(c->buf, 0, 64);
}

static void sha_update(sha_ctx *c, const uint8_t *p, size_t n)
{
    while (n > 0) {
        size_t used = (size_t)((c->bits / 8) % 64), take = 64 - used < n ? 64 - used : n;
        memcpy(c->buf + used, p, take);
        c->bits += (uint64_t)take * 8; p += take; n -= take;
        if (used + take == 64) sha_block(c, c->buf);
    }
}

static void sha_final(sha_ctx *c, uint8_t out[32])
{
    uint64_t bits = c->bits;
    uint8_t pad = 0x80, zero = 0, len[8];
    sha_update(c, &pad, 1);
    while ((c->bits / 8) % 64 != 56) sha_update(c, &zero, 1);
    for (int i = 0; i < 8; i++) len[i] = (uint8_t)(bits >> (56 - 8 * i));
    sha_update(c, len, 8);
    for (int i = 0; i < 8; i++) { out[4*i] = c->h[i] >> 24; out[4*i+1] = c->h[i] >> 16; out[4*i+2] = c->h[i] >> 8; out[4*i+3] = c->h[i]; }
}

static sha_entry *sha_find(uint64_t id, int create, int unlink_it)
{
    sha_entry **pp = &g_sha;
    for (; *pp; pp = &(*pp)->next)
        if ((*pp)->id == id) {
            sha_entry *e = *pp;
            if (unlink_it) *pp = e->next;
            return e;
        }
    if (!create) return NULL;
    sha_entry *e = calloc(1, sizeof *e);
    e->id = id; sha_init(&e->ctx); e->next = g_sha; g_sha = e;
    return e;
}

static void Sha256Start(uint64_t id)
{
    pthread_mutex_lock(&g_lock);
    sha_entry *e = sha_find(id, 1, 0);
    sha_init(&e->ctx);
    pthread_mutex_unlock(&g_lock);
}

static void Sha256Update(uint64_t id, void *buffer, int64_t offset, int64_t size)
{
    pthread_mutex_lock(&g_lock);
    sha_entry *e = sha_find(id, 0, 0);
    if (e && buffer && size > 0) sha_update(&e->ctx, (uint8_t *)buffer + offset, (size_t)size);
    pthread_mutex_unlock(&g_lock);
}

static uint32_t Sha256GetContext(uint64_t id, void *out)
{
    pthread_mutex_lock(&g_lock);
    sha_entry *e = sha_find(id, 0, 0);
    if (e && out) memcpy(out, &e->ctx, sizeof e->ctx);
    pthread_mutex_unlock(&g_lock);
    return e && out ? 0 : 0xffffffffu;
}

static uint32_t Sha256SetContext(uint64_t id, void *ctx)
{
    if (!ctx) return 0xffffffffu;
    pthread_mutex_lock(&g_lock);
    memcpy(&sha_find(id, 1, 0)->ctx, ctx, sizeof(sha_ctx));
    pthread_mutex_unlock(&g_lock);
    return 0;
}

static void Sha256Abort(uint64_t id)
{
    pthread_mutex_lock(&g_lock);
    free(sha_find(id, 0, 1));
    pthread_mutex_unlock(&g_lock);
}

static MonoString *Sha256Finish(uint64_t id)
{
    uint8_t digest[32];
    char hex[65];
    pthread_mutex_lock(&g_lock);
    sha_entry *e = sha_find(id, 0, 1);
    pthread_mutex_unlock(&g_lock);
    if (!e) return NULL;
    sha_final(&e->ctx, digest);
    free(e);
    for (int i = 0; i < 32; i++) sprintf(hex + 2 * i, "%02X", digest[i]);
    return mstr(hex);
}

/* ---------- CRC-32 (reflected, polynomial 0xEDB88320) ---------- */

static uint32_t Crc32Start(void) { return 0xffffffffu; }

static uint32_t Crc32Update(uint32_t crc, void *buffer, uint64_t offset, uint64_t length)
{
    const uint8_t *p = (const uint8_t *)buffer + offset;
    for (uint64_t i = 0; i < length; i++) {
        crc ^= p[i];
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
    }
    return crc;
}

static uint32_t Crc32Finish(uint32_t crc) { return crc ^ 0xffffffffu; }

/* ---------- directory search over the real file system ---------- */

#define MAX_FIND 1024
typedef struct { DIR *dir; char path[4096]; char mask[256]; char name[1024]; struct stat st; } find_state;
static find_state *g_find[MAX_FIND];

static int find_advance(find_state *s)
{
    struct dirent *d;
    while ((d = readdir(s->dir))) {
        if (fnmatch(s->mask, d->d_name, 0) != 0 && strcmp(s->mask, "*.*") != 0) continue;
        char full[8192];
        snprintf(full, sizeof full, "%s/%s", s->path, d->d_name);
        if (lstat(full, &s->st) != 0) continue;
        snprintf(s->name, sizeof s->name, "%s", d->d_name);
        return 1;
    }
    return 0;
}

static int32_t FileAPIFindFirstFile(MonoString *path, MonoString *mask)
{
    char *p = utf8(path), *m = utf8(mask);
    int32_t handle = -1;
    DIR *dir = p ? opendir(p) : NULL;
    if (dir) {
        find_state *s = calloc(1, sizeof *s);
        s->dir = dir;
        snprintf(s->path, sizeof s->path, "%s", p);
        snprintf(s->mask, sizeof s->mask, "%s", m && *m ? m : "*");
        if (find_advance(s)) {
            pthread_mutex_lock(&g_lock);
            for (int i = 1; i < MAX_FIND; i++) if (!g_find[i]) { g_find[i] = s; handle = i; break; }
            pthread_mutex_unlock(&g_lock);
        }
        if (handle == -1) { closedir(dir); free(s); }
    }
    if (p) mono_free(p);
    if (m) mono_free(m);
    return handle;
}

static find_state *find_get(intptr_t h) { return h > 0 && h < MAX_FIND ? g_find[h] : NULL; }

static int32_t FileAPIFindNextFile(intptr_t h) { find_state *s = find_get(h); return s && find_advance(s) ? 1 : 0; }
static MonoString *FileAPIFindFileFilename(intptr_t h) { find_state *s = find_get(h); return s ? mstr(s->name) : NULL; }
static MonoString *FileAPIFindFileAlternateFilename(intptr_t h) { find_state *s = find_get(h); return s ? mstr("") : NULL; }

static uint32_t win32_attributes(const char *name, const struct stat *st)
{
    uint32_t a = 0;
    if (S_ISDIR(st->st_mode)) a |= 0x10;          /* FILE_ATTRIBUTE_DIRECTORY */
    if (!(st->st_mode & S_IWUSR)) a |= 0x01;      /* FILE_ATTRIBUTE_READONLY */
    if (name[0] == '.' && strcmp(name, ".") && strcmp(name, "..")) a |= 0x02; /* HIDDEN */
    if (S_ISLNK(st->st_mode)) a |= 0x400;         /* FILE_ATTRIBUTE_REPARSE_POINT */
    return a ? a : 0x80;                          /* FILE_ATTRIBUTE_NORMAL */
}

static uint64_t filetime(struct timespec ts)
{
    return (uint64_t)ts.tv_sec * 10000000ull + (uint64_t)ts.tv_nsec / 100 + 116444736000000000ull;
}

static uint32_t FileAPIFindFileAttributes(intptr_t h) { find_state *s = find_get(h); return s ? win32_attributes(s->name, &s->st) : 0; }
static uint64_t FileAPIFindFileGetFileSize(intptr_t h) { find_state *s = find_get(h); return s && !S_ISDIR(s->st.st_mode) ? (uint64_t)s->st.st_size : 0; }
static uint64_t FileAPIFindFileGetCreationFileTime(intptr_t h) { find_state *s = find_get(h); return s ? filetime(s->st.st_ctim) : 0; }
static uint64_t FileAPIFindFileGetLastAccessFileTime(intptr_t h) { find_state *s = find_get(h); return s ? filetime(s->st.st_atim) : 0; }
static uint64_t FileAPIFindFileGetLastModificationFileTime(intptr_t h) { find_state *s = find_get(h); return s ? filetime(s->st.st_mtim) : 0; }

static int32_t FileAPIFindClose(intptr_t h)
{
    find_state *s = find_get(h);
    if (!s) return 0;
    pthread_mutex_lock(&g_lock);
    g_find[h] = NULL;
    pthread_mutex_unlock(&g_lock);
    closedir(s->dir);
    free(s);
    return 1;
}

/* ---------- descriptors ---------- */

static int32_t g_next_fd = 1000;
static int32_t FileDescriptorDup(void) { return __sync_fetch_and_add(&g_next_fd, 1); }
static void FileDescriptorClose(int32_t fd) { emit("FileDescriptorClose %d", fd); }

/* ---------- settings: HOME/settings/<user>.conf, one "key<TAB>type<TAB>value" line each ---------- */

static void settings_file(char *out, size_t n, const char *user)
{
    char dir[4096];
    home_path(dir, sizeof dir, "settings");
    make_dirs(dir);
    snprintf(out, n, "%s/%s.conf", dir, user && *user ? user : "_");
}

/* Escapes tab, newline and backslash so that a value stays on its line. */
static void esc(const char *in, char *out, size_t n)
{
    size_t o = 0;
    for (; *in && o + 3 < n; in++) {
        if (*in == '\\') { out[o++] = '\\'; out[o++] = '\\'; }
        else if (*in == '\n') { out[o++] = '\\'; out[o++] = 'n'; }
        else if (*in == '\t') { out[o++] = '\\'; out[o++] = 't'; }
        else if (*in == '\x1f') { out[o++] = '\\'; out[o++] = 'u'; }
        else out[o++] = *in;
    }
    out[o] = 0;
}

static char *unesc(char *s)
{
    char *r = s, *w = s;
    for (; *r; r++) {
        if (*r == '\\' && r[1]) {
            r++;
            *w++ = *r == 'n' ? '\n' : *r == 't' ? '\t' : *r == 'u' ? '\x1f' : *r;
        } else *w++ = *r;
    }
    *w = 0;
    return s;
}

/* Finds the line of key; copies type and raw value. */
static int settings_lookup(const char *file, const char *key, char *type, char *value, size_t n)
{
    char line[65536];
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    int found = 0;
    size_t kl = strlen(key);
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        if (strncmp(line, key, kl) == 0 && line[kl] == '\t' && line[kl + 1] && line[kl + 2] == '\t') {
            *type = line[kl + 1];
            snprintf(value, n, "%s", line + kl + 3);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

/* Rewrites the file without key and, when line is given, with it at the end. */
static void settings_replace(const char *file, const char *key, const char *newline)
{
    char tmp[4200], line[65536];
    snprintf(tmp, sizeof tmp, "%s.tmp", file);
    FILE *in = fopen(file, "r"), *out = fopen(tmp, "w");
    if (!out) { if (in) fclose(in); return; }
    size_t kl = strlen(key);
    while (in && fgets(line, sizeof line, in))
        if (!(strncmp(line, key, kl) == 0 && line[kl] == '\t')) fputs(line, out);
    if (newline) fprintf(out, "%s\n", newline);
    if (in) fclose(in);
    fclose(out);
    rename(tmp, file);
}

static MonoObject *box_value(char type, char *raw)
{
    MonoDomain *d = mono_domain_get();
    unesc(raw);
    switch (type) {
    case 'b': { MonoBoolean v = strcmp(raw, "1") == 0; return mono_value_box(d, mono_get_boolean_class(), &v); }
    case 'i': { int32_t v = (int32_t)strtol(raw, NULL, 10); return mono_value_box(d, mono_get_int32_class(), &v); }
    case 'h': { int16_t v = (int16_t)strtol(raw, NULL, 10); return mono_value_box(d, mono_get_int16_class(), &v); }
    case 'l': { int64_t v = strtoll(raw, NULL, 10); return mono_value_box(d, mono_get_int64_class(), &v); }
    case 'a': {
        int count = *raw ? 1 : 0;
        for (char *p = raw; *p; p++) if (*p == '\x1f') count++;
        MonoArray *arr = mono_array_new(d, mono_get_string_class(), count);
        char *p = raw;
        for (int i = 0; i < count; i++) {
            char *e = strchr(p, '\x1f');
            if (e) *e = 0;
            mono_array_setref(arr, i, mono_string_new(d, p));
            p = e ? e + 1 : p + strlen(p);
        }
        return (MonoObject *)arr;
    }
    default: return (MonoObject *)mono_string_new(d, raw);
    }
}

/* Turns a boxed bool, int, short, long, string or string[] into type and text. */
static void unbox_value(MonoObject *o, char *type, char *out, size_t n)
{
    MonoClass *k = o ? mono_object_get_class(o) : NULL;
    out[0] = 0;
    if (!o) { *type = 'n'; return; }
    if (k == mono_get_boolean_class()) { *type = 'b'; snprintf(out, n, "%d", *(MonoBoolean *)mono_object_unbox(o) ? 1 : 0); }
    else if (k == mono_get_int32_class()) { *type = 'i'; snprintf(out, n, "%d", *(int32_t *)mono_object_unbox(o)); }
    else if (k == mono_get_int16_class()) { *type = 'h'; snprintf(out, n, "%d", *(int16_t *)mono_object_unbox(o)); }
    else if (k == mono_get_int64_class()) { *type = 'l'; snprintf(out, n, "%lld", (long long)*(int64_t *)mono_object_unbox(o)); }
    else if (mono_class_get_rank(k) == 1) {
        MonoArray *arr = (MonoArray *)o;
        size_t o2 = 0;
        *type = 'a';
        for (uintptr_t i = 0; i < mono_array_length(arr); i++) {
            MonoObject *item = mono_array_get(arr, MonoObject *, i);
            MonoString *s = item ? mono_object_to_string(item, NULL) : NULL;
            char *u = utf8(s), e[8192];
            esc(u ? u : "", e, sizeof e);
            o2 += snprintf(out + o2, o2 < n ? n - o2 : 0, "%s%s", i ? "\x1f" : "", e);
            if (u) mono_free(u);
        }
    } else {
        MonoString *s = mono_object_to_string(o, NULL);
        char *u = utf8(s);
        *type = 's';
        esc(u ? u : "", out, n);
        if (u) mono_free(u);
    }
}

static MonoObject *SettingGet(int32_t type, MonoString *user, MonoString *key, MonoObject *def)
{
    char file[4096], t, value[65536];
    char *u = utf8(user), *k = utf8(key);
    MonoObject *result = def;
    settings_file(file, sizeof file, u);
    pthread_mutex_lock(&g_lock);
    int found = k && settings_lookup(file, k, &t, value, sizeof value);
    pthread_mutex_unlock(&g_lock);
    if (found) result = t == 'n' ? NULL : box_value(t, value);
    if (u) mono_free(u);
    if (k) mono_free(k);
    return result;
}

static void SettingSet(int32_t type, MonoString *user, MonoString *key, MonoObject *value)
{
    char file[4096], t, text[65536], line[70000];
    char *u = utf8(user), *k = utf8(key);
    settings_file(file, sizeof file, u);
    unbox_value(value, &t, text, sizeof text);
    snprintf(line, sizeof line, "%s\t%c\t%s", k ? k : "", t, text);
    pthread_mutex_lock(&g_lock);
    if (k) settings_replace(file, k, line);
    pthread_mutex_unlock(&g_lock);
    if (u) mono_free(u);
    if (k) mono_free(k);
}

static void SettingDelete(int32_t type, MonoString *user, MonoString *key)
{
    char file[4096];
    char *u = utf8(user), *k = utf8(key);
    settings_file(file, sizeof file, u);
    pthread_mutex_lock(&g_lock);
    if (k) settings_replace(file, k, NULL);
    pthread_mutex_unlock(&g_lock);
    if (u) mono_free(u);
    if (k) mono_free(k);
}

static MonoObject *ConfigGet(MonoString *key) { return SettingGet(0, mstr("_config"), key, NULL); }
static void ConfigSet(MonoString *key, MonoObject *value) { SettingSet(0, mstr("_config"), key, value); }

/* ---------- machine facts ---------- */

static void cpu_model(char *out, size_t n)
{
    char line[1024];
    FILE *f = fopen("/proc/cpuinfo", "r");
    snprintf(out, n, "unknown");
    while (f && fgets(line, sizeof line, f))
        if (strncmp(line, "model name", 10) == 0 || strncmp(line, "Model", 5) == 0) {
            char *c = strchr(line, ':');
            if (c) { snprintf(out, n, "%s", c + 2); out[strcspn(out, "\n")] = 0; break; }
        }
    if (f) fclose(f);
}

static void first_ip(char *out, size_t n)
{
    struct ifaddrs *list, *i;
    snprintf(out, n, "127.0.0.1");
    if (getifaddrs(&list) != 0) return;
    for (i = list; i; i = i->ifa_next)
        if (i->ifa_addr && i->ifa_addr->sa_family == AF_INET) {
            const char *a = inet_ntoa(((struct sockaddr_in *)i->ifa_addr)->sin_addr);
            if (strncmp(a, "127.", 4) != 0) { snprintf(out, n, "%s", a); break; }
        }
    freeifaddrs(list);
}

static void resources_dir(char *out, size_t n)
{
    char def[4096];
    snprintf(def, sizeof def, "%s/Resources", g_exec_dir);
    config_value("resources", def, out, n);
}

/* ---------- ResponseHandler: one current response per calling thread ---------- */

#define MAX_ARGS 32
typedef struct { int type; int count; char key[MAX_ARGS][64]; char *value[MAX_ARGS]; } response;
static __thread response t_resp;

/* ResponseType's member name for a value, read from the loaded assembly. */
static const char *response_name(int value, char *out, size_t n)
{
    snprintf(out, n, "ResponseType(%d)", value);
    MonoAssemblyName *an = mono_assembly_name_new("Gardalia");
    MonoAssembly *a = an ? mono_assembly_loaded(an) : NULL;
    if (an) mono_assembly_name_free(an);
    MonoClass *k = a ? mono_class_from_name(mono_assembly_get_image(a), "Gardalia.Mac", "ResponseType") : NULL;
    if (!k) return out;
    MonoClassField *f;
    void *iter = NULL;
    MonoVTable *vt = mono_class_vtable(mono_domain_get(), k);
    while ((f = mono_class_get_fields(k, &iter))) {
        if (!(mono_field_get_flags(f) & 0x10 /* static */)) continue;
        int32_t v = 0;
        mono_field_static_get_value(vt, f, &v);
        if (v == value) { snprintf(out, n, "%s", mono_field_get_name(f)); break; }
    }
    return out;
}

static const char *arg(const char *key)
{
    for (int i = 0; i < t_resp.count; i++) if (strcmp(t_resp.key[i], key) == 0) return t_resp.value[i] ? t_resp.value[i] : "";
    return "";
}

static void set_arg(MonoString *key, char *value)
{
    char *k = utf8(key);
    if (t_resp.count < MAX_ARGS) {
        snprintf(t_resp.key[t_resp.count], 64, "%s", k ? k : "");
        t_resp.value[t_resp.count++] = value;
    } else free(value);
    if (k) mono_free(k);
}

static void ResponseStart(int32_t type, int32_t id)
{
    for (int i = 0; i < t_resp.count; i++) free(t_resp.value[i]);
    t_resp.count = 0;
    t_resp.type = type;
}

static void ResponseSetArgument(MonoString *key, MonoString *value) { char *v = utf8(value); set_arg(key, strdup(v ? v : "(null)")); if (v) mono_free(v); }
static void ResponseSetIntArgument(MonoString *key, int32_t value) { char b[32]; snprintf(b, sizeof b, "%d", value); set_arg(key, strdup(b)); }
static void ResponseSetLongArgument(MonoString *key, int64_t value) { char b[32]; snprintf(b, sizeof b, "%lld", (long long)value); set_arg(key, strdup(b)); }
static void ResponseSetPointerArgument(MonoString *key, void *ptr, uint64_t length) { char b[64]; snprintf(b, sizeof b, "%p+%llu", ptr, (unsigned long long)length); set_arg(key, strdup(b)); }

static char *join_array(MonoArray *arr)
{
    if (!arr) return strdup("(null)");
    size_t cap = 256, len = 0;
    char *out = malloc(cap);
    out[0] = 0;
    for (uintptr_t i = 0; i < mono_array_length(arr); i++) {
        char *u = utf8(mono_array_get(arr, MonoString *, i));
        size_t need = len + (u ? strlen(u) : 6) + 2;
        if (need > cap) { cap = need * 2; out = realloc(out, cap); }
        len += sprintf(out + len, "%s%s", i ? "|" : "", u ? u : "(null)");
        if (u) mono_free(u);
    }
    return out;
}

static void ResponseSetStringArrayArgument(MonoString *key, MonoArray *list) { set_arg(key, join_array(list)); }

/* Prints the current response as one line: its name and key=value arguments. */
static const char *print_response(const char *answer)
{
    static __thread char name[128];
    char line[16000];
    size_t o = 0;
    response_name(t_resp.type, name, sizeof name);
    o += snprintf(line + o, sizeof line - o, "%s", name);
    for (int i = 0; i < t_resp.count && o < sizeof line; i++)
        o += snprintf(line + o, sizeof line - o, " %s=%s", t_resp.key[i], t_resp.value[i] ? t_resp.value[i] : "");
    if (answer && o < sizeof line) snprintf(line + o, sizeof line - o, " -> %s", answer);
    emit("%s", line);
    return name;
}

/* The host's answers to requests, by ResponseType name. */
static void answer_string(const char *name, char *out, size_t n)
{
    char tmp[4096];
    struct utsname un;
    struct statvfs vfs;
    struct sysinfo si;
    out[0] = 0;
    uname(&un);
    if (!strcmp(name, "eGetServerAddress")) config_value("server.address", "127.0.0.1", out, n);
    else if (!strcmp(name, "eGetServerPort")) config_value("server.port", "", out, n);
    else if (!strcmp(name, "eGetLastUsedUserNameResponse")) read_text("lastuser", out, n);
    else if (!strcmp(name, "eGetProxyAddress")) config_value("proxy.address", "", out, n);
    else if (!strcmp(name, "eGetProxyUsername")) config_value("proxy.username", "", out, n);
    else if (!strcmp(name, "eGetProxyPassword")) config_value("proxy.password", "", out, n);
    else if (!strcmp(name, "eGetComputerIdentifier")) {
        FILE *f = *config_value("computer", "", out, n) ? NULL : fopen("/etc/machine-id", "r");
        if (f && fgets(out, (int)n, f)) out[strcspn(out, "\n")] = 0; else if (!*out) gethostname(out, n);
        if (f) fclose(f);
    }
    else if (!strcmp(name, "eGetHostName")) gethostname(out, n);
    else if (!strcmp(name, "eGetOSVersion")) snprintf(out, n, "%s %s", un.sysname, un.release);
    else if (!strcmp(name, "eGetMacOSXVersion")) snprintf(out, n, "%s", un.release);
    else if (!strcmp(name, "eGetHDD")) {
        if (statvfs(home_dir(), &vfs) == 0) snprintf(out, n, "%.1f GB", (double)vfs.f_blocks * vfs.f_frsize / 1073741824.0);
    }
    else if (!strcmp(name, "eGetFreeDiskSpace")) {
        if (statvfs(home_dir(), &vfs) == 0) snprintf(out, n, "%.2f", (double)vfs.f_bavail * vfs.f_frsize / 1073741824.0);
    }
    else if (!strcmp(name, "eGetProcessor")) cpu_model(out, n);
    else if (!strcmp(name, "eGetCPUInformation")) { cpu_model(tmp, sizeof tmp); snprintf(out, n, "%s x %ld", tmp, sysconf(_SC_NPROCESSORS_ONLN)); }
    else if (!strcmp(name, "eGetMemory")) { if (sysinfo(&si) == 0) snprintf(out, n, "%llu MB", (unsigned long long)si.totalram * si.mem_unit / 1048576ull); }
    else if (!strcmp(name, "eGetIP")) first_ip(out, n);
    else if (!strcmp(name, "eGetBrowserInformation")) config_value("browser", "none", out, n);
    else if (!strcmp(name, "eGetMacVersionMicrosoftStyle")) config_value("version", "1.0.0.0", out, n);
    else if (!strcmp(name, "eGetPathToApplicationResources")) resources_dir(out, n);
    else if (!strcmp(name, "eGetFileTypesDatPath")) { resources_dir(tmp, sizeof tmp); snprintf(out, n, "%s/FileTypes.dat", tmp); }
    else { snprintf(tmp, sizeof tmp, "answer.%s", name); config_value(tmp, "", out, n); }
}

static int answer_int(const char *name)
{
    char tmp[4096], path[4096];
    struct stat st;
    if (!strcmp(name, "eGetProxyPort")) return atoi(config_value("proxy.port", "0", tmp, sizeof tmp));
    if (!strcmp(name, "eGetProxyType")) return atoi(config_value("proxy.type", "0", tmp, sizeof tmp));
    if (!strcmp(name, "eFileAPIGetFileAttributes")) {
        const char *f = arg("filename");
        if (lstat(f, &st) != 0) return -1; /* INVALID_FILE_ATTRIBUTES */
        const char *base = strrchr(f, '/');
        return (int)win32_attributes(base ? base + 1 : f, &st);
    }
    if (!strcmp(name, "eFileAPISetFileAttributes")) {
        const char *f = arg("filename");
        if (stat(f, &st) != 0) return errno;
        mode_t mode = atoi(arg("attributes")) & 0x01 ? st.st_mode & ~0222 : st.st_mode | S_IWUSR;
        return chmod(f, mode) == 0 ? 0 : errno;
    }
    if (!strcmp(name, "eFileAPIMoveFile")) return rename(arg("filename"), arg("destination")) == 0 ? 0 : errno;
    if (!strcmp(name, "eUserKeyExists")) {
        snprintf(tmp, sizeof tmp, "users/%s", arg("Username"));
        home_path(path, sizeof path, tmp);
        return stat(path, &st) == 0 ? 1 : 0;
    }
    if (!strcmp(name, "eUpdateRegistryUsername")) {
        home_path(path, sizeof path, "users");
        make_dirs(path);
        snprintf(tmp, sizeof tmp, "users/%s", arg("Username"));
        write_text(tmp, arg("accountid"));
        return 0;
    }
    snprintf(tmp, sizeof tmp, "answer.%s", name);
    return atoi(config_value(tmp, "0", path, sizeof path));
}

static void ResponseExecute(void)
{
    char name[128];
    response_name(t_resp.type, name, sizeof name);
    if (!strcmp(name, "eSetLastUsedUserNameResponse")) write_text("lastuser", arg("username"));
    print_response(NULL);
    if (!strcmp(name, "eStartFileSystem")) mount_notice();
}

static MonoString *ResponseExecuteString(void)
{
    char name[128], out[8192];
    response_name(t_resp.type, name, sizeof name);
    answer_string(name, out, sizeof out);
    print_response(out);
    return mstr(out);
}

static int32_t ResponseExecuteInt(void)
{
    char name[128], out[32];
    response_name(t_resp.type, name, sizeof name);
    int v = answer_int(name);
    snprintf(out, sizeof out, "%d", v);
    print_response(out);
    return v;
}

static int64_t ResponseExecuteLong(void) { return ResponseExecuteInt(); }
static uint32_t ResponseExecuteUnsignedInt(void) { return (uint32_t)ResponseExecuteInt(); }
static uint64_t ResponseExecuteUnsignedLong(void) { return (uint64_t)ResponseExecuteInt(); }

static MonoArray *ResponseExecuteArray(void)
{
    char name[128], out[8192];
    response_name(t_resp.type, name, sizeof name);
    answer_string(name, out, sizeof out);
    print_response(out);
    int count = *out ? 1 : 0;
    for (char *p = out; *p; p++) if (*p == '|') count++;
    MonoArray *arr = mono_array_new(mono_domain_get(), mono_get_string_class(), count);
    char *p = out;
    for (int i = 0; i < count; i++) {
        char *e = strchr(p, '|');
        if (e) *e = 0;
        mono_array_setref(arr, i, mstr(p));
        p = e ? e + 1 : p + strlen(p);
    }
    return arr;
}

static void ResponseExecuteCompleted(void)
{
    for (int i = 0; i < t_resp.count; i++) free(t_resp.value[i]);
    t_resp.count = 0;
}

/* ---------- events: one printed line each ---------- */

#define S(x) char *x##_ = utf8(x)
#define F(x) if (x##_) mono_free(x##_)
#define V(x) (x##_ ? x##_ : "(null)")

static void BackupUploadQueueCountChanged(int32_t c, int64_t p, int64_t s) { emit("BackupUploadQueueCountChanged count=%d position=%lld size=%lld", c, (long long)p, (long long)s); }
static void BriefcaseDownloadQueueCountChanged(int32_t c, int64_t p, int64_t s) { emit("BriefcaseDownloadQueueCountChanged count=%d position=%lld size=%lld", c, (long long)p, (long long)s); }
static void BriefcaseUploadQueueCountChanged(int32_t c, int64_t p, int64_t s) { emit("BriefcaseUploadQueueCountChanged count=%d position=%lld size=%lld", c, (long long)p, (long long)s); }
static void FileSystemChangedNotification(MonoString *path) { S(path); emit("FileSystemChangedNotification %s", V(path)); F(path); }
static void PreSyncStarted(void) { emit("PreSyncStarted"); }
static void PreSyncSetTotalItems(uint64_t n) { emit("PreSyncSetTotalItems %llu", (unsigned long long)n); }
static void PreSyncItemCompleted(uint64_t n) { emit("PreSyncItemCompleted %llu", (unsigned long long)n); }
static void PreSyncFinished(void) { emit("PreSyncFinished"); }
static void IntegrityCheckSetProgress(uint32_t p) { emit("IntegrityCheckSetProgress %u", p); }
static void BriefcaseSetStatusLabel(MonoString *text, int32_t state, int32_t count) { S(text); emit("BriefcaseSetStatusLabel text=%s state=%d count=%d", V(text), state, count); F(text); }
static void BackupSetStatusLabel(MonoString *text, int32_t state, int32_t count) { S(text); emit("BackupSetStatusLabel text=%s state=%d count=%d", V(text), state, count); F(text); }
static void GeneralSetStatusLabel(MonoString *text, int32_t state) { S(text); emit("GeneralSetStatusLabel text=%s state=%d", V(text), state); F(text); }

static void set_transfer(const char *what, MonoString *path, MonoString *identifier, int32_t count)
{ S(path); S(identifier); emit("%s path=%s identifier=%s items=%d", what, V(path), V(identifier), count); F(path); F(identifier); }
static void BriefcaseSetUpload(MonoString *p, MonoString *i, int32_t c) { set_transfer("BriefcaseSetUpload", p, i, c); }
static void BriefcaseSetDownload(MonoString *p, MonoString *i, int32_t c) { set_transfer("BriefcaseSetDownload", p, i, c); }
static void BackupSetUpload(MonoString *p, MonoString *i, int32_t c) { set_transfer("BackupSetUpload", p, i, c); }

static void progress(const char *what, MonoString *path, MonoString *identifier, int32_t percent, MonoString *details)
{ S(path); S(identifier); S(details); emit("%s path=%s identifier=%s percent=%d details=%s", what, V(path), V(identifier), percent, V(details)); F(path); F(identifier); F(details); }
static void BriefcaseUploadProgressChanged(MonoString *p, MonoString *i, int32_t pc, MonoString *d) { progress("BriefcaseUploadProgressChanged", p, i, pc, d); }
static void BriefcaseDownloadProgressChanged(MonoString *p, MonoString *i, int32_t pc, MonoString *d) { progress("BriefcaseDownloadProgressChanged", p, i, pc, d); }
static void BackupUploadProgressChanged(MonoString *p, MonoString *i, int32_t pc, MonoString *d) { progress("BackupUploadProgressChanged", p, i, pc, d); }

static void finished(const char *what, MonoString *path, MonoString *identifier, int64_t size, int32_t done, int32_t reason)
{ S(path); S(identifier); emit("%s path=%s identifier=%s size=%lld didComplete=%d reason=%d", what, V(path), V(identifier), (long long)size, done, reason); F(path); F(identifier); }
static void BriefcaseUploadFinished(MonoString *p, MonoString *i, int64_t s, int32_t d, int32_t r) { finished("BriefcaseUploadFinished", p, i, s, d, r); }
static void BriefcaseDownloadFinished(MonoString *p, MonoString *i, int64_t s, int32_t d, int32_t r) { finished("BriefcaseDownloadFinished", p, i, s, d, r); }
static void BackupUploadFinished(MonoString *p, MonoString *i, int64_t s, int32_t d, int32_t r) { finished("BackupUploadFinished", p, i, s, d, r); }

static void BackupSetScanDetails(MonoString *root, MonoString *last, MonoString *next, MonoString *current, int32_t hashes)
{ S(root); S(last); S(next); S(current); emit("BackupSetScanDetails root=%s lastScan=%s nextScan=%s current=%s hashQueue=%d", V(root), V(last), V(next), V(current), hashes); F(root); F(last); F(next); F(current); }

static void last_operations(const char *what, MonoArray *ops, int32_t count)
{ char *j = join_array(ops); emit("%s operations=%s queue=%d", what, j, count); free(j); }
static void BriefcaseSetLastOperations(MonoArray *o, int32_t c) { last_operations("BriefcaseSetLastOperations", o, c); }
static void BackupSetLastOperations(MonoArray *o, int32_t c) { last_operations("BackupSetLastOperations", o, c); }

static int32_t GetSystemIdleTime(void) { return (int32_t)((time(NULL) - g_last_input) * 1000); }

static void ThreadSetName(MonoString *name)
{
    char *n = utf8(name), short_name[16];
    snprintf(short_name, sizeof short_name, "%s", n ? n : "");
    pthread_setname_np(pthread_self(), short_name);
    if (n) mono_free(n);
}

/* Linux has no SO_NOSIGPIPE: SIGPIPE is ignored for the whole process at start instead. */
static void SocketSetSocketOptionNOSIGPIPE(intptr_t handle) { signal(SIGPIPE, SIG_IGN); }

static void ShowErrorDialog(MonoString *message, uint8_t integrity) { S(message); emit("ShowErrorDialog message=%s runIntegrityCheck=%d", V(message), integrity); F(message); }
static void ShowConflictDialog(void) { emit("ShowConflictDialog"); }
static void ShowNotification(MonoString *message, int32_t icon) { S(message); emit("ShowNotification message=%s icon=%d", V(message), icon); F(message); }

/* Reads the known keys of the conflict dictionary through its indexer. */
static void AddConflict(MonoObject *dict)
{
    static const char *keys[] = {"identifier","conflicttype","clientfilename","clientfileid","clientfiletype","clientsuggestedname",
        "clientfilepath","serverfilename","serverfileid","serverfiletype","serversuggestedname","serverfilepath"};
    char line[8192];
    size_t o = snprintf(line, sizeof line, "AddConflict");
    MonoMethod *contains = dict ? mono_class_get_method_from_name(mono_object_get_class(dict), "ContainsKey", 1) : NULL;
    MonoMethod *get = dict ? mono_class_get_method_from_name(mono_object_get_class(dict), "get_Item", 1) : NULL;
    for (size_t i = 0; get && contains && i < sizeof keys / sizeof *keys && o < sizeof line; i++) {
        void *args[1] = { mstr(keys[i]) };
        MonoObject *has = mono_runtime_invoke(contains, dict, args, NULL);
        if (!*(MonoBoolean *)mono_object_unbox(has)) continue;
        MonoObject *v = mono_runtime_invoke(get, dict, args, NULL);
        char *u = v ? utf8(mono_object_to_string(v, NULL)) : NULL;
        o += snprintf(line + o, sizeof line - o, " %s=%s", keys[i], u ? u : "(null)");
        if (u) mono_free(u);
    }
    emit("%s", line);
}

/* ---------- registration and start ---------- */

/* Registered as cooperative, so they run in the runtime's normal state and may call back into it
   (ToString, boxing); mono_add_internal_call would run them as foreign code. */
MONO_API void mono_add_internal_call_with_flags(const char *name, const void *method, mono_bool cooperative);
#define FAC(n, f) mono_add_internal_call_with_flags("Gardalia.Mac.Facade::" n, (const void *)(f), 1)
#define RSP(n, f) mono_add_internal_call_with_flags("Gardalia.Mac.ResponseHandler::" n, (const void *)(f), 1)

static void register_internal_calls(void)
{
    RSP("ResponseStart", ResponseStart); RSP("ResponseSetArgument", ResponseSetArgument);
    RSP("ResponseSetIntArgument", ResponseSetIntArgument); RSP("ResponseSetLongArgument", ResponseSetLongArgument);
    RSP("ResponseSetPointerArgument", ResponseSetPointerArgument); RSP("ResponseSetStringArrayArgument", ResponseSetStringArrayArgument);
    RSP("ResponseExecute", ResponseExecute); RSP("ResponseExecuteString", ResponseExecuteString);
    RSP("ResponseExecuteInt", ResponseExecuteInt); RSP("ResponseExecuteLong", ResponseExecuteLong);
    RSP("ResponseExecuteUnsignedInt", ResponseExecuteUnsignedInt); RSP("ResponseExecuteUnsignedLong", ResponseExecuteUnsignedLong);
    RSP("ResponseExecuteArray", ResponseExecuteArray); RSP("ResponseExecuteCompleted", ResponseExecuteCompleted);
    RSP("LogNormal", LogNormal); RSP("LogVerbose", LogVerbose); RSP("LogDetail", LogDetail); RSP("LogError", LogError);

    FAC("Sha256Start", Sha256Start); FAC("Sha256Update", Sha256Update);
    FAC("__Sha256GetContext", Sha256GetContext); FAC("__Sha256SetContext", Sha256SetContext);
    FAC("Sha256Abort", Sha256Abort); FAC("Sha256Finish", Sha256Finish);
    FAC("Crc32Start", Crc32Start); FAC("Crc32Update", Crc32Update); FAC("Crc32Finish", Crc32Finish);
    FAC("BackupUploadQueueCountChanged", BackupUploadQueueCountChanged);
    FAC("FileAPIFindFirstFile", FileAPIFindFirstFile); FAC("FileAPIFindNextFile", FileAPIFindNextFile);
    FAC("FileAPIFindFileFilename", FileAPIFindFileFilename); FAC("FileAPIFindFileAlternateFilename", FileAPIFindFileAlternateFilename);
    FAC("FileAPIFindFileAttributes", FileAPIFindFileAttributes); FAC("FileAPIFindFileGetFileSize", FileAPIFindFileGetFileSize);
    FAC("FileAPIFindFileGetCreationFileTime", FileAPIFindFileGetCreationFileTime);
    FAC("FileAPIFindFileGetLastAccessFileTime", FileAPIFindFileGetLastAccessFileTime);
    FAC("FileAPIFindFileGetLastModificationFileTime", FileAPIFindFileGetLastModificationFileTime);
    FAC("FileAPIFindClose", FileAPIFindClose);
    FAC("FileDescriptorDup", FileDescriptorDup); FAC("FileDescriptorClose", FileDescriptorClose);
    FAC("FileSystemChangedNotification", FileSystemChangedNotification);
    FAC("PreSyncStarted", PreSyncStarted); FAC("PreSyncSetTotalItems", PreSyncSetTotalItems);
    FAC("PreSyncItemCompleted", PreSyncItemCompleted); FAC("PreSyncFinished", PreSyncFinished);
    FAC("IntegrityCheckSetProgress", IntegrityCheckSetProgress);
    FAC("BriefcaseDownloadQueueCountChanged", BriefcaseDownloadQueueCountChanged);
    FAC("BriefcaseUploadQueueCountChanged", BriefcaseUploadQueueCountChanged);
    FAC("BriefcaseSetStatusLabel", BriefcaseSetStatusLabel); FAC("BackupSetStatusLabel", BackupSetStatusLabel);
    FAC("GeneralSetStatusLabel", GeneralSetStatusLabel);
    FAC("BriefcaseSetUpload", BriefcaseSetUpload); FAC("BriefcaseSetDownload", BriefcaseSetDownload); FAC("BackupSetUpload", BackupSetUpload);
    FAC("BriefcaseUploadProgressChanged", BriefcaseUploadProgressChanged);
    FAC("BriefcaseDownloadProgressChanged", BriefcaseDownloadProgressChanged);
    FAC("BackupUploadProgressChanged", BackupUploadProgressChanged);
    FAC("BriefcaseUploadFinished", BriefcaseUploadFinished); FAC("BriefcaseDownloadFinished", BriefcaseDownloadFinished);
    FAC("BackupUploadFinished", BackupUploadFinished);
    FAC("BackupSetScanDetails", BackupSetScanDetails);
    FAC("BriefcaseSetLastOperations", BriefcaseSetLastOperations); FAC("BackupSetLastOperations", BackupSetLastOperations);
    FAC("LogVerbose", LogVerbose); FAC("LogDetail", LogDetail); FAC("LogNormal", LogNormal); FAC("LogError", LogError);
    FAC("GetSystemIdleTime", GetSystemIdleTime); FAC("ThreadSetName", ThreadSetName);
    FAC("SettingGet", SettingGet); FAC("SettingSet", SettingSet); FAC("SettingDelete", SettingDelete);
    FAC("ConfigGet", ConfigGet); FAC("ConfigSet", ConfigSet);
    FAC("__SocketSetSocketOptionNOSIGPIPE", SocketSetSocketOptionNOSIGPIPE);
    FAC("__ShowErrorDialog", ShowErrorDialog); FAC("ShowConflictDialog", ShowConflictDialog);
    FAC("__AddConflict", AddConflict); FAC("ShowNotification", ShowNotification);
}


/* ---------- start mode: the program as the Mac application runs it, driven by typed commands ---------- */

static MonoImage *g_image;
static int g_started;

static MonoMethod *find_method(const char *target, int nargs)
{
    /* target is Namespace.Class:Method */
    char full[512], *colon, *dot;
    snprintf(full, sizeof full, "%s", target);
    if (!(colon = strchr(full, ':'))) return NULL;
    *colon = 0;
    dot = strrchr(full, '.');
    if (!dot) return NULL;
    *dot = 0;
    MonoClass *k = mono_class_from_name(g_image, full, dot + 1);
    if (!k) k = mono_class_from_name(mono_get_corlib(), full, dot + 1);
    return k ? mono_class_get_method_from_name(k, colon + 1, nargs) : NULL;
}

/* An object's text: its ToString, or, where that is only its class name, its properties. */
static void describe(MonoObject *o, char *out, size_t n)
{
    char *u = utf8(mono_object_to_string(o, NULL)), full[512];
    MonoClass *k = mono_object_get_class(o);
    snprintf(full, sizeof full, "%s.%s", mono_class_get_namespace(k), mono_class_get_name(k));
    snprintf(out, n, "%s", u ? u : "");
    if (u) mono_free(u);
    if (strcmp(out, full)) return;
    size_t used = 0;
    void *iter = NULL;
    MonoProperty *prop;
    out[0] = 0;
    while ((prop = mono_class_get_properties(k, &iter)) && used < n) {
        MonoMethod *get = mono_property_get_get_method(prop);
        if (!get || mono_signature_get_param_count(mono_method_signature(get))) continue;
        MonoObject *exc = NULL, *v = mono_runtime_invoke(get, o, NULL, &exc);
        char *t = v && !exc ? utf8(mono_object_to_string(v, NULL)) : NULL;
        used += (size_t)snprintf(out + used, n - used, "%s%s=%s", used ? " " : "", mono_property_get_name(prop), t ? t : "(null)");
        if (t) mono_free(t);
    }
}

/* A dictionary result (summary stats, queue rows) is printed one [key, value] entry a line. */
static int print_entries(MonoObject *r)
{
    MonoClass *k = mono_object_get_class(r);
    if (strncmp(mono_class_get_name(k), "Dictionary", 10)) return 0;
    MonoObject *e = mono_runtime_invoke(mono_class_get_method_from_name(k, "GetEnumerator", 0), r, NULL, NULL);
    MonoClass *ek = mono_object_get_class(e);
    MonoMethod *next = mono_class_get_method_from_name(ek, "MoveNext", 0), *current = mono_class_get_method_from_name(ek, "get_Current", 0);
    printf("result:\n");
    while (*(MonoBoolean *)mono_object_unbox(mono_runtime_invoke(next, mono_object_unbox(e), NULL, NULL))) {
        char *u = utf8(mono_object_to_string(mono_runtime_invoke(current, mono_object_unbox(e), NULL, NULL), NULL));
        printf("  %s\n", u ? u : "");
        if (u) mono_free(u);
    }
    return 1;
}

static MonoObject *invoke(MonoMethod *m, void *self, void **args, int print)
{
    MonoObject *exc = NULL;
    MonoObject *r = mono_runtime_invoke(m, self, args, &exc);
    if (exc) {
        /* The message is read from its field: no managed call after a throw. */
        MonoString *message = NULL;
        MonoClassField *f = mono_class_get_field_from_name(mono_get_exception_class(), "_message");
        if (f) mono_field_get_value(exc, f, &message);
        char *u = utf8(message);
        printf("error: %s: %s\n", mono_class_get_name(mono_object_get_class(exc)), u ? u : "");
        if (u) mono_free(u);
        return NULL;
    }
    if (print) {
        MonoType *ret = mono_signature_get_return_type(mono_method_signature(m));
        if (mono_type_get_type(ret) == MONO_TYPE_VOID) printf("ok\n");
        else if (!r) printf("result: (null)\n");
        else if (mono_class_get_rank(mono_object_get_class(r)) == 1) {
            MonoArray *a = (MonoArray *)r;
            printf("result: %u items\n", (unsigned)mono_array_length(a));
            for (uintptr_t i = 0; i < mono_array_length(a); i++) {
                MonoObject *o = mono_array_get(a, MonoObject *, i);
                char text[2048] = "(null)";
                if (o) describe(o, text, sizeof text);
                printf("  %s\n", text);
            }
        } else if (print_entries(r)) {
        } else {
            char text[2048];
            describe(r, text, sizeof text);
            printf("result: %s\n", text);
        }
    }
    return r;
}

static void call_static(const char *target)
{
    MonoMethod *m = find_method(target, -1);
    if (m) invoke(m, NULL, NULL, 0);
}

/* The file system is mounted where the host keeps its drive; the program is told so. */
static void mount_notice(void)
{
    if (!g_started) return;
    char path[4200];
    snprintf(path, sizeof path, "%s/drive", home_dir());
    mkdir(path, 0755);
    MonoMethod *m = find_method("Gardalia.Mac.Facade:DidMount", 1);
    void *args[1] = { mstr(path) };
    if (m) invoke(m, NULL, args, 0);
    emit("DidMount path=%s", path);
}

/* The host's own threads are attached only while they call in, so a collection never waits on one
   that sleeps. */
static void *start_thread(void *unused)
{
    MonoThread *self = mono_thread_attach(mono_get_root_domain());
    call_static("Gardalia.Mac.Facade:MainStartAsync");
    mono_thread_detach(self);
    return NULL;
}

static void *status_thread(void *unused)
{
    for (;;) {
        /* A signal from the runtime ends a sleep early: sleep out the rest. */
        struct timespec rest = { 5, 0 };
        while (nanosleep(&rest, &rest) != 0 && errno == EINTR) ;
        MonoThread *self = mono_thread_attach(mono_get_root_domain());
        call_static("Gardalia.Mac.Facade:StatusMonitorUpdate");
        mono_thread_detach(self);
    }
    return NULL;
}

/* Splits a line into words; "double quotes" keep spaces. */
static int split(char *line, char **words, int max)
{
    int n = 0;
    char *p = line;
    while (*p && n < max) {
        while (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r') p++;
        if (!*p) break;
        if (*p == '"') {
            words[n++] = ++p;
            while (*p && *p != '"') p++;
        } else {
            words[n++] = p;
            while (*p && *p != ' ' && *p != '\t' && *p != '\n' && *p != '\r') p++;
        }
        if (*p) *p++ = 0;
    }
    return n;
}

/* Builds an argument from text for a parameter of type t; byref parameters get storage of their own. */
static void *make_arg(MonoType *t, const char *text, int64_t *store)
{
    int byref = mono_type_is_byref(t);
    switch (mono_type_get_type(t)) {
    case MONO_TYPE_STRING:
        if (byref) { *(MonoString **)store = NULL; return store; }
        return mstr(text);
    case MONO_TYPE_SZARRAY: {
        int count = 0;
        const char *p;
        for (p = text; *p; p++) if (*p == ',') count++;
        MonoArray *a = mono_array_new(mono_domain_get(), mono_get_string_class(), *text ? count + 1 : 0);
        char copy[4096], *save = NULL, *tok;
        snprintf(copy, sizeof copy, "%s", text);
        int i = 0;
        for (tok = strtok_r(copy, ",", &save); tok; tok = strtok_r(NULL, ",", &save))
            mono_array_setref(a, i++, mstr(tok));
        return a;
    }
    case MONO_TYPE_BOOLEAN: *(MonoBoolean *)store = (!strcmp(text, "1") || !strcasecmp(text, "true")); return store;
    case MONO_TYPE_I2: *(int16_t *)store = (int16_t)atoi(text); return store;
    case MONO_TYPE_U2: *(uint16_t *)store = (uint16_t)atoi(text); return store;
    case MONO_TYPE_I4: case MONO_TYPE_VALUETYPE: *(int32_t *)store = (int32_t)strtol(text, NULL, 0); return store;
    case MONO_TYPE_U4: *(uint32_t *)store = (uint32_t)strtoul(text, NULL, 0); return store;
    case MONO_TYPE_I8: *(int64_t *)store = strtoll(text, NULL, 0); return store;
    case MONO_TYPE_U8: *(uint64_t *)store = strtoull(text, NULL, 0); return store;
    case MONO_TYPE_R8: *(double *)store = atof(text); return store;
    case MONO_TYPE_I: case MONO_TYPE_U: *(intptr_t *)store = (intptr_t)strtoll(text, NULL, 0); return store;
    default: return NULL;
    }
}

/* Calls a method with words as its arguments, converted to its parameter types; out values are printed. */
static void call_with(MonoMethod *m, void *self, char **words, int n)
{
    MonoMethodSignature *sig = mono_method_signature(m);
    int count = (int)mono_signature_get_param_count(sig);
    void *args[16];
    int64_t store[16];
    MonoType *types[16];
    void *iter = NULL;
    MonoType *t;
    int i = 0, w = 0;
    while ((t = mono_signature_get_params(sig, &iter)) && i < 16) {
        types[i] = t;
        args[i] = make_arg(t, (!mono_type_is_byref(t) && w < n) ? words[w++] : "0", &store[i]);
        i++;
    }
    invoke(m, self, count ? args : NULL, 1);
    for (i = 0; i < count; i++)
        if (mono_type_is_byref(types[i])) {
            if (mono_type_get_type(types[i]) == MONO_TYPE_STRING) {
                char *u = utf8(*(MonoString **)&store[i]);
                printf("  out %d: %s\n", i, u ? u : "(null)");
                if (u) mono_free(u);
            } else printf("  out %d: %lld\n", i, (long long)(mono_type_get_type(types[i]) == MONO_TYPE_I2 ? *(int16_t *)&store[i] : mono_type_get_type(types[i]) == MONO_TYPE_I4 ? *(int32_t *)&store[i] : store[i]));
        }
}

/* The actions of the Mac GUI that call one static entry point, the words typed after the name being its arguments. */
static const char *g_actions[][2] = {
    {"verify", "Gardalia.Mac.Facade:StartupConnectWithUsernameAndPassword"},
    {"verify-only", "Gardalia.Mac.Facade:VerifyUserAndPassword"},
    {"needs-ident", "Gardalia.Mac.Facade:StartupIsNewClientIdentRequired"},
    {"needs-integrity", "Gardalia.Mac.Facade:StartupShouldRunIntegrityCheck"},
    {"show-options", "Gardalia.Mac.Facade:StartupShouldShowWelcomeOptions"},
    {"cache-location", "LanveVan.Startup:SetCacheLocation"},
    {"cache-settings", "LanveVan.Startup:SetCacheSettings"},
    {"run-presync", "Gardalia.Mac.Facade:StartupShouldRunPresync"},
    {"presync", "LanveVan.Startup:welcome_OnStartPreSync"},
    {"finish", "Gardalia.Mac.Facade:StartupDidFinish"},
    {"start-session", "LanveVan.Startup:StartUserSession"},
    {"ls", "Gardalia.Mac.Facade:MacFUSEGetContentsOfDirectory"},
    {"stat", "Gardalia.Mac.Facade:MacFUSEGetFileAttributes"},
    {"sync-status", "Gardalia.Mac.Facade:MacFUSEGetFileSyncStatus"},
    {"create", "Gardalia.Mac.Facade:MacFUSECreateItemAtPath"},
    {"open", "Gardalia.Mac.Facade:MacFUSEOpenFileAtPath"},
    {"close", "Gardalia.Mac.Facade:MacFUSECloseFile"},
    {"set-times", "Gardalia.Mac.Facade:MacFUSESetAttributesOfItemAtPath"},
    {"move", "Gardalia.Mac.Facade:MacFUSEMoveItemAtPath"},
    {"delete", "Gardalia.Mac.Facade:MacFUSERemoveItemAtPath"},
    {"write-online", "Gardalia.Mac.Facade:MacFUSEWriteOnlineFile"},
    {"mounted", "Gardalia.Mac.Facade:DidMount"},
    {"unmounted", "Gardalia.Mac.Facade:DidUnmount"},
    {"summary", "Gardalia.Mac.Facade:GetSummaryStats"},
    {"upload-item", "Gardalia.Mac.Facade:BriefcaseUploadQueueItemAt"},
    {"download-item", "Gardalia.Mac.Facade:BriefcaseDownloadQueueItemAt"},
    {"backup-item", "Gardalia.Mac.Facade:BackupUploadQueueItemAt"},
    {"lan-item", "Gardalia.Mac.Facade:LanTransferQueueItemAt"},
    {"maintenance", "Gardalia.Mac.Facade:StartupMaintenanceMode"},
    {"invalidate-setting", "Gardalia.Mac.Facade:SettingsInvalidateCache"},
    {"clear-settings", "Gardalia.Mac.Facade:SettingsClearCache"},
    {"rebuild-changes", "Gardalia.Mac.Facade:RebuildChangeStack"},
    {"welcome-upgrade-url", "Gardalia.Mac.Facade:StartupVerifyAccountUpgradeUrl"},
    {"welcome-portal-url", "Gardalia.Mac.Facade:StartupWelcomeWebPortalUrl"},
    {"settings-url", "Gardalia.Mac.Facade:StartupSettingsUrl"},
    {"maintenance-url", "Gardalia.Mac.Facade:StartupMaintenanceDetailsUrl"},
    {"migrator-event", "LanveVan.Startup:HandleMigratorEvent"},
    {NULL, NULL}
};

/* The other actions, each the line it stands for: %1, %2 ... are the words typed after the name, %* all of them. */
static const char *g_lines[][2] = {
    {"connect", "command eConnectCommand username=s:%1 Password=s:%2"},
    {"ident", "command eGetClientIdent MachineName=s:%1"},
    {"idents", "command-array eGetClientIdentList"},
    {"take-over", "command eGetClientIdentWithRemove identifier=i:%1 MachineName=s:%2"},
    {"team-folders", "command eGetTeamFolderCount"},
    {"lock", "command eMacFUSE_Lock"},
    {"unlock", "command eMacFUSE_Unlock"},
    {"open-file", "command eDoOpenFileOperation filename=s:%1 options=i:%2 alwaysuseselection=i:%3"},
    {"abort", "command eAbortTransfer identifier=s:%1"},
    {"make-online", "command eMakeFilesOnline identifier=i:%1 filelist=a:%2"},
    {"make-local", "command eMakeFilesLocal identifier=i:%1 filelist=a:%2"},
    {"queue-upload", "command eQueueForUpload filelist=a:%1 destination=s:%2 identifier=i:%3"},
    {"uploadable", "command eIsFileUploadable filename=s:%1"},
    {"pause-uploads", "command ePauseResumeUploads"},
    {"pause-downloads", "command ePauseResumeDownloads"},
    {"pause-backups", "command ePauseResumeBackups"},
    {"uploads-paused", "command eIsUploadsPaused"},
    {"downloads-paused", "command eIsDownloadsPaused"},
    {"backups-paused", "command eIsBackupsPaused"},
    {"update-bandwidth", "command eUpdateBandwidth"},
    {"reload-priority", "command eReloadPriority"},
    {"update-services", "command eUpdateRunningServices"},
    {"encryption-changed", "command eEncryptBriefcaseChanged"},
    {"crypto-remaining", "command-object eGetCryptoRemaining needsencrypting=i:%1"},
    {"share", "command eShareFiles filelist=a:%1 addresslist=a:%2 sharetype=i:%3 store=i:%4 message=s:%5"},
    {"stop-sharing", "command eStopSharingFiles filelist=a:%1"},
    {"share-info", "command eUpdateShareInfo filelist=a:%1"},
    {"team-share-info", "command eUpdateBusinessShareInfo filelist=a:%1"},
    {"team-share", "command eCreateBusinessShare filelist=a:%1 sharename=s:%2 sharetype=i:%3 firstnames=a:%4 lastnames=a:%5 emails=a:%6"},
    {"address-book", "command-array eGetShareAddressBook"},
    {"address-book-async", "command-array eBeginGetShareAddressBook"},
    {"share-url", "command-string eGetShareURLFormat"},
    {"comment", "command eAddFileComment filename=s:%1 comment=s:%2"},
    {"remove-comment", "command eRemoveFileComment filename=s:%1 commentId=i:%2"},
    {"comments", "command-object eRetrieveFileComments filename=s:%1"},
    {"update-lan", "command eUpdateP2PState"},
    {"lan-peer", "command eP2PChangePeerEnabledState clientIndent=s:%1 excluded=i:%2"},
    {"resolve", "on LanveVan.Startup:get_UserSession.UIHandler ResolveConflict %1 %2"},
    {"problem-report", "command eSendProblemReport message=s:%1"},
    {"upgrade-url", "command-string eGetUpdateAccountURL"},
    {"help-url", "command-string eGetOptionsHelpURL helpTabID=s:%1"},
    {"security-url", "command-string eGetSecurityExplanationURL"},
    {"portal-url", "command-string eGetOpenWebPortalURL"},
    {"exclusions-url", "command-string eGetBUExclusionPagelURL"},
    {"folder-icon", "command-string eGetFolderIcon path=s:%1"},
    {"hash-size", "command eSHA256UpdateSize position=ul:%1 length=ul:%2 hashid=i:%3"},
    {"hash-finished", "command eSHA256HashFinished hashid=i:%1"},
    {"restore", "on LanveVan.Startup:get_RestoreManager %*"},
    {"restore-login", "restore CheckCredentials %1 %2"},
    {"computers", "restore GetComputerList"},
    {"listing", "restore GetBackupComputerDirectoryListing %1"},
    {"show-deleted", "restore SetShowDeleted %1"},
    {"versions", "restore GetFileVersions %1 %2 %3"},
    {"restore-file", "bg restore StartRestoreItem %1 %2 %3 %4 %5 %6 %7"},
    {"restore-folder", "bg restore StartRestoreFolder %1 %2 %3 %4 %5 %6"},
    {"conflict-answer", "restore HandleFileConflict %1"},
    {"error-answer", "restore HandleFileError %1"},
    {"cancel-restore", "restore HandleRestoreCancel %1"},
    {"report-count", "restore GetRestoreReportCount"},
    {"report-item", "restore GetRestoreReportItemAtIndex %1"},
    {"report-stats", "restore GetRestoreReportStatistics"},
    {"stop", "command eStopUserSession"},
    {NULL, NULL}
};

static void help(void)
{
    printf("commands:\n");
    for (int i = 0; g_actions[i][0]; i++) printf("  %-20s %s\n", g_actions[i][0], g_actions[i][1]);
    for (int i = 0; g_lines[i][0]; i++) printf("  %-20s %s\n", g_lines[i][0], g_lines[i][1]);
    printf("  read PATH FD SIZE OFFSET     Facade.MacFUSEReadFileAtPath, prints the bytes as text\n");
    printf("  write PATH FD OFFSET TEXT    Facade.MacFUSEWriteFile with the text's bytes\n");
    printf("  command TYPE [key=s:text|i:N|u:N|ul:N|a:x,y ...]  the command dispatcher; command-string, command-array, command-object for the other results\n");
    printf("  on Ns.Class:get_Property[.Property] METHOD ARGS...  a method of the object a static property leads to\n");
    printf("  call Namespace.Class:Method ARGS...  any other static entry point\n");
    printf("  bg LINE                      runs the line on a thread of its own, so that other lines can answer it\n");
    printf("  help, quit\n");
}

static void dispatch_command(char **words, int n, const char *execute)
{
    MonoClass *types = mono_class_from_name(g_image, "Gardalia.Mac", "CommandType");
    MonoClassField *f = types ? mono_class_get_field_from_name(types, words[0]) : NULL;
    if (!f) { printf("error: no CommandType %s\n", words[0]); return; }
    int32_t value;
    mono_field_static_get_value(mono_class_vtable(mono_domain_get(), types), f, &value);
    void *a1[1] = { &value };
    invoke(find_method("Gardalia.Mac.CommandHandler:CommandStart", 1), NULL, a1, 0);
    for (int i = 1; i < n; i++) {
        char *eq = strchr(words[i], '='), *colon;
        if (!eq || !(colon = strchr(eq, ':'))) continue;
        *eq = 0; *colon = 0;
        const char *kind = eq + 1, *text = colon + 1, *setter;
        int64_t store = 0;
        void *a2[2] = { mstr(words[i]), NULL };
        if (!strcmp(kind, "i")) { setter = "CommandSetIntArgument"; *(int32_t *)&store = atoi(text); a2[1] = &store; }
        else if (!strcmp(kind, "u")) { setter = "CommandSetUnsignedIntArgument"; *(uint32_t *)&store = (uint32_t)strtoul(text, NULL, 0); a2[1] = &store; }
        else if (!strcmp(kind, "ul")) { setter = "CommandSetUnsignedLongArgument"; store = (int64_t)strtoull(text, NULL, 0); a2[1] = &store; }
        else if (!strcmp(kind, "a")) { MonoType *t = mono_class_get_type(mono_array_class_get(mono_get_string_class(), 1)); setter = "CommandSetStringArrayArgument"; a2[1] = make_arg(t, text, &store); }
        else { setter = "CommandSetArgument"; a2[1] = mstr(text); }
        char target[128];
        snprintf(target, sizeof target, "Gardalia.Mac.CommandHandler:%s", setter);
        invoke(find_method(target, 2), NULL, a2, 0);
    }
    char target[128];
    snprintf(target, sizeof target, "Gardalia.Mac.CommandHandler:%s", execute);
    invoke(find_method(target, 0), NULL, NULL, 1);
}

static void run_words(char **words, int n);

/* Ns.Class:get_Property then .Property ...: the object the chain of getters leads to. */
static MonoObject *object_at(const char *chain)
{
    char copy[512], *colon, *rest;
    snprintf(copy, sizeof copy, "%s", chain);
    if (!(colon = strchr(copy, ':'))) return NULL;
    if ((rest = strchr(colon, '.'))) *rest++ = 0;
    MonoMethod *get = find_method(copy, 0);
    MonoObject *o = get ? invoke(get, NULL, NULL, 0) : NULL;
    for (char *save = NULL, *p = rest ? strtok_r(rest, ".", &save) : NULL; o && p; p = strtok_r(NULL, ".", &save)) {
        MonoProperty *prop = mono_class_get_property_from_name(mono_object_get_class(o), p);
        o = prop ? invoke(mono_property_get_get_method(prop), o, NULL, 0) : NULL;
    }
    return o;
}

static void *background(void *p)
{
    char **words = p;
    int n = 0;
    while (words[n]) n++;
    MonoThread *self = mono_thread_attach(mono_get_root_domain());
    run_words(words, n);
    mono_thread_detach(self);
    printf("done: %s\n", words[0]);
    fflush(stdout);
    for (int i = 0; i < n; i++) free(words[i]);
    free(words);
    return NULL;
}

static void run_line(char *line)
{
    char *words[32];
    int n = split(line, words, 32);
    if (n) run_words(words, n);
}

static void run_words(char **words, int n)
{
    if (!strcmp(words[0], "help")) { help(); return; }
    if (!strcmp(words[0], "bg") && n > 1) {
        char **copy = calloc((size_t)n, sizeof *copy);
        for (int i = 1; i < n; i++) copy[i - 1] = strdup(words[i]);
        pthread_t t;
        pthread_create(&t, NULL, background, copy);
        pthread_detach(t);
        return;
    }
    for (int i = 0; g_lines[i][0]; i++) {
        if (strcmp(words[0], g_lines[i][0])) continue;
        char text[1024], *parts[32], *out[32], buffer[8192];
        snprintf(text, sizeof text, "%s", g_lines[i][1]);
        int count = split(text, parts, 32), m = 0;
        size_t used = 0;
        for (int k = 0; k < count && m < 32; k++) {
            if (!strcmp(parts[k], "%*")) { for (int w = 1; w < n && m < 32; w++) out[m++] = words[w]; continue; }
            char *pct = strchr(parts[k], '%');
            int index = pct ? atoi(pct + 1) : 0;
            if (!pct) { out[m++] = parts[k]; continue; }
            if (index >= n) { printf("error: %s takes more words: %s\n", words[0], g_lines[i][1]); return; }
            out[m++] = buffer + used;
            used += (size_t)snprintf(buffer + used, sizeof buffer - used, "%.*s%s", (int)(pct - parts[k]), parts[k], words[index]) + 1;
        }
        run_words(out, m);
        return;
    }
    if (!strncmp(words[0], "command", 7) && n > 1) {
        const char *execute = !strcmp(words[0], "command-string") ? "CommandExecuteString" : !strcmp(words[0], "command-array") ? "CommandExecuteArray" : !strcmp(words[0], "command-object") ? "CommandExecuteObject" : "CommandExecute";
        dispatch_command(words + 1, n - 1, execute);
        return;
    }
    if (!strcmp(words[0], "read") && n == 5) {
        int size = atoi(words[3]);
        char *buffer = calloc((size_t)size + 1, 1);
        int32_t fd = atoi(words[2]);
        uint64_t length = (uint64_t)size, offset = strtoull(words[4], NULL, 0);
        intptr_t ptr = (intptr_t)buffer;
        void *args[5] = { mstr(words[1]), &fd, &ptr, &length, &offset };
        MonoObject *r = invoke(find_method("Gardalia.Mac.Facade:MacFUSEReadFileAtPath", 5), NULL, args, 1);
        if (r && *(int32_t *)mono_object_unbox(r) > 0) printf("data: %.*s\n", *(int32_t *)mono_object_unbox(r), buffer);
        free(buffer);
        return;
    }
    if (!strcmp(words[0], "write") && n == 5) {
        int32_t fd = atoi(words[2]);
        uint64_t length = strlen(words[4]), offset = strtoull(words[3], NULL, 0);
        intptr_t ptr = (intptr_t)words[4];
        void *args[5] = { mstr(words[1]), &fd, &ptr, &length, &offset };
        invoke(find_method("Gardalia.Mac.Facade:MacFUSEWriteFile", 5), NULL, args, 1);
        return;
    }
    if (!strcmp(words[0], "on") && n > 2) {
        MonoObject *o = object_at(words[1]);
        MonoMethod *m = o ? mono_class_get_method_from_name(mono_object_get_class(o), words[2], n - 3) : NULL;
        if (!m) { printf("error: no %s with %d arguments on %s\n", words[2], n - 3, words[1]); return; }
        call_with(m, o, words + 3, n - 3);
        return;
    }
    const char *target = !strcmp(words[0], "call") && n > 1 ? words[1] : NULL;
    int first = target ? 2 : 1;
    for (int i = 0; !target && g_actions[i][0]; i++) if (!strcmp(words[0], g_actions[i][0])) target = g_actions[i][1];
    if (!target) { printf("error: unknown command %s (help lists them)\n", words[0]); return; }
    MonoMethod *m = NULL;
    MonoMethodSignature *sig;
    /* The overload whose non-out parameters match the words given. */
    for (int count = 0; count < 12 && !m; count++) {
        MonoMethod *c = find_method(target, count);
        if (!c) continue;
        sig = mono_method_signature(c);
        void *iter = NULL;
        MonoType *t;
        int inputs = 0;
        while ((t = mono_signature_get_params(sig, &iter))) if (!mono_type_is_byref(t)) inputs++;
        if (inputs == n - first) m = c;
    }
    if (!m) { printf("error: no %s taking %d arguments\n", target, n - first); return; }
    call_with(m, NULL, words + first, n - first);
}

/* --start FILE.exe [RunIntegrityCheck]: Main with one argument, the start off the main thread,
   the status timer, then one typed command a line from stdin, printing each result. */
static int start(MonoAssembly *assembly, const char *path, const char *mode)
{
    g_image = mono_assembly_get_image(assembly);
    g_started = 1;
    /* Run as a program's Main (argv[0] is the program), so the program is the entry assembly, whose
       version UserSession reads. */
    char *argv[2] = { (char *)path, (char *)(mode ? mode : "Normal") };
    MonoObject *exc = NULL;
    mono_runtime_run_main(find_method("LanveVan.Startup:Main", 1), 2, argv, &exc);
    if (exc) printf("error: %s in Startup.Main\n", mono_class_get_name(mono_object_get_class(exc)));
    pthread_t t1, t2;
    pthread_create(&t1, NULL, start_thread, NULL);
    pthread_create(&t2, NULL, status_thread, NULL);
    /* Commands are read once the start has shown the welcome screen or started the session. */
    pthread_join(t1, NULL);
    char line[8192];
    while (fgets(line, sizeof line, stdin)) {
        if (!strncmp(line, "quit", 4)) break;
        run_line(line);
        fflush(stdout);
    }
    call_static("LanveVan.Startup:Stop");
    return 0;
}

static int usage(void)
{
    fprintf(stderr, "usage: gardalia-host [--home DIR] [--config FILE] --exec FILE.exe [ARGS...]\n"
                    "       gardalia-host [--home DIR] [--config FILE] --start Gardalia.exe [RunIntegrityCheck]\n");
    return 2;
}

int main(int argc, char **argv)
{
    int i = 1;
    const char *exec = NULL;
    int startmode = 0;
    for (; i < argc; i++) {
        if (!strcmp(argv[i], "--home") && i + 1 < argc) snprintf(g_home, sizeof g_home, "%s", argv[++i]);
        else if (!strcmp(argv[i], "--config") && i + 1 < argc) snprintf(g_config, sizeof g_config, "%s", argv[++i]);
        else if (!strcmp(argv[i], "--exec") && i + 1 < argc) { exec = argv[++i]; i++; break; }
        else if (!strcmp(argv[i], "--start") && i + 1 < argc) { exec = argv[++i]; startmode = 1; i++; break; }
        else return usage();
    }
    if (!exec) return usage();
    char *resolved = realpath(exec, NULL), dirbuf[4096];
    if (!resolved) { fprintf(stderr, "gardalia-host: %s: %s\n", exec, strerror(errno)); return 2; }
    snprintf(dirbuf, sizeof dirbuf, "%s", resolved);
    snprintf(g_exec_dir, sizeof g_exec_dir, "%s", dirname(dirbuf));
    g_last_input = time(NULL);
    signal(SIGPIPE, SIG_IGN);

    /* The host's own threads wait and call in without the runtime's safe-region transitions, so
       threads are suspended preemptively: a collection never waits on one of them. */
    setenv("MONO_THREADS_SUSPEND", "preemptive", 0);
    /* The Mac application's own log folder, whose files a problem report sends along. */
    char logs[4200];
    snprintf(logs, sizeof logs, "%s/Library/Logs/Gardalia", getenv("HOME") ? getenv("HOME") : "/tmp");
    make_dirs(logs);
    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(resolved);
    char cfg[4200];
    snprintf(cfg, sizeof cfg, "%s.config", resolved);
    mono_domain_set_config(domain, g_exec_dir, cfg);
    register_internal_calls();
    MonoAssembly *assembly = mono_domain_assembly_open(domain, resolved);
    if (!assembly) { fprintf(stderr, "gardalia-host: cannot load %s\n", resolved); return 2; }
    if (startmode) {
        int rc = start(assembly, resolved, i < argc ? argv[i] : NULL);
        fflush(stdout);
        _exit(rc);
    }
    char **margv = calloc((size_t)(argc - i + 2), sizeof *margv);
    margv[0] = resolved;
    for (int k = i; k < argc; k++) margv[k - i + 1] = argv[k];
    mono_jit_exec(domain, assembly, argc - i + 1, margv);
    int rc = mono_environment_exitcode_get();
    mono_jit_cleanup(domain);
    return rc;
}
