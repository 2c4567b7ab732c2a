/*
 * Maps each panel button to a fixed action code from 1 to 29. LmEntry logs both the code and its
 * name from Name. Codes 17 to 25 act on the selected objects or their layers.
 */
namespace Acute.Cmd.LayerManager
{
    /// <summary>面板按键 → 编号。</summary>
    public static class LmAct
    {
        public const int Refresh     = 1;
        public const int SetCurrent  = 2;   // 切换当前图层
        public const int PickCurrent = 3;   // 拾取对象：把它所在的图层设成当前
        public const int MakeLayer   = 4;   // 快速建层
        public const int RowCurrent  = 5;
        public const int RowShow     = 6;
        public const int RowHide     = 7;
        public const int RowLock     = 8;
        public const int RowUnlock   = 9;
        public const int RowIsolate  = 10;  // 只显示这些
        public const int RowSelect   = 11;  // 选中层上对象
        public const int RowDelObjs  = 12;  // 删除层上对象
        public const int RowColor    = 13;  // 改颜色
        public const int RowMerge    = 14;  // 合并图层
        public const int RowDelete   = 15;  // 删除图层
        public const int RowRename   = 16;  // 重命名
        public const int SelTo0      = 17;  // 把选中的对象挪到 0 层
        public const int SelToCurrent= 18;  // 挪到当前图层
        public const int SelToTarget = 19;  // 挪到指定图层
        public const int SelIsolate  = 20;  // 隔离选中对象所在的层
        public const int SelHide     = 21;  // 把选中对象所在的层藏起来
        public const int SelLock     = 22;  // 把选中对象所在的层锁定
        public const int SelSelectSame = 23;   // 按层全选
        public const int SelDeleteSame = 24;   // 按层全删
        public const int SelByLayer = 25;      // 属性随层
        public const int ShowAll     = 26;
        public const int UnlockAll   = 27;
        public const int PurgeEmpty  = 28;  // 删除空图层
        public const int QuickSave   = 29;  // 保存并注册快捷命令
        /// <summary>
        /// Equal to the highest code. A new action needs a new code, a matching name added at the
        /// same index in s_names, and an update to Max.
        /// </summary>
        public const int Max         = 29;

        public static string Name(int a)
        {
            // s_names is indexed by code, and its entry 0 is a blank placeholder. Zero, negative
            // or out-of-range codes give "?".
            return (a > 0 && a < s_names.Length) ? s_names[a] : "?";
        }

        // 只给日志看的中文名，和动作编号一一对应。
        private static readonly string[] s_names =
        {
            "", "刷新",
            "切换当前图层", "拾取对象切图层", "快速建层", "设为当前", "显示", "隐藏", "锁定", "解锁",
            "只显示这些", "选中层上对象", "删除层上对象", "改颜色", "合并图层", "删除图层", "重命名",
            "改到0层", "移到当前图层", "移到指定图层", "隔离所在图层", "隐藏所在图层", "锁定所在图层",
            "按层全选", "按层全删", "属性随层", "全部显示", "全部解锁", "删除空图层", "保存并注册快捷命令"
        };
    }
}
