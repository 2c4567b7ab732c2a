/*
 * Stand-in for the few Windows API calls of the plug-in (kernel32.dll, user32.dll), bound here by
 * Mono's dllmap. LoadLibraryW really loads by path (dlopen), GetPrivateProfileStringW really reads
 * the INI file, MultiByteToWideChar really converts (UTF-8 directly, other code pages with iconv).
 * Popup menus are real: CreatePopupMenu gives a handle, AppendMenuW records items, sub-menus and
 * separators, and TrackPopupMenuEx prints the items with their ids and returns the id the user
 * picks, the next code of ACUTE_ENGINE_ACTIONS (0 = dismissed when the list is used up).
 * There are no windows: every window call answers failure (0/NULL/FALSE).
 */
#define _GNU_SOURCE
#include "stub.h"

#include <dlfcn.h>
#include <errno.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ---------- kernel32 ---------- */

/* UTF-16 path to a UTF-8 one with '/' for '\\' (malloc'd). */
static char *native_path(const u16 *path)
{
    char *p = u16_to_utf8(path);
    for (char *c = p; c && *c; c++) if (*c == '\\') *c = '/';
    return p;
}

EXPORT void *LoadLibraryW(const u16 *path)
{
    char *p = native_path(path);
    void *h = p && *p ? dlopen(p, RTLD_NOW | RTLD_GLOBAL) : NULL;
    free(p);
    return h;
}

/* The whole file as UTF-16: UTF-16LE/BE with BOM, else UTF-8 (BOM optional). NULL if unreadable. */
static u16 *read_text(const u16 *path, size_t *n)
{
    char *p = native_path(path);
    FILE *f = p ? fopen(p, "rb") : NULL;
    free(p);
    if (!f) return NULL;
    size_t cap = 4096, len = 0, got;
    unsigned char *b = malloc(cap);
    while (b && (got = fread(b + len, 1, cap - len, f)) > 0)
        if ((len += got) == cap) b = realloc(b, cap *= 2);
    fclose(f);
    if (!b) return NULL;
    u16 *t = NULL;
    if (len >= 2 && ((b[0] == 0xFF && b[1] == 0xFE) || (b[0] == 0xFE && b[1] == 0xFF))) {
        int le = b[0] == 0xFF;
        *n = (len - 2) / 2;
        if ((t = malloc((*n + 1) * sizeof(u16))))
            for (size_t i = 0; i < *n; i++)
                t[i] = le ? (u16)(b[2 + 2 * i] | b[3 + 2 * i] << 8) : (u16)(b[2 + 2 * i] << 8 | b[3 + 2 * i]);
    } else {
        size_t skip = len >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
        *n = (size_t)utf8_to_u16(b + skip, len - skip, NULL, 0, 0);
        if ((t = malloc((*n + 1) * sizeof(u16)))) utf8_to_u16(b + skip, len - skip, t, *n, 0);
    }
    free(b);
    return t;
}

