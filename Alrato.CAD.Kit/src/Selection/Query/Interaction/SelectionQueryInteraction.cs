/*
 * Runs one interactive quick-selection session on a document. It captures the preselected objects
 * and the current space, then keeps showing a modal query window and acting on the chosen action
 * until the user cancels, a result is applied, or an error ends the run. Pick actions leave the
 * window, prompt on the command line and then reopen it. Query builds a preview and a report, and
 * Replace or Append hands the last preview to SelectionResultApplier. The document and space must
 * stay the same throughout, and the original selection is put back unless an apply has succeeded.
 */
using System; using System.Collections.Generic; using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Selection.Query.Calculation; using Alrato.CAD.Kit.Selection.Query.Models; using Alrato.CAD.Kit.Selection.Query.Services; using Alrato.CAD.Kit.Selection.Query.ViewModels; using Alrato.CAD.Kit.Selection.Query.Views;
namespace Alrato.CAD.Kit.Selection.Query.Interaction;
internal static class SelectionQueryInteraction {
    /// <summary>
    /// When similar is true, the query matches objects against reference objects; otherwise it
    /// evaluates an expression built from the view model's simple fields.
    /// </summary>
    internal static void Run(Autodesk.AutoCAD.ApplicationServices.Document document,bool similar){
        // The preselection also serves as the reference set, and originalSpace is the anchor that
        // every Guard and Restore call compares against.
        var original=SelectionResultApplier.ReadImplied(document.Editor);var originalSpace=document.Database.CurrentSpaceId;var references=original;var candidates=Array.Empty<ObjectId>();
        var vm=new SelectionQueryViewModel(similar,original.Length!=0);SelectionQueryPreview? preview=null;ObjectId[] applicable=Array.Empty<ObjectId>();var viewport=ObjectId.Null;
        // Everything after this point sits in one try block whose finally restores the original
        // selection unless an apply succeeded. In similar mode with no preselection, an empty
        // reference pick ends the run before any window appears.
        var applied=false;bool simpleChoicesLoaded=false;try{if(similar&&references.Length==0){references=Pick(document.Editor,"\n选择当前空间的参考对象（回车/Esc 取消）：");Guard(document,originalSpace);if(references.Length==0)return;}
            while(true){
                // Guard is outside the inner try, so a switched document or space ends the whole
                // run through the outer catch instead of only reporting in the window.
                Guard(document,originalSpace);
                vm.SetContext(original.Length,references.Length,candidates.Length);
                // Property choices are read once per run and only in expression mode; the flag is
                // set only after a successful read.
                if(!similar&&!simpleChoicesLoaded){
                    // User cancellation and an AutoCAD UserBreak are rethrown to end the run; any
                    // other read failure only leaves the fields without choices and shows a
                    // notice.
                    try{var choices=SelectionPropertyCatalogReader.Read(document.Database);
                        foreach(var field in vm.SimpleFields)if(choices.TryGetValue(field.Field,out var values))field.SetChoices(values);
                        simpleChoicesLoaded=true;
                    }catch(OperationCanceledException){throw;}catch(Autodesk.AutoCAD.Runtime.Exception acadException)when(acadException.ErrorStatus.ToString().EndsWith("UserBreak",StringComparison.OrdinalIgnoreCase)){throw;
                    }catch(Exception choicesException){System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][SelectionQuery][Choices] {choicesException}");vm.Inform("属性列表读取失败，仍可手动输入或拾取："+choicesException.Message);}
                }
                // A new window is built each iteration around the same view model, so the draft
                // survives picks and queries.
                var window=new SelectionQueryWindow(vm);ShowModal(window);Guard(document,originalSpace);
                if(window.Action==SelectionWindowAction.Cancel)return;
                if(window.Action==SelectionWindowAction.PickReferences||window.Action==SelectionWindowAction.PickCandidates||window.Action==SelectionWindowAction.PickProperty){
                    // Esc or Enter at the prompt makes Pick return an empty array, which leaves
                    // the draft unchanged.
                    var picked=Pick(document.Editor,window.Action==SelectionWindowAction.PickProperty?$"\n拾取对象，追加{SelectionFieldNames.Label(window.RequestedField!.Value)}（回车/Esc 保留草稿）：":window.Action==SelectionWindowAction.PickReferences?"\n重新选择参考（回车/Esc 返回草稿）：":"\n选择候选范围（回车/Esc 返回草稿）：");Guard(document,originalSpace);
                    if(picked.Length!=0){
                        if(window.Action==SelectionWindowAction.PickProperty){
                            // The property query runs only over the picked objects and checks only
                            // the requested field. Its values are appended to that field, and a
                            // status other than Completed becomes an exception, so the draft is
                            // kept and the error is shown.
                            try{var requested=window.RequestedField!.Value;var extracted=new SelectionQueryService().QuerySimilar(document.Database,picked,SelectionFieldNames.Flag(requested),SelectionQueryScope.ForObjects(picked),ReadOptions(vm));
                             if(extracted.Status!=SelectionQueryStatus.Completed)throw new InvalidOperationException(extracted.Message);var count=vm.ImportProperty(requested,extracted.Rows.Select(x=>x.Snapshot).ToArray());vm.Inform($"已追加{SelectionFieldNames.Label(requested)} {count} 个值；其他条件和启用开关保持。");}catch(Exception exception){System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][SelectionQuery][PickProperty] {exception}");vm.Error("提取未完成，保留原草稿："+exception.Message);}
                        }else if(window.Action==SelectionWindowAction.PickReferences){
                            // In similar mode the picks become the references and the old report
                            // is invalidated. In expression mode their default fields are first
                            // imported into the simple conditions, and references change only if
                            // that extraction completes.
                            if(similar){references=picked;vm.Invalidate();}
                            else try{var extracted=new SelectionQueryService().QuerySimilar(document.Database,picked,SelectionMatchFields.Default,SelectionQueryScope.ForObjects(picked),ReadOptions(vm));if(extracted.Status!=SelectionQueryStatus.Completed)throw new InvalidOperationException(extracted.Message);vm.ImportSimple(extracted.Rows.Select(x=>x.Snapshot).ToArray());references=picked;}catch(Exception exception){System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][SelectionQuery][Extract] {exception}");vm.Error("提取未完成，保留原草稿："+exception.Message);}
                        }else{candidates=picked;vm.ScopeIndex=2;vm.Invalidate();}
                    }
                    // The command-line prompt may have replaced the implied selection, so the
                    // original is restored before the window reopens.
                    document.Editor.WriteMessage("\n{0}",SelectionResultApplier.Restore(document,original,originalSpace));continue;
                }
                try{
                    if(window.Action==SelectionWindowAction.Query){
                        // Index 2 uses the candidate picks and is set automatically after picking
                        // candidates; an index outside 0–3 throws and is reported in the window.
                        var options=ReadOptions(vm);var scope=vm.ScopeIndex switch{0=>SelectionQueryScope.ForSpace(document.Database.CurrentSpaceId),1=>SelectionQueryScope.ForObjects(original),2=>SelectionQueryScope.ForObjects(candidates),3=>SelectionQueryScope.AllLayouts(),_=>throw new InvalidOperationException("未知候选范围。")};
                        // The viewport is recorded with the preview because Applicable and Apply
                        // reject a different active viewport.
                        var service=new SelectionQueryService();viewport=document.Editor.CurrentViewportObjectId;
                        preview=similar?service.QuerySimilar(document.Database,references,vm.Fields,scope,options):service.Query(document.Database,scope,vm.BuildExpression(),options);
                        // Only a completed preview yields applicable ids; other statuses still
                        // produce report rows.
                        applicable=preview.Status==SelectionQueryStatus.Completed?SelectionResultApplier.Applicable(document,preview,viewport):Array.Empty<ObjectId>();
                        var applicableLookup=applicable.ToLookup(x=>x);
                        // A matched row that is not applicable, for example one in another space
                        // or on a layer frozen in this viewport, is labelled report-only.
                        var rows=preview.Rows.Select(row=>new SelectionResultRow(row.Key,row.SpaceName,Label(row.Status)+(row.Status==SelectionObjectStatus.Matched&&!applicableLookup.Contains(row.ObjectId)?"（仅报告）":""),row.Detail){
                            TypeName=Display(row,SelectionField.EntityType),LayerName=Display(row,SelectionField.Layer),ColorName=Display(row,SelectionField.Color),Matched=row.Status==SelectionObjectStatus.Matched,Applicable=applicableLookup.Contains(row.ObjectId),
                            Diagnostic=row.Status==SelectionObjectStatus.Unknown||row.Status==SelectionObjectStatus.Unsupported||row.Status==SelectionObjectStatus.ReadFailed}).ToArray();
                        var expression=preview.Expression==null?"":SelectionQueryEvaluator.Describe(preview.Expression);vm.SetReport(rows,expression,preview.Message,applicable.Length);
                        // The second total is the planned result count minus the distinct original
                        // ids; for example, a result of 5 with 3 distinct originals reports 2.
                        var result=SelectionSetPlanner.Build(original,applicable,true);vm.SetSelectionTotals(result.Count,result.Count-original.Distinct().Count());if(preview.Status!=SelectionQueryStatus.Completed)vm.Error(preview.Message);
                        continue;
                    }
                    // Replace or Append without a preview, or while the view model disallows
                    // applying, just reopens the window.
                    if(preview==null||!vm.CanApply)continue;
                    // applied becomes true only if Apply returns without throwing, which makes the
                    // finally block skip its restore.
                    SelectionResultApplier.Apply(document,preview,original,window.Action==SelectionWindowAction.Append,applicable,viewport);applied=true;
                    document.Editor.WriteMessage("\n已{0}选集，当前空间命中 {1}；未修改图纸。",window.Action==SelectionWindowAction.Append?"追加":"替换",applicable.Length);return;
                }catch(Exception exception){System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][SelectionQuery][Interaction] {exception}");vm.Error(exception.Message);}
            }
        }catch(Exception exception){System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][SelectionQuery][Command] {exception}");if(Application.DocumentManager.MdiActiveDocument==document)document.Editor.WriteMessage("\n快速选择未应用：{0}",exception.Message);}
        finally{if(!applied){var message=SelectionResultApplier.Restore(document,original,originalSpace);if(Application.DocumentManager.MdiActiveDocument==document)document.Editor.WriteMessage("\n快速选择结束；{0}",message);else System.Diagnostics.Debug.WriteLine($"[Alrato.CAD.Kit][SelectionQuery][End] {message}");}}
    }
    /// <summary>
    /// Any status other than OK, including Esc and an empty Enter, yields an empty array, and
    /// duplicate ids are removed.
    /// </summary>
    private static ObjectId[] Pick(Editor editor,string prompt){var result=editor.GetSelection(new PromptSelectionOptions{MessageForAdding=prompt});if(result.Status!=PromptStatus.OK)return Array.Empty<ObjectId>();using var set=result.Value;return set.GetObjectIds().Distinct().ToArray();}
    private static string Label(SelectionObjectStatus status)=>status switch{SelectionObjectStatus.Matched=>"匹配",SelectionObjectStatus.NotMatched=>"不匹配",SelectionObjectStatus.Unknown=>"属性不适用/未知",SelectionObjectStatus.Unsupported=>"不支持",_=>"读取失败"};
    private static string Display(SelectionQueryRow row,SelectionField field)=>row.Snapshot.Values.TryGetValue(field,out var value)?SelectionSnapshotReader.Display(value):"—";
    /// <summary>
    /// Adds a callback that reports the host's UserBreak state, so a running query can be stopped
    /// from the keyboard.
    /// </summary>
    private static SelectionQueryOptions ReadOptions(SelectionQueryViewModel viewModel)=>viewModel.ReadOptions()with{CancellationRequested=()=>HostApplicationServices.Current.UserBreak()};
    private static void ShowModal(System.Windows.Window window){Application.ShowModalWindow(Application.MainWindow.Handle,window,false);}
    /// <summary>
    /// Throws when another document has become active or the current space differs from the one
    /// captured at the start.
    /// </summary>
    private static void Guard(Autodesk.AutoCAD.ApplicationServices.Document document,ObjectId original){if(Application.DocumentManager.MdiActiveDocument!=document||document.Database.CurrentSpaceId!=original)throw new InvalidOperationException("原文档或空间已改变，当前草稿不能继续应用。");}
}
