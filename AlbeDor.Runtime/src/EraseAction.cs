/*
 * Erase command, run between StartExcute and EndExcute. It detaches the selected text elements
 * from every text style in use, removes each selected element from the set that owns it, and then
 * clears the selection.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using System.Linq;

namespace AlbeDor.Runtime {
  internal sealed class EraseAction : LcAction {
    public EraseAction(IDocumentEditor docEditor) : base(docEditor) { }
    public void Excute() {
      string actionName = "Erase";
      StartExcute(actionName);

      // Texts are taken out of the style collections before they are removed from their owner.
      if(docRt.Action.SelectedElements.Count > 0) {
        foreach (var selectedElement in docRt.Action.SelectedElements) {
          if (selectedElement is LcText text) {
            // 如果是删除的文字，则从所有文字样式中移除
            foreach (var txtStyles in docRt.Document.UsingTextStyles.Values) { // 对于每个文字样式，删除已经删除的文字
              txtStyles.Remove(text);
            }
          }
        }
      }

      if (docRt.Action.SelectedElements.Count > 0) {
        foreach (LcElement element in docRt.Action.SelectedElements) {
          // When Parent is not an element set, the owner is looked up by id, in model space first
          // and then in the first block that holds it. If neither holds it, the element is
          // skipped.
          var blockSet = element.Parent as IElementSet;
          if (blockSet == null) {
            var doc = docEditor.DocRt.Document;
            if (doc.ModelSpace.GetElementById(element.Id) != null) blockSet = doc.ModelSpace;
            else blockSet = doc.Blocks.FirstOrDefault(b => b.GetElementById(element.Id) != null);
          }
          if(blockSet != null) blockSet.RemoveElement(element);
        }
      }
      docRt.Action.ClearSelects();
      EndExcute();
    }
  }
}
