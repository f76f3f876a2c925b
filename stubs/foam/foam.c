/*
 * Stand-in for the native FOAM library ("foam" / "foam64") that 002_foamcswrapper calls through
 * DllImport. Written from the C# callers only (CsFoamDataUnit.cs, foam_csWrapper.cs,
 * CsFoamInit.cs). Built by foamcswrapper.csproj (gcc) into libfoam64.so, the 64-bit "foam64".
 *
 * Data unit: a tree. A unit holds named members in insertion order; each member has one type
 * (FOAM_DATA_TYPE numbering) and values at integer indices; STRUCT/DATAUNIT values are child
 * units. Names are dotted paths ("Box.DChannel"): every inner part is taken at index 0.
 *
 * Text format (files written through "file/<path>", units sent over TCP, FoamReadBuffer).
 * One unit is "( members )"; a file holds units one after another. Whitespace is free and
 * '#' starts a comment up to the end of the line (outside strings). A member is
 *
 *     TYPE name: value value ... ;
 *
 * TYPE is one of BOOL CHAR UCHAR SHORT USHORT LONG ULONG LONGLONG ULONGLONG FLOAT DOUBLE
 * STRING STRINGCRYPT FILE STRUCT DATAUNIT BINARY BINCRYPT. Values take indices 0, 1, 2, ...
 * in order; "[n]" before a value gives it index n (the next ones count on from there).
 *   numbers:  decimal (BOOL also true/false; CHAR/UCHAR also a one-character "string")
 *   FLOAT/DOUBLE: C notation, '.' as decimal point
 *   STRING/STRINGCRYPT: "text" with \" \\ \n \r \t \xHH escapes; other bytes as they are (UTF-8)
 *   FILE/BINARY/BINCRYPT: <hex bytes>, e.g. <48690a>
 *   STRUCT/DATAUNIT: a nested unit ( ... )
 * A name is written bare, or in "quotes" when it holds blanks or any of :;()[]"#.
 * Example of a file:
 *
 *     (
 *         STRUCT Box: (
 *             STRING Name: "gate" ;
 *             ULONG DChannel: 1 2 [5] 7 ;     # indices 0, 1, 5, 6
 *         ) ;
 *         BOOL Enabled: 1 ;
 *     )
 *
 * Connections: "file/<path>" (opened lazily: connect does not truncate; receive parses the next
 * unit of the file, send appends one), TCP as "tcp/<port>/<host>" or "<host>:<port>" (each unit
 * travels as "<length>\n<text>"). udp/ and snfs/ destinations are refused (FecFoamInvConnType).
 * FoamRead/FoamWrite (System.IO.Stream parameters) cannot be marshalled and are not provided.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <locale.h>
#include <math.h>
#include <netdb.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

enum { T_INVALID = 0, T_BOOL, T_CHAR, T_UCHAR, T_SHORT, T_USHORT, T_LONG, T_ULONG, T_LONGLONG,
	T_ULONGLONG, T_FLOAT, T_DOUBLE, T_STRING, T_FILE, T_STRUCT, T_DATAUNIT, T_BIN, T_STRINGCRYPT,
	T_BINCRYPT, T_MAX };

static const char *type_names[T_MAX] = { NULL, "BOOL", "CHAR", "UCHAR", "SHORT", "USHORT", "LONG",
	"ULONG", "LONGLONG", "ULONGLONG", "FLOAT", "DOUBLE", "STRING", "FILE", "STRUCT", "DATAUNIT",
	"BINARY", "STRINGCRYPT", "BINCRYPT" };

/* error codes, as in CsFec.FecErr */
enum { FecSuccess = 0, FecAnsiErr = 1, FecSockErr = 3, FecNoMemory = 4096, FecInvArg = 4107,
	FecFileNotFound = 4108, FecFoamInvConnType = 12288, FecFoamInvConnHandle = 12289,
	FecFoamConnClosed = 12290, FecFoamInvArg = 12295, FecFoamInvData = 12296,
	FecFoamInvType = 12297, FecFoamWriteStream = 12298, FecFoamSyntaxErr = 12299, FecFoamEof = 12300,
	FecFoamBreakRequested = 12302, FecFoamConnBroken = 12303, FecFoamTimeout = 12306, FecInitAgain = 14336 };

typedef struct { int code; union { int ansi; int snfs; unsigned win; } detail; } FecErrInf;

typedef struct Unit Unit;
typedef struct Val {
	int idx;
	struct Val *next;
	union { int64_t i; uint64_t u; float f; double d; } n;
	char c[2];          /* CHAR/UCHAR: the byte and a terminating 0 (FoamArraySelectChar hands out text) */
	char *p;            /* STRING text, or FILE/BIN bytes */
	int len;
	Unit *sub;
} Val;
typedef struct Mem {
	char *name;
	int type;
	Val *vals;          /* sorted by index; NULL means the member is absent */
	struct Mem *next;   /* members are only freed with their unit, so enumerators stay valid */
} Mem;
#define UNIT_MAGIC 0x464f414du
struct Unit { unsigned magic; Mem *mems; Unit *parent; };

static pthread_mutex_t g_mx;
static pthread_once_t g_once = PTHREAD_ONCE_INIT;
static locale_t g_cloc;
static int g_snfs;
static __thread FecErrInf t_err;
static __thread char t_msg[256];
static __thread char t_text[64];

static void init_once(void)
{
	pthread_mutexattr_t a;
	pthread_mutexattr_init(&a);
	pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(&g_mx, &a);
	g_cloc = newlocale(LC_ALL_MASK, "C", (locale_t)0);
}
static void lock(void) { pthread_once(&g_once, init_once); pthread_mutex_lock(&g_mx); }
static void unlock(void) { pthread_mutex_unlock(&g_mx); }

static int fail(int code, const char *fmt, ...)
{
	va_list ap;
	t_err.code = code;
	va_start(ap, fmt);
	vsnprintf(t_msg, sizeof t_msg, fmt, ap);
	va_end(ap);
	return 0;
}

/* ---------------------------------------------------------------- units */

