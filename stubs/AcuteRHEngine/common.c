/*
 * Stand-in for the native engine AcuteRHEngine.dll: the shared helpers. The scripted answers of
 * dialogs and polls come from the comma-separated list in ACUTE_ENGINE_ACTIONS, read again on every
 * call; UTF-16 <-> UTF-8 conversion for the CharSet.Unicode strings.
 */
#define _GNU_SOURCE
#include "stub.h"

#include <ctype.h>
#include <stdlib.h>
#include <string.h>

static char *s_seen;   /* the value of ACUTE_ENGINE_ACTIONS the list position belongs to */
static int s_pos;      /* how many codes of it have been taken */

int next_action(int *code)
{
    const char *v = getenv("ACUTE_ENGINE_ACTIONS");
    if (!v) v = "";
    if (!s_seen || strcmp(s_seen, v) != 0) {
        free(s_seen);
        s_seen = strdup(v);
        s_pos = 0;
    }
    /* Walk to the s_pos-th non-blank item; blank items are skipped. */
    int i = 0;
    for (const char *p = s_seen; *p;) {
        const char *e = strchr(p, ',');
        if (!e) e = p + strlen(p);
        const char *q = p;
        while (q < e && isspace((unsigned char)*q)) q++;
        if (q < e) {
            if (i == s_pos) {
                *code = (int)strtol(q, NULL, 10);
                s_pos++;
                return 1;
            }
            i++;
        }
        p = *e ? e + 1 : e;
    }
    return 0;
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
