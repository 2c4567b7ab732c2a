/*
 * Stand-in for the native engine AcuteRHEngine.dll: the shared helpers. The scripted answers of
 * dialogs and polls come from the comma-separated list in ACUTE_ENGINE_ACTIONS, read again on every
 * call; UTF-16 <-> UTF-8 conversion for the CharSet.Unicode strings; panel settings set from
 * ACUTE_ENGINE_TEXT; status texts printed on the host's command line (standard output).
 */
#define _GNU_SOURCE
#include "stub.h"

#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *s_seen;   /* the value of ACUTE_ENGINE_ACTIONS the list position belongs to */
static int s_pos;      /* how many codes of it have been taken */

/* The next item of the list (past its leading blanks; blank items are skipped), or NULL when the
 * list is used up. */
static const char *peek_item(void)
{
    const char *v = getenv("ACUTE_ENGINE_ACTIONS");
    if (!v) v = "";
    if (!s_seen || strcmp(s_seen, v) != 0) {
        free(s_seen);
        s_seen = strdup(v);
        s_pos = 0;
    }
    int i = 0;
    for (const char *p = s_seen; *p;) {
        const char *e = strchr(p, ',');
        if (!e) e = p + strlen(p);
        const char *q = p;
        while (q < e && isspace((unsigned char)*q)) q++;
        if (q < e && i++ == s_pos) return q;
        p = *e ? e + 1 : e;
    }
    return NULL;
}

int next_action(int *code)
{
    const char *q = peek_item();
    if (!q) return 0;
    s_pos++;
    if (*q == 'x') return 0;
    *code = (int)strtol(q, NULL, 10);
    return 1;
}

int next_nudge(int *axis)
{
    const char *q = peek_item();
    if (!q || *q != 'n') return 0;
    s_pos++;
    *axis = (int)strtol(q + 1, NULL, 10);
    return 1;
}

void print_status(const u16 *text, const u16 *more)
{
    char *a = u16_to_utf8(text), *b = u16_to_utf8(more);
    if (a && *a) {
        fputs(a, stdout);
        if (b && *b) printf(" %s", b);
        putchar('\n');
        fflush(stdout);
    }
    free(a);
    free(b);
}

void apply_text(void *block, const Field *fields)
{
    const char *v = getenv("ACUTE_ENGINE_TEXT");
    if (!v || !block) return;
    char *s = strdup(v);
    if (!s) return;
    for (char *p = s; *p;) {
        /* one "name=value" pair: \t \n \; \\ in the value stand for tab, newline, ';' and '\' */
        char *name = p, *eq = NULL, *o = p;
        for (; *p && *p != ';'; p++) {
            if (!eq && *p == '=') { *o++ = 0; eq = o; continue; }
            if (eq && *p == '\\' && p[1] && strchr("tn;\\", p[1])) {
                p++;
                *o++ = *p == 't' ? '\t' : *p == 'n' ? '\n' : *p;
                continue;
            }
            *o++ = *p;
        }
        if (*p) p++;
        *o = 0;
        const char *val = eq;
        while (isspace((unsigned char)*name)) name++;
        for (const Field *f = fields; val && f->name; f++) {
            if (strcmp(f->name, name) != 0) continue;
            unsigned char *at = (unsigned char *)block + f->off;
            if (f->type == 'i') { int n = (int)strtol(val, NULL, 10); memcpy(at, &n, sizeof n); }
            else if (f->type == 'd') { double d = strtod(val, NULL); memcpy(at, &d, sizeof d); }
            else {
                size_t cap = f->size / sizeof(u16);
                long k = utf8_to_u16((const unsigned char *)val, strlen(val), (u16 *)at, cap - 1, 0);
                ((u16 *)at)[(size_t)k < cap - 1 ? (size_t)k : cap - 1] = 0;
            }
        }
    }
    free(s);
}

size_t u16len(const u16 *s)
{
    size_t n = 0;
    if (s) while (s[n]) n++;
    return n;
}

char *u16_to_utf8(const u16 *s)
{
    if (!s) return NULL;
    size_t n = u16len(s);
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F));
            *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

long utf8_to_u16(const unsigned char *s, size_t n, u16 *out, size_t cap, int strict)
{
    size_t k = 0;
    for (size_t i = 0; i < n;) {
        uint32_t c = s[i];
        int len = c < 0x80 ? 1 : c >= 0xC2 && c < 0xE0 ? 2 : c >= 0xE0 && c < 0xF0 ? 3
                : c >= 0xF0 && c < 0xF5 ? 4 : 0;
        int ok = len > 0 && i + (size_t)len <= n;
        if (ok && len > 1) {
            c &= 0x7F >> len;
            for (int j = 1; j < len; j++) {
                if ((s[i + j] & 0xC0) != 0x80) { ok = 0; break; }
                c = c << 6 | (s[i + j] & 0x3F);
            }
            /* overlong forms, surrogates and values past U+10FFFF are invalid */
            if (ok && ((len == 3 && c < 0x800) || (len == 4 && (c < 0x10000 || c > 0x10FFFF))
                       || (c >= 0xD800 && c < 0xE000))) ok = 0;
        }
        if (!ok) {
            if (strict) return -1;
            c = 0xFFFD;
            len = 1;
        }
        i += (size_t)len;
        if (c >= 0x10000) {
            if (out && k < cap) out[k] = (u16)(0xD800 + ((c - 0x10000) >> 10));
            k++;
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        if (out && k < cap) out[k] = (u16)c;
        k++;
    }
    return (long)k;
}

u16 *u16dup(const u16 *s, size_t len)
{
    u16 *d = malloc((len + 1) * sizeof(u16));
    if (!d) return NULL;
    if (len) memcpy(d, s, len * sizeof(u16));
    d[len] = 0;
    return d;
}

int put_text(u16 *dst, int cap, const u16 *src, size_t len)
{
    if (dst && cap > 0) {
        size_t m = len < (size_t)cap - 1 ? len : (size_t)cap - 1;
        if (m) memcpy(dst, src, m * sizeof(u16));
        dst[m] = 0;
    }
    return (int)len;
}

u16 *env_text(size_t *len)
{
    const char *v = getenv("ACUTE_ENGINE_TEXT");
    if (!v) return NULL;
    size_t n = strlen(v);
    long k = utf8_to_u16((const unsigned char *)v, n, NULL, 0, 0);
    u16 *t = malloc(((size_t)k + 1) * sizeof(u16));
    if (!t) return NULL;
    utf8_to_u16((const unsigned char *)v, n, t, (size_t)k, 0);
    t[k] = 0;
    *len = (size_t)k;
    return t;
}
