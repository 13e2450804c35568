/*
 * Stand-in for the native TK_NETInterfaces library that Galrenor.ClientAPI (007) calls through
 * P/Invoke. It serves MDF data from the data files beside it (mdfdata/, or $TK_MDF_DATA):
 *   users.txt     "user password" per line: the accounts Open accepts
 *   services.txt  "service up|down" per line: reported through ServiceStatusChanged after Open
 *   fields.txt    "id name" per line: field names
 *   <TABLE>.tbl   "row <fields>" records and "update <ms> <fields>" updates played after the table
 * Fields are "id=value"; values i:<int64> d:<double> s:<word>|s:"text" n (null) r:{fields}
 * a:[values] m:{key=value ...}. Only the entry points 007's classes call are exported.
 * Events are polled by a C# thread (EventQueue_*), strings out are BSTRs as Mono frees them
 * (malloc'd [u32 byte length][UTF-16][0], pointer past the length), UTF-16 is uint16_t.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

enum { DT_NULL, DT_SCALAR, DT_FLOAT, DT_TEXT, DT_RECURSIVE, DT_BLOB, DT_ARRAY, DT_MAP };
enum { MT_START_DATA = 1, MT_DATA_RECORD = 2, MT_END_DATA = 3, MT_UPDATE_DATA_RECORD = 4, MT_REQUEST_ERROR = -1 };
enum { OR_SUCCESS = 1, OR_LOGIN_FAILED = -1, OR_SERVER_CONFIG_ERROR = -4 };
enum { OR_STARTED = 0, OR_ALREADY_OPEN = -2 };
enum { SR_OK = 0, SR_DUPL_NAME = -1, SR_ILLEGAL_NAME = -2, SR_ILLEGAL_SQL = -3, SR_NOT_OPEN = -4,
	SR_ILLEGAL_REQUEST_OBJECT = -5, SR_REQUEST_USED_FOR_MULTIPLE_SESSIONS = -7 };
enum { EV_OPEN_RESULT = 1, EV_CONNECTION_PROBLEM = 2, EV_SERVICE_STATUS = 3, EV_REQUEST_REPLY = 4 };
enum { FID_NUMBER = 1003, FID_LONGTEXT = 1006, FID_REQUESTNAME = 22005 };
enum { FR_UNKNOWN_TABLE = 1 };
enum { VT_EMPTY = 0, VT_NULL = 1, VT_I4 = 3, VT_R8 = 5, VT_BSTR = 8, VT_I8 = 20, VT_RECORD = 36 };

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
#define LOCK() pthread_mutex_lock(&g_lock)
#define UNLOCK() pthread_mutex_unlock(&g_lock)

/* ---------- strings ---------- */

static int u16len(const uint16_t *s) { int n = 0; if (s) while (s[n]) n++; return n; }

static uint16_t *u16dup(const uint16_t *s)
{
	int n = u16len(s);
	uint16_t *r = malloc((n + 1) * 2);
	if (s) memcpy(r, s, n * 2);
	r[n] = 0;
	return r;
}

static uint16_t *bstr_n(const uint16_t *s, int n)
{
	char *p = malloc(4 + n * 2 + 2);
	*(uint32_t *)p = (uint32_t)(n * 2);
	uint16_t *r = (uint16_t *)(p + 4);
	if (n) memcpy(r, s, n * 2);
	r[n] = 0;
	return r;
}

static uint16_t *bstr(const uint16_t *s) { return bstr_n(s, u16len(s)); }

static void bstr_free(uint16_t *b) { if (b) free((char *)b - 4); }

/* UTF-8 (n bytes) to a malloc'd UTF-16 string */
static uint16_t *from_utf8(const char *s, int n)
{
	uint16_t *r = malloc((n + 1) * 2);
	int k = 0;
	for (int i = 0; i < n;) {
		unsigned c = (unsigned char)s[i++];
		if (c >= 0xF0 && i + 2 < n + 1) { c = ((c & 7) << 18) | ((s[i] & 63) << 12) | ((s[i + 1] & 63) << 6) | (s[i + 2] & 63); i += 3; }
		else if (c >= 0xE0) { c = ((c & 15) << 12) | ((s[i] & 63) << 6) | (s[i + 1] & 63); i += 2; }
		else if (c >= 0xC0) { c = ((c & 31) << 6) | (s[i] & 63); i += 1; }
		if (c >= 0x10000) { c -= 0x10000; r[k++] = 0xD800 | (c >> 10); r[k++] = 0xDC00 | (c & 0x3FF); }
		else r[k++] = c;
	}
	r[k] = 0;
	return r;
}

static uint16_t *ascii16(const char *s) { return from_utf8(s, strlen(s)); }

/* UTF-16 to a malloc'd narrow string (non-ASCII as '?'); enough for names, SQL and settings */
static char *to_ascii(const uint16_t *s)
{
	int n = u16len(s);
	char *r = malloc(n + 1);
	for (int i = 0; i < n; i++) r[i] = s[i] < 128 ? (char)s[i] : '?';
	r[n] = 0;
	return r;
}

static uint16_t *bstr_ascii(const char *s) { uint16_t *t = ascii16(s); uint16_t *r = bstr(t); free(t); return r; }

static int64_t now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* ---------- values and records (MessageData handles are Record*) ---------- */

typedef struct Record Record;
typedef struct Value {
	int type;
	int64_t i;
	double d;
	uint16_t *s;
	Record *rec;
	int count, elemType;
	struct Value *items;
	int *keys;
} Value;
typedef struct { short id; Value v; } Field;
struct Record { int refs; int n; Field *f; };

static void value_free(Value *v);
static void record_release(Record *r)
{
	if (!r || --r->refs > 0) return;
	for (int i = 0; i < r->n; i++) value_free(&r->f[i].v);
	free(r->f);
	free(r);
}
static void value_free(Value *v)
{
	free(v->s);
	record_release(v->rec);
	for (int i = 0; i < v->count; i++) value_free(&v->items[i]);
	free(v->items);
	free(v->keys);
}

static Record *record_new(void) { Record *r = calloc(1, sizeof(Record)); r->refs = 1; return r; }

static Field *record_add(Record *r, short id)
{
	r->f = realloc(r->f, (r->n + 1) * sizeof(Field));
	Field *f = &r->f[r->n++];
	memset(f, 0, sizeof(*f));
	f->id = id;
	return f;
}

