/*
 * A group element registered under the LcComProjection element type that links a source component
 * instance, an id path and a model node. Its constructor sets the element Type.
 */
using System;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using AlbeDor.Core;

namespace AlbeDor.Core.Elements;

[ElementProxy(nameof(BuiltinElementType.LcComProjection))]
public class LcComProjection : LcGroup
{
    public IComponentInstance SourceCom { get; set; }

    public string IdPath { get; set; }

    public ModelNode Model { get; set; }

    public LcComProjection()
    {
        this.Type = BuiltinElementType.LcComProjection;
    }
}
