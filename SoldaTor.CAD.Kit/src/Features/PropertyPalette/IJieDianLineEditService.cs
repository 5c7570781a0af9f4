/*
 * Contract for editing a set of JieDian lines, given by object id, in a document.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public interface IJieDianLineEditService
    {
        void EditJieDianLines(Document document, IReadOnlyList<ObjectId> jieDianLineIds);
    }
}
