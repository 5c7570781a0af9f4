using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IComSelectManager:IWindow
    {
        event Action OnInit;
        /// <summary>
        /// 确定事件，尺寸或SOLID或二维轮廓的变化
        /// 只用于外部加载组件管理界面中存储每一次操作后的组件库、组件类型、组件名、显示模式数据。
        /// </summary>
        event Action Confirm;
        /// <summary>
        /// 组件发生了变化
        /// </summary>
        event Action DefChanged;
        /// <summary>
        /// 确认事件，只有当组件发生变化后才确认
        /// </summary>
        event Action ConfirmByDK;
        /// <summary>
        /// 加载参数值
        /// </summary>
        /// <param name="paramValues">KeyValue对,字典类型</param>
        void LoadParams(Dictionary<string, object> paramValues);
        /// <summary>
        /// 加载草图的数据源
        /// </summary>
        /// <param name="lastShape2dProSour">举行的量图来源</param>
        /// <param name="lastSolid3dProSour">SOLID的量图来源</param>
        /// <param name="definition"></param>
        void LoadGeoSource(Shape2dProviderSource lastShape2dProSour,Solid3dProviderSource lastSolid3dProSour,LcComponentDefinition definition);
        /// <summary>
        /// 获取最后一次定义保存的KEYVALUE参数值
        /// </summary>
        /// <returns></returns>
        Dictionary<string, object> GetLastDefParams();

        /// <summary>
        /// Source from the last saved definition, paired with GetLastDefParams.
        /// </summary>
        Shape2dProviderSource GetLastShape2dProSour();

        /// <summary>
        /// 3D source from the last saved definition.
        /// </summary>
        Solid3dProviderSource GetLastSolid3dProSour();

        /// <summary>
        /// Component definition from the last saved operation, read together with the other GetLast
        /// values.
        /// </summary>
        LcComponentDefinition GetLastComDef();
        /// <summary>
        /// 获取按键盘命令状态
        /// </summary>
        /// <returns></returns>
        string GetNumberType();
        /// <summary>
        /// 获取堆叠文字描述
        /// </summary>
        /// <returns></returns>
        string GetStackWidth();
    }
}
