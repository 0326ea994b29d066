/*
 * Stand-in for the alarm server's database as the alarm client's connection manager (011) reaches
 * it: the ODBC driver registered as "Torleren Alarm Driver", which 011 opens with
 *   DRIVER={Torleren Alarm Driver};Server=<server>;SystemsXml=<systems.xml>;[UID=<user>;PWD=<pw>;]
 * The real database is not here. This driver keeps the tables in SQLite instead: the systems.xml
 * the connection string names gives, on the <System name="<server>"> element, a `database`
 * attribute naming a plain SQL script (relative to the systems.xml folder). The database is a
 * SQLite file next to the script, the script's path with the extension `.db`, which every process
 * opening the driver shares (the client's 011 and OPC stand-in, and the alarm server stand-in
 * stubs/RalriFenServer): a connection finding it missing, or older than the script, builds it from
 * the script first (see open_database()).
 *
 * Only what Mono's System.Data.Odbc calls through unixODBC for these statements is here: connect
 * and disconnect, direct or prepared execution with `?` parameters, the result's columns (names,
 * types), fetch and get data, row counts, more results, diagnostics, and the info and attributes
 * asked on the way. The SQL forms 011 sends that SQLite does not take are rewritten (see
 * translate()).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#include <sqlite3.h>
#include <sql.h>
#include <sqlext.h>
#include <sqlucode.h>

#define DRIVER_TAG "[Torleren][Alarm Driver] "

/* ---------------------------------------------------------------- growing strings */

typedef struct { char *p; size_t n, cap; } Buf;

static void buf_add(Buf *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap) {
        b->cap = (b->n + n + 1) * 2;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->n, s, n);
    b->n += n;
    b->p[b->n] = 0;
}

static void buf_str(Buf *b, const char *s) { buf_add(b, s, strlen(s)); }

/* ---------------------------------------------------------------- UTF-16 <-> UTF-8 */

/* SQLWCHAR text (len in characters, or SQL_NTS) as a new UTF-8 string. */
static char *from_w(const SQLWCHAR *w, SQLINTEGER len)
{
    if (w == NULL) return strdup("");
    if (len == SQL_NTS) for (len = 0; w[len]; len++) ;
    char *out = malloc((size_t)len * 3 + 1), *o = out;
    for (SQLINTEGER i = 0; i < len; i++) {
        unsigned long c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | ((c >> 12) & 0x3F)); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

/* UTF-8 text as UTF-16 units into out (when not NULL); returns the number of units. */
static size_t to_w(const char *s, size_t n, SQLWCHAR *out)
{
    size_t units = 0;
    const unsigned char *p = (const unsigned char *)s, *end = p + n;
    while (p < end) {
        unsigned long c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && p < end) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out) { out[units] = (SQLWCHAR)(0xD800 + ((c - 0x10000) >> 10)); out[units + 1] = (SQLWCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            units += 2;
        } else {
            if (out) out[units] = (SQLWCHAR)c;
            units++;
        }
    }
    return units;
}

/* Copies a UTF-8 string into a SQLWCHAR buffer of cap characters, NUL-terminated; *len gets
   the full length in characters. Returns 1 when the text was cut. */
static int put_w(const char *s, SQLWCHAR *buf, SQLLEN cap, SQLLEN *len)
{
    size_t n = strlen(s ? s : "");
    SQLWCHAR *w = malloc((n + 1) * sizeof(SQLWCHAR));
    size_t units = to_w(s ? s : "", n, w);
    if (len) *len = (SQLLEN)units;
    int cut = 0;
    if (buf && cap > 0) {
        size_t copy = units;
        if ((SQLLEN)copy > cap - 1) { copy = (size_t)cap - 1; cut = 1; }
        memcpy(buf, w, copy * sizeof(SQLWCHAR));
        buf[copy] = 0;
    } else if (units > 0 && buf) cut = 1;
    free(w);
    return cut;
}

/* ---------------------------------------------------------------- handles and diagnostics */

typedef struct {
    int present;
    char state[6];
    char *text;
} Diag;

typedef struct {
    Diag diag;
    SQLINTEGER version;
} Env;

typedef struct {
    Diag diag;
    sqlite3 *db;
    int lockfd;          /* the database's lock file, read-locked while the connection is open */
} Dbc;

typedef struct {
    char *name;          /* result column name (the alias when there is one) */
    SQLSMALLINT type;    /* SQL data type */
    int is_unsigned;
} Col;

/* A parameter as SQLBindParameter binds it; its value is read when the statement runs. */
typedef struct {
    int bound;
    SQLSMALLINT ctype, sqltype;
    SQLPOINTER value;
    SQLLEN buflen;
    SQLLEN *ind;
} Param;

typedef struct {
    Diag diag;
    Dbc *dbc;
    char *prepared;       /* the statement SQLPrepare was given, which SQLExecute runs */
    Param *params;        /* the bound parameters, by number - 1 */
    int nparams;
    int ncols;
    Col *cols;
    sqlite3_value **vals; /* the result's rows, ncols values each */
    long nrows, cap, row;
    SQLLEN rowcount;
    int gd_col;           /* SQLGetData state: the column last read, how far, whether all of it */
    size_t gd_off;
    int gd_done;
} Stmt;

static void diag_clear(Diag *d)
{
    free(d->text);
    d->text = NULL;
    d->present = 0;
}

static SQLRETURN diag_set(Diag *d, SQLRETURN rc, const char *state, const char *fmt, ...)
{
    char msg[2048];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    diag_clear(d);
    d->present = 1;
    snprintf(d->state, sizeof d->state, "%s", state);
    d->text = malloc(strlen(DRIVER_TAG) + strlen(msg) + 1);
    strcpy(d->text, DRIVER_TAG);
    strcat(d->text, msg);
    return rc;
}

static Diag *diag_of(SQLSMALLINT type, SQLHANDLE h)
{
    if (h == NULL) return NULL;
    switch (type) {
    case SQL_HANDLE_ENV: return &((Env *)h)->diag;
    case SQL_HANDLE_DBC: return &((Dbc *)h)->diag;
    case SQL_HANDLE_STMT: return &((Stmt *)h)->diag;
    default: return NULL;
    }
}

/* ---------------------------------------------------------------- the database file */

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    Buf b = {0};
    char chunk[65536];
    size_t n;
    buf_add(&b, "", 0);
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) buf_add(&b, chunk, n);
    fclose(f);
    return b.p;
}

/* The database file of a script: the script's path with its extension replaced by .db. NULL
   when the script itself ends in .db. */
static char *db_path_of(const char *script)
{
    const char *slash = strrchr(script, '/');
    const char *dot = strrchr(slash ? slash + 1 : script, '.');
    if (dot && strcasecmp(dot, ".db") == 0) return NULL;
    size_t stem = dot && dot != (slash ? slash + 1 : script) ? (size_t)(dot - script) : strlen(script);
    char *db = malloc(stem + 4);
    memcpy(db, script, stem);
    strcpy(db + stem, ".db");
    return db;
}

/* Removes path + suffix, when it is there. */
static void remove_file(const char *path, const char *suffix)
{
    char *name = malloc(strlen(path) + strlen(suffix) + 1);
    strcpy(name, path);
    strcat(name, suffix);
    unlink(name);
    free(name);
}

/* Builds the database file from the script: into <db>.tmp, renamed to <db> once complete, so a
   half-built database is never opened. The caller holds the lock file and knows that no connection
   has the database open. Returns 0 with the reason in err. */
static int build_database(const char *script, const char *dbpath, char *err, size_t errlen)
{
    char *sql = read_file(script);
    if (!sql) { snprintf(err, errlen, "cannot read the database script %s", script); return 0; }
    char *tmp = malloc(strlen(dbpath) + 5);
    strcpy(tmp, dbpath);
    strcat(tmp, ".tmp");
    static const char *const sidecars[] = {"", "-journal", "-wal", "-shm"};
    for (int i = 0; i < 4; i++) remove_file(tmp, sidecars[i]);

    sqlite3 *db = NULL;
    char *msg = NULL;
    int ok = 0;
    int rc = sqlite3_open_v2(tmp, &db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, NULL);
    if (rc != SQLITE_OK) snprintf(err, errlen, "cannot create %s: %s", tmp, sqlite3_errmsg(db));
    else if ((rc = sqlite3_exec(db, "PRAGMA journal_mode = MEMORY; PRAGMA synchronous = OFF", NULL, NULL, &msg)) != SQLITE_OK ||
             (rc = sqlite3_exec(db, sql, NULL, NULL, &msg)) != SQLITE_OK)
        snprintf(err, errlen, "the database script %s fails: %s", script, msg ? msg : sqlite3_errmsg(db));
    /* write-ahead logging, so that one process reads while another writes; it stays the file's mode */
    else if ((rc = sqlite3_exec(db, "PRAGMA journal_mode = WAL", NULL, NULL, &msg)) != SQLITE_OK)
        snprintf(err, errlen, "cannot set up %s: %s", tmp, msg ? msg : sqlite3_errmsg(db));
    else ok = 1;
    sqlite3_free(msg);
    if (sqlite3_close(db) != SQLITE_OK && ok) { snprintf(err, errlen, "cannot close %s", tmp); ok = 0; }
    if (ok) {
        /* what a process that died with the old database open left behind belongs to that one */
        for (int i = 1; i < 4; i++) remove_file(dbpath, sidecars[i]);
        if (rename(tmp, dbpath) != 0) { snprintf(err, errlen, "cannot rename %s to %s: %s", tmp, dbpath, strerror(errno)); ok = 0; }
    }
    if (!ok) for (int i = 0; i < 4; i++) remove_file(tmp, sidecars[i]);
    free(tmp);
    free(sql);
    return ok;
}

