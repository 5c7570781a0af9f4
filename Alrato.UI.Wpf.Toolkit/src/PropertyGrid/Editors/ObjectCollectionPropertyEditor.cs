/*
 * Edits a collection of class-type elements in a modal dialog configured by an opt-in definition
 * that supplies the adapter, owner, handle, title and display path. A button click reaches
 * CreateWindow, which begins the edit on the base class, checks the property type and current
 * value, builds an edit session and then the dialog. The dialog's accept callback converts the
 * chosen items to the property's collection type and writes them through the base class's checked
 * write.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

/// <summary> Typed generic collection property editor; only instantiated through explicit opt-in definitions. </summary>
public sealed class ObjectCollectionPropertyEditor<T> : CollectionPropertyEditor
    where T : class
{
    readonly ObjectCollectionEditorDefinition<T> _definition;

    internal ObjectCollectionPropertyEditor(PropertyItem item, ObjectCollectionEditorDefinition<T> definition)
        : base(item)
    {
        _definition = definition;
    }

    [CLSCompliant(false)]
    public ObjectCollectionEditorDialog<T>? CreateDialog(out string? error)
    {
        #region -

        // BeginEdit refuses when a dialog is already open or pending input cannot be committed,
        // and leaves the editor marked as editing on success.
        if (!BeginEdit(out error))
        {
            return null;
        }
        ObjectCollectionEditorDialog<T>? dialog = null;
        try
        {
            if (!Supports<T>(Item.PropertyType))
            {
                error = "仅支持可接收 List<T> 的泛型集合属性或 T[]。";
                return null;
            }
            if (OpeningValue != null && OpeningValue is not IEnumerable<T>)
            {
                error = "集合元素类型与显式适配器不一致。";
                return null;
            }
            // A null current value opens as an empty collection.
            IEnumerable<T> source = (IEnumerable<T>?)OpeningValue ?? Array.Empty<T>();
            if (!ObjectCollectionEditSession<T>.TryCreate(source, _definition.Adapter, out ObjectCollectionEditSession<T>? session, out error))
            {
                return null;
            }
            try
            {
                dialog = new ObjectCollectionEditorDialog<T>(
                    session,
                    _definition.GetOwner(this),
                    _definition.GetHandle(this),
                    Item.IsReadOnly,
                    _definition.DialogTitle ?? Item.DisplayName,
                    _definition.DisplayMemberPath,
                    Accept);
                return Track(dialog);
            }
            catch
            {
                // If the dialog cannot be built, the session is cancelled before the exception
                // reaches the outer handler.
                session.Cancel();
                throw;
            }
        }
        catch (Exception ex)
        {
            dialog?.Close();
            error = "无法打开对象集合：" + ex.GetBaseException().Message;
            return null;
        }
        finally
        {
            // Every failure path sets error, so this ends the edit that BeginEdit started and the
            // editor is not left marked as editing.
            if (error != null)
            {
                EndEdit();
            }
        }

        #endregion
    }

    protected override Window? CreateWindow(out string? error)
    {
        #region -

        return CreateDialog(out error);

        #endregion
    }

    bool Accept(IReadOnlyList<T> values, out string? reason)
    {
        #region -

        // An array property receives an array and any other supported type a List<T>; false with a
        // reason keeps the dialog open.
        return TryAcceptValue(ConvertResult(Item.PropertyType, values), out reason);

        #endregion
    }
}
