/*
 * Captures the 2D view parameters of a ViewTableRecord (center, height, width and twist) and can
 * write them back onto another record, labelling each snapshot with the time it was created.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace SoldaTor.CAD.Kit.Models
{
    public class ViewportState
    {
        public string DisplayName => SnapshotTime.ToString("yyyy/MM/dd HH:mm:ss");

        public Point2d CenterPoint { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public double ViewTwist { get; set; }

        /// <summary>
        /// Copies only the four view fields; Id and SnapshotTime keep their initializer values, so
        /// the snapshot is stamped with the moment this object was constructed.
        /// </summary>
        public static ViewportState FromViewTableRecord(ViewTableRecord view)
        {
            return new ViewportState
            {
                CenterPoint = view.CenterPoint,
                Height = view.Height,
                Width = view.Width,
                ViewTwist = view.ViewTwist
            };
        }
        public void ApplyToViewTableRecord(ViewTableRecord view)
        {
            view.CenterPoint = CenterPoint;
            view.Height = Height;
            view.Width = Width;
            view.ViewTwist = ViewTwist;
        }

        public string Id { get; } = Guid.NewGuid().ToString("N");
        public DateTime SnapshotTime { get; set; } = DateTime.Now;
    }
}
