/*
 * Keeps a list of operation validators for each document editor and asks them whether an element
 * may be selected, deleted, moved, rotated or have a property changed. Instance is a shared
 * singleton. Validators are added and removed per editor, and ValidateOperation allows an
 * operation only if every validator of that editor allows it.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Collections.Concurrent;

namespace AlbeDor.Runtime
{
    public class PermissionManager
    {
        public static readonly PermissionManager Instance = new PermissionManager();
        internal readonly ConcurrentDictionary<IDocumentEditor, ThreadSafeList<IOperationValidator>> EditorValidators
            = new ConcurrentDictionary<IDocumentEditor, ThreadSafeList<IOperationValidator>>();

        public bool ValidateOperation(IDocumentEditor editor, LcElement ele,
               ElementOperationType opType, params object[] args)
        {
            // A null editor bypasses all checks, and so does an editor with no registered
            // validators.
            if (editor == null) return true;

            if (EditorValidators.TryGetValue(editor, out var validators))
            {
                foreach (var validator in validators)
                {
                    // Operation types without a case here pass every validator. The first refusal
                    // returns false without asking the remaining validators.
                    switch (opType)
                    {
                        case ElementOperationType.Select:
                            if (!validator.CanSelect(ele)) return false;
                            break;
                        case ElementOperationType.Delete:
                            if (!validator.CanDelete(ele)) return false;
                            break;
                        case ElementOperationType.Move:
                            if (!validator.CanMove(ele)) return false;
                            break;
                        case ElementOperationType.Rotate:
                            if (!validator.CanRotate(ele)) return false;
                            break;
                        case ElementOperationType.ChangeProperty:
                            // ChangeProperty requires at least one argument, and args[0] is read
                            // as the property name. A non-string first argument reaches the
                            // validator as null.
                            if (!validator.CanChangeProperty(ele, args[0] as string)) return false;
                            break;
                    }
                }
            }
            return true;
        }

        public void AddValidator(IDocumentEditor editor, IOperationValidator validator)
        {
            // Creates the editor's list on first add. Adding the same validator twice registers it
            // twice.
            EditorValidators.GetOrAdd(editor, k => new ThreadSafeList<IOperationValidator>()).Add(validator);
        }
        public void RemoveValidator(IDocumentEditor editor, IOperationValidator validator)
        {
            // Does nothing for an unknown editor. An editor whose list becomes empty keeps its
            // dictionary entry.
            if (EditorValidators.TryGetValue(editor, out var list)) list.Remove(validator);
        }
    }
}
