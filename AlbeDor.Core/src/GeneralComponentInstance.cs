/*
 * Component instance for general definitions, tagged GeneralComponentInstance, with a property set
 * built from the definition's PropertyDefs2. Cloning rebuilds through the base-definition
 * constructor and then takes this instance's values.
 */
namespace AlbeDor.Core
{
    /// <summary>
    /// 通用模型实例
    /// </summary>


    public class GeneralComponentInstance : LcComponentInstance
    {
        public GeneralComponentInstance(GeneralComponentDefinition definition)
            : base(definition)
        {
            base.Type = BuiltinElementType.GeneralComponentInstance;
            this.Properties = new LcParameterSet(definition.PropertyDefs2);
        }
        /// <summary>
        /// Passes Definition to the constructor that accepts any definition type.
        /// </summary>
        public override LcElement Clone()
        {
            var nc = new GeneralComponentInstance((LcComponentDefinition)Definition);
            // The new instance starts from the definition's property defaults, then Copy brings
            // over this instance's values.
            nc.Copy(this);
            return nc;
        }

        /// <summary>
        /// Same setup as the typed constructor, for any LcComponentDefinition.
        /// </summary>
        public GeneralComponentInstance(LcComponentDefinition definition)
            : base(definition)
        {
            base.Type = BuiltinElementType.GeneralComponentInstance;
            this.Properties = new LcParameterSet(definition.PropertyDefs2);

        }
    }
}
