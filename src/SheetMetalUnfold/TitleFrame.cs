/*
 * Draws a drawing border and a right-hand title block sized from the content box. It derives a
 * margin, a frame height from that margin, and a scale factor s that sizes every title-block
 * element from a layout nominally 780 units tall. All geometry goes into items through three local
 * helpers that tag everything with the same layer and part. The method returns the outer border
 * box.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace Acute.Cmd.SheetMetalUnfold
{
    // 图纸边框 + 标题栏（内框 + 外框 + 右侧竖条标题栏 + 信息行）。
    //  长宽按展开图大小自动定；把边框几何加进 items，返回外框范围。
    public static class TitleFrame
    {
        public static BoundingBox Wrap(RhinoDoc doc, BoundingBox content,
            List<DrawItem> items, int layer, string drawingName, int part)
        {
            double cw = content.Max.X - content.Min.X;
            double ch = content.Max.Y - content.Min.Y;

            // ① 尺寸（按内容加外扩）
            double margin = Math.Max(cw, ch) * 0.06;
            // 保证标题栏够宽够高
            double barH = Math.Max(ch + 2 * margin, (cw + 2 * margin) / 1.6);

            // With barH 700, s ≈ 0.897 and the title block is about 100 wide.
            double s = barH / 780.0;                 // 按竖版 ~780mm 比例缩放
            double tbW = 112 * s;                    // 标题栏宽度
            double frameW = cw + 2 * margin + tbW;   // 内容区 + 标题栏
            double l = content.Min.X - margin;
            // The frame is centred vertically on the content.
            double b = (content.Min.Y + content.Max.Y) / 2.0 - barH / 2.0;
            double r = l + frameW;
            double t = b + barH;

            double off = 26 * s;                     // 外边框向外的保护边
            Action<double, double, double, double> ln = (ax, ay, bx, by) =>
            {
                items.Add(new DrawItem { Geo = new LineCurve(new Point3d(ax, ay, 0), new Point3d(bx, by, 0)), Layer = layer, Part = part });
            };
            Action<double, double, double, double> rc = (ax, ay, bx, by) =>
            {
                items.Add(new DrawItem { Geo = new Rectangle3d(Plane.WorldXY, new Point3d(ax, ay, 0), new Point3d(bx, by, 0)).ToNurbsCurve(), Layer = layer, Part = part });
            };
            Action<string, double, double, double> tx = (str, x, y, th) =>
            {
                var pl = Plane.WorldXY; pl.Origin = new Point3d(x, y, 0);
                items.Add(new DrawItem { Geo = SheetUtil.MakeText(doc, str, pl, th, TextJustification.BottomLeft, "Microsoft YaHei"), Layer = layer, Part = part, TextH = th });
            };

            rc(l, b, r, t);                                                // 内框
            rc(l - off, b - off, r + off, t + off);                        // 外边框

            // —— 标题栏（右侧竖条）——
            double tbL = r - tbW;                    // 标题栏左边界
            ln(tbL, b, tbL, t);                      // 内容区 | 标题栏 分界
            tx("ACUTE 锐角", tbL + 8 * s, t - 130 * s + 62 * s, 17 * s);
            tx("钣 金 展 开 图", tbL + 8 * s, t - 130 * s + 40 * s, 8 * s);
            // The header band is 130*s tall. Ten rows of 50*s follow, leaving 150*s at the bottom
            // for the notice text.
            ln(tbL, t - 130 * s, r, t - 130 * s);

            // 信息行（双语标签 + 可填内容）
            double y = t - 130 * s;
            foreach (var row in new[] {
                new[]{"项目名称","PROJECT NAME",""}, new[]{"委托单位","ENTRUSTS UNIT",""},
                new[]{"项目负责人","PROJECT LEADER",""}, new[]{"专业负责人","PROJECT LEADER",""},
                new[]{"图纸名称","DRAWING NAME", drawingName ?? ""}, new[]{"设计","DESIGNER",""},
                new[]{"审核","EXAMINE",""},
                new[]{"日期","DATE", DateTime.Now.ToString("yyyy-MM-dd")},
                new[]{"单位","UNIT","毫米(mm)"},
                new[]{"版本","VERSION", ""},
            })
            {
                tx(row[0], tbL + 6 * s, y - 17 * s, 10 * s);
                tx(row[1], tbL + 6 * s, y - 27 * s, 5.5 * s);
                // The third column is drawn only when non-empty, which here means the drawing
                // name, the current date and the unit.
                if (row[2].Length > 0) tx(row[2], tbL + 6 * s, y - 42 * s, 8 * s);
                y -= 50 * s;
                ln(tbL, y, r, y);
            }
            // 版权声明（两行字）
            tx("版权声明", tbL + 6 * s, y - 17 * s, 10 * s);
            tx("COPYRIGHT", tbL + 6 * s, y - 27 * s, 5.5 * s);
            tx("内部文件，禁止泄密", tbL + 6 * s, y - 60 * s, 6.5 * s);
            tx("禁止一切非授权盗用", tbL + 6 * s, y - 72 * s, 6.5 * s);

            // The returned box includes the outer protective border offset off, not just the inner
            // frame.
            return new BoundingBox(new Point3d(l - off, b - off, 0), new Point3d(r + off, t + off, 0));
        }
    }
}
