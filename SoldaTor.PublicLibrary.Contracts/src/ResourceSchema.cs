/*
 * Builds the JSON Schema text for a node, edge or panel resource file. Create describes the fixed
 * envelope fields, then reflects over the public instance properties of NodeData, EdgeData or
 * PanelData to derive the schema for "data". It then adds rules for the specific kind and
 * serializes the result through ResourceJson.Canonicalize. IdSchema, NullableType and
 * RepresentationsSchema supply the shared fragments.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace SoldaTor.PublicLibrary.Contracts;

/// <summary>
/// JSON Schema for exchange resource files. All files use draft 2020-12
/// and <c>additionalProperties: false</c> unless explicitly documented otherwise.
/// </summary>
public static class ResourceSchema {
    /// <summary>
    /// Allows exactly 32 lowercase hex characters; the negative lookahead rejects a string of 32
    /// zeros.
    /// </summary>
    private const string IdPattern = "^(?!00000000000000000000000000000000$)[0-9a-f]{32}$";

    /// <summary>Creates the schema for a v2 node, edge or panel file.</summary>
    /// <param name="kind">The resource kind.</param>
    public static string Create(string kind) {
        // Called before anything is built, and its return value is discarded.
        ResourceLayout.Root(kind);
        // Any kind other than "node" or "edge" falls through to PanelData.
        var type = kind == "node" ? typeof(NodeData) : kind == "edge" ? typeof(EdgeData) : typeof(PanelData);
        var data = new JsonObject {
            ["format"] = new JsonObject { ["const"] = "lightning-public-library-resource" },
            ["schemaVersion"] = new JsonObject { ["const"] = 2 },
            ["id"] = IdSchema(),
            ["kind"] = new JsonObject { ["const"] = kind },
            ["code"] = NullableType("string"),
            ["name"] = new JsonObject { ["type"] = "string" },
            ["revision"] = NullableType("string"),
            ["notes"] = NullableType("string"),
            ["extensions"] = new JsonObject {
                ["type"] = "object",
                ["propertyNames"] = new JsonObject { ["type"] = "string", ["pattern"] = @"\S" },
                ["additionalProperties"] = true
            },
            ["representations"] = RepresentationsSchema()
        };
        var properties = new JsonObject();
        // Property names become camelCase, so "EdgeIds" becomes "edgeIds". Nullable<T> is
        // unwrapped, so int? maps to nullable "integer". A List<string> becomes a non-nullable
        // array of strings that each contain a non-whitespace character. Any type other than bool,
        // int or double falls back to nullable "string".
        foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
            var name = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(property.Name);
            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var schema = propertyType == typeof(List<string>) ? new JsonObject {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string", ["pattern"] = @"\S" }
            } : NullableType(propertyType == typeof(bool) ? "boolean" : propertyType == typeof(int) ? "integer" : propertyType == typeof(double) ? "number" : "string");
            if (property.Name.EndsWith("Mm", StringComparison.Ordinal)) schema["description"] = "Unit: millimetres; null means unknown.";
            // Replaces the generic string item rule with the id pattern and forbids duplicate ids.
            if (property.Name == "EdgeIds") {
                schema["items"] = IdSchema();
                schema["uniqueItems"] = true;
            }
            if (property.Name == "BendCount") schema["minimum"] = 0;
            properties[name] = schema;
        }
        var required = new JsonArray("format", "schemaVersion", "id", "kind", "name", "data", "representations");
        var dataProperties = new JsonObject {
            ["type"] = "object",
            ["properties"] = properties,
            ["additionalProperties"] = false
        };
        // For panels, the reflected schemas of the two enum properties are replaced with closed
        // value lists that exclude null, and both become required inside "data". The yieldRate
        // lines assume PanelData has a YieldRate property; if it does not, the indexer yields null
        // and setting its bounds throws.
        if (kind == "panel") {
            data["name"]["pattern"] = @"\S";
            properties["installationPosition"] = new JsonObject { ["enum"] = new JsonArray("wall", "roof", "floorDeck") };
            properties["panelKind"] = new JsonObject { ["enum"] = new JsonArray("profiled", "sandwich", "steelBarTrussDeck", "other") };
            properties["yieldRate"]["minimum"] = 0;
            properties["yieldRate"]["maximum"] = 1;
            dataProperties["required"] = new JsonArray("installationPosition", "panelKind");
        } else {
            // Non-panel kinds must carry a code without leading or trailing whitespace. "A"
            // matches because the group is optional, "A B" matches, and " A" fails.
            required.Add("code");
            data["code"] = new JsonObject { ["type"] = "string", ["pattern"] = @"^\S(?:.*\S)?$" };
        }
        data["data"] = dataProperties;
        var root = new JsonObject {
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema",
            ["title"] = "Lightning " + kind + " resource",
            ["type"] = "object",
            ["properties"] = data,
            ["required"] = required,
            ["additionalProperties"] = false
        };
        // The JsonObject is reparsed so that Canonicalize receives a JsonElement, and a trailing
        // newline is appended to the canonical text.
        using var document = System.Text.Json.JsonDocument.Parse(root.ToJsonString());
        return ResourceJson.Canonicalize(document.RootElement, true) + "\n";
    }

    private static JsonObject IdSchema()
        => new() { ["type"] = "string", ["pattern"] = IdPattern };
    private static JsonObject NullableType(string type)
        => new() { ["type"] = new JsonArray(type, "null") };

    /// <summary>
    /// Adds one optional entry per host in ResourceHosts.All. Each entry requires a fileName fixed
    /// to that host's ResourceHosts.FileName value and a sha256 of 64 lowercase hex characters;
    /// hosts that are not listed are rejected.
    /// </summary>
    private static JsonObject RepresentationsSchema() {
        JsonObject properties = [];
        foreach (var host in ResourceHosts.All) {
            properties[host] = new JsonObject {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["required"] = new JsonArray("fileName", "sha256"),
                ["properties"] = new JsonObject {
                    ["fileName"] = new JsonObject { ["const"] = ResourceHosts.FileName(host) },
                    ["sha256"] = new JsonObject { ["type"] = "string", ["pattern"] = "^[0-9a-f]{64}$" },
                    ["hostVersion"] = NullableType("string"),
                    ["parameters"] = new JsonObject {
                        ["type"] = "object",
                        ["additionalProperties"] = true,
                        ["propertyNames"] = new JsonObject { ["pattern"] = @"\S" }
                    }
                }
            };
        }
        return new JsonObject { ["type"] = "object", ["properties"] = properties, ["additionalProperties"] = false };
    }
}
