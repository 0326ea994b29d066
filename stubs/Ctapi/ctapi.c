/*
 * Stand-in for ctapi.dll, the client library of the runtime (a host this machine lacks), with
 * the ten functions 014's CTAPI.cs imports. It runs no runtime: it loads users and tables from
 * the data file that CTAPI_DATA names (format in README.md beside this file) at each ctOpenEx,
 * finds and filters rows, reads their properties, and runs the runtime functions the callers use
 * on those tables (UserInfo, EquipGetProperty, EquipSetProperty, ScheduleItemAdd, ScheduleItemModify,
 * ScheduleItemSetRepeat, ScheduleItemDelete, and ServerGetProperty for the times of the last change
 * of the schedules and of the equipment). Changes live until the next ctOpenEx. A failure sets
 * errno to the runtime's error number plus 0x10000000 (the user-defined Win32 error base).
 */
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define ERROR_BASE 0x10000000
#define CT_ERROR_INVALID_ARG 274
#define CT_ERROR_NO_SERVER 281
#define CT_ERROR_NAME_NO_EXIST 289
#define CT_ERROR_INVALID_FUNCTION 292
#define CT_ERROR_OBJECT_NOT_FOUND 347
#define CT_ERROR_INVALID_PASSWORD 436

#define MAX_TABLES 32
#define MAX_COLUMNS 32
#define MAX_ROWS 512
#define MAX_VALUE 256
#define MAX_USERS 32

typedef struct {
    char name[MAX_VALUE];
    int columns, rows;
    char column[MAX_COLUMNS][MAX_VALUE];
    char (*value)[MAX_COLUMNS][MAX_VALUE];
} Table;

typedef struct {
    int open;
    char user[MAX_VALUE];
} Client;

typedef struct {
    int table, count, position;
    int row[MAX_ROWS];
} Find;

static char host_name[MAX_VALUE];
static char users[MAX_USERS][2][MAX_VALUE];
static int user_count;
static Table tables[MAX_TABLES];
static int table_count;
/* Unix seconds of the last change of the schedules (RDBMemTime) and of the equipment's
   properties (SchedulingDiskTime); both start at the load. */
static long long rdb_time, disk_time;

static int fail(int code)
{
    errno = ERROR_BASE + code;
    return 0;
}

