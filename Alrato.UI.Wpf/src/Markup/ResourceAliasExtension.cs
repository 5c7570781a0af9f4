using System;
using System.Windows;
using System.Windows.Markup;

namespace Alrato.UI.Wpf.Markup;

/// <summary>
/// Explicit XAML form of semantic resource aliasing: resolves the requested key as a static resource.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class ResourceAliasExtension : MarkupExtension
{
    public object? ResourceKey { get; set; }

    /// <summary>
    /// Resolved once at load like any StaticResource; later replacement of the key's resource is
    /// not followed.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new StaticResourceExtension(ResourceKey!).ProvideValue(serviceProvider);
}
