using System;
using System.Windows;
using System.Windows.Markup;

namespace Alrato.UI.Wpf.Markup;

/// <summary>
/// Resolves a resource in the receiving element's lookup scope.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class ResourceAliasExtension : MarkupExtension
{
    public object? ResourceKey { get; set; }

    /// <summary>
    /// Resolves once, when the XAML loads, like StaticResource. Later resource changes are not
    /// picked up.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new StaticResourceExtension(ResourceKey).ProvideValue(serviceProvider);
    }
}
