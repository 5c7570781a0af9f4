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
        /// Casts Definition with as, so a definition that is not General is passed as null to this
        /// constructor.
        /// </summary>
        public override LcElement Clone()
        {
            var nc = new GeneralComponentInstance(Definition as GeneralComponentDefinition);
            nc.Copy(this);
            return nc;
        }

        /// <summary>
        /// Accepts any definition type. The body matches the typed constructor, setting the type
        /// and building properties from PropertyDefs2.
        /// </summary>
        public GeneralComponentInstance(LcComponentDefinition definition)
            : base(definition)
        {
            base.Type = BuiltinElementType.GeneralComponentInstance;
            this.Properties = new LcParameterSet(definition.PropertyDefs2);

        }
    }
}
