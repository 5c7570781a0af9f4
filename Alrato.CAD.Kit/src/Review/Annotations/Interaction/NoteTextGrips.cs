/*
 * Puts an extra grip on note blocks of the session's drawing. The constructor registers one
 * GripOverrule for every BlockReference. IsApplicable then narrows it to references in the
 * session's current database that NoteCad reports as notes. GetGripPoints adds a TextGrip at the
 * note's text position. Making that grip hot schedules MoveHandleTextAsync on the window's
 * dispatcher. Dispose removes the overrule.
 */
using System;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Review.Annotations.Services;
using Alrato.CAD.Kit.Review.Annotations.Views;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Review.Annotations.Interaction;

// Adds a text grip to editable note block references of the session's drawing.
// Clicking the grip hands the text move over to the note window.
internal sealed class NoteTextGrips : GripOverrule, IDisposable
{
    private readonly NoteWindow _window;

    internal NoteTextGrips(NoteWindow window)
    {
        _window = window;
        // Overrules are switched on globally; without this, the added overrule is not consulted.
        Overrule.Overruling = true;
        Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), this, true);
    }

    /// <summary>
    /// The cheap checks run first. A transaction is opened only to test whether the block is a
    /// note, and any exception counts as "not a note".
    /// </summary>
    public override bool IsApplicable(RXObject subject)
    {
        if (!(_window.Session.IsCurrent
            && subject is BlockReference br
            && br.Database == _window.Session.Document.Database
            && !br.ObjectId.IsNull))
            return false;
        try
        {
            using (var tr = br.Database.TransactionManager.StartTransaction())
                return NoteCad.IsNote(br, tr);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[Alrato.CAD.Kit.Note][grip filter] " + ex.Message);
            return false;
        }
    }

    public override void GetGripPoints(Entity entity, GripDataCollection grips, double viewUnitSize,
        int gripSize, Autodesk.AutoCAD.Geometry.Vector3d viewDirection,
        GetGripPointsFlags flags)
    {
        // The base call keeps the block's usual grips; the text grip is added to them.
        base.GetGripPoints(entity, grips, viewUnitSize, gripSize, viewDirection, flags);
        try
        {
            if (!IsApplicable(entity)) return;
            var note = new global::Alrato.CAD.Kit.Review.Annotations.Services.NoteService().Read(entity.Database, entity.Handle.ToString());
            // Notes that are not editable, or whose draft text is empty or only whitespace, get no
            // text grip.
            if (!note.Editable || string.IsNullOrWhiteSpace(note.Draft.Text)) return;
            grips.Add(new TextGrip(_window, note.Handle) { GripPoint = NoteCad.Point(note.Draft.TextPosition) });
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[Alrato.CAD.Kit.Note][grip] " + ex);
        }
    }

    public void Dispose()
    {
        Overrule.RemoveOverrule(RXObject.GetClass(typeof(BlockReference)), this);
        base.Dispose();
    }

    private sealed class TextGrip : GripData
    {
        private readonly NoteWindow _window;
        private readonly string _handle;

        internal TextGrip(NoteWindow window, string handle)
        {
            _window = window;
            _handle = handle;
        }

        public override ReturnValue OnHotGrip(ObjectId entityId, Context contextFlags)
        {
            // Returns Failure when the drawing is no longer active. Otherwise it returns
            // GripHotToWarm, so AutoCAD does not start its own grip edit.
            if (!_window.Session.IsCurrent) return ReturnValue.Failure;
            // Apply after AutoCAD leaves the grip callback.
            _window.Dispatcher.BeginInvoke(new Action(() => _window.ReadyAction(w => w.MoveHandleTextAsync(_handle))));
            return ReturnValue.GripHotToWarm;
        }
    }
}