static void copy(char *to, const char *from, size_t size)
{
    snprintf(to, size, "%s", from ? from : "");
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* Splits a comma-separated line in place; an empty cell is an empty value. */
static int split(char *line, char fields[][MAX_VALUE], int max)
{
    int n = 0;
    for (char *field = line; field && n < max;) {
        char *comma = strchr(field, ',');
        if (comma)
            *comma = 0;
        copy(fields[n++], trim(field), MAX_VALUE);
        field = comma ? comma + 1 : NULL;
    }
    return n;
}

/* A later time than the last, at least a second later. */
static void touch(long long *when)
{
    long long now = time(NULL);
    *when = now > *when ? now : *when + 1;
}

static void load(void)
{
    for (int t = 0; t < table_count; t++)
        free(tables[t].value);
    table_count = user_count = 0;
    host_name[0] = 0;
    rdb_time = disk_time = time(NULL);
    const char *path = getenv("CTAPI_DATA");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return;
    char buffer[4096], section[MAX_VALUE] = "";
    Table *table = NULL;
    while (fgets(buffer, sizeof buffer, f)) {
        char *line = trim(buffer);
        if (!*line || *line == '#')
            continue;
        if (*line == '[') {
            copy(section, trim(line + 1), sizeof section);
            section[strcspn(section, "]")] = 0;
            table = NULL;
            if (strncasecmp(section, "table ", 6) == 0 && table_count < MAX_TABLES) {
                table = &tables[table_count++];
                memset(table, 0, sizeof *table);
                copy(table->name, trim(section + 6), MAX_VALUE);
                table->value = calloc(MAX_ROWS, sizeof *table->value);
            }
        } else if (strcasecmp(section, "server") == 0 && strncasecmp(line, "host=", 5) == 0) {
            copy(host_name, line + 5, sizeof host_name);
        } else if (strcasecmp(section, "users") == 0 && strchr(line, '=') && user_count < MAX_USERS) {
            char *equals = strchr(line, '=');
            *equals = 0;
            copy(users[user_count][0], trim(line), MAX_VALUE);
            copy(users[user_count++][1], trim(equals + 1), MAX_VALUE);
        } else if (table && table->columns == 0) {
            table->columns = split(line, table->column, MAX_COLUMNS);
        } else if (table && table->rows < MAX_ROWS) {
            split(line, table->value[table->rows++], MAX_COLUMNS);
        }
    }
    fclose(f);
}

/* The parts of a table name such as "SCHEDULE","Config",start,seconds, without their quotes. */
static int name_parts(const char *name, char part[][MAX_VALUE], int max)
{
    char line[1024];
    copy(line, name, sizeof line);
    int n = split(line, part, max);
    for (int i = 0; i < n; i++)
        if (part[i][0] == '"') {
            memmove(part[i], part[i] + 1, strlen(part[i]));
            part[i][strcspn(part[i], "\"")] = 0;
        }
    return n;
}

/* A table by name; a name such as "SCHEDULE","Config",... names the table of its first part. */
static int find_table(const char *name)
{
    char part[1][MAX_VALUE];
    name_parts(name, part, 1);
    for (int t = 0; t < table_count; t++)
        if (strcasecmp(tables[t].name, part[0]) == 0)
            return t;
    return -1;
}

static int find_column(const Table *table, const char *name)
{
    for (int c = 0; c < table->columns; c++)
        if (strcasecmp(table->column[c], name) == 0)
            return c;
    return -1;
}

static const char *cell(const Table *table, int row, const char *column_name)
{
    int column = find_column(table, column_name);
    return column < 0 ? "" : table->value[row][column];
}

/* Whether a row is in the view that the parts of a table name give: "SCHEDULE","Config",start,seconds holds
   the schedules that repeat or meet the range (file times); "SCHEDULE","Runtime",equipment,start,
   seconds those of the equipment too. */
static int in_view(const Table *table, int row, char part[][MAX_VALUE], int parts)
{
    if (parts == 5 && strcasecmp(part[1], "Runtime") == 0 && strcasecmp(cell(table, row, "EQUIPMENT"), part[2]) != 0)
        return 0;
    if (parts < 4)
        return 1;
    long long from = atoll(part[parts - 2]), to = from + (long long)(atof(part[parts - 1]) * 10000000.0);
    int frequency = atoi(cell(table, row, "FREQ"));
    return (frequency != 0 && frequency != -1) || (atoll(cell(table, row, "START")) < to && atoll(cell(table, row, "END")) > from);
}

/* True when the row meets every FIELD=VALUE condition of the filter (separated by spaces). */
static int matches(const Table *table, int row, const char *filter, const char *cluster, int *bad_name)
{
    char conditions[1024];
    copy(conditions, filter, sizeof conditions);
    for (char *condition = strtok(conditions, " \t"); condition; condition = strtok(NULL, " \t")) {
        char *equals = strchr(condition, '=');
        if (!equals)
            continue;
        *equals = 0;
        char *value = equals + 1;
        if (*value == '"') {
            value++;
            value[strcspn(value, "\"")] = 0;
        }
        int column = find_column(table, condition);
        if (column < 0) {
            *bad_name = 1;
            return 0;
        }
        if (strcasecmp(table->value[row][column], value) != 0)
            return 0;
    }
    int column = find_column(table, "CLUSTER");
    return !(cluster && *cluster && column >= 0 && strcasecmp(table->value[row][column], cluster) != 0);
}

void *ctClientCreate(void)
{
    return calloc(1, sizeof(Client));
}

int ctClientDestroy(void *client)
{
    free(client);
    return 1;
}

int ctOpenEx(const char *host, const char *user, const char *password, unsigned mode, void *handle)
{
    Client *client = handle;
    load();
    /* No host is the runtime on this machine, and no user its session: the first user listed. */
    if (!client || (host && strcasecmp(host, host_name) != 0))
        return fail(CT_ERROR_NO_SERVER);
    for (int u = 0; u < user_count; u++) {
        if (!user || (password && strcasecmp(users[u][0], user) == 0 && strcmp(users[u][1], password) == 0)) {
            client->open = 1;
            copy(client->user, users[u][0], sizeof client->user);
            return 1;
        }
    }
    return fail(CT_ERROR_INVALID_PASSWORD);
}

int ctCloseEx(void *handle, int destroy)
{
    Client *client = handle;
    if (!client || !client->open)
        return fail(CT_ERROR_NO_SERVER);
    client->open = 0;
    return 1;
}

int ctCancelIO(void *handle, void *overlapped)
{
    return handle ? 1 : fail(CT_ERROR_INVALID_ARG);
}

void *ctFindFirstEx(void *handle, const char *table_name, const char *filter, const char *cluster, int *object, int flags)
{
    Client *client = handle;
    if (!client || !client->open) {
        fail(CT_ERROR_NO_SERVER);
        return NULL;
    }
    int t = find_table(table_name);
    if (t < 0) {
        fail(CT_ERROR_NAME_NO_EXIST);
        return NULL;
    }
    Find *find = calloc(1, sizeof *find);
    find->table = t;
    char part[5][MAX_VALUE];
    int parts = name_parts(table_name, part, 5), bad_name = 0;
    for (int r = 0; r < tables[t].rows; r++)
        if (matches(&tables[t], r, filter, cluster, &bad_name) && in_view(&tables[t], r, part, parts))
            find->row[find->count++] = r;
    if (find->count == 0) {
        free(find);
        fail(CT_ERROR_NAME_NO_EXIST);
        return NULL;
    }
    *object = (t << 16) | (find->row[0] + 1);
    return find;
}

int ctFindNext(void *handle, int *object)
{
    Find *find = handle;
    if (!find)
        return fail(CT_ERROR_INVALID_ARG);
    if (++find->position >= find->count)
        return fail(CT_ERROR_OBJECT_NOT_FOUND);
    *object = (find->table << 16) | (find->row[find->position] + 1);
    return 1;
}

int ctFindClose(void *handle)
{
    if (!handle)
        return fail(CT_ERROR_INVALID_ARG);
    free(handle);
    return 1;
}

int ctGetProperty(int object, const char *property, char *data, int length, void *result_length, int type)
{
    int t = object >> 16, row = (object & 0xFFFF) - 1;
    if (t < 0 || t >= table_count || row < 0 || row >= tables[t].rows)
        return fail(CT_ERROR_OBJECT_NOT_FOUND);
    int column = find_column(&tables[t], property);
    if (column < 0)
        return fail(CT_ERROR_NAME_NO_EXIST);
    snprintf(data, length, "%s", tables[t].value[row][column]);
    return 1;
}

/* Parses Name(arg,"text",...) into its name and arguments; ^ escapes a character in a string. */
static int parse_call(const char *command, char *name, char args[][MAX_VALUE], int max)
{
    const char *p = strchr(command, '(');
    if (!p)
        return -1;
    copy(name, command, (size_t)(p - command + 1) < MAX_VALUE ? (size_t)(p - command + 1) : MAX_VALUE);
    int n = 0;
    p++;
    while (*p && *p != ')' && n < max) {
        char *out = args[n];
        int len = 0;
        if (*p == '"') {
            for (p++; *p && *p != '"'; p++) {
                if (*p == '^' && p[1])
                    p++;
                if (len < MAX_VALUE - 1)
                    out[len++] = *p;
            }
            if (*p == '"')
                p++;
        } else {
            while (*p && *p != ',' && *p != ')' && len < MAX_VALUE - 1)
                out[len++] = *p++;
        }
        out[len] = 0;
        n++;
        if (*p == ',')
            p++;
    }
    return n;
}

/* The row of a table whose column equals the value (and whose CLUSTER is the cluster, if given). */
static int find_row(const Table *table, const char *column_name, const char *value, const char *cluster)
{
    int column = find_column(table, column_name);
    int bad_name = 0;
    for (int r = 0; column >= 0 && r < table->rows; r++)
        if (strcasecmp(table->value[r][column], value) == 0 && matches(table, r, "", cluster, &bad_name))
            return r;
    return -1;
}

static void set(Table *table, int row, const char *column_name, const char *value)
{
    int column = find_column(table, column_name);
    if (column >= 0)
        copy(table->value[row][column], value, MAX_VALUE);
}

/* State, start, end and description of a schedule from a call's arguments 2 to 5; its one
   occurrence is the schedule's own time. */
static void set_times(Table *table, int row, char args[][MAX_VALUE])
{
    set(table, row, "STATE", args[2]);
    set(table, row, "START", args[3]);
    set(table, row, "OCCURRENCESTART", args[3]);
    set(table, row, "END", args[4]);
    set(table, row, "OCCURRENCEEND", args[4]);
    set(table, row, "DESC", args[5]);
}

long ctCicode(void *handle, const char *command, int window, int mode, char *result, int max, void *reserved)
{
    Client *client = handle;
    char name[MAX_VALUE], args[16][MAX_VALUE], out[MAX_VALUE] = "";
    memset(args, 0, sizeof args);
    if (!client || !client->open)
        return fail(CT_ERROR_NO_SERVER);
    int argc = parse_call(command, name, args, 16);
    if (argc < 0)
        return fail(CT_ERROR_INVALID_ARG);
    int equip = find_table("EQUIP"), schedule = find_table("SCHEDULE");

    if (strcasecmp(name, "UserInfo") == 0) {
        if (atoi(args[0]) != 1)
            return fail(CT_ERROR_INVALID_ARG);
        copy(out, client->user, sizeof out);
    } else if (strcasecmp(name, "EquipGetProperty") == 0 || strcasecmp(name, "EquipSetProperty") == 0) {
        int row = equip < 0 ? -1 : find_row(&tables[equip], "NAME", args[0], args[3]);
        if (row < 0)
            return fail(CT_ERROR_OBJECT_NOT_FOUND);
        int column = find_column(&tables[equip], args[1]);
        if (column < 0)
            return fail(CT_ERROR_NAME_NO_EXIST);
        if (strcasecmp(name, "EquipSetProperty") == 0) {
            copy(tables[equip].value[row][column], args[2], MAX_VALUE);
            copy(out, "0", sizeof out);
            touch(&disk_time);
        } else {
            copy(out, tables[equip].value[row][column], sizeof out);
        }
    } else if (strcasecmp(name, "ScheduleItemAdd") == 0) {
        if (schedule < 0)
            return fail(CT_ERROR_NAME_NO_EXIST);
        Table *t = &tables[schedule];
        if (t->rows >= MAX_ROWS)
            return fail(CT_ERROR_INVALID_ARG);
        int id = 0, column = find_column(t, "ID");
        for (int r = 0; column >= 0 && r < t->rows; r++)
            if (atoi(t->value[r][column]) > id)
                id = atoi(t->value[r][column]);
        int row = t->rows++;
        memset(t->value[row], 0, sizeof t->value[row]);
        snprintf(out, sizeof out, "%d", id + 1);
        set(t, row, "ID", out);
        set(t, row, "CLUSTER", args[0]);
        set(t, row, "EQUIPMENT", args[1]);
        set(t, row, "FREQ", "0");
        set_times(t, row, args);
        touch(&rdb_time);
    } else if (strcasecmp(name, "ScheduleItemModify") == 0 || strcasecmp(name, "ScheduleItemDelete") == 0 ||
               strcasecmp(name, "ScheduleItemSetRepeat") == 0) {
        int row = schedule < 0 ? -1 : find_row(&tables[schedule], "ID", args[1], args[0]);
        if (row < 0)
            return fail(CT_ERROR_OBJECT_NOT_FOUND);
        Table *t = &tables[schedule];
        if (strcasecmp(name, "ScheduleItemDelete") == 0) {
            memmove(t->value[row], t->value[row + 1], (size_t)(t->rows - row - 1) * sizeof t->value[row]);
            t->rows--;
        } else if (strcasecmp(name, "ScheduleItemSetRepeat") == 0) {
            static const char *repeat[] = { "FREQ", "INTERVAL", "WEEKDAY", "WEEKDAYMASK", "MAXREC", "RECUNTIL",
                                            "DAYORD", "DAY", "MONTH", "SPECIALINC", "GROUPIDS" };
            for (int i = 0; i < 11; i++)
                set(t, row, repeat[i], args[i + 2]);
        } else {
            set_times(t, row, args);
        }
        copy(out, "0", sizeof out);
        touch(&rdb_time);
    } else if (strcasecmp(name, "ServerGetProperty") == 0) {
        if (strcasecmp(args[1], "RDBMemTime") == 0)
            snprintf(out, sizeof out, "%lld", rdb_time);
        else if (strcasecmp(args[1], "SchedulingDiskTime") == 0)
            snprintf(out, sizeof out, "%lld", (disk_time + 11644473600LL) * 10000000LL);
        else
            return fail(CT_ERROR_NAME_NO_EXIST);
    } else {
        return fail(CT_ERROR_INVALID_FUNCTION);
    }
    if (result && max > 0)
        snprintf(result, (size_t)max, "%s", out);
    return 1;
}
