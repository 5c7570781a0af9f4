/*
 * Reads the help-document navigation configuration from JSON. Parse deserializes it with lenient
 * options that skip comments, allow trailing commas and match property names case-insensitively.
 * It rejects any schema version other than 1 and then runs the documents through
 * NormalizeDocuments, which builds fresh entries from the trimmed id and the normalized title and
 * URL. Every failure is raised as InvalidDataException, and JSON or helper exceptions are kept as
 * the inner exception. A missing documents array yields an empty, valid catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FeishuDocViewer
{
    internal sealed class HelpDocumentCatalog
    {
        /// <summary>
        /// Parse accepts only this value; a file without schemaVersion deserializes as 0 and is
        /// rejected.
        /// </summary>
        public const int SupportedSchemaVersion = 1;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };

        public int SchemaVersion { get; set; }

        public List<HelpDocumentEntry> Documents { get; set; }

        /// <summary>
        /// Returns a new list in input order and leaves the input entries unchanged. The first bad
        /// entry throws, so the caller never gets a partial list.
        /// </summary>
        public static List<HelpDocumentEntry> NormalizeDocuments(
            IReadOnlyList<HelpDocumentEntry> documents)
        {
            if (documents == null) throw new ArgumentNullException("documents");
            if (documents.Count == 0) return new List<HelpDocumentEntry>();

            // Ids are compared ignoring case, so "Intro" and "intro" clash, while document keys
            // are compared ordinally.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var normalized = new List<HelpDocumentEntry>(documents.Count);
            foreach (HelpDocumentEntry original in documents)
            {
                if (original == null)
                {
                    throw new InvalidDataException("帮助文档导航配置不能包含空文档项.");
                }
                // A null Id counts as empty, and trimming makes " a " and "a" the same id.
                string id = original.Id != null ? original.Id.Trim() : string.Empty;
                if (id.Length == 0)
                {
                    throw new InvalidDataException("帮助文档导航项的 ID 不能为空.");
                }
                if (!ids.Add(id))
                {
                    throw new InvalidDataException("帮助文档导航项 ID 重复: " + id);
                }

                string title;
                string url;
                try
                {
                    // Any ViewerCommandLineException from title normalization is reported as an
                    // empty title for this id.
                    title = ViewerText.NormalizeSection(original.Title);
                }
                catch (ViewerCommandLineException exception)
                {
                    throw new InvalidDataException(
                        "帮助文档导航项“" + id + "”的标题不能为空。", exception);
                }
                try
                {
                    // A null Url is passed on as an empty string, so the URL normalizer produces
                    // the error message.
                    url = ViewerUrl.Normalize(original.Url ?? string.Empty);
                }
                catch (ViewerCommandLineException exception)
                {
                    throw new InvalidDataException(
                        "帮助文档导航项“" + id + "”的 URL 非法: " + exception.Message, exception);
                }
                // Duplicates are checked on the document key and not on the URL text, so two
                // different URLs with the same key are rejected.
                string key = ViewerUrl.GetDocumentKey(url);
                if (!keys.Add(key))
                {
                    throw new InvalidDataException("帮助文档导航项的 Wiki 页面重复: " + url);
                }
                normalized.Add(new HelpDocumentEntry(id, title, url));
            }
            return normalized;
        }

        public static HelpDocumentCatalog Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidDataException("帮助文档导航配置为空.");
            }

            HelpDocumentCatalog catalog;
            try
            {
                // Deserialize returns null for the JSON literal null, and the check below handles
                // that.
                catalog = JsonSerializer.Deserialize<HelpDocumentCatalog>(json, JsonOptions);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("帮助文档导航配置不是有效的 JSON。", exception);
            }

            if (catalog == null)
            {
                throw new InvalidDataException("无法读取帮助文档导航配置.");
            }
            if (catalog.SchemaVersion != SupportedSchemaVersion)
            {
                throw new InvalidDataException(string.Format(
                    "不支持帮助文档导航配置版本 {0}，当前只支持版本 {1}。",
                    catalog.SchemaVersion, SupportedSchemaVersion));
            }

            // A null Documents property is treated as an empty list, which gives a valid catalog
            // with no entries.
            List<HelpDocumentEntry> normalized = NormalizeDocuments(
                catalog.Documents ?? new List<HelpDocumentEntry>());
            // Returns a new catalog that holds only the normalized entries.
            return new HelpDocumentCatalog
            {
                SchemaVersion = SupportedSchemaVersion,
                Documents = normalized
            };
        }
    }

    /// <summary>
    /// One navigation entry; the parameterless constructor serves JSON deserialization, and the
    /// properties default to empty strings instead of null.
    /// </summary>
    internal sealed class HelpDocumentEntry
    {
        public string Id { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public HelpDocumentEntry()
        {
        }

        public HelpDocumentEntry(string id, string title, string url)
        {
            Id = id;
            Title = title;
            Url = url;
        }

        /// <summary>
        /// Makes the entry show as its title wherever ToString is used.
        /// </summary>
        public override string ToString()
        {
            return Title;
        }
    }
}
