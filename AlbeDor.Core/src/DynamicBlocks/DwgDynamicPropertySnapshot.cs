/*
 * Holds one DWG dynamic property's name and its unconverted value.
 */
namespace AlbeDor.Core.DynamicBlocks
{
  /// <summary>从 DWG 读入的动态属性快照。</summary>
  public sealed class DwgDynamicPropertySnapshot
  {
    public string PropertyName { get; set; }

    public object RawValue { get; set; }
  }
}
