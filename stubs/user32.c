/* Stand-in for Windows' user32.dll over Xlib, so that BeatWindow finds the game window under Mono
   on Linux: only the four functions that it calls. */
#include <X11/Xlib.h>
#include <stdint.h>

typedef int (*EnumWindowProc)(void *handle, void *argument);
static Display *display;

static Display *connection(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

static unsigned char *property(void *handle, const char *name, const char *type, unsigned long *count) {
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    Display *d = connection();
    XGetWindowProperty(d, (Window)(uintptr_t)handle, XInternAtom(d, name, False), 0, 1024, False, XInternAtom(d, type, False), &actual, &format, count, &after, &data);
    return data;
}

int EnumWindows(EnumWindowProc callback, void *argument) {
    Window root, parent, *children = NULL;
    unsigned int count = 0, i;
    Display *d = connection();
    XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count);
    for (i = 0; i < count && callback((void *)(uintptr_t)children[i], argument); i++);
    if (children) XFree(children);
    return 1;
}

/* _NET_WM_NAME is UTF-8; the caller's buffer takes UTF-16, count units with the closing zero. */
int GetWindowText(void *handle, uint16_t *title, int count) {
    unsigned long size = 0;
    unsigned char *name = property(handle, "_NET_WM_NAME", "UTF8_STRING", &size), *p = name;
    int length = 0;
    while (p && p < name + size && length < count - 1) {
        unsigned long c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= 0x7F >> (more ? more + 1 : 0);
        while (more-- && p < name + size) c = c << 6 | (*p++ & 0x3F);
        if (c < 0x10000) {
            title[length++] = c;
        } else if (length < count - 2) {
            title[length++] = 0xD800 | (c - 0x10000) >> 10;
            title[length++] = 0xDC00 | (c & 0x3FF);
        } else {
            break;
        }
    }
    if (count > 0) title[length] = 0;
    if (name) XFree(name);
    return length;
}

/* X keeps no thread ids, so the window's _NET_WM_PID is given for both. */
unsigned int GetWindowThreadProcessId(void *handle, unsigned int *process) {
    unsigned long count = 0;
    unsigned char *pid = property(handle, "_NET_WM_PID", "CARDINAL", &count);
    *process = count ? *(unsigned long *)pid : 0;
    if (pid) XFree(pid);
    return *process;
}

int IsWindowVisible(void *handle) {
    XWindowAttributes attributes;
    return XGetWindowAttributes(connection(), (Window)(uintptr_t)handle, &attributes) && attributes.map_state == IsViewable;
}
