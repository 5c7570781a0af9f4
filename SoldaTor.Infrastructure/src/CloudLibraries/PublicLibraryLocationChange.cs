/*
 * Drives a change of the public library root. The user picks a folder or one is supplied; it is
 * inspected on a worker thread; a prompt built from the inspection asks for a choice. Only after
 * confirmation is the folder prepared, optionally filled with the standard sample, and saved as
 * the new root. The revision goes to EnsureRevision before inspecting and before preparing, and to
 * SetRootPathIfUnchanged at the end. Callbacks supply folder picking, confirmation, sample import
 * and an optional last veto.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// Dialog text and choices, all derived from four flags in the constructor.
    /// </summary>
    public sealed class PublicLibraryLocationPrompt
    {
        internal PublicLibraryLocationPrompt(string rootPath, bool isCurrent, bool canImport, bool corrected)
        {
            RootPath = rootPath;
            // The empty-library choice appears only when the target can be imported into and is
            // not already the current root.
            ShowEmptyChoice = canImport && !isCurrent;
            ShowChooseAgain = corrected;
            // With isCurrent the dialog only confirms. With an importable new target it offers the
            // sample import. Otherwise it offers to use the location. With isCurrent and canImport
            // both true, ShowEmptyChoice is false and the title is the current-location one.
            Title = isCurrent ? "当前公共库位置"
                : ShowEmptyChoice ? "准备公共库" : "使用此位置";
            const string empty = "这里还没有本地资料。可以导入软件自带的板材、节点和收边资料，或从空库开始。";
            PrimaryChoice = ShowEmptyChoice ? PublicLibraryLocationChoice.ImportSample
                : PublicLibraryLocationChoice.UseLocation;
            PrimaryText = isCurrent ? "确定" : ShowEmptyChoice ? "导入标准样例" : "使用此位置";
            // The prefix explains that a folder inside the library was chosen and the shown root
            // was corrected upward.
            string prefix = corrected
                ? "你选中了公共库里的资料文件夹。下面显示的是公共库的位置。\n\n"
                : string.Empty;
            Description = prefix + (isCurrent ? "当前正在使用这个位置。"
                : ShowEmptyChoice ? empty : "这里和原位置的现有内容都会保留。");
        }
        public string RootPath { get; }
        public string Title { get; }
        public string Description { get; }
        public string PrimaryText { get; }
        public PublicLibraryLocationChoice PrimaryChoice { get; }
        public bool ShowEmptyChoice { get; }
        public bool ShowChooseAgain { get; }
    }

    /// <summary>公共库位置变更：先检查所选位置并请用户确认，确认后再保存新位置。</summary>
    public sealed class PublicLibraryLocationChange
    {
        private readonly PublicLibraryWorkspaceStore _workspace;
        private readonly DefaultPublicLibraryInitializer _initializer;
        public const string PickerTitle = "选择公共库位置（选择已有公共库，或用空文件夹开始）";

        public PublicLibraryLocationChange(PublicLibraryWorkspaceStore workspace, DefaultPublicLibraryInitializer initializer)
        {
            _workspace = workspace;
            _initializer = initializer;
        }

        public async Task<(bool Changed, bool Initialized, StandardSampleImportResult Sample)?>
            RunAsync(
                string currentRoot,
                string revision,
                string candidatePath,
                Func<string, string> pickFolder,
                Func<PublicLibraryLocationPrompt, PublicLibraryLocationChoice> confirm,
                Func<string, Task<StandardSampleImportResult>> importSample,
                Func<Task<bool>> beforeApply = null)
        {
            // A supplied candidate skips the first picker. A null from the picker ends the loop,
            // and the method returns null.
            string selectedPath = candidatePath ?? pickFolder(currentRoot);
            while (selectedPath != null)
            {
                ((string resolvedPath, string localPath, bool isWorkspace, bool canImport) target, bool corrected) inspection =
                    await Task.Run(() =>
                        {
                            _workspace.EnsureRevision(revision);
                            string localSelection;
                            // A non-null localSelection from InspectSelection marks the chosen
                            // path as corrected to the library root.
                            return (_initializer.InspectSelection(selectedPath, currentRoot, out localSelection),
                                localSelection != null);
                        });
                var target = inspection.target;
                bool corrected = inspection.corrected;
                // The target is current only if it is a workspace, the revision is non-empty, and
                // its path equals the current root ignoring case and trailing separators. For
                // example, currentRoot D:\Lib\ matches a resolved D:\Lib.
                bool isCurrent = target.isWorkspace && revision.Length > 0
                    && string.Equals(target.resolvedPath, currentRoot?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase);
                // Reselecting the current root without a correction returns unchanged, without
                // prompting.
                if (isCurrent && !corrected)
                    return (false, false, null);
                PublicLibraryLocationChoice choice = confirm(
                    new PublicLibraryLocationPrompt(target.resolvedPath, isCurrent,
                        target.canImport, corrected));
                // Choose-again reopens the picker at the resolved path. Cancelling that picker
                // returns null through the loop condition.
                if (choice == PublicLibraryLocationChoice.ChooseAgain)
                {
                    selectedPath = pickFolder(target.resolvedPath);
                    continue;
                }
                if (choice == PublicLibraryLocationChoice.Cancel)
                    return null;
                // A corrected pick of the current root was only shown for information, so nothing
                // changes.
                if (isCurrent)
                    return (false, false, null);
                // A false from beforeApply returns null, the same as Cancel.
                if (beforeApply != null && !await beforeApply())
                    return null;
                bool shouldImport = choice == PublicLibraryLocationChoice.ImportSample;
                // Import and start-empty both prepare local content. UseLocation does not.
                bool prepareLocal = shouldImport || choice == PublicLibraryLocationChoice.StartEmpty;
                await Task.Run(() =>
                {
                    // The revision and the target are checked again after confirmation, because
                    // the prompt may have been open a long time.
                    _workspace.EnsureRevision(revision);
                    (string resolvedPath, string localPath, bool isWorkspace, bool canImport) latest =
                        _initializer.InspectWorkspace(target.resolvedPath, currentRoot, !target.isWorkspace);
                    // The confirmed choice must still fit the target. If a folder gained content
                    // after the prompt and now reports canImport false while ImportSample was
                    // chosen, this throws.
                    if (latest.canImport != prepareLocal)
                        throw new InvalidOperationException("所选位置的资料在确认后发生变化，请重新检查。");
                    // Import only creates the root folder, and the importSample callback fills it.
                    // Start-empty prepares the Local folder instead.
                    if (shouldImport) Directory.CreateDirectory(latest.resolvedPath);
                    else if (prepareLocal) _initializer.PrepareEmptyLocal(latest.localPath);
                });
                StandardSampleImportResult sample = shouldImport
                    ? await importSample(target.resolvedPath) : null;
                try
                {
                    // The root is saved last, after any import, with the revision passed along for
                    // the unchanged check.
                    await Task.Run(() => _workspace.SetRootPathIfUnchanged(
                        target.resolvedPath, revision));
                }
                catch (Exception ex) when (sample != null)
                {
                    // When a sample was already imported, a save failure is rewrapped to say where
                    // the sample landed and to append any cleanup or presentation warnings.
                    // Without a sample, the original exception passes through.
                    throw new IOException(
                        "标准样例已导入“" + sample.LocalPath + "”，公共库位置保存失败："
                        + ex.Message + sample.CleanupWarning + sample.PresentationWarning, ex);
                }
                // Initialized reports whether local content was prepared, whether by import or
                // empty.
                return (true, prepareLocal, sample);
            }
            return null;
        }
    }
}
