/*
 * Plain data holders for entity change events: EntityChangeDetail carries one change's before and
 * after point, numeric value, timestamp and JSON, and ChangeRecord pairs it with the ObjectId of
 * the changed entity. Neither type has behavior or validation, and both are mutable through their
 * setters.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SoldaTor.CAD.AecEntity.Linkage
{
    public class EntityChangeDetail
    {
        public int ChangeType { get; set; }                  // 操作类型
        public Point3d OldPoint { get; set; }                // 变更前的点
        public Point3d NewPoint { get; set; }                // 变更后的点
        public double OldValue { get; set; }                 // 变更前的数值
        public double NewValue { get; set; }                 // 变更后的数值
        public uint Timestamp { get; set; }
        public string DataJson { get; set; }                 // 变更后的 JSON
    }
    
    /// <summary>
    /// 变更详细记录
    /// </summary>
    public class ChangeRecord
    {
        public ObjectId EntityId { get; set; }

        /// <summary>
        /// null! only silences the nullable warning; after the parameterless constructor, Detail
        /// stays null until it is assigned.
        /// </summary>
        public EntityChangeDetail Detail { get; set; } = null!;

        public ChangeRecord(ObjectId entityId, EntityChangeDetail detail)
        {
            ObjectId myEntityId = entityId;
            EntityId = myEntityId;
            Detail = detail;
        }

        public ChangeRecord()
        {
        }
    }
}
