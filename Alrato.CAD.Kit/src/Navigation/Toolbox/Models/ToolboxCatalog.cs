/*
 * Builds a fixed, read-only catalog of toolbox entries grouped into categories, and lets callers
 * look an entry up by its command name or by an alias. Categories is created first. Tools is then
 * built from it, with each entry's category resolved through a dictionary keyed by category id, so
 * the two static properties depend on their declaration order. Each ToolboxTool carries the
 * command to run, an optional separate interactive command, display text, a help path and notes.
 * It also adds its interactive command to its aliases, so Find resolves either name to the same
 * entry. UnavailableReason gives a per-platform explanation for a tool that cannot run there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Alrato.CAD.Kit.Navigation.Toolbox.Models;

/// <summary>
/// All state here is static and is built once by the type initializer. Entries are never added or
/// removed afterwards, because both collections are ReadOnlyCollection wrappers over arrays that
/// nothing else holds a reference to.
/// </summary>
public static class ToolboxCatalog
{
    /// <summary>
    /// Default notes text, passed by every tool entry that has no notes string of its own. Editing
    /// it changes the notes of all those entries at once. Only entries with their own notes text
    /// keep a different value.
    /// </summary>
    private const string StandardNotes = "具体参数、对象支持范围和撤销行为见原工具；导航不改变原有预检与确认。";

    /// <summary>
    /// Scans Tools in list order and returns the first tool whose Id or any alias matches id, using
    /// an ordinal case-insensitive comparison. It returns null when nothing matches. Interactive
    /// commands are part of the aliases, so Find("fscadtextsequencewpf") returns the
    /// FsCadTextSequence entry, and "FsCadXrefRepath" returns FsCadXrefManage. If two entries ever
    /// shared a name, the earlier one in the list would always win. Each call is a linear search
    /// over every tool and its aliases.
    /// </summary>
    public static ToolboxTool Find(string id) =>
    Tools.FirstOrDefault(tool => string.Equals(tool.Id, id, StringComparison.OrdinalIgnoreCase)
        || tool.Aliases.Any(alias => string.Equals(alias, id, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Runs once, from the Tools initializer. The entries are written grouped by category, in the
    /// same order as Categories. This list order is exactly what Tools exposes and what Find
    /// searches.
    /// </summary>
    private static ReadOnlyCollection<ToolboxTool> CreateTools()
    {
        // Maps each category id to its single ToolboxCategory instance, matching ids
        // case-sensitively. ToDictionary throws if Categories has a duplicate id. An indexer call
        // such as categories["text"] throws KeyNotFoundException for an id missing from
        // Categories. Either failure happens inside the type initializer, so any later use of
        // ToolboxCatalog then fails with TypeInitializationException.
        Dictionary<string, ToolboxCategory> categories = Categories.ToDictionary(
        category => category.Id, StringComparer.Ordinal);
        // Entries with two strings before the category bind to the constructor that takes a
        // separate interactive command. Entries with only one string bind to the shorter
        // constructor, because a string cannot stand in the category position. Any strings after
        // the notes argument become extra aliases through params, as in the FsCadXrefManage entry.
        return Array.AsReadOnly<ToolboxTool>([
            new("FsCadTextSequence", "FsCadTextSequenceWpf", "文字批量编号", categories["text"], "设置编号规则并预览整批文字",
                "序号 编码", "src/Modules/Text/Sequence/README.md",
                "工具箱打开参数及预览窗口。命令行可执行 FsCadTextSequence。"),
            new("FsCadTextAlign", "普通文字对齐", categories["text"], "按参考文字阅读方向对齐", "文字 排齐",
                "src/Modules/Text/Alignment/README.md", StandardNotes),
            new("FsCadTextEdit", "批量文字编辑", categories["text"], "逐行改文、替换、前后缀与大小写", "改字 替换 大小写",
                "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadTextCopy", "复制文字内容", categories["text"], "把来源内容复制到授权目标", "复制 内容",
                "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadTextExchange", "交换文字内容", categories["text"], "交换两个对象的文字与支持的局部格式", "互换 交换",
                "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadTextFormat", "文字格式处理", categories["text"], "逐字段授权样式、字高、角度和字宽等",
                "字高 字宽 样式 清格式", "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadTextExtract", "提取文字", categories["text"], "复制文字到剪贴板或导出 TXT", "导出 剪贴板 TXT",
                "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadTextJoin", "合并文字", categories["text"], "保留主对象，按授权顺序合并内容", "文字 合并",
                "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadTextBreak", "打断文字", categories["text"], "在安全字符边界拆分单行文字", "拆字 分开",
                "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadTextConvert", "单行 / 多行转换", categories["text"], "普通 DBText 与 MText 的受控转换",
                "DBText MText 单行 多行", "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadTextMask", "文字遮罩", categories["text"], "在文字下方创建静态 WIPEOUT", "背景 遮挡 WIPEOUT",
                "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadTextJustify", "改变文字对齐点", categories["text"], "改变对齐方式并补偿文字位置", "基点 对齐点 Justify",
                "src/Modules/Text/Editing/README.md", StandardNotes),
            new("FsCadFontManager", "字体管理", categories["text"], "打开字体检查、本机替换及预设窗口", "字体 管理 预设",
                "src/Modules/Text/Fonts/README.md", StandardNotes),
            new("FsCadFontAudit", "字体检查", categories["text"], "检查图纸文字样式的字体问题", "字体 缺失",
                "src/Modules/Text/Fonts/README.md", StandardNotes),
            new("FsCadFontReplace", "字体替换", categories["text"], "按预检与确认替换图纸字体", "字体 替换",
                "src/Modules/Text/Fonts/README.md", StandardNotes),

            new("FsCadDimTextAvoid", "标注文字避让", categories["dimensions"], "调整标注文字位置，减少重叠", "重叠 避让",
                "src/Modules/Dimensions/TextAvoidance/README.md", StandardNotes),
            new("FsCadDimTextAudit", "FsCadDimTextAuditUi", "标注覆盖检查", categories["dimensions"], "检查标注文字覆盖",
                "覆盖 检查", "src/Modules/Dimensions/TextOverride/README.md", StandardNotes),
            new("FsCadDimTextReset", "FsCadDimTextResetUi", "标注覆盖复位", categories["dimensions"], "显式确认后清除选定的覆盖文字",
                "清除 复位", "src/Modules/Dimensions/TextOverride/README.md", StandardNotes),
            new("FsCadDimChainMerge", "尺寸链合并", categories["dimensions"], "以显式基准合并共线尺寸链", "尺寸 链 合并",
                "src/Modules/Dimensions/Chain/README.md", StandardNotes),
            new("FsCadDimCreate", "FsCadDimCreateUi", "连续标注", categories["dimensions"], "进入连续标注创建流程", "连续 尺寸",
                "src/Modules/Dimensions/Creation/README.md", StandardNotes),
            new("FsCadDimCurve", "FsCadDimCurveUi", "单对象标注", categories["dimensions"], "创建曲线及子段的标注", "曲线 子段",
                "src/Modules/Dimensions/Creation/README.md", StandardNotes),
            new("FsCadDimObjects", "FsCadDimObjectsUi", "对象投影标注", categories["dimensions"], "按对象的四侧投影创建标注", "投影 四侧",
                "src/Modules/Dimensions/Creation/README.md", StandardNotes),
            new("FsCadDimCrossing", "FsCadDimCrossingUi", "有限交线标注", categories["dimensions"], "根据有限交线与对象的交点创建标注", "交线 交点",
                "src/Modules/Dimensions/Creation/README.md", StandardNotes),
            new("FsCadDimRange", "FsCadDimRangeUi", "范围标注", categories["dimensions"], "通过 Point 或 Boundary 指定标注范围", "范围 点取 边界",
                "src/Modules/Dimensions/Creation/README.md", StandardNotes),

            new("FsCadPolylineClean", "清理冗余顶点", categories["curves"], "在原清理契约内清理多段线顶点",
                "清理 重复 冗余", "src/Modules/Curves/PolylineCleanup/README.md", StandardNotes),
            new("FsCadPolylineAudit", "多段线检查", categories["curves"], "只读检查多段线几何问题", "自交 检查 审计",
                "src/Modules/Curves/PolylineCleanup/README.md", StandardNotes),
            new("FsCadPolylineClose", "受控闭合", categories["curves"], "预检后只修改多段线闭合标志", "闭合 封闭",
                "src/Modules/Curves/PolylineCleanup/README.md", StandardNotes),
            new("FsCadPolylineOpen", "显式打开", categories["curves"], "显式解除多段线 Closed 标志", "打开 开放",
                "src/Modules/Curves/PolylineCleanup/README.md", StandardNotes),
            new("FsCadPolylineSimplify", "多段线精简", categories["curves"], "在偏差预算内精简圆弧与宽度表达",
                "精简 圆弧 宽度", "src/Modules/Curves/PolylineCleanup/README.md", StandardNotes),
            new("FsCadPolylineSnap", "端点吸附", categories["curves"], "指定首尾端点、目标点和最大位移",
                "吸附 端点 对接", "src/Modules/Curves/PolylineConnectivity/README.md", StandardNotes),
            new("FsCadPolylineMergeVertices", "相邻顶点合并", categories["curves"], "指定保留点、删除点与偏差预算",
                "顶点 合并 删点", "src/Modules/Curves/PolylineConnectivity/README.md", StandardNotes),
            new("FsCadCurveJoin", "有序曲线拼接", categories["curves"], "明确来源顺序、方向和桥接上限",
                "连接 拼接 桥接", "src/Modules/Curves/PolylineConnectivity/README.md", StandardNotes),
            new("FsCadSplineToPolyline", "样条转多段线", categories["curves"], "按宿主精度参数转换平面样条",
                "Spline 样条 转换", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadCurveToPolyline", "曲线离散转换", categories["curves"], "按显式弦高生成多段线",
                "弦高 离散 转换", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadPolylineUnfold", "多段线展开", categories["curves"], "按真实弧长展开到新起点及方向",
                "拉直 展开", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadCurveOffset", "FsCadCurveOffsetUi", "多级曲线偏移", categories["curves"], "指定一个或多个有符号偏移距离",
                "等距 偏移 多级", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadCurveResetPlane", "曲线平面归零", categories["curves"], "按支持范围把曲线平移至世界 XY 平面",
                "高程 归零 Z", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadCurveProject", "投影到世界 XY", categories["curves"], "明确执行正交投影，几何长度或面积可能改变",
                "投影 压平", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadCurvePlace", "沿路径布置", categories["curves"], "沿路径布置选定对象",
                "里程 布置 路径", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadCurvePerpendicular", "路径垂线", categories["curves"], "进入曲线路径的垂线创建流程",
                "垂直 法线", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadCurveCopyAlongPath", "沿路径复制", categories["curves"], "整组复制并按路径里程与切向布置",
                "路径 复制 切向", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadCurveBreak", "连续曲线打断", categories["curves"], "按明确范围生成曲线打断结果",
                "分段 打断", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadObjectOutline", "对象外轮廓", categories["curves"], "提取普通对象或静态块的轮廓、洞岛及遮罩",
                "轮廓 外框 洞 岛", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadObjectResetPlane", "平面实体归零", categories["curves"], "对支持的非曲线平面实体原位归零",
                "非曲线 高程 归零", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadVisibleOffset", "FsCadVisibleOffsetUi", "可视复合偏移", categories["curves"], "依据视点与采样生成复合偏移",
                "可见 复合 偏移", "src/Modules/Curves/Tools/README.md", StandardNotes),
            new("FsCadBlockBackground", "共享块定义背景", categories["curves"], "按块定义生成背景，确认受影响的引用数量", "块 背景 遮罩",
                "src/Modules/Curves/Tools/README.md",
                "修改共享块定义，影响全部相关参照。AC2019 存在排序读回限制，具体能否执行由原服务核验。"),

            new("FsCadBlockNormalize", "图块外观整理", categories["blocks"], "整理块内图层与颜色等授权外观", "颜色 图层 外观",
                "src/Modules/Blocks/AppearanceNormalization/README.md", StandardNotes),
            new("FsCadBlockBasePoint", "调整块基点", categories["blocks"], "调整定义基点并补偿插入引用", "基点 补偿",
                "src/Modules/Blocks/BasePoint/README.md", StandardNotes),
            new("FsCadBlockImport", "FsCadBlockImportWpf", "受控导入图块", categories["blocks"], "搜索源块并确认同名块的并存与替换",
                "导入 同名 冲突", "src/Modules/Blocks/ImportCollision/README.md", StandardNotes),
            new("FsCadBlockLibrary", "本地图块资源中心", categories["blocks"], "浏览本地 DWG 图库、缩略图和资源位置，再确认受控插入",
                "图库 资源 目录 浏览 缩略图 预览 设计中心", "src/Modules/Blocks/Library/README.md",
                "本地资源端只读；预览可能过期。插入复用受控导入，每次命令至多插入一次；不修改或删除源文件。"),
            new("FsCadBlockLibrarySearch", "搜索本地图块", categories["blocks"], "先输入关键字，在全部已添加的本地图库中搜索，再显式选择资源",
                "图库 资源 搜索 目录 通配 关键字", "src/Modules/Blocks/Library/README.md",
                "启动后输入关键字，支持 * 和 ?；结果仍需明确选择与确认插入，不自动选中或写入图块。"),
            new("FsCadBlockRename", "FsCadBlockRenameUi", "重命名块定义", categories["blocks"], "在表格中预检并批量重命名块定义",
                "改名 重命名", "src/Modules/Blocks/DefinitionManagement/README.md", StandardNotes),
            new("FsCadBlockCopy", "独立复制块定义", categories["blocks"], "创建独立块定义副本", "定义 独立 复制",
                "src/Modules/Blocks/DefinitionManagement/README.md", StandardNotes),
            new("FsCadBlockCreate", "快速建块", categories["blocks"], "从当前对象受控创建普通块", "新建 建块",
                "src/Modules/Blocks/DefinitionManagement/README.md", StandardNotes),

            new("FsCadLayerIsolate", "图层隔离", categories["layers"], "隔离目标图层并保留恢复会话", "隔离 图层",
                "src/Modules/Layers/Isolation/README.md", StandardNotes),
            new("FsCadLayerRestore", "恢复图层", categories["layers"], "恢复 Kit 图层隔离会话", "恢复 图层",
                "src/Modules/Layers/Isolation/README.md", StandardNotes),
            new("FsCadLayerMerge", "FsCadLayerMergeUi", "受控图层合并", categories["layers"], "预检后迁移实体并按授权处理来源层",
                "图层 合并 清理", "src/Modules/Layers/Merge/README.md",
                "工具箱打开窗口；原生命令 FsCadLayerMerge 保留脚本交互。"),

            new("FsCadHatchEdit", "FsCadHatchEditWpf", "批量编辑填充", categories["hatches"], "勾选编辑字段，查看整批预检结果后应用",
                "填充 检查 编辑 参数 原点 角度 比例 提取 排序 PAT", "src/Modules/Hatches/Tools/README.md",
                "未勾选字段保持原值。"),
            new("FsCadHatchBoundary", "填充边界处理", categories["hatches"], "检查与提取边界、开洞补洞、分离及导出图案（PAT）",
                "开洞 补洞 分离 提取 Fill Dig Separate PAT 导出 Export", "src/Modules/Hatches/Tools/README.md",
                "启动后选择操作。导出时选一个填充，再选 Pat；默认取消，不覆盖已有文件，导出的文件独立于 CAD Undo。Fill 仅支持 Normal 样式，不修复开放缺口。"),
            new("FsCadHatchCreate", "FsCadHatchCreateUi", "创建填充", categories["hatches"], "选择或点取创建；支持显式 PAT 文件",
                "PAT 文件 图案 自定义 创建", "src/Modules/Hatches/Tools/README.md",
                "工具箱集中设置图案与边界选项。命令行可执行 FsCadHatchCreate。"),

            new("FsCadSelectSimilar", "相似选择", categories["selection-statistics"], "从参考对象生成只读相似查询",
                "相似 匹配", "src/Modules/Selection/Query/README.md", StandardNotes),
            new("FsCadSelectFilter", "条件选择", categories["selection-statistics"], "用简单或高级条件查询并应用结果",
                "过滤 图层 颜色 类型 筛选", "src/Modules/Selection/Query/README.md", StandardNotes),
            new("FsCadMeasure", "长度统计", categories["selection-statistics"], "打开曲线长度统计和文字标记窗口",
                "长度 测量 统计", "src/Modules/Statistics/Quantities/README.md", StandardNotes),
            new("FsCadAreaLabel", "面积与周长", categories["selection-statistics"], "点取、手绘或选择闭合对象，汇总并标记",
                "面积 周长 洞 岛 标记", "src/Modules/Statistics/Quantities/README.md", StandardNotes),
            new("FsCadBlockCount", "图块数量", categories["selection-statistics"], "按有效定义名、属性或动态参数统计",
                "数量 动态 统计", "src/Modules/Statistics/Quantities/README.md", StandardNotes),

            new("FsCadObjectAlign", "通用对象对齐", categories["arrangement"], "按近边、远边或包围框中心对齐到基线",
                "近边 远边 中心 对齐", "src/Modules/Objects/Arrangement/README.md",
                "Near / Far / Center 对齐到两点基线。倾斜 UCS 下保持工作平面深度，WCS Z 可以变化。"),
            new("FsCadObjectArray", "线性阵列", categories["arrangement"], "整个选集按完整位移向量新增指定份数",
                "阵列 等距 复制", "src/Modules/Objects/Arrangement/README.md", StandardNotes),
            new("FsCadObjectDivideCopy", "等分复制", categories["arrangement"], "起终点间等分，总份数包含原组",
                "等分 定数 复制", "src/Modules/Objects/Arrangement/README.md", StandardNotes),

            new("FsCadXrefManage", "外参管理与重定位", categories["dependencies"], "查看影响范围，整理路径与原生外参操作",
                "外参 重定位 路径 重载 卸载 拆离 FsCadXrefRepath", "src/Modules/ExternalReferences/Management/README.md",
                StandardNotes, "FsCadXrefRepath"),
            new("FsCadDependencyAudit", "FsCadDependencyAuditWpf", "外部依赖检查", categories["dependencies"], "筛选当前图纸的 DWG 与图像依赖，查看路径及引用",
                "依赖 缺失 路径 图像", "src/Modules/Delivery/Dependencies/README.md", StandardNotes),

            new("FsCadViewportCreate", "生成布局视口", categories["viewports"], "按参数与边界生成布局视口",
                "布局 生成 视口", "src/Modules/Layouts/Viewports/README.md", StandardNotes),
            new("FsCadViewportAlign", "视口比例与对齐", categories["viewports"], "进入视口比例及点对齐流程",
                "比例 对齐 视口", "src/Modules/Layouts/Viewports/README.md", StandardNotes),
            new("FsCadViewportLocate", "模型定位与返回", categories["viewports"], "在视口和模型定位之间受控切换",
                "定位 返回 模型 视口", "src/Modules/Layouts/Viewports/README.md", StandardNotes),

            new("FsCadNote", "批注管理", categories["review"], "打开当前图纸的批注窗口", "批注 审阅 管理",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteCreate", "创建批注", categories["review"], "根据面板草稿动态放置批注", "批注 创建 引线",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteEdit", "编辑批注", categories["review"], "编辑选定的 Kit 批注", "批注 修改 编辑",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteRedraw", "重绘批注范围", categories["review"], "重新绘制选定批注的范围", "批注 重绘 范围",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteMoveText", "移动批注文字", categories["review"], "调整批注文字与引线位置", "批注 引线 移动",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteLocate", "定位当前批注", categories["review"], "在图纸中定位当前批注", "批注 定位",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteNext", "下一条批注", categories["review"], "循环定位下一条批注", "批注 下一条",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNotePrev", "上一条批注", categories["review"], "循环定位上一条批注", "批注 上一条",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteImage", "图片批注", categories["review"], "新增或编辑图片批注", "批注 图片 截图",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteInk", "手写批注", categories["review"], "新增或编辑手写笔迹", "批注 手写 笔迹",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteExport", "导出批注报告", categories["review"], "导出当前图纸批注报告", "批注 导出 XLSX Excel 报告",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteDictionary", "批注分类词库", categories["review"], "打开批注模块的分类词库", "批注 分类 词库",
                "src/Modules/Review/Annotations/README.md", StandardNotes),
            new("FsCadNoteHighlight", "批注背景灰显", categories["review"], "切换当前图纸的背景灰显", "批注 灰显 高亮",
                "src/Modules/Review/Annotations/README.md", StandardNotes)
        ]);
    }

    /// <summary>
    /// Categories must stay declared above Tools. Static property initializers run in text order,
    /// and CreateTools reads Categories. If the order were swapped, CreateTools would see null and
    /// the type initializer would throw. The ids here are the keys used by the indexer in
    /// CreateTools. Title and ShortTitle hold a longer and a shorter label for the same category.
    /// </summary>
    public static ReadOnlyCollection<ToolboxCategory> Categories { get; } = Array.AsReadOnly<ToolboxCategory>([
        new("text", "文字与字体", "文字"),
        new("dimensions", "标注", "标注"),
        new("curves", "曲线与多段线", "曲线"),
        new("blocks", "图块", "图块"),
        new("layers", "图层", "图层"),
        new("hatches", "填充", "填充"),
        new("selection-statistics", "选择与统计", "统计"),
        new("arrangement", "对象排列", "排列"),
        new("dependencies", "外参与依赖", "外参"),
        new("viewports", "布局与视口", "视口"),
        new("review", "批注与审阅", "审阅")
    ]);

    /// <summary>
    /// Built once during type initialization. Every later Find call searches this same collection.
    /// </summary>
    public static ReadOnlyCollection<ToolboxTool> Tools { get; } = CreateTools();
}

/// <summary>
/// A record, so two categories with equal Id, Title and ShortTitle compare equal by value. The
/// catalog itself only passes around the instances created in Categories.
/// </summary>
public sealed record ToolboxCategory(string Id, string Title, string ShortTitle);

/// <summary>
/// Immutable after construction: every property is get-only and is set once in the constructor. The
/// constructors are internal, so entries can only be created inside this assembly, as CreateTools
/// does.
/// </summary>
public sealed class ToolboxTool
{
    /// <summary>
    /// Overload for tools without a separate interactive command. It forwards command as both the
    /// command and the interactive command, so the main constructor adds no extra alias and
    /// InteractiveCommandName equals CommandName.
    /// </summary>
    internal ToolboxTool(
    string command,
    string title,
    ToolboxCategory category,
    string description,
    string keywords,
    string helpPath,
    string notes,
    params string[] aliases)
    : this(command, command, title, category, description, keywords, helpPath, notes, aliases)
    {
    }

    /// <summary>
    /// Main constructor; interactiveCommand is stored unchanged as InteractiveCommandName. For
    /// example, FsCadDimTextAudit is paired with FsCadDimTextAuditUi and FsCadBlockImport with
    /// FsCadBlockImportWpf. Everything else is stored as given, with no null or empty checks.
    /// </summary>
    internal ToolboxTool(
        string command,
        string interactiveCommand,
        string title,
        ToolboxCategory category,
        string description,
        string keywords,
        string helpPath,
        string notes,
        params string[] aliases)
    {
        CommandName = command;
        InteractiveCommandName = interactiveCommand;
        Title = title;
        Category = category;
        Description = description;
        Keywords = keywords;
        HelpPath = helpPath;
        Notes = notes;
        // Copies the params array with ToArray, so later changes to the caller's array cannot
        // reach Aliases. It appends interactiveCommand only when that differs from command, using
        // an ordinal == comparison. Example: FsCadDimCurve with FsCadDimCurveUi and no extra
        // aliases gets Aliases ["FsCadDimCurveUi"]. FsCadXrefManage passes "FsCadXrefRepath"
        // through params and has no separate interactive command, so it gets ["FsCadXrefRepath"].
        // No deduplication is done, so an alias equal to interactiveCommand would appear twice.
        Aliases = Array.AsReadOnly(
            command == interactiveCommand ? aliases.ToArray() : aliases.Concat([interactiveCommand]).ToArray());
    }

    /// <summary>
    /// Id and CommandName are the same string, so Find's Id match is really a match on the command
    /// name. IconKey reuses the same value as well.
    /// </summary>
    public string Id => CommandName;
    public string IconKey => Id;
    public string CommandName { get; }
    public string InteractiveCommandName { get; }
    public string Title { get; }
    public ToolboxCategory Category { get; }
    public string Description { get; }
    public string Keywords { get; }
    public string HelpPath { get; }
    public string Notes { get; }
    public ReadOnlyCollection<string> Aliases { get; }

    /// <summary>
    /// Returns a non-empty reason only when platform is exactly "ZW_2022" (ordinal, case-sensitive)
    /// and the tool is FsCadDimChainMerge. Every other platform or tool gets string.Empty. A null
    /// platform fails the first comparison and also gets string.Empty.
    /// </summary>
    public string UnavailableReason(string platform) =>
        platform == "ZW_2022" && CommandName == "FsCadDimChainMerge"
            ? "当前环境暂不支持尺寸链合并；可以查看说明。"
            : string.Empty;
}
