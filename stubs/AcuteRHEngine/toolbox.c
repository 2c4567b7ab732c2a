/*
 * Stand-in for the native engine AcuteRHEngine.dll: the toolbox (docked in the host's panel, or a
 * floating window) and the quick search. Each reads the JSON spec it is given: its "title" and
 * the tools, each a "cmd" followed by its "label" (and a right-click "rcmd" with its "rlabel").
 * The user's search text or clicked item is ACUTE_ENGINE_TEXT: the tools whose label or command
 * contains it (ASCII case ignored) are those a search box shows, and Enter or a click calls back
 * with the first one's command. No text or no match: no click. The docked toolbox is clicked as
 * it is attached; its child is no window of the stand-in's display (user32's IsWindow says so).
 */
#define _GNU_SOURCE
#include "stub.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*ClickFn)(void *ctx, const u16 *cmd);
typedef struct { char *cmd, *label; } Tool;
typedef struct { char *title; Tool *tools; int n; } Spec;

static char *put_utf8(char *o, unsigned c)
{
    if (c < 0x80) *o++ = (char)c;
    else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    return o;
}

/* The JSON string whose opening quote *p has passed, unescaped (malloc'd UTF-8); *p ends past it. */
static char *json_string(const char **p)
{
    const char *s = *p;
    char *out = malloc(strlen(s) + 1), *o = out;   /* unescaping never lengthens */
    while (out && *s && *s != '"') {
        if (*s != '\\') { *o++ = *s++; continue; }
        char c = *++s ? *s++ : 0;
        unsigned u, lo;
        if (c == 'u' && sscanf(s, "%4x", &u) == 1 && strlen(s) >= 4) {
            s += 4;
            if (u >= 0xD800 && u < 0xDC00 && s[0] == '\\' && s[1] == 'u' && sscanf(s + 2, "%4x", &lo) == 1
                && lo >= 0xDC00 && lo < 0xE000) { u = 0x10000 + ((u - 0xD800) << 10) + (lo - 0xDC00); s += 6; }
            o = put_utf8(o, u);
        }
        else if (c) *o++ = c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == 'b' ? '\b' : c == 'f' ? '\f' : c;
    }
    if (out) *o = 0;
    *p = *s ? s + 1 : s;
    return out;
}

/* The spec's title and tools: every string value is read against the key before it. */
static Spec read_spec(const unsigned char *spec)
{
    Spec sp = { 0 };
    int cap = 0;
    char *key = NULL;
    for (const char *p = (const char *)spec; p && *p;) {
        if (*p++ != '"') continue;
        char *v = json_string(&p);
        while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
        if (*p == ':') { free(key); key = v; continue; }
        int isCmd = key && (!strcmp(key, "cmd") || !strcmp(key, "rcmd"));
        if (isCmd && sp.n == cap) {
            Tool *t = realloc(sp.tools, (size_t)(cap = cap ? 2 * cap : 64) * sizeof *t);
            if (t) sp.tools = t; else isCmd = 0;
        }
        if (isCmd) sp.tools[sp.n++] = (Tool){ v, NULL };
        else if (key && (!strcmp(key, "label") || !strcmp(key, "rlabel")) && sp.n && !sp.tools[sp.n - 1].label) sp.tools[sp.n - 1].label = v;
        else if (key && !strcmp(key, "title") && !sp.title) sp.title = v;
        else free(v);
        free(key);
        key = NULL;
    }
    free(key);
    return sp;
}

static void free_spec(Spec *sp)
{
    for (int i = 0; i < sp->n; i++) { free(sp->tools[i].cmd); free(sp->tools[i].label); }
    free(sp->tools);
    free(sp->title);
}

/* A search box with the text q shows the tool (an empty box shows every tool). */
static int shows(const Tool *t, const char *q)
{
    return !*q || strcasestr(t->cmd, q) || (t->label && strcasestr(t->label, q));
}

/* Prints what the window shows (with list, the tools the user's text lets through) and clicks the
 * first of them when there is a text. */
static void run_window(const char *what, const unsigned char *spec, int list, ClickFn onClick, void *ctx)
{
    Spec sp = read_spec(spec);
    const char *q = getenv("ACUTE_ENGINE_TEXT");
    for (q = q ? q : ""; *q == ' '; q++) {}
    int first = -1, shown = 0;
    for (int i = 0; i < sp.n; i++)
        if (shows(&sp.tools[i], q)) { if (first < 0) first = i; shown++; }
    printf("[%s] %s%s%s: %d\n", sp.title ? sp.title : "", what, *q ? " " : "", q, shown);
    for (int i = 0; list && i < sp.n; i++)
        if (shows(&sp.tools[i], q)) printf("  %s  %s\n", sp.tools[i].label ? sp.tools[i].label : "", sp.tools[i].cmd);
    if (*q && first >= 0) {
        const char *c = sp.tools[first].cmd;
        printf("  > %s  %s\n", sp.tools[first].label ? sp.tools[first].label : "", c);
        fflush(stdout);
        long n = utf8_to_u16((const unsigned char *)c, strlen(c), NULL, 0, 0);
        u16 *w = malloc(((size_t)n + 1) * sizeof(u16));
        if (w) { utf8_to_u16((const unsigned char *)c, strlen(c), w, (size_t)n, 0); w[n] = 0; }
        if (w && onClick) onClick(ctx, w);
        free(w);
    }
    fflush(stdout);
    free_spec(&sp);
}

static char s_child;   /* the toolbox's child, as a handle */

EXPORT void *AcuteEmbedToolboxPanel(void *parent, const unsigned char *spec, ClickFn onClick, void *ctx) { (void)parent; (void)spec; (void)onClick; (void)ctx; return NULL; }
EXPORT void *AcuteToolboxAttach(void *parent, const unsigned char *spec, ClickFn onClick, void *ctx)
{
    (void)parent;
    run_window("工具箱", spec, 0, onClick, ctx);
    return &s_child;
}
EXPORT void AcuteToolboxDetach(void) {}
EXPORT void AcuteDestroyToolboxPanel(void) {}
EXPORT int AcuteToolboxReload(const unsigned char *spec) { (void)spec; return 1; }
EXPORT int AcuteRunToolboxWindow(const unsigned char *spec, ClickFn onClick, void *ctx, void *owner)
{
    (void)owner;
    run_window("工具箱", spec, 0, onClick, ctx);
    return 1;
}
EXPORT int AcuteRunQuickSearch(const unsigned char *spec, ClickFn onClick, void *ctx, void *owner)
{
    (void)owner;
    run_window("快速查询", spec, 1, onClick, ctx);
    return 1;
}
