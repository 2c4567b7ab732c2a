/*
 * Opens the native layer panel and keeps it in step with Rhino. Open shows the panel with layer,
 * linetype and quick-parameter data, then hooks Idle and the document events, which only mark the
 * list dirty. On each idle tick outside a command, the panel is polled. A user action is stored
 * with its IO block and the _LayerManager command is run, so the command can fetch it through
 * Take. Otherwise a dirty list is pushed at most once per 300 ms, and a negative poll result
 * unhooks everything.
 */
using System;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Runtime;
using Rhino.UI;

namespace Acute.Cmd.LayerManager
{
	// 图层管理的面板。按钮不在回调里直接干活，只是记一个动作(轮询里取)；
	// 真正的事留在命令 _LayerManager 里做。
	public static class LmPanel
	{
		/// <summary>
		/// Pending panel action, or 0 for none. OnIdle sets it just before running the command, and
		/// Take or a failed RunScript clears it.
		/// </summary>
		static int s_action;
		static LayerManNative.LayerManIO s_io;

		/// <summary>
		/// Hands out the pending action only once, because it is reset to 0. A second call returns
		/// 0, but io still carries the last stored block.
		/// </summary>
		public static int Take(out LayerManNative.LayerManIO io)
		{
			io = s_io;
			int a = s_action;
			s_action = 0;
			return a;
		}

		public static void Open(RhinoDoc doc)
		{
			string err;
			if (!LayerManNative.EnsureLoaded(out err)) { Dialogs.ShowMessage(err, "图层管理"); return; }
			int rc;
			try
			{
				rc = LayerManNative.ShowLayerManagerPanel(LmEngine.LayerData(doc),
					string.Join("\t", LmEngine.LinetypeNames(doc)),
					LqStore.PanelData());
			}
			catch (Exception ex) { RhinoApp.WriteLine("图层管理：打开窗口异常 " + ex.Message); return; }
			LmLog.Write("打开面板 rc=" + rc);
			// Only rc 0 and 1 count as an open panel; any other value returns without hooking
			// events.
			if (rc != 0 && rc != 1)
			{
				RhinoApp.WriteLine("图层管理：窗口没能打开(" + rc + ")。");
				return;
			}
			// No quick data is sent here, only the info text from LqStore.
			SetQuick(null, LqStore.Info());
			Hook();
			// Starting the throttle clock now makes the first refresh wait at least 300 ms after
			// opening.
			s_lastPush = Environment.TickCount;
			s_dirty    = false;
		}

		public static void Status(string text, bool error)
		{
			try { LayerManNative.LayerManagerPanelStatus(text ?? "", error ? 1 : 0); } catch { }
		}

		public static void Push(RhinoDoc doc)
		{
			// Does nothing before Open has hooked the events, or after a lost window has unhooked
			// them.
			if (!s_hooked || doc == null) return;
			s_dirty    = false;
			s_lastPush = Environment.TickCount;
			try { LayerManNative.LayerManagerPanelSetLayers(LmEngine.LayerData(doc)); } catch { }
		}

		public static void SetQuick(string data, string info)
		{
			try { LayerManNative.LayerManagerPanelSetQuick(data, info ?? ""); } catch { }
		}

		public static string GetQuick()
		{
			try
			{
				var sb = new StringBuilder(8192);
				// n is the length the engine needs. If it exceeds the 8192 capacity, the call is
				// repeated once with room for n+16, so n=10000 retries with 10016.
				int n = LayerManNative.LayerManagerPanelGetQuick(sb, sb.Capacity);
				if (n < 0) return null;
				if (n > sb.Capacity)
				{
					sb = new StringBuilder(n + 16);
					n = LayerManNative.LayerManagerPanelGetQuick(sb, sb.Capacity);
					if (n < 0) return null;
				}
				return sb.ToString();
			}
			catch { return null; }
		}

		// 面板开着时，文档有改动就刷新列表：改动事件只置脏标记，
		// 在 RhinoApp.Idle 里节流后再推给面板。
		static bool s_hooked;
		/// <summary>
		/// Set by every document event handler and cleared only by Push.
		/// </summary>
		static volatile bool s_dirty;
		static int  s_lastPush;

		static void Hook()
		{
			// The guard keeps repeated Open calls from subscribing the handlers more than once.
			if (s_hooked) return;
			s_hooked = true;
			RhinoApp.Idle                   += OnIdle;
			RhinoDoc.LayerTableEvent        += OnLayer;
			RhinoDoc.AddRhinoObject         += OnObj;
			RhinoDoc.DeleteRhinoObject      += OnObj;
			RhinoDoc.UndeleteRhinoObject    += OnObj;
			RhinoDoc.ModifyObjectAttributes += OnAttr;
			RhinoDoc.ActiveDocumentChanged  += OnDoc;
			RhinoDoc.NewDocument            += OnDoc;
			RhinoDoc.EndOpenDocument        += OnOpen;
		}

		static void Unhook()
		{
			if (!s_hooked) return;
			s_hooked = false;
			RhinoApp.Idle                   -= OnIdle;
			RhinoDoc.LayerTableEvent        -= OnLayer;
			RhinoDoc.AddRhinoObject         -= OnObj;
			RhinoDoc.DeleteRhinoObject      -= OnObj;
			RhinoDoc.UndeleteRhinoObject    -= OnObj;
			RhinoDoc.ModifyObjectAttributes -= OnAttr;
			RhinoDoc.ActiveDocumentChanged  -= OnDoc;
			RhinoDoc.NewDocument            -= OnDoc;
			RhinoDoc.EndOpenDocument        -= OnOpen;
		}

		static void OnLayer (object s, LayerTableEventArgs         e) { s_dirty = true; }
		static void OnObj   (object s, RhinoObjectEventArgs        e) { s_dirty = true; }
		static void OnAttr  (object s, RhinoModifyObjectAttributesEventArgs e) { s_dirty = true; }
		static void OnDoc   (object s, DocumentEventArgs           e) { s_dirty = true; }
		static void OnOpen  (object s, DocumentOpenEventArgs       e) { s_dirty = true; }

		static void OnIdle(object sender, EventArgs e)
		{
			// No polling while any command runs, including _LayerManager itself, so a click stays
			// in the panel until Rhino is idle.
			if (Rhino.Commands.Command.InCommand()) return;
			int action = 0;
			LayerManNative.LayerManIO io = new LayerManNative.LayerManIO();
			int rc;
			try { rc = LayerManNative.LayerManagerPanelPoll(ref io, ref action); }
			catch { rc = -2; }
			if (rc < 0) { Unhook(); return; }   // 窗口没了，别再每帧去碰它
			// Only actions 1 to 29 are dispatched; any other value falls through to the refresh
			// check.
			if (rc == 1 && action >= 1 && action <= LmAct.Max)
			{
				s_io = io; s_action = action;
				if (!RhinoApp.RunScript("_LayerManager", false))
				{
					LmLog.Write("面板动作 " + action + " → RunScript 没跑起来");
					// Clearing the action keeps a later, unrelated command run from picking up
					// this click.
					s_action = 0;
					Status("命令没跑起来(Rhino 正忙？)，再点一次试试。", true);
				}
				return;
			}
			// Throttles refreshes: with the last push at 1000, a tick at 1250 waits and a tick at
			// 1301 pushes.
			if (s_dirty && Environment.TickCount - s_lastPush > 300)
			{
				RhinoDoc doc = RhinoDoc.ActiveDoc;
				if (doc != null) Push(doc);
			}
		}
	}
}
