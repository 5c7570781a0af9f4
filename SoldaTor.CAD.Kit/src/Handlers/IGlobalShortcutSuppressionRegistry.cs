/*
 * Contract that lets several independent parties each contribute a predicate for suppressing
 * global shortcuts.
 */
using System;

namespace SoldaTor.CAD.Kit.Handlers
{
    public interface IGlobalShortcutSuppressionRegistry
    {
        /// <summary>
        /// 注册抑制判断。返回一个 IDisposable，Dispose 后自动移除。
        /// </summary>
        IDisposable Register(Func<bool> isSuppressed);

        /// <summary>当前是否有任何注册者请求抑制。</summary>
        bool IsSuppressed { get; }
    }
}
