/*
 * Picks a single element by clicking, looking inside groups. Groups in the active set are replaced
 * by their direct members before the hit test, so a click returns a member element rather than the
 * group. Execute awaits until a click hits something or Enter or Space is pressed, then returns
 * the element and option, or null when cancelled.
 */
using System;
using System.Threading.Tasks;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class ElementInputerInGroup : Inputer
    {
        LcElement inputElement;
        Vector2 inputp;
        string option;

        ElementCollection Elements; //虚拟转回世界坐标时，图元的集合
        Matrix3 Matrix; //虚拟世界与真实图元世界的转换关系
        LcDocument lcDocument;
        public ElementInputerInGroup(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docEditor.DocRt.Document;

        }

        public async Task<InputResult> Execute(string prompt)
        {
            inputp = null;
            option = null;
            inputElement = null;

            Reset();
            AttachEvents();
            Prompt(prompt);
            await WaitFinish();
            DetachEvents();
            if (isCancelled)
            {
                return null;
            }
            else
            {
                // inputElement is cleared per call, so keyboard input returns no element.
                return new InputResult(inputElement, option);
            }
        }

        protected override void OnViewportMouseDown(MouseEventRuntime e)
        {
            // inputp records the click point but is not part of the returned result.
            inputp = vportRt.PointerMovedWorldPosition;
            var hitPoint = vportRt.PointerMovedWorldPosition;

            // Flattening is one level deep: a group nested inside a group is added as a single
            // element. Order is kept, with members taking their group's place, so the
            // later-is-on-top order used by ElementsClickSelect still holds.
            ElementCollection AssistantElements = new ElementCollection();
            var elements = new ElementCollection();//虚拟世界中包含组的集合
            elements = vportRt.ActiveElementSet.Elements;
            for (int i=0;i<elements.Count;i++)
            {
                if (elements[i] is LcGroup)
                {
                    var elegroup = (LcGroup)elements[i];
                    for (int j =0;j< elegroup.Elements.Count;j++)
                    {                        
                        AssistantElements.Add(elegroup.Elements[j]);                        
                    }
                }
                else
                {
                    AssistantElements.Add(elements[i]);
                }
            }

            var hitElement = InputUtils.ElementsClickSelect(AssistantElements, hitPoint, vportRt.SelectBoxRadiusWcs);
            // A click that misses everything does not finish; the wait continues until a hit, a
            // key or a cancel.
            if (hitElement != null)
            {
                inputElement = hitElement;
                commandCtrl.WriteInfo(commandCtrl.GetPrompt());
                Finish();
            }

        }

        protected override void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            base.OnInputBoxKeyDown(e);

            if (e.KeyCode == (int)LcKey.Enter || e.KeyCode == (int)LcKey.Space)
            {
                string result1 = commandCtrl.GetInputText().Trim();
                commandCtrl.SetInputText(string.Empty);

                // Typed text that parses as a point leaves option null; any other text, including
                // an empty line, becomes the option.
                inputp = InputUtils.ParsePoint(result1);
                if (inputp == null)
                {
                    option = result1;
                    if (option == string.Empty)
                        option = "";
                }
                Finish();
            }
        }
    }
}
