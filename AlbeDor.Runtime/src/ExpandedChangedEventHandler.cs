/// <summary>
/// 树节点状态后续操作事件
/// </summary>
public delegate void ExpandedChangedEventHandler(object sender, bool oldVal, bool newVal);
