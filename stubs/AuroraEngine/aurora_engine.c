/* Stand-in for the native calculation engine; see aurora_engine.h for what it does. */
#include "aurora_engine.h"

#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MAX_USERS 64
#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)

typedef struct User {
    int registered, running, cancel, paused, error_pending, continued, validate;
    AuroraCallback cb;
    char *job, *name;
    pthread_t thread;
} User;

static User users[MAX_USERS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

/* ---- strings ---- */

static char *utf16_to_utf8(const wchar16 *s)
{
    size_t n = 0, o = 0;
    while (s && s[n]) n++;
    char *r = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = 0xC0 | (c >> 6); r[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[o++] = 0xE0 | (c >> 12); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
        else { r[o++] = 0xF0 | (c >> 18); r[o++] = 0x80 | ((c >> 12) & 0x3F); r[o++] = 0x80 | ((c >> 6) & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    }
    r[o] = 0;
    return r;
}

static wchar16 *utf8_to_utf16(const char *s, size_t *length)
{
    size_t n = strlen(s), o = 0;
    wchar16 *r = malloc((n + 1) * sizeof(wchar16));
    for (size_t i = 0; i < n;) {
        unsigned char b = s[i];
        uint32_t c;
        if (b < 0x80) { c = b; i += 1; }
        else if (b < 0xE0) { c = ((b & 0x1F) << 6) | (s[i + 1] & 0x3F); i += 2; }
        else if (b < 0xF0) { c = ((b & 0x0F) << 12) | ((s[i + 1] & 0x3F) << 6) | (s[i + 2] & 0x3F); i += 3; }
        else { c = ((b & 0x07) << 18) | ((s[i + 1] & 0x3F) << 12) | ((s[i + 2] & 0x3F) << 6) | (s[i + 3] & 0x3F); i += 4; }
        if (c >= 0x10000) { c -= 0x10000; r[o++] = 0xD800 + (c >> 10); r[o++] = 0xDC00 + (c & 0x3FF); }
        else r[o++] = (wchar16)c;
    }
    r[o] = 0;
    if (length) *length = o;
    return r;
}

static wchar16 *make_bstr(const char *utf8)
{
    size_t n;
    wchar16 *text = utf8_to_utf16(utf8, &n);
    uint32_t *block = malloc(4 + (n + 1) * sizeof(wchar16));
    block[0] = (uint32_t)(n * sizeof(wchar16));
    memcpy(block + 1, text, (n + 1) * sizeof(wchar16));
    free(text);
    return (wchar16 *)(block + 1);
}

static void free_bstr(wchar16 *bstr)
{
    if (bstr) free((uint32_t *)bstr - 1);
}

/* A growing text buffer. */
typedef struct Text { char *data; size_t length, size; } Text;

static void text_add(Text *t, const char *s, size_t n)
{
    if (t->length + n + 1 > t->size) {
        t->size = (t->length + n + 1) * 2;
        t->data = realloc(t->data, t->size);
    }
    memcpy(t->data + t->length, s, n);
    t->length += n;
    t->data[t->length] = 0;
}

static void text_addf(Text *t, const char *format, ...)
{
    char buffer[1024];
    va_list args;
    va_start(args, format);
    int n = vsnprintf(buffer, sizeof buffer, format, args);
    va_end(args);
    text_add(t, buffer, n < (int)sizeof buffer ? (size_t)n : sizeof buffer - 1);
}

static void text_add_escaped(Text *t, const char *s, size_t n)
{
    for (size_t i = 0; i < n; i++) {
        switch (s[i]) {
        case '<': text_add(t, "&lt;", 4); break;
        case '>': text_add(t, "&gt;", 4); break;
        case '&': text_add(t, "&amp;", 5); break;
        case '"': text_add(t, "&quot;", 6); break;
        default: text_add(t, s + i, 1);
        }
    }
}

/* ---- the job ---- */

static void log_com(User *u, int level, const char *text)
{
    wchar16 *w = utf8_to_utf16(text, NULL);
    u->cb.log_com(level, w);
    free(w);
}

static int cancelled(User *u)
{
    pthread_mutex_lock(&lock);
    int c = u->cancel;
    pthread_mutex_unlock(&lock);
    return c;
}

/* Blocks while the job is paused; returns 1 when it was cancelled. */
static int hold_while_paused(User *u)
{
    int reported = 0;
    pthread_mutex_lock(&lock);
    while (u->paused && !u->cancel) {
        if (!reported) {
            reported = 1;
            pthread_mutex_unlock(&lock);
            log_com(u, 1, "Paused");
            pthread_mutex_lock(&lock);
            continue;
        }
        pthread_cond_wait(&changed, &lock);
    }
    int c = u->cancel;
    pthread_mutex_unlock(&lock);
    if (reported && !c) log_com(u, 1, "Resumed");
    return c;
}

static int known_command(const char *cmd, const char *arg)
{
    if (!strcmp(cmd, "LOG") || !strcmp(cmd, "LINE") || !strcmp(cmd, "ARG") || !strcmp(cmd, "WAIT"))
        return *arg >= '0' && *arg <= '9';
    return !strcmp(cmd, "PRINT") || !strcmp(cmd, "VAR") || !strcmp(cmd, "ERROR")
        || (!strcmp(cmd, "TABLE") && *arg);
}

static void raise_error(User *u, const char *message)
{
    pthread_mutex_lock(&lock);
    u->error_pending = 1;
    pthread_mutex_unlock(&lock);
    wchar16 *w = utf8_to_utf16(message, NULL);
    u->cb.error(w);
    free(w);
    pthread_mutex_lock(&lock);
    while (u->error_pending && u->registered) pthread_cond_wait(&changed, &lock);
    pthread_mutex_unlock(&lock);
}

static void run_line(User *u, char *line, Text *tables)
{
    char *cmd = line, *arg = line;
    while (*arg && *arg != ' ') arg++;
    if (*arg) *arg++ = 0;
    char message[1200];

    if (!known_command(cmd, arg)) {
        snprintf(message, sizeof message, "Unknown or incomplete command: %s", cmd);
        raise_error(u, message);
        return;
    }
    if (u->validate)
        return;

    if (!strcmp(cmd, "LOG")) {
        char *text = arg;
        int level = (int)strtol(arg, &text, 10);
        log_com(u, level, *text == ' ' ? text + 1 : text);
    } else if (!strcmp(cmd, "PRINT")) {
        size_t n;
        wchar16 *w = utf8_to_utf16(arg, &n);
        u->cb.print((int)n, w);
        free(w);
    } else if (!strcmp(cmd, "LINE")) {
        u->cb.new_line(atoi(arg));
    } else if (!strcmp(cmd, "ARG")) {
        int index = atoi(arg);
        wchar16 *value = u->cb.get_argument(index);
        char *text = utf16_to_utf8(value);
        free_bstr(value);
        snprintf(message, sizeof message, "ARG %d = %s", index, text);
        free(text);
        log_com(u, 1, message);
    } else if (!strcmp(cmd, "VAR")) {
        char *content = u->cb.execute_vars(arg);
        snprintf(message, sizeof message, "VAR %s = %s", arg, content ? content : "");
        free(content);
        log_com(u, 1, message);
    } else if (!strcmp(cmd, "WAIT")) {
        for (int left = atoi(arg); left > 0 && !cancelled(u); left -= 20) {
            if (hold_while_paused(u)) break;
            usleep(20000);
        }
    } else if (!strcmp(cmd, "ERROR")) {
        raise_error(u, arg);
    } else {
        char *rest;
        char *name = strtok_r(arg, " ", &rest);
        text_add(tables, "<TABLE NAME=\"", 13);
        text_add_escaped(tables, name, strlen(name));
        text_add(tables, "\">", 2);
        for (char *v = strtok_r(NULL, " ", &rest); v; v = strtok_r(NULL, " ", &rest))
            text_addf(tables, "<V>%.15g</V>", atof(v));
        text_add(tables, "</TABLE>", 8);
    }
}

static void stage(User *u, uint32_t code)
{
    u->cb.notify_progress(code, 0, 0xFFFFFFFFu);
}

static void *run_job(void *argument)
{
    User *u = argument;
    Text tables = {0};
    char *job = u->job;
    int total = 0, position = 0;
    for (char *p = job; *p; p++) total += *p == '\n';
    total += 1;

    u->cb.start_progress();
    for (char *line = job; line && !cancelled(u) && !hold_while_paused(u); position++) {
        char *next = strchr(line, '\n');
        if (next) *next++ = 0;
        size_t n = strlen(line);
        while (n && (line[n - 1] == '\r' || line[n - 1] == ' ')) line[--n] = 0;
        while (*line == ' ' || *line == '\t') line++;
        if (*line) {
            u->cb.log_line(1, line, 0, u->name);
            if (*line != '#') run_line(u, line, &tables);
        }
        u->cb.notify_progress(position + 1, position, total);
        line = next;
    }
    u->cb.end_progress();

    if (tables.length && !cancelled(u)) {
        Text xml = {0};
        text_add(&xml, "<JOB NAME=\"", 11);
        text_add_escaped(&xml, u->name, strlen(u->name));
        text_add(&xml, "\">", 2);
        text_add(&xml, tables.data, tables.length);
        text_add(&xml, "</JOB>", 6);
        stage(u, 1);
        stage(u, 2);
        stage(u, 3);
        pthread_mutex_lock(&lock);
        u->continued = 0;
        pthread_mutex_unlock(&lock);
        u->cb.xml_output(xml.data);
        pthread_mutex_lock(&lock);
        while (!u->continued && !u->cancel) pthread_cond_wait(&changed, &lock);
        pthread_mutex_unlock(&lock);
        stage(u, 4);
        free(xml.data);
    }
    free(tables.data);

    int status = cancelled(u) ? 0 : 1;
    pthread_mutex_lock(&lock);
    u->running = 0;
    pthread_mutex_unlock(&lock);
    u->cb.end_execution(status);
    return NULL;
}

static User *user_of(uint32_t id)
{
    return id >= 1 && id <= MAX_USERS && users[id - 1].registered ? &users[id - 1] : NULL;
}

static void start_job(uint32_t id, const wchar16 *job, const wchar16 *name, int validate)
{
    User *u = user_of(id);
    if (!u) return;
    free(u->job);
    free(u->name);
    u->job = utf16_to_utf8(job);
    u->name = utf16_to_utf8(name);
    u->validate = validate;
    u->cancel = u->paused = u->error_pending = 0;
    u->running = 1;
    pthread_create(&u->thread, NULL, run_job, u);
    pthread_detach(u->thread);
}

/* Sets one flag of a running job and wakes it. */
#define SET_FLAG(id, field, value) do { \
        pthread_mutex_lock(&lock); \
        User *u_ = user_of(id); \
        if (u_) u_->field = (value); \
        pthread_cond_broadcast(&changed); \
        pthread_mutex_unlock(&lock); \
    } while (0)

/* ---- Aurora.Adapter.dll ---- */

uint32_t RegisterUser3(const AuroraCallback *callback)
{
    pthread_mutex_lock(&lock);
    uint32_t id = 0;
    for (int i = 0; i < MAX_USERS && !id; i++) {
        if (!users[i].registered && !users[i].running) {
            users[i].registered = 1;
            users[i].cb = *callback;
            id = (uint32_t)i + 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return id;
}

void UnregisterUser(uint32_t id)
{
    pthread_mutex_lock(&lock);
    User *u = user_of(id);
    if (u) { u->registered = 0; u->cancel = 1; }
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
}

void ExecuteJobWithName(uint32_t id, const wchar16 *job, const wchar16 *name) { start_job(id, job, name, 0); }
void ValidateJobWithName(uint32_t id, const wchar16 *job, const wchar16 *name) { start_job(id, job, name, 1); }
void CancelJob(uint32_t id) { SET_FLAG(id, cancel, 1); }
void PauseJob(uint32_t id) { SET_FLAG(id, paused, 1); }
void EndPauseJob(uint32_t id) { SET_FLAG(id, paused, 0); }
void AcknowledgeError(uint32_t id) { SET_FLAG(id, error_pending, 0); }
void ContinueJob(uint32_t id) { SET_FLAG(id, continued, 1); }

/* ---- Aurora.Xml.dll ---- */

/* Finds the index-th <TABLE ...>...</TABLE> element; returns its start and sets its length. */
static const char *find_table(const char *xml, int index, size_t *length)
{
    const char *p = xml;
    for (int i = 0; (p = strstr(p, "<TABLE")); i++) {
        const char *end = strstr(p, "</TABLE>");
        if (!end) return NULL;
        end += 8;
        if (i == index) { *length = (size_t)(end - p); return p; }
        p = end;
    }
    return NULL;
}

int AuroraXmlCountTables(const wchar16 *xml, int *count)
{
    if (!xml || !count) return E_INVALIDARG;
    char *text = utf16_to_utf8(xml);
    size_t length;
    int n = 0;
    while (find_table(text, n, &length)) n++;
    free(text);
    *count = n;
    return S_OK;
}

int AuroraXmlGetTableXml(const wchar16 *xml, int index, wchar16 **table)
{
    if (!xml || !table) return E_INVALIDARG;
    char *text = utf16_to_utf8(xml);
    size_t length;
    const char *found = find_table(text, index, &length);
    *table = NULL;
    if (found) {
        char *copy = strndup(found, length);
        *table = make_bstr(copy);
        free(copy);
    }
    free(text);
    return found ? S_OK : E_INVALIDARG;
}

/* ---- Aurora.Calculation.dll ---- */

/* Computes count, sum, mean, minimum and maximum of a table's <V> values. */
static char *calculate_table(const char *table)
{
    const char *name = strstr(table, "NAME=\"");
    if (!name) return NULL;
    name += 6;
    const char *name_end = strchr(name, '"');
    int count = 0;
    double sum = 0, min = 0, max = 0;
    for (const char *v = strstr(table, "<V>"); v; v = strstr(v + 3, "<V>")) {
        double value = atof(v + 3);
        if (!count || value < min) min = value;
        if (!count || value > max) max = value;
        sum += value;
        count++;
    }
    Text t = {0};
    text_add(&t, "<TABLE NAME=\"", 13);
    text_add(&t, name, (size_t)(name_end - name));
    text_addf(&t, "\" COUNT=\"%d\" SUM=\"%.15g\" MEAN=\"%.15g\" MIN=\"%.15g\" MAX=\"%.15g\"/>",
              count, sum, count ? sum / count : 0, min, max);
    return t.data;
}

int AuroraCalcGetCalcTableXml(const wchar16 *table, wchar16 **result)
{
    if (!table || !result) return E_INVALIDARG;
    char *text = utf16_to_utf8(table);
    char *calculated = calculate_table(text);
    free(text);
    *result = calculated ? make_bstr(calculated) : NULL;
    free(calculated);
    return calculated ? S_OK : E_FAIL;
}

/* The manifest of all calculated tables; each TABLE element holds one calculated table, escaped. */
int AuroraXmlGetCalculatedTablesXml(const wchar16 *xml, wchar16 **manifest)
{
    if (!xml || !manifest) return E_INVALIDARG;
    char *text = utf16_to_utf8(xml);
    Text t = {0};
    text_add(&t, "<CALCULATED_TABLES>", 19);
    size_t length;
    const char *found;
    for (int i = 0; (found = find_table(text, i, &length)); i++) {
        char *table = strndup(found, length);
        char *calculated = calculate_table(table);
        text_add(&t, "<TABLE>", 7);
        if (calculated) text_add_escaped(&t, calculated, strlen(calculated));
        text_add(&t, "</TABLE>", 8);
        free(calculated);
        free(table);
    }
    text_add(&t, "</CALCULATED_TABLES>", 20);
    *manifest = make_bstr(t.data);
    free(t.data);
    free(text);
    return S_OK;
}
