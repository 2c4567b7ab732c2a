/*
 * Enums and data types shared by the batch-print controller, the native panel glue and the output
 * code. Their integer values are the codes carried in BatchPrintIO and in the action number from
 * the panel. BpFrame is one page in the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;

namespace Acute.Cmd.BatchPrint
{
  public enum BpScope { All = 0, Window = 1, View = 2 }
  public enum BpOrder { Snake = 0, Row = 1, Col = 2 }
  public enum BpPaperKind { A3 = 0, A4 = 1, Custom = 2 }
  public enum BpOrientation { Landscape = 0, Portrait = 1 }
  public enum BpScaleMode { FitPage = 0, FixedScale = 1 }
  public enum BpColor { Color = 0, Grayscale = 1, Mono = 2 }
  public enum BpOut { Pdf = 0, Print = 1 }
  /// <summary>
  /// The values must stay the contiguous codes 1–13, because BpPanel.OnIdle accepts only that
  /// range.
  /// </summary>
  public enum BpAction
  {
    Detect = 1,
    Append = 2,
    ManualRect = 3,
    ManualClosed = 4,
    DetectPick = 5,
    Sort = 6,
    MoveUp = 7,
    MoveDown = 8,
    DeleteSelected = 9,
    ClearFrames = 10,
    ZoomTo = 11,
    Select = 12,
    Output = 13,
  }
  public enum BpFrameMode { Material = 0, Rectangle = 1, SourceLayer = 2, BlockName = 3 }

  public class BpImageSize
  {
    public int W;
    public int H;
    public BpImageSize(int w, int h) { W = w; H = h; }
  }
}
