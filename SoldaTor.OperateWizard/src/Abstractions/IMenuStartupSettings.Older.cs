/*
 * Startup menu preferences that raise change notification; only the two load-on-startup flags are
 * settable.
 */
using System.ComponentModel;

namespace SoldaTor.OperateWizard.Abstractions;

public interface IMenuStartupSettings : INotifyPropertyChanged
{
    bool CanEditPreferences { get; }

    bool LoadRibbonOnStartup { get; set; }

    bool LoadClassicMenuOnStartup { get; set; }

    string StatusMessage { get; }
}
