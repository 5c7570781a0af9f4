using System.Windows;

namespace SoldaTor.CAD.Kit.UI
{
    /// <summary>
    /// 对话框注册中心:将 ViewModel 类型映射到它对应的 Window。
    ///
    /// 设计要点:
    /// - Kit / service 层按 ViewModel 类型寻找 Window，而不是直接 new Window 或调用
    ///   <c>window.ShowDialog()</c>。
    /// - 下游插件通过 <see cref="Register"/> / <see cref="Register{TViewModel}(System.Func{TViewModel, Window})"/>
    ///   告知目标 Window 类型即可。
    /// </summary>
    public interface IDialogRegistry
    {
        /// <summary>
        /// 注册 ViewModel <typeparamref name="TViewModel"/> 对应的 Window 类型为 <typeparamref name="TWindow"/>。
        /// </summary>
        void Register<TViewModel, TWindow>()
            where TViewModel : class
            where TWindow : Window;

        /// <summary>
        /// 注册 ViewModel <typeparamref name="TViewModel"/> 对应的 Window 由 <paramref name="factory"/>
        /// 接手创建。
        /// </summary>
        void Register<TViewModel>(System.Func<TViewModel, Window> factory)
            where TViewModel : class;
    }
}
