/*
 * Holds the pure rules for xref management: which operations change path format, when to reload,
 * how to compare files, and how many definitions each operation accepts. It also rejects entries
 * that must not be modified and computes the stored path for an operation. Every failed check
 * throws, and the message text is meant for the user.
 */
namespace Alrato.CAD.Kit.ExternalReferences.Management.Calculation;

using System;
using System.IO;
using Alrato.CAD.Kit.Delivery.Dependencies.Calculation;
using Alrato.CAD.Kit.Delivery.Dependencies.Models;
using Alrato.CAD.Kit.ExternalReferences.Management.Models;

public static class XrefManagementOperationRules {
	public static bool IsPathFormat(XrefManagementOperation operation) =>
		operation is XrefManagementOperation.AbsolutePath or XrefManagementOperation.RelativePath
			or XrefManagementOperation.NoPath;
	/// <summary>
	/// Any host state other than exactly "Unloaded" (compared case-sensitively) asks for a reload
	/// after relocating.
	/// </summary>
	public static bool ReloadAfterRelocate(string hostState) =>
		!string.Equals(hostState, "Unloaded", StringComparison.Ordinal);
	/// <summary>
	/// Both paths must be absolute. They are normalised and compared case-insensitively, so
	/// "C:\a\..\b.dwg" matches "c:\B.DWG".
	/// </summary>
	public static bool MatchesSelectedFile(string selectedFile, string loadedFile) =>
		DependencyPathRules.IsAbsolute(selectedFile) && DependencyPathRules.IsAbsolute(loadedFile) &&
		string.Equals(Path.GetFullPath(selectedFile), Path.GetFullPath(loadedFile), StringComparison.OrdinalIgnoreCase);
	public static void ValidateCount(XrefManagementOperation operation, int count) {
		if (!Enum.IsDefined(typeof(XrefManagementOperation), operation))
			throw new ArgumentOutOfRangeException(nameof(operation));
		// Since && binds tighter than ||, a count of zero always throws, path-format operations
		// accept larger counts, and every other operation needs exactly one.
		if (count == 0 || !IsPathFormat(operation) && count != 1)
			throw new ArgumentException("请选择外参；重定位、重载、卸载和拆离每次只允许一个定义。");
	}

	/// <summary>
	/// Checks run in order (kind, then nesting, then a non-empty diagnostic), and the first failing
	/// one throws.
	/// </summary>
	public static void RequireMutable(DependencyEntry entry) {
		if (entry.Kind != DependencyKind.Dwg)
			throw new NotSupportedException("图像本期只检查，不修改。");
		if (entry.IsNested)
			throw new NotSupportedException("嵌套从属外参由所属源图管理，本次只展示。");
		if (entry.Diagnostic.Length > 0)
			throw new NotSupportedException("依赖读取不完整：" + entry.Diagnostic);
	}

	public static string BuildPath(XrefManagementOperation operation, string drawingFile, string targetFile) {
		if (!DependencyPathRules.IsAbsolute(targetFile))
			throw new ArgumentException("目标必须是明确绝对路径。");
		// The target is normalised once, and the extension check, self-reference check and
		// returned path all use that normalised form.
		string fullTarget = Path.GetFullPath(targetFile);
		if (!string.Equals(Path.GetExtension(fullTarget), ".dwg", StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("目标必须是 DWG 文件。");
		// The self-reference check runs only when the drawing path is absolute, so an unsaved or
		// relative drawing skips it.
		if (DependencyPathRules.IsAbsolute(drawingFile) &&
			string.Equals(Path.GetFullPath(drawingFile), fullTarget, StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("不能将主图引用为自身外参。");
		// Relocate stores the full absolute target just as AbsolutePath does.
		return operation switch {
			XrefManagementOperation.AbsolutePath or XrefManagementOperation.Relocate => fullTarget,
			XrefManagementOperation.RelativePath => DependencyPathRules.Relative(drawingFile, fullTarget),
			XrefManagementOperation.NoPath => DrawingSame(drawingFile, fullTarget),
			_ => throw new ArgumentOutOfRangeException(nameof(operation))
		};
	}
	/// <summary>
	/// Returns only the file name, and only when the target sits in the drawing's own folder. For
	/// example, drawing D:\p\main.dwg with target D:\P\x.dwg gives "x.dwg", while D:\q\x.dwg
	/// throws. An empty drawing directory always throws.
	/// </summary>
	static string DrawingSame(string drawingFile, string targetFile) {
		string drawingDirectory = DependencyPathRules.DrawingDirectory(drawingFile);
		if (drawingDirectory.Length == 0 || !string.Equals(
			drawingDirectory, Path.GetDirectoryName(targetFile), StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("无路径模式仅允许已核实的主图同目录文件。");
		return Path.GetFileName(targetFile);
	}
}
