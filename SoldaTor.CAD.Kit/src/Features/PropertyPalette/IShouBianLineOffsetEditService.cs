/*
 * Contract for editing the offsets of a set of ShouBian lines, given by object id.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public interface IShouBianLineOffsetEditService
    {
        void EditOffsets(Document document, IReadOnlyList<ObjectId> shouBianLineIds);
    }
}
