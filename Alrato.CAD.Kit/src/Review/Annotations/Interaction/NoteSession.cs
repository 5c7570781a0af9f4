/*
 * Sends queued note work through AutoCAD's command line so it runs in a command context. Post puts
 * an action in a CadWorkQueue, which hands back a ticket. It then sends "FsCadNoteRun <ticket>" at
 * once, or from the Idle handler once no other command is running. The run command calls
 * Execute(ticket), which runs the action under the document lock. Document and command events
 * decide what happens to pending work: a cancelled or failed run command, or a switch to another
 * drawing, fails it. Closing the drawing disposes the session.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Alrato.CAD.Kit.Runtime.Interaction;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.CAD.Kit.Review.Annotations.Interaction;

/// <summary>
/// Binds one modeless note window to the drawing it captured.  The window remains bound
/// to its origin document until that document is closed.
/// Queued database work runs under the document lock, optionally inside a user interaction.
/// </summary>
internal sealed class NoteSession : IDisposable
{
    /// <summary>
    /// Holds pending actions, keyed by the tickets sent to FsCadNoteRun.
    /// </summary>
    private readonly CadWorkQueue _queue = new();
    /// <summary>
    /// Cancelled on Dispose. Every Post links its token to this one, so closing the drawing cancels
    /// all work in flight.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;
    /// <summary>
    /// Tells whether the Idle handler is subscribed, so it is never added twice.
    /// </summary>
    private bool _idle;
    /// <summary>
    /// Holds one deferred ticket. A second deferred Post before Idle fires replaces it.
    /// </summary>
    private string _waiting;
    /// <summary>
    /// Token source of the latest Post; Cancel acts on this one.
    /// </summary>
    private CancellationTokenSource _operation;

    internal NoteSession(Document document)
    {
        Document = document;
        AcadApplication.DocumentManager.DocumentActivated += Activated;
        AcadApplication.DocumentManager.DocumentToBeDestroyed += Destroying;
        Document.CommandCancelled += Cancelled;
        Document.CommandFailed += Failed;
        Document.CommandEnded += Ended;
    }

    internal Document Document { get; }
    internal Window Window { get; set; }
    internal CancellationToken Token => _lifetime.Token;
    /// <summary>
    /// Turns false once disposed, or while another drawing is active. Guard and the event handlers
    /// check it.
    /// </summary>
    internal bool IsCurrent => !_disposed && ReferenceEquals(AcadApplication.DocumentManager.MdiActiveDocument, Document);
    internal event Action<bool> ActiveChanged;
    internal event Action Closed;
    internal event Action<bool> SourceChanged;

    /// <summary>
    /// The queued delegate checks Guard again because it runs later, from the run command, when the
    /// drawing may have changed. With interact set, the window is hidden while the action prompts
    /// in the editor.
    /// </summary>
    internal async Task<T> Post<T>(Func<CancellationToken, T> action, bool interact = false)
    {
        Guard();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(Token);
        var work = _queue.Enqueue(ct =>
        {
            Guard();
            ct.ThrowIfCancellationRequested();
            using (Document.LockDocument())
            {
                if (!interact)
                    return action(ct);

                Window?.Hide();
                try
                {
                    using (Document.Editor.StartUserInteraction(Window))
                        return action(ct);
                }
                finally
                {
                    // The window is shown again only if its drawing is still active; after a
                    // switch it stays hidden.
                    if (IsCurrent)
                        Window?.Show();
                }
            }
        }, linked.Token);

        _operation = linked;
        // If Cancel or Dispose cancels the linked token, the item is removed from the queue. The
        // registration is released when Post returns.
        using var _ = linked.Token.Register(() => _queue.CancelPending(work.Ticket));
        try
        {
            // Dispatch through the run command now, or once AutoCAD is idle again.
            if (CanDispatch())
                Send(work.Ticket);
            else
            {
                _waiting = work.Ticket;
                if (!_idle)
                    AcadApplication.Idle += Idle;
                _idle = true;
            }
        }
        catch (Exception ex)
        {
            // A failure to send is passed to the queue's pending work rather than thrown from
            // Post.
            _queue.FailPending(ex);
        }
        try
        {
            return await work.Task.ConfigureAwait(true);
        }
        finally
        {
            // A newer Post may have replaced _operation, so only this call's own source is
            // cleared.
            if (ReferenceEquals(_operation, linked))
                _operation = null;
        }
    }

    internal void Cancel() => _operation?.Cancel();

    private bool CanDispatch() =>
        string.IsNullOrEmpty(Document.CommandInProgress) ||
        Document.CommandInProgress.StartsWith("FsCadNote", StringComparison.OrdinalIgnoreCase);

    private void Send(string ticket)
    {
        Guard();
        // The flags mean: do not activate the document, do not wrap up an inactive document, and
        // do not echo the command. The trailing newline answers the GetString prompt in
        // FsCadNoteRun.
        Document.SendStringToExecute("FsCadNoteRun " + ticket + "\n", false, false, false);
    }

    /// <summary>
    /// Returns false when this drawing is not active, or when the queue does not run the ticket.
    /// </summary>
    internal bool Execute(string ticket) => IsCurrent && _queue.Execute(ticket);

    private void Guard()
    {
        if (!IsCurrent)
            throw new OperationCanceledException("批注所属图纸已切换或关闭。");
    }

    /// <summary>
    /// While a foreign command is still running, the handler stays subscribed and tries again on
    /// the next Idle. The ticket is read before UnsubscribeIdle clears _waiting.
    /// </summary>
    private void Idle(object sender, EventArgs args)
    {
        try
        {
            Guard();
            if (!CanDispatch())
                return;
            var ticket = _waiting;
            UnsubscribeIdle();
            if (ticket != null)
                Send(ticket);
        }
        catch (Exception ex)
        {
            UnsubscribeIdle();
            _queue.FailPending(ex);
            Debug.WriteLine(ex);
        }
    }

    private void UnsubscribeIdle()
    {
        if (_idle)
            AcadApplication.Idle -= Idle;
        _idle = false;
        _waiting = null;
    }

    /// <summary>
    /// Activating any other drawing cancels the current operation, drops the deferred ticket and
    /// fails pending work. ActiveChanged is raised for both true and false.
    /// </summary>
    private void Activated(object sender, DocumentCollectionEventArgs args)
    {
        if (_disposed)
            return;
        var active = ReferenceEquals(args.Document, Document);
        if (!active)
        {
            Cancel();
            UnsubscribeIdle();
            _queue.FailPending(new OperationCanceledException("图纸已切换，草稿保留在原图面板。"));
        }
        ActiveChanged?.Invoke(active);
    }

    private void Destroying(object sender, DocumentCollectionEventArgs args)
    {
        if (!ReferenceEquals(args.Document, Document))
            return;
        // Dispose runs before Closed, so handlers of Closed already see IsCurrent as false.
        Dispose();
        Closed?.Invoke();
    }

    private void Cancelled(object sender, CommandEventArgs args)
    {
        // Only the run command's cancellation matters; other commands that are cancelled leave the
        // queue alone.
        if (args.GlobalCommandName.Equals("FsCadNoteRun", StringComparison.OrdinalIgnoreCase))
            _queue.FailPending(new OperationCanceledException("批注操作已取消。"));
    }

    private void Failed(object sender, CommandEventArgs args)
    {
        if (args.GlobalCommandName.Equals("FsCadNoteRun", StringComparison.OrdinalIgnoreCase))
            _queue.FailPending(new InvalidOperationException("CAD 批注命令失败。"));
    }

    private void Ended(object sender, CommandEventArgs args)
    {
        if (IsCurrent)
        {
            try
            {
                // The display is refreshed after every command that ends while this drawing is
                // active, including the note commands.
                NoteDisplayMode.Refresh(Document.Database);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[Alrato.CAD.Kit.Note][refresh display] " + ex);
            }
        }

        if (args.GlobalCommandName.StartsWith("FsCadNote", StringComparison.OrdinalIgnoreCase))
            return;
        // Prefixes are stripped, so "_.UNDO" becomes "UNDO" and counts as history. "MOVE" gives
        // false.
        var name = args.GlobalCommandName.TrimStart('_', '.');
        var history = new[] { "U", "UNDO", "REDO", "MREDO" }.Contains(name, StringComparer.OrdinalIgnoreCase);
        SourceChanged?.Invoke(history);
    }

    /// <summary>
    /// Safe to call more than once. Cancelling _lifetime first fires each linked Post registration,
    /// which removes its pending item before the queue is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _lifetime.Cancel();
        UnsubscribeIdle();
        AcadApplication.DocumentManager.DocumentActivated -= Activated;
        AcadApplication.DocumentManager.DocumentToBeDestroyed -= Destroying;
        Document.CommandCancelled -= Cancelled;
        Document.CommandFailed -= Failed;
        Document.CommandEnded -= Ended;
        _queue.Dispose();
        _lifetime.Dispose();
    }
}
