/* Stand-in for Windows' user32.dll, built into libuser32.so (Mono resolves DllImport("user32.dll")
   to it on LD_LIBRARY_PATH): the four window calls of Launcher.cs, over the X11 display $DISPLAY.
   A window is a top-level X window (a child of the root window); its text is its title. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef int (*EnumProc)(void *h, void *lp);
static Display *display;

/* A window that is gone by the time it is asked about reads as hidden and untitled instead of
   ending the process through Xlib's default error handler. */
static int ignore(Display *d, XErrorEvent *e) { return 0; }

static Display *open_display(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

/* The title in UTF-8 (_NET_WM_NAME, else WM_NAME), or NULL; free it with XFree. */
static unsigned char *title(void *h) {
    Display *d = open_display();
    unsigned char *text = NULL;
    Atom type; int format; unsigned long count, rest;
    if (!d) return NULL;
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(ignore);
    Atom names[] = { XInternAtom(d, "_NET_WM_NAME", False), XA_WM_NAME };
    for (int i = 0; i < 2 && !text; i++)
        if (XGetWindowProperty(d, (Window)h, names[i], 0, 65536, False, AnyPropertyType, &type,
                &format, &count, &rest, &text) != Success || format != 8) {
            if (text) XFree(text);
            text = NULL;
        }
    XSync(d, False);
    XSetErrorHandler(old);
    return text;
}

/* Decodes UTF-8 into UTF-16 units; writes at most max of them to out (if out), returns the count. */
static int utf16(const unsigned char *s, uint16_t *out, int max) {
    int n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (out && n < max) out[n] = 0xD800 | (c - 0x10000) >> 10;
            n++;
            c = 0xDC00 | (c & 0x3FF);
        }
        if (out && n < max) out[n] = c;
        n++;
    }
    return n;
}

int EnumWindows(EnumProc cb, void *lp) {
    Display *d = open_display();
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count)) return 0;
    for (unsigned int i = 0; i < count && cb((void *)children[i], lp); i++) {}
    if (children) XFree(children);
    return 1;
}

int IsWindowVisible(void *h) {
    Display *d = open_display();
    XWindowAttributes a;
    if (!d) return 0;
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(ignore);
    int visible = XGetWindowAttributes(d, (Window)h, &a) && a.map_state == IsViewable;
    XSync(d, False);
    XSetErrorHandler(old);
    return visible;
}

int GetWindowTextLengthW(void *h) {
    unsigned char *text = title(h);
    int n = text ? utf16(text, NULL, 0) : 0;
    if (text) XFree(text);
    return n;
}

/* Copies at most size - 1 units of the title and a terminating null; returns the units copied. */
int GetWindowTextW(void *h, uint16_t *buffer, int size) {
    if (size <= 0) return 0;
    unsigned char *text = title(h);
    int n = text ? utf16(text, buffer, size - 1) : 0;
    if (n > size - 1) n = size - 1;
    buffer[n] = 0;
    if (text) XFree(text);
    return n;
}