/* field names from fields.txt */
static struct { short id; char name[64]; } *g_names;
static int g_nnames;

static const char *field_name(short id)
{
	for (int i = 0; i < g_nnames; i++) if (g_names[i].id == id) return g_names[i].name;
	return NULL;
}

static int field_id(const char *name)
{
	for (int i = 0; i < g_nnames; i++) if (!strcasecmp(g_names[i].name, name)) return g_names[i].id;
	char *end;
	long v = strtol(name, &end, 10);
	return (*name && !*end) ? (int)v : -1;
}

/* ---------- data files ---------- */

static char g_dir[1024];

static const char *data_dir(void)
{
	if (!g_dir[0]) {
		const char *e = getenv("TK_MDF_DATA");
		if (e && *e) snprintf(g_dir, sizeof g_dir, "%s", e);
		else {
			Dl_info info;
			char buf[1024];
			dladdr((void *)data_dir, &info);
			snprintf(buf, sizeof buf, "%s", info.dli_fname);
			snprintf(g_dir, sizeof g_dir, "%s/mdfdata", dirname(buf));
		}
		char path[1200];
		snprintf(path, sizeof path, "%s/fields.txt", g_dir);
		FILE *f = fopen(path, "r");
		char line[256], name[64];
		int id;
		while (f && fgets(line, sizeof line, f))
			if (sscanf(line, "%d %63s", &id, name) == 2) {
				g_names = realloc(g_names, (g_nnames + 1) * sizeof(*g_names));
				g_names[g_nnames].id = (short)id;
				strcpy(g_names[g_nnames++].name, name);
			}
		if (f) fclose(f);
	}
	return g_dir;
}

static FILE *open_data(const char *name)
{
	char path[1400];
	snprintf(path, sizeof path, "%s/%s", data_dir(), name);
	return fopen(path, "r");
}

static void skipws(const char **p) { while (**p == ' ' || **p == '\t' || **p == '\r' || **p == '\n') (*p)++; }

static int parse_fields(const char **p, Record *r, char end);

static int parse_value(const char **p, Value *v)
{
	char t = **p;
	if (t == 'n') { (*p)++; v->type = DT_NULL; return 0; }
	if (!t || (*p)[1] != ':') return -1;
	*p += 2;
	char *e;
	switch (t) {
	case 'i': v->type = DT_SCALAR; v->i = strtoll(*p, &e, 10); *p = e; return 0;
	case 'd': v->type = DT_FLOAT; v->d = strtod(*p, &e); *p = e; return 0;
	case 's': {
		v->type = DT_TEXT;
		const char *b = *p;
		if (*b == '"') { b++; const char *q = strchr(b, '"'); if (!q) return -1; v->s = from_utf8(b, q - b); *p = q + 1; }
		else { const char *q = b; while (*q && *q != ' ' && *q != '\t' && *q != '\n' && *q != '\r' && *q != ']' && *q != '}') q++; v->s = from_utf8(b, q - b); *p = q; }
		return 0;
	}
	case 'r':
		if (**p != '{') return -1;
		(*p)++;
		v->type = DT_RECURSIVE;
		v->rec = record_new();
		return parse_fields(p, v->rec, '}');
	case 'a':
	case 'm':
		if (**p != (t == 'a' ? '[' : '{')) return -1;
		(*p)++;
		v->type = t == 'a' ? DT_ARRAY : DT_MAP;
		v->elemType = DT_NULL;
		for (;;) {
			skipws(p);
			if (**p == (t == 'a' ? ']' : '}')) { (*p)++; return 0; }
			v->items = realloc(v->items, (v->count + 1) * sizeof(Value));
			v->keys = realloc(v->keys, (v->count + 1) * sizeof(int));
			if (t == 'm') { v->keys[v->count] = (int)strtol(*p, &e, 10); if (*e != '=') return -1; *p = e + 1; }
			else v->keys[v->count] = v->count;
			Value *it = &v->items[v->count++];
			memset(it, 0, sizeof(*it));
			if (parse_value(p, it)) return -1;
			if (v->count == 1) v->elemType = it->type;
		}
	}
	return -1;
}

static int parse_fields(const char **p, Record *r, char end)
{
	for (;;) {
		skipws(p);
		if (**p == end) { if (end) (*p)++; return 0; }
		if (!**p) return -1;
		char *e;
		long id = strtol(*p, &e, 10);
		if (*e != '=') return -1;
		*p = e + 1;
		if (parse_value(p, &record_add(r, (short)id)->v)) return -1;
	}
}

/* ---------- event queues ---------- */

typedef struct EventDescription {
	int32_t kind;            /*  0 EV_* */
	int32_t i1, i2, i3;      /*  4 result / problem type, id, time / number */
	int16_t messageType;     /* 16 */
	int16_t up;              /* 18 */
	int32_t reserved0;       /* 20 */
	void *request;           /* 24 native ClientRequest */
	Record *data;            /* 32 one reference, handed to the receiver */
	uint16_t *name;          /* 40 request or service name, freed by ClearEvent */
	uint16_t *text;          /* 48 error message, freed by ClearEvent */
	int64_t due;             /* 56 ms (monotonic) from which it is delivered */
	struct EventDescription *next; /* 64 */
	int64_t reserved1, reserved2;  /* 72 */
} EventDescription;
_Static_assert(sizeof(EventDescription) == 88, "EventDescription is 88 bytes on both sides");

typedef struct { EventDescription *head; int released; } Queue;

static void queue_push(Queue *q, EventDescription *e)
{
	EventDescription **pp = &q->head;
	while (*pp && (*pp)->due <= e->due) pp = &(*pp)->next;
	e->next = *pp;
	*pp = e;
}

static void event_free(EventDescription *e)
{
	free(e->name);
	free(e->text);
	free(e);
}

EXPORT int EventQueue_HasEvents(Queue *q)
{
	LOCK();
	int n = 0;
	if (q->released) n = -1;
	else for (EventDescription *e = q->head; e && e->due <= now_ms(); e = e->next) n++;
	UNLOCK();
	return n;
}

