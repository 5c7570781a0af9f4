/*
 * Startup menu settings that raise change notifications, with a flag telling whether preferences
 * are editable.
 */
using System.ComponentModel;

namespace SoldaTor.OperateWizard.Abstractions;

public interface IMenuStartupSettings : INotifyPropertyChanged
{
    bool CanEditPreferences { get; }

    bool LoadRibbonOnStartup { get; set; }

    bool LoadClassicMenuOnStartup { get; set; }

    string? StatusMessage { get; }
}
