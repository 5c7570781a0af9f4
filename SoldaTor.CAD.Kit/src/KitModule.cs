/*
 * Registers the Kit module's services in a Microsoft DI collection and links dialog view models to
 * their views. The main AddKitServices overload checks its arguments, registers the config, runs
 * the settings-folder initializers at once, then adds property palette services, default context
 * providers, shortcut services, transient view models and the dialog service. Once the container
 * is built, RegisterKitDialogs is called on the resolved IDialogRegistry. Both dialog interfaces
 * resolve to one WpfDialogService singleton, so those pairs are what IDialogService then uses.
 */
using System;
using Alrato.Core.FsSettings;
using SoldaTor.CAD.Common.UI;
using SoldaTor.CAD.Kit;
using SoldaTor.CAD.Kit.Features.AxisGrid.ViewModels;
using SoldaTor.CAD.Kit.Features.PropertyPalette;
using SoldaTor.CAD.Kit.Features.DrawingManage.Models;
using SoldaTor.CAD.Kit.Features.DrawingManage.ViewModels;
using SoldaTor.CAD.Kit.Handlers;
using SoldaTor.CAD.Kit.UI;
using SoldaTor.CAD.Kit.ViewModels;
using SoldaTor.CAD.Kit.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SoldaTor.CAD.Kit;

public static class KitModule
{
    public static IServiceCollection AddKitServices(
        this IServiceCollection services,
        IKitAppConfig config)
    {
        // Passes a newly constructed default PropertyPaletteOptions, so callers that don't
        // customise the palette get the same registrations.
        return services.AddKitServices(config, new PropertyPaletteOptions());
    }

    public static IServiceCollection AddKitServices(
        this IServiceCollection services,
        IKitAppConfig config,
        PropertyPaletteOptions propertyPaletteOptions)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (propertyPaletteOptions == null) throw new ArgumentNullException(nameof(propertyPaletteOptions));

        // The type argument is inferred from the parameter type, so the instance is registered as
        // IKitAppConfig rather than as its concrete class.
        services.AddSingleton(config);

        // 先初始化配置文件夹
        CommonLibraryConfig.Initialize(config.UserProfileFolder);
        // Like the line above, this runs while services are being registered, not when anything is
        // resolved, so it happens once per call to AddKitServices.
        PrefixConfigManager.Initialize(config.UserProfileFolder);

        services.AddPropertyPaletteServices(propertyPaletteOptions);
        services.AddDefaultPropertyContextProviders();

        // ===== 基础服务 =====
        services.AddSingleton<ShortcutSettings>();
        services.AddSingleton<IGlobalShortcutSuppressionRegistry, GlobalShortcutSuppressionRegistry>();
        services.AddSingleton<ShortcutHandler>();

        // ===== ViewModels =====
        // 全局设置
        services.AddTransient<ShortcutSettingsViewModel>();
        // 功能模块 ViewModels
        services.AddTransient<FeedbackWindowViewModel>();
        services.AddTransient<GenerateAxisGridViewModel>();
        services.AddTransient<DrawingManageViewModel>();
        services.AddTransient<DimStyleManageControlViewModel>();
        services.AddTransient<LayerManagerControlViewModel>();
        services.AddTransient<PrefixConfigControlViewModel>();
        services.AddTransient<TextStyleManageControlViewModel>();

        // ===== 基础 UI 服务 =====
        services.AddSingleton<WpfDialogService>();
        // Both interface registrations forward to the concrete singleton, so IDialogService and
        // IDialogRegistry share one instance and its registered view and view-model pairs.
        services.AddSingleton<IDialogService>(sp => sp.GetRequiredService<WpfDialogService>());
        services.AddSingleton<IDialogRegistry>(sp => sp.GetRequiredService<WpfDialogService>());

        return services;
    }

    public static IServiceCollection AddPropertyPaletteServices(
        this IServiceCollection services,
        PropertyPaletteOptions options)
    {
        // The TryAdd calls keep any descriptor already registered for the same service, so a host
        // that registered its own options or commit service first keeps it, and a second call adds
        // nothing.
        services.TryAddSingleton(options);
        services.TryAddSingleton<IPropertyCommitService, PropertyCommitService>();
        services.TryAddTransient<PropertyPaletteViewModel>();
        services.TryAddSingleton<PropertyPalette>();

        return services;
    }

    /// <summary>
    /// 注册 Kit 默认提供的属性上下文提供程序。
    /// </summary>
    public static IServiceCollection AddDefaultPropertyContextProviders(this IServiceCollection services)
    {
        foreach (var provider in DefaultPropertyContextProviders.Create())
        {
            // TryAddEnumerable skips a provider whose concrete type is already registered for
            // IPropertyContextProvider, so repeated calls add no duplicates. Each instance is then
            // shared as a singleton.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IPropertyContextProvider>(provider));
        }

        return services;
    }

    /// <summary>
    /// 把 Kit 自带的功能模块 Dialog ViewModel ↔ View 绑定登记到 <see cref="IDialogRegistry"/>。
    /// </summary>
    public static void RegisterKitDialogs(this IDialogRegistry registry)
    {
        registry.Register<FeedbackWindowViewModel, FeedbackWindow>();
        registry.Register<DrawingManageViewModel, Features.DrawingManage.Views.DrawingManageView>();
    }
}