EXPORT EventDescription *EventQueue_AccessNextEvent(Queue *q)
{
	LOCK();
	EventDescription *e = q->head;
	if (e && e->due <= now_ms()) q->head = e->next;
	else e = NULL;
	UNLOCK();
	return e;
}

EXPORT void EventQueue_ClearEvent(EventDescription *e) { if (e) event_free(e); }

EXPORT void EventQueue_ReleaseEventQueue(Queue *q) { LOCK(); q->released = 1; UNLOCK(); }

static void queue_drop_request(Queue *q, void *req)
{
	for (EventDescription **pp = &q->head; *pp;) {
		EventDescription *e = *pp;
		if (e->request == req) { *pp = e->next; record_release(e->data); event_free(e); }
		else pp = &e->next;
	}
}

static void queue_free(Queue *q)
{
	while (q->head) { EventDescription *e = q->head; q->head = e->next; record_release(e->data); event_free(e); }
	free(q);
}

/* ---------- sessions and requests ---------- */

typedef struct Session Session;
typedef struct Request {
	uint16_t *name, *sql, *server;
	Queue *queue;
	Session *session;
} Request;

struct Session {
	int id, open;
	uint16_t *fimslist, *dataDelivery, *user, *app;
	Queue *queue;
	Request **reqs;
	int nreqs;
	Session *next;
};

static Session *g_sessions;
static int g_nextSessionId = 1;

static void post(Session *s, Request *r, EventDescription *e)
{
	e->request = r;
	queue_push(s->queue, e);
}

static EventDescription *event_new(int kind, int64_t due)
{
	EventDescription *e = calloc(1, sizeof(EventDescription));
	e->kind = kind;
	e->due = due;
	return e;
}

EXPORT void ClientSession_InitializeThreadAccess(void) {}
EXPORT void ClientSession_UninitializeThreadAccess(void) {}

EXPORT Session *ClientSession_Construct(void)
{
	Session *s = calloc(1, sizeof(Session));
	s->queue = calloc(1, sizeof(Queue));
	s->fimslist = ascii16("");
	s->dataDelivery = ascii16("");
	LOCK();
	s->id = g_nextSessionId++;
	s->next = g_sessions;
	g_sessions = s;
	UNLOCK();
	return s;
}

EXPORT void ClientSession_Close(Session *s)
{
	LOCK();
	s->open = 0;
	for (int i = 0; i < s->nreqs; i++) { queue_drop_request(s->queue, s->reqs[i]); s->reqs[i]->session = NULL; }
	s->nreqs = 0;
	UNLOCK();
}

EXPORT void ClientSession_Destruct(Session *s)
{
	ClientSession_Close(s);
	LOCK();
	for (Session **pp = &g_sessions; *pp; pp = &(*pp)->next)
		if (*pp == s) { *pp = s->next; break; }
	queue_free(s->queue);
	UNLOCK();
	free(s->reqs);
	free(s->fimslist);
	free(s->dataDelivery);
	free(s->user);
	free(s->app);
	free(s);
}

EXPORT void ClientSession_SetFimslist(Session *s, const uint16_t *v) { LOCK(); free(s->fimslist); s->fimslist = u16dup(v); UNLOCK(); }
EXPORT uint16_t *ClientSession_GetFimslist(Session *s) { LOCK(); uint16_t *r = bstr(s->fimslist); UNLOCK(); return r; }
EXPORT void ClientSession_SetDataDelivery(Session *s, const uint16_t *v) { LOCK(); free(s->dataDelivery); s->dataDelivery = u16dup(v); UNLOCK(); }
EXPORT uint16_t *ClientSession_GetDataDelivery(Session *s) { LOCK(); uint16_t *r = bstr(s->dataDelivery); UNLOCK(); return r; }
/* Events are always queued for polling; background (event queue) mode is the only mode here. */
EXPORT void ClientSession_SetEventQueueMode(Session *s) { (void)s; }
EXPORT Queue *ClientSession_GetEventQueue(Session *s) { return s->queue; }

EXPORT int ClientSession_Open(Session *s, const uint16_t *user, const uint16_t *password, const uint16_t *application, int timeout)
{
	(void)timeout;
	LOCK();
	if (s->open) { UNLOCK(); return OR_ALREADY_OPEN; }
	char *u = to_ascii(user), *pw = to_ascii(password), *fl = to_ascii(s->fimslist);
	int result = OR_LOGIN_FAILED;
	const char *msg = "Login failed: unknown user or wrong password";
	char line[512], fu[256], fp[256];
	if (!*fl) { result = OR_SERVER_CONFIG_ERROR; msg = "No Fimslist set"; }
	else {
		FILE *f = open_data("users.txt");
		if (!f) { result = OR_SERVER_CONFIG_ERROR; msg = "No users.txt in the data folder"; }
		while (f && fgets(line, sizeof line, f))
			if (sscanf(line, "%255s %255s", fu, fp) == 2 && !strcmp(fu, u) && !strcmp(fp, pw)) { result = OR_SUCCESS; msg = ""; }
		if (f) fclose(f);
	}
	EventDescription *e = event_new(EV_OPEN_RESULT, now_ms());
	e->i1 = result;
	e->text = ascii16(msg);
	post(s, NULL, e);
	if (result == OR_SUCCESS) {
		s->open = 1;
		free(s->user); s->user = u16dup(user);
		free(s->app); s->app = u16dup(application);
		FILE *f = open_data("services.txt");
		char name[256], state[16];
		while (f && fgets(line, sizeof line, f))
			if (sscanf(line, "%255s %15s", name, state) == 2) {
				e = event_new(EV_SERVICE_STATUS, now_ms());
				e->name = ascii16(name);
				e->up = !strcmp(state, "up");
				post(s, NULL, e);
			}
		if (f) fclose(f);
	}
	free(u); free(pw); free(fl);
	UNLOCK();
	return OR_STARTED;
}

EXPORT Request *ClientRequest_Construct(void)
{
	Request *r = calloc(1, sizeof(Request));
	r->name = ascii16("");
	r->sql = ascii16("");
	r->server = ascii16("");
	r->queue = calloc(1, sizeof(Queue));
	return r;
}

static void request_stop(Request *r)
{
	Session *s = r->session;
	if (!s) return;
	for (int i = 0; i < s->nreqs; i++)
		if (s->reqs[i] == r) { s->reqs[i] = s->reqs[--s->nreqs]; break; }
	queue_drop_request(s->queue, r);
	r->session = NULL;
}

