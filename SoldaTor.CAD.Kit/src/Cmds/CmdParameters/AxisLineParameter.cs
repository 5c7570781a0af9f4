/*
 * Carries the values one axis-line command collects: the axis number's object, text and layer, the
 * chosen line objects, and a start and end point.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.Core;
using Alrato.Core.Parameters;
using System.Collections.Generic;

namespace SoldaTor.CAD.Kit.Cmds.CmdParameters;

public sealed class AxisLineParameter : Parameter
{
    public ObjectId AxisNumberId { get; set; }
    public string AxisNumber { get; set; }
    public string AxisNumberLayerName { get; set; }
    
    public IReadOnlyList<ObjectId> AxisLines { get; set; }
    
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }

    /// <summary>
    /// Only AxisLines is checked here; every other property may stay at its default.
    /// </summary>
    public void Validate()
    {
        Verify.NotNullOrEmpty(AxisLines);
    }
}
