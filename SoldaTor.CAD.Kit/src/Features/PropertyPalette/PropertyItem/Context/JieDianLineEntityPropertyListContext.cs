/*
 * Builds the property-palette context for an AecDivisionLineMgd entity and writes palette edits
 * back to it. Create reads the entity's node data and tags, adds basic and display items, builds
 * one ShouBianEntityPropertyListContext per ShouBian entry, and then generates the group view.
 * GetPropertyItems flattens this context's items with those of its child contexts. Save reopens
 * the entity for write in the caller's transaction and re-reads its data. It applies each changed
 * item, then updates indents and draw flags, stores the data and reloads the entity.
 * PropertyValueChanged forwards layout-mode changes to the child context carried in the item's
 * TagData.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrato.Core.FsConfigs.DataModel;
using Alrato.Fox.Cad;
using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.AecEntity.Common;
using SoldaTor.CAD.AecEntity.JieDianLine;
using SoldaTor.CAD.AecEntity.JieDianLine.DataModel;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Common.FsTag;
using SoldaTor.CAD.Common.FsXData;
using SoldaTor.CAD.Common.Utils;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context
{
    public partial class JieDianLineEntityPropertyListContext : EntityPropertyListContext
    {
        #region Members

        /// <summary>
        /// The CommunityToolkit generator turns this field into a SelectedShouBianProperty property
        /// with change notification; CreateShouBianProperty sets it to the first list entry, or
        /// null.
        /// </summary>
        [ObservableProperty]
        private ShouBianPropertyItem _selectedShouBianProperty;
        /// <summary>
        /// Generates SelectedShouBianContext with change notification; it starts on the first child
        /// context, or null when there are none.
        /// </summary>
        [ObservableProperty]
        private ShouBianEntityPropertyListContext _selectedShouBianContext;

        #endregion

        #region Properties

        /// <summary>
        /// Create sets this to the snapshot it read; Save replaces it with a fresh read from the
        /// entity before applying edits.
        /// </summary>
        public JieDianLineData JieDianLineData { get; private set; }
        /// <summary>
        /// Stays null unless CreateShouBianProperty finds at least one entry; every reader in this
        /// class substitutes an empty list for null.
        /// </summary>
        public List<ShouBianPropertyItem> ShouBianProperties { get; set; }
        public List<ShouBianEntityPropertyListContext> ShouBianContexts { get; set; }

        #endregion
        #region Constructor
        /// <summary>
        /// Tags is assigned after the base constructor runs, and the data object is kept as passed
        /// in.
        /// </summary>
        public JieDianLineEntityPropertyListContext(ObjectId id, JieDianLineData jieDianLineData, IReadOnlyList<EntityTag> tags, IEnumerable<EntityPropertyItem> entityPropertyItems) : base("节点线",id, entityPropertyItems)
        {
            JieDianLineData = jieDianLineData;
            Tags = tags;
        }
        #endregion

        /// <summary>
        /// Lazy iterator that yields this context's own items first, then each child context's
        /// items in list order, then the ShouBian property items.
        /// </summary>
        public override IEnumerable<EntityPropertyItem> GetPropertyItems()
        {
            foreach (var item in PropertyItems)
            {
                yield return item;
            }

            var shouBianContexts = ShouBianContexts ?? new List<ShouBianEntityPropertyListContext>();
            foreach (var context in shouBianContexts)
            {
                foreach (var item in context.PropertyItems)
                {
                    yield return item;
                }
            }

            var shouBianProperties = ShouBianProperties ?? new List<ShouBianPropertyItem>();
            foreach (var item in shouBianProperties)
            {
                yield return item;
            }
        }

        /// <summary>
        /// If the entity has no node data, an empty JieDianLineData is used; tags fall back to an
        /// empty array.
        /// </summary>
        public static JieDianLineEntityPropertyListContext Create(AecDivisionLineMgd jieDianLineMgd, IServiceProvider services)
        {
            var jieDianLineData = jieDianLineMgd.GetJieDianData() ?? new JieDianLineData();
            var tags = ((INode)jieDianLineMgd).GetTag() ?? Array.Empty<EntityTag>();
            IEnumerable<EntityPropertyItem> propertyItems = null;

            var context = new JieDianLineEntityPropertyListContext(jieDianLineMgd.Id, jieDianLineData, tags, propertyItems);

            // Without basic info, no items are added and the context only gets its group view.
            if (jieDianLineData?.JieDianBasicInfo != null)
            {
                CreateBasicProperty(context, jieDianLineMgd, jieDianLineData.JieDianBasicInfo, tags);
                CreateAccessoryProperty(context);
                // The entity's start and end points are projected to XY to form the 2D segment
                // passed along with the ShouBian entries.
                CreateShouBianProperty(context, jieDianLineData.ShouBianInfos, services, new LineSegment2d(jieDianLineMgd.StartPoint.ToXY(), jieDianLineMgd.EndPoint.ToXY()));
            }

            // Runs after every item has been added.
            context.GenerateGroupView();

            return context;
        }

        private static void CreateBasicProperty(JieDianLineEntityPropertyListContext context, AecDivisionLineMgd jieDianLineMgd, JieDianLineBasicInfo basicInfo, IReadOnlyList<EntityTag> tags)
        {
            var groupName = "基本信息";

            context.PropertyItems.Add(new TextPropertyItem("节点ID", basicInfo.Id, context, PropertyValueType.Id, true, groupName));
            context.PropertyItems.Add(new TextPropertyItem("节点名称", basicInfo.JieDianName, context, PropertyValueType.JieDianName, true, groupName));
            context.PropertyItems.Add(new TextPropertyItem("产品系统名称", basicInfo.ProductSystem, context, PropertyValueType.ProductSystem, true, groupName));
            context.PropertyItems.Add(new TextPropertyItem("节点系统类别", basicInfo.JieDianSystemType, context, PropertyValueType.JieDianSystemType, true, groupName));
            // The choices are the descriptions of the position types for the Floor scope. The
            // dropdown becomes read-only as soon as basicInfo.Id is non-empty, so only a node
            // without an ID lets the position be chosen.
            context.PropertyItems.Add(new DropdownPropertyItem("安装位置", basicInfo.InstallationPosition, JieDianLinePositionUtils.GetPositionTypesByScope(JieDianSystemType.Floor).Select(t => t.GetDescription()).ToList(), context, PropertyValueType.InstallationPosition,false, groupName)
            {
                IsReadonly = !string.IsNullOrEmpty(basicInfo.Id)
            });
            context.PropertyItems.Add(new TextPropertyItem("对齐方式", basicInfo.JieDianAlignment, context, PropertyValueType.JieDianAlignment, true, groupName));
            // The curve length is rounded to two decimals and shown as text; for example,
            // 1234.5678 is shown as "1234.57".
            context.PropertyItems.Add(new TextPropertyItem("长度", Math.Round(jieDianLineMgd.GetCurveLength(), 2).ToString(), context, PropertyValueType.Notes, true, groupName));
            // A single magnitude is derived from the left and right indents and rounded to a whole
            // number; Save turns an edited value back into a pair through UpdateMagnitude.
            context.PropertyItems.Add(new DoublePropertyItem("板材内缩", Math.Round(JieDianLineIndentRules.GetMagnitude(jieDianLineMgd.IndentLeft, jieDianLineMgd.IndentRight), 0), context, PropertyValueType.PanelSetback, groupName));
            context.PropertyItems.Add(new TextPropertyItem("板材企口", basicInfo.PanelQiKou, context, PropertyValueType.PanelQiKou, true, groupName));
            context.PropertyItems.Add(new BoolPropertyItem("模数/非模数", basicInfo.IsModel, context, PropertyValueType.IsModel, groupName) { IsReadonly = true });
            context.PropertyItems.Add(new TextPropertyItem("中缝形式", basicInfo.ZhongFengType, context, PropertyValueType.ZhongFengType, true, groupName));
            context.PropertyItems.Add(new TextPropertyItem("横缝形式", basicInfo.HengFengType, context, PropertyValueType.HengFengType, true, groupName));
            context.PropertyItems.Add(new TextPropertyItem("文件版本", basicInfo.Revision, context, PropertyValueType.Revision, true, groupName));
            context.PropertyItems.Add(new TextPropertyItem("备注", basicInfo.Notes, context, PropertyValueType.Notes, false, groupName));

            var displayGroupName = "显示选项";
            // Each display checkbox reflects one flag of the entity's typed draw options.
            var drawOptions = jieDianLineMgd.GetDrawOptionsTyped();
            context.PropertyItems.Add(new BoolPropertyItem("显示中心线", drawOptions.HasFlag(JieDianLineDrawOptions.ShowCenterLine), context, PropertyValueType.ShowCenterLine, displayGroupName));
            context.PropertyItems.Add(new BoolPropertyItem("显示边线", drawOptions.HasFlag(JieDianLineDrawOptions.ShowBoundaryLine), context, PropertyValueType.ShowBoundaryLine, displayGroupName));
        }

        private static void CreateAccessoryProperty(JieDianLineEntityPropertyListContext context)
        {
        }

        private static void CreateShouBianProperty(JieDianLineEntityPropertyListContext context, ShouBianInfos shouBianInfos
            , IServiceProvider services, LineSegment2d divisionLine)
        {
            // The `is not > 0` pattern also matches a null ShouBianInfos, null Items, or an empty
            // list, so the two lists then stay null.
            if (shouBianInfos?.Items?.Count is not > 0)
                return;
            // GetRequiredService throws if IExperimentalFeature is not registered, before either
            // list is created.
            var experimentalFeature = services.GetRequiredService<IExperimentalFeature>();

            context.ShouBianProperties = new List<ShouBianPropertyItem>();
            context.ShouBianContexts = new List<ShouBianEntityPropertyListContext>();

            foreach (var info in shouBianInfos.Items)
            {
                // Child contexts are added in the same order as the entries; Save uses that index
                // as a fallback when it matches contexts back to the data.
                var shouBianContext = new ShouBianEntityPropertyListContext(info,context);

                context.ShouBianContexts.Add(shouBianContext);
            }

            context.SelectedShouBianContext = context.ShouBianContexts.FirstOrDefault();
            context.SelectedShouBianProperty = context.ShouBianProperties.FirstOrDefault();

        }
        /// <summary>
        /// When ShouBianProperties is null, the new empty list returned is not stored, so adding to
        /// it does not reach the context.
        /// </summary>
        public List<ShouBianPropertyItem> GetAllShouBians()
        {
            return ShouBianProperties ?? new List<ShouBianPropertyItem>();
        }



        public override EntityType EntityType => EntityType.DivisionLine;

        public override void PropertyValueChanged(EntityPropertyItem propertyItem)
        {
            // All four checks must pass: the type is LayoutMode, TagData is the owning child
            // context, the item is an enum dropdown, and its selected value is a LayoutMode; every
            // other change is ignored here.
            if (propertyItem.PropertyValueType == PropertyValueType.LayoutMode
                && propertyItem.TagData is ShouBianEntityPropertyListContext context
                && propertyItem is EnumDropdownPropertyItem mode
                && mode.SelectedValue?.Value is LayoutMode layoutMode)
            {
                context.OnLayoutModeChanged(layoutMode);
            }
        }

        /// <summary>
        /// Save is an iterator, so nothing runs until the caller enumerates it. The indent,
        /// draw-option and data writes after the yield loop happen only if enumeration runs to
        /// completion.
        /// </summary>
        public override IEnumerable<IAfterSave> Save(Transaction trans)
        {
            // Because this is an iterator, the exception is raised on the first MoveNext and not
            // when Save is called.
            if (Id == ObjectId.Null)
            {
                throw new ArgumentException("Id不可用！");
            }

            // The `as` cast yields null for an object of another type, which is then reported as
            // an invalid target.
            var jieDianLineMgd = trans.GetObject(Id, OpenMode.ForWrite) as AecDivisionLineMgd;
            if (jieDianLineMgd is null)
                throw new InvalidOperationException("节点线目标已失效。");

            // Edits are applied to the entity's current data, not to the snapshot taken in Create.
            JieDianLineData = jieDianLineMgd.GetJieDianData() ?? new JieDianLineData();
            // The `??=` attaches a new basic-info object to JieDianLineData, so the assignments
            // below are stored by SetJieDianData.
            var info = JieDianLineData.JieDianBasicInfo ??= new JieDianLineBasicInfo();
            // Indent and display edits are only recorded in this loop and applied after all items
            // are processed; a null flag means that checkbox was not changed.
            var dirtyIndentRules = false;
            double dirtyIndentMagnitude = 0;
            bool? dirtyShowCenterLine = null;
            bool? dirtyShowBoundaryLine = null;
            foreach (var item in PropertyItems)
            {
                if (!item.IsChanged) continue;
                if (JieDianLineData is null)
                {
                    throw new NotSupportedException("NodeLine属性为空！");
                }
                // The item is committed before its Value is read; a Value of an unexpected type
                // fails the `when` guard and writes nothing.
                item.Save(false);
                switch (item.PropertyValueType)
                {
                    case PropertyValueType.PanelSetback when item.Value is double panelSetback:
                        dirtyIndentMagnitude = panelSetback;
                        dirtyIndentRules = true;
                        break;
                    case PropertyValueType.InstallationPosition when item.Value is string installationPosition:
                        info.InstallationPosition = installationPosition;
                        break;
                    case PropertyValueType.Notes when item.Value is string notes:
                        info.Notes = notes;
                        break;
                    case PropertyValueType.ShowCenterLine when item.Value is bool showCenterLine:
                        dirtyShowCenterLine = showCenterLine;
                        break;
                    case PropertyValueType.ShowBoundaryLine when item.Value is bool showBoundaryLine:
                        dirtyShowBoundaryLine = showBoundaryLine;
                        break;
                }
            }

            var shouBianContexts = ShouBianContexts ??
                                   new List<ShouBianEntityPropertyListContext>();
            for (var contextIndex = 0; contextIndex < shouBianContexts.Count; contextIndex++)
            {
                var context = shouBianContexts[contextIndex];
                // A missing ShouBian collection is treated as empty, so any child context then
                // reaches the exception below.
                var bag = JieDianLineData.ShouBianInfos?.Items ?? [];
                var number = context.ShouBianInfo.BaseInfo?.ShouBianNumber;
                // The match is first by ordinal ShouBianNumber; if the number is null or not
                // found, the entry at the same index is used. For example, with a bag of one entry
                // "A", context index 1 with number "B" finds no match, ElementAtOrDefault(1)
                // returns null, and the call throws.
                var shouBianInfo = (number is null ? null : bag.FirstOrDefault(info => string.Equals(info.BaseInfo?.ShouBianNumber, number, StringComparison.Ordinal))) ?? bag.ElementAtOrDefault(contextIndex)
                                   ?? throw new InvalidOperationException("节点线关联的收边信息已变化，请放弃草稿后重试。");

                foreach (var item in context.PropertyItems)
                {
                    if (!item.IsChanged) continue;
                    item.Save(false);
                    switch (item.PropertyValueType)
                    {
                        case PropertyValueType.LayoutMode when item is EnumDropdownPropertyItem layoutModeItem && layoutModeItem.SelectedValue?.Value is LayoutMode layoutMode:
                            // Writes go into the matched entry's SplitInfo inside JieDianLineData,
                            // so they are stored by SetJieDianData.
                            shouBianInfo.SplitInfo.LayoutMode = layoutMode;
                            break;
                        case PropertyValueType.ExtensionLength when item.Value is double extensionLength:
                            shouBianInfo.SplitInfo.ExtensionLength = extensionLength;
                            break;
                        case PropertyValueType.DivisionMode when item is EnumDropdownPropertyItem divisionModeItem && divisionModeItem.SelectedValue?.Value is DivisionMode divisionMode:
                            shouBianInfo.SplitInfo.DivisionMode = divisionMode;
                            break;
                        case PropertyValueType.MaxSegmentLength when item.Value is double maxSegmentLength:
                            shouBianInfo.SplitInfo.MaxSegmentLength = maxSegmentLength;
                            break;
                        case PropertyValueType.SegmentDaJieLength when item.Value is double segmentDaJieLength:
                            shouBianInfo.SplitInfo.SegmentDaJieLength = segmentDaJieLength;
                            break;
                        // The module length and spacing values map onto ItemLength and
                        // ItemSpacing.
                        case PropertyValueType.SegmentModuleLength when item.Value is double adjustmentLength:
                            shouBianInfo.SplitInfo.ItemLength = adjustmentLength;
                            break;
                        case PropertyValueType.SegmentModuleSpacing when item.Value is double adjustmentSpacing:
                            shouBianInfo.SplitInfo.ItemSpacing = adjustmentSpacing;
                            break;
                    }
                }
            }

            var shouBianProperties = ShouBianProperties ?? new List<ShouBianPropertyItem>();
            foreach (var item in shouBianProperties)
            {
                if (!item.IsChanged) continue;
                item.Save(false);
                // Each changed ShouBian item is handed back to the caller as an IAfterSave.
                yield return item;
            }

            if (dirtyIndentRules)
            {
                // UpdateMagnitude receives the current indents and the edited magnitude, and
                // returns the new left/right pair.
                var indentPair = JieDianLineIndentRules.UpdateMagnitude(
                    jieDianLineMgd.IndentLeft,
                    jieDianLineMgd.IndentRight,
                    dirtyIndentMagnitude);
                jieDianLineMgd.IndentLeft = indentPair.IndentLeft;
                jieDianLineMgd.IndentRight = indentPair.IndentRight;
            }

            if (dirtyShowCenterLine.HasValue || dirtyShowBoundaryLine.HasValue)
            {
                // The flags are re-read from the entity so that flags not edited here keep their
                // current state.
                var options = jieDianLineMgd.GetDrawOptionsTyped();
                UpdateOption(ref options, dirtyShowCenterLine, JieDianLineDrawOptions.ShowCenterLine);
                UpdateOption(ref options, dirtyShowBoundaryLine, JieDianLineDrawOptions.ShowBoundaryLine);
                jieDianLineMgd.SetDrawOptionsTyped(options);
            }

            // The data is stored on the entity first, then LoadFromNode is called.
            jieDianLineMgd.SetJieDianData(JieDianLineData);
            jieDianLineMgd.LoadFromNode();
        }

        /// <summary>
        /// Sets or clears one flag and leaves the rest alone. For example, with options =
        /// ShowCenterLine | ShowBoundaryLine, changed = false and flag = ShowCenterLine, `options
        /// &amp; ~flag` leaves only ShowBoundaryLine; true ORs the flag in; null returns without
        /// changes.
        /// </summary>
        internal static void UpdateOption(ref JieDianLineDrawOptions options, bool? changed, JieDianLineDrawOptions flag)
        {
            if (!changed.HasValue)
                return;

            options = changed.Value ? options | flag : options & ~flag;
        }

        public override void Clear()
        {
            var shouBianProperties = ShouBianProperties ?? new List<ShouBianPropertyItem>();
            foreach (var item in shouBianProperties)
            {
            }
        }
    }

}
