/*
 * Stand-in for the native engine AcuteRHEngine.dll (dialogs, panels and licence calls of the
 * plug-in). No windows: the licence always refuses, VIP is never enabled, and every dialog or poll
 * takes its answer from the list in ACUTE_ENGINE_ACTIONS (see common.c).
 *  - A modal dialog returns the next code, or its caller's OK/run code when the list is used up
 *    (or at an x). Its settings block comes back as the caller filled it.
 *  - A modeless dialog or panel opens (0) and keeps a copy of the settings block it was opened
 *    with. Each poll copies those values back into the caller's (blank) block, takes the next code
 *    as the button/outcome and returns 1; when the list is used up, or the code taken is x, it
 *    reports the window closed (-1); the codes after an x serve the next window opened. Setters
 *    that push values into a panel update the kept copy; status setters print their text on the
 *    command line (stdout); the rest do nothing.
 *  - The layer manager, dimension manager, batch print and auto frame panels are opened with lists
 *    only, so each keeps a block of its own: the defaults below, as the window starts, with the
 *    fields named in ACUTE_ENGINE_TEXT set on every poll (name=value pairs separated by ';', named
 *    as the C# struct's fields, e.g. "name=Parts;setCurrent=1", "outMode=1;pdfPath=/tmp/out").
 *  - The XYZ panel's nudge buttons: a code nA (A = axis 0, 1 or 2) is a nudge on that axis, taken
 *    by ResizeXyzDialogTakeNudge before the poll; other codes are left to the poll.
 *  - A dialog that hands back text hands back the values it was given, or ACUTE_ENGINE_TEXT.
 *  - The nesting review page hands back the per-part choices it was given; its quantity detection
 *    tick is set by ACUTE_ENGINE_TEXT as outDetectQtyOn=1.
 * Sizes below are Marshal.SizeOf of the C# structs named beside them (all strings are ByValTStr).
 */
#include "stub.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ---------- panels: the values a modeless window was opened with ---------- */

#define SZ_XYZ      64    /* BatchSetXYZ ResizeXyzNative.ResizeXyzIO */
#define SZ_UNROLL   848   /* SmartUnrollLayout(T) UnrollIO */
#define SZ_JOINT    1568  /* JointMaker JointNative.JointSplitIO */
#define SZ_ARRANGE  16    /* SmartArrange BatchArrangeNative.BatchArrangeIO */
#define SZ_SGROUP   544   /* SmartGroup SmartGroupNative.SmartGroupIO */
#define SZ_GHEIGHT  328   /* FastGroupByXGap GroupHeightNative.GroupHeightIO */
#define SZ_CONNECT  544   /* ConnectClosest ConnectNative.ConnectIO */
#define SZ_CORNER   808   /* CornerSplit CornerSplitNative.CornerSplitIO */
#define SZ_CURVE    32    /* CurveEdit CurveEditNative.CurveEditIO (double len at offset 0) */
#define SZ_LPUNCH   88    /* LinePunch LinePunchNative.LinePunchIO */
#define SZ_OBJT     80    /* ObjectTools ObjectToolsNative.ObjectToolsIO */
#define SZ_PARTINFO 9000  /* PartInfo PartInfoNative.PartInfoIO */
#define SZ_SHARE    3092  /* ShareModel ShareModelNative.ShareModelIO */
#define SZ_SMARK    176   /* SheetMetalUnfold SheetNative.SheetMarkIO */
#define SZ_SUNFOLD  1408  /* SheetMetalUnfold SheetNative.SheetUnfoldIO (int startNo at offset 8) */
#define SZ_SPUNCH   152   /* SurfacePunch SurfacePunchNative.SurfacePunchIO */
#define SZ_BDIM     524   /* BatchSmartDim BatchDimNative.BatchDimIO (256-unit layerName at offset 12) */
#define SZ_PROFILE  88    /* chongjianquxian RebuildNative.RebuildProfile */

static struct { unsigned char *data; size_t size; } s_panel[P_COUNT];

