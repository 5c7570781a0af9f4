/*
 * Attribute definition that reports an empty bounding box while InBlock is set; Copy carries
 * InBlock over, and Clone copies into a document-created instance.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace DwgPreview.AlbeDor;

sealed class CadAttributeDefinition : LcAttributeDefinition
{
    public CadAttributeDefinition()
    {
    }

    public override Box2 GetBoundingBox() => InBlock ? Box2.Empty : base.GetBoundingBox();

    public override Box2 GetBoundingBox(Matrix3 matrix) => InBlock ? Box2.Empty : base.GetBoundingBox(matrix);

    public override void Copy(LcElement source)
    {
        base.Copy(source);
        // The cast throws if source is not an LcAttributeDefinition.
        this.InBlock = ((LcAttributeDefinition)source).InBlock;
    }

    public override LcElement Clone()
    {
        var clone = Document.CreateObject<CadAttributeDefinition>();
        clone.Copy(this);
        return clone;
    }
}
