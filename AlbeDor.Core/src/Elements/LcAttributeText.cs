namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// The part an attribute definition and an attribute reference share: a text with the flags of
    /// an attribute, saved with the element.
    /// </summary>
    public abstract class LcAttributeText : LcText
    {
        /// <summary>Question asked for the value when a reference is inserted.</summary>
        public string Prompt { get; set; }
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
        public bool Verifiable { get; set; }
        public bool Preset { get; set; }

        protected void CopyAttributeFlags(LcAttributeText attribute)
        {
            Prompt = attribute.Prompt;
            Invisible = attribute.Invisible;
            Constant = attribute.Constant;
            Verifiable = attribute.Verifiable;
            Preset = attribute.Preset;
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
