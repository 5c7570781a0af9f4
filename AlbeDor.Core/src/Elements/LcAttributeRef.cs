namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 属性：the value of an attribute definition on one block reference.
    /// </summary>
    public class LcAttributeRef : LcAttributeText
    {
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
                CopyAttributeFlags(attribute);
                IsMTextAttributeDefinition = attribute.IsMTextAttributeDefinition;
                LockPositionInBlock = attribute.LockPositionInBlock;
            }
        }
    }
}