EXPORT void ClientRequest_Destruct(Request *r)
{
	LOCK();
	request_stop(r);
	queue_free(r->queue);
	UNLOCK();
	free(r->name); free(r->sql); free(r->server);
	free(r);
}

EXPORT void ClientRequest_SetName(Request *r, const uint16_t *v) { LOCK(); free(r->name); r->name = u16dup(v); UNLOCK(); }
EXPORT uint16_t *ClientRequest_GetName(Request *r) { LOCK(); uint16_t *b = bstr(r->name); UNLOCK(); return b; }
EXPORT void ClientRequest_SetSql(Request *r, const uint16_t *v) { LOCK(); free(r->sql); r->sql = u16dup(v); UNLOCK(); }
EXPORT uint16_t *ClientRequest_GetSql(Request *r) { LOCK(); uint16_t *b = bstr(r->sql); UNLOCK(); return b; }
EXPORT Queue *ClientRequest_GetEventQueue(Request *r) { return r->queue; }

static EventDescription *reply(Request *r, int type, Record *data, int64_t due)
{
	EventDescription *e = event_new(EV_REQUEST_REPLY, due);
	e->messageType = (int16_t)type;
	e->data = data ? data : record_new();
	e->name = u16dup(r->name);
	return e;
}

/* keeps only the fields named in a comma list (ids or names from fields.txt); "*" keeps all */
static void filter_fields(Record *rec, const char *list)
{
	if (!list || !*list || !strcmp(list, "*")) return;
	int k = 0;
	for (int i = 0; i < rec->n; i++) {
		int keep = 0;
		char buf[1024];
		snprintf(buf, sizeof buf, "%s", list);
		for (char *save, *t = strtok_r(buf, ", ", &save); t; t = strtok_r(NULL, ", ", &save))
			if (field_id(t) == rec->f[i].id) keep = 1;
		if (keep) rec->f[k++] = rec->f[i];
		else value_free(&rec->f[i].v);
	}
	rec->n = k;
}

static char *lower(char *s) { for (char *p = s; *p; p++) if (*p >= 'A' && *p <= 'Z') *p += 32; return s; }

/* Splits the request SQL into table and field list. Returns 1 for a trigger (updates follow),
 * 0 for a table-agent select, -1 when the SQL is neither. */
static int parse_sql(const char *sql, char *table, size_t tn, char *fields, size_t fn)
{
	char *lo = lower(strdup(sql));
	int trigger = -1;
	const char *body = NULL;
	*fields = 0;
	char *tail = NULL;
	if (!strncmp(lo, "create trigger on ", 18)) {
		trigger = 1;
		body = sql + 18;
		char *fu = strstr(lo + 18, " for update");
		if (!fu) { free(lo); return -1; }
		tail = fu;
		char *of = strstr(fu, " for update of ");
		char *as = strstr(fu, " as hit");
		if (of && as && as > of) snprintf(fields, fn, "%.*s", (int)(as - of - 15), sql + (of - lo) + 15);
	} else if (!strncmp(lo, "select ", 7)) {
		trigger = 0;
		body = sql;
	}
	if (trigger < 0) { free(lo); return -1; }
	size_t off = body - sql;
	char *b = lo + off;
	if (!strncmp(b, "select ", 7)) {
		char *from = strstr(b, " from ");
		if (!from || (tail && from > tail)) { free(lo); return -1; }
		if (!*fields) snprintf(fields, fn, "%.*s", (int)(from - b - 7), sql + off + 7);
		b = from + 6;
		while (*b == ' ') b++;
		if (!strncmp(b, "tableagent ", 11)) { b += 11; while (*b == ' ') b++; }
		if (!strncmp(b, "list.", 5)) b += 5;
	}
	size_t n = 0;
	const char *src = sql + (b - lo);
	while (src[n] && src[n] != ' ' && n + 1 < tn) { table[n] = src[n]; n++; }
	table[n] = 0;
	/* trim the field list */
	char *f = fields;
	while (*f == ' ') f++;
	memmove(fields, f, strlen(f) + 1);
	for (n = strlen(fields); n && fields[n - 1] == ' '; n--) fields[n - 1] = 0;
	free(lo);
	return trigger;
}

EXPORT int ClientSession_SendRequest(Session *s, Request *r)
{
	if (!r) return SR_ILLEGAL_REQUEST_OBJECT;
	LOCK();
	if (!s->open) { UNLOCK(); return SR_NOT_OPEN; }
	if (r->session && r->session != s) { UNLOCK(); return SR_REQUEST_USED_FOR_MULTIPLE_SESSIONS; }
	int nl = u16len(r->name);
	if (!nl) { UNLOCK(); return SR_ILLEGAL_NAME; }
	for (int i = 0; i < nl; i++)
		if (r->name[i] <= ' ' || r->name[i] == ',' || r->name[i] == '\'' || r->name[i] == '"') { UNLOCK(); return SR_ILLEGAL_NAME; }
	for (int i = 0; i < s->nreqs; i++)
		if (u16len(s->reqs[i]->name) == nl && !memcmp(s->reqs[i]->name, r->name, nl * 2)) { UNLOCK(); return SR_DUPL_NAME; }
	char *sql = to_ascii(r->sql), table[256], fields[1024];
	int trigger = parse_sql(sql, table, sizeof table, fields, sizeof fields);
	free(sql);
	if (trigger < 0 || !*table) { UNLOCK(); return SR_ILLEGAL_SQL; }
	s->reqs = realloc(s->reqs, (s->nreqs + 1) * sizeof(Request *));
	s->reqs[s->nreqs++] = r;
	r->session = s;

	char file[300];
	snprintf(file, sizeof file, "%s.tbl", table);
	FILE *f = strchr(table, '/') ? NULL : open_data(file);
	int64_t t0 = now_ms();
	if (!f) {
		Record *rec = record_new();
		Field *fd = record_add(rec, FID_NUMBER);
		fd->v.type = DT_SCALAR;
		fd->v.i = FR_UNKNOWN_TABLE;
		fd = record_add(rec, FID_REQUESTNAME);
		fd->v.type = DT_TEXT;
		fd->v.s = u16dup(r->name);
		char msg[400];
		snprintf(msg, sizeof msg, "Unknown table %s", table);
		fd = record_add(rec, FID_LONGTEXT);
		fd->v.type = DT_TEXT;
		fd->v.s = ascii16(msg);
		post(s, r, reply(r, MT_REQUEST_ERROR, rec, t0));
		UNLOCK();
		return SR_OK;
	}
	post(s, r, reply(r, MT_START_DATA, NULL, t0));
	char line[8192];
	int ended = 0;
	while (fgets(line, sizeof line, f)) {
		const char *p = line;
		int upd = !strncmp(p, "update ", 7);
		if (!upd && strncmp(p, "row ", 4)) continue;
		if (upd && !ended) { post(s, r, reply(r, MT_END_DATA, NULL, t0)); ended = 1; }
		if (upd && !trigger) break;
		char *e;
		int64_t due = t0;
		p += upd ? 7 : 4;
		if (upd) { due += strtoll(p, &e, 10); p = e; }
		Record *rec = record_new();
		if (parse_fields(&p, rec, 0)) { record_release(rec); continue; }
		filter_fields(rec, fields);
		post(s, r, reply(r, upd ? MT_UPDATE_DATA_RECORD : MT_DATA_RECORD, rec, due));
	}
	fclose(f);
	if (!ended) post(s, r, reply(r, MT_END_DATA, NULL, t0));
	UNLOCK();
	return SR_OK;
}