int open_panel(int p, const void *io, size_t size)
{
    free(s_panel[p].data);
    s_panel[p].data = NULL;
    s_panel[p].size = 0;
    if (io && size && (s_panel[p].data = malloc(size))) {
        memcpy(s_panel[p].data, io, size);
        s_panel[p].size = size;
    }
    return 0;   /* 0 = opened */
}

int poll_panel(int p, void *io, size_t size, int *code)
{
    if (p != P_NONE && io && s_panel[p].data)
        memcpy(io, s_panel[p].data, size < s_panel[p].size ? size : s_panel[p].size);
    int c;
    if (!next_action(&c)) return -1;
    if (code) *code = c;
    return 1;
}

/* A modal dialog: the next code, or ok when the list is used up. */
static int dialog(int ok)
{
    int c;
    return next_action(&c) ? c : ok;
}

/* ---------- licence ---------- */

EXPORT int AcuteAuthEnsure(void) { return 1; }          /* 1 = not activated */
EXPORT int AcuteAuthVipState(void) { return 0; }        /* 0 = VIP not enabled */

/* ---------- modal dialogs (settings blocks untouched) ---------- */

EXPORT int ShowArcHelperDialog(void *io, const u16 *layers) { (void)io; (void)layers; return dialog(0); }
EXPORT int ShowAutoRebuildDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowBendFlangeDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowBendMarkDialog(void *io, const u16 *layers) { (void)io; (void)layers; return dialog(0); }
EXPORT int ShowBoxGenDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowCoincidentLineDialog(void *io, const u16 *layers, const u16 *cur) { (void)io; (void)layers; (void)cur; return dialog(0); }
EXPORT int ShowConnectDialog(void *io, const u16 *layers) { (void)io; (void)layers; return dialog(0); }
EXPORT int ShowCurveLenFilterDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowDashedFillDialog(void *io, const u16 *layers) { (void)io; (void)layers; return dialog(0); }
EXPORT int ShowDualSectionDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowEarTabDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowGroupHeightDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowHvLineFilterDialog(void *io, const u16 *layers) { (void)io; (void)layers; return dialog(0); }
EXPORT int ShowKeyholeCutDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowPointPunchDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowQuickTextDialog(void *io, const u16 *layers) { (void)io; (void)layers; return dialog(0); }
EXPORT int ShowResizeXyzDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowShortOverlapDialog(void *io, const u16 *layers, const u16 *cur) { (void)io; (void)layers; (void)cur; return dialog(0); }
EXPORT int ShowSmartGroupDialog(void *io, const u16 *layers) { (void)io; (void)layers; return dialog(0); }
EXPORT int ShowSmartMarkDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowSteelHoleDialog(void *io) { (void)io; return dialog(0); }
EXPORT int ShowTextSerialDialog(void *io, const u16 *layers) { (void)io; (void)layers; return dialog(0); }
EXPORT int ShowTubeNestDialog(void *io) { (void)io; return dialog(0); }
/* The hub reopens after every run, so once the list is used up it closes (-1) instead of choosing
 * a mode again (0 and 2 would loop for ever). */
EXPORT int ShowTextToolsHub(void) { return dialog(-1); }

/* Key manager: 1 = save. Hands back each row's current key (4th field of "code\tcmd\tname\tkey\n"),
 * tab-separated, or ACUTE_ENGINE_TEXT. */
EXPORT int ShowKeyManagerDialog(const u16 *items, u16 *out, int cap)
{
    size_t n = 0, len = u16len(items);
    u16 *t = env_text(&n);
    if (!t && (t = malloc((len + 1) * sizeof(u16)))) {
        for (size_t i = 0; i < len;) {
            size_t e = i, f = 0;
            while (e < len && items[e] != '\n') e++;
            for (size_t j = i; j < e; j++) {
                if (items[j] == '\t') { f++; continue; }
                if (f == 3 && items[j] != '\r') t[n++] = items[j];
            }
            if (e < len) t[n++] = '\t';
            i = e + 1;
        }
        if (n && t[n - 1] == '\t') n--;
    }
    put_text(out, cap, t, t ? n : 0);
    free(t);
    return dialog(1);
}

/* ---------- nesting review page (1 = confirm) ---------- */

