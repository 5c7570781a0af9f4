/*
 * Reads a JSON viewer profile, validates and normalizes each field into a new instance, and falls
 * back to built-in defaults when the file is missing or rejected. Parse is the single validation
 * path and signals every rule break as InvalidDataException; LoadOrFallback turns those, plus JSON
 * and I/O errors, into a logged fallback. The instance then answers runtime questions: where data
 * and logs live under LocalAppData, which icon file to load, and whether a URL belongs to the
 * profile for page-password use or page-width control, decided by comparing normalized document
 * keys built from DefaultUrl and every Documents entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FeishuDocViewer
{
    internal sealed class ViewerProfile
    {
        /// <summary>
        /// Parse rejects any other value, including a missing schemaVersion, which deserializes as
        /// 0.
        /// </summary>
        public const int SupportedSchemaVersion = 1;
        public const string RelativeConfigPath = @"Configs\ViewerProfile.json";

        /// <summary>
        /// Property names bind regardless of case, so "defaultUrl" fills DefaultUrl; trailing
        /// commas and comments in the file are accepted.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };
        /// <summary>
        /// One leading letter or digit plus up to 63 more of letters, digits, dot, underscore or
        /// hyphen, so 1 to 64 characters: "my.kit-1" passes, ".kit" and "" fail.
        /// </summary>
        private static readonly Regex InstanceIdPattern = new Regex(
            @"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// These setters double as the deserialization target; Parse reads raw values through them
        /// and returns a fresh normalized instance rather than the raw one.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string ProfileId { get; set; }
        public string DefaultUrl { get; set; }
        public string InstanceId { get; set; }
        public string WindowTitle { get; set; }
        public string WindowIconPath { get; set; }
        public string DataDirectory { get; set; }
        public string LogDirectory { get; set; }
        public string PagePassword { get; set; }
        public ViewerPageWidthControlOptions PageWidthControl { get; set; }
        public System.Collections.Generic.List<HelpDocumentEntry> Documents { get; set; }

        /// <summary>
        /// A blank path throws instead of falling back; otherwise a profile is always returned.
        /// </summary>
        public static ViewerProfile LoadOrFallback(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Viewer profile 路径不能为空。", "path");
            }
            // A missing file is not an error here: it is logged and the fallback profile is used.
            if (!File.Exists(path))
            {
                ViewerProfile fallback = CreateFallback();
                ViewerLog.Warning("未找到 Viewer profile: " + path + "，使用工具包兼容默认值。 ");
                return fallback;
            }

            // Only the four exception types in the filter fall back; any other exception
            // propagates to the caller.
            try
            {
                return Parse(File.ReadAllText(path));
            }
            catch (Exception exception) when (
                exception is InvalidDataException ||
                exception is JsonException ||
                exception is IOException ||
                exception is UnauthorizedAccessException)
            {
                ViewerProfile fallback = CreateFallback();
                ViewerLog.Warning("Viewer profile 无效: " + exception.Message + "，使用工具包兼容默认值。 ");
                return fallback;
            }
        }

        public static ViewerProfile Parse(string json)
        {
            // Whitespace-only text is rejected before deserializing.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidDataException("Viewer profile 为空。 ");
            }
            ViewerProfile raw;
            try
            {
                raw = JsonSerializer.Deserialize<ViewerProfile>(json, JsonOptions);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("Viewer profile 不是有效的 JSON。", exception);
            }
            // The JSON literal null deserializes to a null object, which is caught here.
            if (raw == null)
            {
                throw new InvalidDataException("无法读取 Viewer profile。 ");
            }
            if (raw.SchemaVersion != SupportedSchemaVersion)
            {
                throw new InvalidDataException(string.Format(
                    "不支持 Viewer profile 版本 {0}，当前只支持版本 {1}。",
                    raw.SchemaVersion,
                    SupportedSchemaVersion));
            }

            string profileId = NormalizeInstanceId(raw.ProfileId, "profileId");
            // Only a null instanceId falls back to profileId; an empty or whitespace instanceId is
            // kept and then fails the pattern.
            string instanceId = NormalizeInstanceId(raw.InstanceId ?? profileId, "instanceId");
            string windowTitle = string.IsNullOrWhiteSpace(raw.WindowTitle)
                ? "飞书帮助文档"
                : raw.WindowTitle.Trim();
            // Forward slashes become backslashes, so "icons/app.ico" is stored as "icons\app.ico",
            // the form ResolveWindowIconPath splits on.
            string windowIconPath = string.IsNullOrWhiteSpace(raw.WindowIconPath)
                ? null
                : raw.WindowIconPath.Trim().Replace('/', '\\');
            string defaultUrl;
            try
            {
                // A missing defaultUrl is handed on as an empty string, and ViewerUrl.Normalize
                // decides; its exception is rewrapped so Parse keeps one exception type.
                defaultUrl = ViewerUrl.Normalize(raw.DefaultUrl ?? string.Empty);
            }
            catch (ViewerCommandLineException exception)
            {
                throw new InvalidDataException("Viewer profile 的 defaultUrl 非法: " + exception.Message, exception);
            }
            // The default comes from the already validated profileId: "MyKit" gives
            // "MyKit\FeishuDocViewer". The log directory then defaults to the normalized data
            // directory.
            string dataDirectory = NormalizeRelativeDirectory(
                raw.DataDirectory,
                "dataDirectory",
                profileId + "\\FeishuDocViewer");
            string logDirectory = NormalizeRelativeDirectory(raw.LogDirectory, "logDirectory", dataDirectory);
            // A whitespace-only password counts as none; any other password is kept untrimmed.
            string pagePassword = string.IsNullOrWhiteSpace(raw.PagePassword) ? null : raw.PagePassword;
            ViewerPageWidthControlOptions pageWidthControl = ViewerPageWidthControlOptions.Normalize(raw.PageWidthControl);
            System.Collections.Generic.List<HelpDocumentEntry> documents = HelpDocumentCatalog.NormalizeDocuments(
                raw.Documents ?? new System.Collections.Generic.List<HelpDocumentEntry>());

            return new ViewerProfile
            {
                SchemaVersion = SupportedSchemaVersion,
                ProfileId = profileId,
                DefaultUrl = defaultUrl,
                InstanceId = instanceId,
                WindowTitle = windowTitle,
                WindowIconPath = windowIconPath,
                DataDirectory = dataDirectory,
                LogDirectory = logDirectory,
                PagePassword = pagePassword,
                PageWidthControl = pageWidthControl,
                Documents = documents
            };
        }

        /// <summary>
        /// These values match what Parse derives for profileId "FeishuDocsKit" with no title, icon
        /// or directories given.
        /// </summary>
        public static ViewerProfile CreateFallback()
        {
            return new ViewerProfile
            {
                SchemaVersion = SupportedSchemaVersion,
                ProfileId = "FeishuDocsKit",
                DefaultUrl = "https://docs-tenant.example/wiki/EAkswXcTTiyTwQk6PPEcMnvjnSb",
                InstanceId = "FeishuDocsKit",
                WindowTitle = "飞书帮助文档",
                WindowIconPath = null,
                DataDirectory = @"FeishuDocsKit\FeishuDocViewer",
                LogDirectory = @"FeishuDocsKit\FeishuDocViewer",
                PagePassword = null,
                PageWidthControl = ViewerPageWidthControlOptions.Normalize(null),
                Documents = new System.Collections.Generic.List<HelpDocumentEntry>()
            };
        }

        public string GetDataDirectoryPath()
        {
            // NormalizeRelativeDirectory rejects rooted paths, which keeps Path.Combine from
            // discarding the LocalAppData base.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataDirectory);
        }

        public string GetLogDirectoryPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LogDirectory);
        }

        // 自定义图标必须位于 Viewer 安装目录下；拒绝绝对路径、驱动器名和父级目录穿越。
        internal string ResolveWindowIconPath(string viewerBaseDirectory)
        {
            // No custom icon is not an error, and the base directory is not checked in that case.
            if (WindowIconPath == null)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(viewerBaseDirectory))
            {
                throw new ArgumentException("Viewer 安装目录不能为空。", "viewerBaseDirectory");
            }

            string relativePath = WindowIconPath;
            // Any colon is refused as well, which covers drive prefixes such as "C:".
            if (Path.IsPathRooted(relativePath) || relativePath.IndexOf(':') >= 0)
            {
                throw new InvalidDataException("windowIconPath 必须是 Viewer 安装目录下的相对路径。");
            }
            char[] invalidFileNameCharacters = Path.GetInvalidFileNameChars();
            // An empty segment, as in "a\\b.ico" or a trailing backslash, a "." or ".." segment,
            // or a segment with characters invalid in file names rejects the path, e.g.
            // "icons\..\x.ico".
            bool hasInvalidSegment = relativePath
                .Split('\\')
                .Any(segment => segment.Length == 0 ||
                                string.Equals(segment, ".", StringComparison.Ordinal) ||
                                string.Equals(segment, "..", StringComparison.Ordinal) ||
                                segment.IndexOfAny(invalidFileNameCharacters) >= 0);
            if (hasInvalidSegment)
            {
                throw new InvalidDataException("windowIconPath 包含不安全的路径片段。");
            }

            string extension = Path.GetExtension(relativePath);
            if (!string.Equals(extension, ".ico", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("windowIconPath 只支持 .ico 或 .png 文件。");
            }

            // The prefix ends in a separator so a sibling such as "C:\App2\x.ico" does not pass
            // for base "C:\App"; trimming first avoids a doubled separator when the base already
            // ends in one. The full-path comparison is a final containment check; the file's
            // existence is not tested here.
            string baseDirectory = Path.GetFullPath(viewerBaseDirectory);
            string normalizedBaseDirectory = baseDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            string prefix = normalizedBaseDirectory + Path.DirectorySeparatorChar;
            string candidatePath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
            if (!candidatePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("windowIconPath 不能指向 Viewer 安装目录之外。");
            }
            return candidatePath;
        }

        /// <summary>
        /// Yields no keys when no password is set, otherwise every profile document key.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyCollection<string> GetPagePasswordDocumentKeys()
        {
            if (string.IsNullOrWhiteSpace(PagePassword))
            {
                return Array.Empty<string>();
            }

            return GetProfileDocumentKeys();
        }

        internal bool IsPageWidthControlEnabled
        {
            // Null options mean disabled.
            get { return PageWidthControl?.Enabled == true; }
        }

        internal ViewerPageWidthMode GetDefaultPageWidthMode()
        {
            // Falls back to Full when no options are present.
            return PageWidthControl?.GetDefaultMode() ?? ViewerPageWidthMode.Full;
        }

        internal bool CanControlPageWidthFor(string url)
        {
            return IsPageWidthControlEnabled && IsProfileDocument(url);
        }

        /// <summary>
        /// Rebuilt on each call: DefaultUrl's key comes first, then each Documents key, with
        /// repeats dropped by ordinal comparison, so two URLs sharing a key appear once. Unlike the
        /// candidate URL in IsProfileDocument, these URLs are normalized without catching
        /// ViewerCommandLineException.
        /// </summary>
        private System.Collections.Generic.IReadOnlyCollection<string> GetProfileDocumentKeys()
        {
            System.Collections.Generic.List<string> documentKeys = new System.Collections.Generic.List<string>();
            System.Collections.Generic.HashSet<string> seenDocumentKeys =
                new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

            AddDocumentKey(DefaultUrl, documentKeys, seenDocumentKeys);
            foreach (HelpDocumentEntry document in Documents ?? new System.Collections.Generic.List<HelpDocumentEntry>())
            {
                AddDocumentKey(document.Url, documentKeys, seenDocumentKeys);
            }
            return documentKeys.AsReadOnly();
        }

        public bool CanUsePagePasswordFor(string url)
        {
            if (string.IsNullOrWhiteSpace(PagePassword))
            {
                return false;
            }

            return IsProfileDocument(url);
        }

        /// <summary>
        /// Membership is by document key, so differing URLs that normalize to the same key still
        /// match.
        /// </summary>
        private bool IsProfileDocument(string url)
        {
            System.Collections.Generic.IReadOnlyCollection<string> allowedDocumentKeys = GetProfileDocumentKeys();
            string documentKey;
            try
            {
                documentKey = ViewerUrl.GetDocumentKey(ViewerUrl.Normalize(url));
            }
            catch (ViewerCommandLineException)
            {
                // A URL that fails normalization is treated as not belonging to the profile
                // instead of throwing.
                return false;
            }

            return allowedDocumentKeys.Any(allowedDocumentKey =>
                string.Equals(allowedDocumentKey, documentKey, StringComparison.Ordinal));
        }

        private static string NormalizeInstanceId(string value, string name)
        {
            // Trimmed before matching, so " kit " is stored as "kit"; null becomes empty and
            // fails.
            string trimmed = value?.Trim() ?? string.Empty;
            if (!InstanceIdPattern.IsMatch(trimmed))
            {
                throw new InvalidDataException("Viewer profile 的 " + name + " 必须是 1-64 个字母、数字、点、下划线或连字符。");
            }
            return trimmed;
        }

        private static void AddDocumentKey(
            string url,
            System.Collections.Generic.List<string> documentKeys,
            System.Collections.Generic.HashSet<string> seenDocumentKeys)
        {
            string documentKey = ViewerUrl.GetDocumentKey(ViewerUrl.Normalize(url));
            if (seenDocumentKeys.Add(documentKey))
            {
                documentKeys.Add(documentKey);
            }
        }

        private static string NormalizeRelativeDirectory(string value, string name, string fallback)
        {
            // Blank input takes the fallback, which goes through the same checks.
            string directory = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            directory = directory.Replace('/', '\\');
            // Rooted paths, including "\data" after slash conversion, and any ".." segment are
            // refused.
            if (Path.IsPathRooted(directory) || directory.Split('\\').Any(segment => string.Equals(segment, "..", StringComparison.Ordinal)))
            {
                throw new InvalidDataException("Viewer profile 的 " + name + " 必须是 LocalAppData 下的相对目录。 ");
            }
            // Edge separators are stripped after the checks, so "data/x/" ends up as "data\x".
            return directory.Trim('\\');
        }
    }
}