/* ---------- MessageData ---------- */

static Field *by_index(Record *r, int i) { return r && i >= 0 && i < r->n ? &r->f[i] : NULL; }
static Field *by_id(Record *r, short id) { for (int i = 0; r && i < r->n; i++) if (r->f[i].id == id) return &r->f[i]; return NULL; }
static Field *by_name(Record *r, const uint16_t *name)
{
	char *n = to_ascii(name);
	int id = field_id(n);
	free(n);
	return id < 0 ? NULL : by_id(r, (short)id);
}

static uint16_t *value_string(const Value *v)
{
	char buf[64];
	if (!v) return bstr_n(NULL, 0);
	switch (v->type) {
	case DT_TEXT: return bstr(v->s);
	case DT_SCALAR: snprintf(buf, sizeof buf, "%lld", (long long)v->i); return bstr_ascii(buf);
	case DT_FLOAT: snprintf(buf, sizeof buf, "%.15g", v->d); return bstr_ascii(buf);
	default: return bstr_n(NULL, 0);
	}
}
static int64_t value_int64(const Value *v) { return !v ? 0 : v->type == DT_SCALAR ? v->i : v->type == DT_FLOAT ? (int64_t)v->d : 0; }
static double value_double(const Value *v) { return !v ? 0 : v->type == DT_FLOAT ? v->d : v->type == DT_SCALAR ? (double)v->i : 0; }
static int value_size(const Value *v)
{
	if (!v) return 0;
	switch (v->type) {
	case DT_SCALAR: case DT_FLOAT: return 8;
	case DT_TEXT: return u16len(v->s) * 2;
	case DT_RECURSIVE: return v->rec->n;
	case DT_ARRAY: case DT_MAP: return v->count;
	default: return 0;
	}
}

/* a field handle keeps its message alive until released */
typedef struct { Record *owner; Field *f; } FieldH;
/* array/map handles keep their message alive; the enumerators they hand out belong to them */
typedef struct Enum { Value *v; int pos; struct Enum *next; } Enum;
typedef struct { Record *owner; Value *v; Enum *en; } CollH;
typedef struct { int64_t num, den; } ScalarH;

static FieldH *field_handle(Record *r, Field *f)
{
	if (!f) return NULL;
	FieldH *h = malloc(sizeof(FieldH));
	LOCK(); r->refs++; UNLOCK();
	h->owner = r;
	h->f = f;
	return h;
}

static CollH *coll_handle(Record *r, Value *v, int type)
{
	if (!v || v->type != type) return NULL;
	CollH *h = calloc(1, sizeof(CollH));
	LOCK(); r->refs++; UNLOCK();
	h->owner = r;
	h->v = v;
	return h;
}

static Record *record_ref(Value *v)
{
	if (!v || v->type != DT_RECURSIVE) return NULL;
	LOCK(); v->rec->refs++; UNLOCK();
	return v->rec;
}

static ScalarH *scalar_handle(const Value *v)
{
	if (!v || (v->type != DT_SCALAR && v->type != DT_FLOAT)) return NULL;
	ScalarH *h = malloc(sizeof(ScalarH));
	if (v->type == DT_SCALAR) { h->num = v->i; h->den = 1; }
	else { h->num = (int64_t)(v->d * 100000000.0 + (v->d < 0 ? -0.5 : 0.5)); h->den = 100000000; }
	return h;
}

#define FV(f) ((f) ? &(f)->v : NULL)

