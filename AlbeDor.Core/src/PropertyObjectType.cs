/*
 * Property object value types, explicitly numbered 0 to 10, covering scalars, DateTime, lists and
 * dictionaries.
 */
namespace AlbeDor.Core
{
    /// <summary>
    /// 属性对象类型
    /// </summary>
    public enum PropertyObjectType
    {
        String = 0,
        Bool = 1,
        UInt = 2,
        Int = 3,
        Long = 4,
        Float = 5,
        Double = 6,
        DateTime = 7,
        ConvertDictionary = 8,
        List = 9,
        Dictionary = 10,
    }
}
