/*
 * Holds one numbered part: its geometry and the face and plane used for its label, placement
 * options, pick point, signature, number and label text.
 */
namespace Acute.Cmd.SheetMetalUnfold {

using System;

using Rhino.Geometry;

// 一个带编号的零件。
public class MarkTarget {
    public Guid Id;
    public Brep Brep;        // 零件本体
    public int Face;         // 取朝向用的面
    public Plane Base;       // 文字平面
    public bool Custom;      // 用户手工指定位置
    public double ExtraAngle;// 额外倾角
    public Point3d Center;   // 中心
    public Point3d Pick;     // 打标点击点
    public string Sig;       // 特征指纹
    public int Number;
    public string Text = "";
}
}
