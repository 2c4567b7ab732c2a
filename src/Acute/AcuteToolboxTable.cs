/*
 * Holds the fixed data for the toolbox: a list of category menus and a flat list of tool entries.
 * Each entry carries its category title, button label, tooltip, Rhino macro and icon key. Nothing
 * here computes anything; the static initializer builds the two arrays once for other code to
 * read. Items link to menus by text, not by key: an item's Cat must equal a Menu's Title, except
 * for the fixed-button category, which has no Menu entry. The scripts "! _AcuteKeys", "!
 * _AcuteLicense" and "! _AutoFrame" invoke the commands registered in AcuteCommands by their
 * English names.
 */
using Rhino;
using Eto.Drawing;
using Eto.Forms;

namespace Acute {
    // 工具箱的「数据表」—— 全部分类 + 全部工具。
    internal static class AcuteToolboxTable {
        /// <summary>固定按钮所在的分类。</summary>
        internal const string FixedCat = "固定按钮";

        /// <summary>
        /// Eleven categories, each pairing a short ASCII key with the title shown to users.
        /// Item.Cat is matched against the Title strings, so a title change here must be repeated
        /// in every item's Cat string that uses it. The array order matches the order of the
        /// category blocks in Items, from 线工具 down to 导出文件. FixedCat is not among these entries,
        /// and its items come last in Items after all menu categories.
        /// </summary>
        internal static readonly Menu[] Menus = {
            new Menu("line", "线工具"),
            new Menu("surf", "面工具"),
            new Menu("solid", "实体工具"),
            new Menu("edit", "编辑工具"),
            new Menu("align", "对齐分布"),
            new Menu("dim", "标注工具"),
            new Menu("unfold", "展开工具"),
            new Menu("text", "文字工具"),
            new Menu("tube", "方通型材"),
            new Menu("vip", "VIP功能"),
            new Menu("export", "导出文件"),
        };

