/*
 * Component definition whose instances are GeneralComponentInstance objects bound to this
 * definition.
 */
namespace AlbeDor.Core
{
    /// <summary>
    /// 通用模型定义
    /// </summary>
    public class GeneralComponentDefinition : LcComponentDefinition
    {
        public override IComponentInstance CreateInstance()
        {
            return new GeneralComponentInstance(this);
        }
    }
}
