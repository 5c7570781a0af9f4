namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 属性：the value of an attribute definition on one block reference.
    /// </summary>
    public class LcAttributeRef : LcText
    {
        /// <summary>Question asked for the value when a reference is inserted.</summary>
        public string Prompt { get; set; }
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
        public bool Verifiable { get; set; }
        public bool Preset { get; set; }
        public bool IsMTextAttributeDefinition { get; set; }
        public bool LockPositionInBlock { get; set; }

        public LcAttributeRef() : base()
        {
            Type = BuiltinElementType.AttributeRef;
        }

        public override LcElement Clone()
        {
            var clone = this.Document != null ? this.Document.CreateObject<LcAttributeRef>() : new LcAttributeRef();
            clone.Copy(this);
            if (this.Document != null)
                clone.Initilize(this.Document);
            return clone;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            if (src is LcAttributeRef attribute)
            {
                Prompt = attribute.Prompt;
                Invisible = attribute.Invisible;
                Constant = attribute.Constant;
                Verifiable = attribute.Verifiable;
                Preset = attribute.Preset;
                IsMTextAttributeDefinition = attribute.IsMTextAttributeDefinition;
                LockPositionInBlock = attribute.LockPositionInBlock;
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
        }
    }
}
