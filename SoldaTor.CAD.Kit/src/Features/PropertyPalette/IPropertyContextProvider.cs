/*
 * Contract for one kind of property-palette entity: it reports its kind, display name, auto-apply
 * limit and editability, tests an object within a transaction, and builds its property list
 * context.
 */
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;
using System;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public interface IPropertyContextProvider
    {
        PropertyEntityKind EntityKind { get; }

        string DisplayName { get; }

        int MaxAutoApplyCount { get; }

        bool IsEditable { get; }

        bool CanHandle(DBObject entity, Transaction transaction);

        EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services);
    }
}
