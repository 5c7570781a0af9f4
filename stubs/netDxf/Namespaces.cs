// Stand-in for netDxf (not served): AlbeDor.Drawing.Actions names netDxf.Tables, netDxf.Entities and
// netDxf.Units in usings but calls nothing in them; these internal types only make the namespaces exist.
namespace netDxf.Tables
{
    internal static class NamespaceHolder { }
}

namespace netDxf.Entities
{
    internal static class NamespaceHolder { }
}

namespace netDxf.Units
{
    internal static class NamespaceHolder { }
}
