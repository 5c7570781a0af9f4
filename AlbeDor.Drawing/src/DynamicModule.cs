/*
 * Base for the input modes that DynamicInput switches between. Each mode lays out and fills the
 * text boxes through OnStart and OnUpdata, and turns their text into a point on enter or while
 * moving. One shared instance of each mode is held in static fields, so state such as isSnapped is
 * shared by every DynamicInput using that mode.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Drawing
{
    public abstract class DynamicModule
    {
        /// <summary>
        /// DynamicInput selects and compares modes by these instances.
        /// </summary>
        public static CoordinateInput CoordinateInput = new();
        public static LengthAngleInput LengthAngleInput = new();
        public static LengthLengthInput LengthLengthInput = new();
        public static LengthInput LengthInput = new();
        public static AngleInput AngleInput = new();
        public static EditLengthAngleInput EditLengthAngleInput = new();
        public static EditValueInput EditValueInput = new();
        public static UnStateInput UnStateInput = new();


        public abstract void OnStart(DynamicInput dynamicInput);
        public abstract void OnUpdata(DynamicInput dynamicInput);

        public abstract Vector2 OnEnterCoordinate(DynamicInput dynamicInput);
        public abstract Vector2 OnMoveCoordinate(DynamicInput dynamicInput);
        public virtual void OnEnd(DynamicInput dynamicInput)
        {
        }

        public virtual Vector3 OnMoveCoordinate3d(DynamicInput dynamicInput)
        {
            return dynamicInput.CurrentInputP3d;
        }
        public virtual Vector3 OnEnterCoordinate3d(DynamicInput dynamicInput)
        {
            return dynamicInput.CurrentInputP3d;
        }
        /// <summary>
        /// Set by PostProcessInputP just before OnMoveCoordinate reads it.
        /// </summary>
        protected bool isSnapped = false;
        public Vector2 PostProcessInputP(DynamicInput dynamicInput)
        {
            isSnapped = false;
            // When the active viewport's snap found a point, that point replaces the input point.
            // Modes that check isSnapped then skip their locked values.
            if (dynamicInput.ViewportRuntime.SnapRt?.Current?.HasSnaped == true)
            {
                dynamicInput.CurrentInputP = dynamicInput.ViewportRuntime.SnapRt?.Current.SnapPoint;
                isSnapped = true;
            }
            return OnMoveCoordinate(dynamicInput);
        }
        /// <summary>
        /// 3d points pass through unchanged unless a mode overrides this.
        /// </summary>
        public virtual Vector3 PostProcessInputP3d(DynamicInput dynamicInput)
        {
            return dynamicInput.CurrentInputP3d;
        }
    }
}
