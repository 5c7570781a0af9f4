namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 属性定义：a text in a block definition that becomes an attribute of each block reference.
    /// </summary>
    public class LcAttributeDefinition : LcText
    {
        /// <summary>Question asked for the value when a reference is inserted.</summary>
        public string Prompt { get; set; }
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
        public bool Verifiable { get; set; }
        public bool Preset { get; set; }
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
                Prompt = attribute.Prompt;
                Invisible = attribute.Invisible;
                Constant = attribute.Constant;
                Verifiable = attribute.Verifiable;
                Preset = attribute.Preset;
                NormalTextstring = attribute.NormalTextstring;
                InBlock = attribute.InBlock;
            }
        }

        public override System.Collections.Generic.Dictionary<string, PropertyObject> ToDictionary(System.Collections.Generic.Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            if (!string.IsNullOrEmpty(Prompt))
                dict.Add("Prompt", Prompt);
            if (Invisible)
                dict.Add("Invisible", true);
            if (Constant)
                dict.Add("Constant", true);
            if (Verifiable)
                dict.Add("Verifiable", true);
            if (Preset)
                dict.Add("Preset", true);
            if (!string.IsNullOrEmpty(NormalTextstring))
                dict.Add("NormalTextstring", NormalTextstring);
            if (InBlock)
                dict.Add("InBlock", true);
            return dict;
        }

        public override void FromDictionary(System.Collections.Generic.Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Prompt = props.ContainsKey("Prompt") ? props.GetString("Prompt") : null;
            Invisible = props.GetBool("Invisible");
            Constant = props.GetBool("Constant");
            Verifiable = props.GetBool("Verifiable");
            Preset = props.GetBool("Preset");
            NormalTextstring = props.ContainsKey("NormalTextstring") ? props.GetString("NormalTextstring") : null;
            InBlock = props.GetBool("InBlock");
        }
    }
}
