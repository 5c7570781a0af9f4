using SoldaTor.OperateWizard.Abstractions;
using SoldaTor.OperateWizard.Resources;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
namespace SoldaTor.OperateWizard.Toolsets;

/// <summary>A directory entry: a command together with where (if anywhere) it is used.</summary>
[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class ToolboxDirectoryItem
{
    internal ToolboxDirectoryItem(ToolboxCommandDefinition command, string path,
        IReadOnlyList<ToolboxCommandLocation> locations)
    {
        Command = command;
        FilePath = path;
        Locations = locations;
        // A native command missing from the catalog falls back to its dispatch id.
        CommandText = command.Source != ToolboxCommandSource.AutoCadNative
            ? command.DispatchId
            : CadToolsetsCatalog.Find(command.DispatchId)?.CommandText ?? command.DispatchId;
    }

    public ToolboxCommandDefinition Command { get; }
    public IReadOnlyList<ToolboxCommandLocation> Locations { get; }
    public string FilePath { get; }

    /// <summary>The command text: the catalog's text for a native command, otherwise the dispatch id.</summary>
    public string CommandText { get; }
    public bool IsLisp => Command.Source == ToolboxCommandSource.LocalLisp;
    /// <summary>
    /// Only LSP entries placed on no button can be removed.
    /// </summary>
    public bool CanRemove => IsLisp && Locations.Count == 0;
    public string Source => Command.Source switch
    {
        ToolboxCommandSource.AutoCadNative => "AutoCAD 原生",
        ToolboxCommandSource.LocalLisp => "本机 LSP",
        ToolboxCommandSource.LightningCad => "LightningCAD",
        _ => "已有命令",
    };
    public string Label => Command.Title + " · " + Source;
    public string Usage => Locations.Count == 0 ? "尚无按钮使用" : $"使用位置（{Locations.Count}）";
    public IEnumerable<string> PlacementLabels => Locations.Select(location =>
        $"{location.ProfileTitle} / {location.PageTitle} / {location.GroupTitle} / {location.ButtonTitle}" +
        (location.IsHidden ? "（已隐藏）" : ""));

    internal bool Matches(string query)
    {
        // Null fields never match. An empty query matches every item.
        bool Contains(string? value) => value is not null && value.IndexOf(query,
            StringComparison.OrdinalIgnoreCase) >= 0;
        return Contains(Command.Title) || Contains(CommandText) || Contains(Command.DispatchId) || Contains(FilePath) ||
            Locations.Any(location => Contains(location.ButtonTitle));
    }
}

/// <summary>The load state of a local LSP file, with an optional message.</summary>
public sealed class ToolboxLispStatus
{
    public ToolboxLispStatus(ToolboxLispState state, string message = "")
    {
        State = state;
        Message = message;
    }

    public ToolboxLispState State { get; }
    public string Message { get; }
}

/// <summary>
/// Reads a local LSP source file and reports the names it defines as commands (<c>defun c:name</c>).
/// It only scans lexical tokens: it never evaluates or executes a file. Quoted forms are skipped so their
/// contents are not misread as command definitions.
/// </summary>
public static class ToolboxLispReader
{
    /// <summary>
    /// throwOnInvalidBytes is true, so malformed bytes raise DecoderFallbackException and trigger
    /// the GBK fallback instead of being silently replaced.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Alternatives are tried in order: block comment ";| … |;", line comment, string with
    /// backslash escapes, then a single paren or quote, then an atom. Unterminated comments and
    /// strings run to the end of text, so they cannot leak into later tokens.
    /// </summary>
    private static readonly Regex LispTokens = new(
        "(?<comment>;\\|[\\s\\S]*?(?:\\|;|\\z)|;[^\\r\\n]*)" +
        "|\"(?:\\\\(?:[\\s\\S]|\\z)|[^\"\\\\])*(?:\"|\\z)" +
        "|[()']" +
        "|[^\\s()'\";]+",
        RegexOptions.CultureInvariant);

    public static IReadOnlyList<string> ReadCommandNames(string path)
    {
        // An invalid path throws before any file access.
        if (!ToolboxLispFile.TryNormalizePath(path, out var normalized))
        {
            throw new InvalidOperationException(ToolboxLispFile.InvalidPathMessage);
        }

        // Strict UTF-8 first; on a decoding failure fall back to GBK (code page 936).
        string text;
        try
        {
            text = File.ReadAllText(normalized, Utf8);
        }
        catch (DecoderFallbackException)
        {
            // Taken straight from the provider, so no global encoding registration is needed.
            text = File.ReadAllText(normalized, System.Text.CodePagesEncodingProvider.Instance.GetEncoding(936)!);
        }

        var names = new List<string>();
        // Deduplicated case-insensitively. The first spelling seen is the one kept.
        var discovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The previous two tokens, so that "(", "defun", "c:name" is recognized at the third
        // token.
        string? grandparent = null;
        string? parent = null;
        var quoteNext = false;
        var quotedDepth = 0;
        foreach (Match match in LispTokens.Matches(text))
        {
            if (match.Groups["comment"].Success) continue;
            var token = match.Value;

            // A quoted expression (including a quote following an opening parenthesis) is data.
            if (quotedDepth > 0)
            {
                if (token == "(") quotedDepth++;
                else if (token == ")") quotedDepth--;
                continue;
            }

            // Consumes the quoted target. "(" starts a quoted list, a further "'" keeps quoting,
            // and an atom is simply dropped.
            if (quoteNext)
            {
                if (token == "(") quotedDepth = 1;
                quoteNext = token == "'";
                continue;
            }

            // The parent and grandparent are reset so the quote form cannot chain into a defun
            // match. For example, "'(defun c:x ...)" reports nothing.
            if (token == "'" || (parent == "(" && StringComparer.OrdinalIgnoreCase.Equals(token, "quote")))
            {
                quoteNext = true;
                grandparent = null;
                parent = null;
                continue;
            }

            if (grandparent == "(" && parent is not null &&
                (StringComparer.OrdinalIgnoreCase.Equals(parent, "defun") ||
                 StringComparer.OrdinalIgnoreCase.Equals(parent, "defun-q")) &&
                token.StartsWith("c:", StringComparison.OrdinalIgnoreCase))
            {
                // Strips "c:". A bare "c:" yields an empty name, which IsValidName rejects.
                var name = token[2..];
                if (ToolboxUserCommand.IsValidName(name) && discovered.Add(name))
                {
                    names.Add(name);
                }
            }

            grandparent = parent;
            parent = token;
        }
        // Names are returned in the order they first appear in the file.
        return names;
    }
}

/// <summary>A named group on a page, holding its entries (each entry references a command).</summary>
[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class ToolboxGroupState
{
    /// <summary>
    /// A new 32-character hex id without hyphens. Deserialized values overwrite it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public List<ToolboxEntryState> Entries { get; set; } = [];

    /// <summary>
    /// A deep copy that keeps the group and entry ids, so the copy still refers to the same
    /// entries.
    /// </summary>
    internal ToolboxGroupState Copy() => new()
    {
        Id = Id,
        Title = Title,
        Entries = Entries.Select(entry => entry.Copy()).ToList(),
    };
}

/// <summary>One button on a page: a command, shown in small or large size.</summary>
[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class ToolboxEntryState
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CommandId { get; set; } = "";

    public string? Label { get; set; }

    /// <summary>True for a large button; false for a compact one.</summary>
    public bool IsLarge { get; set; }

    internal ToolboxEntryState Copy() => new()
    {
        Id = Id,
        CommandId = CommandId,
        Label = Label,
        IsLarge = IsLarge,
    };
}

/// <summary>
/// A preview of one page's tab under the toolbox settings, with a description of the effective values.
/// </summary>
public sealed class ToolboxSettingsPreview
{
    internal ToolboxSettingsPreview(ToolboxUserState settings, ToolboxPageState page, double layoutLimit)
    {
        // The layout limit caps the preferred width. For example, a preferred 120 with a limit of
        // 96 gives 96 and adds the limit note.
        Width = Math.Min(settings.NavigationWidth, layoutLimit);
        Title = page.Title;
        Icon = page.IconId;
        Presentation = ToolboxTabPresentation.Create(settings, page, Width);
        // Inherit resolves to the toolbox default. The result must appear in DisplayModes and
        // IconPlacements, or First throws.
        var mode = page.DisplayMode == ToolboxTabDisplayMode.Inherit ? settings.DisplayMode : page.DisplayMode;
        var placement = page.IconPlacement == ToolboxIconPlacement.Inherit ? settings.IconPlacement : page.IconPlacement;
        Description = $"当前页：{Title}\n" +
            $"页面栏 {Width:0.#}，首选宽度 {settings.NavigationWidth:0.#}；" +
            $"页签最小高度 {Presentation.MinimumHeight:0.#}，工具箱默认 {settings.DefaultTabMinimumHeight:0.#}。\n" +
            $"{CadToolsetsViewModel.DisplayModes.First(option => option.Value == mode).Label}，" +
            $"图标在{CadToolsetsViewModel.IconPlacements.First(option => option.Value == placement).Label}。" +
            (page.MinimumHeight is null && page.DisplayMode == ToolboxTabDisplayMode.Inherit &&
             page.IconPlacement == ToolboxIconPlacement.Inherit
                ? " 本页继承工具箱默认值。"
                : " 本页单独设置的项目优先生效。") +
            (Width < settings.NavigationWidth ? " 当前面板宽度限制了页面栏。" : "") +
            (Presentation.IsCompact ? " 当前为单字窄栏。" : "");
    }

    public double Width { get; }
    public string Title { get; }
    public string Icon { get; }
    public bool IsSelected => true;
    public ToolboxTabPresentation Presentation { get; }
    public string Description { get; }
}

/// <summary>Where a command is placed: the page and group reached through a named profile.</summary>
public sealed class ToolboxCommandLocation
{
    internal ToolboxCommandLocation(ToolboxProfileState profile, ToolboxPageState page,
        ToolboxGroup group, ToolboxEntry entry, string buttonTitle)
    {
        ProfileId = profile.Id;
        ProfileTitle = profile.Name;
        PageId = page.Id;
        PageTitle = page.Title;
        GroupId = group.Id;
        GroupTitle = group.Title;
        EntryId = entry.Id;
        ButtonTitle = buttonTitle;
        // The titles and hidden flag are captured now, so later edits to the page are not
        // reflected.
        IsHidden = page.HiddenEntryIds.Contains(entry.Id);
    }

    public string ProfileId { get; }
    public string ProfileTitle { get; }
    public string PageId { get; }
    public string PageTitle { get; }
    public string GroupId { get; }
    public string GroupTitle { get; }
    public string EntryId { get; }
    public string ButtonTitle { get; }
    public bool IsHidden { get; }
}

/// <summary>
/// A toolbox command that runs a user command by name, optionally bound to a local LSP file.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class ToolboxUserCommand
{
    internal const string IdPrefix = "user:";

    public string Id { get; set; } = "";

    /// <summary>The id of the bound local LSP file, if any.</summary>
    public string? LispFileId { get; set; }

    /// <summary>The command name to run.</summary>
    public string CommandName { get; set; } = "";

    /// <summary>
    /// A valid name contains at least one letter or digit, and only letters, digits and the symbols
    /// <c>.</c> <c>:</c> <c>-</c> <c>_</c> <c>+</c>.
    /// </summary>
    public static bool IsValidName(string? name) =>
        !string.IsNullOrEmpty(name) &&
        name.Any(char.IsLetterOrDigit) &&
        name.All(character => char.IsLetterOrDigit(character) || character switch
        {
            '.' or ':' or '-' or '_' or '+' => true,
            _ => false,
        });

    /// <summary>
    /// Copies the id too, so the copy stands for the same command.
    /// </summary>
    internal ToolboxUserCommand Copy() => new()
    {
        Id = Id,
        CommandName = CommandName,
        LispFileId = LispFileId,
    };
}

/// <summary>
/// A registered local .lsp file.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
public sealed class ToolboxLispFile
{
    /// <summary>
    /// Keeps the id so that load state keyed by file id still applies to the copy.
    /// </summary>
    internal ToolboxLispFile Copy() => new()
    {
        Id = Id,
        Path = Path,
    };

    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>The absolute source path on the user's machine.</summary>
    public string Path { get; set; } = "";

    internal const string InvalidPathMessage = "请选择盘符绝对路径下的本机 .lsp 文件。";

    /// <summary>
    /// Accepts an absolute local path (no network share) to a .lsp file and gives its full form.
    /// </summary>
    public static bool TryNormalizePath(string? path, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(path) || path!.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal) || !System.IO.Path.IsPathRooted(path)
            || !string.Equals(System.IO.Path.GetExtension(path), ".lsp", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            normalized = System.IO.Path.GetFullPath(path);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            return false;
        }
    }
}

/// <summary>
/// Loads local LSP files and runs external commands in the CAD host.
/// </summary>
public interface ICadToolsetsExternalCommands
{
    /// <summary>Raised when a local file's load state changes.</summary>
    event EventHandler LispStateChanged;

    /// <summary>Raised when the active document changes.</summary>
    event EventHandler ActiveDocumentChanged;

    /// <summary>Returns the load state of the file at the given path.</summary>
    ToolboxLispStatus GetLispStatus(string fileId, string path);

    /// <summary>Forgets the load state of a file.</summary>
    void InvalidateLisp(string fileId);

    /// <summary>Requests that the file at the given path be loaded.</summary>
    CommandDispatchResult RequestLispLoad(string fileId, string path);

    /// <summary>Requests that the file be loaded and the command run.</summary>
    CommandDispatchResult RequestLispLoadAndRun(string fileId, string path, string commandName);

    /// <summary>Runs an external command, optionally from a given file.</summary>
    CommandDispatchResult DispatchExternal(string commandName, string? fileId = null, string? path = null);
}

/// <summary>The load state of a local LSP file.</summary>
public enum ToolboxLispState
{
    /// <summary>The file is not loaded.</summary>
    NotLoaded,

    /// <summary>A load was requested and is pending.</summary>
    Loading,

    /// <summary>The file is loaded.</summary>
    Loaded,

    /// <summary>The last load attempt failed.</summary>
    Failed,
}
