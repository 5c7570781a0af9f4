using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SoldaTor.CAD.Common
{
    /// <summary>A hatch pattern offered for panels, with the scale it is drawn at by default.</summary>
    public class PatternNameWithScaleConfig
    {
        public string Name { get; set; }
        public string PatternName { get; set; }
        public string HatchPatternType { get; set; }
        public double DefaultScale { get; set; } = 1;
    }

    public static class AcadColorDialogUtils
    {
        /// <summary>Shows AutoCAD's colour dialog; null when the user cancels.</summary>
        public static Color PromptColor()
        {
            var dialog = new ColorDialog();
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.Color : null;
        }
    }
}

namespace SoldaTor.CAD.AecEntity
{
    public static class EnumDescriptionExtensions
    {
        /// <summary>The [Description] text of an enum value, else its name.</summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}

namespace SoldaTor.CAD.Common.Config
{
    public enum LocalBackupAction
    {
        Ignore,
        Backup
    }

    /// <summary>Local backup of drawings: on or off, how often, and how many copies are kept.</summary>
    public class BackupSettingsConfig
    {
        public const int DefaultLocalBackupIntervalMinutes = 10;

        public bool LocalBackupEnabled { get; set; } = true;
        public int LocalBackupIntervalMinutes { get; set; } = DefaultLocalBackupIntervalMinutes;
        public int KeepLastLocalFileCount { get; set; } = 1;
        public LocalBackupAction LocalBackupAction { get; set; }

        /// <summary>An interval below one minute becomes one minute.</summary>
        public static int NormalizeInterval(int minutes) => Math.Max(1, minutes);
    }
}

namespace SoldaTor.CAD.Common.Utils
{
    public static class ViewUtils
    {
        /// <summary>Zooms the editor's view onto the objects with <paramref name="margin"/> drawing units around them.</summary>
        public static void ZoomObjects(Editor editor, IEnumerable<ObjectId> ids, double margin)
        {
            Extents3d? extents = null;
            using (var tr = editor.Document.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity entity)
                    {
                        var e = entity.GeometricExtents;
                        if (extents == null) extents = e;
                        else { var all = extents.Value; all.AddExtents(e); extents = all; }
                    }
                }
                tr.Commit();
            }
            if (extents == null) return;
            var min = extents.Value.MinPoint;
            var max = extents.Value.MaxPoint;
            var view = editor.GetCurrentView();
            view.CenterPoint = new Point2d((min.X + max.X) / 2, (min.Y + max.Y) / 2);
            view.Width = max.X - min.X + 2 * margin;
            view.Height = max.Y - min.Y + 2 * margin;
            editor.SetCurrentView(view);
        }
    }

    /// <summary>Switch for features still being tried out (registered by the host).</summary>
    public interface IExperimentalFeature
    {
    }

    public static class GeometryExtensions
    {
        public static Point2d ToXY(this Point3d point) => new Point2d(point.X, point.Y);

        /// <summary>The index of the polyline segment the point lies on; -1 when it is on none.</summary>
        public static int FindPointInLineIndex(this Polyline polyline, Point2d point)
        {
            if (polyline.NumberOfVertices < 2) return -1;
            var onPlane = new Point3d(point.X, point.Y, polyline.Elevation);
            var closest = polyline.GetClosestPointTo(onPlane, false);
            if (closest.DistanceTo(onPlane) > 1e-4) return -1;
            int segments = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
            int index = (int)Math.Floor(polyline.GetParameterAtPoint(closest) + 1e-9);
            return Math.Min(Math.Max(index, 0), segments - 1);
        }
    }
}

namespace SoldaTor.CAD.Common.LayerManage.Utils
{
    public static class LayerColorIndex
    {
        /// <summary>A colour index 0..256 written as digits or as its colour name.</summary>
        public static bool TryParse(string text, out short colorIndex)
        {
            colorIndex = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            if (short.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                if (value < 0 || value > 256) return false;
                colorIndex = value;
                return true;
            }
            if (Enum.TryParse(text, out CadColorEnum named))
            {
                colorIndex = (short)named;
                return true;
            }
            return false;
        }
    }

