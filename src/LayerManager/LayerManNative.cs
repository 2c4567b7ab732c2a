/*
 * Declares the exports of AcuteRHEngine.dll and loads that library before any export is called.
 * EnsureLoaded tries the ACUTERH_DIR folder, then the assembly's own folder and its AcuteRH
 * subfolder, then fixed folders. It loads the first file that exists with LoadLibraryW, so later
 * DllImport calls by that file name bind to the module already loaded. LayerManIO is the block the
 * poll call fills with a panel action's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Acute.Cmd.LayerManager
{
	// 图层管理面板在 AcuteRHEngine.dll 里，这里只是加载引擎并声明它的导出。
	public static class LayerManNative
	{
		/// <summary>
		/// Set once a load succeeds and never reset, so later calls return true without searching
		/// again.
		/// </summary>
		static bool _loaded;

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern IntPtr LoadLibraryW(string p);

		[DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		public static extern int ShowLayerManagerPanel(string layerData, string linetypesTsv, string quickData);

		[DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		public static extern void LayerManagerPanelSetLayers(string layerData);

		[DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		public static extern void LayerManagerPanelSetQuick(string quickData, string info);

		/// <summary>
		/// Returns the needed length, or a negative value on failure; GetQuick retries with a
		/// bigger buffer when the length exceeds cap.
		/// </summary>
		[DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		public static extern int LayerManagerPanelGetQuick(StringBuilder buf, int cap);

		/// <summary>
		/// OnIdle treats 1 as an action ready in action and io, and any negative value as the
		/// window being gone.
		/// </summary>
		[DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		public static extern int LayerManagerPanelPoll(ref LayerManIO io, ref int action);

		[DllImport("AcuteRHEngine.dll", CharSet = CharSet.Unicode,
			CallingConvention = CallingConvention.StdCall)]
		public static extern void LayerManagerPanelStatus(string text, int isError);

		/// <summary>
		/// Field order, sizes and the Unicode charset must match the native struct. The ByValTStr
		/// strings are fixed inline buffers, so longer text cannot fit.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct LayerManIO
		{
			public int    color;
			public int    setCurrent;
			public int    moveSel;
			public int    reserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]  public string name;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]  public string target;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]   public string linetype;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)] public string rows;
			public int    reserved2;
			public int    reserved3;
		}

		public static bool EnsureLoaded(out string err)
		{
			err = null;
			if (_loaded) return true;
			var dirs = new List<string>();
			string env = Environment.GetEnvironmentVariable("ACUTERH_DIR");
			if (!string.IsNullOrEmpty(env)) dirs.Add(env);
			try
			{
				string me = Path.GetDirectoryName(typeof(LayerManNative).Assembly.Location);
				if (!string.IsNullOrEmpty(me)) { dirs.Add(me); dirs.Add(Path.Combine(me, "AcuteRH")); }
			}
			catch { }
			// These folders are tried in this order, after the environment and assembly folders.
			dirs.Add(@"E:\AcuteRH\bin"); dirs.Add(@"C:\Acute\Rhino\bin");
			dirs.Add(@"D:\AcuteRH\bin"); dirs.Add(@"E:\Scripts\AcuteRH\bin");
			foreach (string d in dirs)
			{
				try
				{
					string f = Path.Combine(d, "AcuteRHEngine.dll");
					if (!File.Exists(f)) continue;
					// A folder whose file fails to load is skipped and the search moves on.
					if (LoadLibraryW(f) != IntPtr.Zero) { _loaded = true; return true; }
				}
				catch { }
			}
			err = "找不到 AcuteRHEngine.dll，打不开面板。";
			return false;
		}
	}
}
