/*
 * Stand-in for the native engine AcuteRHEngine.dll and the kernel32/user32 calls of the plug-in:
 * shared declarations of the helpers (UTF-16 text, the scripted action list, remembered panel
 * values, settings set from text, status lines) used by engine.c, win32.c and the panel files.
 */
#ifndef ACUTE_STUB_H
#define ACUTE_STUB_H

#include <stddef.h>
#include <stdint.h>

/* One UTF-16 code unit: CharSet.Unicode strings are 2-byte, unlike Linux's 4-byte wchar_t. */
typedef uint16_t u16;

#define EXPORT __attribute__((visibility("default")))

/* Takes the next code of ACUTE_ENGINE_ACTIONS into *code and returns 1, or returns 0 when the list
 * is used up or the code taken is x (the window is closed; the codes after it serve the next
 * window). A changed value of the variable starts its list again. */
int next_action(int *code);
/* When the next code is a nudge, nA (A = axis 0..2), takes it into *axis and returns 1; else 0. */
int next_nudge(int *axis);
/* Prints a panel's status text (and more, when given) as a line on the command line (stdout). */
void print_status(const u16 *text, const u16 *more);

/* One field of a settings block: name as in the C# struct, type 'i' int, 'd' double or 's' inline
 * UTF-16 text, byte offset and byte size. A table ends with a NULL name. */
typedef struct { const char *name; char type; size_t off, size; } Field;
#define FIELD(T, f, t) { #f, t, offsetof(T, f), sizeof(((T *)0)->f) }
/* Sets the fields named in ACUTE_ENGINE_TEXT, given as name=value pairs separated by ';'. */
void apply_text(void *block, const Field *fields);

size_t u16len(const u16 *s);
/* UTF-16 to a malloc'd UTF-8 string (NULL for NULL). */
char *u16_to_utf8(const u16 *s);
/* UTF-8 bytes to UTF-16 units. Writes at most cap units (out may be NULL to count) and returns the
 * number of units the whole input needs, or -1 when strict and a sequence is invalid. */
long utf8_to_u16(const unsigned char *s, size_t n, u16 *out, size_t cap, int strict);
/* A malloc'd, NUL-terminated copy of len units of s. */
u16 *u16dup(const u16 *s, size_t len);
/* Copies len units of src into a buffer of cap units, cut to cap-1 and always NUL-terminated;
 * returns len. */
int put_text(u16 *dst, int cap, const u16 *src, size_t len);
/* ACUTE_ENGINE_TEXT as malloc'd UTF-16, or NULL when it is unset. */
u16 *env_text(size_t *len);

/* Modeless panels, each keeping the settings block it was opened with. */
enum { P_XYZ, P_UNROLL, P_THICK, P_JOINT, P_ARRANGE, P_SGROUP, P_GHEIGHT, P_CONNECT, P_CORNER,
       P_CURVE, P_LPUNCH, P_OBJT, P_PARTINFO, P_SHARE, P_SMARK, P_SUNFOLD, P_SPUNCH, P_BDIM,
       P_REBUILD, P_SPLITOBJ, P_SELSAME, P_LAYERMAN, P_DIMMAN, P_BPRINT, P_AFRAME, P_COUNT,
       P_NONE = -1 };
/* Opening keeps a copy of size bytes of io and returns 0 (opened). */
int open_panel(int p, const void *io, size_t size);
/* A poll: the panel's values go back into io, the next code into *code (returns 1), or -1 when the
 * list is used up (the window was closed). */
int poll_panel(int p, void *io, size_t size, int *code);

#endif
