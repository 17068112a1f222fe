/* Stand-in for Windows' user32.dll under Mono on Linux: only GetClipboardSequenceNumber, the one
   user32 call the program makes. Mono loads it as libuser32.so (built by stubs/run). The sequence
   counts the changes of the X CLIPBOARD owner that XFixes reports; like Windows' counter it is not
   zero at start. */
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>

static Display *display;
static int event_base, opened;
static unsigned int sequence = 1;

unsigned int GetClipboardSequenceNumber(void)
{
    if (!opened) {
        int error_base;
        opened = 1;
        display = XOpenDisplay(NULL);
        if (display && XFixesQueryExtension(display, &event_base, &error_base))
            XFixesSelectSelectionInput(display, DefaultRootWindow(display), XInternAtom(display, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
        else
            display = NULL;
    }
    while (display && XPending(display)) {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type == event_base + XFixesSelectionNotify) sequence++;
    }
    return sequence;
}