/* Writes the layer roles it was given as tab-separated integers, or ACUTE_ENGINE_TEXT. */
static void put_roles(u16 *out, int cap, const int *roles, int n)
{
    size_t len = 0;
    u16 *t = env_text(&len);
    if (!t && (t = malloc(((size_t)(n > 0 ? n : 0) * 13 + 1) * sizeof(u16)))) {
        for (int i = 0; i < n && roles; i++) {
            char b[16];
            int k = snprintf(b, sizeof b, i ? "\t%d" : "%d", roles[i]);
            for (int j = 0; j < k; j++) t[len++] = (u16)b[j];
        }
    }
    put_text(out, cap, t, t ? len : 0);
    free(t);
}

EXPORT int ShowNestReviewDialog(const double *xy, const int *ringSizes, const int *ringsPerShape, int nParts,
                                const int *partLayer, const u16 *layerNamesTsv, int nLayers, const int *layerRoleDef,
                                const double *openXy, const int *openSizes, const int *openLayer, int nOpen,
                                int *outUse, int *outQty, int partsCap, u16 *outRoles, int outRolesCap)
{
    (void)xy; (void)ringSizes; (void)ringsPerShape; (void)nParts; (void)partLayer; (void)layerNamesTsv;
    (void)openXy; (void)openSizes; (void)openLayer; (void)nOpen; (void)outUse; (void)outQty; (void)partsCap;
    put_roles(outRoles, outRolesCap, layerRoleDef, nLayers);
    return dialog(1);
}

/* Mirror of RhSuperNestingG AcReviewIo: same field order, natural alignment = LayoutKind.Sequential. */
typedef struct {
    uint32_t size;
    void *xy, *ringSizes, *ringsPerShape; int nParts;
    void *partLayer, *layerNamesTsv; int nLayers; const int *layerRoleDef;
    void *openXy, *openSizes, *openLayer; int nOpen;
    int *outUse, *outQty; int partsCap; u16 *outRoles; int outRolesCap;
    const int *detectedQty; void *outDetectQtyOn; int nDetectedQty;
    void *bridgeXY; int nBridge;
    void *outAutoClose, *outAutoCloseGap, *outRecompute;
    void *partBatch; int nPartBatch; int nBatch;
    void *openBatch; int nOpenBatch; void *bridgeBatch; int nBridgeBatch;
    const int *inUse, *inQty, *inRotMode; int nIn;
    int *outRotMode; void *outAcquireMore, *outDrawBridges;
    void *rawXy, *rawSizes, *rawLayer, *rawClosed, *rawBatch; int nRaw;
    void *dupXy, *dupSizes; int nDup;
    void *outDelDup, *outTextFollow;
    int nSheetsIn;
    void *outAcquireSheets;
} AcReviewIo;

#define OFF(f) (uint32_t)offsetof(AcReviewIo, f)
EXPORT uint32_t AcuteReviewIoLayout(uint32_t *outOff, uint32_t cap)
{
    static const uint32_t off[] = {
        OFF(size), OFF(xy), OFF(ringSizes), OFF(ringsPerShape), OFF(nParts), OFF(partLayer),
        OFF(layerNamesTsv), OFF(nLayers), OFF(layerRoleDef), OFF(openXy), OFF(openSizes), OFF(openLayer),
        OFF(nOpen), OFF(outUse), OFF(outQty), OFF(partsCap), OFF(outRoles), OFF(outRolesCap),
        OFF(detectedQty), OFF(outDetectQtyOn), OFF(nDetectedQty), OFF(bridgeXY), OFF(nBridge),
        OFF(outAutoClose), OFF(outAutoCloseGap), OFF(outRecompute), OFF(partBatch), OFF(nPartBatch),
        OFF(nBatch), OFF(openBatch), OFF(nOpenBatch), OFF(bridgeBatch), OFF(nBridgeBatch), OFF(inUse),
        OFF(inQty), OFF(inRotMode), OFF(nIn), OFF(outRotMode), OFF(outAcquireMore), OFF(outDrawBridges),
        OFF(rawXy), OFF(rawSizes), OFF(rawLayer), OFF(rawClosed), OFF(rawBatch), OFF(nRaw), OFF(dupXy),
        OFF(dupSizes), OFF(nDup), OFF(outDelDup), OFF(outTextFollow), OFF(nSheetsIn), OFF(outAcquireSheets)
    };
    for (uint32_t i = 0; outOff && i < cap && i < sizeof off / sizeof off[0]; i++) outOff[i] = off[i];
    return (uint32_t)sizeof(AcReviewIo);
}

