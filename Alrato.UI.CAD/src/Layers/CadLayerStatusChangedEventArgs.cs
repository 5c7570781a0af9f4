/*
 * Event data for a routed event about a property change on a set of layers, carrying the layers,
 * the kind of change and the new value.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Alrato.UI.CAD.Layers;

public sealed class CadLayerStatusChangedEventArgs : RoutedEventArgs
{
    public IReadOnlyList<CadLayerItem> AffectedLayers { get; }
    public CadLayerPropertyChangeType PropertyType { get; }
    public object? NewValue { get; }

    public CadLayerStatusChangedEventArgs(
        IEnumerable<CadLayerItem>? affectedLayers,
        CadLayerPropertyChangeType propertyType,
        object? newValue,
        RoutedEvent? routedEvent = null) : base(routedEvent)
    {
        // Copies the input into a new read-only list, so later changes to the source do not alter
        // the event; null gives an empty list.
        AffectedLayers = affectedLayers == null 
            ? Array.Empty<CadLayerItem>() 
            : new List<CadLayerItem>(affectedLayers).AsReadOnly();
            
        PropertyType = propertyType;
        NewValue = newValue;
    }
}