static Unit *unit_new(Unit *parent)
{
	Unit *u = calloc(1, sizeof *u);
	u->magic = UNIT_MAGIC;
	u->parent = parent;
	return u;
}
static void unit_free(Unit *u);
static void val_clear(Val *v)
{
	free(v->p);
	v->p = NULL;
	v->len = 0;
	if (v->sub) unit_free(v->sub);
	v->sub = NULL;
}
static void vals_free(Mem *m)
{
	Val *v = m->vals, *n;
	for (; v; v = n) { n = v->next; val_clear(v); free(v); }
	m->vals = NULL;
}
static void unit_free(Unit *u)
{
	Mem *m = u->mems, *n;
	for (; m; m = n) { n = m->next; vals_free(m); free(m->name); free(m); }
	u->magic = 0;
	free(u);
}
static int is_unit(const void *h)
{
	return h && ((const Unit *)h)->magic == UNIT_MAGIC;
}
static Mem *mem_find(Unit *u, const char *name, size_t len)
{
	Mem *m;
	for (m = u->mems; m; m = m->next)
		if (strlen(m->name) == len && memcmp(m->name, name, len) == 0) return m;
	return NULL;
}
static Mem *mem_add(Unit *u, const char *name, size_t len)
{
	Mem *m = calloc(1, sizeof *m), **pp = &u->mems;
	m->name = strndup(name, len);
	while (*pp) pp = &(*pp)->next;
	*pp = m;
	return m;
}
static Val *val_find(Mem *m, int idx)
{
	Val *v;
	for (v = m ? m->vals : NULL; v && v->idx <= idx; v = v->next)
		if (v->idx == idx) return v;
	return NULL;
}
/* the value at idx, created (empty) when missing */
static Val *val_put(Mem *m, int idx)
{
	Val **pp = &m->vals, *v;
	while (*pp && (*pp)->idx < idx) pp = &(*pp)->next;
	if (*pp && (*pp)->idx == idx) { val_clear(*pp); return *pp; }
	v = calloc(1, sizeof *v);
	v->idx = idx;
	v->next = *pp;
	*pp = v;
	return v;
}
static int is_sub_type(int t) { return t == T_STRUCT || t == T_DATAUNIT; }

/* Walks the inner parts of a dotted name (each at index 0) and returns the unit that holds the
 * last part, whose start is stored in *last. With create, missing inner units are made. */
static Unit *walk(Unit *u, const char *name, int create, const char **last)
{
	const char *dot;
	if (!is_unit(u)) { fail(FecFoamInvArg, "invalid data unit handle"); return NULL; }
	if (!name || !*name) { fail(FecFoamInvArg, "empty member name"); return NULL; }
	while ((dot = strchr(name, '.')) != NULL) {
		Mem *m = mem_find(u, name, (size_t)(dot - name));
		Val *v;
		if (m && m->vals && !is_sub_type(m->type)) {
			fail(FecFoamInvType, "'%.*s' is no sub-unit", (int)(dot - name), name);
			return NULL;
		}
		if (!m || !m->vals || !(v = val_find(m, 0))) {
			if (!create) { fail(FecFoamInvArg, "no member '%.*s'", (int)(dot - name), name); return NULL; }
			if (!m) m = mem_add(u, name, (size_t)(dot - name));
			if (!m->vals) m->type = T_STRUCT;
			v = val_put(m, 0);
			v->sub = unit_new(u);
		}
		u = v->sub;
		name = dot + 1;
	}
	*last = name;
	return u;
}
static Mem *mem_get(Unit *u, const char *name)
{
	const char *last;
	Mem *m;
	if (!(u = walk(u, name, 0, &last))) return NULL;
	m = mem_find(u, last, strlen(last));
	if (!m || !m->vals) { fail(FecFoamInvArg, "no member '%s'", name); return NULL; }
	return m;
}
/* value slot for a Set of the given type; fails on a type change of a present member */
static Val *set_slot(void *h, const char *name, int idx, int type)
{
	const char *last;
	Unit *u;
	Mem *m;
	if (idx < 0) { fail(FecFoamInvArg, "negative index"); return NULL; }
	if (!(u = walk(h, name, 1, &last))) return NULL;
	if (!*last) { fail(FecFoamInvArg, "empty member name"); return NULL; }
	m = mem_find(u, last, strlen(last));
	if (!m) m = mem_add(u, last, strlen(last));
	if (m->vals && m->type != type) {
		fail(FecFoamInvType, "member '%s' is %s, not %s", name, type_names[m->type], type_names[type]);
		return NULL;
	}
	m->type = type;
	return val_put(m, idx);
}
/* the value for a Select, looked up in each unit of the 0-terminated list in turn */
static Val *sel_slot(void **units, const char *name, int idx, int type, int *found_type)
{
	Val *v;
	for (; units && *units; units++) {
		Mem *m = mem_get(*units, name);
		if (!m) continue;
		if (m->type != type && !(found_type && (m->type == T_CHAR || m->type == T_UCHAR))) {
			fail(FecFoamInvType, "member '%s' is %s, not %s", name, type_names[m->type], type_names[type]);
			continue;
		}
		if ((v = val_find(m, idx)) != NULL) {
			if (found_type) *found_type = m->type;
			return v;
		}
		fail(FecFoamInvArg, "member '%s' has no index %d", name, idx);
	}
	return NULL;
}

static Unit *unit_dup(const Unit *s, Unit *parent)
{
	Unit *d = unit_new(parent);
	const Mem *m;
	for (m = s->mems; m; m = m->next) {
		Mem *dm;
		const Val *v;
		if (!m->vals) continue;
		dm = mem_add(d, m->name, strlen(m->name));
		dm->type = m->type;
		for (v = m->vals; v; v = v->next) {
			Val *dv = val_put(dm, v->idx);
			dv->n = v->n;
			memcpy(dv->c, v->c, 2);
			dv->len = v->len;
			if (v->p) { dv->p = malloc((size_t)v->len + 1); memcpy(dv->p, v->p, (size_t)v->len + 1); }
			if (v->sub) dv->sub = unit_dup(v->sub, d);
		}
	}
	return d;
}

/* ---------------------------------------------------------------- text format */

