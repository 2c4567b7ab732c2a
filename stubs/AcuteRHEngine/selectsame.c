/*
 * Stand-in for the native engine AcuteRHEngine.dll: the select-same panel (SelectSame). No window:
 * opening keeps a copy of the options it was given (0 = opened); each poll copies them back into
 * the caller's block, takes the next code of ACUTE_ENGINE_ACTIONS as the button (1 = select by the
 * ticked criteria, 2 = same shape only) and returns 1, or reports the window closed (-1) when the
 * list is used up.
 */
#include "stub.h"

/* Mirror of SelectSame SelectSameNative.SelectSameIO (LayoutKind.Sequential, natural alignment). */
typedef struct {
    double tol;
    int scope, tolPercent, groupAsOne, append;
    int cShape, cSize, cLength, cArea, cRadius, cClosed, cLayer, cColor, cLinetype, cType, cName, cText,
        cTextHeight, cFont, cBlock;
    int cMirror, cSizeAnyDir;
} SelectSameIO;

EXPORT int ShowSelectSamePanel(const SelectSameIO *io) { return open_panel(P_SELSAME, io, sizeof(SelectSameIO)); }

EXPORT int SelectSamePanelPoll(SelectSameIO *io, int *action) { return poll_panel(P_SELSAME, io, sizeof(SelectSameIO), action); }