/* The page's quantity detection tick (识别数量): off as the page opens, set by ACUTE_ENGINE_TEXT
 * as outDetectQtyOn=1. */
typedef struct { int outDetectQtyOn; } ReviewTicks;
static const Field s_rvFields[] = { FIELD(ReviewTicks, outDetectQtyOn, 'i'), {0} };

/* Hands back the per-part choices it was opened with (in* -> out*) and the layer roles; with the
 * quantity tick on, a part's detected quantity (when one was found) replaces its own. */
EXPORT int ShowNestReviewDialog2(AcReviewIo *io)
{
    if (!io) return dialog(1);
    ReviewTicks t = {0};
    apply_text(&t, s_rvFields);
    if (io->outDetectQtyOn) *(int *)io->outDetectQtyOn = t.outDetectQtyOn;
    int n = io->nIn < io->partsCap ? io->nIn : io->partsCap;
    const int *det = t.outDetectQtyOn ? io->detectedQty : NULL;
    for (int i = 0; i < n; i++) {
        if (io->outUse && io->inUse) io->outUse[i] = io->inUse[i];
        if (io->outQty && io->inQty) io->outQty[i] = det && i < io->nDetectedQty && det[i] > 0 ? det[i] : io->inQty[i];
        if (io->outRotMode && io->inRotMode) io->outRotMode[i] = io->inRotMode[i];
    }
    put_roles(io->outRoles, io->outRolesCap, io->layerRoleDef, io->nLayers);
    return dialog(1);
}

/* ---------- panels opened with lists only: their own settings blocks ---------- */

/* Mirrors of the C# structs (LayoutKind.Sequential, CharSet.Unicode: ByValTStr = inline UTF-16),
 * natural alignment as Marshal.SizeOf gives. */
typedef struct {            /* LayerManager LayerManNative.LayerManIO */
    int color, setCurrent, moveSel, reserved1;
    u16 name[256], target[256], linetype[64], rows[4096];
    int reserved2, reserved3;
} LayerManIO;
typedef struct {            /* DimManager DimManNative.DimManIO */
    double scale, factor, textH;
    int scope, tDim, tLeader, tText, tDot, syncStyle, decimals, reserved;
    u16 prefix[32], suffix[32], layer[256], style[128];
    int tMark, reserved2;
} DimManIO;
typedef struct {            /* BatchPrint BatchPrintNative.BatchPrintIO */
    int outMode, frameMode, scope, orderMode, reverseOrder, paperKind, orientation, scaleMode,
        colorMode, rasterMode, dpi, copies, usePrintWidth, drawGrid, drawBg, openAfterPdf,
        overwritePdf, appendManual, selectedRow, reserved1;
    double customW, customH, fixedScale, marginMm, minFrameSize;
    u16 filterText[256], printerName[256], pdfPath[512], rowOrder[4096];
} BatchPrintIO;
typedef struct {            /* AutoFrame AutoFrameNative.AutoFrameIO */
    int paperKind, orientMode, scaleMode, placeMode, copySource, frameStyle, maxCols, adjustText,
        selectedRow, reserved1;
    double paperTextH, gapRatio;
    u16 docTitle[128], rowOrder[4096];
} AutoFrameIO;