EXPORT int MessageData_GetNumFields(Record *r) { return r->n; }
EXPORT void MessageData_Release(Record *r) { LOCK(); record_release(r); UNLOCK(); }
EXPORT FieldH *MessageData_GetField(Record *r, int i) { return field_handle(r, by_index(r, i)); }
EXPORT FieldH *MessageData_GetFieldByID(Record *r, short id) { return field_handle(r, by_id(r, id)); }
EXPORT FieldH *MessageData_GetFieldByName(Record *r, const uint16_t *n) { return field_handle(r, by_name(r, n)); }
EXPORT int MessageData_HasFieldWithID(Record *r, short id) { return by_id(r, id) != NULL; }
EXPORT int MessageData_HasFieldWithName(Record *r, const uint16_t *n) { return by_name(r, n) != NULL; }
EXPORT short MessageData_GetFieldIDByIndex(Record *r, int i) { Field *f = by_index(r, i); return f ? f->id : -1; }
EXPORT short MessageData_GetFieldIDByName(Record *r, const uint16_t *n) { Field *f = by_name(r, n); return f ? f->id : -1; }
EXPORT short MessageData_GetFieldTypeByIndex(Record *r, int i) { Field *f = by_index(r, i); return f ? f->v.type : -1; }
EXPORT short MessageData_GetFieldTypeByID(Record *r, short id) { Field *f = by_id(r, id); return f ? f->v.type : -1; }
EXPORT short MessageData_GetFieldTypeByName(Record *r, const uint16_t *n) { Field *f = by_name(r, n); return f ? f->v.type : -1; }
EXPORT uint16_t *MessageData_GetFieldAsStringByIndex(Record *r, int i) { return value_string(FV(by_index(r, i))); }
EXPORT uint16_t *MessageData_GetFieldAsStringByID(Record *r, short id) { return value_string(FV(by_id(r, id))); }
EXPORT uint16_t *MessageData_GetFieldAsStringByName(Record *r, const uint16_t *n) { return value_string(FV(by_name(r, n))); }
EXPORT int64_t MessageData_GetFieldAsInt64ByIndex(Record *r, int i) { return value_int64(FV(by_index(r, i))); }
EXPORT int64_t MessageData_GetFieldAsInt64ByID(Record *r, short id) { return value_int64(FV(by_id(r, id))); }
EXPORT int64_t MessageData_GetFieldAsInt64ByName(Record *r, const uint16_t *n) { return value_int64(FV(by_name(r, n))); }
EXPORT double MessageData_GetFieldAsDoubleByIndex(Record *r, int i) { return value_double(FV(by_index(r, i))); }
EXPORT double MessageData_GetFieldAsDoubleByID(Record *r, short id) { return value_double(FV(by_id(r, id))); }
EXPORT double MessageData_GetFieldAsDoubleByName(Record *r, const uint16_t *n) { return value_double(FV(by_name(r, n))); }
EXPORT int MessageData_GetFieldSizeByIndex(Record *r, int i) { return value_size(FV(by_index(r, i))); }
EXPORT int MessageData_GetFieldSizeByID(Record *r, short id) { return value_size(FV(by_id(r, id))); }
EXPORT int MessageData_GetFieldSizeByName(Record *r, const uint16_t *n) { return value_size(FV(by_name(r, n))); }
EXPORT CollH *MessageData_GetFieldAsArrayByIndex(Record *r, int i) { return coll_handle(r, FV(by_index(r, i)), DT_ARRAY); }
EXPORT CollH *MessageData_GetFieldAsArrayByID(Record *r, short id) { return coll_handle(r, FV(by_id(r, id)), DT_ARRAY); }
EXPORT CollH *MessageData_GetFieldAsArrayByName(Record *r, const uint16_t *n) { return coll_handle(r, FV(by_name(r, n)), DT_ARRAY); }
EXPORT CollH *MessageData_GetFieldAsMapByIndex(Record *r, int i) { return coll_handle(r, FV(by_index(r, i)), DT_MAP); }
EXPORT CollH *MessageData_GetFieldAsMapByID(Record *r, short id) { return coll_handle(r, FV(by_id(r, id)), DT_MAP); }
EXPORT CollH *MessageData_GetFieldAsMapByName(Record *r, const uint16_t *n) { return coll_handle(r, FV(by_name(r, n)), DT_MAP); }
EXPORT ScalarH *MessageData_GetFieldAsScalarByIndex(Record *r, int i) { return scalar_handle(FV(by_index(r, i))); }
EXPORT ScalarH *MessageData_GetFieldAsScalarByID(Record *r, short id) { return scalar_handle(FV(by_id(r, id))); }
EXPORT ScalarH *MessageData_GetFieldAsScalarByName(Record *r, const uint16_t *n) { return scalar_handle(FV(by_name(r, n))); }

static uint16_t *name_of(short id)
{
	const char *n = field_name(id);
	char buf[16];
	if (!n) { snprintf(buf, sizeof buf, "%d", id); n = buf; }
	return bstr_ascii(n);
}
EXPORT uint16_t *MessageData_GetFieldNameByIndex(Record *r, int i) { Field *f = by_index(r, i); return f ? name_of(f->id) : bstr_n(NULL, 0); }
EXPORT uint16_t *MessageData_GetFieldNameByID(Record *r, short id) { return by_id(r, id) ? name_of(id) : bstr_n(NULL, 0); }

/* ---------- MessageField ---------- */

EXPORT void MessageField_Release(FieldH *h) { LOCK(); record_release(h->owner); UNLOCK(); free(h); }
EXPORT short MessageField_GetId(FieldH *h) { return h->f->id; }
EXPORT uint16_t *MessageField_GetName(FieldH *h) { return name_of(h->f->id); }
EXPORT short MessageField_GetDataType(FieldH *h) { return h->f->v.type; }
EXPORT uint16_t *MessageField_GetValueAsString(FieldH *h) { return value_string(&h->f->v); }
EXPORT int MessageField_GetValueAsInt(FieldH *h) { return (int)value_int64(&h->f->v); }
EXPORT int64_t MessageField_GetValueAsInt64(FieldH *h) { return value_int64(&h->f->v); }
EXPORT double MessageField_GetValueAsDouble(FieldH *h) { return value_double(&h->f->v); }
EXPORT int MessageField_GetValueSize(FieldH *h) { return value_size(&h->f->v); }
EXPORT Record *MessageField_GetValueAsRecord(FieldH *h) { return record_ref(&h->f->v); }
EXPORT CollH *MessageField_GetValueAsArray(FieldH *h) { return coll_handle(h->owner, &h->f->v, DT_ARRAY); }
EXPORT CollH *MessageField_GetValueAsMap(FieldH *h) { return coll_handle(h->owner, &h->f->v, DT_MAP); }
EXPORT ScalarH *MessageField_GetValueAsScalar(FieldH *h) { return scalar_handle(&h->f->v); }

/* ---------- Scalar ---------- */

EXPORT int64_t Scalar_GetNumerator(ScalarH *h) { return h->num; }
EXPORT int64_t Scalar_GetDenominator(ScalarH *h) { return h->den; }
EXPORT void Scalar_Release(ScalarH *h) { free(h); }

/* ---------- arrays, maps and their enumerators ---------- */

static Value *item_at(CollH *h, int key, int map)
{
	for (int i = 0; i < h->v->count; i++)
		if (map ? h->v->keys[i] == key : i == key) return &h->v->items[i];
	return NULL;
}

static int elem_size(CollH *h) { return h->v->count ? value_size(&h->v->items[0]) : 0; }

