/*
 * Stand-in for the split-object panel of the native engine AcuteRHEngine.dll (preview on the
 * left, settings on the right). No window: it opens (0) and keeps the settings block and the
 * preview data file's path it was opened with; each poll copies those values back, takes the next
 * code of ACUTE_ENGINE_ACTIONS as the button pressed (1 pick, 2 auto split, 3 apply) and returns
 * 1, or reports the window closed (-1) when the list is used up. The status line is printed on
 * the command line.
 * The cut set it hands back is ACUTE_ENGINE_TEXT when set, else the plan it was given: the cuts
 * and free segments of the preview data file, as "strip:aR,aT,bR,bT|...;F:x1,y1,x2,y2|...".
 * The VIP state call is engine.c's.
 */
#include "stub.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SZ_SPLITOBJ 1536   /* SplitObject SplitObjNative.SplitObjIO */

static char *s_data;          /* preview data file (UTF-8 path) */

EXPORT int ShowSplitObjectPanel(void *io, const u16 *layers, const u16 *fonts, const u16 *dataPath)
{
    (void)layers; (void)fonts;
    free(s_data);
    s_data = u16_to_utf8(dataPath);
    return open_panel(P_SPLITOBJ, io, SZ_SPLITOBJ);
}

EXPORT int SplitObjectPanelPoll(void *io, int *action) { return poll_panel(P_SPLITOBJ, io, SZ_SPLITOBJ, action); }

EXPORT void SplitObjectPanelStatus(const u16 *text, int isError) { (void)isError; print_status(text, NULL); }

/* ---------- the preview's cut set ---------- */

typedef struct { char *p; size_t n, cap; } Buf;

static void put(Buf *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap) {
        size_t cap = (b->n + n + 1) * 2;
        char *q = realloc(b->p, cap);
        if (!q) return;
        b->p = q;
        b->cap = cap;
    }
    memcpy(b->p + b->n, s, n);
    b->n += n;
    b->p[b->n] = 0;
}

static const char *skip_ws(const char *s) { while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n') s++; return s; }

/* s is just past the '[' of an array of number arrays ([[a,b,c,d],...]); appends each inner array
 * as "a,b,c,d", items joined by '|', and returns the position past the closing ']' (NULL when the
 * text is cut short). */
static const char *quads(const char *s, Buf *b)
{
    int first = 1;
    for (;;) {
        s = skip_ws(s);
        if (*s == ']') return s + 1;
        if (*s == ',') { s++; continue; }
        if (*s != '[') return NULL;
        const char *e = strchr(++s, ']');
        if (!e) return NULL;
        if (!first) put(b, "|", 1);
        first = 0;
        for (const char *q = s; q < e; q++)
            if (*q != ' ' && *q != '\t' && *q != '\r' && *q != '\n') put(b, q, 1);
        s = e + 1;
    }
}

/* The data file SoEngine writes: {"strips":[{"outer":...,"holes":...,"pins":...,"cuts":[[aR,aT,bR,bT],...]},...],"free":[[x1,y1,x2,y2],...]} */
static char *splits_of(const char *json)
{
    Buf out = {0}, item = {0};
    int strip = -1;
    const char *s = json;
    while (s && *s) {
        const char *o = strstr(s, "\"outer\""), *c = strstr(s, "\"cuts\""), *f = strstr(s, "\"free\"");
        const char *k = o;
        if (!k || (c && c < k)) k = c;
        if (!k || (f && f < k)) k = f;
        if (!k) break;
        if (k == o) { strip++; s = o + 7; continue; }
        s = skip_ws(k + 6);   /* past "cuts" or "free" */
        if (*s != ':') continue;
        s = skip_ws(s + 1);
        if (*s != '[') continue;
        item.n = 0;
        if (item.p) item.p[0] = 0;
        s = quads(s + 1, &item);
        if (!item.n) continue;
        char key[24];
        int kn = k == f ? snprintf(key, sizeof key, "F:") : snprintf(key, sizeof key, "%d:", strip < 0 ? 0 : strip);
        if (out.n) put(&out, ";", 1);
        put(&out, key, (size_t)kn);
        put(&out, item.p, item.n);
    }
    free(item.p);
    if (!out.p) put(&out, "", 0);
    return out.p;
}

static char *read_file(const char *path)
{
    FILE *fp = path ? fopen(path, "rb") : NULL;
    if (!fp) return NULL;
    Buf b = {0};
    char chunk[4096];
    size_t n;
    while ((n = fread(chunk, 1, sizeof chunk, fp)) > 0) put(&b, chunk, n);
    fclose(fp);
    return b.p;
}

/* Needed length in characters; when it does not fit in cap (terminator included) it reports
 * len + 1 so the caller retries with a bigger buffer. */
EXPORT int SplitObjectPanelGetSplits(u16 *buf, int cap)
{
    size_t len = 0;
    u16 *t = env_text(&len);
    if (!t) {
        char *json = read_file(s_data);
        char *sp = json ? splits_of(json) : NULL;
        const char *src = sp ? sp : "";
        size_t n = strlen(src);
        long k = utf8_to_u16((const unsigned char *)src, n, NULL, 0, 0);
        if ((t = malloc(((size_t)k + 1) * sizeof(u16)))) {
            utf8_to_u16((const unsigned char *)src, n, t, (size_t)k, 0);
            t[k] = 0;
            len = (size_t)k;
        }
        free(sp);
        free(json);
    }
    put_text(buf, cap, t, t ? len : 0);
    free(t);
    return (int)len < cap ? (int)len : (int)len + 1;
}
