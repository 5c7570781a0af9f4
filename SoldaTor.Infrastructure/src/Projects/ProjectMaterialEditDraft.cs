/*
 * Gives a material editor plain text fields for every editable value, filled from an existing
 * ProjectMaterial, and turns them back into a material with Build. The constructor keeps a
 * Snapshot of the source and formats numbers in the current culture. Build parses them back in
 * that same culture, requiring each filled number to be positive and finite. It starts from a new
 * snapshot of the kept source, so values the draft does not expose carry over. Only the three
 * color properties raise PropertyChanged.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.ComponentModel;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.Projects
{
    /// <summary>材料编辑的文本输入面；保留来源快照，数值输入在 Build 时校验。</summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public sealed class ProjectMaterialEditDraft : INotifyPropertyChanged
    {
        /// <summary>
        /// Snapshot of the material being edited, taken at construction and used again by Build as
        /// the base for its result.
        /// </summary>
        private readonly ProjectMaterial _source;
        public event PropertyChangedEventHandler PropertyChanged;

        public ProjectMaterialEditDraft(ProjectMaterial source)
        {
            _source = source.Snapshot(source.ProjectMaterialId);
            MaterialCode = source.MaterialCode ?? string.Empty;
            MaterialName = source.MaterialName ?? string.Empty;
            // Profile falls back to the material name, then to an empty string, so a material with
            // a name but no profile still passes Build's profile check.
            Profile = source.Profile ?? source.MaterialName ?? string.Empty;
            PanelKind = source.PanelKind;
            InstallationPosition = source.InstallationPosition;
            PanelType = source.PanelType ?? string.Empty;
            // Numbers are shown with "G" in the current culture; under a comma-decimal culture 0.5
            // appears as "0,5", which Positive parses back under the same culture.
            EffectiveWidth = Format(source.EffectiveWidthMm); RawWidth = Format(source.RawMaterialWidthMm);
            Thickness = Format(source.ThicknessMm); ProfileHeight = Format(source.ProfileHeightMm);
            ProfilePitch = Format(source.ProfilePitchMm); JointType = source.JointType ?? string.Empty; Color = source.Color ?? string.Empty;
            Coating = source.Coating ?? string.Empty; CorrosionProtection = source.CorrosionProtection ?? string.Empty;
            OuterThickness = Format(source.OuterThicknessMm); OuterColor = source.OuterColor ?? string.Empty;
            OuterCoating = source.OuterCoating ?? string.Empty; OuterCorrosionProtection = source.OuterCorrosionProtection ?? string.Empty;
            OuterTexture = source.OuterTexture ?? string.Empty;
            OuterRawWidth = Format(source.OuterRawMaterialWidthMm); CoreThickness = Format(source.CoreThicknessMm);
            CoreMaterial = source.CoreMaterial ?? string.Empty; InnerThickness = Format(source.InnerThicknessMm);
            InnerColor = source.InnerColor ?? string.Empty; InnerCoating = source.InnerCoating ?? string.Empty;
            InnerCorrosionProtection = source.InnerCorrosionProtection ?? string.Empty; InnerTexture = source.InnerTexture ?? string.Empty;
            InnerRawWidth = Format(source.InnerRawMaterialWidthMm); ExpandWidth = Format(source.ExpandWidthMm);
            YieldRate = Format(source.YieldRate); DecorationSurface = source.DecorationSurface ?? string.Empty;
            Substrate = source.Substrate ?? string.Empty; Strength = source.Strength ?? string.Empty;
            Manufacturer = source.Manufacturer ?? string.Empty; RebarDiameter = source.RebarDiameter ?? string.Empty;
            Remark = source.Remark ?? string.Empty;
        }

        public string MaterialCode { get; set; }
        public string MaterialName { get; set; }
        public string Profile { get; set; }
        public ProjectPanelKind PanelKind { get; set; }
        public ProjectMaterialInstallationPosition InstallationPosition { get; set; }
        public string PanelType { get; set; }
        public string EffectiveWidth { get; set; }
        public string RawWidth { get; set; }
        public string Thickness { get; set; }
        public string ProfileHeight { get; set; }
        public string ProfilePitch { get; set; }
        public string JointType { get; set; }
        private string _color = string.Empty;
        /// <summary>
        /// Color setters notify through SetColor. The constructor's assignments notify too, but no
        /// handler can be attached that early.
        /// </summary>
        public string Color { get => _color; set => SetColor(ref _color, value, nameof(Color)); }
        public string Coating { get; set; }
        public string CorrosionProtection { get; set; }
        public string OuterThickness { get; set; }
        private string _outerColor = string.Empty;
        public string OuterColor { get => _outerColor; set => SetColor(ref _outerColor, value, nameof(OuterColor)); }
        public string OuterCoating { get; set; }
        public string OuterCorrosionProtection { get; set; }
        public string OuterTexture { get; set; }
        public string OuterRawWidth { get; set; }
        public string CoreThickness { get; set; }
        public string CoreMaterial { get; set; }
        public string InnerThickness { get; set; }
        private string _innerColor = string.Empty;
        public string InnerColor { get => _innerColor; set => SetColor(ref _innerColor, value, nameof(InnerColor)); }
        public string InnerCoating { get; set; }
        public string InnerCorrosionProtection { get; set; }
        public string InnerTexture { get; set; }
        public string InnerRawWidth { get; set; }
        public string ExpandWidth { get; set; }
        public string YieldRate { get; set; }
        public string DecorationSurface { get; set; }
        public string Substrate { get; set; }
        public string Strength { get; set; }
        public string Manufacturer { get; set; }
        public string RebarDiameter { get; set; }
        public string Remark { get; set; }

        /// <summary>
        /// Checks the required name and profile first, then fills the result field by field. Any
        /// invalid number throws InvalidOperationException naming that field, and the half-filled
        /// result is dropped, so a failed Build leaves the draft as it was.
        /// </summary>
        public ProjectMaterial Build()
        {
            if (string.IsNullOrWhiteSpace(MaterialName)) throw new InvalidOperationException("请填写规格名称。");
            if (string.IsNullOrWhiteSpace(Profile)) throw new InvalidOperationException("请填写板型。");
            // Starting from a snapshot of the kept source carries over everything the draft has no
            // field for, such as identifiers, source details and extensions.
            var result = _source.Snapshot(_source.ProjectMaterialId);
            result.MaterialCode = (MaterialCode ?? string.Empty).Trim();
            result.MaterialName = MaterialName.Trim();
            result.Profile = Profile.Trim();
            result.PanelKind = PanelKind;
            result.InstallationPosition = InstallationPosition;
            // Profiled panels default to "压型板" rather than KindName's "单层压型板", and other kinds use
            // KindName, e.g. Sandwich gives "夹芯板". A blank PanelType takes this default.
            var defaultType = PanelKind == ProjectPanelKind.Profiled ? "压型板" : KindName(PanelKind);
            result.PanelType = Text(PanelType) ?? defaultType;
            result.EffectiveWidthMm = Positive(EffectiveWidth, "有效宽度");
            result.RawMaterialWidthMm = Positive(RawWidth, "原材宽度");
            // Only the error label depends on the kind: "产品厚度" for sandwich, "钢板料厚" for profiled,
            // "厚度" otherwise.
            result.ThicknessMm = Positive(Thickness, PanelKind == ProjectPanelKind.Sandwich ? "产品厚度" : PanelKind == ProjectPanelKind.Profiled ? "钢板料厚" : "厚度");
            result.ProfileHeightMm = Positive(ProfileHeight, "波峰高度");
            result.ProfilePitchMm = Positive(ProfilePitch, "波距");
            result.JointType = Text(JointType);
            result.Color = Text(Color); result.Coating = Text(Coating); result.CorrosionProtection = Text(CorrosionProtection);
            result.OuterThicknessMm = Positive(OuterThickness, "外板料厚"); result.OuterColor = Text(OuterColor);
            result.OuterCoating = Text(OuterCoating); result.OuterCorrosionProtection = Text(OuterCorrosionProtection); result.OuterTexture = Text(OuterTexture);
            result.OuterRawMaterialWidthMm = Positive(OuterRawWidth, "外板原材宽度");
            result.CoreThicknessMm = Positive(CoreThickness, "芯材厚度"); result.CoreMaterial = Text(CoreMaterial);
            result.InnerThicknessMm = Positive(InnerThickness, "内板料厚"); result.InnerColor = Text(InnerColor);
            result.InnerCoating = Text(InnerCoating); result.InnerCorrosionProtection = Text(InnerCorrosionProtection); result.InnerTexture = Text(InnerTexture);
            result.InnerRawMaterialWidthMm = Positive(InnerRawWidth, "内板原材宽度");

            result.ExpandWidthMm = Positive(ExpandWidth, "展宽");
            result.YieldRate = Positive(YieldRate, "得板率");
            // Positive has already rejected zero and negatives, so this adds the upper bound: 0.82
            // and 1 pass, while 1.2 throws.
            if (result.YieldRate > 1) throw new InvalidOperationException("得板率请填写大于 0 且不超过 1 的数值，如 0.82。");
            result.DecorationSurface = Text(DecorationSurface);
            result.Substrate = Text(Substrate); result.Strength = Text(Strength); result.Manufacturer = Text(Manufacturer);
            result.RebarDiameter = Text(RebarDiameter); result.Remark = Text(Remark);
            return result;
        }

        /// <summary>
        /// Any kind not matched, including Profiled, falls through to "单层压型板".
        /// </summary>
        public static string KindName(ProjectPanelKind kind) => kind == ProjectPanelKind.Sandwich ? "夹芯板" :
            kind == ProjectPanelKind.SteelBarTrussDeck ? "钢筋桁架楼承板" : kind == ProjectPanelKind.Other ? "其他" : "单层压型板";
        /// <summary>
        /// Anything other than Roof or FloorDeck, including Wall, gives "墙面".
        /// </summary>
        public static string PositionName(ProjectMaterialInstallationPosition position) => position == ProjectMaterialInstallationPosition.Roof ? "屋面" :
            position == ProjectMaterialInstallationPosition.FloorDeck ? "楼承板" : "墙面";
        private static string Format(double? value) => value?.ToString("G", CultureInfo.CurrentCulture) ?? string.Empty;
        /// <summary>
        /// Same rule as PanelMaterialReport.Normalize: blank becomes null and other text is
        /// trimmed.
        /// </summary>
        private static string Text(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        /// <summary>
        /// The ordinal comparison means a change of case alone still notifies, while setting
        /// identical text again does not.
        /// </summary>
        private void SetColor(ref string field, string value, string propertyName)
        {
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Blank input means not yet known and returns null. Otherwise the text is parsed as a
        /// float in the current culture, with no thousands separators allowed, so "1,200" fails
        /// under a period-decimal culture. NaN, infinity, zero or negative values throw with the
        /// given label.
        /// </summary>
        private static double? Positive(string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var ok = double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed);
            if (!ok || double.IsNaN(parsed) || double.IsInfinity(parsed) || parsed <= 0d)
                throw new InvalidOperationException(label + "必须是大于 0 的有限数字，暂未核实可留空。");
            return parsed;
        }
    }
}
