/* Stand-in for the Windows calls (user32, kernel32, gdi32) that NativeRichEditOutput makes, used only
 * under Mono, where there is no Windows RichEdit. Mono reaches it through the dllmap entries in
 * App.config (os="!windows"). A "window" here is a text buffer with a selection, a first visible line
 * and focus, not a real X window. Text is UTF-16, as RichEdit 5 keeps it: line breaks are stored as
 * a single '\r' ("\r\n" and "\n" become '\r' on insert), and lengths and offsets are in UTF-16 units.
 * Text inserted with EM_REPLACESEL is also written to standard output as UTF-8. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wc;
typedef struct { wc *t; int len, cap, smin, smax, first, height; } Edit;
typedef struct { uint32_t size, mask; int min, max; uint32_t page; int pos, track; } ScrollInfo;

/* Handles start above the 29-bit range of X resource ids, so they never equal one of Mono's windows. */
#define BASE ((intptr_t)0x5eed0000)
#define MODULE ((void *)(intptr_t)0x5eec0000)
static Edit **edits; static int count; static void *focus;

static Edit *get(void *h) {
    intptr_t i = ((intptr_t)h - BASE) / 4;
    if ((intptr_t)h < BASE || ((intptr_t)h - BASE) % 4 || i >= count) return NULL;
    return edits[i];
}
static int same(const wc *a, const char *b) { /* ASCII case-insensitive compare */
    for (; a && *a && *b; a++, b++) if ((*a | 32) != (*b | 32)) return 0;
    return a && !*a && !*b;
}
static int wlen(const wc *s) { int n = 0; while (s && s[n]) n++; return n; }
static int clamp(Edit *e, intptr_t v) { return v < 0 || v > e->len ? e->len : (int)v; }
static int lines(Edit *e, int to) { int n = 0; for (int i = 0; i < to; i++) n += e->t[i] == '\r'; return n; }
static int visible(Edit *e) { return e->height > 16 ? e->height / 16 : 1; }

static void put_utf8(const wc *s, int n) {
    for (int i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c == '\r') { if (i + 1 < n && s[i + 1] == '\n') i++; c = '\n'; }
        else if (c >= 0xd800 && c < 0xdc00 && i + 1 < n && s[i + 1] >= 0xdc00 && s[i + 1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xc0 | c >> 6); putchar(0x80 | (c & 63)); }
        else if (c < 0x10000) { putchar(0xe0 | c >> 12); putchar(0x80 | (c >> 6 & 63)); putchar(0x80 | (c & 63)); }
        else { putchar(0xf0 | c >> 18); putchar(0x80 | (c >> 12 & 63)); putchar(0x80 | (c >> 6 & 63)); putchar(0x80 | (c & 63)); }
    }
    fflush(stdout);
}

/* Replaces the selection with s (line breaks folded to '\r') and leaves the caret after it. */
static void replace(Edit *e, const wc *s) {
    int n = wlen(s), a = e->smin, b = e->smax, k = 0;
    if (e->len - (b - a) + n + 1 > e->cap) {
        e->cap = (e->len - (b - a) + n + 1) * 2;
        e->t = realloc(e->t, e->cap * sizeof(wc));
    }
    wc *tmp = malloc((n + 1) * sizeof(wc));
    for (int i = 0; i < n; i++) {
        if (s[i] == '\r' && i + 1 < n && s[i + 1] == '\n') i++;
        tmp[k++] = s[i] == '\n' ? '\r' : s[i];
    }
    memmove(e->t + a + k, e->t + b, (e->len - b) * sizeof(wc));
    memcpy(e->t + a, tmp, k * sizeof(wc));
    free(tmp);
    e->len += k - (b - a);
    e->smin = e->smax = a + k;
    int last = lines(e, e->len);
    if (e->first > last) e->first = last;
    put_utf8(s, n);
}

static void select_range(Edit *e, intptr_t a, intptr_t b) {
    if (a < 0) { e->smin = e->smax = e->len; return; }  /* start -1: no selection, caret at the end */
    int x = clamp(e, a), y = clamp(e, b);
    e->smin = x < y ? x : y; e->smax = x < y ? y : x;
}

