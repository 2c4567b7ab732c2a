/*
 * Selects the straight curves on one layer that run horizontally, vertically or either way, with
 * the choices made in a native parameter dialog. Run reads five per-user settings and loads the
 * native library. It then loops on the dialog, which can pick a layer from a clicked object and
 * reopen, save and quit, cancel, or proceed. On proceed the settings are saved, the curves on that
 * layer are scanned, and the matches become the document selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using Acute.Cmd._AcuteIni;
using System.IO;

namespace Acute.Cmd.FilterLayerHVLines
{
  internal static class Entry
  {
    public static void Run()
    {
      var doc = Rhino.RhinoDoc.ActiveDoc;
      if (doc == null) return;

      var settingsPath = AcuteIni.FromUserProfile(".rhino_filter_layer_hv_lines_settings.txt");

      string targetLayer = doc.Layers.CurrentLayer == null ? "Default" : doc.Layers.CurrentLayer.FullPath;
      string directionMode = "横向";
      double angleToleranceDegrees = 2.0;
      bool includeLocked = false;
      bool includeHidden = false;

      // Writes the five lines in the same order the startup reader expects; any I/O error is
      // swallowed, so a failed save never stops the command.
      void SaveHvSettings()
      {
        try { File.WriteAllLines(settingsPath, new[] { targetLayer, directionMode, angleToleranceDegrees.ToString(), includeLocked.ToString(), includeHidden.ToString() }); } catch { }
      }

      if (File.Exists(settingsPath))
      {
        try
        {
          var lines = File.ReadAllLines(settingsPath);
          // A file with fewer than five lines is ignored entirely, so every default stays in
          // place.
          if (lines.Length >= 5)
          {
            targetLayer = lines[0];
            directionMode = lines[1];
            double.TryParse(lines[2], out angleToleranceDegrees);
            bool.TryParse(lines[3], out includeLocked);
            bool.TryParse(lines[4], out includeHidden);
          }
        }
        catch {}
      }

      // 加载 AcuteRHEngine.dll 并打开C++参数面板
      string loadErr;
      // ShowHvLineFilterDialog names its DLL without a path, so the module loaded here by full
      // path is what lets that call resolve; on failure the command ends with the message.
      if (!HvLineFilterNative.EnsureLoaded(out loadErr))
      {
        Rhino.UI.Dialogs.ShowMessage(loadErr, "按图层筛选横竖线");
        return;
      }

      bool keepTrying = true;
      while (keepTrying)
      {
        // Rebuilt on every pass so the list stays current; a stored layer that no longer exists
        // falls back to the first live layer, or to "Default" when there are none.
        var layerNames = doc.Layers.Where(l => !l.IsDeleted).Select(l => l.FullPath).ToList();
        if (!layerNames.Contains(targetLayer))
          targetLayer = layerNames.Count > 0 ? layerNames[0] : "Default";

        var dirOpts = new List<string> { "横向", "竖向", "横向+竖向" };
        if (!dirOpts.Contains(directionMode)) directionMode = "横向";
        int dirIndex = dirOpts.IndexOf(directionMode);

        var io = new HvLineFilterNative.HvLineFilterIO
        {
          angleToleranceDeg = angleToleranceDegrees,
          directionMode = dirIndex,
          includeLocked = includeLocked ? 1 : 0,
          includeHidden = includeHidden ? 1 : 0,
          layerName = targetLayer ?? "",
        };

        int dialogResult;
        try
        {
          // Layer names reach the dialog as one tab-separated string, and io is passed by
          // reference so the dialog edits it in place.
          dialogResult = HvLineFilterNative.ShowHvLineFilterDialog(ref io, string.Join("\t", layerNames));
        }
        catch (Exception ex)
        {
          Rhino.UI.Dialogs.ShowMessage("调用参数面板异常：" + ex.Message, "按图层筛选横竖线");
          return;
        }

        // Codes 0, 1 and 2 all carry the edited values back; an out-of-range direction index keeps
        // the previous mode.
        if (dialogResult == 0 || dialogResult == 1 || dialogResult == 2)
        {
          if (!string.IsNullOrWhiteSpace(io.layerName)) targetLayer = io.layerName;
          if (io.directionMode >= 0 && io.directionMode < dirOpts.Count)
            directionMode = dirOpts[io.directionMode];
          angleToleranceDegrees = io.angleToleranceDeg;
          includeLocked = io.includeLocked != 0;
          includeHidden = io.includeHidden != 0;
        }

        // Code 2 asks for a click, takes that object's layer and reopens the dialog; an aborted
        // pick leaves the layer unchanged.
        if (dialogResult == 2)
        {
          var go = new Rhino.Input.Custom.GetObject();
          go.SetCommandPrompt("请在图纸中点选一个对象提取图层");
          go.SubObjectSelect = false;
          if (go.Get() == Rhino.Input.GetResult.Object)
          {
            var rhObj = go.Object(0).Object();
            if (rhObj != null)
              targetLayer = doc.Layers[rhObj.Attributes.LayerIndex].FullPath;
          }
          continue;
        }

        if (dialogResult == 1)
        {
          SaveHvSettings();
          return; // 保存后退出
        }

        if (dialogResult != 0) return; // 取消
        keepTrying = false;
      }

      SaveHvSettings();

      // 开始执行筛选
      int idx = doc.Layers.FindByFullPath(targetLayer, -1);
      if (idx < 0) { RhinoApp.WriteLine("找不到图层 [" + targetLayer + "]。"); return; }
      double tol = doc.ModelAbsoluteTolerance;
      // Comparing the cross component of a unit direction with the sine of the tolerance avoids an
      // arctangent: at 2 degrees sinTol is about 0.0349, so a direction (1, 0.03) unitizes to Y ≈
      // 0.030 and counts as horizontal.
      double sinTol = Math.Sin(RhinoMath.ToRadians(angleToleranceDegrees));
      var settings = new Rhino.DocObjects.ObjectEnumeratorSettings
      {
        ObjectTypeFilter = Rhino.DocObjects.ObjectType.Curve,
        NormalObjects = true,
        LockedObjects = includeLocked,
        HiddenObjects = includeHidden,
      };
      var matched = new List<Guid>();
      int totalCurves = 0, straightCount = 0;
      foreach (var rhObj in doc.Objects.GetObjectList(settings))
      {
        // Only the exact layer index matches, so curves on sublayers are left out.
        if (rhObj == null || rhObj.Attributes.LayerIndex != idx) continue;
        var crv = rhObj.Geometry as Curve;
        if (crv == null) continue;
        totalCurves++;
        if (!crv.IsLinear(tol)) continue;
        var dir = crv.PointAtEnd - crv.PointAtStart;
        // Dropping Z judges direction in the world XY plane; a line along Z projects to zero
        // length, Unitize fails, and it is skipped without counting as straight.
        dir.Z = 0;
        if (!dir.Unitize()) continue; // 垂直线，无法判断方向
        straightCount++;
        bool isH = Math.Abs(dir.Y) <= sinTol;
        bool isV = Math.Abs(dir.X) <= sinTol;
        if (((directionMode == "横向+竖向" && (isH || isV)) || (directionMode == "横向" && isH) || (directionMode == "竖向" && isV)))
          matched.Add(rhObj.Id);
      }
      doc.Objects.UnselectAll();
      foreach (var id in matched) doc.Objects.Select(id);
      doc.Views.Redraw();
      RhinoApp.WriteLine($"图层 [{targetLayer}] 曲线 {totalCurves} 条，直线 {straightCount} 条，已选中 {directionMode}: {matched.Count} 条。");
    }
  }

  /* ---------- AcuteRHEngine.dll 原生接口 ---------- */
  public static class HvLineFilterNative
  {
    /// <summary>
    /// Field order, the field types and the 256-character inline Unicode buffer set the memory
    /// layout the native dialog reads and writes; longer layer names are truncated when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct HvLineFilterIO
    {
      public double angleToleranceDeg;
      public int directionMode;    // 0=横向 1=竖向 2=横向+竖向
      public int includeLocked;
      public int includeHidden;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
      public string layerName;
    }

    [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public static extern int ShowHvLineFilterDialog(ref HvLineFilterIO io, string layerNamesTsv);

    private static bool _loaded = false;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string p);

    /// <summary>
    /// Tries the folders in order: the ACUTERH_DIR variable, this assembly's folder and its
    /// AcuteRH subfolder, then four fixed folders. The first folder whose DLL LoadLibraryW accepts
    /// wins, and _loaded caches that success. Probe errors are skipped rather than thrown.
    /// </summary>
    public static bool EnsureLoaded(out string err)
    {
      err = null;
      if (_loaded) return true;
      var paths = new List<string>();
      var env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
      if (!string.IsNullOrEmpty(env)) paths.Add(env);
      try
      {
        var selfDir = System.IO.Path.GetDirectoryName(typeof(HvLineFilterNative).Assembly.Location);
        if (!string.IsNullOrEmpty(selfDir)) { paths.Add(selfDir); paths.Add(System.IO.Path.Combine(selfDir, "AcuteRH")); }
      }
      catch { }
      paths.Add(@"E:\AcuteRH\bin");
      paths.Add(@"C:\Acute\Rhino\bin");
      paths.Add(@"D:\AcuteRH\bin");
      paths.Add(@"E:\Scripts\AcuteRH\bin");
      foreach (var p in paths)
      {
        try
        {
          string dll = System.IO.Path.Combine(p, "AcuteRHEngine.dll");
          if (!System.IO.File.Exists(dll)) continue;
          if (LoadLibraryW(dll) != IntPtr.Zero) { _loaded = true; return true; }
        }
        catch { }
      }
      err = "找不到 AcuteRHEngine.dll，无法打开参数面板。";
      return false;
    }
  }
}
