/*
 * Flat property bag for an architectural element's settings: name, type, material, cutting style,
 * fill, layer and line type. All values except IsPlottable and Transparency are strings, so
 * colors, scales and weights come in as text and must be parsed by callers. Nothing here validates
 * or converts them.
 */
namespace AlbeDor.Runtime.CompProp
{
    /// <summary>
    /// 建筑元素的组件化属性， 用于替换动态DGV中的属性。
    /// </summary>
    public class ArchCompPropEntity
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Material { get; set; }
        public string ModuleMaterial { get; set; }
        public string CuttingStyle { get; set; }
        public string Scale { get; set; }
        public string FillStyle { get; set; }
        public string FillScale { get; set; }
        public string FillColor { get; set; }
        public string FillColorText { get; set; }
        public string LayerName { get; set; }
        public string LayerColor { get; set; }
        public string LayerColorText { get; set; }
        public string LineTypeName { get; set; }
        public string LineTypeDescription { get; set; }
        public string LineTypeCommands { get; set; }
        public string LineWeight { get; set; }
        /// <summary>
        /// IsPlottable and Transparency are the only typed members, and no range is enforced on
        /// Transparency here.
        /// </summary>
        public bool IsPlottable { get; set; }
        public int Transparency { get; set; }
    }
}
