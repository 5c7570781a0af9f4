/*
 * Named, timestamped restore point that can be restored on demand.
 */
using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// 记录还原点
    /// </summary>
    public interface IRecordRestorePoint
    {
        void Restore();
        string Name { get; }
        DateTime Time { get; }
    }
}