typedef struct { char *p; size_t n, cap; } Buf;
static void bput(Buf *b, const void *s, size_t n)
{
	if (b->n + n + 1 > b->cap) {
		b->cap = (b->n + n + 1) * 2;
		b->p = realloc(b->p, b->cap);
	}
	memcpy(b->p + b->n, s, n);
	b->n += n;
	b->p[b->n] = 0;
}
static void bprintf(Buf *b, const char *fmt, ...)
{
	char tmp[64];
	va_list ap;
	int n;
	va_start(ap, fmt);
	n = vsnprintf(tmp, sizeof tmp, fmt, ap);
	va_end(ap);
	bput(b, tmp, (size_t)n);
}
static void bindent(Buf *b, int ind) { int i; for (i = 0; i < ind * 4; i++) bput(b, " ", 1); }
static void bquote(Buf *b, const char *s, size_t n)
{
	size_t i;
	bput(b, "\"", 1);
	for (i = 0; i < n; i++) {
		unsigned char c = (unsigned char)s[i];
		if (c == '"' || c == '\\') { bput(b, "\\", 1); bput(b, &s[i], 1); }
		else if (c < 0x20 || c == 0x7f) bprintf(b, "\\x%02x", c);
		else bput(b, &s[i], 1);
	}
	bput(b, "\"", 1);
}
static int bare_name(const char *s)
{
	if (!*s) return 0;
	for (; *s; s++)
		if ((unsigned char)*s <= ' ' || strchr(":;()[]\"#<>", *s)) return 0;
	return 1;
}
static void write_unit(Buf *b, const Unit *u, int ind)
{
	const Mem *m;
	bput(b, "(\n", 2);
	for (m = u->mems; m; m = m->next) {
		const Val *v;
		int next = 0;
		if (!m->vals) continue;
		bindent(b, ind + 1);
		bprintf(b, "%s ", type_names[m->type]);
		if (bare_name(m->name)) bput(b, m->name, strlen(m->name));
		else bquote(b, m->name, strlen(m->name));
		bput(b, ":", 1);
		for (v = m->vals; v; v = v->next) {
			int i;
			bput(b, " ", 1);
			if (v->idx != next) bprintf(b, "[%d] ", v->idx);
			next = v->idx + 1;
			switch (m->type) {
			case T_BOOL: case T_SHORT: case T_LONG: case T_LONGLONG:
				bprintf(b, "%lld", (long long)v->n.i); break;
			case T_USHORT: case T_ULONG: case T_ULONGLONG:
				bprintf(b, "%llu", (unsigned long long)v->n.u); break;
			case T_CHAR: case T_UCHAR:
				bprintf(b, "%u", (unsigned char)v->c[0]); break;
			case T_FLOAT: bprintf(b, "%.9g", (double)v->n.f); break;
			case T_DOUBLE: bprintf(b, "%.17g", v->n.d); break;
			case T_STRING: case T_STRINGCRYPT: bquote(b, v->p, (size_t)v->len); break;
			case T_FILE: case T_BIN: case T_BINCRYPT:
				bput(b, "<", 1);
				for (i = 0; i < v->len; i++) bprintf(b, "%02x", (unsigned char)v->p[i]);
				bput(b, ">", 1);
				break;
			default:
				write_unit(b, v->sub, ind + 1);
				break;
			}
		}
		bput(b, " ;\n", 3);
	}
	bindent(b, ind);
	bput(b, ")", 1);
}
static char *unit_text(const Unit *u, size_t *len)
{
	Buf b = { 0 };
	locale_t old = uselocale(g_cloc);
	write_unit(&b, u, 0);
	bput(&b, "\n", 1);
	uselocale(old);
	*len = b.n;
	return b.p;
}