        /// <summary>
        /// One entry per toolbox button, grouped in contiguous blocks per category. Every Script
        /// begins with "! ", which in Rhino macro syntax cancels any command already running,
        /// followed by an underscore-prefixed English command name. Some append fixed arguments, as
        /// in "_chongjianquxian 0" or "_SmartMarkOrtho aligned". Others use _Pause to wait for the
        /// user's selection before the option words, as in "! _Align _Pause _Top". Tools whose tips
        /// describe a left-click and right-click choice appear as two items with the same tip and
        /// icon but different scripts. For example, 智能群 runs _SmartGroup and 按层群 runs
        /// _SmartGroupByLayer.
        /// </summary>
        internal static readonly Item[] Items = {
            // —— 线工具 ——
            new Item("线工具", "打断", "拾取点打断曲线", "! _BreakCurveAtPickedPoint", 0, 0, "BreakCurveAtPickedPoint"),
            new Item("线工具", "交点断", "所有选中线在交点处打断", "! _BreakAtIntersections", 0, 0, "BreakAtIntersections"),
            new Item("线工具", "轮廓修剪", "轮廓修剪: 选一堆搭在一起的线 → 回车自动取外轮廓, 或点区域内部只要点到的区域; 伸出去的线头、横穿的线全剪掉, 剩一条封闭轮廓", "! _TrimOutline", 0, 0, "TrimOutline"),
            new Item("线工具", "过点倒圆", "过点倒圆: 选两条线(直线 / 圆弧 / 曲线都行), 再点一个经过点 → 自动生成与两线相切且经过该点的圆角, 两条线修剪/延伸到切点", "! _FilletThroughPoint", 0, 0, "FilletThroughPoint"),
            new Item("线工具", "重绘圆弧角", "重绘圆弧角: 点一条或框选一批线 → 直线之间那段用很多点拼出来的弯, 重画成和两边直线相切的标准圆弧(半径按原线拟合并取整), 其余部分拉成直线; 斜线 / 非直角 / 闭合线 / U 形头都行", "! _RedrawArcCorner", 0, 0, "RedrawArcCorner"),
            new Item("线工具", "圆头收口", "圆头收口: 点两条平行线(点在要保留的那一段上) → 点圆头位置, 两条线修剪/延伸到切点并接一个半圆(腰圆头); 回车 = 收在远端; 可连续做多个", "! _RoundCap", 0, 0, "RoundCap"),
            new Item("线工具", "延伸到线", "延伸到线: 先点一根边界线, 再框选一批直线 → 全部延伸到边界上(直线边界按无限长算, 自动延伸离边界近的那头); 可连续选几批, 回车结束", "! _ExtendToLine", 0, 0, "ExtendToLine"),
            new Item("线工具", "中线", "两曲线间中线", "! _MidCurveBetweenTwoCurves", 0, 0, "MidCurveBetweenTwoCurves"),
            new Item("线工具", "重建线", "合并并重建曲线(档位管理)", "! _chongjianquxian 0", 0, 0, "chongjianquxian"),
            new Item("线工具", "自动重建", "自动重建曲线: 转角小(相切/重复)的节点自动合并重建成光滑一段, 转角大于阈值的拐角保留; 点数按精度自适应, 能并成直线/圆弧的直接并", "! _AutoRebuild", 0, 0, "AutoRebuild"),
            new Item("线工具", "接端点", "快速连接最近端点(全局最近优先)", "! _ConnectClosest", 0, 0, "ConnectClosest"),
            new Item("线工具", "做虚线", "生成虚线", "! _MakeDashedCurves", 0, 0, "MakeDashedCurves"),
            new Item("线工具", "虚线填", "两线间虚线填充", "! _BetweenLinesDashedFill", 0, 0, "BetweenLinesDashedFill"),
            new Item("线工具", "编辑线", "曲线编辑(统一长度 / 延伸 / 节点拆分，面板常开)", "! _CurveEdit", 0, 0, "CurveEdit"),
            new Item("线工具", "偏移", "批量偏移(可删原线)", "! _pianyi", 0, 0, "pianyi"),
            new Item("线工具", "圆弧线", "圆弧辅助线生成", "! _yuanhuhuaxian", 0, 0, "yuanhuhuaxian"),
            new Item("线工具", "改宽高", "合并并改宽高", "! _xiugaikuangao", 0, 0, "xiugaikuangao"),
            // —— 面工具 ——
            new Item("面工具", "结构线", "关闭结构线并按层显色", "! _xianshixuxin", 0, 0, "xianshixuxin"),
            new Item("面工具", "开圆孔", "矩形内开圆/长孔", "! _kaiyuankong", 0, 0, "kaiyuankong"),
            new Item("面工具", "钢板孔", "钢板圆孔+长圆孔", "! _dl", 0, 0, "dl"),
            new Item("面工具", "曲面孔", "曲面开孔：阵列冲孔(间距/数量·可错排) 或 沿指定的边/曲线排一条孔", "! _SurfacePunch", 0, 0, "SurfacePunch"),
            new Item("面工具", "点开孔", "指定点开孔：选面后设孔样式(圆/方/长圆)，再在面上逐点点孔心，回车开孔", "! _PointPunch", 0, 0, "PointPunch"),
            new Item("面工具", "线排孔", "按线排孔(沿一条线按数量或间距排圆/方/长圆孔，起点终点也有孔)", "! _LinePunch", 0, 0, "LinePunch"),
            new Item("面工具", "曲面快切", "曲面快切: 选一批曲面 → 点起点、点终点 = 一刀, 沿看图方向直接把面切开(顶视图里就是竖着切); 可连续切多刀, 回车结束; 线要整个横穿面才切得开, 选项「无限延长」= 两头延长到无限远", "! _SurfaceQuickCut", 0, 0, "SurfaceQuickCut"),
            new Item("面工具", "放耳", "手动放耳：在板的自由边上点位置，长出同心圆耳片(外圆并进板轮廓、内圆挖成孔，两个圆的大小都可调)", "! _EarTab", 0, 0, "EarTab"),
            new Item("面工具", "锁孔", "锁孔切割", "! _KeyholeCutSimple", 0, 0, "KeyholeCutSimple"),
            new Item("面工具", "锁孔设", "锁孔切割设置", "! _KeyholeCutSimpleSettings", 0, 0, "KeyholeCutSimpleSettings"),
            new Item("面工具", "面积", "面积统计", "! _mianjitongji", 0, 0, "mianjitongji"),
            // —— 实体工具 ——
            new Item("实体工具", "改尺寸", "批量修改XYZ尺寸", "! _BatchSetXYZ", 0, 0, "BatchSetXYZ"),
            new Item("实体工具", "查封闭", "查看封闭实体: 选一批(或回车查全部可见的) → 报封闭实体 / 不封闭 / 非流形各几个, 不封闭的外露边描红线、物件上标「开口 N 条边」(图层「实体检查」); 选项可选中不封闭的或封闭的", "! _SolidCheck", 0, 0, "SolidCheck"),
            new Item("实体工具", "预埋件", "预埋件: 选钢板上的孔(圆, 也可以点实体上的圆孔边) → 每个孔长出一根 3D 锚筋实体; 螺杆直径默认 孔径−1(可改), 长度 = 竖向总长, 形状 直杆 / L形(90°弯钩) / 伞把形(180°弯钩), 弯钩长·弯弧内径(0 = 按规范自动)·朝向可调, 带预览", "! _EmbedAnchor", 0, 0, "EmbedAnchor"),
            // —— 编辑工具 ——
            new Item("编辑工具", "智能组", "智能曲线编组", "! _SmartGroupCurves", 0, 0, "SmartGroupCurves"),
            new Item("编辑工具", "智能群", "智能群组 —— 左键:自动识别闭合外框 / 右键:按指定图层(如 裁剪线)的外框", "! _SmartGroup", 0, 0, "SmartGroup"),
            new Item("编辑工具", "按层群", "智能群组 —— 左键:自动识别闭合外框 / 右键:按指定图层(如 裁剪线)的外框", "! _SmartGroupByLayer", 0, 0, "SmartGroup"),
            new Item("编辑工具", "邻近组", "邻近曲线编组(距离阈值)", "! _qunzi", 0, 0, "qunzi"),
            new Item("编辑工具", "横竖线", "筛选水平/垂直线", "! _FilterLayerHVLines", 0, 0, "FilterLayerHVLines"),
            new Item("编辑工具", "长度筛", "按长度筛选曲线", "! _FilterSelectedCurvesByLength", 0, 0, "FilterSelectedCurvesByLength"),
            new Item("编辑工具", "选相同", "选相同: 点一个样本, 把形状尺寸完全一样的全部选中(转了角度的也算); 也可组合 外形大小/长度/面积/半径/图层/颜色/线型/文字/块 等条件", "! _SelectSame", 0, 0, "SelectSame"),
            new Item("编辑工具", "找重合", "查找重合线到图层", "! _FindCoincidentLinesToLayer", 0, 0, "FindCoincidentLinesToLayer"),
            new Item("编辑工具", "找开放", "查找开放曲线", "! _FindOpenCurveIn91", 0, 0, "FindOpenCurveIn91"),
            new Item("编辑工具", "查开口", "查开口: 选线, 标出是哪几个位置导致线不封闭(缺口/T接/分叉/重叠/断头/自交), 红圈+文字点标在图层「开口检查」", "! _CurveOpenCheck", 0, 0, "CurveOpenCheck"),
            new Item("编辑工具", "内孔换层", "内孔换图层: 选一批线 → 按锐角智排的口径认内孔(被别的闭合线包住的环), 输入尺寸(默认 160*160), 不超过它的内孔换到指定图层(默认「内孔」)并选中", "! _InnerHoleLayer", 0, 0, "InnerHoleLayer"),
            new Item("编辑工具", "找重叠", "查找短重叠线", "! _FindShortOverlappingLines", 0, 0, "FindShortOverlappingLines"),
            new Item("编辑工具", "榫卯分割", "榫卯分割：沿直线把闭合图形切开并移开，刀口可选 榫卯(方齿留缝) 或 三角(随机锯齿)；可在刀口两侧打编号", "! _JointMaker", 0, 0, "JointMaker"),
            new Item("编辑工具", "拐角分割", "拐角分割：点两个拐角点沿连线把闭合线/面一分为二，分割线两侧编号；可勾「分散图形」并给分散距离(0=自动)", "! _CornerSplit", 0, 0, "CornerSplit"),
            new Item("编辑工具", "快速操作", "快速操作: 进模式后连续敲 字母+数字 —— Q250 偏移 / L 长度 / D 直径 / M 移动 / C 复制 / R 倒圆角 / J 倒斜角 / E 两端加长 / O 放圆 / S 缩放 / T 旋转 / W H WH 改宽高 / X2000 Y2000 Z200 改模型尺寸(可连写) / G10 GY10 按间距排开 / N 等分打断 / ZG 字高 / B300*200 放矩形 / A5*200 阵列; 只敲字母 = 沿用上次的数; 选项「说明」看全部、「字母设置」改字母", "! _QuickOps", 0, 0, "QuickOps"),
            new Item("编辑工具", "增强复制", "增强复制: 选对象回车 → 点起点 → 点终点(大概方向即可) → 弹窗列出 X/Y/Z 位移, 默认填最大的那个; 改个数字回车 = 沿该轴复制这么远(也可选沿两点连线, 负数反向)", "! _EnhancedCopy", 0, 0, "EnhancedCopy"),
            new Item("编辑工具", "操图形", "操作图形(加框 / 往每个对象上添加图形 / 焊接 / 批量移动，面板常开)", "! _ObjectTools", 0, 0, "ObjectTools"),
            new Item("编辑工具", "图层管理", "图层管理: 切当前层(下拉 / 点对象)、快速建层、显示 / 隐藏 / 锁定 / 只显示这些、改到0层、移到指定层、按层全选 / 全删、属性随层、合并、删空图层; 快捷命令(如 D1 → 0 层)注册成命令别名, 命令行一敲就切", "! _LayerManager", 0, 0, "LayerManager"),
            new Item("编辑工具", "工具箱", "打开 Acute 工具箱泊坞窗(一屏点开全部功能, 顶上带搜索)", "! _AcuteBox", 0, 1, "AcuteBox"),
            // —— 对齐分布 ——
            new Item("对齐分布", "对齐", "对齐物件(Rhino 自带 Align): 选物件后在命令行选 上/下/左/右/置中 等方式", "! _Align", 0, 0, "AlignObjects"),
            new Item("对齐分布", "上对齐", "向上对齐: 选物件后回车, 顶边对齐到最上面那个", "! _Align _Pause _Top", 0, 0, "AlignTop"),
            new Item("对齐分布", "下对齐", "向下对齐: 选物件后回车, 底边对齐到最下面那个", "! _Align _Pause _Bottom", 0, 0, "AlignBottom"),
            new Item("对齐分布", "左对齐", "向左对齐: 选物件后回车, 左边对齐到最左边那个", "! _Align _Pause _Left", 0, 0, "AlignLeft"),
            new Item("对齐分布", "右对齐", "向右对齐: 选物件后回车, 右边对齐到最右边那个", "! _Align _Pause _Right", 0, 0, "AlignRight"),
            new Item("对齐分布", "水平置中", "水平置中: 选物件后回车, 各物件的水平中心对齐", "! _Align _Pause _HorizCenter", 0, 0, "AlignHCenter"),
            new Item("对齐分布", "垂直置中", "垂直置中: 选物件后回车, 各物件的垂直中心对齐", "! _Align _Pause _VertCenter", 0, 0, "AlignVCenter"),
            new Item("对齐分布", "双向置中", "双向置中: 选物件后回车, 各物件的中心点重合", "! _Align _Pause _Concentric", 0, 0, "AlignCenters"),
            new Item("对齐分布", "对齐到曲线", "对齐到曲线: 选物件后回车, 再选一条曲线", "! _Align _Pause _ToCurve", 0, 0, "AlignToCurve"),
            new Item("对齐分布", "对齐到直线", "对齐到直线: 选物件后回车, 再指定一条直线", "! _Align _Pause _ToLine", 0, 0, "AlignToLine"),
            new Item("对齐分布", "对齐逼近面", "对齐到逼近平面: 选物件后回车, 对齐到这些物件的逼近平面", "! _Align _Pause _ToFitPlane", 0, 0, "AlignToFitPlane"),
            new Item("对齐分布", "对齐到平面", "对齐到平面 —— 左键: 与工作平面垂直的平面 / 右键: 三点定义的平面", "! _Align _Pause _ToPlane", 0, 0, "AlignToPlane"),
            new Item("对齐分布", "三点平面", "对齐到平面 —— 左键: 与工作平面垂直的平面 / 右键: 三点定义的平面", "! _Align _Pause _ToPlane _3Point", 0, 0, "AlignToPlane"),
            new Item("对齐分布", "平均分布", "平均分布物件(Rhino 自带 Distribute): 选物件后在命令行选方向和方式", "! _Distribute", 0, 0, "DistributeObjects"),
            new Item("对齐分布", "X相邻排列", "X 方向排列 —— 左键: 相邻排列(间距 0, 一个挨一个) / 右键: 平均排列(间距自动均分)", "! _Distribute _Pause _M=_Gap _Spacing 0 _X", 0, 0, "DistributeXGap"),
            new Item("对齐分布", "X平均排列", "X 方向排列 —— 左键: 相邻排列(间距 0, 一个挨一个) / 右键: 平均排列(间距自动均分)", "! _Distribute _Pause _M=_Gap _Spacing _Auto _X", 0, 0, "DistributeXGap"),
            new Item("对齐分布", "Y相邻排列", "Y 方向排列 —— 左键: 相邻排列(间距 0, 一个挨一个) / 右键: 平均排列(间距自动均分)", "! _Distribute _Pause _M=_Gap _Spacing 0 _Y", 0, 0, "DistributeYGap"),
            new Item("对齐分布", "Y平均排列", "Y 方向排列 —— 左键: 相邻排列(间距 0, 一个挨一个) / 右键: 平均排列(间距自动均分)", "! _Distribute _Pause _M=_Gap _Spacing _Auto _Y", 0, 0, "DistributeYGap"),
            new Item("对齐分布", "X中心重叠", "X 方向按中心点 —— 左键: 中心点重叠排列(间距 0) / 右键: 中心点平均排列(间距自动均分)", "! _Distribute _Pause _M=_Center _Spacing 0 _X", 0, 0, "DistributeXCenter"),
            new Item("对齐分布", "X中心平均", "X 方向按中心点 —— 左键: 中心点重叠排列(间距 0) / 右键: 中心点平均排列(间距自动均分)", "! _Distribute _Pause _M=_Center _Spacing _Auto _X", 0, 0, "DistributeXCenter"),
            new Item("对齐分布", "Y中心重叠", "Y 方向按中心点 —— 左键: 中心点重叠排列(间距 0) / 右键: 中心点平均排列(间距自动均分)", "! _Distribute _Pause _M=_Center _Spacing 0 _Y", 0, 0, "DistributeYCenter"),
            new Item("对齐分布", "Y中心平均", "Y 方向按中心点 —— 左键: 中心点重叠排列(间距 0) / 右键: 中心点平均排列(间距自动均分)", "! _Distribute _Pause _M=_Center _Spacing _Auto _Y", 0, 0, "DistributeYCenter"),
            new Item("对齐分布", "按间距排开", "按间距排开 —— 左键: X 方向 / 右键: Y 方向; 先敲间距(边到边, 回车 = 上次的数), 再选对象回车; 第一件不动, 群组不拆散", "! _GapDistribute", 0, 0, "GapDistribute"),
            new Item("对齐分布", "Y按间距排开", "按间距排开 —— 左键: X 方向 / 右键: Y 方向; 先敲间距(边到边, 回车 = 上次的数), 再选对象回车; 第一件不动, 群组不拆散", "! _GapDistribute _Y", 0, 0, "GapDistribute"),
            // —— 标注工具 ——
            new Item("标注工具", "测高标", "自动测量高度并标注(按X间距分组)", "! _FastGroupByXGap", 0, 0, "FastGroupByXGap"),
            new Item("标注工具", "标记", "智能标记", "! _SmartMark", 0, 0, "SmartMark"),
            new Item("标注工具", "正交标", "正交标(BZX): 标注只取水平/垂直；对齐标(BXX): 标注线顺着两点连线(斜的也行)", "! _SmartMarkOrtho", 0, 0, "SmartMarkOrtho"),
            new Item("标注工具", "对齐标", "正交标(BZX): 标注只取水平/垂直；对齐标(BXX): 标注线顺着两点连线(斜的也行)", "! _SmartMarkOrtho aligned", 0, 0, "SmartMarkOrtho"),
            new Item("标注工具", "标注管理", "标注管理: 删除全部/选中标注, 调全部/选中标注比例(设为/乘倍数/按图幅自动/比例归一), 统一字高、小数位、前后缀(T/TT/Φ/括号), 还原实测值、检查手改标注、删重复、移图层、套样式、选中/隐藏/显示、统计", "! _DimManager", 0, 0, "DimManager"),
            new Item("标注工具", "改标注比例", "改标注比例: 只改选中的标注 —— 命令行敲比例回车(方式=设为/乘以), 字高、箭头、间距一起变", "! _DimScaleSel", 0, 0, "DimScaleSel"),
            new Item("标注工具", "删标注", "删除选中标注", "! _DeleteSelectedAnnotations", 0, 0, "DeleteSelectedAnnotations"),
            new Item("标注工具", "折弯标", "折弯线打标", "! _zehwanxiandabiao", 0, 0, "zehwanxiandabiao"),
            // —— 展开工具 ——
            new Item("展开工具", "钣金展开", "钣金展开: 打标(手动/批量/自动) + 板厚·每折扣除·刨槽 + 展开出图(折弯线/外尺/折弯示意/材料说明/图框)", "! _SheetMetalUnfold", 0, 0, "SheetMetalUnfold"),
            new Item("展开工具", "折弯边", "折弯边: 沿曲面的边/曲线批量长折边(可扣板厚·拐角包边·折弯线两端开释放槽)", "! _BendFlange", 0, 0, "BendFlange"),
            new Item("展开工具", "快速折边", "快速折边: 点开选 面折边(选面沿外边界长一圈) / 线折边(选边或线) / 自动转折边(挖空的框按拐角切开)；拐角可 斜角分割·长包短·短包长", "! _QuickFlange", 0, 0, "QuickFlange"),
            new Item("展开工具", "双截面展开", "双截面展开: 选两条十字交叉的截面线(横向+纵向), 交叉处为底板, 四边折边展开成十字形料; 板厚·每折扣除·刨槽·配置方案", "! _DualSectionUnfold", 0, 0, "DualSectionUnfold"),
            new Item("展开工具", "排列", "智能排列", "! _SmartArrange", 0, 0, "SmartArrange"),
            new Item("展开工具", "生成余料", "生成余料: 输入原料尺寸 → 点原点(板左下角) → 框选已排的零件 → 算出剩余框(正交台阶形, 往里缩 5mm 可改) → 在框里打标签(编号/材质/厚度/尺寸/日期, 转曲线到图层「余料打标」), 同时存进余料库", "! _RemnantCreate", 0, 0, "RemnantCreate"),
            new Item("展开工具", "余料库", "余料库: 看 / 删「生成余料」存的余料, 可放到图上对实物; 锐角智排点「获取异形板」后命令栏选项「余料库」= 勾选余料当异形板", "! _RemnantLibrary", 0, 0, "RemnantLibrary"),
            new Item("展开工具", "生成箱体", "生成箱体: 敲 长 / 宽 / 底厚 / 盖厚(默认 50, 回车 = 上次的数) → 点位置, 出箱子四面侧墙的钣金展开(左列底、右列盖; 外轮廓和锁扣/把手孔在图层 0, 折弯标记在开槽图层, 每块一个群组)", "! _BoxGenerate", 0, 0, "BoxGenerate"),
            // —— 文字工具 ——
            new Item("文字工具", "文字", "文字处理(递增生成序号文字)", "! _TextTools", 0, 0, "TextTools"),
            new Item("文字工具", "零件信息", "零件信息: 给选中的零件在下方写 编号/材料/数量/工艺/注意(字段可增删改, 编号自动递增); 「数量：N」锐角智排能直接识别", "! _PartInfo", 0, 0, "PartInfo"),
            new Item("文字工具", "尺寸清单", "尺寸清单: 选一批零件 → 敲标题(回车 = 当前文件名) → 点位置, 写一段文字: 第一行标题, 下面每种尺寸一行「长X宽  N件」(转 90° 的算同一种)", "! _PartSizeList", 0, 0, "PartSizeList"),
            new Item("文字工具", "清单成表", "清单成表: 选尺寸清单文字(可几段、几张图拷来的) → 点位置, 画成 序号/名称/长/宽/数量 表格(末行合计, 同名同尺寸合并), 同时放上剪贴板可粘进 Excel", "! _PartSizeTable", 0, 0, "PartSizeTable"),
            // —— 方通型材 ——
            new Item("方通型材", "方通排版", "方通排版: 方通/型材按单根料长一维下料(切割间隙·尾部限制), 用料最少, 出下料图和切割方案", "! _TubeNesting", 0, 0, "TubeNesting"),
            // —— VIP功能 ——
            new Item("VIP功能", "分割对象", "VIP功能: 分割对象 —— 把围边这类闭合轮廓(外圈+内圈)按段切开; 左预览右参数, 自动预分割后刀口可手动拖, 可打编号、加榫卯、炸开", "! _SplitObject", 0, 0, "SplitObject"),
            new Item("VIP功能", "报价", "VIP功能: 报价 —— 选零件线, 每个图层设 切割/打标/不计, 按材料(元/吨)+切割米数+穿孔数+打标米数算价, 四行标在零件下方; 选中标注点【生成报价表】出表(同时放上剪贴板)", "! _PartQuote", 0, 0, "PartQuote"),
            // —— 导出文件 ——
            new Item("导出文件", "自动图框", "自动图框: 多次框选对象(一次选中为一个图框)，自动修改标注/文字比例、加上工程图框并自动找空位或指定位置摆放", "! _AutoFrame", 0, 0, "AutoFrame"),
            new Item("导出文件", "批量打印", "批量打印: 自动识别图框或手动多次画框，可合并为一个 PDF 文件（不打印）、分页 PDF 或一次性发往打印机打印", "! _BatchPrint", 0, 0, "BatchPrint"),
            new Item("导出文件", "日期DXF", "按日期导出DXF", "! _ExportSelectedDXFByDate", 0, 0, "ExportSelectedDXFByDate"),
            new Item("导出文件", "导STP", "快速导出STP", "! _QuickExportSTP", 0, 0, "QuickExportSTP"),
            new Item("导出文件", "导出到CDR", "导出到CDR：选中物件 1:1 导成 AI(桌面)并放上剪贴板，到 CorelDRAW 里直接 Ctrl+V 粘贴", "! _ExportToCDR", 0, 0, "ExportToCDR"),
            new Item("导出文件", "手机看图", "手机看图: 选中的模型生成二维码和链接, 客户手机扫码直接转着看 3D(可带作者/联系方式/品牌 LOGO)", "! _ShareModel", 0, 0, "ShareModel"),
            // —— 固定按钮 ——
            new Item(FixedCat, "锐角智排", "锐角智排(引擎排料·多板材) —— 左键:常规(每个图层各自成环) / 右键:修图后(一个块/群组=一个件)", "! _SuperNesting", 1, 0, "SuperNesting"),
            new Item(FixedCat, "修图排", "锐角智排(引擎排料·多板材) —— 左键:常规(每个图层各自成环) / 右键:修图后(一个块/群组=一个件)", "! _SuperNestingG", 0, 0, "SuperNesting"),
            new Item(FixedCat, "快捷键", "快捷键管理(设置第二快捷键)", "! _AcuteKeys", 0, 0, "AcuteKeys"),
            new Item(FixedCat, "授权", "授权管理(激活/换码/设备)", "! _AcuteLicense", 0, 0, "AcuteLicense"),
        };

