/*
 * Shared System.Text.Json settings for dynamic blocks: camelCase property names, null properties
 * left out when writing, and compact unindented output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeDor.Core.DynamicBlocks
{
    public static class LcDynamicSerialization
    {
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        };
    }
}
