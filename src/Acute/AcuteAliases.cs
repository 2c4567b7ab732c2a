/*
 * Ships the add-in's command aliases, registers it to load at startup for the current user, opens
 * its toolbar once Rhino is idle, and checks the licence through a native engine before gated
 * commands run. Table is the single source of the aliases: CodeOf inverts it for lookup, and
 * Install writes each code as an underscore-prefixed macro and deletes leftover acNNN codes that
 * are no longer listed. EnsureRegistered and OpenToolbar each look for their file next to the
 * loaded assembly first, then in a fixed list of install folders. Gate loads the engine DLL by
 * full path before calling its exported check, so the DllImport by bare file name can bind to the
 * module that is already loaded. A successful check is cached in a static flag for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace Acute
{
    /// <summary>
    /// 快捷命令(别名)统一管理 —— 快捷键随插件一起发布, 不依赖电脑上原有的 Alias 配置。
    ///
    /// 名字在 Table 这一处定义(快捷码, EN, 中文), CodeOf() 按英文命令名查快捷码。
    /// 改/增减快捷键只改 Table: 快捷码、命令名、中文备注。
    ///
    /// 另外负责: 登记开机自动加载、打开工具列、授权校验入口(Gate)。
    /// </summary>
    public static class AcuteAliases
    {
        /// <summary>
        /// Set only after LoadLibraryW succeeds and never reset, so the folder search in LoadEngine
        /// runs at most until the first successful load.
        /// </summary>
        private static bool _engineLoaded;
        /// <summary>
        /// Set only when AcuteAuthEnsure returns 0 and never cleared, so one success covers every
        /// later command in the process. Failures are not cached, so each gated command checks
        /// again.
        /// </summary>
        private static bool _authedThisSession;

        /// <summary>
        /// Returns IntPtr.Zero on failure. The code only compares against zero and never reads the
        /// last error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string p);

        /// <summary>
        /// Declared with a bare file name and no folder, and bound only at the first call. Gate
        /// calls it only after LoadEngine has loaded the DLL from a searched folder.
        /// </summary>
        [DllImport("AcuteRHEngine.dll", EntryPoint = "AcuteAuthEnsure", CallingConvention = CallingConvention.StdCall)]
        private static extern int AcuteAuthEnsure();

        // 登记开机自动加载: 写 HKCU 下 Rhino 的 Plug-Ins 键, 并清掉指向同一个 .rhp 的错位登记。
        public static void EnsureRegistered(PlugIn plugin)
        {
            // Every failure is swallowed into one message line, so a registration problem never
            // stops the plugin from loading.
            try
            {
                // Null means neither the assembly location, its folder, nor any fallback folder
                // holds an existing Acute.rhp.
                string rhpPath = ResolveRhpPath(plugin);
                if (rhpPath == null)
                {
                    RhinoApp.WriteLine("Acute: 定位不到 Acute.rhp 的实际位置，开机自动加载没能登记。");
                    RhinoApp.WriteLine("   下次启动 Rhino 可能还要手动拖一次；重跑一键安装.bat 可修好。");
                    return;
                }

                // Stays 8 when ExeVersion is below 6 or throws when read. Otherwise it follows the
                // running major version; for example, version 7 writes under the "7.0" segment.
                int version = 8;
                try
                {
                    if (RhinoApp.ExeVersion >= 6)
                        version = RhinoApp.ExeVersion;
                }
                catch
                {
                }

                // Registration is refused outright when the plugin Id is Guid.Empty.
                if (plugin.Id == Guid.Empty)
                {
                    RhinoApp.WriteLine("Acute: 程序集缺 [assembly: Guid]，登记会写到全零键、Rhino 认不出。");
                    RhinoApp.WriteLine("   这份 .rhp 编坏了，请用带 src/plugin/AssemblyInfo.cs 的版本重编。");
                    return;
                }

                // The subkey is named after the plugin GUID in "D" format (hyphenated, no braces)
                // under the per-user, per-major-version Plug-Ins key. For version 8 the version
                // segment reads "8.0".
                string keyPath = string.Format("Software\\McNeel\\Rhinoceros\\{0}.0\\Plug-Ins\\{1}", version, plugin.Id.ToString("D"));
                // CreateSubKey opens the key when it exists or creates it, and the key is writable
                // either way.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    if (key == null)
                    {
                        RhinoApp.WriteLine("Acute: 建不出注册表键 HKCU\\" + keyPath + "，开机自动加载没登记上。");
                        return;
                    }

                    // Tracks only whether anything was written, and decides whether the final
                    // summary is printed. The bool |= operator does not short-circuit, so every
                    // SetIfDiff below still runs after the first change.
                    bool changed = false;
                    changed |= SetIfDiff(key, "Name", "Acute");
                    changed |= SetIfDiff(key, "EnglishName", "Acute");
                    changed |= SetIfDiff(key, "Type", 16);
                    changed |= SetIfDiff(key, "IsDotNETPlugIn", 1);
                    changed |= SetIfDiff(key, "AddToHelpMenu", 1);
                    changed |= SetIfDiff(key, "LoadMode", 1);

                    // The FileName value under this PlugIn subkey is what points Rhino at the .rhp
                    // file.
                    using (RegistryKey plugInKey = key.CreateSubKey("PlugIn"))
                    {
                        if (plugInKey == null)
                        {
                            RhinoApp.WriteLine("Acute: 建不出 PlugIn 子键，Rhino 启动时找不到 .rhp 在哪。");
                            // This early return keeps the values already written above but skips
                            // RuiFile and the duplicate cleanup.
                            return;
                        }

                        string oldFile = plugInKey.GetValue("FileName") as string;
                        // Paths are compared case-insensitively. A missing old value is null,
                        // never equals rhpPath, and so the first registration always writes
                        // FileName.
                        if (!string.Equals(oldFile, rhpPath, StringComparison.OrdinalIgnoreCase))
                        {
                            plugInKey.SetValue("FileName", rhpPath, RegistryValueKind.String);
                            changed = true;
                            RhinoApp.WriteLine("Acute: 插件登记已指向当前文件 " + rhpPath);
                            if (!string.IsNullOrEmpty(oldFile))
                            {
                                RhinoApp.WriteLine("   原来指向的是 " + oldFile);
                                try
                                {
                                    // Only reports the leftover file. Nothing here deletes it.
                                    if (File.Exists(oldFile))
                                        RhinoApp.WriteLine("   那个旧文件还在，建议删掉，免得以后又被加载：" + oldFile);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    try
                    {
                        // RuiFile is written only when Acute.rui sits beside the resolved .rhp.
                        // When it is absent, any existing RuiFile value is left as it was.
                        string ruiPath = Path.Combine(Path.GetDirectoryName(rhpPath), "Acute.rui");
                        if (File.Exists(ruiPath))
                            changed |= SetIfDiff(key, "RuiFile", ruiPath);
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Own GUID is skipped in the loop below so the entry just written is never
                        // deleted.
                        string ownId = plugin.Id.ToString("D");
                        // Opened writable (second argument true) because DeleteSubKeyTree needs
                        // write access. It is null when the Plug-Ins key does not exist.
                        using (RegistryKey plugInsKey = Registry.CurrentUser.OpenSubKey(string.Format("Software\\McNeel\\Rhinoceros\\{0}.0\\Plug-Ins", version), true))
                        {
                            if (plugInsKey != null)
                            {
                                // GetSubKeyNames returns an array, so deleting subkeys inside this
                                // loop does not disturb the iteration.
                                foreach (string subName in plugInsKey.GetSubKeyNames())
                                {
                                    if (string.Equals(subName, ownId, StringComparison.OrdinalIgnoreCase))
                                        continue;

                                    string fileName = null;
                                    try
                                    {
                                        using (RegistryKey subKey = plugInsKey.OpenSubKey(subName + "\\PlugIn"))
                                        {
                                            if (subKey != null)
                                                fileName = subKey.GetValue("FileName") as string;
                                        }
                                    }
                                    catch
                                    {
                                        // An entry that cannot be opened is skipped and the scan
                                        // goes on.
                                        continue;
                                    }

                                    // Any other GUID whose PlugIn FileName equals this .rhp path
                                    // is removed with all its subkeys. Entries without a PlugIn
                                    // subkey leave fileName null, which never matches the non-null
                                    // rhpPath.
                                    if (string.Equals(fileName, rhpPath, StringComparison.OrdinalIgnoreCase))
                                    {
                                        try
                                        {
                                            plugInsKey.DeleteSubKeyTree(subName);
                                            changed = true;
                                            RhinoApp.WriteLine("Acute: 清掉一条指向同一个 .rhp 的错位登记 " + subName);
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed delete is reported and the loop continues
                                            // with the remaining entries.
                                            RhinoApp.WriteLine("Acute: 错位登记 " + subName + " 删不掉 " + ex.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Printed only when some value actually changed, so startups with nothing to
                    // change stay silent.
                    if (changed)
                        RhinoApp.WriteLine("Acute: 已登记为开机自动加载(Rhino {0}.0)，下次启动不用再拖 .rhp。", version);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Acute: 登记开机自动加载失败 " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves in this order: the assembly location itself when it is an existing .rhp, then
        /// Acute.rhp in the same folder, then the fixed fallback paths. The first existing file
        /// wins, and null is returned when none exists.
        /// </summary>
        private static string ResolveRhpPath(PlugIn plugin)
        {
            string location = null;
            try
            {
                // Location can be empty, for example for an assembly loaded from bytes. That case
                // falls through to the fixed paths.
                location = plugin.GetType().Assembly.Location;
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(location))
            {
                // A location that exists but does not end in .rhp (such as a .dll) is not accepted
                // directly and falls to the same-folder candidate.
                if (location.EndsWith(".rhp", StringComparison.OrdinalIgnoreCase) && File.Exists(location))
                    return location;
                try
                {
                    string dir = Path.GetDirectoryName(location);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        string candidate = Path.Combine(dir, "Acute.rhp");
                        if (File.Exists(candidate))
                            return candidate;
                    }
                }
                catch
                {
                }
            }

            // Checked in array order. The first file that exists is returned, and a check that
            // throws just moves on to the next.
            foreach (string candidate in new[] { "C:\\Acute\\Rhino\\Acute.rhp", "D:\\Acute\\Rhino\\Acute.rhp", "E:\\AcuteRH\\bin\\Acute.rhp" })
            {
                try
                {
                    if (File.Exists(candidate))
                        return candidate;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when it writes. A current value of another kind, such as a DWORD,
        /// reads as null through "as string" and is overwritten as a string. The comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        private static bool SetIfDiff(RegistryKey key, string name, string want)
        {
            if (string.Equals(key.GetValue(name) as string, want, StringComparison.Ordinal))
                return false;
            key.SetValue(name, want, RegistryValueKind.String);
            return true;
        }

        /// <summary>
        /// Writes unless the stored value is already an int equal to want. For example, "1" stored
        /// as a string is not an int, so it is rewritten as DWORD 1.
        /// </summary>
        private static bool SetIfDiff(RegistryKey key, string name, int want)
        {
            object current = key.GetValue(name);
            if (current is int && (int)current == want)
                return false;
            key.SetValue(name, want, RegistryValueKind.DWord);
            return true;
        }

        // 找到 Acute.rui, 等 Rhino 空闲时打开并显示工具列。
        public static void OpenToolbar(PlugIn plugin)
        {
            // The outer catch silently swallows any failure while searching or subscribing.
            // Failures inside the idle handler are reported there instead.
            try
            {
                string found = null;
                try
                {
                    // Same-folder lookup first. The fixed list below is tried only when this finds
                    // nothing or throws.
                    string dir = Path.GetDirectoryName(plugin.GetType().Assembly.Location);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        string candidate = Path.Combine(dir, "Acute.rui");
                        if (File.Exists(candidate))
                            found = candidate;
                    }
                }
                catch
                {
                }

                if (found == null)
                {
                    // First existing path in array order wins.
                    foreach (string candidate in new[] { "C:\\Acute\\Rhino\\Acute.rui", "C:\\Acute\\Rhino\\rhp\\Acute.rui", "E:\\AcuteRH\\Acute.rui" })
                    {
                        if (File.Exists(candidate))
                        {
                            found = candidate;
                            break;
                        }
                    }
                }

                if (found == null)
                {
                    RhinoApp.WriteLine("Acute: 找不到 Acute.rui，工具列未打开。");
                    RhinoApp.WriteLine("   请确认 C:\\Acute\\Rhino\\Acute.rui 存在（与 Acute.rhp 同目录即可）。");
                    return;
                }

                string ruiPath = found;
                // Declared as null first so the lambda can refer to itself when unsubscribing.
                EventHandler onIdle = null;
                // Runs on Rhino's Idle event, after startup has settled. OpenToolbar itself
                // returns before the toolbar is opened.
                onIdle = (s, e) =>
                {
                    // Unsubscribes before doing any work, so the handler runs exactly once even if
                    // the body returns early or throws.
                    RhinoApp.Idle -= onIdle;
                    try
                    {
                        ToolbarFile file = RhinoApp.ToolbarFiles.FindByPath(ruiPath);
                        // A file that is already open but has no groups is closed, and file is set
                        // to null so the code below reopens it from disk.
                        if (file != null && file.GroupCount == 0)
                        {
                            try
                            {
                                file.Close(false);
                            }
                            catch
                            {
                            }
                            file = null;
                        }
                        if (file == null)
                            file = RhinoApp.ToolbarFiles.Open(ruiPath);
                        if (file == null)
                        {
                            RhinoApp.WriteLine("Acute: 工具列文件打不开 " + ruiPath);
                            return;
                        }

                        // When the group found by this name exists, only that group is shown and
                        // the others are left as they are.
                        ToolbarGroup mainGroup = file.GetGroup("Acute锐角插件");
                        if (mainGroup != null)
                        {
                            mainGroup.Visible = true;
                            return;
                        }

                        // Fallback when the named group is missing: every non-null group is shown
                        // by index and counted for the message.
                        int shown = 0;
                        for (int i = 0; i < file.GroupCount; i++)
                        {
                            ToolbarGroup group = file.GetGroup(i);
                            if (group != null)
                            {
                                group.Visible = true;
                                shown++;
                            }
                        }

                        if (shown > 0)
                            RhinoApp.WriteLine("Acute: 按组名没找到工具列，已按序号显示 {0} 个组。", shown);
                        else
                            RhinoApp.WriteLine("Acute: 工具列文件里没有可显示的组 " + ruiPath);
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("Acute: 打开工具列失败 " + ex.Message);
                    }
                };
                // Subscription is the last step, so a search failure above never leaves a handler
                // attached.
                RhinoApp.Idle += onIdle;
            }
            catch
            {
            }
        }

        // 英文命令名 → 快捷码
        public static Dictionary<string, string> CodeOf()
        {
            // Builds a new case-insensitive map from English command name to code on every call.
            // If two rows shared an English name, the later row's code would win.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (code, en, zh) in Table)
                map[en] = code;
            return map;
        }

        // 快捷码 = Rhino 命令名(EnglishName) + 中文备注。
        // 安装时写到 alias 的是前面带下划线的英文名("_BatchOffset")。
        public static readonly (string Code, string En, string Zh)[] Table = new[]
        {
            ("ac001", "BatchOffset",                    "批量偏移曲线"),
            ("ac002", "BatchSetXYZ",                    "批量修改 XYZ 尺寸"),
            ("ac003", "BatchSmartDim",                  "批量智能标注"),
            ("ac004", "BetweenLinesDashedFill",         "两线之间填充虚线"),
            ("ac005", "BreakCurveAtPickedPoint",        "在拾取点打断曲线"),
            ("ac006", "ConnectClosestPoints",           "连接最近点"),
            ("ac007", "ConnectEnhanced",                "增强端点连接"),
            ("ac008", "DeleteSelectedAnnotations",      "删除选中的标注"),
            ("ac009", "ExportSelectedDXFByDate",        "按日期导出选中为 DXF"),
            ("ac010", "FastGroupByXGap",                "按 X 间距快速编组"),
            ("ac011", "FilterLayerHVLines",             "筛选图层中的水平/垂直线"),
            ("ac012", "FilterSelectedCurvesByLength",   "按长度筛选选中曲线"),
            ("ac013", "FindCoincidentLinesToLayer",     "查找重合线并移到图层"),
            ("ac014", "FindOpenCurveIn91",              "查找开放曲线"),
            ("ac015", "FindShortOverlappingLines",      "查找短的重叠线"),
            ("ac016", "JointMaker",                     "榫卯分割(沿直线切开并移开, 刀口选榫卯或三角, 可在刀口两侧打编号)"),
            ("ac017", "KeyholeCutSimple",               "锁孔切割"),
            ("ac018", "KeyholeCutSimpleSettings",       "锁孔切割设置"),
            ("ac019", "MakeDashedCurves",               "生成虚线"),
            ("ac020", "MidCurveBetweenTwoCurves",       "两曲线之间生成中线"),
            ("ac021", "PinTu",                          "拼图"),
            ("ac022", "QuickExportSTP",                 "快速导出 STP"),
            ("ac023", "SmartArrange",                   "智能排列"),
            ("ac024", "SmartDim",                       "智能标注"),
            ("ac025", "SmartGroupCurves",               "智能曲线编组"),
            ("ac026", "SmartMark",                      "智能标记"),
            ("ac027", "SmartMarkOrtho",                 "智能正交标记"),
            ("ac028", "SmartUnfoldFromLargest",         "以最大面为基准的钣金四面展开"),
            ("ac029", "SmartUnrollLayout",              "智能展开 + 布局(最大面基准)"),
            ("ac030", "bianzhi",                        "编织(合并曲线)"),
            ("ac031", "chongjianquxian",                "合并并重建曲线"),
            ("ac032", "cundxf",                         "存/导出 DXF(选中物体)"),
            ("ac033", "daochudxf",                      "导出 DXF(拍平到 XY 面)"),
            ("ac034", "dl",                             "钢板孔位生成"),
            ("ac035", "kaiyuankong",                    "矩形内开圆孔/长圆孔"),
            ("ac036", "mianjitongji",                   "面积统计"),
            ("ac037", "pianyi",                         "批量偏移(可删原线)"),
            ("ac038", "qunzi",                          "邻近曲线编组"),
            ("ac039", "san",                            "榫卯分割(同 ac016 的面板, 预选三角刀口)"),
            ("ac040", "xianshixuxin",                   "关闭曲面结构线并按层显色"),
            ("ac041", "xiugaikuangao",                  "合并曲线并改宽/高尺寸"),
            ("ac042", "yuanhuhuaxian",                  "圆弧辅助线生成"),
            ("ac043", "zehwanxiandabiao",               "折弯线打标"),
            ("ac044", "SuperNesting",                   "锐角智排(引擎排料)"),
            ("ac045", "AcuteLicense",                   "授权管理(激活/换码/设备)"),
            ("ac046", "TextTools",                      "文字处理(递增生成)"),
            ("ac047", "AcuteKeys",                      "快捷键管理(第二快捷键)"),
            ("ac048", "SmartUnrollLayoutT",             "智能展开加布局+扣板厚"),
            ("ac049", "ConnectClosest",                 "快速连接最近端点"),
            ("ac050", "BreakAtIntersections",           "交点打断"),
            ("ac051", "SmartGroup",                     "智能群组(自动识别闭合外框)"),
            ("ac052", "SmartGroupByLayer",              "智能群组(按指定图层的外框)"),
            ("ac053", "SurfacePunch",                   "曲面开孔(阵列冲孔)"),
            ("ac054", "CurveEdit",                      "曲线编辑(统一长度/延伸/节点拆分)"),
            ("ac055", "LinePunch",                      "按线排孔(沿线按数量/间距排圆·方·长圆孔)"),
            ("ac056", "SuperNestingG",                   "修图后锐角智排(一个块/群组=一个件)"),
            ("ac057", "BendFlange",                     "折弯边(批量折边·可扣板厚·拐角包边·释放槽)"),
            ("ac058", "PointPunch",                     "指定点开孔(选面→设孔样式→逐点点孔位)"),
            ("ac059", "ObjectTools",                    "操作图形(加框/添加图形/焊接/批量移动)"),
            ("ac060", "AcuteBox",                       "Acute 工具箱(泊坞窗面板, 一屏点开全部功能)"),
            ("ac061", "AcuteFind",                      "快捷搜索(打字找功能, 回车执行)"),
            ("ac062", "EarTab",                         "手动放耳(板边上放同心圆耳片, 自动并进轮廓+挖孔)"),
            ("ac063", "SheetMetalUnfold",               "钣金展开(打标·板厚扣除·折弯示意·图框, 取代原来三个展开按钮)"),
            ("ac064", "ShareModel",                     "手机看图(选中模型生成二维码/链接, 客户手机扫码直接看 3D)"),
            ("ac065", "AcuteSettings",                  "插件设置(打开 Acute 设置面板)"),
            ("ac066", "CornerSplit",                    "拐角分割(点两个拐角点把面一分为二, 分割线两侧编号, 可分散)"),
            ("ac067", "ExportToCDR",                    "导出到CDR(选中物件导成 AI 并放上剪贴板, 到 CorelDRAW 里直接粘贴)"),
            ("ac068", "QuickFlange",                     "快速折边(面折边/线折边/自动转折边, 斜角分割·长包短·短包长)"),
            ("ac069", "TubeNesting",                      "方通排版(方通/型材按单根料长一维下料, 切割间隙·尾部限制, 出下料图和切割方案)"),
            ("ac070", "PartInfo",                   "零件信息(给选中的零件在下方写 编号/材料/数量/工艺/注意, 字段可自定义, 编号自动递增)"),
            ("ac071", "DualSectionUnfold",        "双截面展开(选两条十字交叉的截面线, 出十字形钣金展开料; 板厚·每折扣除·刨槽·配置方案)"),
            ("ac072", "CurveOpenCheck",                     "查开口(选线, 标出导致线不封闭的位置: 缺口/T接/分叉/重叠/断头/自交)"),
            ("ac073", "SelectSame",                         "选相同(点样本, 选中形状尺寸完全一样的物件; 可组合 外形大小/长度/面积/半径/图层/颜色/文字 等条件)"),
            ("ac074", "SplitObject",                        "分割对象(VIP: 围边这类闭合轮廓按段切开, 预览里刀口可手动拖, 可打编号、加榫卯、炸开)"),
            ("ac075", "DimManager",                         "标注管理(删除全部/选中标注, 调全部/选中标注比例, 字高/小数位/前后缀/还原/检查手改/删重复/图层/样式/隐藏显示/统计)"),
            ("ac076", "DimScaleSel",                        "改标注比例(只改选中的标注: 命令行敲比例, 方式=设为/乘以; 字高箭头间距一起变)"),
            ("ac077", "AutoRebuild",                        "自动重建曲线(转角小的节点自动合并重建, 拐角保留, 点数按精度自适应)"),
            ("ac078", "LayerManager",                         "图层管理(当前层切换/建层/显示隐藏锁定隔离/改到0层/移层/按层选删/属性随层/合并/删空层; 快捷命令如 D1→0层, 带横杠 -LayerManager 是命令行版)"),
            ("ac079", "FilletThroughPoint",                   "过点倒圆(选两条线(直线 / 圆弧 / 曲线) + 点一个经过点 → 与两线相切且过该点的圆角, 两线修剪/延伸到切点)"),
            ("ac080", "TrimOutline",                          "轮廓修剪(选一堆搭在一起的线 → 回车自动取外轮廓, 或点区域内部只要点到的区域; 伸出去的线头/横穿的线全剪掉)"),
            ("ac081", "RoundCap",                             "圆头收口(点两条平行线 → 点圆头位置, 两线修剪/延伸到切点并接一个半圆)"),
            ("ac082", "ExtendToLine",                         "延伸到线(先点一根边界线, 再框选一批直线 → 全部延伸到边界上; 直线边界按无限长算)"),
            ("ac083", "QuickOps",                            "快速操作(进模式后连续敲 字母+数字: Q偏移 L长度 D直径 M移动 C复制 R倒圆角 J倒斜角 E两端加长 O放圆 S缩放 T旋转 W/H/WH改宽高 X/Y/Z改模型尺寸 G/GY按间距排开 N等分 ZG字高 B放矩形 A阵列; 字母可改)"),
            ("ac084", "EnhancedCopy",                        "增强复制(选对象 → 点起点 → 点终点 → 弹窗显示 XYZ 位移, 默认填最大的那个, 改数字 = 沿该轴复制这么远)"),
            ("ac085", "GapDistribute",                        "按间距排开(对齐分布菜单: 输入间距, 选中的沿 X / Y 边到边排开; 同快速操作 G / GY)"),
            ("ac086", "RedrawArcCorner",                     "重绘圆弧角(点一条或框选一批线: 直线之间由很多点拼出来的弯重画成相切的标准圆弧, 半径自动拟合取整, 其余拉成直线)"),
            ("ac087", "PartSizeList",                         "尺寸清单(选一批零件 → 写一段文字: 标题(默认文件名) + 每种 长X宽 一行带数量)"),
            ("ac088", "PartSizeTable",                        "清单成表(选尺寸清单文字, 可多段 → 画成 序号/名称/长/宽/数量 表格带合计, 同时放上剪贴板)"),
            ("ac089", "SurfaceQuickCut",                      "曲面快切(选一批曲面 → 点起点、终点 = 一刀, 沿看图方向直接切开; 可连续切多刀, 回车结束; 选项 无限延长)"),
            ("ac090", "SolidCheck",                           "查看封闭实体(选一批或回车查全部: 报封闭实体/不封闭/非流形各几个, 外露边描红标在图层 实体检查, 可选中不封闭的或封闭的)"),
            ("ac091", "InnerHoleLayer",                       "内孔换图层(选一批线 → 按锐角智排的口径认内孔, 输入尺寸默认 160*160, 不超过它的内孔换到指定图层并选中)"),
            ("ac092", "RemnantCreate",                        "生成余料(输入原料尺寸 → 点原点 → 框选已排的零件 → 算剩余框(正交台阶) 往里缩 5mm → 打标签转曲线, 存进余料库)"),
            ("ac093", "RemnantLibrary",                       "余料库(看 / 删 / 放到图上; 锐角智排「获取异形板」时命令栏选项 余料库 调用)"),
            ("ac094", "PartQuote",                              "报价(VIP: 按图层角色 切割/打标/不计 认零件, 算尺寸·穿孔·切割米数, 材料费+加工费标在零件下方; 选中标注出报价表)"),
            ("ac095", "EmbedAnchor",                            "预埋件(选钢板上的孔(圆) → 每个孔长出一根 3D 锚筋实体: 螺杆直径默认孔径−1, 长度, 形状 直杆/L形/伞把形, 弯钩朝向)"),
            ("ac096", "BatchPrint",                             "批量打印(自动识别图框或手动多次画框，合并为一个PDF文件(不打印)、分页PDF或一次性批量打印)"),
            ("ac097", "AutoFrame",                              "自动图框(多次选中对象，一次一个图框，自动改比例并加上工程图框，默认自动找空位摆放)"),
            ("ac098", "BoxGenerate",                            "生成箱体(敲 长/宽/底厚/盖厚(默认 50) → 点位置, 出四面侧墙的钣金展开: 左列底、右列盖, 外轮廓和五金孔在图层 0, 折弯标记在开槽图层)"),
        };

        // 不需要授权也能运行的命令
        private static readonly HashSet<string> NoGate = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AcuteLicense", "AcuteKeys", "AcuteSettings"
        };

        // 本表之外的别名, 只在没有同名别名时添加。
        private static readonly (string Name, string Macro)[] ExtraAliases = new[]
        {
            ("BZX", "_SmartMarkOrtho"),
            ("BXX", "_SmartMarkOrtho aligned"),
        };

        // Install 的行为
        //   Table 里的快捷码: 不存在就添加, 已存在但宏不同就无论如何重写成本表的命令名。
        //   ExtraAliases: 只在没有同名别名时添加。
        //   形如 acNNN 但已不在 Table 里的旧快捷码一律删掉。
        public static int Install()
        {
            // Counts every alias change: additions, macro rewrites, extra aliases and deletions of
            // stale codes. It is not a count of additions only.
            int added = 0;

            foreach (var (code, en, zh) in Table)
            {
                // For example, row ac001 yields the macro "_BatchOffset".
                string desired = "_" + en;
                string existing = CommandAliasList.GetMacro(code);
                // GetMacro returning null is taken to mean the code does not exist yet.
                if (existing == null)
                {
                    if (CommandAliasList.Add(code, desired)) added++;
                }
                else if (existing != desired)
                {
                    if (CommandAliasList.SetMacro(code, desired)) added++;
                }
            }

            // Extra aliases never overwrite an existing name. Each one is wrapped separately, so
            // one failure does not stop the others.
            foreach (var (name, macro) in ExtraAliases)
            {
                try
                {
                    if (CommandAliasList.GetMacro(name) == null && CommandAliasList.Add(name, macro)) added++;
                }
                catch
                {
                }
            }

            try
            {
                // Case-insensitive, so an existing "AC001" counts as listed and is kept.
                var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (code, en, zh) in Table)
                    codes.Add(code);

                foreach (string name in CommandAliasList.GetNames())
                {
                    // Matches names of exactly five characters: "ac" in any case followed by three
                    // digits. "ac099" (not in Table) is deleted, while "ac1000", "acx01" and
                    // "ac01" are left alone. Because && short-circuits, Delete runs only after
                    // every other test passes.
                    if (name != null && name.Length == 5
                        && name.StartsWith("ac", StringComparison.OrdinalIgnoreCase)
                        && char.IsDigit(name[2]) && char.IsDigit(name[3]) && char.IsDigit(name[4])
                        && !codes.Contains(name)
                        && CommandAliasList.Delete(name))
                    {
                        added++;
                    }
                }
            }
            catch
            {
            }

            // Zero means the alias list already matched the table.
            return added;
        }

        private static bool LoadEngine()
        {
            // After the first successful load, the search is skipped entirely.
            if (_engineLoaded)
                return true;

            // Search order: the ACUTERH_DIR environment variable when set, then the fixed folders,
            // then the assembly folder and its AcuteRH and AcuteRH\bin subfolders. The first
            // folder whose DLL exists and loads wins.
            var dirs = new List<string>();
            string envDir = Environment.GetEnvironmentVariable("ACUTERH_DIR");
            if (!string.IsNullOrEmpty(envDir))
                dirs.Add(envDir);
            dirs.Add("E:\\AcuteRH\\bin");
            dirs.Add("C:\\Acute\\Rhino\\bin");
            dirs.Add("D:\\AcuteRH\\bin");
            dirs.Add("E:\\Scripts\\AcuteRH\\bin");
            try
            {
                // When the assembly location cannot be read, the list keeps only the environment
                // and fixed folders.
                string asmDir = Path.GetDirectoryName(typeof(AcuteAliases).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    dirs.Add(asmDir);
                    dirs.Add(Path.Combine(asmDir, "AcuteRH"));
                    dirs.Add(Path.Combine(asmDir, "AcuteRH", "bin"));
                }
            }
            catch
            {
            }

            foreach (string dir in dirs)
            {
                try
                {
                    string dllPath = Path.Combine(dir, "AcuteRHEngine.dll");
                    // A DLL that exists but fails to load moves the search to the next folder.
                    // Exceptions are swallowed per folder.
                    if (File.Exists(dllPath) && LoadLibraryW(dllPath) != IntPtr.Zero)
                    {
                        _engineLoaded = true;
                        return true;
                    }
                }
                catch
                {
                }
            }
            // A failure leaves _engineLoaded false, so the next Gate call searches all folders
            // again.
            return false;
        }

        /// <summary>
        /// Commands listed in NoGate skip the licence check, so the licence, key and settings
        /// commands stay usable before activation. A null command, or a failure reading its name,
        /// falls through to the full check.
        /// </summary>
        public static bool Gate(Command cmd)
        {
            try
            {
                if (cmd != null && NoGate.Contains(cmd.EnglishName))
                    return true;
            }
            catch
            {
            }
            return Gate();
        }

        public static bool Gate()
        {
            // Once a check has passed, later calls return immediately without touching the engine.
            if (_authedThisSession)
                return true;
            try
            {
                if (!LoadEngine())
                {
                    RhinoApp.WriteLine("❌ Acute: 未找到 AcuteRHEngine.dll，无法校验授权。");
                    RhinoApp.WriteLine("   请把 AcuteRHEngine.dll / acu1.dll / acu2.dll 放到 C:\\Acute\\Rhino\\bin 后重启 Rhino。");
                    return false;
                }

                // Only 0 grants access and sets the session flag. A result of 2 prints the expired
                // or failed message, and any other non-zero value prints the not-activated
                // message.
                int result = AcuteAuthEnsure();
                if (result == 0)
                {
                    _authedThisSession = true;
                    return true;
                }

                if (result == 2)
                    RhinoApp.WriteLine("Acute: 授权已过期或校验失败，功能暂不可用。");
                else
                    RhinoApp.WriteLine("Acute: 未激活，请输入激活码后使用。");
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions from the native call, such as a missing entry point, are reported
                // here and deny access without caching anything.
                RhinoApp.WriteLine("Acute: 授权校验异常 " + ex.Message);
                return false;
            }
        }
    }
}
