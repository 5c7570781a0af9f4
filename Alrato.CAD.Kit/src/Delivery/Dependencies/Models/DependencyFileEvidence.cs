namespace Alrato.CAD.Kit.Delivery.Dependencies.Models;

// 宿主文件观察。
public sealed record DependencyFileEvidence(
    string Path,
    DependencyFileStatus Status,
    long Length,
    long LastWriteUtcTicks,
    string Reason);
