using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 运行环境说明
    /// 这里我们用的是 单例
    /// 0，为什么使用环境
    /// 用于查找和调用方法
    /// 1，应用有哪些环境
    /// 2，什么时候初始化app环境
    /// 3，如何初始化一个app环境（反射过程）
    /// </summary>
    public class LcRuntime
    {
        public LcRuntime()
        {

        }
        /// <summary>
        /// 可执行文件集合
        /// </summary>
        public static List<string> RegistAssemblies = new List<string>() { "AlbeDor.Drawing.Actions", "AlbeDor.Model", "AlbeDor.Component.Actions" };
    }
}
