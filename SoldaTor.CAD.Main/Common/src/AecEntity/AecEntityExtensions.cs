using System.Text.Encodings.Web;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity.JieDianLine.DataModel;
using SoldaTor.CAD.AecEntity.Opening;
using SoldaTor.CAD.AecEntity.Panel.DataAccess.DataModel;
using SoldaTor.CAD.AecEntity.SteelMember;

namespace SoldaTor.CAD.AecEntity.Common
{
    /// <summary>
    /// Typed access to the data the AEC entities carry: the panel and division-line JSON parts,
    /// their option bit masks, and the opening labels (JSON in an Xrecord of the entity's extension
    /// dictionary).
    /// </summary>
    public static class AecEntityExtensions
    {
        const string LabelDataKey = "FsLabelData";

        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        static T FromJson<T>(string json) where T : class =>
            string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, JsonOptions);

        static string ToJson<T>(T value) => value == null ? string.Empty : JsonSerializer.Serialize(value, JsonOptions);

        public static PanelData GetPanelData(this AecPanelMgd panel) => new PanelData
        {
            BasicInfo = FromJson<PanelBasicInfo>(panel.PanelBasicInfoJsonStr),
            NumberingAndEncodingInfo = FromJson<NumberingAndEncodingInfo>(panel.NumberingAndEncodingInfoJsonStr),
            HatchPatternInfo = FromJson<HatchPatternInfo>(panel.HatchPatternInfoJsonStr),
            PanelMergeInfo = FromJson<PanelMergeInfo>(panel.PanelMergeInfoJsonStr),
            PanelShapeInfo = FromJson<PanelShapeInfo>(panel.PanelShapeInfoJsonStr)
        };

        /// <summary>Writes the editable parts; shape info is read-only on the entity.</summary>
        public static void SetPanelData(this AecPanelMgd panel, PanelData data)
        {
            panel.PanelBasicInfoJsonStr = ToJson(data.BasicInfo);
            panel.NumberingAndEncodingInfoJsonStr = ToJson(data.NumberingAndEncodingInfo);
            panel.HatchPatternInfoJsonStr = ToJson(data.HatchPatternInfo);
            panel.PanelMergeInfoJsonStr = ToJson(data.PanelMergeInfo);
        }

        public static JieDianLineData GetJieDianData(this AecDivisionLineMgd line)
        {
            var basicInfo = FromJson<JieDianLineBasicInfo>(line.NodeBasicInfoJsonStr);
            var shouBian = FromJson<ShouBianInfos>(line.ShouBianJsonStr);
            if (basicInfo == null && shouBian == null)
                return null;
            return new JieDianLineData { JieDianBasicInfo = basicInfo, ShouBianInfos = shouBian };
        }

        public static void SetJieDianData(this AecDivisionLineMgd line, JieDianLineData data)
        {
            line.NodeBasicInfoJsonStr = ToJson(data.JieDianBasicInfo);
            line.ShouBianJsonStr = ToJson(data.ShouBianInfos);
        }

        public static JieDianLineDrawOptions GetDrawOptionsTyped(this AecDivisionLineMgd line) => (JieDianLineDrawOptions)line.DrawOptions;

        public static void SetDrawOptionsTyped(this AecDivisionLineMgd line, JieDianLineDrawOptions options) => line.DrawOptions = (int)options;

        public static double GetCurveLength(this Curve curve) =>
            Math.Abs(curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam));

        public static RectOpeningLabelData GetLabelData(this AecRectOpeningMgd opening) => ReadLabel<RectOpeningLabelData>(opening);

        public static void SetLabelData(this AecRectOpeningMgd opening, RectOpeningLabelData data) => WriteLabel(opening, data);

        public static TextLabelData GetLabelData(this AecPolyOpeningMgd opening) => ReadLabel<TextLabelData>(opening);

        public static void SetLabelData(this AecPolyOpeningMgd opening, TextLabelData data) => WriteLabel(opening, data);

        /// <summary>The shape of a polygonal opening as it stands in the drawing.</summary>
        public static PolyOpeningData GetPolyOpeningData(this AecPolyOpeningMgd opening) => new PolyOpeningData
        {
            VertexCount = opening.NumberOfVertices,
            Area = opening.Area
        };

        static T ReadLabel<T>(Entity entity) where T : class
        {
            if (entity.ExtensionDictionary.IsNull)
                return null;
            var tm = entity.Database.TransactionManager;
            var dictionary = (DBDictionary)tm.GetObject(entity.ExtensionDictionary, OpenMode.ForRead, false);
            if (!dictionary.Contains(LabelDataKey))
                return null;
            var record = (Xrecord)tm.GetObject(dictionary.GetAt(LabelDataKey), OpenMode.ForRead, false);
            var json = record.Data?.AsArray().FirstOrDefault().Value as string;
            return FromJson<T>(json);
        }

        static void WriteLabel<T>(Entity entity, T data)
        {
            var tm = entity.Database.TransactionManager;
            if (entity.ExtensionDictionary.IsNull)
            {
                if (!entity.IsWriteEnabled) entity.UpgradeOpen();
                entity.CreateExtensionDictionary();
            }
            var dictionary = (DBDictionary)tm.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite, false);
            var buffer = new ResultBuffer(new TypedValue((int)DxfCode.Text, ToJson(data)));
            if (dictionary.Contains(LabelDataKey))
            {
                var record = (Xrecord)tm.GetObject(dictionary.GetAt(LabelDataKey), OpenMode.ForWrite, false);
                record.Data = buffer;
            }
            else
            {
                var record = new Xrecord { Data = buffer };
                dictionary.SetAt(LabelDataKey, record);
                tm.AddNewlyCreatedDBObject(record, true);
            }
        }
    }
}

namespace SoldaTor.CAD.AecEntity.SteelMember
{
    /// <summary>Typed access to a steel member's kind and display options.</summary>
    public static class SteelMemberExtensions
    {
        public static SteelMemberKind GetKindTyped(this AecSteelMemberMgd member) =>
            member.Kind == 0 ? SteelMemberKind.Beam : SteelMemberKind.Column;

        public static void SetKindTyped(this AecSteelMemberMgd member, SteelMemberKind kind) => member.Kind = (int)kind;

        public static SteelMemberDisplayOptions GetDisplayOptionsTyped(this AecSteelMemberMgd member) =>
            (SteelMemberDisplayOptions)member.DisplayOptions;

        public static void SetDisplayOptionsTyped(this AecSteelMemberMgd member, SteelMemberDisplayOptions options) =>
            member.DisplayOptions = (int)options;

        /// <summary>Which of fill and width label the member shows; both when the options name neither alone.</summary>
        public static SteelMemberDisplayMode GetDisplayMode(this AecSteelMemberMgd member)
        {
            var options = member.GetDisplayOptionsTyped();
            bool filled = options.HasFlag(SteelMemberDisplayOptions.Filled);
            bool labeled = options.HasFlag(SteelMemberDisplayOptions.Labeled);
            if (filled && !labeled) return SteelMemberDisplayMode.FilledOnly;
            if (labeled && !filled) return SteelMemberDisplayMode.LabeledOnly;
            return SteelMemberDisplayMode.FilledAndLabeled;
        }
    }
}