typedef struct { const char *s; size_t n, i; } Parser;
static void skip_ws(Parser *p)
{
	while (p->i < p->n) {
		char c = p->s[p->i];
		if (c == '#') { while (p->i < p->n && p->s[p->i] != '\n') p->i++; }
		else if (c == ' ' || c == '\t' || c == '\r' || c == '\n') p->i++;
		else break;
	}
}
static int hexval(char c)
{
	if (c >= '0' && c <= '9') return c - '0';
	if (c >= 'a' && c <= 'f') return c - 'a' + 10;
	if (c >= 'A' && c <= 'F') return c - 'A' + 10;
	return -1;
}
/* "..." at the current position into a new buffer; NULL on a syntax error */
static char *parse_quoted(Parser *p, int *len)
{
	Buf b = { 0 };
	bput(&b, "", 0);
	if (p->i >= p->n || p->s[p->i] != '"') return free(b.p), NULL;
	for (p->i++; p->i < p->n && p->s[p->i] != '"'; p->i++) {
		char c = p->s[p->i];
		if (c == '\\' && p->i + 1 < p->n) {
			c = p->s[++p->i];
			if (c == 'n') c = '\n';
			else if (c == 'r') c = '\r';
			else if (c == 't') c = '\t';
			else if (c == 'x' && p->i + 2 < p->n && hexval(p->s[p->i + 1]) >= 0 && hexval(p->s[p->i + 2]) >= 0) {
				c = (char)(hexval(p->s[p->i + 1]) * 16 + hexval(p->s[p->i + 2]));
				p->i += 2;
			}
		}
		bput(&b, &c, 1);
	}
	if (p->i >= p->n) return free(b.p), NULL;
	p->i++;
	*len = (int)b.n;
	return b.p;
}
static char *parse_hex(Parser *p, int *len)
{
	Buf b = { 0 };
	bput(&b, "", 0);
	if (p->i >= p->n || p->s[p->i] != '<') return free(b.p), NULL;
	for (p->i++;;) {
		char c;
		skip_ws(p);
		if (p->i >= p->n) return free(b.p), NULL;
		if (p->s[p->i] == '>') break;
		if (p->i + 1 >= p->n || hexval(p->s[p->i]) < 0 || hexval(p->s[p->i + 1]) < 0) return free(b.p), NULL;
		c = (char)(hexval(p->s[p->i]) * 16 + hexval(p->s[p->i + 1]));
		bput(&b, &c, 1);
		p->i += 2;
	}
	p->i++;
	*len = (int)b.n;
	return b.p;
}
/* a bare word (number, type name or name) */
static size_t word(Parser *p, const char **w)
{
	size_t st = p->i;
	while (p->i < p->n && (unsigned char)p->s[p->i] > ' ' && !strchr(":;()[]\"#<>", p->s[p->i])) p->i++;
	*w = p->s + st;
	return p->i - st;
}
static Unit *parse_unit(Parser *p, Unit *parent);
static int parse_value(Parser *p, Mem *m, Val *v, Unit *u)
{
	const char *w;
	char tmp[64], *end;
	size_t n;
	switch (m->type) {
	case T_STRING: case T_STRINGCRYPT:
		return (v->p = parse_quoted(p, &v->len)) != NULL;
	case T_FILE: case T_BIN: case T_BINCRYPT:
		return (v->p = parse_hex(p, &v->len)) != NULL;
	case T_STRUCT: case T_DATAUNIT:
		return (v->sub = parse_unit(p, u)) != NULL;
	case T_CHAR: case T_UCHAR:
		if (p->i < p->n && p->s[p->i] == '"') {
			int len;
			char *s = parse_quoted(p, &len);
			if (!s) return 0;
			v->c[0] = s[0];
			free(s);
			return 1;
		}
		break;
	}
	n = word(p, &w);
	if (n == 0 || n >= sizeof tmp) return 0;
	memcpy(tmp, w, n);
	tmp[n] = 0;
	errno = 0;
	switch (m->type) {
	case T_BOOL:
		if (strcmp(tmp, "true") == 0 || strcmp(tmp, "TRUE") == 0) { v->n.i = 1; return 1; }
		if (strcmp(tmp, "false") == 0 || strcmp(tmp, "FALSE") == 0) { v->n.i = 0; return 1; }
		v->n.i = strtoll(tmp, &end, 10) != 0;
		break;
	case T_SHORT: case T_LONG: case T_LONGLONG: v->n.i = strtoll(tmp, &end, 10); break;
	case T_USHORT: case T_ULONG: case T_ULONGLONG: v->n.u = strtoull(tmp, &end, 10); break;
	case T_CHAR: case T_UCHAR: v->c[0] = (char)strtol(tmp, &end, 10); break;
	/* ERANGE: an underflow (a subnormal or 0) is kept, only an overflow (inf) is refused */
	case T_FLOAT: v->n.f = strtof(tmp, &end); if (!isinf(v->n.f)) errno = 0; break;
	case T_DOUBLE: v->n.d = strtod(tmp, &end); if (!isinf(v->n.d)) errno = 0; break;
	default: return 0;
	}
	return *end == 0 && errno == 0;
}
static Unit *parse_unit(Parser *p, Unit *parent)
{
	Unit *u;
	skip_ws(p);
	if (p->i >= p->n || p->s[p->i] != '(') return NULL;
	p->i++;
	u = unit_new(parent);
	for (;;) {
		const char *w;
		char *name;
		size_t n;
		int t, len, idx = 0;
		Mem *m;
		skip_ws(p);
		if (p->i >= p->n) goto bad;
		if (p->s[p->i] == ')') { p->i++; return u; }
		n = word(p, &w);
		for (t = 1; t < T_MAX; t++)
			if (strlen(type_names[t]) == n && memcmp(type_names[t], w, n) == 0) break;
		if (t == T_MAX) goto bad;
		skip_ws(p);
		if (p->i < p->n && p->s[p->i] == '"') {
			if (!(name = parse_quoted(p, &len))) goto bad;
		}
		else {
			n = word(p, &w);
			name = strndup(w, n);
			len = (int)n;
		}
		skip_ws(p);
		if (len == 0 || p->i >= p->n || p->s[p->i] != ':' || (mem_find(u, name, (size_t)len) != NULL)) {
			free(name);
			goto bad;
		}
		p->i++;
		m = mem_add(u, name, (size_t)len);
		free(name);
		m->type = t;
		for (;;) {
			skip_ws(p);
			if (p->i >= p->n) goto bad;
			if (p->s[p->i] == ';') { p->i++; break; }
			if (p->s[p->i] == '[') {
				char *end;
				p->i++;
				n = word(p, &w);
				idx = (int)strtol(w, &end, 10);
				if (n == 0 || end != w + n || idx < 0 || p->i >= p->n || p->s[p->i] != ']') goto bad;
				p->i++;
				skip_ws(p);
			}
			if (val_find(m, idx) || !parse_value(p, m, val_put(m, idx), u)) goto bad;
			idx++;
		}
	}
bad:
	unit_free(u);
	return NULL;
}
/* parses the next unit of text; *used gets the bytes consumed. Sets the error on failure. */
static Unit *unit_parse(const char *s, size_t n, size_t *used)
{
	Parser p = { s, n, 0 };
	locale_t old = uselocale(g_cloc);
	Unit *u;
	skip_ws(&p);
	if (p.i >= p.n) { uselocale(old); fail(FecFoamEof, "no more data units"); return NULL; }
	u = parse_unit(&p, NULL);
	uselocale(old);
	if (!u) { fail(FecFoamSyntaxErr, "syntax error near byte %zu", p.i); return NULL; }
	if (used) *used = p.i;
	return u;
}

/* ---------------------------------------------------------------- data unit API */

