/*
 * Component picker contract: GetLoadComDefs fetches definitions for a document, category and
 * subcategory, and LoadComDefs receives them. Properties expose the category, operation type and
 * last definition, and GetLastDefParams returns a parameter dictionary.
 */
using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IHvacComSelectWindow:IWindow
    {
        List<LcComponentDefinition> GetLoadComDefs(DocumentRuntime docRt, LcCategory category, string subCategoryName);
        void LoadComDefs(List<LcComponentDefinition> definitions);
        LcCategory CurrCategory { get; }
        Dictionary<string,object> GetLastDefParams();
        PipeOpreationType OpreationType { get; }
        LcComponentDefinition LastCurrentDefinition { get; }
    }
}
