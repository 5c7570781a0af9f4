using System;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 添加构件参数的操作接口
    /// </summary>
    public interface IComParamUserControl
    {
        /// <summary>
        /// 初始化方法
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        void Init(string name, object value);
        /// <summary>
        /// 取得参数的方法
        /// </summary>
        /// <returns></returns>
        Tuple<string,object> GetParameter();
    }
}