EXPORT void *FoamCreateDataUnit(void)
{
	Unit *u;
	lock();
	u = unit_new(NULL);
	unlock();
	return u;
}
EXPORT void *FoamDupDataUnit(void *h)
{
	Unit *d = NULL;
	lock();
	if (is_unit(h)) d = unit_dup(h, NULL);
	else fail(FecFoamInvArg, "invalid data unit handle");
	unlock();
	return d;
}
EXPORT void FoamFreeDataUnit(void *h)
{
	lock();
	/* a sub-unit belongs to its parent and goes with it */
	if (is_unit(h) && ((Unit *)h)->parent == NULL) unit_free(h);
	unlock();
}
EXPORT void *FoamReadBuffer(const char *text)
{
	Unit *u = NULL;
	lock();
	if (text) u = unit_parse(text, strlen(text), NULL);
	else fail(FecFoamInvArg, "no text");
	unlock();
	return u;
}
EXPORT int FoamRemove(const char *name, int idx, void *h)
{
	int r = 0;
	Mem *m;
	lock();
	if ((m = mem_get(h, name)) != NULL) {
		if (idx == -1) { vals_free(m); r = 1; }
		else {
			Val **pp = &m->vals;
			while (*pp && (*pp)->idx != idx) pp = &(*pp)->next;
			if (*pp) {
				Val *v = *pp;
				*pp = v->next;
				val_clear(v);
				free(v);
				r = 1;
			}
			else fail(FecFoamInvArg, "member '%s' has no index %d", name, idx);
		}
	}
	unlock();
	return r;
}
EXPORT void *FoamCreateSubUnit(const char *name, int idx, void *h)
{
	Val *v;
	Unit *sub = NULL;
	lock();
	if ((v = set_slot(h, name, idx, T_STRUCT)) != NULL) {
		const char *last;
		sub = v->sub = unit_new(walk(h, name, 0, &last));
	}
	unlock();
	return sub;
}
EXPORT void *FoamInsertAsSubUnit(const char *name, int idx, void *hDest, void *hAdd)
{
	Unit *sub = NULL, *add = hAdd;
	lock();
	if (!is_unit(add)) fail(FecFoamInvArg, "invalid data unit handle");
	else {
		const char *last;
		Unit *u = walk(hDest, name, 1, &last);
		Mem *m = u ? mem_find(u, last, strlen(last)) : NULL;
		Val *v = set_slot(hDest, name, idx, m && m->vals && m->type == T_DATAUNIT ? T_DATAUNIT : T_STRUCT);
		if (v) {
			/* a free-standing unit is taken over; a sub-unit of another unit is copied */
			if (add->parent == NULL && add != hDest) { add->parent = u; sub = add; }
			else sub = unit_dup(add, u);
			v->sub = sub;
		}
	}
	unlock();
	return sub;
}
EXPORT int FoamPackArray(void *h, const char *name)
{
	int n = 0;
	Mem *m;
	lock();
	if ((m = mem_get(h, name)) != NULL) {
		Val *v;
		for (v = m->vals; v; v = v->next) v->idx = n++;
	}
	unlock();
	return n;
}
EXPORT int FoamGetElementType(void *h, const char *name)
{
	int t = T_INVALID;
	Mem *m;
	lock();
	if ((m = mem_get(h, name)) != NULL) t = m->type;
	unlock();
	return t;
}
static int elem_from(Mem *m, char **name, void **en)
{
	while (m && !m->vals) m = m->next;
	*en = m;
	*name = m ? m->name : NULL;
	return m ? m->type : T_INVALID;
}
EXPORT int FoamGetFirstElement(void *h, char **name, void **en)
{
	int t = T_INVALID;
	lock();
	if (is_unit(h)) t = elem_from(((Unit *)h)->mems, name, en);
	else { *en = NULL; *name = NULL; fail(FecFoamInvArg, "invalid data unit handle"); }
	unlock();
	return t;
}
EXPORT int FoamGetNextElement(char **name, void **en)
{
	int t = T_INVALID;
	lock();
	if (*en) t = elem_from(((Mem *)*en)->next, name, en);
	else *name = NULL;
	unlock();
	return t;
}
EXPORT int FoamGetFirstIndex(void *h, const char *name, void **en)
{
	int i = -1;
	Mem *m;
	lock();
	*en = NULL;
	if ((m = mem_get(h, name)) != NULL) { *en = m->vals; i = m->vals->idx; }
	unlock();
	return i;
}
EXPORT int FoamGetNextIndex(void **en)
{
	int i = -1;
	lock();
	if (*en) {
		Val *v = ((Val *)*en)->next;
		*en = v;
		if (v) i = v->idx;
	}
	unlock();
	return i;
}