static int is_space(u16 c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n'; }
static void trim(const u16 **s, const u16 **e)
{
    while (*s < *e && is_space(**s)) (*s)++;
    while (*e > *s && is_space((*e)[-1])) (*e)--;
}
static u16 fold(u16 c) { return c >= 'A' && c <= 'Z' ? (u16)(c + 32) : c; }
/* [s,e) equals the NUL-terminated name, ignoring ASCII case. */
static int same(const u16 *s, const u16 *e, const u16 *name)
{
    for (; s < e; s++, name++) if (!*name || fold(*s) != fold(*name)) return 0;
    return !*name;
}

/* Appends [s,e) and a NUL to the double-NUL list being built in l (capacity cap). */
static void list_add(u16 *l, size_t *n, size_t cap, const u16 *s, const u16 *e)
{
    for (; s < e; s++) if (*n < cap) l[(*n)++] = *s;
    if (*n < cap) l[(*n)++] = 0;
}

/* Windows semantics: section NULL lists the sections, key NULL lists a section's keys (each
 * NUL-terminated, the list ended by a second NUL); otherwise the key's value (trimmed, one pair of
 * surrounding quotes removed) or def. Names match without regard to case. Returns the characters
 * copied, not counting the terminator; a cut value gives size-1, a cut list size-2. */
EXPORT uint32_t GetPrivateProfileStringW(const u16 *section, const u16 *key, const u16 *def,
                                         u16 *ret, uint32_t size, const u16 *file)
{
    if (!ret || size == 0) return 0;
    size_t n = 0;
    u16 *t = read_text(file, &n);
    size_t lcap = n + 2, ln = 0;
    u16 *list = (!section || !key) ? malloc(lcap * sizeof(u16)) : NULL;
    const u16 *vs = NULL, *ve = NULL;
    int in = 0;
    for (size_t i = 0; t && i < n && !vs;) {
        const u16 *s = t + i, *e = s;
        while (e < t + n && *e != '\n') e++;
        i = (size_t)(e - t) + 1;
        trim(&s, &e);
        if (s == e || *s == ';') continue;
        if (*s == '[') {
            const u16 *ne = s + 1;
            while (ne < e && *ne != ']') ne++;
            const u16 *ns = s + 1;
            trim(&ns, &ne);
            if (!section) list_add(list, &ln, lcap, ns, ne);
            in = section && same(ns, ne, section);
            continue;
        }
        if (!in) continue;
        const u16 *eq = s;
        while (eq < e && *eq != '=') eq++;
        const u16 *ks = s, *ke = eq;
        trim(&ks, &ke);
        if (!key) { list_add(list, &ln, lcap, ks, ke); continue; }
        if (eq < e && same(ks, ke, key)) {
            vs = eq + 1; ve = e;
            trim(&vs, &ve);
            if (ve - vs >= 2 && (*vs == '"' || *vs == '\'') && ve[-1] == *vs) { vs++; ve--; }
        }
    }
    uint32_t r;
    if (list) {   /* the list, cut to fit with its two terminators */
        if (ln + 1 <= size) { memcpy(ret, list, ln * sizeof(u16)); ret[ln] = 0; if (!ln && size > 1) ret[1] = 0; r = (uint32_t)ln; }
        else if (size >= 2) { memcpy(ret, list, (size - 2) * sizeof(u16)); ret[size - 2] = ret[size - 1] = 0; r = size - 2; }
        else { ret[0] = 0; r = 0; }
    } else {
        static const u16 empty[1] = { 0 };
        if (!vs) {   /* the default, trailing blanks removed */
            vs = def ? def : empty;
            ve = def ? def + u16len(def) : vs;
            while (ve > vs && is_space(ve[-1])) ve--;
        }
        size_t len = (size_t)(ve - vs);
        put_text(ret, (int)size, vs, len);
        r = (uint32_t)(len < size ? len : size - 1);
    }
    free(list);
    free(t);
    return r;
}

#define MB_ERR_INVALID_CHARS 8

/* Bytes in code page cp to UTF-16 in out (room for n+1 units): UTF-8 for CP_ACP/OEM (0, 1),
 * CP_THREAD_ACP (3) and 65001; any other code page through iconv "CP<n>" (UTF-8 if iconv lacks it).
 * Returns the units, or -1 on an invalid sequence when strict. */
static long decode(unsigned cp, const unsigned char *mb, size_t n, u16 *out, int strict)
{
    char name[16];
    snprintf(name, sizeof name, "CP%u", cp);
    iconv_t cd = cp == 0 || cp == 1 || cp == 3 || cp == 65001 ? (iconv_t)-1 : iconv_open("UTF-16LE", name);
    if (cd == (iconv_t)-1) return utf8_to_u16(mb, n, out, n + 1, strict);
    char *in = (char *)mb, *o = (char *)out;
    size_t inl = n, outl = (n + 1) * sizeof(u16);
    while (inl > 0) {
        if (iconv(cd, &in, &inl, &o, &outl) != (size_t)-1) break;
        if ((errno != EILSEQ && errno != EINVAL) || strict || outl < sizeof(u16)) { o = NULL; break; }
        u16 bad = 0xFFFD;   /* one replacement character per byte that does not convert */
        memcpy(o, &bad, sizeof bad);
        o += sizeof bad; outl -= sizeof bad; in++; inl--;
        iconv(cd, NULL, NULL, NULL, NULL);
    }
    iconv_close(cd);
    return o ? (long)((u16 *)(void *)o - out) : -1;
}

EXPORT int MultiByteToWideChar(uint32_t cp, uint32_t flags, const char *mb, int cb, u16 *wide, int cch)
{
    if (!mb || cb == 0 || cb < -1 || cch < 0) return 0;
    size_t n = cb == -1 ? strlen(mb) + 1 : (size_t)cb;
    u16 *tmp = malloc((n + 1) * sizeof(u16));
    long k = tmp ? decode(cp, (const unsigned char *)mb, n, tmp, (flags & MB_ERR_INVALID_CHARS) != 0) : -1;
    int r = 0;
    if (k >= 0 && cch == 0) r = (int)k;                      /* size query */
    else if (k >= 0 && k <= cch && wide) { memcpy(wide, tmp, (size_t)k * sizeof(u16)); r = (int)k; }
    free(tmp);
    return r;
}

/* ---------- user32: popup menus ---------- */

#define MF_POPUP 0x0010
#define MF_SEPARATOR 0x0800
#define TPM_RETURNCMD 0x0100

typedef struct Menu Menu;
typedef struct { uint32_t flags; uintptr_t id; char *text; } MenuItem;   /* id: a Menu* for MF_POPUP */
struct Menu { MenuItem *items; int n, cap; };

EXPORT void *CreatePopupMenu(void) { return calloc(1, sizeof(Menu)); }

EXPORT int AppendMenuW(void *menu, uint32_t flags, uintptr_t id, const u16 *text)
{
    Menu *m = menu;
    if (!m) return 0;
    if (m->n == m->cap) {
        MenuItem *t = realloc(m->items, (size_t)(m->cap = m->cap ? 2 * m->cap : 16) * sizeof *t);
        if (!t) return 0;
        m->items = t;
    }
    m->items[m->n++] = (MenuItem){ flags, id, u16_to_utf8(text) };
    return 1;
}

/* A menu and the sub-menus appended to it. */
EXPORT int DestroyMenu(void *menu)
{
    Menu *m = menu;
    if (!m) return 0;
    for (int i = 0; i < m->n; i++) {
        if (m->items[i].flags & MF_POPUP) DestroyMenu((void *)m->items[i].id);
        free(m->items[i].text);
    }
    free(m->items);
    free(m);
    return 1;
}

/* One line per item, as the menu shows it: "&&" as "&", the tab's accelerator text after spaces. */
static void print_menu(const Menu *m, int depth)
{
    for (int i = 0; i < m->n; i++) {
        const MenuItem *it = &m->items[i];
        printf("%*s", 2 * depth + 2, "");
        if (it->flags & MF_SEPARATOR) { printf("----\n"); continue; }
        if (!(it->flags & MF_POPUP)) printf("%3lu  ", (unsigned long)it->id);
        for (const char *c = it->text ? it->text : ""; *c; c++) {
            if (*c == '\t') { printf("    "); continue; }
            if (*c == '&' && !*++c) break;   /* "&x" marks a mnemonic, "&&" is one "&" */
            putchar(*c);
        }
        printf(it->flags & MF_POPUP ? " >\n" : "\n");
        if (it->flags & MF_POPUP) print_menu((const Menu *)it->id, depth + 1);
    }
}

EXPORT int TrackPopupMenuEx(void *menu, uint32_t flags, int x, int y, void *hwnd, void *tpm)
{
    (void)x; (void)y; (void)hwnd; (void)tpm;
    if (!menu) return 0;
    print_menu(menu, 0);
    int id;
    if (!next_action(&id)) id = 0;
    printf("  > %d\n", id);
    fflush(stdout);
    return flags & TPM_RETURNCMD ? id : id != 0;
}

/* ---------- user32: no windows ---------- */

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

EXPORT int AllowSetForegroundWindow(uint32_t pid) { (void)pid; return 0; }
EXPORT int EnableWindow(void *hwnd, int enable) { (void)hwnd; (void)enable; return 0; }
EXPORT int GetClassNameW(void *hwnd, u16 *buf, int n) { (void)hwnd; if (buf && n > 0) buf[0] = 0; return 0; }
EXPORT int GetClassName(void *hwnd, u16 *buf, int n) { return GetClassNameW(hwnd, buf, n); }
EXPORT int GetClientRect(void *hwnd, RECT *r) { (void)hwnd; if (r) memset(r, 0, sizeof *r); return 0; }
EXPORT int GetCursorPos(POINT *pt) { if (pt) memset(pt, 0, sizeof *pt); return 0; }
EXPORT void *GetParent(void *hwnd) { (void)hwnd; return NULL; }
EXPORT int GetWindowLong(void *hwnd, int index) { (void)hwnd; (void)index; return 0; }
EXPORT int GetWindowLongW(void *hwnd, int index) { return GetWindowLong(hwnd, index); }
EXPORT int GetWindowRect(void *hwnd, RECT *r) { (void)hwnd; if (r) memset(r, 0, sizeof *r); return 0; }
EXPORT int IsWindow(void *hwnd) { (void)hwnd; return 0; }
EXPORT int IsWindowEnabled(void *hwnd) { (void)hwnd; return 0; }
EXPORT int MoveWindow(void *hwnd, int x, int y, int w, int h, int repaint) { (void)hwnd; (void)x; (void)y; (void)w; (void)h; (void)repaint; return 0; }
EXPORT int PostMessageW(void *hwnd, uint32_t msg, void *w, void *l) { (void)hwnd; (void)msg; (void)w; (void)l; return 0; }
EXPORT int SetForegroundWindow(void *hwnd) { (void)hwnd; return 0; }
EXPORT int ShowScrollBar(void *hwnd, int bar, int show) { (void)hwnd; (void)bar; (void)show; return 0; }