static int older(const struct timespec *a, const struct timespec *b)
{
    return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

/*
 * Opens the database of a script, <script minus extension>.db, building it first when it is
 * missing or older than the script. All of it happens under an exclusive flock on <db>.lock, so
 * that processes starting together build it once.
 *
 * "Older" is by the time it was built, kept as the modification time of <db>.lock (the .db file's
 * own time moves with each write, which would hide a change of the script made in between). A
 * lock file just made has no such time; then the .db file's time is taken.
 *
 * Each open connection also holds a read lock (an open-file-description lock, one per connection)
 * on the lock file's first byte: the database is built again only when nobody holds one, since a
 * connection still open on the replaced file would share its journal files with the new one. An
 * outdated database in use stays until no connection has it open. Returns NULL with the reason in
 * err; *lockfd gets the lock file.
 */
static sqlite3 *open_database(const char *script, int *lockfd, char *err, size_t errlen)
{
    struct stat ss, ds;
    sqlite3 *db = NULL;
    *lockfd = -1;
    if (stat(script, &ss) != 0) { snprintf(err, errlen, "cannot read the database script %s", script); return NULL; }
    char *dbpath = db_path_of(script);
    if (!dbpath) { snprintf(err, errlen, "the database script %s must not end in .db (its database is <script>.db)", script); return NULL; }
    char *lockpath = malloc(strlen(dbpath) + 6);
    strcpy(lockpath, dbpath);
    strcat(lockpath, ".lock");
    int created = 0;
    int fd = open(lockpath, O_RDWR | O_CLOEXEC);
    if (fd < 0 && errno == ENOENT) { fd = open(lockpath, O_RDWR | O_CREAT | O_CLOEXEC, 0666); created = 1; }
    if (fd < 0) { snprintf(err, errlen, "cannot open %s: %s", lockpath, strerror(errno)); goto done; }
    int rc;
    while ((rc = flock(fd, LOCK_EX)) != 0 && errno == EINTR) ;
    if (rc != 0) { snprintf(err, errlen, "cannot lock %s: %s", lockpath, strerror(errno)); goto fail; }

    struct stat ls;
    int have = stat(dbpath, &ds) == 0;
    if (stat(script, &ss) != 0 || fstat(fd, &ls) != 0) { snprintf(err, errlen, "cannot read the database script %s", script); goto fail; }
    if (!have || older(created ? &ds.st_mtim : &ls.st_mtim, &ss.st_mtim)) {
        struct flock probe = {.l_type = F_WRLCK, .l_whence = SEEK_SET, .l_start = 0, .l_len = 1};
        int in_use = fcntl(fd, F_OFD_SETLK, &probe) != 0 && (errno == EAGAIN || errno == EACCES);
        if (!in_use) {
            /* the build time, as the file system keeps times, taken before the script is read */
            struct timespec built[2];
            clock_gettime(CLOCK_REALTIME_COARSE, &built[0]);
            built[1] = built[0];
            if (!build_database(script, dbpath, err, errlen)) goto fail;
            futimens(fd, built);
        } else if (!have) {
            snprintf(err, errlen, "%s was deleted while connections had it open; close them (stop the processes using it) first", dbpath);
            goto fail;
        }
    }
    struct flock reading = {.l_type = F_RDLCK, .l_whence = SEEK_SET, .l_start = 0, .l_len = 1};
    fcntl(fd, F_OFD_SETLK, &reading);
    flock(fd, LOCK_UN);

    if (sqlite3_open_v2(dbpath, &db, SQLITE_OPEN_READWRITE, NULL) != SQLITE_OK) {
        snprintf(err, errlen, "cannot open %s: %s", dbpath, sqlite3_errmsg(db));
        sqlite3_close(db);
        db = NULL;
        goto fail;
    }
    /* the other process's writer is waited for, not failed on */
    sqlite3_busy_timeout(db, 5000);
    *lockfd = fd;
    goto done;
fail:
    close(fd);
done:
    free(lockpath);
    free(dbpath);
    return db;
}

/* ---------------------------------------------------------------- systems.xml */

static char *xml_decode(const char *s, size_t n)
{
    char *out = malloc(n + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        if (s[i] == '&') {
            static const struct { const char *ent; char c; } ents[] = {
                {"&amp;", '&'}, {"&lt;", '<'}, {"&gt;", '>'}, {"&quot;", '"'}, {"&apos;", '\''}};
            size_t k;
            for (k = 0; k < 5; k++) {
                size_t len = strlen(ents[k].ent);
                if (i + len <= n && strncmp(s + i, ents[k].ent, len) == 0) { *o++ = ents[k].c; i += len - 1; break; }
            }
            if (k < 5) continue;
        }
        *o++ = s[i];
    }
    *o = 0;
    return out;
}

/* The value of attribute `want` in the tag text from p (after the tag name) to the tag's end. */
static char *xml_attr(const char *p, const char *want)
{
    while (*p && *p != '>') {
        while (isspace((unsigned char)*p) || *p == '/') p++;
        const char *name = p;
        while (*p && !isspace((unsigned char)*p) && *p != '=' && *p != '>' && *p != '/') p++;
        size_t nlen = (size_t)(p - name);
        while (isspace((unsigned char)*p)) p++;
        if (*p != '=') { if (nlen == 0 && *p && *p != '>') p++; continue; }
        p++;
        while (isspace((unsigned char)*p)) p++;
        char q = *p;
        if (q != '"' && q != '\'') continue;
        const char *val = ++p;
        while (*p && *p != q) p++;
        if (nlen == strlen(want) && strncmp(name, want, nlen) == 0) return xml_decode(val, (size_t)(p - val));
        if (*p) p++;
    }
    return NULL;
}

/* Finds <System name="server" database="..."> in the systems.xml and returns the database
   script's full path, or NULL with the reason in err. */
static char *database_of(const char *xmlpath, const char *server, char *err, size_t errlen)
{
    char *xml = read_file(xmlpath);
    if (!xml) { snprintf(err, errlen, "cannot read the systems file %s", xmlpath); return NULL; }
    char *found = NULL, *db = NULL;
    for (const char *p = strchr(xml, '<'); p && !found; p = strchr(p + 1, '<')) {
        if (strncmp(p, "<!--", 4) == 0) { p = strstr(p, "-->"); if (!p) break; continue; }
        if (strncmp(p, "<System", 7) != 0 || !(isspace((unsigned char)p[7]) || p[7] == '>' || p[7] == '/')) continue;
        char *name = xml_attr(p + 7, "name");
        if (name && strcasecmp(name, server) == 0) {
            found = name;
            db = xml_attr(p + 7, "database");
        } else free(name);
    }
    free(xml);
    if (!found) { snprintf(err, errlen, "no System named '%s' in %s", server, xmlpath); return NULL; }
    free(found);
    if (!db || !*db) { snprintf(err, errlen, "the System '%s' in %s has no database attribute", server, xmlpath); free(db); return NULL; }
    char *full;
    if (db[0] == '/') full = strdup(db);
    else {
        const char *slash = strrchr(xmlpath, '/');
        size_t dirlen = slash ? (size_t)(slash - xmlpath) + 1 : 0;
        full = malloc(dirlen + strlen(db) + 1);
        memcpy(full, xmlpath, dirlen);
        strcpy(full + dirlen, db);
    }
    free(db);
    char *real = realpath(full, NULL);
    if (real) { free(full); return real; }
    return full;
}

/* ---------------------------------------------------------------- SQL functions */

/* MOD(a, b) as the alarm server's SQL has it: the integer remainder of integers (SQLite's own mod
   is a floating-point function). */
static void fn_mod(sqlite3_context *ctx, int argc, sqlite3_value **argv)
{
    (void)argc;
    if (sqlite3_value_type(argv[0]) == SQLITE_NULL || sqlite3_value_type(argv[1]) == SQLITE_NULL) { sqlite3_result_null(ctx); return; }
    if (sqlite3_value_numeric_type(argv[0]) == SQLITE_INTEGER && sqlite3_value_numeric_type(argv[1]) == SQLITE_INTEGER) {
        sqlite3_int64 a = sqlite3_value_int64(argv[0]), b = sqlite3_value_int64(argv[1]);
        if (b == 0) sqlite3_result_null(ctx);
        else if (b == -1) sqlite3_result_int64(ctx, 0);
        else sqlite3_result_int64(ctx, a % b);
    } else {
        double b = sqlite3_value_double(argv[1]);
        if (b == 0) sqlite3_result_null(ctx);
        else sqlite3_result_double(ctx, fmod(sqlite3_value_double(argv[0]), b));
    }
}

/* ---------------------------------------------------------------- SQL rewriting */

static int is_ident_start(char c) { return isalpha((unsigned char)c) || c == '_' || (unsigned char)c >= 0x80; }
static int is_ident_char(char c) { return isalnum((unsigned char)c) || c == '_' || c == '$' || (unsigned char)c >= 0x80; }

static int word_is(const char *p, size_t n, const char *w) { return strlen(w) == n && strncasecmp(p, w, n) == 0; }

/* End of the quoted text starting at p (a ' " or [), just past its closing quote. */
static const char *skip_quoted(const char *p)
{
    char close = *p == '[' ? ']' : *p;
    for (p++; *p; p++) {
        if (*p == close) {
            if (close != ']' && p[1] == close) { p++; continue; }
            return p + 1;
        }
    }
    return p;
}

/* A timestamp literal's text in the stand-in's stored form: 'yyyy-mm-dd hh:mm:ss' with the
   fraction of seconds only as long as it has digits other than trailing zeros, so that stored
   timestamps and the literals compare as text. */
static void put_timestamp(Buf *out, const char *s, size_t n)
{
    char *t = strndup(s, n);
    char *dot = strchr(t, '.');
    if (dot) {
        char *end = t + strlen(t);
        while (end > dot + 1 && end[-1] == '0') *--end = 0;
        if (end == dot + 1) *dot = 0;
    }
    buf_str(out, "'");
    buf_str(out, t);
    buf_str(out, "'");
    free(t);
}

static int translate_part(const char *in, size_t len, Buf *out, char *err, size_t errlen);
static const char *find_word(const char *s, const char *e, const char *w);

/*
 * Rewrites the forms 011 sends that SQLite does not take:
 *   SELECT TOP(n) ... / SELECT TOP n ...      -> SELECT ... LIMIT n   (TOP(-1): no limit)
 *   {TS 'yyyy-mm-dd hh:mm:ss.fffffff'}         -> 'yyyy-mm-dd hh:mm:ss.fffffff' (trailing zeros cut)
 *   Table.Column[expr] (an array field)        -> json_extract(Table.Column, '$[' || (expr) || ']')
 *   ... LIKE 'pattern'                         -> ... LIKE 'pattern' ESCAPE '\'  (011 escapes _ with \)
 *   CAST (expr AS BOOL)                        -> ((expr) <> 0)  (SQLite's CAST keeps the number)
 * and, before these, a select-list alias named in WHERE -> (its expression)  (expand_aliases)
 * MOD() is a function of the connection (fn_mod); TRUE, FALSE, UPPER, CASE and parenthesised
 * joins are SQLite's own.
 */
static int translate(const char *sql, Buf *out, char *err, size_t errlen)
{
    const char *p = sql;
    char limit[32] = "";
    while (isspace((unsigned char)*p)) p++;
    if (strncasecmp(p, "SELECT", 6) == 0 && !is_ident_char(p[6])) {
        const char *q = p + 6;
        while (isspace((unsigned char)*q)) q++;
        if (strncasecmp(q, "TOP", 3) == 0 && !is_ident_char(q[3])) {
            q += 3;
            while (isspace((unsigned char)*q)) q++;
            int paren = *q == '(';
            if (paren) q++;
            while (isspace((unsigned char)*q)) q++;
            size_t n = 0;
            if (*q == '-' || *q == '+') limit[n++] = *q++;
            while (isdigit((unsigned char)*q) && n < sizeof limit - 1) limit[n++] = *q++;
            limit[n] = 0;
            while (isspace((unsigned char)*q)) q++;
            if (paren && *q == ')') q++;
            else if (paren) { snprintf(err, errlen, "syntax error in TOP"); return 0; }
            if (!isdigit((unsigned char)limit[n ? n - 1 : 0])) { snprintf(err, errlen, "syntax error in TOP"); return 0; }
            buf_str(out, "SELECT ");
            p = q;
        }
    }
    size_t len = strlen(p);
    while (len > 0 && (isspace((unsigned char)p[len - 1]) || p[len - 1] == ';')) len--;
    if (!translate_part(p, len, out, err, errlen)) return 0;
    if (limit[0]) { buf_str(out, " LIMIT "); buf_str(out, limit); }
    return 1;
}

static int translate_part(const char *in, size_t len, Buf *out, char *err, size_t errlen)
{
    const char *p = in, *end = in + len;
    int after_like = 0;
    while (p < end) {
        if (isspace((unsigned char)*p)) { buf_add(out, p, 1); p++; continue; }
        if (*p == '\'') {
            const char *q = skip_quoted(p);
            buf_add(out, p, (size_t)(q - p));
            p = q;
            if (after_like) {
                const char *r = p;
                while (r < end && isspace((unsigned char)*r)) r++;
                if (!(strncasecmp(r, "ESCAPE", 6) == 0 && !is_ident_char(r[6]))) buf_str(out, " ESCAPE '\\'");
            }
            after_like = 0;
            continue;
        }
        after_like = 0;
        if (*p == '"' || *p == '[') {
            const char *q = skip_quoted(p);
            buf_add(out, p, (size_t)(q - p));
            p = q;
            continue;
        }
        if (*p == '{') {
            const char *q = p + 1;
            while (q < end && isspace((unsigned char)*q)) q++;
            const char *kw = q;
            while (q < end && is_ident_char(*q)) q++;
            int is_ts = word_is(kw, (size_t)(q - kw), "TS");
            while (q < end && isspace((unsigned char)*q)) q++;
            if (!is_ts || *q != '\'') { snprintf(err, errlen, "unsupported ODBC escape: %.40s", p); return 0; }
            const char *lit = q + 1, *litend = skip_quoted(q);
            q = litend;
            while (q < end && isspace((unsigned char)*q)) q++;
            if (*q != '}') { snprintf(err, errlen, "unterminated ODBC escape: %.40s", p); return 0; }
            put_timestamp(out, lit, (size_t)(litend - 1 - lit));
            p = q + 1;
            continue;
        }
        if (is_ident_start(*p)) {
            const char *q = p;
            for (;;) {
                while (q < end && is_ident_char(*q)) q++;
                if (q + 1 < end && *q == '.' && is_ident_start(q[1])) { q++; continue; }
                break;
            }
            if (word_is(p, (size_t)(q - p), "LIKE")) after_like = 1;
            if (word_is(p, (size_t)(q - p), "CAST")) {
                const char *open = q, *close, *as;
                while (open < end && isspace((unsigned char)*open)) open++;
                if (open < end && *open == '(') {
                    int depth = 0;
                    for (close = open; close < end; close++) {
                        if (*close == '\'' || *close == '"') { close = skip_quoted(close) - 1; continue; }
                        if (*close == '(') depth++;
                        else if (*close == ')' && --depth == 0) break;
                    }
                    as = close < end ? find_word(open + 1, close, "AS") : NULL;
                    if (as) {
                        const char *t = as + 2, *te = close;
                        while (t < te && isspace((unsigned char)*t)) t++;
                        while (te > t && isspace((unsigned char)te[-1])) te--;
                        if (word_is(t, (size_t)(te - t), "BOOL") || word_is(t, (size_t)(te - t), "BOOLEAN")) {
                            buf_str(out, "((");
                            if (!translate_part(open + 1, (size_t)(as - open - 1), out, err, errlen)) return 0;
                            buf_str(out, ") <> 0)");
                            p = close + 1;
                            continue;
                        }
                    }
                }
            }
            if (q < end && *q == '[') {
                /* an element of an array field */
                const char *r = q + 1;
                int depth = 1;
                while (r < end && depth) {
                    if (*r == '\'' || *r == '"') { r = skip_quoted(r); continue; }
                    if (*r == '[') depth++;
                    else if (*r == ']' && --depth == 0) break;
                    r++;
                }
                if (depth) { snprintf(err, errlen, "unterminated [ after %.*s", (int)(q - p), p); return 0; }
                buf_str(out, "json_extract(");
                buf_add(out, p, (size_t)(q - p));
                buf_str(out, ", '$[' || (");
                if (!translate_part(q + 1, (size_t)(r - q - 1), out, err, errlen)) return 0;
                buf_str(out, ") || ']')");
                p = r + 1;
                continue;
            }
            buf_add(out, p, (size_t)(q - p));
            p = q;
            continue;
        }
        buf_add(out, p, 1);
        p++;
    }
    return 1;
}

/* ---------------------------------------------------------------- column types */

/* The SQL type of a declared column type; 0 when it is not one of these. The table script's
   types: TINYINT (unsigned, read as a byte), SMALLINT, INTEGER [UNSIGNED], BIGINT, BIT or BOOL,
   REAL, FLOAT or DOUBLE, TIMESTAMP or DATETIME, VARCHAR or TEXT, and "<type> ARRAY" (a JSON list
   whose elements 011 selects as Column[index]). */
static int type_of_decl(const char *decl, Col *c)
{
    if (!decl || !*decl) return 0;
    char up[64];
    size_t i;
    for (i = 0; decl[i] && i < sizeof up - 1; i++) up[i] = (char)toupper((unsigned char)decl[i]);
    up[i] = 0;
    c->is_unsigned = strstr(up, "UNSIGNED") != NULL;
    if (strstr(up, "ARRAY")) c->type = SQL_WVARCHAR;
    else if (strncmp(up, "TINYINT", 7) == 0) { c->type = SQL_TINYINT; c->is_unsigned = 1; }
    else if (strncmp(up, "SMALLINT", 8) == 0) c->type = SQL_SMALLINT;
    else if (strncmp(up, "BIGINT", 6) == 0) c->type = SQL_BIGINT;
    else if (strncmp(up, "INT", 3) == 0) c->type = SQL_INTEGER;
    else if (strncmp(up, "BIT", 3) == 0 || strncmp(up, "BOOL", 4) == 0) c->type = SQL_BIT;
    else if (strncmp(up, "REAL", 4) == 0) c->type = SQL_REAL;
    else if (strncmp(up, "FLOAT", 5) == 0 || strncmp(up, "DOUBLE", 6) == 0) c->type = SQL_DOUBLE;
    else if (strncmp(up, "TIMESTAMP", 9) == 0 || strncmp(up, "DATETIME", 8) == 0) c->type = SQL_TYPE_TIMESTAMP;
    else if (strstr(up, "CHAR") || strstr(up, "TEXT")) c->type = SQL_WVARCHAR;
    else return 0;
    return 1;
}

/* Trims blanks and the parentheses that enclose all of [*s, *e). */
static void trim_expr(const char **s, const char **e)
{
    for (;;) {
        while (*s < *e && isspace((unsigned char)**s)) (*s)++;
        while (*e > *s && isspace((unsigned char)(*e)[-1])) (*e)--;
        if (*e - *s < 2 || **s != '(' || (*e)[-1] != ')') return;
        int depth = 0;
        for (const char *p = *s; p < *e; p++) {
            if (*p == '\'' || *p == '"') { p = skip_quoted(p) - 1; continue; }
            if (*p == '(') depth++;
            else if (*p == ')' && --depth == 0 && p != *e - 1) return;
        }
        (*s)++;
        (*e)--;
    }
}

/* The first top-level word w in [s, e), or NULL. */
static const char *find_word(const char *s, const char *e, const char *w)
{
    int depth = 0;
    size_t n = strlen(w);
    for (const char *p = s; p < e; p++) {
        if (*p == '\'' || *p == '"' || *p == '[') { p = skip_quoted(p) - 1; continue; }
        if (*p == '(') depth++;
        else if (*p == ')') depth--;
        else if (depth == 0 && (p == s || !is_ident_char(p[-1])) && p + n <= e &&
                 strncasecmp(p, w, n) == 0 && (p + n == e || !is_ident_char(p[n])))
            return p;
    }
    return NULL;
}

/* The type of a select-list expression that is not a plain column, from its form: 0 if unknown. */
static int type_of_expr(sqlite3 *db, const char *s, const char *e, Col *c)
{
    trim_expr(&s, &e);
    size_t n = (size_t)(e - s);
    if (n == 0) return 0;
    if (word_is(s, n, "TRUE") || word_is(s, n, "FALSE")) return type_of_decl("BIT", c);
    if (*s == '\'') return type_of_decl("VARCHAR", c);
    if (strncasecmp(s, "CASE", 4) == 0 && !is_ident_char(s[4])) {
        /* the type of the first THEN's value */
        const char *then = find_word(s + 4, e, "THEN");
        if (!then) return 0;
        const char *stop = e - 3;  /* END */
        const char *w;
        if ((w = find_word(then + 4, stop, "WHEN")) != NULL) stop = w;
        if ((w = find_word(then + 4, stop, "ELSE")) != NULL) stop = w;
        return type_of_expr(db, then + 4, stop, c);
    }
    const char *q = s;
    while (q < e && (is_ident_char(*q) || *q == '.')) q++;
    const char *name_end = q;
    while (q < e && isspace((unsigned char)*q)) q++;
    if (q < e && *q == '(' && name_end > s) {
        size_t fn = (size_t)(name_end - s);
        const char *args = q + 1, *args_end = e - 1;
        if (word_is(s, fn, "CAST")) {
            const char *as = find_word(args, args_end, "AS");
            if (!as) return 0;
            const char *t = as + 2;
            while (t < args_end && isspace((unsigned char)*t)) t++;
            char decl[64];
            snprintf(decl, sizeof decl, "%.*s", (int)(args_end - t), t);
            return type_of_decl(decl, c);
        }
        if (word_is(s, fn, "MOD")) {
            int depth = 0;
            const char *comma = args;
            for (; comma < args_end; comma++) {
                if (*comma == '\'') { comma = skip_quoted(comma) - 1; continue; }
                if (*comma == '(') depth++;
                else if (*comma == ')') depth--;
                else if (*comma == ',' && depth == 0) break;
            }
            return type_of_expr(db, args, comma, c);
        }
        if (word_is(s, fn, "UPPER") || word_is(s, fn, "LOWER")) return type_of_decl("VARCHAR", c);
        if (word_is(s, fn, "COUNT")) return type_of_decl("INTEGER", c);
        return 0;
    }
    /* Table.Column or Table.Column[index]: the declared type, an array's element type */
    const char *dot = memchr(s, '.', (size_t)(name_end - s));
    if (!dot || name_end == s) return 0;
    int subscript = q < e && *q == '[';
    if (q != e && !subscript) return 0;
    char table[128], column[128];
    snprintf(table, sizeof table, "%.*s", (int)(dot - s), s);
    snprintf(column, sizeof column, "%.*s", (int)(name_end - dot - 1), dot + 1);
    const char *decl = NULL;
    if (sqlite3_table_column_metadata(db, NULL, table, column, &decl, NULL, NULL, NULL, NULL) != SQLITE_OK || !decl) return 0;
    char elem[64];
    snprintf(elem, sizeof elem, "%s", decl);
    if (subscript) {
        char *arr = strcasestr(elem, "ARRAY");
        if (!arr) return 0;
        *arr = 0;
    }
    return type_of_decl(elem, c);
}

/* One item of a select list: its expression [s, e) and its alias (after AS), if any. */
typedef struct { const char *s, *e, *alias; size_t alias_len; } Item;

/* Splits the select list of a SELECT into its items; returns how many (0 for another statement). */
static int select_items(const char *sql, Item **items)
{
    const char *p = sql;
    *items = NULL;
    while (isspace((unsigned char)*p)) p++;
    if (strncasecmp(p, "SELECT", 6) != 0 || is_ident_char(p[6])) return 0;
    p += 6;
    while (isspace((unsigned char)*p)) p++;
    if (strncasecmp(p, "TOP", 3) == 0 && !is_ident_char(p[3])) {
        p += 3;
        while (isspace((unsigned char)*p)) p++;
        if (*p == '(') { const char *close = strchr(p, ')'); p = close ? close + 1 : p + strlen(p); }
        else { if (*p == '-' || *p == '+') p++; while (isdigit((unsigned char)*p)) p++; }
    }
    const char *end = find_word(p, p + strlen(p), "FROM");
    if (!end) end = p + strlen(p);
    int n = 0, cap = 16, depth = 0;
    *items = malloc((size_t)cap * sizeof **items);
    const char *item = p;
    for (const char *q = p; q <= end; q++) {
        if (q < end && (*q == '\'' || *q == '"' || *q == '[' || *q == '{')) {
            if (*q == '{') { while (q < end && *q != '}') q++; continue; }
            q = skip_quoted(q) - 1;
            continue;
        }
        if (q < end && *q == '(') { depth++; continue; }
        if (q < end && *q == ')') { depth--; continue; }
        if (q == end || (*q == ',' && depth == 0)) {
            Item it = {item, q, NULL, 0};
            const char *as = find_word(item, q, "AS"), *next;
            while (as && (next = find_word(as + 2, q, "AS")) != NULL) as = next;
            if (as) {
                it.e = as;
                it.alias = as + 2;
                while (it.alias < q && isspace((unsigned char)*it.alias)) it.alias++;
                while (it.alias + it.alias_len < q && is_ident_char(it.alias[it.alias_len])) it.alias_len++;
            }
            if (n == cap) { cap *= 2; *items = realloc(*items, (size_t)cap * sizeof **items); }
            (*items)[n++] = it;
            item = q + 1;
        }
    }
    return n;
}

/* 011's WHERE clauses name select-list aliases (RECNO, ACTIVE, STATEDESC, ...) as its server
   reads them: the alias first. SQLite takes a table's column of that name first, or finds the
   name ambiguous, so each bare name in the WHERE clause that is an alias is replaced by the
   alias's expression. Returns the new statement, or NULL when nothing was replaced. */
static char *expand_aliases(const char *sql)
{
    Item *items;
    int n = select_items(sql, &items);
    const char *where = n ? find_word(sql, sql + strlen(sql), "WHERE") : NULL;
    if (!where) { free(items); return NULL; }
    const char *end = find_word(where, where + strlen(where), "ORDER");
    if (!end) end = where + strlen(where);
    Buf out = {0};
    int replaced = 0;
    buf_add(&out, sql, (size_t)(where - sql));
    for (const char *p = where; p < end;) {
        if (*p == '\'' || *p == '"' || *p == '[') { const char *q = skip_quoted(p); buf_add(&out, p, (size_t)(q - p)); p = q; continue; }
        if (*p == '{') { const char *q = strchr(p, '}'); q = q ? q + 1 : end; buf_add(&out, p, (size_t)(q - p)); p = q; continue; }
        if (!is_ident_start(*p)) { buf_add(&out, p, 1); p++; continue; }
        const char *q = p;
        while (q < end && (is_ident_char(*q) || *q == '.')) q++;
        const char *r = q;
        while (r < end && isspace((unsigned char)*r)) r++;
        int k = -1;
        if (!memchr(p, '.', (size_t)(q - p)) && (r >= end || (*r != '(' && *r != '[')))
            for (int i = 0; i < n && k < 0; i++)
                if (items[i].alias && items[i].alias_len == (size_t)(q - p) && strncasecmp(items[i].alias, p, items[i].alias_len) == 0) k = i;
        if (k >= 0) {
            buf_str(&out, "(");
            buf_add(&out, items[k].s, (size_t)(items[k].e - items[k].s));
            buf_str(&out, ")");
            replaced = 1;
        } else buf_add(&out, p, (size_t)(q - p));
        p = q;
    }
    buf_str(&out, end);
    free(items);
    if (!replaced) { free(out.p); return NULL; }
    return out.p;
}

/* ---------------------------------------------------------------- statements */

static void stmt_close(Stmt *s)
{
    for (long i = 0; i < s->nrows * s->ncols; i++) sqlite3_value_free(s->vals[i]);
    free(s->vals);
    for (int i = 0; i < s->ncols; i++) free(s->cols[i].name);
    free(s->cols);
    s->vals = NULL;
    s->cols = NULL;
    s->ncols = 0;
    s->nrows = s->cap = 0;
    s->row = -1;
    s->rowcount = -1;
    s->gd_col = -1;
}

static void pause_a_little(void)
{
    struct timespec ts = {0, 2000000};
    nanosleep(&ts, NULL);
}

/* Another connection, of this process or another, writing the database makes SQLite wait (the
   busy timeout) and then answer BUSY; the statement is tried again a few times before failing. */
static int is_locked(int rc) { return (rc & 0xFF) == SQLITE_LOCKED || (rc & 0xFF) == SQLITE_BUSY; }
#define LOCKED_TRIES 3

/* The statement with each `?` (outside quotes and comments) numbered `?1`, `?2`, ... in order, so
   that a parameter keeps its number when the rewriting below moves or copies text; *count gets
   how many there are. */
static char *number_params(const char *sql, int *count)
{
    Buf out = {0};
    buf_add(&out, "", 0);
    *count = 0;
    for (const char *p = sql; *p;) {
        const char *q = p + 1;
        if (*p == '\'' || *p == '"') q = skip_quoted(p);
        else if (p[0] == '-' && p[1] == '-') { q = p + strcspn(p, "\n"); }
        else if (p[0] == '/' && p[1] == '*') { const char *e = strstr(p + 2, "*/"); q = e ? e + 2 : p + strlen(p); }
        else if (*p == '?' && !isdigit((unsigned char)p[1])) {
            char num[16];
            snprintf(num, sizeof num, "?%d", ++*count);
            buf_str(&out, num);
            p++;
            continue;
        }
        buf_add(&out, p, (size_t)(q - p));
        p = q;
    }
    return out.p;
}

/* A timestamp, date or time parameter as the text the database keeps (see put_timestamp). */
static void timestamp_text(const SQL_TIMESTAMP_STRUCT *t, int date, int time, char *out, size_t n)
{
    size_t k = 0;
    if (date) k += (size_t)snprintf(out + k, n - k, "%04d-%02u-%02u", (int)t->year, (unsigned)t->month, (unsigned)t->day);
    if (date && time) k += (size_t)snprintf(out + k, n - k, " ");
    if (time) k += (size_t)snprintf(out + k, n - k, "%02u:%02u:%02u", (unsigned)t->hour, (unsigned)t->minute, (unsigned)t->second);
    if (date && time && t->fraction) {
        char frac[16];
        snprintf(frac, sizeof frac, "%09lu", (unsigned long)t->fraction % 1000000000UL);
        for (int i = 8; i > 0 && frac[i] == '0'; i--) frac[i] = 0;
        snprintf(out + k, n - k, ".%s", frac);
    }
}

/* The C type SQL_C_DEFAULT stands for with a parameter's SQL type. */
static SQLSMALLINT default_ctype(SQLSMALLINT sqltype)
{
    switch (sqltype) {
    case SQL_BIT: return SQL_C_BIT;
    case SQL_TINYINT: return SQL_C_STINYINT;
    case SQL_SMALLINT: return SQL_C_SSHORT;
    case SQL_INTEGER: return SQL_C_SLONG;
    case SQL_BIGINT: return SQL_C_SBIGINT;
    case SQL_REAL: return SQL_C_FLOAT;
    case SQL_FLOAT: case SQL_DOUBLE: return SQL_C_DOUBLE;
    case SQL_TYPE_TIMESTAMP: case SQL_TIMESTAMP: return SQL_C_TYPE_TIMESTAMP;
    case SQL_TYPE_DATE: case SQL_DATE: return SQL_C_TYPE_DATE;
    case SQL_TYPE_TIME: case SQL_TIME: return SQL_C_TYPE_TIME;
    case SQL_BINARY: case SQL_VARBINARY: case SQL_LONGVARBINARY: return SQL_C_BINARY;
    case SQL_WCHAR: case SQL_WVARCHAR: case SQL_WLONGVARCHAR: return SQL_C_WCHAR;
    default: return SQL_C_CHAR;
    }
}

/* Binds the values of the statement's parameters, read now from where SQLBindParameter said. */
static SQLRETURN bind_params(Stmt *s, sqlite3_stmt *st)
{
    int n = sqlite3_bind_parameter_count(st);
    for (int i = 1; i <= n; i++) {
        Param *p = i <= s->nparams ? &s->params[i - 1] : NULL;
        if (!p || !p->bound) return diag_set(&s->diag, SQL_ERROR, "07002", "parameter %d is not bound", i);
        SQLSMALLINT ctype = p->ctype == SQL_C_DEFAULT ? default_ctype(p->sqltype) : p->ctype;
        int text_like = ctype == SQL_C_CHAR || ctype == SQL_C_WCHAR || ctype == SQL_C_BINARY;
        SQLLEN ind = p->ind ? *p->ind : text_like ? SQL_NTS : 0;
        const void *v = p->value;
        int rc = SQLITE_OK;
        if (ind == SQL_NULL_DATA || !v) { sqlite3_bind_null(st, i); continue; }
        if (ind == SQL_DATA_AT_EXEC || ind <= SQL_LEN_DATA_AT_EXEC_OFFSET)
            return diag_set(&s->diag, SQL_ERROR, "HYC00", "parameter %d: data at execution is not served", i);
        char text[64];
        switch (ctype) {
        case SQL_C_CHAR:
            rc = sqlite3_bind_text(st, i, v, ind == SQL_NTS ? -1 : (int)ind, SQLITE_TRANSIENT);
            break;
        case SQL_C_WCHAR: {
            SQLINTEGER units = ind == SQL_NTS ? SQL_NTS : (SQLINTEGER)(ind / (SQLLEN)sizeof(SQLWCHAR));
            rc = sqlite3_bind_text(st, i, from_w(v, units), -1, free);
            break;
        }
        case SQL_C_BINARY: rc = sqlite3_bind_blob(st, i, v, (int)(ind == SQL_NTS ? 0 : ind), SQLITE_TRANSIENT); break;
        case SQL_C_BIT: case SQL_C_UTINYINT: rc = sqlite3_bind_int64(st, i, *(const unsigned char *)v); break;
        case SQL_C_STINYINT: case SQL_C_TINYINT: rc = sqlite3_bind_int64(st, i, *(const signed char *)v); break;
        case SQL_C_SSHORT: case SQL_C_SHORT: rc = sqlite3_bind_int64(st, i, *(const SQLSMALLINT *)v); break;
        case SQL_C_USHORT: rc = sqlite3_bind_int64(st, i, *(const SQLUSMALLINT *)v); break;
        case SQL_C_SLONG: case SQL_C_LONG: rc = sqlite3_bind_int64(st, i, *(const SQLINTEGER *)v); break;
        case SQL_C_ULONG: rc = sqlite3_bind_int64(st, i, *(const SQLUINTEGER *)v); break;
        case SQL_C_SBIGINT: rc = sqlite3_bind_int64(st, i, *(const SQLBIGINT *)v); break;
        case SQL_C_UBIGINT: rc = sqlite3_bind_int64(st, i, (sqlite3_int64)*(const SQLUBIGINT *)v); break;
        case SQL_C_FLOAT: rc = sqlite3_bind_double(st, i, *(const float *)v); break;
        case SQL_C_DOUBLE: rc = sqlite3_bind_double(st, i, *(const double *)v); break;
        case SQL_C_TYPE_TIMESTAMP: case SQL_C_TIMESTAMP:
            timestamp_text(v, 1, 1, text, sizeof text);
            rc = sqlite3_bind_text(st, i, text, -1, SQLITE_TRANSIENT);
            break;
        case SQL_C_TYPE_DATE: case SQL_C_DATE: {
            const SQL_DATE_STRUCT *d = v;
            SQL_TIMESTAMP_STRUCT t = {d->year, d->month, d->day, 0, 0, 0, 0};
            timestamp_text(&t, 1, 0, text, sizeof text);
            rc = sqlite3_bind_text(st, i, text, -1, SQLITE_TRANSIENT);
            break;
        }
        case SQL_C_TYPE_TIME: case SQL_C_TIME: {
            const SQL_TIME_STRUCT *tm = v;
            SQL_TIMESTAMP_STRUCT t = {0, 0, 0, tm->hour, tm->minute, tm->second, 0};
            timestamp_text(&t, 0, 1, text, sizeof text);
            rc = sqlite3_bind_text(st, i, text, -1, SQLITE_TRANSIENT);
            break;
        }
        case SQL_C_GUID: {
            const SQLGUID *g = v;
            snprintf(text, sizeof text, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", (unsigned)g->Data1, g->Data2, g->Data3,
                     g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
            rc = sqlite3_bind_text(st, i, text, -1, SQLITE_TRANSIENT);
            break;
        }
        default:
            return diag_set(&s->diag, SQL_ERROR, "HYC00", "parameter %d: C type %d is not served", i, (int)ctype);
        }
        if (rc != SQLITE_OK) return diag_set(&s->diag, SQL_ERROR, "HY000", "parameter %d: %s", i, sqlite3_errstr(rc));
    }
    return SQL_SUCCESS;
}

/* Whether a statement changes rows, so that its row count is the rows it changed. */
static int changes_rows(const char *sql)
{
    while (isspace((unsigned char)*sql) || *sql == '(') sql++;
    size_t n = 0;
    while (is_ident_char(sql[n])) n++;
    return word_is(sql, n, "INSERT") || word_is(sql, n, "UPDATE") || word_is(sql, n, "DELETE") || word_is(sql, n, "REPLACE");
}

static SQLRETURN sqlite_error(Stmt *s, int rc, const char *what)
{
    const char *state = (rc & 0xFF) == SQLITE_CONSTRAINT ? "23000" : (rc & 0xFF) == SQLITE_ERROR ? "42000" : "HY000";
    return diag_set(&s->diag, SQL_ERROR, state, "%s: %s", what, sqlite3_errmsg(s->dbc->db));
}

static SQLRETURN stmt_execute(Stmt *s, const char *sql)
{
    stmt_close(s);
    if (!s->dbc->db) return diag_set(&s->diag, SQL_ERROR, "08003", "the connection is not open");
    Buf tsql = {0};
    char err[512] = "";
    int nparams;
    char *numbered = number_params(sql, &nparams);
    char *expanded = expand_aliases(numbered);
    buf_add(&tsql, "", 0);
    int ok = translate(expanded ? expanded : numbered, &tsql, err, sizeof err);
    free(expanded);
    free(numbered);
    if (!ok) { free(tsql.p); return diag_set(&s->diag, SQL_ERROR, "42000", "%s", err); }

    sqlite3 *db = s->dbc->db;
    sqlite3_stmt *st = NULL;
    const char *tail = NULL;
    int rc, tries = 0;
    while (is_locked(rc = sqlite3_prepare_v2(db, tsql.p, -1, &st, &tail)) && ++tries < LOCKED_TRIES) pause_a_little();
    if (rc != SQLITE_OK) {
        SQLRETURN r = sqlite_error(s, rc, sql);
        free(tsql.p);
        return r;
    }
    if (!st) { free(tsql.p); return diag_set(&s->diag, SQL_ERROR, "42000", "empty statement"); }
    while (tail && isspace((unsigned char)*tail)) tail++;
    if (tail && *tail) { sqlite3_finalize(st); free(tsql.p); return diag_set(&s->diag, SQL_ERROR, "42000", "one statement at a time: %s", sql); }
    SQLRETURN bound = bind_params(s, st);
    if (bound != SQL_SUCCESS) { sqlite3_finalize(st); free(tsql.p); return bound; }

    int ncols = sqlite3_column_count(st);
    for (;;) {
        rc = sqlite3_step(st);
        if (rc == SQLITE_ROW) {
            if (s->nrows == s->cap) {
                s->cap = s->cap ? s->cap * 2 : 16;
                s->vals = realloc(s->vals, (size_t)(s->cap * ncols) * sizeof *s->vals);
            }
            for (int i = 0; i < ncols; i++) s->vals[s->nrows * ncols + i] = sqlite3_value_dup(sqlite3_column_value(st, i));
            s->nrows++;
            continue;
        }
        if (rc == SQLITE_DONE) break;
        if (is_locked(rc) && ++tries < LOCKED_TRIES) {
            /* start again: the rows read so far are read again */
            for (long i = 0; i < s->nrows * ncols; i++) sqlite3_value_free(s->vals[i]);
            s->nrows = 0;
            sqlite3_reset(st);
            pause_a_little();
            continue;
        }
        SQLRETURN r = sqlite_error(s, rc, sql);
        for (long i = 0; i < s->nrows * ncols; i++) sqlite3_value_free(s->vals[i]);
        s->nrows = 0;
        sqlite3_finalize(st);
        free(tsql.p);
        return r;
    }
    s->ncols = ncols;
    s->rowcount = ncols == 0 && changes_rows(tsql.p) ? sqlite3_changes(db) : -1;

    if (ncols > 0) {
        Item *items;
        int nitems = select_items(sql, &items);
        s->cols = calloc((size_t)ncols, sizeof *s->cols);
        for (int i = 0; i < ncols; i++) {
            Col *c = &s->cols[i];
            c->name = strdup(sqlite3_column_name(st, i));
            int known = type_of_decl(sqlite3_column_decltype(st, i), c);
            if (!known && nitems == ncols) known = type_of_expr(db, items[i].s, items[i].e, c);
            if (!known) {
                /* neither declared nor of a known form: from the values */
                int vt = SQLITE_NULL, wide = 0;
                for (long r = 0; r < s->nrows; r++) {
                    sqlite3_value *v = s->vals[r * ncols + i];
                    int t2 = sqlite3_value_type(v);
                    if (t2 == SQLITE_NULL) continue;
                    if (vt == SQLITE_NULL || (vt == SQLITE_INTEGER && t2 == SQLITE_FLOAT)) vt = t2;
                    if (t2 == SQLITE_INTEGER && (sqlite3_value_int64(v) > INT_MAX || sqlite3_value_int64(v) < INT_MIN)) wide = 1;
                }
                if (vt == SQLITE_INTEGER) type_of_decl(wide ? "BIGINT" : "INTEGER", c);
                else if (vt == SQLITE_FLOAT) type_of_decl("DOUBLE", c);
                else type_of_decl("VARCHAR", c);
            }
        }
        free(items);
    }
    sqlite3_finalize(st);
    free(tsql.p);
    return SQL_SUCCESS;
}

/* ---------------------------------------------------------------- handles */

SQLRETURN SQL_API SQLAllocHandle(SQLSMALLINT type, SQLHANDLE input, SQLHANDLE *output)
{
    switch (type) {
    case SQL_HANDLE_ENV:
        *output = calloc(1, sizeof(Env));
        return SQL_SUCCESS;
    case SQL_HANDLE_DBC: {
        Dbc *c = calloc(1, sizeof(Dbc));
        c->lockfd = -1;
        *output = c;
        return SQL_SUCCESS;
    }
    case SQL_HANDLE_STMT: {
        Stmt *s = calloc(1, sizeof(Stmt));
        s->dbc = (Dbc *)input;
        s->row = -1;
        s->rowcount = -1;
        s->gd_col = -1;
        *output = s;
        return SQL_SUCCESS;
    }
    default:
        *output = SQL_NULL_HANDLE;
        return SQL_ERROR;
    }
}

static void disconnect(Dbc *c)
{
    if (c->db) sqlite3_close_v2(c->db);
    if (c->lockfd >= 0) close(c->lockfd);
    c->db = NULL;
    c->lockfd = -1;
}

/* (The driver's entry points do not call each other: the name could be the driver manager's.) */
static SQLRETURN free_handle(SQLSMALLINT type, SQLHANDLE h)
{
    Diag *d = diag_of(type, h);
    if (!d) return SQL_INVALID_HANDLE;
    if (type == SQL_HANDLE_STMT) {
        Stmt *s = (Stmt *)h;
        stmt_close(s);
        free(s->params);
        free(s->prepared);
    }
    if (type == SQL_HANDLE_DBC) disconnect((Dbc *)h);
    diag_clear(d);
    free(h);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLFreeHandle(SQLSMALLINT type, SQLHANDLE h)
{
    return free_handle(type, h);
}

SQLRETURN SQL_API SQLFreeStmt(SQLHSTMT h, SQLUSMALLINT option)
{
    Stmt *s = (Stmt *)h;
    if (option == SQL_DROP) return free_handle(SQL_HANDLE_STMT, h);
    if (option == SQL_CLOSE) stmt_close(s);
    if (option == SQL_RESET_PARAMS) {
        free(s->params);
        s->params = NULL;
        s->nparams = 0;
    }
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetEnvAttr(SQLHENV h, SQLINTEGER attr, SQLPOINTER value, SQLINTEGER len)
{
    (void)len;
    if (attr == SQL_ATTR_ODBC_VERSION) ((Env *)h)->version = (SQLINTEGER)(SQLLEN)value;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetEnvAttr(SQLHENV h, SQLINTEGER attr, SQLPOINTER value, SQLINTEGER max, SQLINTEGER *len)
{
    (void)max;
    Env *e = (Env *)h;
    diag_clear(&e->diag);
    if (attr != SQL_ATTR_ODBC_VERSION) return diag_set(&e->diag, SQL_ERROR, "HY092", "environment attribute %d is not kept", (int)attr);
    if (value) *(SQLINTEGER *)value = e->version ? e->version : (SQLINTEGER)SQL_OV_ODBC3;
    if (len) *len = sizeof(SQLINTEGER);
    return SQL_SUCCESS;
}

/* ---------------------------------------------------------------- connecting */

/* The value of key in a connection string (case-insensitive key, {braced} values allowed). */
static char *conn_value(const char *cs, const char *key)
{
    const char *p = cs;
    while (*p) {
        while (*p == ';' || isspace((unsigned char)*p)) p++;
        const char *k = p;
        while (*p && *p != '=' && *p != ';') p++;
        const char *kend = p;
        while (kend > k && isspace((unsigned char)kend[-1])) kend--;
        if (*p != '=') continue;
        p++;
        const char *v = p, *vend;
        if (*p == '{') {
            v = ++p;
            while (*p && !(*p == '}' && p[1] != '}')) p += (*p == '}') ? 2 : 1;
            vend = p;
            if (*p) p++;
            while (*p && *p != ';') p++;
        } else {
            while (*p && *p != ';') p++;
            vend = p;
        }
        if ((size_t)(kend - k) == strlen(key) && strncasecmp(k, key, (size_t)(kend - k)) == 0) return strndup(v, (size_t)(vend - v));
    }
    return NULL;
}

static SQLRETURN connect_to(Dbc *c, const char *cs)
{
    char err[1024] = "";
    char *server = conn_value(cs, "Server"), *xml = conn_value(cs, "SystemsXml");
    char *uid = conn_value(cs, "UID"), *pwd = conn_value(cs, "PWD");
    SQLRETURN rc = SQL_SUCCESS;
    char *script = NULL;
    if (c->db) { rc = diag_set(&c->diag, SQL_ERROR, "08002", "the connection is already open"); goto done; }
    if (!server || !*server || !xml || !*xml) { rc = diag_set(&c->diag, SQL_ERROR, "08001", "the connection string needs Server= and SystemsXml="); goto done; }
    if (!(script = database_of(xml, server, err, sizeof err))) { rc = diag_set(&c->diag, SQL_ERROR, "08001", "%s", err); goto done; }
    int lockfd;
    sqlite3 *db = open_database(script, &lockfd, err, sizeof err);
    if (!db) { rc = diag_set(&c->diag, SQL_ERROR, "08001", "%s", err); goto done; }
    sqlite3_create_function(db, "MOD", 2, SQLITE_UTF8 | SQLITE_DETERMINISTIC, NULL, fn_mod, NULL, NULL);

    /* A user that the USERS table does not know, or whose password is another, is refused; no UID
       is a guest. */
    if (uid && *uid && sqlite3_table_column_metadata(db, NULL, "USERS", "NAME", NULL, NULL, NULL, NULL, NULL) == SQLITE_OK) {
        sqlite3_stmt *st = NULL;
        int ok = 0, step;
        if (sqlite3_prepare_v2(db, "SELECT PASSWORD FROM USERS WHERE UPPER(NAME) = UPPER(?1)", -1, &st, NULL) == SQLITE_OK) {
            sqlite3_bind_text(st, 1, uid, -1, SQLITE_TRANSIENT);
            while ((step = sqlite3_step(st)) == SQLITE_ROW) {
                const char *pw = (const char *)sqlite3_column_text(st, 0);
                if (strcmp(pw ? pw : "", pwd ? pwd : "") == 0) ok = 1;
            }
        }
        sqlite3_finalize(st);
        if (!ok) {
            sqlite3_close(db);
            close(lockfd);
            rc = diag_set(&c->diag, SQL_ERROR, "28000", "login failed for user '%s'", uid);
            goto done;
        }
    }
    c->db = db;
    c->lockfd = lockfd;
done:
    free(server); free(xml); free(uid); free(pwd); free(script);
    return rc;
}

SQLRETURN SQL_API SQLDriverConnectW(SQLHDBC h, SQLHWND hwnd, SQLWCHAR *in, SQLSMALLINT inlen,
                                    SQLWCHAR *out, SQLSMALLINT outmax, SQLSMALLINT *outlen, SQLUSMALLINT completion)
{
    (void)hwnd; (void)completion;
    Dbc *c = (Dbc *)h;
    diag_clear(&c->diag);
    char *cs = from_w(in, inlen);
    SQLRETURN rc = connect_to(c, cs);
    if (SQL_SUCCEEDED(rc) && (out || outlen)) {
        SQLLEN len;
        if (put_w(cs, out, outmax, &len)) rc = diag_set(&c->diag, SQL_SUCCESS_WITH_INFO, "01004", "the connection string was cut");
        if (outlen) *outlen = (SQLSMALLINT)len;
    }
    free(cs);
    return rc;
}

SQLRETURN SQL_API SQLDisconnect(SQLHDBC h)
{
    Dbc *c = (Dbc *)h;
    diag_clear(&c->diag);
    disconnect(c);
    return SQL_SUCCESS;
}

/* ---------------------------------------------------------------- info and attributes */

static SQLRETURN info_str(Dbc *c, const char *s, SQLPOINTER value, SQLSMALLINT max, SQLSMALLINT *len)
{
    SQLLEN units;
    int cut = put_w(s, (SQLWCHAR *)value, max / (SQLSMALLINT)sizeof(SQLWCHAR), &units);
    if (len) *len = (SQLSMALLINT)(units * sizeof(SQLWCHAR));
    return cut ? diag_set(&c->diag, SQL_SUCCESS_WITH_INFO, "01004", "string data, right truncated") : SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetInfoW(SQLHDBC h, SQLUSMALLINT type, SQLPOINTER value, SQLSMALLINT max, SQLSMALLINT *len)
{
    Dbc *c = (Dbc *)h;
    diag_clear(&c->diag);
    switch (type) {
    case SQL_DRIVER_ODBC_VER: return info_str(c, "03.00", value, max, len);
    case SQL_DRIVER_NAME: return info_str(c, "libtorleren-alarmodbc.so", value, max, len);
    default:
        return diag_set(&c->diag, SQL_ERROR, "HY096", "information type %d is not kept", (int)type);
    }
}

SQLRETURN SQL_API SQLSetConnectAttrW(SQLHDBC h, SQLINTEGER attr, SQLPOINTER value, SQLINTEGER len)
{
    (void)attr; (void)value; (void)len;
    diag_clear(&((Dbc *)h)->diag);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLGetConnectAttrW(SQLHDBC h, SQLINTEGER attr, SQLPOINTER value, SQLINTEGER max, SQLINTEGER *len)
{
    (void)max;
    Dbc *c = (Dbc *)h;
    diag_clear(&c->diag);
    if (attr != SQL_ATTR_CONNECTION_DEAD) return diag_set(&c->diag, SQL_ERROR, "HY092", "connection attribute %d is not kept", (int)attr);
    if (value) *(SQLUINTEGER *)value = c->db ? SQL_CD_FALSE : SQL_CD_TRUE;
    if (len) *len = sizeof(SQLUINTEGER);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetStmtAttrW(SQLHSTMT h, SQLINTEGER attr, SQLPOINTER value, SQLINTEGER len)
{
    (void)attr; (void)value; (void)len;
    diag_clear(&((Stmt *)h)->diag);
    return SQL_SUCCESS;
}

/* ---------------------------------------------------------------- executing and results */

SQLRETURN SQL_API SQLExecDirectW(SQLHSTMT h, SQLWCHAR *text, SQLINTEGER len)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    free(s->prepared);
    s->prepared = NULL;
    char *sql = from_w(text, len);
    SQLRETURN rc = stmt_execute(s, sql);
    free(sql);
    return rc;
}

/* SQLPrepare keeps the statement for SQLExecute, which translates and runs it (with the
   parameters' values of the time) each time. */
SQLRETURN SQL_API SQLPrepareW(SQLHSTMT h, SQLWCHAR *text, SQLINTEGER len)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    stmt_close(s);
    free(s->prepared);
    s->prepared = from_w(text, len);
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLExecute(SQLHSTMT h)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    if (!s->prepared) return diag_set(&s->diag, SQL_ERROR, "HY010", "no prepared statement to execute");
    return stmt_execute(s, s->prepared);
}

SQLRETURN SQL_API SQLNumParams(SQLHSTMT h, SQLSMALLINT *count)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    if (!s->prepared) return diag_set(&s->diag, SQL_ERROR, "HY010", "no prepared statement");
    int n;
    free(number_params(s->prepared, &n));
    if (count) *count = (SQLSMALLINT)n;
    return SQL_SUCCESS;
}

/* SQLite does not know a parameter's type before it has a value: the bound SQL type, else text. */
SQLRETURN SQL_API SQLDescribeParam(SQLHSTMT h, SQLUSMALLINT n, SQLSMALLINT *type, SQLULEN *size,
                                   SQLSMALLINT *digits, SQLSMALLINT *nullable)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    if (n < 1) return diag_set(&s->diag, SQL_ERROR, "07009", "invalid parameter number %d", (int)n);
    Param *p = n <= s->nparams && s->params[n - 1].bound ? &s->params[n - 1] : NULL;
    if (type) *type = p ? p->sqltype : SQL_WVARCHAR;
    if (size) *size = 255;
    if (digits) *digits = 0;
    if (nullable) *nullable = SQL_NULLABLE_UNKNOWN;
    return SQL_SUCCESS;
}

/* Input parameters only; the value is read when the statement runs. */
SQLRETURN SQL_API SQLBindParameter(SQLHSTMT h, SQLUSMALLINT n, SQLSMALLINT io, SQLSMALLINT ctype, SQLSMALLINT sqltype,
                                   SQLULEN size, SQLSMALLINT digits, SQLPOINTER value, SQLLEN buflen, SQLLEN *ind)
{
    (void)size; (void)digits;
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    if (n < 1) return diag_set(&s->diag, SQL_ERROR, "07009", "invalid parameter number %d", (int)n);
    if (io != SQL_PARAM_INPUT) return diag_set(&s->diag, SQL_ERROR, "HYC00", "parameter %d: only input parameters are served", (int)n);
    if (n > s->nparams) {
        s->params = realloc(s->params, (size_t)n * sizeof *s->params);
        memset(s->params + s->nparams, 0, (size_t)(n - s->nparams) * sizeof *s->params);
        s->nparams = n;
    }
    Param *p = &s->params[n - 1];
    p->bound = value != NULL || ind != NULL;
    p->ctype = ctype;
    p->sqltype = sqltype;
    p->value = value;
    p->buflen = buflen;
    p->ind = ind;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLNumResultCols(SQLHSTMT h, SQLSMALLINT *count)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    *count = (SQLSMALLINT)s->ncols;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLRowCount(SQLHSTMT h, SQLLEN *count)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    *count = s->rowcount;
    return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLMoreResults(SQLHSTMT h)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    stmt_close(s);
    return SQL_NO_DATA;
}

SQLRETURN SQL_API SQLFetch(SQLHSTMT h)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    if (s->ncols == 0) return diag_set(&s->diag, SQL_ERROR, "24000", "no result to fetch from");
    s->gd_col = -1;
    if (s->row + 1 >= s->nrows) { s->row = s->nrows; return SQL_NO_DATA; }
    s->row++;
    return SQL_SUCCESS;
}

static Col *column(Stmt *s, SQLUSMALLINT n)
{
    if (n < 1 || n > s->ncols) { diag_set(&s->diag, SQL_ERROR, "07009", "invalid column number %d", (int)n); return NULL; }
    return &s->cols[n - 1];
}

SQLRETURN SQL_API SQLColAttributeW(SQLHSTMT h, SQLUSMALLINT n, SQLUSMALLINT field, SQLPOINTER chars,
                                   SQLSMALLINT max, SQLSMALLINT *len, SQLLEN *num)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    Col *c = column(s, n);
    if (!c) return SQL_ERROR;
    switch (field) {
    case SQL_DESC_NAME: {
        SQLLEN units;
        int cut = put_w(c->name, (SQLWCHAR *)chars, max / (SQLSMALLINT)sizeof(SQLWCHAR), &units);
        if (len) *len = (SQLSMALLINT)(units * sizeof(SQLWCHAR));
        return cut ? diag_set(&s->diag, SQL_SUCCESS_WITH_INFO, "01004", "string data, right truncated") : SQL_SUCCESS;
    }
    case SQL_DESC_CONCISE_TYPE: if (num) *num = c->type; return SQL_SUCCESS;
    case SQL_DESC_UNSIGNED: if (num) *num = c->is_unsigned ? SQL_TRUE : SQL_FALSE; return SQL_SUCCESS;
    default:
        return diag_set(&s->diag, SQL_ERROR, "HY091", "column attribute %d is not kept", (int)field);
    }
}

/* Text of a stored timestamp ('yyyy-mm-dd hh:mm:ss[.fffffffff]', a 'T' allowed) as the ODBC struct. */
static int parse_timestamp(const char *t, SQL_TIMESTAMP_STRUCT *ts)
{
    int y, mo, d, hh = 0, mi = 0, ss = 0, n = 0;
    memset(ts, 0, sizeof *ts);
    if (!t || sscanf(t, "%d-%d-%d%n", &y, &mo, &d, &n) != 3) return 0;
    t += n;
    if (*t == ' ' || *t == 'T') {
        if (sscanf(t + 1, "%d:%d:%d%n", &hh, &mi, &ss, &n) != 3) return 0;
        t += 1 + n;
        if (*t == '.') {
            unsigned long frac = 0;
            int digits = 0;
            for (t++; isdigit((unsigned char)*t); t++)
                if (digits < 9) { frac = frac * 10 + (unsigned long)(*t - '0'); digits++; }
            while (digits++ < 9) frac *= 10;
            ts->fraction = (SQLUINTEGER)frac;
        }
    }
    ts->year = (SQLSMALLINT)y; ts->month = (SQLUSMALLINT)mo; ts->day = (SQLUSMALLINT)d;
    ts->hour = (SQLUSMALLINT)hh; ts->minute = (SQLUSMALLINT)mi; ts->second = (SQLUSMALLINT)ss;
    return 1;
}

SQLRETURN SQL_API SQLGetData(SQLHSTMT h, SQLUSMALLINT n, SQLSMALLINT ctype, SQLPOINTER target, SQLLEN max, SQLLEN *ind)
{
    Stmt *s = (Stmt *)h;
    diag_clear(&s->diag);
    Col *c = column(s, n);
    if (!c) return SQL_ERROR;
    if (s->row < 0 || s->row >= s->nrows) return diag_set(&s->diag, SQL_ERROR, "24000", "no current row");
    if (s->gd_col != n) { s->gd_col = n; s->gd_off = 0; s->gd_done = 0; }
    if (s->gd_done) return SQL_NO_DATA;
    sqlite3_value *v = s->vals[s->row * s->ncols + (n - 1)];
    if (sqlite3_value_type(v) == SQLITE_NULL) {
        if (!ind) return diag_set(&s->diag, SQL_ERROR, "22002", "indicator variable required but not supplied");
        *ind = SQL_NULL_DATA;
        s->gd_done = 1;
        return SQL_SUCCESS;
    }
    sqlite3_int64 i = sqlite3_value_int64(v);
    double dbl = sqlite3_value_double(v);
    SQLLEN size;
    switch (ctype) {
    case SQL_C_WCHAR: {
        /* strings, and the BIGINT columns, which Mono reads as text; in pieces when longer than
           the buffer */
        const char *text = (const char *)sqlite3_value_text(v);
        size_t bytes = (size_t)sqlite3_value_bytes(v);
        SQLWCHAR *w = malloc((bytes + 1) * sizeof *w);
        size_t total = to_w(text, bytes, w);
        size_t rest = total - s->gd_off, copy = rest;
        size_t room = max > 0 ? (size_t)max / sizeof(SQLWCHAR) : 0;
        int cut = 0;
        if (ind) *ind = (SQLLEN)(rest * sizeof(SQLWCHAR));
        if (room == 0) cut = rest > 0;
        else {
            if (copy > room - 1) { copy = room - 1; cut = 1; }
            memcpy(target, w + s->gd_off, copy * sizeof(SQLWCHAR));
            ((SQLWCHAR *)target)[copy] = 0;
        }
        free(w);
        s->gd_off += copy;
        if (!cut) { s->gd_done = 1; return SQL_SUCCESS; }
        return diag_set(&s->diag, SQL_SUCCESS_WITH_INFO, "01004", "string data, right truncated");
    }
    case SQL_C_BIT: *(unsigned char *)target = (sqlite3_value_type(v) == SQLITE_FLOAT ? dbl != 0 : i != 0); size = 1; break;
    case SQL_C_UTINYINT: *(unsigned char *)target = (unsigned char)i; size = 1; break;
    case SQL_C_SSHORT: *(SQLSMALLINT *)target = (SQLSMALLINT)i; size = sizeof(SQLSMALLINT); break;
    case SQL_C_SLONG: *(SQLINTEGER *)target = (SQLINTEGER)i; size = sizeof(SQLINTEGER); break;
    case SQL_C_FLOAT: *(float *)target = (float)dbl; size = sizeof(float); break;
    case SQL_C_DOUBLE: *(double *)target = dbl; size = sizeof(double); break;
    case SQL_C_TYPE_TIMESTAMP:
        if (!parse_timestamp((const char *)sqlite3_value_text(v), (SQL_TIMESTAMP_STRUCT *)target))
            return diag_set(&s->diag, SQL_ERROR, "22018", "'%s' in column %s is not a timestamp", (const char *)sqlite3_value_text(v), c->name);
        size = sizeof(SQL_TIMESTAMP_STRUCT);
        break;
    default:
        return diag_set(&s->diag, SQL_ERROR, "HY003", "C type %d is not served", (int)ctype);
    }
    if (ind) *ind = size;
    s->gd_done = 1;
    return SQL_SUCCESS;
}

/* ---------------------------------------------------------------- diagnostics */

SQLRETURN SQL_API SQLGetDiagRecW(SQLSMALLINT type, SQLHANDLE h, SQLSMALLINT rec, SQLWCHAR *state, SQLINTEGER *native,
                                 SQLWCHAR *text, SQLSMALLINT max, SQLSMALLINT *len)
{
    Diag *d = diag_of(type, h);
    if (!d) return SQL_INVALID_HANDLE;
    if (rec != 1 || !d->present) return SQL_NO_DATA;
    if (state) put_w(d->state, state, 6, NULL);
    if (native) *native = 0;
    SQLLEN units;
    int cut = put_w(d->text, text, max, &units);
    if (len) *len = (SQLSMALLINT)units;
    return cut ? SQL_SUCCESS_WITH_INFO : SQL_SUCCESS;
}

/* unixODBC reads a driver's diagnostics through SQLGetDiagRecW only when this one is there too. */
SQLRETURN SQL_API SQLGetDiagFieldW(SQLSMALLINT type, SQLHANDLE h, SQLSMALLINT rec, SQLSMALLINT field,
                                   SQLPOINTER value, SQLSMALLINT max, SQLSMALLINT *len)
{
    (void)rec; (void)max; (void)len;
    Diag *d = diag_of(type, h);
    if (!d) return SQL_INVALID_HANDLE;
    if (field != SQL_DIAG_NUMBER) return SQL_ERROR;
    if (value) *(SQLINTEGER *)value = d->present ? 1 : 0;
    return SQL_SUCCESS;
}
