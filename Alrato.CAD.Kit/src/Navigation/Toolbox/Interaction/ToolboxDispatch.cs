/*
 * Turns a toolbox click into a queued CAD command after a chain of checks, and reports the outcome
 * as a result instead of throwing. The tool must exist in the catalogue and be available on the
 * platform. A drawing must exist, still be current and have no command running. The
 * current-drawing and CMDACTIVE checks run again after focus is handed back to the drawing,
 * because that step can change either.
 */
using System;
using System.Diagnostics;
using Alrato.CAD.Kit.Navigation.Toolbox.Models;

namespace Alrato.CAD.Kit.Navigation.Toolbox.Interaction
{
    internal sealed class ToolboxDispatch
    {
        /// <summary>
        /// Called on every send, so the target is taken from the state at click time.
        /// </summary>
        private readonly Func<IToolboxCommandTarget?> _target;
        private readonly string _platform;

        internal ToolboxDispatch(Func<IToolboxCommandTarget?> target, string platform)
        {
            _target = target;
            _platform = platform;
        }

        // 命令名只从目录读取，不把用户文本当命令使用。
        internal ToolboxDispatchResult Send(string toolId)
        {
            var tool = ToolboxCatalog.Find(toolId);
            if (tool is null) return new(false, "未找到此工具，请重新打开工具箱。");
            var why = tool.UnavailableReason(_platform);
            // An empty reason means the tool is available.
            if (why.Length > 0) return new(false, why);
            try
            {
                var target = _target();
                if (target is null) return new(false, "当前没有活动图纸；可继续浏览和查看说明。");
                if (!target.IsCurrent) return new(false, "活动图纸已切换，请重新点击工具。");
                var active = target.CommandActive;
                if (active != 0) return new(false, $"CAD 正在执行命令（CMDACTIVE={active}），请结束后重试；本次未发送。");
                target.PrepareDrawingActivation();
                if (!target.IsCurrent) return new(false, "活动图纸已切换，本次未发送。");
                active = target.CommandActive;
                if (active != 0) return new(false, $"CAD 已进入其他命令（CMDACTIVE={active}），本次未发送。");
                // The catalogue's command name is queued, never the incoming id.
                target.Queue(tool.InteractiveCommandName);
                return new(true, $"已发送：{tool.Title}");
            }
            catch (Exception ex)
            {
                // Any exception from the target, including the rechecks inside Queue, becomes a
                // failed result with its message.
                Debug.WriteLine($"[FsCadTools] dispatch failed {toolId}: {ex}");
                return new(false, $"工具未能发送：{ex.Message}");
            }
        }
    }
}