#define SELECT_NUM(fn, ctype, type, field) \
	EXPORT int FoamArraySelect##fn(ctype *dst, const char *name, int idx, void **units) \
	{ \
		Val *v; \
		int r = 0; \
		lock(); \
		if ((v = sel_slot(units, name, idx, type, NULL)) != NULL) { *dst = (ctype)v->field; r = 1; } \
		unlock(); \
		return r; \
	} \
	EXPORT int FoamSelect##fn(ctype *dst, const char *name, int idx, void **units) \
	{ return FoamArraySelect##fn(dst, name, idx, units); }
SELECT_NUM(Bool, int, T_BOOL, n.i)
SELECT_NUM(Short, int16_t, T_SHORT, n.i)
SELECT_NUM(UShort, uint16_t, T_USHORT, n.u)
SELECT_NUM(Long, int32_t, T_LONG, n.i)
SELECT_NUM(ULong, uint32_t, T_ULONG, n.u)
SELECT_NUM(LongLong, int64_t, T_LONGLONG, n.i)
SELECT_NUM(ULongLong, uint64_t, T_ULONGLONG, n.u)
SELECT_NUM(Float, float, T_FLOAT, n.f)
SELECT_NUM(Double, double, T_DOUBLE, n.d)

/* CHAR hands out a pointer to text (the caller uses its first character); CHAR and UCHAR,
 * both one byte, can be read through either call */
EXPORT int FoamArraySelectChar(char **dst, const char *name, int idx, void **units)
{
	int r = 0, t;
	Val *v;
	lock();
	if ((v = sel_slot(units, name, idx, T_CHAR, &t)) != NULL) { *dst = v->c; r = 1; }
	unlock();
	return r;
}
EXPORT int FoamSelectChar(char **dst, const char *name, int idx, void **units)
{ return FoamArraySelectChar(dst, name, idx, units); }
EXPORT int FoamArraySelectUChar(uint8_t *dst, const char *name, int idx, void **units)
{
	int r = 0, t;
	Val *v;
	lock();
	if ((v = sel_slot(units, name, idx, T_UCHAR, &t)) != NULL) { *dst = (uint8_t)v->c[0]; r = 1; }
	unlock();
	return r;
}
EXPORT int FoamSelectUChar(uint8_t *dst, const char *name, int idx, void **units)
{ return FoamArraySelectUChar(dst, name, idx, units); }
static int select_text(char **dst, const char *name, int idx, void **units, int type)
{
	int r = 0;
	Val *v;
	lock();
	if ((v = sel_slot(units, name, idx, type, NULL)) != NULL) { *dst = v->p; r = 1; }
	unlock();
	return r;
}
EXPORT int FoamArraySelectString(char **dst, const char *name, int idx, void **units)
{ return select_text(dst, name, idx, units, T_STRING); }
EXPORT int FoamSelectString(char **dst, const char *name, int idx, void **units)
{ return select_text(dst, name, idx, units, T_STRING); }
EXPORT int FoamArraySelectStringCrypt(char **dst, const char *name, int idx, void **units)
{ return select_text(dst, name, idx, units, T_STRINGCRYPT); }
EXPORT int FoamSelectStringCrypt(char **dst, const char *name, int idx, void **units)
{ return select_text(dst, name, idx, units, T_STRINGCRYPT); }
EXPORT void *FoamArraySelectSubUnit(const char *name, int idx, void **units)
{
	Unit *sub = NULL;
	lock();
	for (; units && *units && !sub; units++) {
		Mem *m = mem_get(*units, name);
		Val *v;
		if (!m) continue;
		if (!is_sub_type(m->type)) fail(FecFoamInvType, "'%s' is no sub-unit", name);
		else if ((v = val_find(m, idx)) != NULL) sub = v->sub;
		else fail(FecFoamInvArg, "member '%s' has no index %d", name, idx);
	}
	unlock();
	return sub;
}
EXPORT void *FoamSelectSubUnit(const char *name, int idx, void **units)
{ return FoamArraySelectSubUnit(name, idx, units); }
EXPORT int FoamArraySelectFileByName(const char *path, const char *name, int idx, void **units)
{
	int r = 0;
	Val *v;
	lock();
	if ((v = sel_slot(units, name, idx, T_FILE, NULL)) != NULL) {
		FILE *f = path ? fopen(path, "wb") : NULL;
		if (!f) fail(FecAnsiErr, "cannot write '%s': %s", path ? path : "", strerror(errno));
		else {
			r = fwrite(v->p, 1, (size_t)v->len, f) == (size_t)v->len;
			if (fclose(f) != 0 || !r) r = fail(FecAnsiErr, "cannot write '%s'", path);
		}
	}
	unlock();
	return r;
}
EXPORT int FoamSelectFileByName(const char *path, const char *name, int idx, void **units)
{ return FoamArraySelectFileByName(path, name, idx, units); }

#define SET_NUM(fn, ctype, type, field) \
	EXPORT int FoamSet##fn(ctype src, const char *name, int idx, void *h) \
	{ \
		Val *v; \
		lock(); \
		if ((v = set_slot(h, name, idx, type)) != NULL) v->field = src; \
		unlock(); \
		return v != NULL; \
	}
SET_NUM(Short, int16_t, T_SHORT, n.i)
SET_NUM(UShort, uint16_t, T_USHORT, n.u)
SET_NUM(Long, int32_t, T_LONG, n.i)
SET_NUM(ULong, uint32_t, T_ULONG, n.u)
SET_NUM(LongLong, int64_t, T_LONGLONG, n.i)
SET_NUM(ULongLong, uint64_t, T_ULONGLONG, n.u)
SET_NUM(Float, float, T_FLOAT, n.f)
SET_NUM(Double, double, T_DOUBLE, n.d)
SET_NUM(Char, char, T_CHAR, c[0])
SET_NUM(UChar, uint8_t, T_UCHAR, c[0])
EXPORT int FoamSetBool(int src, const char *name, int idx, void *h)
{
	Val *v;
	lock();
	if ((v = set_slot(h, name, idx, T_BOOL)) != NULL) v->n.i = src != 0;
	unlock();
	return v != NULL;
}
static int set_bytes(int type, const void *src, int len, const char *name, int idx, void *h)
{
	Val *v = NULL;
	lock();
	if (len < 0 || (!src && len > 0)) fail(FecFoamInvArg, "invalid data");
	else if ((v = set_slot(h, name, idx, type)) != NULL) {
		v->p = malloc((size_t)len + 1);
		if (len) memcpy(v->p, src, (size_t)len);
		v->p[len] = 0;
		v->len = len;
	}
	unlock();
	return v != NULL;
}
EXPORT int FoamSetString(const char *src, const char *name, int idx, void *h)
{ return set_bytes(T_STRING, src, src ? (int)strlen(src) : -1, name, idx, h); }
EXPORT int FoamSetStringCrypt(const char *src, const char *name, int idx, void *h)
{ return set_bytes(T_STRINGCRYPT, src, src ? (int)strlen(src) : -1, name, idx, h); }
EXPORT int FoamSetBin(const uint8_t *src, int len, const char *name, int idx, void *h)
{ return set_bytes(T_BIN, src, len, name, idx, h); }
EXPORT int FoamSetBinCrypt(const uint8_t *src, int len, const char *name, int idx, void *h)
{ return set_bytes(T_BINCRYPT, src, len, name, idx, h); }
EXPORT int FoamSetFileByName(const char *path, const char *name, int idx, void *h)
{
	Buf b = { 0 };
	char tmp[4096];
	size_t n;
	int r;
	FILE *f = path ? fopen(path, "rb") : NULL;
	if (!f) return fail(FecFileNotFound, "cannot read '%s': %s", path ? path : "", strerror(errno));
	bput(&b, "", 0);
	while ((n = fread(tmp, 1, sizeof tmp, f)) > 0) bput(&b, tmp, n);
	fclose(f);
	r = set_bytes(T_FILE, b.p, (int)b.n, name, idx, h);
	free(b.p);
	return r;
}

/* ---------------------------------------------------------------- connections */

enum { C_FILE = 1, C_TCP, C_LISTEN };
#define CONN_MAGIC 0x434f4e4eu
typedef int (*OnConnect)(char **conn, void *hCon, void *arg);
typedef struct Conn {
	unsigned magic;
	int kind;
	char *path;         /* C_FILE */
	long off;           /* C_FILE: where the next receive starts */
	int fd;             /* C_TCP, C_LISTEN */
	char name[64];
	uint16_t port;
	OnConnect cb;       /* C_LISTEN */
	void *arg;
	pthread_t thr;
	struct Conn *next;
} Conn;
static Conn *g_conns;

static Conn *conn_new(int kind)
{
	Conn *c = calloc(1, sizeof *c);
	c->magic = CONN_MAGIC;
	c->kind = kind;
	c->fd = -1;
	lock();
	c->next = g_conns;
	g_conns = c;
	unlock();
	return c;
}
static int conn_ok(Conn *c)
{
	Conn *p;
	lock();
	for (p = g_conns; p && p != c; p = p->next) ;
	unlock();
	return p && c->magic == CONN_MAGIC;
}
static void conn_free(Conn *c)
{
	Conn **pp;
	lock();
	for (pp = &g_conns; *pp && *pp != c; pp = &(*pp)->next) ;
	if (*pp) *pp = c->next;
	unlock();
	if (c->fd >= 0) close(c->fd);
	free(c->path);
	c->magic = 0;
	free(c);
}
static void sock_names(Conn *c)
{
	struct sockaddr_in a;
	socklen_t l = sizeof a;
	if (getsockname(c->fd, (struct sockaddr *)&a, &l) == 0) {
		c->port = ntohs(a.sin_port);
		inet_ntop(AF_INET, &a.sin_addr, c->name, sizeof c->name);
	}
}
/* "tcp/<port>/<host>", "tcp/<port>", "<host>:<port>", ":<port>" or "<port>" */
static int tcp_addr(const char *dest, struct sockaddr_in *a)
{
	char host[256] = "127.0.0.1";
	const char *colon;
	long port;
	char *end;
	struct addrinfo hints = { 0 }, *res;
	if (strncmp(dest, "tcp/", 4) == 0) {
		port = strtol(dest + 4, &end, 10);
		if (end == dest + 4 || (*end && *end != '/')) return 0;
		if (*end == '/' && end[1]) snprintf(host, sizeof host, "%s", end + 1);
	}
	else {
		colon = strrchr(dest, ':');
		if (colon && colon != dest) snprintf(host, sizeof host, "%.*s", (int)(colon - dest), dest);
		colon = colon ? colon + 1 : dest;
		port = strtol(colon, &end, 10);
		if (end == colon || *end) return 0;
	}
	if (port < 0 || port > 65535) return 0;
	hints.ai_family = AF_INET;
	if (getaddrinfo(host, NULL, &hints, &res) != 0) return 0;
	*a = *(struct sockaddr_in *)res->ai_addr;
	freeaddrinfo(res);
	a->sin_port = htons((uint16_t)port);
	return 1;
}
static int refused_type(const char *dest)
{
	return strncmp(dest, "udp/", 4) == 0 || strncmp(dest, "snfs/", 5) == 0;
}
static void *connect_to(const char *dest, unsigned ms)
{
	struct sockaddr_in a;
	Conn *c;
	int fd, r;
	if (!dest) { fail(FecFoamInvArg, "no destination"); return NULL; }
	if (strncmp(dest, "file/", 5) == 0) {
		if (!dest[5]) { fail(FecFoamInvArg, "no file name"); return NULL; }
		c = conn_new(C_FILE);
		c->path = strdup(dest + 5);
		return c;
	}
	if (refused_type(dest) || !tcp_addr(dest, &a)) {
		fail(FecFoamInvConnType, "unsupported destination '%s'", dest);
		return NULL;
	}
	fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC | (ms ? SOCK_NONBLOCK : 0), 0);
	r = connect(fd, (struct sockaddr *)&a, sizeof a);
	if (r != 0 && ms && errno == EINPROGRESS) {
		struct pollfd pf = { fd, POLLOUT, 0 };
		int e = 0;
		socklen_t l = sizeof e;
		r = poll(&pf, 1, (int)ms);
		if (r == 0) { close(fd); fail(FecFoamTimeout, "connect to '%s' timed out", dest); return NULL; }
		getsockopt(fd, SOL_SOCKET, SO_ERROR, &e, &l);
		r = e ? -1 : 0;
		errno = e;
	}
	if (r != 0) {
		fail(FecSockErr, "connect to '%s': %s", dest, strerror(errno));
		close(fd);
		return NULL;
	}
	if (ms) fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) & ~O_NONBLOCK);
	c = conn_new(C_TCP);
	c->fd = fd;
	sock_names(c);
	return c;
}
EXPORT void *FoamConnect(const char *dest)
{
	return connect_to(dest, 0);
}
EXPORT void *FoamConnectTcpTimeout(const char *dest, uint32_t ms)
{
	return connect_to(dest, ms ? ms : 1);
}

