/*
 * Contract for objects that set themselves up from a parsed System.Text.Json node.
 */
using System.Text.Json.Nodes;

namespace AlbeDor.Runtime
{
    public interface Config
    {
        void ParseConfig(JsonNode jt);
    }
}
