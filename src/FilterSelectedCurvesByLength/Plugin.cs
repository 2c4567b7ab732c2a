/*
 * Holds the target length and tolerance for filtering curves by length in a per-user two-line text
 * file. It also declares the interop to the native dialog that edits them.
 * CurveLenFilterNative.EnsureLoaded must succeed before ShowCurveLenFilterDialog is called with
 * the two values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Acute.Cmd._AcuteIni;

namespace Acute.Cmd.FilterSelectedCurvesByLength
{
  public class LengthFilterSettings
  {
    private static readonly string SettingsPath = AcuteIni.FromUserProfile(".rhino_filter_selected_curves_by_length.txt");

    public double TargetLength { get; set; }
    public double Tolerance { get; set; }

    public static LengthFilterSettings Load(RhinoDoc doc)
    {
      // Defaults hold whenever the file is missing, empty or unparsable: length 100, and the model
      // absolute tolerance but never below 0.01 (0.01 when there is no document, so a model
      // tolerance of 0.001 gives 0.01). Each line parses on its own, so a bad second line keeps a
      // good first.
      var settings = new LengthFilterSettings
      {
        TargetLength = 100.0,
        Tolerance = Math.Max(doc?.ModelAbsoluteTolerance ?? 0.01, 0.01)
      };
      if (!System.IO.File.Exists(SettingsPath)) return settings;
      try
      {
        var lines = System.IO.File.ReadAllLines(SettingsPath);
        if (lines.Length < 1) return settings;
        if (double.TryParse(lines[0], out double l)) settings.TargetLength = l;
        if (lines.Length > 1 && double.TryParse(lines[1], out double t)) settings.Tolerance = t;
      }
      catch { }
      return settings;
    }

    public void Save()
    {
      try
      {
        // The order must match Load, length first and tolerance second; write errors are
        // swallowed.
        System.IO.File.WriteAllLines(SettingsPath, new[]
        {
          TargetLength.ToString(),
          Tolerance.ToString()
        });
      }
      catch { }
    }
  }

  /* ---------- AcuteRHEngine.dll 原生接口 ---------- */
  public static class CurveLenFilterNative
  {
    /// <summary>
    /// Two sequential doubles, length then tolerance, form the layout that the native dialog reads
    /// and writes through the ref parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CurveLenFilterIO
    {
      public double targetLen;
      public double tolerance;
    }

    [DllImport("AcuteRHEngine.dll", CallingConvention = CallingConvention.StdCall,
               CharSet = CharSet.Unicode, EntryPoint = "ShowCurveLenFilterDialog")]
    public static extern int ShowCurveLenFilterDialog(ref CurveLenFilterIO io);

    private static bool _loaded = false;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string p);

    /// <summary>
    /// Uses the same folder order and first-success rule as the layer filter's loader, but with its
    /// own _loaded flag.
    /// </summary>
    public static bool EnsureLoaded(out string err)
    {
      err = null;
      if (_loaded) return true;
      // 常见路径候选：先读环境变量，然后本插件目录，最后常见研发/产品目录
      var paths = new System.Collections.Generic.List<string>();
      var env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
      if (!string.IsNullOrEmpty(env)) paths.Add(env);
      // 本机插件自己的 bin（同 AcuteRHEngine.dll 可能被复制到插件目录的情况）
      try
      {
        var selfDir = System.IO.Path.GetDirectoryName(typeof(CurveLenFilterNative).Assembly.Location);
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
