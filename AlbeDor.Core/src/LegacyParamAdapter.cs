/*
 * Decides whether an element, a property or a symbol property is owned by the document's drive
 * graph store, returning false whenever the object, its document or the store is missing.
 * ShouldSkipProvider uses that ownership to decide whether an element's legacy parameter provider
 * should be skipped, which happens when it returns true.
 */
using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    /// <summary>
    /// 只负责旧参数体系和图系统之间的边界判断。
    /// 不承载 Graph 策略，也不替代图节点资格判断。
    /// </summary>
    public static class LegacyParamAdapter
    {
        public static bool IsGraphOwnedProperty(LcObject target, int propertyNumber)
        {
            return target?.Document?.DriveGraphStore?.HasGraphOwnedProperty(target.Id.ToString(), propertyNumber) == true;
        }

        public static bool IsGraphOwnedSymbolProperty(LcDocument document, string definitionUuid, string symbolUuid, int propertyNumber)
        {
            if (document == null) return false;
            return document.DriveGraphStore?.HasGraphOwnedSymbolProperty(definitionUuid, symbolUuid, propertyNumber) == true;
        }

        public static bool ShouldSkipProvider(LcElement element)
        {
            if (element?.ParameterProvider == null) return false;
            if (element.ParameterProvider is UsuallyParameterProvider) return false;

            // For an extrude with a solid provider, element ownership alone is not enough:
            // properties 10112 and 10113 must both be graph-owned as well.
            if (element.ParameterProvider is Solid3dParameterProvider && element is LcExtrude3d extrude)
            {
                return IsGraphOwnedProperty(extrude, 10112)
                    && IsGraphOwnedProperty(extrude, 10113)
                    && element.Document?.DriveGraphStore?.HasGraphOwnedElement(element.Id.ToString()) == true;
            }

            return element.Document?.DriveGraphStore?.HasGraphOwnedElement(element.Id.ToString()) == true;
        }
    }
}