typedef struct { OnConnect cb; void *arg; Conn *cli; char peer[80]; } Accepted;
static void *client_thread(void *p)
{
	Accepted *a = p;
	char *peer = a->peer;
	/* the callback owns the client connection from here on (it disconnects it) */
	a->cb(&peer, a->cli, a->arg);
	free(a);
	return NULL;
}
static void *listen_thread(void *p)
{
	Conn *lis = p;
	for (;;) {
		struct sockaddr_in a;
		socklen_t l = sizeof a;
		pthread_t t;
		Accepted *ac;
		int fd = accept4(lis->fd, (struct sockaddr *)&a, &l, SOCK_CLOEXEC);
		if (fd < 0) {
			if (errno == EINTR || errno == ECONNABORTED) continue;
			break;
		}
		ac = calloc(1, sizeof *ac);
		ac->cb = lis->cb;
		ac->arg = lis->arg;
		ac->cli = conn_new(C_TCP);
		ac->cli->fd = fd;
		sock_names(ac->cli);
		snprintf(ac->peer, sizeof ac->peer, "%s:%u", inet_ntoa(a.sin_addr), ntohs(a.sin_port));
		if (pthread_create(&t, NULL, client_thread, ac) == 0) pthread_detach(t);
		else { conn_free(ac->cli); free(ac); }
	}
	return NULL;
}
/* itf as for TCP connections ("host:port", port 0 picks a free one); cb runs on its own thread
 * for every client that connects */
EXPORT void *FoamListen(const char *itf, OnConnect cb, void *arg, int flags)
{
	struct sockaddr_in a;
	Conn *c;
	int fd, one = 1;
	(void)flags;
	if (!itf || !cb || refused_type(itf) || strncmp(itf, "file/", 5) == 0 || !tcp_addr(itf, &a)) {
		fail(FecFoamInvConnType, "cannot listen on '%s'", itf ? itf : "");
		return NULL;
	}
	fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
	setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
	if (bind(fd, (struct sockaddr *)&a, sizeof a) != 0 || listen(fd, 16) != 0) {
		fail(FecSockErr, "listen on '%s': %s", itf, strerror(errno));
		close(fd);
		return NULL;
	}
	c = conn_new(C_LISTEN);
	c->fd = fd;
	c->cb = cb;
	c->arg = arg;
	sock_names(c);
	if (pthread_create(&c->thr, NULL, listen_thread, c) != 0) {
		fail(FecSockErr, "no listener thread");
		conn_free(c);
		return NULL;
	}
	return c;
}
EXPORT int FoamDisconnect(void *h)
{
	Conn *c = h;
	if (!conn_ok(c)) return fail(FecFoamInvConnHandle, "invalid connection handle");
	if (c->fd >= 0) shutdown(c->fd, SHUT_RDWR);
	if (c->kind == C_LISTEN) {
		if (!pthread_equal(c->thr, pthread_self())) pthread_join(c->thr, NULL);
	}
	conn_free(c);
	return 1;
}
EXPORT int FoamClientBreak(void *h)
{
	Conn *c = h;
	if (!conn_ok(c)) return fail(FecFoamInvConnHandle, "invalid connection handle");
	/* wakes a receive that waits on this connection */
	if (c->fd >= 0) shutdown(c->fd, SHUT_RDWR);
	return 1;
}
EXPORT uint16_t FoamGetLocalPort(void *h)
{
	Conn *c = h;
	return conn_ok(c) ? c->port : 0;
}
EXPORT const char *FoamGetLocalName(void *h)
{
	Conn *c = h;
	return conn_ok(c) && c->name[0] ? c->name : NULL;
}