#define FI(T, f) FIELD(T, f, 'i')
#define FD(T, f) FIELD(T, f, 'd')
#define FS(T, f) FIELD(T, f, 's')
static const Field s_lmFields[] = {
    FI(LayerManIO, color), FI(LayerManIO, setCurrent), FI(LayerManIO, moveSel), FS(LayerManIO, name),
    FS(LayerManIO, target), FS(LayerManIO, linetype), FS(LayerManIO, rows), {0}
};
static const Field s_dmFields[] = {
    FD(DimManIO, scale), FD(DimManIO, factor), FD(DimManIO, textH), FI(DimManIO, scope), FI(DimManIO, tDim),
    FI(DimManIO, tLeader), FI(DimManIO, tText), FI(DimManIO, tDot), FI(DimManIO, syncStyle),
    FI(DimManIO, decimals), FS(DimManIO, prefix), FS(DimManIO, suffix), FS(DimManIO, layer),
    FS(DimManIO, style), FI(DimManIO, tMark), {0}
};
static const Field s_bpFields[] = {
    FI(BatchPrintIO, outMode), FI(BatchPrintIO, frameMode), FI(BatchPrintIO, scope), FI(BatchPrintIO, orderMode),
    FI(BatchPrintIO, reverseOrder), FI(BatchPrintIO, paperKind), FI(BatchPrintIO, orientation),
    FI(BatchPrintIO, scaleMode), FI(BatchPrintIO, colorMode), FI(BatchPrintIO, rasterMode), FI(BatchPrintIO, dpi),
    FI(BatchPrintIO, copies), FI(BatchPrintIO, usePrintWidth), FI(BatchPrintIO, drawGrid), FI(BatchPrintIO, drawBg),
    FI(BatchPrintIO, openAfterPdf), FI(BatchPrintIO, overwritePdf), FI(BatchPrintIO, appendManual),
    FI(BatchPrintIO, selectedRow), FD(BatchPrintIO, customW), FD(BatchPrintIO, customH),
    FD(BatchPrintIO, fixedScale), FD(BatchPrintIO, marginMm), FD(BatchPrintIO, minFrameSize),
    FS(BatchPrintIO, filterText), FS(BatchPrintIO, printerName), FS(BatchPrintIO, pdfPath),
    FS(BatchPrintIO, rowOrder), {0}
};
static const Field s_afFields[] = {
    FI(AutoFrameIO, paperKind), FI(AutoFrameIO, orientMode), FI(AutoFrameIO, scaleMode), FI(AutoFrameIO, placeMode),
    FI(AutoFrameIO, copySource), FI(AutoFrameIO, frameStyle), FI(AutoFrameIO, maxCols), FI(AutoFrameIO, adjustText),
    FI(AutoFrameIO, selectedRow), FD(AutoFrameIO, paperTextH), FD(AutoFrameIO, gapRatio),
    FS(AutoFrameIO, docTitle), FS(AutoFrameIO, rowOrder), {0}
};

#define PUT(dst, src) put_text(dst, (int)(sizeof dst / sizeof(u16)), src, u16len(src))

/* Defaults, as each window starts: the layer manager empty; the dimension manager with every
 * annotation type ticked, scope all, scale and factor 1; batch print on the first choice of each
 * list (merged PDF, automatic frames, whole drawing, A3, ...), 300 dpi, 1 copy, frames of 50 and
 * up, no row selected, and the printer and PDF path it was opened with; auto frame as the
 * caller's own defaults (A3, automatic orientation, frame scaled, texts adjusted at 3.5, gap
 * 0.12), no row selected, and the title it was opened with. */
static int open_lm(void) { LayerManIO b = {0}; return open_panel(P_LAYERMAN, &b, sizeof b); }
static int open_dm(void)
{
    DimManIO b = {0};
    b.scale = b.factor = 1;
    b.tDim = b.tLeader = b.tText = b.tDot = b.tMark = 1;
    return open_panel(P_DIMMAN, &b, sizeof b);
}
static int open_bp(const u16 *printer, const u16 *pdf)
{
    BatchPrintIO b = {0};
    b.dpi = 300;
    b.copies = 1;
    b.minFrameSize = 50;
    b.selectedRow = -1;
    PUT(b.printerName, printer);
    PUT(b.pdfPath, pdf);
    return open_panel(P_BPRINT, &b, sizeof b);
}
static int open_af(const u16 *title)
{
    AutoFrameIO b = {0};
    b.adjustText = 1;
    b.paperTextH = 3.5;
    b.gapRatio = 0.12;
    b.selectedRow = -1;
    PUT(b.docTitle, title);
    return open_panel(P_AFRAME, &b, sizeof b);
}

