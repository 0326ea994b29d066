/*
 * Stand-in for the services of the native alarm process (the host of 001, not here) that 001's
 * alarm evaluators and inputs call: memory, the tag table with its subscriptions and elements,
 * the kernel clocks, alarm queues and statistics, and the alarm runtime's on and off times.
 * Built as libtorleren_native.so by 001's project. The host sets the tags' values with TagWrite,
 * which reports the subscriptions to notify, and reads the times with AlmRuntimeGetTimes.
 *
 * ELEMENT and TAGREF have the layouts that 001's NativeRecords.cs gives them.
 */
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef struct {
    int ivType;                     /* 0 integer, 1 digital, 2 real, 4 string */
    int pad0;
    void *pvPrimitive;              /* the value: Value, or dwValue for a real */
    unsigned long long iTime0;      /* 100 ns ticks since 1601 */
    unsigned long long ilQuality0;
    int Value;
    int pad1;
    double dwValue;
} ELEMENT;

typedef struct {
    int hTag;
    int hSubsTag;
} TAGREF;

#define MAX_TAGS 256
#define MAX_SUBS 1024

typedef struct {
    int used, type;
    double value;
    unsigned long long quality, time;
} TAG;

static TAG tags[MAX_TAGS];
static int subsTag[MAX_SUBS];       /* subscription handle -> tag handle, -1 free */
static int subsInit;

void *new(unsigned int size) { return calloc(1, size ? size : 1); }
void delete(void *p) { free(p); }

ELEMENT *ElementNew(void) { return calloc(1, sizeof(ELEMENT)); }

TAGREF *TagRefNew(TAGREF *src)
{
    TAGREF *t = malloc(sizeof(TAGREF));
    t->hTag = src->hTag;
    t->hSubsTag = -1;
    return t;
}

int TagRefSubscribe(TAGREF *t, int pollTime, double deadBand)
{
    int i;
    if (!subsInit) {
        for (i = 0; i < MAX_SUBS; i++) subsTag[i] = -1;
        subsInit = 1;
    }
    if (t->hTag < 0 || t->hTag >= MAX_TAGS)
        return 274;
    for (i = 0; i < MAX_SUBS; i++) {
        if (subsTag[i] == -1) {
            subsTag[i] = t->hTag;
            t->hSubsTag = i;
            return 0;
        }
    }
    return 274;
}

void TagRefUnsubscribe(TAGREF *t)
{
    if (t->hSubsTag >= 0 && t->hSubsTag < MAX_SUBS)
        subsTag[t->hSubsTag] = -1;
    t->hSubsTag = -1;
}

/* Reads the tag's value, type, time and quality into the element; 274 when the tag has none. */
int TagRefGetValueAsElement(TAGREF *t, ELEMENT *e, int arrayOffset)
{
    TAG *tag;
    if (t->hTag < 0 || t->hTag >= MAX_TAGS || !tags[t->hTag].used)
        return 274;
    tag = &tags[t->hTag];
    e->ivType = tag->type;
    e->dwValue = tag->value;
    e->Value = (int)tag->value;
    e->pvPrimitive = tag->type == 2 ? (void *)&e->dwValue : (void *)&e->Value;
    e->iTime0 = tag->time;
    e->ilQuality0 = tag->quality;
    return 0;
}

/* The host's write of a tag: sets it and returns how many subscriptions (at most max, in hSubs) to notify. */
int TagWrite(int hTag, int type, double value, unsigned long long quality, unsigned long long time, int *hSubs, int max)
{
    int i, n = 0;
    if (hTag < 0 || hTag >= MAX_TAGS)
        return 0;
    tags[hTag].used = 1;
    tags[hTag].type = type;
    tags[hTag].value = value;
    tags[hTag].quality = quality;
    tags[hTag].time = time;
    for (i = 0; subsInit && i < MAX_SUBS && n < max; i++)
        if (subsTag[i] == hTag)
            hSubs[n++] = i;
    return n;
}

/* Milliseconds of a monotonic clock. */
int KerRawTime(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* Seconds since 1970. */
unsigned int KerTimeCount(void) { return (unsigned int)time(NULL); }

/* 100 ns ticks since 1601 as seconds since 1970. */
int ConvertLongToInt(long long ticks) { return (int)((ticks - 116444736000000000LL) / 10000000LL); }

/* A part of a time in seconds since 1970 (UTC): 0 the hour, 7 the start of its day. */
long long UsrTimeSub(int t, int part)
{
    switch (part) {
    case 0: return (t % 86400) / 3600;
    case 7: return t - t % 86400;
    default: return t;
    }
}

short AlmQue(int key) { return (short)key; }

void StatBegin(short h) { (void)h; }
void StatEnd(short h) { (void)h; }

#define MAX_TIMES 256
static struct { void *rt; unsigned int on, onMs, off, offMs; } times[MAX_TIMES];

static int TimeSlot(void *rt)
{
    int i, free = -1;
    for (i = 0; i < MAX_TIMES; i++) {
        if (times[i].rt == rt) return i;
        if (!times[i].rt && free < 0) free = i;
    }
    if (free >= 0) times[free].rt = rt;
    return free;
}

void AlmRuntimeSetOnTime(void *rt, unsigned int t, unsigned int ms)
{
    int i = TimeSlot(rt);
    if (i >= 0) { times[i].on = t; times[i].onMs = ms; }
}

void AlmRuntimeSetOffTime(void *rt, unsigned int t, unsigned int ms)
{
    int i = TimeSlot(rt);
    if (i >= 0) { times[i].off = t; times[i].offMs = ms; }
}

/* The host's read of an alarm's last on and off times (seconds since 1970 and milliseconds). */
void AlmRuntimeGetTimes(void *rt, unsigned int *on, unsigned int *onMs, unsigned int *off, unsigned int *offMs)
{
    int i = TimeSlot(rt);
    *on = i >= 0 ? times[i].on : 0;
    *onMs = i >= 0 ? times[i].onMs : 0;
    *off = i >= 0 ? times[i].off : 0;
    *offMs = i >= 0 ? times[i].offMs : 0;
}
