/*
 * Builds the fixed set of property-palette providers, each of which recognises one kind of drawing
 * object and builds its property list. Create returns a new list of eight new provider instances
 * on every call, in the order shown. Each provider answers CanHandle for an object read through
 * the caller's transaction, then builds an EntityPropertyListContext through the matching context
 * type's static Create. Shared members (display name, editability) live in ProviderBase, so a
 * concrete provider only supplies its kind, its auto-apply limit, its type test and its factory
 * call.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Common.LayerManage.Utils;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette;

public static class DefaultPropertyContextProviders
{
    /// <summary>
    /// The order of the collection expression is the order callers see, because the list is
    /// returned as built.
    /// </summary>
    public static IReadOnlyList<IPropertyContextProvider> Create()
    {
        return
        [
            new PanelProvider(),
            new DivisionLineProvider(),
            new RectOpeningProvider(),
            new PolyOpeningProvider(),
            new BoundaryProvider(),
            new SteelMemberProvider(),
            new AxisLineProvider(),
            new OverlapLineProvider()
        ];
    }

    /// <summary>
    /// Derives DisplayName from EntityKind, so two providers with the same kind, such as both
    /// opening providers, show the same name.
    /// </summary>
    private abstract class ProviderBase : IPropertyContextProvider
    {
        public string DisplayName => EntityKind.GetDisplayName();
        /// <summary>
        /// None of the providers in this file overrides this, so all eight report themselves as
        /// editable.
        /// </summary>
        public virtual bool IsEditable => true;
        public abstract PropertyEntityKind EntityKind { get; }
        /// <summary>
        /// Every provider here returns 10.
        /// </summary>
        public abstract int MaxAutoApplyCount { get; }
        /// <summary>
        /// Receives the transaction so a provider can read database state (layers, owners) and not
        /// just the object's runtime type.
        /// </summary>
        public abstract bool CanHandle(DBObject entity, Transaction transaction);
        /// <summary>
        /// Called only with an object this provider accepted in CanHandle; the concrete overrides
        /// cast the object without checking it again.
        /// </summary>
        public abstract EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services);
    }

    /// <summary>
    /// Accepts AecPanelMgd objects only and builds the panel context from the object alone,
    /// ignoring the transaction and services.
    /// </summary>
    private sealed class PanelProvider : ProviderBase
    {
        public override PropertyEntityKind EntityKind => PropertyEntityKind.Panel;
        public override int MaxAutoApplyCount => 10;

        public override bool CanHandle(DBObject entity, Transaction transaction)
        {
            return entity is AecPanelMgd;
        }

        public override EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services)
        {
            return PanelEntityPropertyListContext.Create((AecPanelMgd)entity);
        }
    }

    /// <summary>
    /// The rectangular and polygonal opening providers both report PropertyEntityKind.Opening but
    /// accept different managed types and build different context types.
    /// </summary>
    private sealed class RectOpeningProvider : ProviderBase
    {
        public override PropertyEntityKind EntityKind => PropertyEntityKind.Opening;
        public override int MaxAutoApplyCount => 10;

        public override bool CanHandle(DBObject entity, Transaction transaction)
        {
            return entity is AecRectOpeningMgd;
        }

        public override EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services)
        {
            return RectOpeningEntityPropertyListContext.Create((AecRectOpeningMgd)entity);
        }
    }

    private sealed class PolyOpeningProvider : ProviderBase
    {
        public override PropertyEntityKind EntityKind => PropertyEntityKind.Opening;
        public override int MaxAutoApplyCount => 10;

        public override bool CanHandle(DBObject entity, Transaction transaction)
        {
            return entity is AecPolyOpeningMgd;
        }

        public override EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services)
        {
            return PolyOpeningEntityPropertyListContext.Create((AecPolyOpeningMgd)entity);
        }
    }

    /// <summary>
    /// Accepts AecDivisionLineMgd objects; unlike most providers here it forwards the service
    /// provider, because its context's Create takes services.
    /// </summary>
    private sealed class DivisionLineProvider : ProviderBase
    {
        public override PropertyEntityKind EntityKind => PropertyEntityKind.DivisionLine;
        public override int MaxAutoApplyCount => 10;

        public override bool CanHandle(DBObject entity, Transaction transaction)
        {
            return entity is AecDivisionLineMgd;
        }

        public override EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services)
        {
            // The context type name is kept as it stands; it receives the cast division line and
            // the services.
            return JieDianLineEntityPropertyListContext.Create((AecDivisionLineMgd)entity, services);
        }
    }

    /// <summary>
    /// Accepts AecLayoutBoundaryMgd objects and builds the boundary context from the object alone.
    /// </summary>
    private sealed class BoundaryProvider : ProviderBase
    {
        public override PropertyEntityKind EntityKind => PropertyEntityKind.Boundary;
        public override int MaxAutoApplyCount => 10;

        public override bool CanHandle(DBObject entity, Transaction transaction)
        {
            return entity is AecLayoutBoundaryMgd;
        }

        public override EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services)
        {
            return LayoutBoundaryEntityPropertyListContext.Create((AecLayoutBoundaryMgd)entity);
        }
    }

    /// <summary>
    /// Accepts AecOverlapLineMgd objects; neither the transaction nor services are used to build
    /// its context.
    /// </summary>
    private sealed class OverlapLineProvider : ProviderBase
    {
        public override PropertyEntityKind EntityKind => PropertyEntityKind.OverlapLine;
        public override int MaxAutoApplyCount => 10;

        public override bool CanHandle(DBObject entity, Transaction transaction)
        {
            return entity is AecOverlapLineMgd;
        }

        public override EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services)
        {
            return OverlapLineEntityPropertyListContext.Create((AecOverlapLineMgd)entity);
        }
    }

    /// <summary>
    /// Accepts AecSteelMemberMgd objects and builds the steel member context from the object alone.
    /// </summary>
    private sealed class SteelMemberProvider : ProviderBase
    {
        public override PropertyEntityKind EntityKind => PropertyEntityKind.SteelMember;
        public override int MaxAutoApplyCount => 10;

        public override bool CanHandle(DBObject entity, Transaction transaction)
        {
            return entity is AecSteelMemberMgd;
        }

        public override EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services)
        {
            return SteelMemberEntityPropertyListContext.Create((AecSteelMemberMgd)entity);
        }
    }

    /// <summary>
    /// Unlike the other providers, this one matches plain Line and Polyline entities, so the type
    /// test alone cannot decide and a layer-based check follows.
    /// </summary>
    private sealed class AxisLineProvider : ProviderBase
    {
        public override PropertyEntityKind EntityKind => PropertyEntityKind.AxisLine;
        public override int MaxAutoApplyCount => 10;

        public override bool CanHandle(DBObject entity, Transaction transaction)
        {
            // Cheap type filter first, so the layer lookup and helper call run only for lines and
            // polylines.
            if (entity is not (Line or Polyline))
            {
                return false;
            }

            // If no layer is registered for the "AxisTag" tag, an empty string is passed on
            // instead of null.
            var axisTagLayerName = LayerManager.GetLayerNameByTag("AxisTag") ?? string.Empty;
            // The helper decides from the entity, the transaction and that layer name whether the
            // line counts as an axis line.
            return AxisLineHelper.IsAxisLineEntity((Entity)entity, transaction, axisTagLayerName);
        }

        public override EntityPropertyListContext Create(DBObject entity, Transaction transaction, IServiceProvider services)
        {
            // Passes the transaction along, since the axis line context reads the entity through
            // it.
            return AxisLineEntityPropertyListContext.Create((Entity)entity, transaction);
        }
    }
}
