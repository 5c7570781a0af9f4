/*
 * Base for editor actions, allowing one active action at a time through a shared static lock and
 * DocumentManager.ActiveActionExcute. Starting an action aborts the active one, registers this one
 * and opens an action record. Cancel, rollback and end all finish through DeActive, which clears
 * the active slot only if it still points here, then closes the record.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime;

public abstract class LcAction
{
    /// <summary>
    /// 当前正在执行的操作，只允许依个
    /// </summary>
    static object lockObj=new();
    protected IDocumentEditor? docEditor;
    public IDocumentEditor? DocEditor { get => docEditor; }
    protected CommandCenter? commandCenter { get => docEditor!.CommandCenter; }
    protected ICommandControl? commandCtrl { get => docEditor.CommandCenter.Commander; }

    protected virtual DocumentRuntime? docRt { get => docEditor?.DocRt; }

    protected IDocumentRecord? docRecord { get => docRt?.Document?.DocRecord; }


    public LcAction(IDocumentEditor docEditor)
    {
         SetDocEditor(docEditor);
    }

    /// <summary>
    /// 设置操作对象
    /// </summary>
    /// <param name="docEditor"></param>
    public virtual LcAction SetDocEditor(IDocumentEditor docEditor)
    {
        this.docEditor=docEditor;
        return this;
    }

    /// <summary>
    /// 执行操作
    /// </summary>
    public virtual void StartExcute(string excuteName="")
    {
        lock(lockObj)
        {
            //如果已有操作，放弃当前操作
            if(DocumentManager.ActiveActionExcute!=null)
                DocumentManager.ActiveActionExcute.ExcuteAction.Abort();

            DocumentManager.ActiveActionExcute=new ActionExcute { ExcuteAction=this ,ExcuteName=excuteName};
            //记录开始
            docRecord.BeginActionRecord(excuteName);
        }
    }



    /// <summary>
    /// 回退操作记录
    /// </summary>
    public virtual void RollBack()
    {
        //操作撤销
        docRecord.RollBackRecordChange();
        EndExcute();
    }

    /// <summary>
    /// 放弃
    /// </summary>
    public virtual void Abort()
    {
        Cancel();
    }
    /// <summary>
    /// 取消  不抛出异常
    /// </summary>
    public virtual void Cancel()
    {
        // Acting only when this is the active action keeps a stale Cancel from clearing selections
        // that belong to another action.
        if(DocumentManager.ActiveActionExcute?.ExcuteAction==this)
        {
            DocumentManager.ActiveRt.Action.ClearSelects();
            DeActive();
        }
    }

    protected void DeActive()
    {
        lock(lockObj)
        {
            if(DocumentManager.ActiveActionExcute?.ExcuteAction==this)
                DocumentManager.ActiveActionExcute=null;
            docRecord?.EndActionRecord();
        }
    }
    /// <summary>
    /// 结束当前操作
    /// </summary>
    public virtual void EndExcute()
    {
        DeActive();
    }

}

/// <summary>
/// 执行操作
/// </summary>
public sealed class ActionExcute
{
    public LcAction ExcuteAction;
    public string ExcuteName;

    internal void Abort()
    {
        ExcuteAction.Abort();
    }
}
