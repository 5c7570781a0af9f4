/*
 * Builds and saves the property-palette context for an axis line, which shows one editable axis
 * number item. Create scans the drawing once for axis number blocks through AxisLineHelper, reads
 * the current number from them, and keeps only their ObjectIds so that Save can reopen them
 * without another scan. When the number has changed, Save writes it into the NUM attribute of each
 * cached block placed within 600 units of either end of the line. If no attribute was written, the
 * value goes into the entity's XData instead.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Common;
using SoldaTor.CAD.Common.FsTag;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context
{
    /// <summary>
    /// 轴线实体属性列表上下文。
    /// </summary>
    /// <param name="id">轴线实体对象ID。</param>
    /// <param name="entityPropertyItems">轴线实体属性项集合。</param>
    /// <param name="axisNumberBlockIds">附近轴号块的ObjectId列表（Create时已批量扫描，避免Save阶段重复扫描）。</param>
    public sealed class AxisLineEntityPropertyListContext(
        ObjectId id,
        IEnumerable<EntityPropertyItem> entityPropertyItems,
        List<ObjectId>? axisNumberBlockIds = null)
        : EntityPropertyListContext("轴线", id, entityPropertyItems)
    {
        /// <summary>
        /// A null argument becomes an empty list. Save then finds no blocks and always falls back
        /// to XData.
        /// </summary>
        private readonly List<ObjectId> _cachedAxisNumberBlockIds = axisNumberBlockIds ?? [];

        public override EntityType EntityType => EntityType.AxisLine;

        /// <summary>
        /// 从AutoCAD实体创建轴线属性列表上下文。
        /// </summary>
        /// <param name="entity">AutoCAD实体对象。</param>
        /// <param name="trans">数据库事务。</param>
        /// <returns>轴线实体属性列表上下文。</returns>
        public static AxisLineEntityPropertyListContext Create(Entity entity, Transaction trans)
        {
            // 只扫描一次附近的轴号块，供属性读取 + 保存复用
            var axisNumberBlocks = AxisLineHelper.CollectAxisNumberBlocks(trans, entity.Database);
            // The blocks just collected are passed in, so reading the number needs no second scan.
            var axisNumber = AxisLineHelper.GetAxisNumberValue(entity, trans, axisNumberBlocks);

            // Only ids are kept, so that Save can reopen the blocks in whatever transaction it is
            // given.
            var cachedBlockIds = axisNumberBlocks.Select(b => b.Id).ToList();

            // The context starts with no items because the text item needs a reference to the
            // finished context.
            var context = new AxisLineEntityPropertyListContext(entity.Id, [], cachedBlockIds);

            // 基本信息分类
            context.PropertyItems.Add(new TextPropertyItem(
                "轴号",
                axisNumber,
                context,
                PropertyValueType.AxisLineNumber,
                true,
                "基本信息"));

            // The grouped view is built only after the item is added.
            context.GenerateGroupView();

            return context;
        }

        /// <summary>
        /// Edits here trigger no other property updates; changes take effect only in Save.
        /// </summary>
        public override void PropertyValueChanged(EntityPropertyItem propertyItem)
        {
        }

        public override IEnumerable<IAfterSave> Save(Transaction trans)
        {
            // The entity is opened for write because the XData fallback may modify it. It is
            // opened even when no item has changed.
            var entity = (Entity)trans.GetObject(Id, OpenMode.ForWrite);

            foreach (var property in PropertyItems)
            {
                if (property.IsChanged)
                {
                    // 特殊处理轴号属性
                    if (property.PropertyValueType == PropertyValueType.AxisLineNumber)
                    {
                        // A null Value gives null here, which becomes an empty NUM text in blocks
                        // but is passed unchanged to AppendXData.
                        var newValue = property.Value?.ToString();

                        // 查找并更新附近的轴号块（使用Create阶段的缓存ObjectId列表，避免重复扫描）
                        var axisNumberBlocks = _cachedAxisNumberBlockIds
                            .Select(id => trans.GetObject(id, OpenMode.ForRead) as BlockReference)
                            .OfType<BlockReference>()
                            .Where(b => !b.IsErased)
                            .ToList();

                        // Ids that no longer open as a BlockReference, and blocks erased since
                        // Create, were filtered out above. If none remain, this returns false.
                        var isUpdated = UpdateNearbyAxisNumberBlocks(
                            entity, axisNumberBlocks, newValue, trans);

                        // 如果没有更新轴号块，则写入XData
                        if (!isUpdated)
                        {
                            // Reached when no nearby block with a NUM attribute exists, so the
                            // number is still stored on the line itself.
                            entity.AppendXData(newValue, FsXDataTagType.AxisNumber, trans);
                        }
                    }

                    // Runs for every changed item, including the axis number after the block or
                    // XData write.
                    property.Save();
                }
            }

            // Save is an iterator, so none of its writes happen until the caller enumerates the
            // result, which is always empty.
            yield break;
        }

        /// <summary>
        /// 更新附近的轴号块。
        /// </summary>
        /// <param name="entity">轴线实体。</param>
        /// <param name="blocks">轴号块集合。</param>
        /// <param name="newValue">新的轴号值。</param>
        /// <param name="trans">数据库事务。</param>
        /// <returns>是否成功更新了至少一个轴号块。</returns>
        private static bool UpdateNearbyAxisNumberBlocks(
            Entity entity,
            IEnumerable<BlockReference> blocks,
            string? newValue,
            Transaction trans)
        {
            var updated = false;
            // The radius is in drawing units and the check is inclusive: a block 600 units from an
            // end counts, one 600.1 away does not.
            const double searchRadius = 600.0;

            // 获取轴线的两个端点
            var endpoints = AxisLineHelper.GetEntityEndpoints(entity);

            foreach (var block in blocks)
            {
                // 检查块是否靠近轴线的任意一个端点
                var isNearEndpoint = false;
                // Being near either endpoint is enough, so number blocks at both ends of the line
                // are updated.
                foreach (var endpoint in endpoints)
                {
                    if (block.Position.DistanceTo(endpoint) <= searchRadius)
                    {
                        isNearEndpoint = true;
                        break;
                    }
                }

                if (!isNearEndpoint)
                {
                    continue;
                }

                // 遍历块的所有属性，找到NUM属性
                foreach (ObjectId attId in block.AttributeCollection)
                {
                    // Objects that are not attribute references are skipped. The tag comparison
                    // ignores case, so "num" also matches.
                    if (trans.GetObject(attId, OpenMode.ForRead) is not AttributeReference att ||
                        !att.Tag.Equals("NUM", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // 升级为写入模式
                    att.UpgradeOpen();

                    // 更新NUM属性值
                    att.TextString = newValue ?? string.Empty;
                    // The loop does not stop at the first match. Every NUM attribute on every
                    // nearby block receives the value.
                    updated = true;
                }
            }

            return updated;
        }
    }
}
