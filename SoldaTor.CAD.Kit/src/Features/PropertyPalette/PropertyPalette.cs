/*
 * Hosts the property palette control inside an AutoCAD palette set, sized and docked from the
 * given options, and forwards load and refresh requests to the control's view model. The panel is
 * registered with the control's Escape handler, so Escape can still be handled when the key
 * arrives through the WinForms host.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.DatabaseServices;
using AdWindow = Autodesk.AutoCAD.Windows;
using SoldaTor.CAD.Kit.Utils;
using SoldaTor.CAD.Kit.UI.Base;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;
using SoldaTor.UI.Wpf.Theming;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    /// <summary>
    /// 特性面板
    /// </summary>
    public class PropertyPalette : WpfPanelBase
    {
        public PropertyPaletteControl PaletteControl { get; }

        public PropertyPalette(
            PropertyPaletteViewModel viewModel,
            PropertyPaletteOptions options)
            : base(options.PaletteSetName, new Guid(options.PaletteGuid))
        {
            PaletteSet.Size = new Size(320, 600);
            PaletteSet.MinimumSize = new Size(250, 400);
            PaletteSet.Dock = options.DockRight
                ? AdWindow.DockSides.Right
                : AdWindow.DockSides.Left;
            // Docking is allowed on the left or right side only, whichever side DockRight picks at
            // start.
            PaletteSet.DockEnabled = AdWindow.DockSides.Left | AdWindow.DockSides.Right;
            PaletteSet.KeepFocus = true;

            PaletteControl = new PropertyPaletteControl(viewModel);
            AddWPFPanel(options.PanelName, PaletteControl, PaletteControl.TryHandleEscape);
        }

        /// <summary>
        /// 显示实体属性
        /// </summary>
        public void LoadEntities(System.Collections.Generic.IReadOnlyList<ObjectId> objectIds)
        {
            PaletteControl.Vm.LoadEntities(objectIds);
        }

        /// <summary>
        /// 显示指定文档中的实体属性。
        /// </summary>
        public void LoadEntities(
            Autodesk.AutoCAD.ApplicationServices.Document document,
            System.Collections.Generic.IReadOnlyList<ObjectId> objectIds)
        {
            PaletteControl.Vm.LoadEntities(document, objectIds);
        }

        /// <summary>
        /// 刷新当前选中的实体属性
        /// </summary>
        public void RefreshEntities()
        {
            PaletteControl.Vm.RefreshCurrentSelection();
        }
    }
}
