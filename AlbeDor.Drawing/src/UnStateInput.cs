/*
 * A pass-through dynamic input: it creates and updates no text boxes, and both coordinate hooks
 * return CurrentInputP unchanged, so the cursor point is used as it is.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class UnStateInput : DynamicModule
    {
        public override void OnUpdata(DynamicInput dynamicInput)
        {

        }

        public override void OnStart(DynamicInput dynamicInput)
        {
        }

        public override Vector2 OnEnterCoordinate(DynamicInput dynamicInput)
        {
            return dynamicInput.CurrentInputP;
        }

        public override Vector2 OnMoveCoordinate(DynamicInput dynamicInput)
        {
            return dynamicInput.CurrentInputP;
        }
    }
}