/* NULL for no array: the C# wrapper then fails on the count; else a new enumerator per call */
static Enum *get_enum(CollH *h)
{
	if (!h) return NULL;
	Enum *en = calloc(1, sizeof(Enum));
	en->v = h->v;
	LOCK(); en->next = h->en; h->en = en; UNLOCK();
	return en;
}

static void coll_release(CollH *h) { LOCK(); record_release(h->owner); UNLOCK(); while (h->en) { Enum *n = h->en->next; free(h->en); h->en = n; } free(h); }

EXPORT int MessageFieldArray_GetCount(CollH *h) { return h->v->count; }
EXPORT short MessageFieldArray_GetElementDataType(CollH *h) { return h->v->elemType; }
EXPORT int MessageFieldArray_GetElementDataSize(CollH *h) { return elem_size(h); }
EXPORT Enum *MessageFieldArray_GetEnumerator(CollH *h) { return get_enum(h); }
EXPORT int64_t MessageFieldArray_GetInt64At(CollH *h, int i) { return value_int64(item_at(h, i, 0)); }
EXPORT double MessageFieldArray_GetDoubleAt(CollH *h, int i) { return value_double(item_at(h, i, 0)); }
EXPORT uint16_t *MessageFieldArray_GetStringAt(CollH *h, int i) { return value_string(item_at(h, i, 0)); }
EXPORT Record *MessageFieldArray_GetRecordAt(CollH *h, int i) { return record_ref(item_at(h, i, 0)); }
EXPORT void MessageFieldArray_Release(CollH *h) { coll_release(h); }

EXPORT int MessageFieldMap_GetCount(CollH *h) { return h->v->count; }
EXPORT short MessageFieldMap_GetElementDataType(CollH *h) { return h->v->elemType; }
EXPORT int MessageFieldMap_GetElementDataSize(CollH *h) { return elem_size(h); }
EXPORT Enum *MessageFieldMap_GetEnumerator(CollH *h) { return get_enum(h); }
EXPORT int64_t MessageFieldMap_GetInt64At(CollH *h, int k) { return value_int64(item_at(h, k, 1)); }
EXPORT double MessageFieldMap_GetDoubleAt(CollH *h, int k) { return value_double(item_at(h, k, 1)); }
EXPORT uint16_t *MessageFieldMap_GetStringAt(CollH *h, int k) { return value_string(item_at(h, k, 1)); }
EXPORT Record *MessageFieldMap_GetRecordAt(CollH *h, int k) { return record_ref(item_at(h, k, 1)); }
EXPORT void MessageFieldMap_Release(CollH *h) { coll_release(h); }

/* VARIANT as on 64-bit: vt, three reserved words, then a 16-byte union */
typedef struct {
	uint16_t vt, r1, r2, r3;
	union { int64_t llVal; int32_t lVal; double dblVal; uint16_t *bstrVal; void *byref; };
	void *pRecInfo;
} VARIANT64;
_Static_assert(sizeof(VARIANT64) == 24, "VARIANT is 24 bytes");

static void to_variant(const Value *v, VARIANT64 *out)
{
	memset(out, 0, sizeof(*out));
	switch (v->type) {
	case DT_SCALAR: out->vt = VT_I8; out->llVal = v->i; break;
	case DT_FLOAT: out->vt = VT_R8; out->dblVal = v->d; break;
	case DT_TEXT: out->vt = VT_BSTR; out->bstrVal = bstr(v->s); break;
	case DT_RECURSIVE: out->vt = VT_RECORD; out->byref = v->rec; break;
	default: out->vt = VT_NULL; break;
	}
}

/* Array: one element per VARIANT. Map: the sequence is key, value, key, value... */
static int enum_next(Enum *en, unsigned celt, VARIANT64 *vars, unsigned *fetched, int map)
{
	unsigned n = 0;
	int total = en->v->count * (map ? 2 : 1);
	LOCK();
	for (; n < celt && en->pos < total; n++, en->pos++) {
		int i = map ? en->pos / 2 : en->pos;
		if (map && en->pos % 2 == 0) { memset(&vars[n], 0, sizeof(VARIANT64)); vars[n].vt = VT_I4; vars[n].lVal = en->v->keys[i]; }
		else to_variant(&en->v->items[i], &vars[n]);
	}
	UNLOCK();
	if (fetched) *fetched = n;
	return n == celt ? 0 : 1; /* S_OK / S_FALSE */
}

static Record *enum_record(const VARIANT64 *v)
{
	if (v->vt != VT_RECORD) return NULL;
	Record *r = v->byref;
	LOCK(); r->refs++; UNLOCK();
	return r;
}

EXPORT int MessageFieldArrayEnumerator_Reset(Enum *en) { if (en) en->pos = 0; return 0; }
EXPORT int MessageFieldArrayEnumerator_Next(Enum *en, unsigned celt, VARIANT64 *v, unsigned *f) { return enum_next(en, celt, v, f, 0); }
EXPORT Record *MessageFieldArrayEnumerator_GetRecordValue(Enum *en, VARIANT64 *v) { (void)en; return enum_record(v); }
EXPORT int MessageFieldMapEnumerator_Reset(Enum *en) { if (en) en->pos = 0; return 0; }
EXPORT int MessageFieldMapEnumerator_Next(Enum *en, unsigned celt, VARIANT64 *v, unsigned *f) { return enum_next(en, celt, v, f, 1); }
EXPORT Record *MessageFieldMapEnumerator_GetRecordValue(Enum *en, VARIANT64 *v) { (void)en; return enum_record(v); }

/* ---------- ClientAdminSession: answers from the sessions this library holds ---------- */

static const char *g_attrs[] = { "User", "Application", "Fimslist", "State", "Requests" };
#define NATTRS 5
static char *g_adminHost;

typedef struct { int id, sessionid, n; int attr[NATTRS]; uint16_t *str[NATTRS]; int num[NATTRS]; } Query;
static Query **g_queries;
static int g_nqueries;

static Session *session_by_id(int id) { for (Session *s = g_sessions; s; s = s->next) if (s->id == id) return s; return NULL; }
static Session *session_at(int index) { for (Session *s = g_sessions; s; s = s->next) if (s->open && index-- == 0) return s; return NULL; }
static Query *query_by_id(int id) { for (int i = 0; i < g_nqueries; i++) if (g_queries[i]->id == id) return g_queries[i]; return NULL; }
static int attr_is_text(int a) { return a < 3; }

