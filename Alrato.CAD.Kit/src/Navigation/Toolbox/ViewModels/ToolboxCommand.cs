/*
 * Wraps two delegates as an ICommand for toolbox buttons; a missing canExecute means always
 * executable, and Execute checks CanExecute again before running.
 */
using System;
using System.Windows.Input;

namespace Alrato.CAD.Kit.Navigation.Toolbox.ViewModels
{
    /// <summary>
    /// 工具箱面板按钮所需的最小 ICommand。
    /// 单线程 UI 线程使用，无并发语义。
    /// </summary>
    internal sealed class ToolboxCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        internal ToolboxCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute ?? (_ => true);
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute(parameter);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter)) _execute(parameter);
        }

        /// <summary>
        /// Nothing else raises this event, so bound buttons re-query CanExecute only when Refresh
        /// is called.
        /// </summary>
        internal void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