/* A poll of such a panel: the fields named in ACUTE_ENGINE_TEXT are set first. */
static int poll_own(int p, const Field *f, void *io, int *code)
{
    apply_text(s_panel[p].data, f);
    return poll_panel(p, io, s_panel[p].size, code);
}

/* ---------- modeless dialogs and panels: open (0) ---------- */

EXPORT int ShowAutoFramePanel(const u16 *title, const u16 *groups) { (void)groups; return open_af(title); }
EXPORT int ShowBatchArrangePanel(void *io) { return open_panel(P_ARRANGE, io, SZ_ARRANGE); }
EXPORT int ShowBatchDimPanel(void *io, const u16 *layers) { (void)layers; return open_panel(P_BDIM, io, SZ_BDIM); }
EXPORT int ShowBatchPrintPanel(const u16 *printers, const u16 *def, const u16 *pdf, const u16 *frames) { (void)printers; (void)frames; return open_bp(def, pdf); }
EXPORT int ShowConnectDialogModeless(void *io, const u16 *layers) { (void)layers; return open_panel(P_CONNECT, io, SZ_CONNECT); }
EXPORT int ShowCornerSplitDialogModeless(void *io, const u16 *layers, const u16 *fonts) { (void)layers; (void)fonts; return open_panel(P_CORNER, io, SZ_CORNER); }
EXPORT int ShowCurveEditPanel(void *io) { return open_panel(P_CURVE, io, SZ_CURVE); }
EXPORT int ShowDimManagerPanel(const u16 *layers, const u16 *styles) { (void)layers; (void)styles; return open_dm(); }
EXPORT int ShowGroupHeightDialogModeless(void *io) { return open_panel(P_GHEIGHT, io, SZ_GHEIGHT); }
EXPORT int ShowJointSplitDialogModeless(void *io, const u16 *layers, const u16 *fonts) { (void)layers; (void)fonts; return open_panel(P_JOINT, io, SZ_JOINT); }
EXPORT int ShowLinePunchDialogModeless(void *io) { return open_panel(P_LPUNCH, io, SZ_LPUNCH); }
EXPORT int ShowObjectToolsPanel(void *io) { return open_panel(P_OBJT, io, SZ_OBJT); }
EXPORT int ShowPartInfoDialogModeless(void *io, const u16 *layers, const u16 *fonts) { (void)layers; (void)fonts; return open_panel(P_PARTINFO, io, SZ_PARTINFO); }
EXPORT int ShowQuickFlangePanel(void) { return 0; }
EXPORT int ShowResizeXyzDialogModeless(void *io) { return open_panel(P_XYZ, io, SZ_XYZ); }
EXPORT int ShowShareModelPanel(void *io, int selected) { (void)selected; return open_panel(P_SHARE, io, SZ_SHARE); }
EXPORT int ShowSheetMarkPanel(void *io, void *owner) { (void)owner; return open_panel(P_SMARK, io, SZ_SMARK); }
EXPORT int ShowSheetUnfoldPanel(void *io) { return open_panel(P_SUNFOLD, io, SZ_SUNFOLD); }
EXPORT int ShowSmartGroupDialogModeless(void *io, const u16 *layers) { (void)layers; return open_panel(P_SGROUP, io, SZ_SGROUP); }
EXPORT int ShowSurfacePunchDialogModeless(void *io) { return open_panel(P_SPUNCH, io, SZ_SPUNCH); }
EXPORT int ShowThicknessDialogModeless(void *io) { return open_panel(P_THICK, io, SZ_UNROLL); }
EXPORT int ShowUnrollLayoutDialogModeless(void *io) { return open_panel(P_UNROLL, io, SZ_UNROLL); }

static int s_profiles;   /* number of profiles the rebuild panel was opened with */
EXPORT int ShowRebuildDialogModeless(void *profiles, int n)
{
    s_profiles = profiles && n > 0 ? n : 0;
    return open_panel(P_REBUILD, profiles, (size_t)s_profiles * SZ_PROFILE);
}

