/*
 * Defines a palette item of the ShouBian UI type that carries a ShouBianInfo, with observable
 * values for a collection view, a by-rule flag and total and current lengths. It also holds
 * read-only extend and lap lengths and a model number. It implements IAfterSave.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.CAD.AecEntity.JieDianLine.DataModel;
using SoldaTor.CAD.Common;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.ComponentModel;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    public partial class ShouBianPropertyItem : EntityPropertyItem, IAfterSave
    {
        /// <summary>
        /// The toolkit generates an observable View property from this field, and IsByRule,
        /// TotalLength and CurrentLength from the fields below. Set those properties, not the
        /// fields, so change notifications are raised.
        /// </summary>
        [ObservableProperty()]
        public ICollectionView _view;

        [ObservableProperty()]
        private bool _isByRule;

        [ObservableProperty()]
        private double _totalLength;

        [ObservableProperty()]
        private double _currentLength;

        public ShouBianPropertyItem(string name, object value,
            JieDianLineEntityPropertyListContext context,
            ShouBianInfo shouBianInfo,
            IServiceProvider services,
            LineSegment2d nodeLine,
            PropertyValueType propertyValueType = PropertyValueType.ShouBian, string category = "其他",
            string description = null) :
            base(name, value, context, propertyValueType, category: category, description: description)
        {
            // The info is set once here and exposed through a get-only property.
            ShouBianInfo = shouBianInfo;
        }

        /// <summary>
        /// 超出长度
        /// </summary>
        public double ExtendLength { get; private set; }

        /// <summary>
        /// 搭接长度
        /// </summary>
        public double DajieLength { get; private set; }

        public override PropertyUIType PropertyUIType => PropertyUIType.ShouBian;

        public ShouBianInfo ShouBianInfo { get; }
        public string ModelNumber { get; }
    }
}
