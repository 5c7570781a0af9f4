/// <summary>
/// 树节点类型
/// </summary>
public enum TreeNodeType_Enum
{
    //用户节点
    UserType = 0,
    //组件库
    Lib=1,
    //组件版本
    MajorName=2,
    //类型节点
    CategoryName=3,
    //子类型节点
    SubCategoryName =4,
    //个人维护组件
    SelfSubCategoryName=5,
    //最常用组件节点
    CommonlyUsedCom=6,
}
