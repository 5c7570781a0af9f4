using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SoldaTor.CAD.Common.Geometry
{
    /// <summary>
    /// A straight segment read from a Line or from a two-vertex Polyline.
    /// </summary>
    public sealed class AcadLineOrPolyline
    {
        public AcadLineOrPolyline(Entity entity)
        {
            switch (entity)
            {
                case Line line:
                    StartPoint = line.StartPoint;
                    EndPoint = line.EndPoint;
                    break;
                case Polyline polyline when polyline.NumberOfVertices >= 2:
                    StartPoint = polyline.GetPoint3dAt(0);
                    EndPoint = polyline.GetPoint3dAt(polyline.NumberOfVertices - 1);
                    break;
                default:
                    throw new ArgumentException("只支持直线或两点多段线。", nameof(entity));
            }
            Entity = entity;
        }

        public Entity Entity { get; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public Vector3d Direction => EndPoint - StartPoint;
    }
}
