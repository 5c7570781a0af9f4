/*
 * Holds one process-wide Jot tracker that stores state as JSON files under
 * PathHelper.UserProfileDir, so PathHelper must be initialized first.
 */
using Jot;
using Jot.Storage;
using Alrato.Core.Utils;

namespace Alrato.Core
{
    /// <summary>
    /// Jot 持久化管理器（单例）
    /// </summary>
    public static class PersistenceManager
    {
        public static Tracker Tracker { get; } = new(new JsonFileStore(PathHelper.UserProfileDir));
    }
}
