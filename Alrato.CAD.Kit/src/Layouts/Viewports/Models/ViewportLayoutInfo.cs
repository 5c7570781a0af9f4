namespace Alrato.CAD.Kit.Layouts.Viewports.Models;
/// <summary>排版名称与图纸信息。</summary>
/// <param name="Name">排版名称。</param><param name="PaperMillimetersPerUnit">每图纸单位的毫米数。</param><param name="PlotUnits">原配置中的图纸单位。</param>
public sealed record ViewportLayoutInfo(string Name, double? PaperMillimetersPerUnit, string PlotUnits);
