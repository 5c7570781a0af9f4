namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 属性定义：a text in a block definition that becomes an attribute of each block reference.
    /// </summary>
    public class LcAttributeDefinition : LcAttributeText
    {
        /// <summary>Default value text of the attribute.</summary>
        public string NormalTextstring { get; set; }
        /// <summary>Set while the definition sits in a block definition (it is then not drawn).</summary>
        public bool InBlock { get; set; }

        public LcAttributeDefinition() : base()
        {
            Type = BuiltinElementType.AttributeDefinition;
        }

        public override LcElement Clone()
        {
            var clone = this.Document != null ? this.Document.CreateObject<LcAttributeDefinition>() : new LcAttributeDefinition();
            clone.Copy(this);
            if (this.Document != null)
                clone.Initilize(this.Document);
            return clone;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            if (src is LcAttributeDefinition attribute)
            {
                CopyAttributeFlags(attribute);
                NormalTextstring = attribute.NormalTextstring;
                InBlock = attribute.InBlock;
            }
        }

        public override System.Collections.Generic.Dictionary<string, PropertyObject> ToDictionary(System.Collections.Generic.Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            if (!string.IsNullOrEmpty(NormalTextstring))
                dict.Add("NormalTextstring", NormalTextstring);
            if (InBlock)
                dict.Add("InBlock", true);
            return dict;
        }

        public override void FromDictionary(System.Collections.Generic.Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            NormalTextstring = props.ContainsKey("NormalTextstring") ? props.GetString("NormalTextstring") : null;
            InBlock = props.GetBool("InBlock");
        }
    }
}
