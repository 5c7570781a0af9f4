/*
 * Turns existing lines into axis lines by pairing each one with an axis-number label. The user
 * first picks one sample label, a text or a block, whose value and layer are recorded, and then
 * picks the lines. Build scans model space for entities on the recorded layer. It extends each
 * two-point line far in both directions and takes the first label whose plan bounding box that
 * extended line crosses. Matched lines move to the axis layer, and each matched label is moved
 * into place, with loose text replaced by a block. One document lock and one transaction, opened
 * in the constructor and shared by every step, hold all changes until Build commits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Common.Geometry;
using SoldaTor.CAD.Common.LayerManage.Utils;
using SoldaTor.CAD.Kit.Cmds.Base;
using SoldaTor.CAD.Kit.Cmds.CmdParameters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Cmds.CmdBuilders
{
    public sealed class DefineAxisLineBuilder : ParameterBuilder<AxisLineParameter>, IDisposable
    {
        /// <summary>
        /// Every step shares this transaction. Changes made in SelectAxisNumber stay pending until
        /// Build commits, and disposing the builder without a commit aborts them.
        /// </summary>
        private readonly Transaction _trans;
        private readonly DocumentLock _docLock;

        public DefineAxisLineBuilder(Document document, AxisLineParameter parameter) : base(document, parameter)
        {
            // The lock is taken first and the transaction second. If starting the transaction
            // throws, the lock is released and the exception rethrown, so no lock is left held.
            _docLock = Document.LockDocument();

            try
            {
                _trans = Document.TransactionManager.StartTransaction();
            }
            catch
            {
                _docLock.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                // The transaction is disposed before the lock is released, the reverse of the
                // order they were taken. The finally releases the lock even if disposing the
                // transaction throws.
                _trans?.Dispose();
            }
            finally
            {
                _docLock?.Dispose();
            }
        }

        public DefineAxisLineBuilder SelectAxisNumber()
        {
            // The picked label's value and layer become the template for Build, which only
            // considers model-space entities on this layer. A null or unreadable pick makes
            // TryReadEntityValue return false, and the method throws.
            Parameter.AxisNumberId = PromptSelectSingleEntity("请选择一个轴号（文字或属性块）", "当前选择的不是轴号",
                typeof(BlockReference), typeof(DBText));
            var axisNumberEntity = _trans.GetObject(Parameter.AxisNumberId, OpenMode.ForRead) as Entity;

            if (TryReadEntityValue(axisNumberEntity, out var axisValue))
            {
                Parameter.AxisNumber = axisValue;
                Parameter.AxisNumberLayerName = axisNumberEntity.Layer;
            }
            else
            {
                throw new NotSupportedException("未从所选实体中读取到轴号！");
            }

            // Plain text is converted into an axis-number block on the circle layer. The recorded
            // layer is switched to that circle layer so that Build's layer scan finds the new
            // block rather than the old text layer.
            if (axisNumberEntity is DBText dbText)
            {
                var blockTable = (BlockTable)_trans.GetObject(Document.Database.BlockTableId, OpenMode.ForRead);
                var btrWrite = (BlockTableRecord)_trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var circleLayer = LayerManager.EnsureLayerExist(_trans, "AxisCircleTag");
                var textLayer = LayerManager.EnsureLayerExist(_trans, "AxisNumberTextTag");
                AxisLineHelper.ConvertTextToAxisNumberBlock(_trans,Document.Database, btrWrite, dbText, circleLayer, textLayer);
                Parameter.AxisNumberLayerName = circleLayer;
            }

            return this;
        }

        public DefineAxisLineBuilder SelectAxisLines()
        {
            // The filter works on DXF start names. Build keeps only Line and two-vertex Polyline
            // entities, so old-style POLYLINE picks are selected here but dropped later.
            Parameter.AxisLines = PromptSelection(new SelectionFilter(new[]
                    { new TypedValue((int)DxfCode.Start, "LINE,LWPOLYLINE,POLYLINE") }),
                "选择需要定位为轴线的直线");
            return this;
        }

        public override bool Build()
        {
            Parameter.Validate();

            // The two lists stay index-aligned: lines[i] wraps lineEntities[i]. Polylines without
            // exactly two vertices, and any other entity type, are left out of both lists.
            var lines = new List<AcadLineOrPolyline>(Parameter.AxisLines.Count);
            var lineEntities = new List<Entity>(Parameter.AxisLines.Count);

            foreach (var id in Parameter.AxisLines)
            {
                // The line is opened for write because a matched line has its layer changed later
                // in this same transaction.
                var entity = (Entity)_trans.GetObject(id, OpenMode.ForWrite);

                if (entity is Polyline polyline)
                {
                    if (polyline.NumberOfVertices == 2)
                    {
                        lines.Add(new AcadLineOrPolyline(entity));
                        lineEntities.Add(entity);
                    }
                }
                else if (entity is Line)
                {
                    lines.Add(new AcadLineOrPolyline(entity));
                    lineEntities.Add(entity);
                }
            }

            var entities = new List<Entity>();

            var blockTable = (BlockTable)_trans.GetObject(Document.Database.BlockTableId, OpenMode.ForRead);
            var btr = (BlockTableRecord)_trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Every model-space entity on the recorded layer is a candidate label. Candidates are
            // opened for read and upgraded only when EnsureAxisNumberBlock changes them.
            foreach (var btrId in btr)
            {
                var e = _trans.GetObject(btrId, OpenMode.ForRead) as Entity;

                if (e is { } && e.Layer == Parameter.AxisNumberLayerName)
                {
                    entities.Add(e);
                }
            }
            // This throw leaves the transaction uncommitted, so once the builder is disposed
            // nothing from this command is kept, including a text conversion done in
            // SelectAxisNumber.
            if (lineEntities.Count == 0)
            {
                throw new ArgumentException("选择的线条中没找到可以作为轴线的线！");
            }

            var axisLineLayerName = LayerManager.EnsureLayerExist(_trans, "AxisTag");
            var circleLayer = LayerManager.EnsureLayerExist(_trans, "AxisCircleTag");
            var textLayer = LayerManager.EnsureLayerExist(_trans, "AxisNumberTextTag");
            var btrWrite = (BlockTableRecord)_trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // Holds the ids of labels already repositioned. When two lines cross the same label,
            // both lines count as defined, but the label is moved only for the first line.
            var matchedAxisNumbers = new HashSet<ObjectId>();
            var successAssignedCount = 0;

            for (var index = 0; index < lineEntities.Count; index++)
            {
                var line = lines[index];
                var lineEntity = lineEntities[index];
                Entity matchedEntity = null;
                string axisValue = null;

                // The first match wins, in model-space order. Erased entities are skipped because
                // text labels erased by EnsureAxisNumberBlock earlier in this loop are still in
                // the list.
                foreach (var entity in entities)
                {
                    if (entity.IsErased)
                    {
                        continue;
                    }

                    if (IsLineIntersectingWithEntity(line, entity, out axisValue))
                    {
                        matchedEntity = entity;
                        break;
                    }
                }

                // axisValue is non-empty whenever matchedEntity is set, because
                // IsLineIntersectingWithEntity returns true only after reading a non-empty value.
                if (matchedEntity is { }&& !string.IsNullOrEmpty(axisValue))
                {
                    lineEntity.Layer = axisLineLayerName;
                    // The target is derived by the helper from this line's endpoints and the
                    // label's current position.
                    var targetPosition =
                        AxisLineHelper.CalcAxisNumberPosition(line.StartPoint, line.EndPoint, AxisLineHelper.GetEntityPosition(matchedEntity));

                    if (matchedAxisNumbers.Add(matchedEntity.Id))
                    {
                        EnsureAxisNumberBlock(matchedEntity, axisValue, circleLayer, textLayer, btrWrite, targetPosition);
                    }
                    successAssignedCount++;
                }
            }

            // The commit happens before the report, so the printed counts describe changes that
            // were actually saved.
            _trans.Commit();

            var editor = Document.Editor;
            editor.WriteMessage("\n========== 轴线定义结果 ==========\n");
            editor.WriteMessage($"总计处理直线: {lineEntities.Count} 条\n");
            editor.WriteMessage($"成功定义轴线: {successAssignedCount} 条\n");
            editor.WriteMessage($"目标图层: {axisLineLayerName}\n");
            if (successAssignedCount < lineEntities.Count)
            {
                editor.WriteMessage($"未定义轴线: {lineEntities.Count - successAssignedCount} 条 (未与轴号相交)\n");
            }
            editor.WriteMessage("==================================\n");

            return true;
        }

        private void EnsureAxisNumberBlock(Entity entity,
            string axisValue, string circleLayer,
            string textLayer, BlockTableRecord btrWrite,
            Point3d targetPosition)
        {
            // There are three cases. A recognised axis-number block is moved and its attributes
            // put on the text layer. Text is erased and replaced by a new block at the target.
            // Anything else only changes layer, and is moved if it is a block reference.
            if (entity is BlockReference blockReference && AxisLineHelper.IsAxisNumberBlock(blockReference))
            {
                AxisLineHelper.MoveAxisNumberBlock(blockReference,targetPosition, _trans);
                blockReference.Layer = circleLayer;
                foreach (ObjectId arId in blockReference.AttributeCollection)
                {
                    if (_trans.GetObject(arId, OpenMode.ForRead) is AttributeReference ar)
                    {
                        // An attribute is upgraded for write only when its layer differs from the
                        // text layer, compared ignoring case.
                        if (!string.Equals(ar.Layer, textLayer, StringComparison.OrdinalIgnoreCase))
                        {
                            ar.UpgradeOpen();
                            ar.Layer = textLayer;
                        }
                    }
                }
            }
            else if (entity is DBText dbText)
            {
                dbText.UpgradeOpen();
                dbText.Erase();

                AxisLineHelper.InsertAxisNumberBlock(_trans, Document.Database, btrWrite, 
                    targetPosition, axisValue, circleLayer, textLayer);
            }
            else
            {
                entity.UpgradeOpen();
                entity.Layer = circleLayer;

                if (entity is BlockReference br)
                {
                    AxisLineHelper.MoveAxisNumberBlock(br,targetPosition, _trans);
                }
            }
        }

        /// <summary>
        /// Returns the first non-empty attribute text on the reference. Failing that, it returns
        /// the first non-empty AttributeDefinition or DBText text in the block definition, or null
        /// if there is none.
        /// </summary>
        private static string ReadBlockDefinitionEntities(BlockReference blockReference, Transaction trans)
        {
            string v = null;
            foreach (ObjectId arId in blockReference.AttributeCollection)
            {
                if (trans.GetObject(arId, OpenMode.ForRead) is AttributeReference attRef)
                {
                    v = attRef.TextString;
                    if (!string.IsNullOrEmpty(v))
                        break;
                }
            }

            if (!string.IsNullOrEmpty(v))
                return v;

            var btr = (BlockTableRecord)trans.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead);
            foreach (var id in btr)
            {
                var obj = (Entity)trans.GetObject(id, OpenMode.ForRead);

                // AttributeDefinition derives from DBText, so it has to be tested first to take
                // this branch; either way its TextString is read.
                if (obj is AttributeDefinition attDef)
                {
                    v = attDef.TextString;
                }
                else if (obj is DBText blockDBText)
                {
                    v = blockDBText.TextString;
                }

                if (!string.IsNullOrEmpty(v))
                    break;
            }

            return v;
        }

        // 判断线条是否与实体相交（使用包围盒检测，并将无限范围线段变为无限长线段）
        private bool IsLineIntersectingWithEntity(AcadLineOrPolyline line, Entity entity, out string value)
        {
            try
            {
                // For example, a line from (0,0) to (10,0) is stretched to run from (-1000000,0)
                // to (1000010,0), so a label beyond either end still lies on its path. If reading
                // extents or the value throws, the empty catch reports no match.
                var entityExtents = entity.GeometricExtents;
                var lineDir = line.Direction.GetNormal();
                const double infw = 1e6;
                var startInfinity = line.StartPoint - lineDir * infw;
                var endInfinity = line.EndPoint + lineDir * infw;

                if (IsLineIntersectingWithBoundingBox(startInfinity, endInfinity, entityExtents))
                {
                    return TryReadEntityValue(entity, out value);
                }
            }
            catch
            {
            }

            value = null;
            return false;
        }

        // 使用包围盒检测线段是否与包围盒相交（Liang-Barsky）
        private bool IsLineIntersectingWithBoundingBox(Point3d lineStart, Point3d lineEnd, Extents3d extents)
        {
            var minPoint = extents.MinPoint;
            var maxPoint = extents.MaxPoint;

            // Only X and Y are used, so the test is done in plan and Z is ignored.
            double x1 = lineStart.X;
            double y1 = lineStart.Y;
            double x2 = lineEnd.X;
            double y2 = lineEnd.Y;

            var dx = x2 - x1;
            var dy = y2 - y1;

            // t0 and t1 bound the part of the segment inside the box, as fractions from start to
            // end; each clip test narrows them.
            var t0 = 0.0;
            var t1 = 1.0;

            // 检查四条卡裁线（左、右、下、上）
            if (!ClipTest(-dx, x1 - minPoint.X, ref t0, ref t1)) return false; // 左边
            if (!ClipTest(dx, maxPoint.X - x1, ref t0, ref t1)) return false;  // 右边
            if (!ClipTest(-dy, y1 - minPoint.Y, ref t0, ref t1)) return false; // 下边
            if (!ClipTest(dy, maxPoint.Y - y1, ref t0, ref t1)) return false;  // 上边

            return t0 <= t1;
        }

        private bool ClipTest(double p, double q, ref double t0, ref double t1)
        {
            const double tol = 1e-10;

            if (Math.Abs(p) < tol)
            {
                // 平行于边界，判断是否在边界内
                return q >= 0;
            }

            // For example, take x running from 0 to 10 against a box spanning X 4 to 6. The left
            // test has p=-10, q=-4, giving t=0.4, so t0 becomes 0.4. The right test has p=10, q=6,
            // giving t=0.6, so t1 becomes 0.6, and the segment is inside from 0.4 to 0.6.
            var t = q / p;

            // A negative p means the segment enters across this edge, so t can only raise t0. A
            // positive p means it leaves, so t can only lower t1. The test returns false as soon
            // as the interval would become empty.
            if (p < 0)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
            return true;
        }

        private bool TryReadEntityValue(Entity axisNumberEntity, out string value)
        {
            // Returns true only for a block reference or text whose value reads as non-empty; any
            // other type gives false and null.
            if (axisNumberEntity is BlockReference br)
            {
                value = ReadBlockDefinitionEntities(br, _trans);
            }
            else if (axisNumberEntity is DBText textEntity)
            {
                value = textEntity.TextString;
            }
            else
            {
                value = null;
                return false;
            }

            return !string.IsNullOrEmpty(value);
        }
    }
}
