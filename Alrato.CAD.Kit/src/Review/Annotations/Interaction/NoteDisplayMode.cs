using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Review.Annotations.Services;

namespace Alrato.CAD.Kit.Review.Annotations.Interaction;

/// <summary>
/// Per-drawing highlight of the note blocks. Refresh reapplies it after commands; Pause lifts it
/// (for clean exported pictures) until the returned scope is disposed.
/// </summary>
internal static class NoteDisplayMode
{
    private sealed class State { internal bool Highlighted; internal int Paused; }

    private static readonly ConditionalWeakTable<Database, State> States = new();

    /// <summary>Turns the highlight on or off and returns the new setting.</summary>
    internal static bool Toggle(Database database)
    {
        var state = States.GetOrCreateValue(database ?? throw new ArgumentNullException(nameof(database)));
        state.Highlighted = !state.Highlighted;
        Refresh(database);
        return state.Highlighted;
    }

    internal static void Refresh(Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        if (!States.TryGetValue(database, out var state)) return;
        Apply(database, state.Highlighted && state.Paused == 0);
    }

    internal static IDisposable Pause(Database database)
    {
        var state = States.GetOrCreateValue(database ?? throw new ArgumentNullException(nameof(database)));
        state.Paused++;
        Apply(database, false);
        return new Scope(() => { state.Paused--; Refresh(database); });
    }

    private static void Apply(Database database, bool highlighted)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId blockId in blocks)
        {
            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            if (!block.IsLayout) continue;
            foreach (ObjectId id in block)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference || !NoteCad.IsNote(reference, transaction)) continue;
                if (highlighted) reference.Highlight();
                else reference.Unhighlight();
            }
        }
        transaction.Commit();
    }

    private sealed class Scope(Action release) : IDisposable
    {
        private Action? _release = release;
        public void Dispose()
        {
            _release?.Invoke();
            _release = null;
        }
    }
}