/* Layer manager: keeps the quick-layer text it was given, for GetQuick. */
static u16 *s_quick;
static void keep_quick(const u16 *q) { free(s_quick); s_quick = u16dup(q, u16len(q)); }
EXPORT int ShowLayerManagerPanel(const u16 *layers, const u16 *linetypes, const u16 *quick) { (void)layers; (void)linetypes; keep_quick(quick); return open_lm(); }
EXPORT void LayerManagerPanelSetQuick(const u16 *quick, const u16 *info) { (void)info; keep_quick(quick); }

/* Needed length in characters; when it does not fit in cap (terminator included) it reports
 * len + 1 so the caller retries with a bigger buffer. */
EXPORT int LayerManagerPanelGetQuick(u16 *buf, int cap)
{
    size_t len = 0;
    u16 *t = env_text(&len);
    const u16 *src = t ? t : s_quick;
    if (!t) len = u16len(s_quick);
    put_text(buf, cap, src, len);
    free(t);
    return (int)len < cap ? (int)len : (int)len + 1;
}

/* ---------- polls: 1 + code, or -1 = window closed ---------- */

EXPORT int AutoFramePanelPoll(void *io, int *action) { return poll_own(P_AFRAME, s_afFields, io, action); }
EXPORT int BatchArrangePanelPoll(void *io, int *action) { return poll_panel(P_ARRANGE, io, SZ_ARRANGE, action); }
EXPORT int BatchDimPanelPoll(void *io, int *action) { return poll_panel(P_BDIM, io, SZ_BDIM, action); }
EXPORT int BatchPrintPanelPoll(void *io, int *action) { return poll_own(P_BPRINT, s_bpFields, io, action); }
EXPORT int ConnectDialogPoll(void *io, int *outcome) { return poll_panel(P_CONNECT, io, SZ_CONNECT, outcome); }
EXPORT int CornerSplitDialogPoll(void *io, int *outcome) { return poll_panel(P_CORNER, io, SZ_CORNER, outcome); }
EXPORT int CurveEditPanelPoll(void *io, int *action) { return poll_panel(P_CURVE, io, SZ_CURVE, action); }
EXPORT int DimManagerPanelPoll(void *io, int *action) { return poll_own(P_DIMMAN, s_dmFields, io, action); }
EXPORT int GroupHeightDialogPoll(void *io, int *outcome) { return poll_panel(P_GHEIGHT, io, SZ_GHEIGHT, outcome); }
EXPORT int JointSplitDialogPoll(void *io, int *outcome) { return poll_panel(P_JOINT, io, SZ_JOINT, outcome); }
EXPORT int LayerManagerPanelPoll(void *io, int *action) { return poll_own(P_LAYERMAN, s_lmFields, io, action); }
EXPORT int LinePunchDialogPoll(void *io, int *outcome) { return poll_panel(P_LPUNCH, io, SZ_LPUNCH, outcome); }
EXPORT int ObjectToolsPanelPoll(void *io, int *action) { return poll_panel(P_OBJT, io, SZ_OBJT, action); }
EXPORT int PartInfoDialogPoll(void *io, int *outcome) { return poll_panel(P_PARTINFO, io, SZ_PARTINFO, outcome); }
EXPORT int QuickFlangePanelPoll(int *mode) { return poll_panel(P_NONE, NULL, 0, mode); }
EXPORT int ResizeXyzDialogPoll(void *io, int *outcome) { return poll_panel(P_XYZ, io, SZ_XYZ, outcome); }
EXPORT int ShareModelPanelPoll(void *io, int *action) { return poll_panel(P_SHARE, io, SZ_SHARE, action); }
EXPORT int SheetMarkPanelPoll(void *io, int *action) { return poll_panel(P_SMARK, io, SZ_SMARK, action); }
EXPORT int SheetUnfoldPanelPoll(void *io, int *action) { return poll_panel(P_SUNFOLD, io, SZ_SUNFOLD, action); }
EXPORT int SmartGroupDialogPoll(void *io, int *outcome) { return poll_panel(P_SGROUP, io, SZ_SGROUP, outcome); }
EXPORT int SurfacePunchDialogPoll(void *io, int *outcome) { return poll_panel(P_SPUNCH, io, SZ_SPUNCH, outcome); }
EXPORT int ThicknessDialogPoll(void *io, int *outcome) { return poll_panel(P_THICK, io, SZ_UNROLL, outcome); }
EXPORT int UnrollLayoutDialogPoll(void *io, int *outcome) { return poll_panel(P_UNROLL, io, SZ_UNROLL, outcome); }