/* text values are BSTRs the query owns */
static void attr_value(Session *s, int a, uint16_t **str, int *num)
{
	uint16_t *v[] = { s->user, s->app, s->fimslist };
	if (attr_is_text(a)) { bstr_free(*str); *str = bstr(v[a]); }
	else *num = a == 3 ? s->open : s->nreqs;
}

EXPORT void *ClientAdminSession_Construct(void) { return &g_sessions; }
EXPORT void ClientAdminSession_Destruct(void) {}
EXPORT void ClientAdminSession_InitializeThreadAccess(void) {}
EXPORT void ClientAdminSession_UninitializeThreadAccess(void) {}
EXPORT void ClientAdminSession_UpdateTKSessionInfo(void) {}

EXPORT void ClientAdminSession_SetHost(const uint16_t *host, int port, const uint16_t *loginid)
{
	(void)port; (void)loginid;
	LOCK(); free(g_adminHost); g_adminHost = to_ascii(host); UNLOCK();
}

/* the host is visible when an open session lists it in its Fimslist */
EXPORT int ClientAdminSession_IsHostVisible(void)
{
	int vis = 0;
	LOCK();
	for (Session *s = g_sessions; s && g_adminHost && *g_adminHost; s = s->next) {
		char *fl = to_ascii(s->fimslist);
		if (s->open && strstr(fl, g_adminHost)) vis = 1;
		free(fl);
	}
	UNLOCK();
	return vis;
}

EXPORT int ClientAdminSession_GetNumTKSessions(void)
{
	int n = 0;
	LOCK();
	for (Session *s = g_sessions; s; s = s->next) n += s->open;
	UNLOCK();
	return n;
}

EXPORT int ClientAdminSession_GetTKSession(int index, int *sessionid, int *processId, int *connectionState, uint16_t **user)
{
	LOCK();
	Session *s = session_at(index);
	/* user stays the session's */
	if (s) { *sessionid = s->id; *processId = getpid(); *connectionState = s->open; *user = s->user; }
	UNLOCK();
	return s ? 0 : -1;
}

EXPORT int ClientAdminSession_GetNumTKSessionAttributes(int sessionid)
{
	LOCK(); Session *s = session_by_id(sessionid); UNLOCK();
	return s ? NATTRS : -1;
}

EXPORT int ClientAdminSession_GetTKSessionAttributeDecl(int sessionid, int index, short *type, int *out, int *valuesize, uint16_t **name)
{
	LOCK();
	Session *s = session_by_id(sessionid);
	if (!s || index < 0 || index >= NATTRS) { UNLOCK(); return -1; }
	uint16_t *str = NULL;
	int num = 0;
	attr_value(s, index, &str, &num);
	*type = attr_is_text(index) ? DT_TEXT : DT_SCALAR;
	*out = 1;
	*valuesize = attr_is_text(index) ? u16len(str) * 2 : 4;
	static uint16_t *names[NATTRS];
	if (!names[index]) names[index] = ascii16(g_attrs[index]);
	*name = names[index];
	bstr_free(str);
	UNLOCK();
	return 0;
}

EXPORT int ClientAdminSession_CreateTKSessionQuery(int sessionid)
{
	static int nextId = 1;
	LOCK();
	if (!session_by_id(sessionid)) { UNLOCK(); return -1; }
	Query *q = calloc(1, sizeof(Query));
	q->id = nextId++;
	q->sessionid = sessionid;
	g_queries = realloc(g_queries, (g_nqueries + 1) * sizeof(Query *));
	g_queries[g_nqueries++] = q;
	UNLOCK();
	return q->id;
}

EXPORT int ClientAdminSession_AddTKSessionQueryAttribute(int queryid, const uint16_t *name)
{
	LOCK();
	Query *q = query_by_id(queryid);
	char *n = to_ascii(name);
	int attrid = -1;
	for (int a = 0; q && a < NATTRS && q->n < NATTRS; a++)
		if (!strcasecmp(n, g_attrs[a])) { q->attr[q->n] = a; attrid = q->n++; }
	free(n);
	UNLOCK();
	return attrid;
}

EXPORT int ClientAdminSession_UpdateTKSessionQueryValues(int queryid)
{
	LOCK();
	Query *q = query_by_id(queryid);
	Session *s = q ? session_by_id(q->sessionid) : NULL;
	for (int i = 0; s && i < q->n; i++) attr_value(s, q->attr[i], &q->str[i], &q->num[i]);
	UNLOCK();
	return s ? 0 : -1;
}

/* a copy the caller frees */
EXPORT uint16_t *ClientAdminSession_GetTKSessionQueryString(int queryid, int attrid)
{
	LOCK();
	Query *q = query_by_id(queryid);
	uint16_t *r = bstr(q && attrid >= 0 && attrid < q->n ? q->str[attrid] : NULL);
	UNLOCK();
	return r;
}

EXPORT int ClientAdminSession_GetTKSessionQueryInt(int queryid, int attrid)
{
	LOCK();
	Query *q = query_by_id(queryid);
	int r = q && attrid >= 0 && attrid < q->n ? q->num[attrid] : 0;
	UNLOCK();
	return r;
}

EXPORT void ClientAdminSession_SetTKSessionQueryString(int queryid, int attrid, const uint16_t *value)
{
	LOCK();
	Query *q = query_by_id(queryid);
	if (q && attrid >= 0 && attrid < q->n) { bstr_free(q->str[attrid]); q->str[attrid] = bstr(value); }
	UNLOCK();
}

EXPORT void ClientAdminSession_SetTKSessionQueryInt(int queryid, int attrid, int value)
{
	LOCK();
	Query *q = query_by_id(queryid);
	if (q && attrid >= 0 && attrid < q->n) q->num[attrid] = value;
	UNLOCK();
}

EXPORT int ClientAdminSession_DestroyTKSessionQuery(int queryid)
{
	LOCK();
	int ok = 0;
	for (int i = 0; i < g_nqueries; i++)
		if (g_queries[i]->id == queryid) {
			Query *q = g_queries[i];
			for (int k = 0; k < NATTRS; k++) bstr_free(q->str[k]);
			free(q);
			g_queries[i] = g_queries[--g_nqueries];
			ok = 1;
			break;
		}
	UNLOCK();
	return ok;
}