void *LoadLibrary(const wc *name) { return same(name, "msftedit.dll") ? MODULE : NULL; }

void *CreateWindowEx(int exstyle, const wc *cls, const wc *title, int style, int x, int y, int w, int h,
                     void *parent, void *menu, void *instance, void *param) {
    if (!same(cls, "RICHEDIT50W")) return NULL;
    Edit *e = calloc(1, sizeof(Edit));
    e->height = h;
    edits = realloc(edits, (count + 1) * sizeof(Edit *));
    edits[count] = e;
    void *handle = (void *)(BASE + 4 * (intptr_t)count++);
    if (title && *title) replace(e, title);
    return handle;
}

int DestroyWindow(void *h) {
    Edit *e = get(h);
    if (!e) return 0;
    free(e->t); free(e);
    edits[((intptr_t)h - BASE) / 4] = NULL;
    if (focus == h) focus = NULL;
    return 1;
}

int MoveWindow(void *h, int x, int y, int w, int ht, int repaint) {
    Edit *e = get(h);
    if (e) e->height = ht;
    return e != NULL;
}

void *SetFocus(void *h) { void *old = focus; focus = h; return old; }
void *GetFocus(void) { return focus; }
int DeleteObject(void *object) { return object != NULL; }

int SetWindowText(void *h, const wc *text) {
    Edit *e = get(h);
    if (!e) return 0;
    e->len = e->smin = e->smax = e->first = 0;
    if (text && *text) { replace(e, text); e->smin = e->smax = 0; }
    return 1;
}

/* Vertical bar only: range 0..last line, page = lines that fit, position = first visible line. */
int GetScrollInfo(void *h, int bar, ScrollInfo *info) {
    Edit *e = get(h);
    if (!e || !info) return 0;
    info->min = 0; info->max = lines(e, e->len);
    info->page = visible(e); info->pos = info->track = e->first;
    return 1;
}

intptr_t SendMessage(void *h, int msg, intptr_t wp, intptr_t lp) {
    Edit *e = get(h);
    int *range = (int *)lp, last, caret;
    if (!e) return 0;
    switch (msg) {
    case 0x045f: /* EM_GETTEXTLENGTHEX: GTL_USECRLF (1) counts each break as two */
        return e->len + (wp && (*(uint32_t *)wp & 1) ? lines(e, e->len) : 0);
    case 0x00c9: /* EM_LINEFROMCHAR: -1 means the line of the selection start */
        return lines(e, wp < 0 ? e->smin : clamp(e, wp));
    case 0x00b1: select_range(e, wp, lp); return 1; /* EM_SETSEL */
    case 0x0437: if (range) select_range(e, range[0], range[1]); return e->smax; /* EM_EXSETSEL */
    case 0x0434: if (range) { range[0] = e->smin; range[1] = e->smax; } return 0; /* EM_EXGETSEL */
    case 0x00c2: replace(e, (const wc *)lp); return 0; /* EM_REPLACESEL */
    case 0x00b7: /* EM_SCROLLCARET */
        caret = lines(e, e->smax);
        if (caret < e->first) e->first = caret;
        else if (caret >= e->first + visible(e)) e->first = caret - visible(e) + 1;
        return 0;
    case 0x00b6: /* EM_LINESCROLL */
        last = lines(e, e->len);
        e->first += (int)lp;
        if (e->first > last) e->first = last;
        if (e->first < 0) e->first = 0;
        return 1;
    case 0x00ce: return e->first; /* EM_GETFIRSTVISIBLELINE */
    case 0x0443: return 0xffffff; /* EM_SETBKGNDCOLOR: the previous colour (white) */
    case 0x0444: return 1; /* EM_SETCHARFORMAT */
    case 0x0030: return 0; /* WM_SETFONT */
    }
    return 0;
}

/* With CharSet.Unicode Mono probes the W name first (SendMessageW), then the plain one. */
#define W(name) __typeof__(name) name##W __attribute__((alias(#name)));
W(LoadLibrary) W(CreateWindowEx) W(SetWindowText) W(SendMessage)
