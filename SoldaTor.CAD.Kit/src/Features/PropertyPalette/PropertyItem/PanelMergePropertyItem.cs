/*
 * Shows a panel's merge information as a read-only palette item that is never grouped or merged
 * across a multi-selection. A Highlight command selects the related panels in the active drawing
 * and zooms to them.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity.Panel.Business;
using SoldaTor.CAD.AecEntity.Panel.DataAccess.DataModel;
using SoldaTor.CAD.Common.Utils;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// 板属性的合并信息
    /// </summary>
    public sealed partial class PanelMergePropertyItem : EntityPropertyItem
    {
        public PanelMergeInfo PanelMergeInfo { get; }

        public PanelMergePropertyItem(PanelMergeInfo value,
            EntityPropertyListContext context,
            string name = "合并信息",
            PropertyValueType propertyValueType = PropertyValueType.PanelMergeInfo,
            string category = "合并信息", string description = null
        ) : base(name, value, context, propertyValueType, category: category, description: description)
        {
            // The typed merge info is kept alongside the base Value so Highlight can read the
            // related handles without a cast.
            PanelMergeInfo = value;

            IsReadonly = true;
        }

        public override bool AllowGroup => false;
        public override PropertyUIType PropertyUIType => PropertyUIType.PanelMergeInfo;

        /// <summary>
        /// Returning null means this item has no merged form for several selected entities, in line
        /// with AllowGroup being false.
        /// </summary>
        public override EntityPropertyItem CloneWithSubItem(IReadOnlyList<EntityPropertyItem> subItems) => null;

        /// <summary>
        /// The toolkit generates a HighlightCommand property from this method for the view to bind.
        /// </summary>
        [RelayCommand]
        private void Highlight()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // With no active drawing there is nothing to select, so the command does nothing.
                if (doc == null) return;

                // 链接的板信息
                var idList = PanelShapeHelper.GetObjectIdsFromHandles(PanelMergeInfo.RelatedPanelHandles, doc.Database);
                // The panels are set as the implied selection before zooming, so they stay
                // selected after the view moves.
                doc.Editor.SetImpliedSelection(idList.ToArray());
                ViewUtils.ZoomObjects(doc.Editor, idList, 1000d);
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user in a message box instead of being passed on to
                // the caller.
                MessageBox.Show(ex.Message, "高亮板发生错误！");
            }
        }
    }
}
