/*
 * Plain records that carry an isolation plan, per-layer restore inputs and decisions, and the
 * summary count between LayerIsolationService and the commands.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Layers.Isolation.Models;

/// <summary>保留图形后，其余当前可编辑层拆为可关闭与保护两类。</summary>
public sealed record LayerIsolationPlan(IReadOnlyList<string> CloseKeys, IReadOnlyList<string> ProtectedNames);

/// <summary>单层恢复判定输入。</summary>
public sealed record LayerRestoreInput(
    string Key, string Name, bool Exists, bool IsOff, bool OriginalIsOff, bool ExternallyChanged, bool CanWrite);

/// <summary>恢复判定。</summary>
public enum LayerRestoreDisposition { Restore, AlreadyRestored, Missing, Conflict }

/// <summary>
/// Key and Name are kept separate because a missing layer is not matched by name, and the command
/// prints both.
/// </summary>
public sealed record LayerRestoreDecision(string Key, string Name, LayerRestoreDisposition Disposition);

/// <summary>写入或恢复后的摘要；UI 与命令行共用。</summary>
public sealed record LayerIsolationResult(int ChangedLayers, bool HasActiveSession);
