/// <summary>
/// 组件版本orcategory类型
/// </summary>
public enum Com_Cate_Type_Enum
{
    //系统维护类型
    Sys,
    //公共
    Com,
    //个人维护组件
    Self,
    //全部类型
    All
}