/* The nudge buttons are a side channel of the XYZ panel: a code nA is a nudge on axis A (1, with
 * the panel's values); any other code is left to the poll (0 = no nudge). */
EXPORT int ResizeXyzDialogTakeNudge(void *io, int *axis)
{
    int a;
    if (!next_nudge(&a)) return 0;
    if (io && s_panel[P_XYZ].data) memcpy(io, s_panel[P_XYZ].data, SZ_XYZ);
    if (axis) *axis = a;
    return 1;
}

/* Rebuild: the profiles it was opened with, their count, row 0 selected, the code as outcome. */
EXPORT int RebuildDialogPoll(void *profiles, int cap, int *outCount, int *outSelected, int *outcome)
{
    int n = s_profiles < cap ? s_profiles : cap;
    int r = poll_panel(P_REBUILD, profiles, (size_t)(n > 0 ? n : 0) * SZ_PROFILE, outcome);
    if (r == 1) {
        if (outCount) *outCount = n;
        if (outSelected) *outSelected = 0;
    }
    return r;
}

/* ---------- pushes into an open panel ---------- */

EXPORT int CurveEditPanelSetLength(double len)
{
    if (s_panel[P_CURVE].data) memcpy(s_panel[P_CURVE].data, &len, sizeof len);
    return 0;
}
EXPORT void SheetUnfoldPanelSetValues(const void *io) { open_panel(P_SUNFOLD, io, SZ_SUNFOLD); }
EXPORT void SheetUnfoldPanelSetStart(int startNo)
{
    if (s_panel[P_SUNFOLD].data) memcpy(s_panel[P_SUNFOLD].data + 8, &startNo, sizeof startNo);
}
EXPORT void SheetMarkPanelClose(void) { open_panel(P_SMARK, NULL, 0); }

EXPORT void AutoFramePanelSetGroups(const u16 *groups) { (void)groups; }
EXPORT void AutoFramePanelStatus(const u16 *text, int isError) { (void)isError; print_status(text, NULL); }
EXPORT void BatchDimPanelSetLayer(const u16 *layer)
{
    if (s_panel[P_BDIM].data) put_text((u16 *)(s_panel[P_BDIM].data + 12), 256, layer, u16len(layer));
}
EXPORT void BatchPrintPanelSetFilter(int mode, const u16 *filter)
{
    BatchPrintIO *b = (BatchPrintIO *)s_panel[P_BPRINT].data;
    if (b) { b->frameMode = mode; PUT(b->filterText, filter); }
}
EXPORT void BatchPrintPanelSetFrames(const u16 *frames) { (void)frames; }
EXPORT void BatchPrintPanelStatus(const u16 *text, int isError) { (void)isError; print_status(text, NULL); }
EXPORT void DimManagerPanelStatus(const u16 *text, int isError) { (void)isError; print_status(text, NULL); }
EXPORT void LayerManagerPanelSetLayers(const u16 *data) { (void)data; }
EXPORT void LayerManagerPanelStatus(const u16 *text, int isError) { (void)isError; print_status(text, NULL); }
EXPORT int ObjectToolsPanelSetInfo(const u16 *text) { (void)text; return 0; }
EXPORT void ShareModelPanelAddHistory(const u16 *name, const u16 *url, const u16 *created, const u16 *expires) { (void)name; (void)url; (void)created; (void)expires; }
EXPORT void ShareModelPanelSetHistory(const u16 *tsv) { (void)tsv; }
EXPORT void ShareModelPanelSetSelection(int count) { (void)count; }
EXPORT void ShareModelPanelSetStatus(int state, const u16 *msg, const u16 *url) { (void)state; print_status(msg, url); }
EXPORT void SheetMarkPanelSetCount(int count) { (void)count; }
EXPORT void SheetUnfoldPanelSetLayers(const u16 *layers) { (void)layers; }
EXPORT void SheetUnfoldPanelSetPresets(const u16 *names, const u16 *current) { (void)names; (void)current; }