        /// <summary>
        /// Record for one button. Icon is a key of its own, not the command name: 对齐 runs _Align
        /// yet uses the icon key AlignObjects. Several buttons also share one key; the X相邻排列 and
        /// X平均排列 pair both use DistributeXGap, and 锐角智排 and 修图排 both use SuperNesting.
        /// </summary>
        internal struct Item {
            /// <summary>
            /// Cat is a category title, either a Menu Title or FixedCat, never a Menu Key. Label is
            /// the short button text and Tip the longer description. Script holds a Rhino macro
            /// string, and Icon an image key. In this table none of the five strings is null or
            /// empty, and several Tip strings are repeated word for word across paired items.
            /// </summary>
            public readonly string Cat, Label, Tip, Script, Icon;
            /// <summary>
            /// Stored as int rather than bool. Every item in the table uses 0 except 锐角智排, the only
            /// entry with 1. Its right-click partner 修图排 shares the tip and icon but keeps 0, so
            /// only one of the pair is marked.
            /// </summary>
            public readonly int Primary;  // 1 = 主展示
            /// <summary>
            /// Also only 0 or 1 in this table. The 工具箱 entry, which runs _AcuteBox, is the only
            /// item that sets it to 1.
            /// </summary>
            public readonly int MenuOnly; // 1 = 不进搜索
            /// <summary>
            /// The parameters come in a different order from the fields: icon is last, after
            /// primary and menuOnly. Every table row therefore reads cat, label, tip, script,
            /// primary, menuOnly, icon. For example, the 打断 row passes 0, 0,
            /// "BreakCurveAtPickedPoint", giving Primary 0, MenuOnly 0 and Icon
            /// BreakCurveAtPickedPoint. Both flags are int, so swapping the two numbers in a row
            /// compiles without error but turns on the other flag.
            /// </summary>
            public Item(string cat, string label, string tip, string script, int primary, int menuOnly, string icon) {
                // Each readonly field is assigned exactly once here. A struct's readonly fields
                // can be set only in its constructor, so this is the single place values enter an
                // Item, and an Item never changes after the table is built.
                Cat = cat; Label = label; Tip = tip; Script = script; Primary = primary; MenuOnly = menuOnly;
                Icon = icon;
            }
        }
        /// <summary>
        /// Key is a short ASCII identifier, from line through export, and Title is the category
        /// name. Nothing in this file reads Key; Items refer to categories only through Title.
        /// </summary>
        internal struct Menu { public readonly string Key, Title;
            public Menu(string key, string title) { Key = key; Title = title; } }
    }
}
