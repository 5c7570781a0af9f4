/*
 * Runs the AutoCAD commands that edit how 2D polyline vertices and open curves connect. Each
 * command prompts for its inputs, hands them to a service that builds a preview, prints the
 * preview's figures and then waits for an explicit Apply before the service writes to the drawing.
 * A cancel at any prompt returns with the drawing unchanged. Any exception is caught and reported
 * through Failed instead of leaving the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Curves.PolylineConnectivity.Services;
using Alrato.CAD.Kit.Curves.Tools.Commands;
using Exception = System.Exception;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Alrato.CAD.Kit.Curves.PolylineConnectivity.Commands;

/// <summary>独立、撤销式的二维线/弧连接编辑命令。</summary>
public static class PolylineConnectivityCommands
{
    /// <summary>命令：FsCadKit.FsCadPolylineSnap。</summary>
    [CommandMethod("FsCadKit", "FsCadPolylineSnap", CommandFlags.UsePickSet)]
    public static void Snap() => Edit(true);

    /// <summary>命令：FsCadKit.FsCadPolylineMergeVertices。</summary>
    [CommandMethod("FsCadKit", "FsCadPolylineMergeVertices", CommandFlags.UsePickSet)]
    public static void Merge() => Edit(false);

    /// <summary>
    /// Shared by Snap and Merge. It selects one polyline, gathers the inputs for the chosen mode,
    /// gets a preview from PolylineVertexEditService, reports it and calls Apply only after
    /// confirmation.
    /// </summary>
    private static void Edit(bool snap)
    {
        Document? document = Application.DocumentManager.MdiActiveDocument; if (document == null) return; Editor editor = document.Editor;
        try {
            // A null id means the entity prompt was cancelled.
            ObjectId polylineId=SelectPolyline(editor); if(polylineId.IsNull)return;
            PolylineVertexEditService service=new(); PolylineVertexEditPreview preview;
            if(snap){
                string? endpoint=CurveContourCommand.Choice(editor,"\n指定吸附端点","Start","End","End"); if(endpoint==null)return;
                PromptPointResult target=editor.GetPoint("\n拾取目标点（须与来源共面）"); if(target.Status!=PromptStatus.OK)return;
                double? budget=Budget(editor,"\n最大端点及完整线/弧位移（图纸单位，0为完全重合）"); if(budget==null)return;
                // GetPoint returns UCS coordinates, so the point is moved into WCS before the
                // service compares it with the polyline's geometry.
                Point3d wcsTarget=target.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                preview=service.AnalyzeSnap(document.Database,polylineId,endpoint=="Start",wcsTarget,budget.Value);
                editor.WriteMessage("\n吸附目标 WCS {0}；授权上限 {1:G17}。",wcsTarget,budget.Value);
            }else{
                // The vertices are read in a short read-only transaction that is disposed without
                // a commit. The array keeps the original zero-based order, which the indices from
                // PickVertex and the later messages rely on.
                Point3d[] vertices; using(Transaction tr=document.Database.TransactionManager.StartTransaction()){Polyline polyline=(Polyline)tr.GetObject(polylineId,OpenMode.ForRead);vertices=Enumerable.Range(0,polyline.NumberOfVertices).Select(polyline.GetPoint3dAt).ToArray();}
                int? kept=PickVertex(editor,vertices,"\n拾取保留顶点附近（坐标保持）"); if(kept==null)return;
                int? removed=PickVertex(editor,vertices,"\n拾取相邻删除顶点附近"); if(removed==null)return;
                double? budget=Budget(editor,"\n完整边/弧合并最大偏差（图纸单位，0仅允许无偏差）"); if(budget==null)return;
                preview=service.AnalyzeMerge(document.Database,polylineId,kept.Value,removed.Value,budget.Value);
                // Both indices are within the array because PickVertex bounds typed input and
                // ranks only real vertices.
                editor.WriteMessage("\n原始零基索引：保留 {0} WCS {1}；删除 {2} WCS {3}；授权上限 {4:G17}。",kept.Value,vertices[kept.Value],removed.Value,vertices[removed.Value],budget.Value);
                editor.WriteMessage("\n结果顶点对应原始索引：{0}。",string.Join(", ",preview.Plan.OriginalIndices));
            }
            editor.WriteMessage("\n完整中心线偏差上界 {0:G17}；顶点 {1} → {2}。保持原对象身份、图层和附加数据，圆弧/宽度规则已核验。\n",preview.Plan.MaximumDeviation,preview.Plan.Input.Vertices.Count,preview.Plan.Result.Vertices.Count);
            // Choice returns null on Esc, and null does not equal "Apply", so Esc cancels here
            // too.
            if(CurveContourCommand.Choice(editor,"\n确认修改","Apply","Cancel","Cancel")!="Apply"){editor.WriteMessage("\n已取消；图纸未修改。\n");return;}
            service.Apply(document.Database,preview);
            editor.WriteMessage("\n已完成，可一次撤销。\n");
        }catch(Exception ex){Failed(editor,ex);}
    }

    /// <summary>
    /// Builds an ordered list of open curves, each with its own direction. The first curve picked
    /// is the primary source.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadCurveJoin", CommandFlags.Modal)]
    public static void Join()
    {
        Document? document=Application.DocumentManager.MdiActiveDocument; if(document==null)return; Editor editor=document.Editor;
        try{
            List<DirectedCurve> curves=[]; bool hasFit=false;
            // The loop stops at 1000 curves or when the user presses Enter.
            while(curves.Count<1000){
                PromptEntityResult selected=editor.GetEntity(new PromptEntityOptions($"\n按顺序选择第{curves.Count+1}条开放曲线（首条为主对象；回车结束）"){AllowNone=true});
                // Enter (None) ends the selection. Esc or any other non-OK status leaves the whole
                // command.
                if(selected.Status==PromptStatus.None)break; if(selected.Status!=PromptStatus.OK)return;
                if(curves.Any(i=>i.Id==selected.ObjectId))throw new ArgumentException("不能重复选择同一来源。");
                // This read-only transaction only checks the entity type. A spline or ellipse sets
                // hasFit, which later asks for a chord-height tolerance.
                using(Transaction tr=document.Database.TransactionManager.StartTransaction()) if(tr.GetObject(selected.ObjectId,OpenMode.ForRead) is not Curve curve)throw new NotSupportedException("需要普通开放曲线。"); else hasFit |= curve is Spline || curve is Ellipse;
                string? orientation=CurveContourCommand.Choice(editor,"\n此条曲线方向","Forward","Reverse","Forward"); if(orientation==null)return;
                curves.Add(new(selected.ObjectId,orientation=="Reverse"));
            }
            if(curves.Count<2){editor.WriteMessage("\n至少需要两条曲线；图纸未修改。\n");return;}
            double? tolerance=Budget(editor,"\n最大直线桥接长度（图纸单位，0只连接完全重合端点）");if(tolerance==null)return;
            string? result=CurveContourCommand.Choice(editor,"\n结果路径","Open","Closed","Open");if(result==null)return;
            // fit stays null unless a spline or ellipse was picked.
            double? fit=null; if(hasFit){fit=CurveContourCommand.Length(editor,"\n样条/椭圆离散最大弦高（图纸单位）");if(fit==null)return;}
            string? source=CurveContourCommand.Choice(editor,"\n来源处置（第一来源数据复制到结果；次要数据不合并）","Keep","Delete","Keep");if(source==null)return;
            // The preview from Analyze is disposable and is released when the method exits,
            // whether or not the user applies it. The current UCS Z axis goes in as the plane
            // normal.
            CurveJoinService service=new();
            using CurveJoinPreview preview=service.Analyze(document.Database,curves,tolerance.Value,result=="Closed",fit,source=="Delete",editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis);
            editor.WriteMessage("\n有序拼接 {0} 条，桥接 {1} 处，最大桥接 {2:G17}（上限 {3:G17}），结果{4}；来源{5}。\n",curves.Count,preview.Plan.ConnectorCount,preview.Plan.MaximumConnectorLength,tolerance.Value,result=="Closed"?"闭合":"开放",preview.DeleteSources?"删除":"保留");
            foreach(string message in preview.Notes)editor.WriteMessage("  {0}\n",message);
            if(CurveContourCommand.Choice(editor,"\n确认有序拼接","Apply","Cancel","Cancel")!="Apply"){editor.WriteMessage("\n已取消；图纸未修改。\n");return;}
            service.Apply(document.Database,preview); editor.WriteMessage("\n已创建一个多段线结果，可一次撤销。\n");
        }catch(Exception ex){Failed(editor,ex);}
    }

    /// <summary>
    /// A pick-first set is used when one exists and must hold exactly one object. Otherwise the
    /// user is prompted with a filter that accepts only the Polyline type itself, since exactMatch
    /// is true. A cancelled prompt returns ObjectId.Null.
    /// </summary>
    private static ObjectId SelectPolyline(Editor ed){PromptSelectionResult selection=ed.SelectImplied();using SelectionSet? set=selection.Value;if(selection.Status==PromptStatus.OK&&set!=null){ObjectId[]ids=set.GetObjectIds();if(ids.Length!=1)throw new ArgumentException("每次明确选择一条多段线。");return ids[0];}var options=new PromptEntityOptions("\n选择一条当前空间普通二维多段线");options.SetRejectMessage("\n仅支持二维多段线。");options.AddAllowedClass(typeof(Polyline),true);PromptEntityResult result=ed.GetEntity(options);return result.Status==PromptStatus.OK?result.ObjectId:ObjectId.Null;}
    /// <summary>
    /// The Index keyword switches to an integer prompt bounded to 0..Length-1. A picked point is
    /// moved from UCS to WCS, and the vertices are ranked by distance to it. The method throws if
    /// there are fewer than two vertices or if the two nearest distances are equal. For example,
    /// with vertices (0,0) and (10,0), a pick at (5,0) gives 5 and 5 and throws.
    /// </summary>
    private static int? PickVertex(Editor ed,Point3d[] vertices,string message){PromptPointOptions options=new(message+"，或输入Index指定零基索引");options.Keywords.Add("Index");PromptPointResult picked=ed.GetPoint(options);if(picked.Status==PromptStatus.Keyword){PromptIntegerResult integerResult=ed.GetInteger(new PromptIntegerOptions("\n原始顶点零基索引"){LowerLimit=0,UpperLimit=vertices.Length-1,AllowNegative=false});return integerResult.Status==PromptStatus.OK?integerResult.Value:null;}if(picked.Status!=PromptStatus.OK)return null;Point3d point=picked.Value.TransformBy(ed.CurrentUserCoordinateSystem);(int Index,double Distance)[]ranked=vertices.Select((p,i)=>(Index:i,Distance:p.DistanceTo(point))).OrderBy(p=>p.Distance).ToArray();if(ranked.Length<2||ranked[0].Distance==ranked[1].Distance)throw new ArgumentException("拾取点不能唯一定位原始顶点（包括重复顶点）；请通过服务显式指定原始索引。");ed.WriteMessage("\n已定位原始零基索引 {0}，WCS {1}。",ranked[0].Index,vertices[ranked[0].Index]);return ranked[0].Index;}
    /// <summary>
    /// Pressing Enter gives 0 through the default. Negative values are refused, and Esc or any
    /// other status returns null, which callers treat as a cancel.
    /// </summary>
    private static double? Budget(Editor ed,string message){PromptDoubleResult input=ed.GetDouble(new PromptDoubleOptions(message+" <0>"){AllowNone=true,AllowNegative=false,AllowZero=true,DefaultValue=0});return input.Status switch{PromptStatus.None=>0d,PromptStatus.OK=>input.Value,_=>(double?)null};}
    /// <summary>
    /// Writes the full exception to the debug output and shows only its message to the user.
    /// </summary>
    private static void Failed(Editor ed,Exception ex){System.Diagnostics.Debug.WriteLine("[FsCadPolylineConnectivity] Failed="+ex?.ToString());ed.WriteMessage("\n连接操作未完成，本次未提交或已回滚：{0}\n",ex.Message);}
}
