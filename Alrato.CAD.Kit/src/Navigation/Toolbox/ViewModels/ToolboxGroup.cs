/*
 * Holds one category and a fixed snapshot of its tools as a collapsible group; only the expanded
 * state can change, and only it raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DomainCategory = Alrato.CAD.Kit.Navigation.Toolbox.Models.ToolboxCategory;
using DomainTool = Alrato.CAD.Kit.Navigation.Toolbox.Models.ToolboxTool;

namespace Alrato.CAD.Kit.Navigation.Toolbox.ViewModels
{
    /// <summary>
    /// 工具箱分类折叠组的稳定 ViewModel。
    /// </summary>
    internal sealed class ToolboxGroup : INotifyPropertyChanged
    {
        private bool _isExpanded = true;

        internal ToolboxGroup(DomainCategory category, IEnumerable<DomainTool> tools)
        {
            Category = category;
            // ToArray copies the tools once, so later changes to the source sequence do not show
            // up in Tools.
            Tools = Array.AsReadOnly(tools.ToArray());
        }

        public DomainCategory Category { get; }
        public ReadOnlyCollection<DomainTool> Tools { get; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Assigning the current value raises nothing; every group starts expanded.
                if (_isExpanded == value) return;
                _isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