    public static class LineWeightEnumConvert
    {
        /// <summary>"LineWeight025" gives "0.25", "ByLayer" stays "ByLayer".</summary>
        public static string GetSimNameFromEnumName(string enumName)
        {
            const string prefix = "LineWeight";
            if (enumName == null || !enumName.StartsWith(prefix, StringComparison.Ordinal)) return enumName;
            if (!int.TryParse(enumName.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hundredths)) return enumName;
            return (hundredths / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Names of the seven standard colour indices.</summary>
    public enum CadColorEnum
    {
        红 = 1,
        黄 = 2,
        绿 = 3,
        青 = 4,
        蓝 = 5,
        洋红 = 6,
        白 = 7
    }
}

namespace SoldaTor.CAD.AecEntity.Panel.Business
{
    /// <summary>The hatch patterns panels may use (registered by the host).</summary>
    public interface IPanelHatchPatternProvider
    {
        IEnumerable<SoldaTor.CAD.Common.PatternNameWithScaleConfig> Read();
    }

    public static class PanelShapeHelper
    {
        /// <summary>The ids of the objects with these (hex) handles that are in the drawing.</summary>
        public static List<ObjectId> GetObjectIdsFromHandles(IEnumerable<string> handles, Database db)
        {
            var ids = new List<ObjectId>();
            foreach (var text in handles ?? Enumerable.Empty<string>())
            {
                if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) continue;
                if (db.TryGetObjectId(new Handle(value), out var id) && !id.IsErased) ids.Add(id);
            }
            return ids;
        }
    }

    public static class PanelDimensionUtil
    {
        public static bool IsRoof(Panel.DataAccess.DataModel.PanelBasicInfo basicInfo) =>
            basicInfo != null && basicInfo.InstallationPosition == Panel.DataAccess.DataModel.PreDefineds.InstallPosition.屋面板;

        public static string Describe(RoofGeometryStatusMgd status) => status switch
        {
            RoofGeometryStatusMgd.Success => "正常",
            RoofGeometryStatusMgd.NotApplicable => "不适用",
            RoofGeometryStatusMgd.UnspecifiedMode => "未明确屋面表达",
            RoofGeometryStatusMgd.UnknownMode => "未知屋面表达",
            RoofGeometryStatusMgd.MissingSlopeDirection => "缺少坡向",
            RoofGeometryStatusMgd.InvalidSlopeDirection => "坡向无效",
            RoofGeometryStatusMgd.InvalidLengthDirection => "板长方向无效",
            RoofGeometryStatusMgd.UnsupportedOblique => "不支持斜交",
            RoofGeometryStatusMgd.InvalidSlope => "坡度无效",
            RoofGeometryStatusMgd.InvalidGeometry => "几何无效",
            RoofGeometryStatusMgd.Unrepresentable => "无法表达",
            RoofGeometryStatusMgd.InvalidData => "数据无效",
            RoofGeometryStatusMgd.GeometryRejected => "几何被拒绝",
            _ => status.ToString()
        };
    }

    /// <summary>A roof slope typed as a ratio "1:10", a percentage "10%" or an angle "5.7°".</summary>
    public static class SlopeInputUtil
    {
        public static bool TryParse(string input, out double radians)
        {
            radians = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var text = input.Trim();
            double value;
            if (text.Contains(":"))
            {
                var parts = text.Split(':');
                if (parts.Length != 2 ||
                    !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var rise) ||
                    !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var run) || run <= 0 || rise < 0)
                    return false;
                radians = Math.Atan(rise / run);
                return true;
            }
            if (text.EndsWith("%", StringComparison.Ordinal))
            {
                if (!double.TryParse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < 0) return false;
                radians = Math.Atan(value / 100);
                return true;
            }
            if (!double.TryParse(text.TrimEnd('°'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < 0 || value >= 90) return false;
            radians = value * Math.PI / 180;
            return true;
        }

        public static string GetDisplayText(string raw) => string.IsNullOrWhiteSpace(raw) ? "<空>" : raw.Trim();
    }
}

namespace SoldaTor.CAD.AecEntity.JieDianLine
{
    /// <summary>
    /// The panel indent of a division line is one magnitude; the left and right indents carry it
    /// with their own signs.
    /// </summary>
    public static class JieDianLineIndentRules
    {
        public static double GetMagnitude(double indentLeft, double indentRight) => Math.Max(Math.Abs(indentLeft), Math.Abs(indentRight));

        /// <summary>Both indents take the new magnitude and keep their sign (a zero indent counts as positive).</summary>
        public static (double IndentLeft, double IndentRight) UpdateMagnitude(double indentLeft, double indentRight, double magnitude)
        {
            magnitude = Math.Abs(magnitude);
            return (indentLeft < 0 ? -magnitude : magnitude, indentRight < 0 ? -magnitude : magnitude);
        }
    }

    public static class JieDianLinePositionUtils
    {
        /// <summary>The installation positions tagged for the given system type.</summary>
        public static IEnumerable<Alrato.Core.FsConfigs.DataModel.JieDianLineInstallationPositionType> GetPositionTypesByScope(
            Alrato.Core.FsConfigs.DataModel.JieDianSystemType scope)
        {
            var type = typeof(Alrato.Core.FsConfigs.DataModel.JieDianLineInstallationPositionType);
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var attribute = field.GetCustomAttribute<Alrato.Core.FsConfigs.DataModel.JieDianSystemTypeAttribute>();
                if (attribute != null && attribute.SystemTypes.Contains(scope))
                    yield return (Alrato.Core.FsConfigs.DataModel.JieDianLineInstallationPositionType)field.GetValue(null);
            }
        }
    }
}