static int read_full(int fd, char *p, size_t n)
{
	while (n > 0) {
		ssize_t r = recv(fd, p, n, 0);
		if (r < 0 && errno == EINTR) continue;
		if (r <= 0) return 0;
		p += r;
		n -= (size_t)r;
	}
	return 1;
}
static void *receive(void *h, int secs)
{
	Conn *c = h;
	Unit *u = NULL;
	if (!conn_ok(c) || c->kind == C_LISTEN) { fail(FecFoamInvConnHandle, "invalid connection handle"); return NULL; }
	if (c->kind == C_FILE) {
		Buf b = { 0 };
		char tmp[4096];
		size_t n, used = 0;
		FILE *f = fopen(c->path, "rb");
		if (!f) { fail(FecFileNotFound, "cannot read '%s': %s", c->path, strerror(errno)); return NULL; }
		if (fseek(f, c->off, SEEK_SET) == 0)
			while ((n = fread(tmp, 1, sizeof tmp, f)) > 0) bput(&b, tmp, n);
		fclose(f);
		lock();
		u = unit_parse(b.p ? b.p : "", b.n, &used);
		unlock();
		if (u) c->off += (long)used;
		free(b.p);
		return u;
	}
	else {
		char hdr[24], *end, *text;
		size_t i = 0, len;
		if (secs >= 0) {
			struct pollfd pf = { c->fd, POLLIN, 0 };
			if (poll(&pf, 1, secs * 1000) == 0) { fail(FecFoamTimeout, "receive timed out"); return NULL; }
		}
		while (i + 1 < sizeof hdr && read_full(c->fd, &hdr[i], 1) && hdr[i] != '\n') i++;
		if (i == 0 || i + 1 >= sizeof hdr || hdr[i] != '\n') { fail(FecFoamConnClosed, "connection closed"); return NULL; }
		hdr[i] = 0;
		len = strtoul(hdr, &end, 10);
		if (*end || len > (1u << 30)) { fail(FecFoamInvData, "invalid message header"); return NULL; }
		text = malloc(len + 1);
		if (!read_full(c->fd, text, len)) { free(text); fail(FecFoamConnClosed, "connection closed"); return NULL; }
		lock();
		u = unit_parse(text, len, NULL);
		unlock();
		free(text);
		return u;
	}
}
EXPORT void *FoamReceive(void *h)
{
	return receive(h, -1);
}
EXPORT void *FoamReceiveTimeout(void *h, uint32_t secs)
{
	return receive(h, (int)secs);
}
EXPORT int FoamSend(void *h, void *hData)
{
	Conn *c = h;
	char *text;
	size_t len;
	int r = 0;
	if (!conn_ok(c) || c->kind == C_LISTEN) return fail(FecFoamInvConnHandle, "invalid connection handle");
	lock();
	text = is_unit(hData) ? unit_text(hData, &len) : NULL;
	unlock();
	if (!text) return fail(FecFoamInvArg, "invalid data unit handle");
	if (c->kind == C_FILE) {
		FILE *f = fopen(c->path, "ab");
		if (!f) fail(FecFoamWriteStream, "cannot write '%s': %s", c->path, strerror(errno));
		else {
			r = fwrite(text, 1, len, f) == len;
			if (fclose(f) != 0 || !r) r = fail(FecFoamWriteStream, "cannot write '%s'", c->path);
		}
	}
	else {
		char hdr[24];
		size_t off = 0, hl = (size_t)snprintf(hdr, sizeof hdr, "%zu\n", len);
		r = send(c->fd, hdr, hl, MSG_NOSIGNAL) == (ssize_t)hl;
		while (r && off < len) {
			ssize_t n = send(c->fd, text + off, len - off, MSG_NOSIGNAL);
			if (n < 0 && errno == EINTR) continue;
			if (n <= 0) r = 0;
			else off += (size_t)n;
		}
		if (!r) fail(FecFoamConnBroken, "send: %s", strerror(errno));
	}
	free(text);
	return r;
}

/* ---------------------------------------------------------------- init and errors */

EXPORT int FoamUseSnfs(char **err, void *libHandle)
{
	int r;
	(void)err;
	(void)libHandle;
	lock();
	r = g_snfs++ ? FecInitAgain : FecSuccess;
	unlock();
	return r;
}
EXPORT FecErrInf FecGetErr(void)
{
	return t_err;
}
EXPORT const char *FecGetErrText(FecErrInf e)
{
	static const struct { int code; const char *text; } texts[] = {
		{ FecSuccess, "Operation successful" }, { FecAnsiErr, "C library error" },
		{ FecSockErr, "Socket error" }, { FecNoMemory, "Unable to allocate memory" },
		{ FecInvArg, "Invalid argument" }, { FecFileNotFound, "File not found" },
		{ FecFoamInvConnType, "Invalid connection type" },
		{ FecFoamInvConnHandle, "Invalid connection handle" },
		{ FecFoamConnClosed, "Connection closed" }, { FecFoamInvArg, "Invalid argument" },
		{ FecFoamInvData, "Invalid data" }, { FecFoamInvType, "Invalid type" },
		{ FecFoamWriteStream, "Write error" }, { FecFoamSyntaxErr, "Syntax error" },
		{ FecFoamEof, "End of data" }, { FecFoamConnBroken, "Connection broken" },
		{ FecFoamTimeout, "Timeout" }, { FecInitAgain, "Initialized again" },
	};
	size_t i;
	for (i = 0; i < sizeof texts / sizeof texts[0]; i++)
		if (texts[i].code == e.code) return texts[i].text;
	snprintf(t_text, sizeof t_text, "Error %d", e.code);
	return t_text;
}
EXPORT const char *FecGetErrMsg(void)
{
	return t_err.code ? t_msg : FecGetErrText(t_err);
}
