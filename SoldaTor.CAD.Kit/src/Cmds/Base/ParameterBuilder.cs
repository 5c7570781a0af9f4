/*
 * Provides selection and picking helpers for command builders that work on a typed parameter
 * object. The single- and multi-entity prompts for division lines, rectangular openings and panels
 * narrow down to generic helpers. These either reuse the implied pre-selection or prompt with a
 * filter built from the entity class's DXF name. PromptSelectEntitiesByTypes does the same for
 * several types at once, then sorts the chosen ids into one list per type inside a read-only
 * transaction. Polyline edges are picked either through a highlight jig that shows the edges
 * chosen so far, or through plain point picks mapped to a segment index.
 */
using Alrato.Core.Parameters;
using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.Kit.Diagnostics;
using SoldaTor.CAD.Kit.JigItems;
using SoldaTor.CAD.Common.Utils;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace SoldaTor.CAD.Kit.Cmds.Base;

/// <summary>
/// Parameter has a protected setter, so derived builders may replace the instance as well as change
/// its contents.
/// </summary>
public abstract class ParameterBuilder<TParameter> : ParameterBuilder
    where TParameter : Parameter
{
    protected TParameter Parameter { get; set; }

    protected ParameterBuilder(Document document, TParameter parameter) : base(document)
    {
        Parameter = parameter;
    }

    /// <summary>
    /// 提示用户选择任意条分割线
    /// </summary>
    /// <param name="allowPreSelect">是否可以预选</param>
    /// <param name="msg">消息</param>
    /// <returns>Entity对象</returns>
    /// <exception cref="OperationCanceledException">操作取消</exception>
    protected IReadOnlyList<ObjectId> PromptSelectDivisionLines(bool allowPreSelect = false,
        string? msg = null)
    {
        // Delegates to PromptSelectAecEntities, which filters the prompt by the DXF class name of
        // AecDivisionLineMgd.
        return PromptSelectAecEntities<AecDivisionLineMgd>(allowPreSelect, msg);
    }

    /// <summary>
    /// 提示用户选择任意条矩形洞口
    /// </summary>
    /// <param name="allowPreSelect">是否可以预选</param>
    /// <param name="msg">消息</param>
    /// <returns>Entity对象</returns>
    /// <exception cref="OperationCanceledException">操作取消</exception>
    protected IReadOnlyList<ObjectId> PromptSelectRectOpenings(bool allowPreSelect = false,
        string? msg = null)
    {
        return PromptSelectAecEntities<AecRectOpeningMgd>(allowPreSelect, msg);
    }

    /// <summary>
    /// 提示用户选择一条节点线
    /// </summary>
    /// <param name="msg">消息</param>
    /// <param name="rejectMsg">排除消息</param>
    /// <param name="allowPreSelect">是否可以预选</param>
    /// <returns>Entity对象</returns>
    /// <exception cref="OperationCanceledException">操作取消</exception>
    protected ObjectId PromptSelectDivisionLine(string? msg = null, string? rejectMsg = null,
        bool allowPreSelect = false)
    {
        // A null msg falls back to the default prompt text, and rejectMsg is passed through
        // unchanged.
        return PromptSelectSingleAecEntity<AecDivisionLineMgd>(msg ?? "\n选择一条节点线", rejectMsg);
    }

    /// <summary>
    /// 提示用户选择任意块板
    /// </summary>
    /// <param name="allowPreSelect">是否可以预选</param>
    /// <param name="msg">消息</param>
    /// <returns>Entity对象</returns>
    /// <exception cref="OperationCanceledException">操作取消</exception>
    protected IReadOnlyList<ObjectId> PromptSelectPanels(bool allowPreSelect = false,
        string? msg = null)
    {
        return PromptSelectAecEntities<AecPanelMgd>(allowPreSelect, msg);
    }

    /// <summary>
    /// 提示用户选择一块板
    /// </summary>
    /// <param name="msg">消息</param>
    /// <param name="rejectMsg">排除消息</param>
    /// <param name="allowPreSelect">是否可以预选</param>
    /// <returns>Entity对象</returns>
    /// <exception cref="OperationCanceledException">操作取消</exception>
    protected ObjectId PromptSelectPanel(string? msg = null, string? rejectMsg = null,
        bool allowPreSelect = false)
    {
        return PromptSelectSingleAecEntity<AecPanelMgd>(msg ?? "\n选择一块板", rejectMsg);
    }

    /// <summary>提示选择预算选量实体</summary>
    /// <param name="panelList">板/挂板集合</param>
    /// <param name="zheWanList">折弯板集合</param>
    /// <param name="divisionLineList">节点线集合</param>
    /// <param name="allowPreSelect">是否允许预选</param>
    /// <exception cref="PromptException">操作取消</exception>
    protected void PromptSelectBudgetEntitys(
        out IReadOnlyList<ObjectId> panelList,
        out IReadOnlyList<ObjectId> zheWanList,
        out IReadOnlyList<ObjectId> divisionLineList,
        bool allowPreSelect = false)
    {
        // Panels and division lines are picked in one selection; the returned dictionary has a key
        // for both types, so the TryGetValue fallbacks only guard against a missing key.
        var dict = PromptSelectEntitiesByTypes([typeof(AecPanelMgd), typeof(AecDivisionLineMgd)], allowPreSelect);
        panelList = dict.TryGetValue(typeof(AecPanelMgd), out var p) ? p : [];
        // zheWanList is always set to an empty list here, whatever the selection contains.
        zheWanList = [];
        divisionLineList = dict.TryGetValue(typeof(AecDivisionLineMgd), out var d) ? d : [];
    }

    /// <summary>提示选择辅配件实体</summary>
    /// <param name="panelList">板集合</param>
    /// <param name="divisionLineList">节点线集合</param>
    /// <param name="allowPreSelect">是否允许预选</param>
    /// <exception cref="PromptException">操作取消</exception>
    protected void PromptAccessoryEntitys(
        out IReadOnlyList<ObjectId> panelList,
        out IReadOnlyList<ObjectId> divisionLineList,
        bool allowPreSelect = false)
    {
        // The same two-type selection as PromptSelectBudgetEntitys, split into a panel list and a
        // division line list.
        var dict = PromptSelectEntitiesByTypes([typeof(AecPanelMgd), typeof(AecDivisionLineMgd)], allowPreSelect);
        panelList = dict.TryGetValue(typeof(AecPanelMgd), out var p) ? p : [];
        divisionLineList = dict.TryGetValue(typeof(AecDivisionLineMgd), out var d) ? d : [];
    }

    /// <summary>
    /// 提示用户选择多边形的边
    /// </summary>
    /// <param name="polyline">轮廓多边形</param>
    /// <param name="msg">操作消息</param>
    /// <param name="highLight">是否高亮选中的边</param>
    /// <exception cref="PromptException">操作取消</exception>
    protected IReadOnlyList<int> PromptPolylineEdges(Polyline polyline,
        string msg, bool highLight = false)
    {
        // Indices are kept in pick order, and nothing checks for duplicates, so the same edge
        // index can appear more than once.
        var edges = new List<int>();
        if (highLight)
        {
            while (true)
            {
                try
                {
                    // The edges chosen so far are passed in as preview edges, so the jig shows
                    // them while the next edge is picked.
                    var edge = PromptPolylineEdge(polyline, msg, true, edges);
                    if (edge >= 0)
                    {
                        edges.Add(edge);
                    }
                    else
                    {
                        break;
                    }
                }
                catch (PromptException ex)
                {
                    // Cancel ends the loop and returns the edges already chosen; any other status,
                    // including the Error thrown for a pick off the polyline, is rethrown and the
                    // collected edges are lost.
                    if (ex.Status == PromptStatus.Cancel)
                    {
                        break;
                    }

                    throw;
                }
            }
        }
        else
        {
            Point3d? point;
            // The loop runs until PromptNullablePosition returns null, which is the normal way to
            // finish this mode.
            while ((point = PromptNullablePosition(msg)) is not null)
            {
                // The picked point is flattened to XY and mapped to a segment index of the
                // polyline; a negative index is treated as a pick off the polyline.
                var index = polyline.FindPointInLineIndex(point.Value.ToXY());
                if (index < 0)
                {
                    // A single pick off the polyline aborts the whole prompt with Error instead of
                    // being ignored.
                    throw new PromptException(PromptStatus.Error, "只能在给定的多边形上选择！");
                }

                edges.Add(index);
            }
        }

        return edges;
    }


    /// <summary>
    /// 提示用户选择多边形的边
    /// </summary>
    /// <param name="polyline">轮廓多边形</param>
    /// <param name="message">操作消息</param>
    /// <param name="hightLight">是否高亮选中的边</param>
    /// <param name="previewEdges"><code>hightLight</code>高亮时生效，已选择预览的边，用于显示</param>
    /// <returns>选中的边索引</returns>
    /// <exception cref="PromptException">操作取消</exception>
    protected int PromptPolylineEdge(Polyline polyline, string message, bool hightLight = false,
        IReadOnlyList<int>? previewEdges = null)
    {
        // Starts at -1, so a path that yields no valid index reaches the error below.
        var index = -1;
        if (hightLight)
        {
            previewEdges ??= [];
            // In highlight mode the index comes from the jig; a drag that does not end OK throws
            // inside PromptSelectEdgeJig before the check below.
            index = PromptSelectEdgeJig(polyline, previewEdges, message);
        }
        else
        {
            var point = PromptPosition(message, true);
            // Without highlight, one point is picked and mapped to the index of the polyline
            // segment it lies on.
            index = polyline.FindPointInLineIndex(point.ToXY());
        }

        if (index < 0)
        {
            // A negative index from either path becomes a PromptException with Error status, which
            // PromptPolylineEdges rethrows rather than treating as the end of the selection.
            throw new PromptException(PromptStatus.Error, "只能在轮廓线多边形上选择高檐口！");
        }

        return index;
    }

    /// <summary>
    /// 使用<see cref="Jig"/>指定折线边线
    /// </summary>
    /// <param name="polyline">目标多线段</param>
    /// <param name="indexArray">已选择的边索引</param>
    /// <param name="message">操作消息</param>
    /// <returns>选中的边索引</returns>
    /// <exception cref="PromptException">操作取消</exception>
    protected int PromptSelectEdgeJig(Polyline polyline, IReadOnlyList<int> indexArray, string message)
    {
        // The using disposes the jig after Drag returns, on both the OK path and the throwing
        // path.
        using var jig = new HighlightPolylineEdgesJig(polyline, indexArray, message);
        var rst = Document.Editor.Drag(jig);
        if (rst.Status == PromptStatus.OK)
        {
            return jig.Index;
        }

        // The drag status is carried into the exception, so a Cancel can still be told apart from
        // other failures by callers such as PromptPolylineEdges.
        throw new PromptException(rst.Status, "绘制终点时Jig发生错误！");
    }


    /// <summary>
    /// 获取类型的名称
    /// </summary>
    /// <param name="types"></param>
    /// <returns></returns>
    protected string GetNames(params Type[] types)
    {
        // Joins the DXF class names with commas; for example, two types give "NAME1,NAME2".
        return string.Join(",", types.Select(t => RXObject.GetClass(t).DxfName));
    }

    /// <summary>
    /// 提示选择一个指定的AEC对象
    /// </summary>
    /// <typeparam name="TEntity">指定的类型</typeparam>
    /// <param name="msg">消息内容</param>
    /// <param name="rejectMsg">拒绝提示内容</param>
    /// <param name="allowPreSelect">是否允许预选</param>
    /// <returns>选择的对象</returns>
    /// <exception cref="OperationCanceledException">取消</exception>
    private ObjectId PromptSelectSingleAecEntity<TEntity>(string msg, string? rejectMsg,
        bool allowPreSelect = false)
        where TEntity : Entity
    {
        // allowPreSelect is forwarded to the base builder's single-entity prompt.
        return PromptSelectSingleEntity<TEntity>(msg, rejectMsg, allowPreSelect);
    }

    private IReadOnlyList<ObjectId> PromptSelectAecEntities<TEntity>(bool allowPreSelect,
        string? msg = null) where TEntity : Entity
    {
        // The implied selection is used only if it holds at least one object; a null or empty
        // result falls back to a fresh prompt.
        if (allowPreSelect)
        {
            var objectIds = GetPreSelectObjects<TEntity>();
            if (objectIds is { Count: > 0 })
            {
                return objectIds;
            }
        }

        // The filter uses DxfCode.Start (group code 0) with the runtime class's DXF name, so only
        // entities of that DXF class can be picked.
        return PromptSelection(
            new SelectionFilter([
                new TypedValue((int)DxfCode.Start, RXObject.GetClass(typeof(TEntity)).DxfName)
            ]), msg);
    }

    /// <summary>提示用户按类型集合选择实体</summary>
    protected IReadOnlyDictionary<Type, List<ObjectId>> PromptSelectEntitiesByTypes(
        Type[] types,
        bool allowPreSelect = false,
        string? msg = null)
    {
        // Types that are not Entity subclasses are dropped without notice and get no entry in the
        // result.
        var entityTypes = types.Where(t => typeof(Entity).IsAssignableFrom(t)).ToArray();
        // Every remaining type gets a list up front, so the result has a key for each entity type
        // even when nothing of that type is picked.
        var result = entityTypes.ToDictionary(t => t, _ => new List<ObjectId>());

        // Pre-selected ids are taken as they are, with no type filter; ids of unrelated types are
        // dropped later by the classification loop.
        IReadOnlyList<ObjectId> ids = allowPreSelect ? Document.Editor.SelectImplied()?.Value?.GetObjectIds()?.ToList() ?? [] : [];
        if (ids.Count < 1)
        {
            // Builds an OR group of DxfCode.Start conditions, one for each type with a non-empty
            // DXF name, between the "<or" and "or>" operator markers.
            var filterValues = new List<TypedValue> { new((int)DxfCode.Operator, "<or") };
            foreach (var t in entityTypes)
            {
                var dxfName = RXObject.GetClass(t)?.DxfName;
                if (!string.IsNullOrEmpty(dxfName))
                {
                    filterValues.Add(new TypedValue((int)DxfCode.Start, dxfName));
                }
            }

            filterValues.Add(new TypedValue((int)DxfCode.Operator, "or>"));
            ids = PromptSelection(new SelectionFilter([.. filterValues]), msg);
        }

        // The transaction is opened only to read the objects; it is never committed and is
        // disposed when the method returns.
        using var tr = Document.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            // Ids that do not open to an object are skipped.
            if (id.GetObject(OpenMode.ForRead) is not { } obj)
            {
                continue;
            }

            var objType = obj.GetType();
            // Each id goes to the first listed type its runtime type is assignable to, so when one
            // listed type derives from another, the order of the types array decides which list
            // gets the id.
            var type = entityTypes.FirstOrDefault(t => t.IsAssignableFrom(objType));
            if (type != null)
            {
                result[type].Add(id);
            }
        }

        return result;
    }
}
