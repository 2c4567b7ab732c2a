/*
 * Stand-in for the native engine AcuteRHEngine.dll: the select-same panel (SelectSame). No window:
 * opening keeps a copy of the options it was given (0 = opened); each poll copies them back into
 * the caller's block, takes the next code of ACUTE_ENGINE_ACTIONS as the button (1 = select by the
 * ticked criteria, 2 = same shape only) and returns 1, or reports the window closed (-1) when the
 * list is used up.
 */
#include "stub.h"

#include <string.h>

/* Mirror of SelectSame SelectSameNative.SelectSameIO (LayoutKind.Sequential, natural alignment). */
typedef struct {
    double tol;
    int scope, tolPercent, groupAsOne, append;
    int cShape, cSize, cLength, cArea, cRadius, cClosed, cLayer, cColor, cLinetype, cType, cName, cText,
        cTextHeight, cFont, cBlock;
    int cMirror, cSizeAnyDir;
} SelectSameIO;

static SelectSameIO s_io;
static int s_open;

EXPORT int ShowSelectSamePanel(const SelectSameIO *io)
{
    if (io) s_io = *io; else memset(&s_io, 0, sizeof s_io);
    s_open = 1;
    return 0;
}

EXPORT int SelectSamePanelPoll(SelectSameIO *io, int *action)
{
    if (io && s_open) *io = s_io;
    int c;
    if (!next_action(&c)) { s_open = 0; return -1; }
    if (action) *action = c;
    return 1;
}
