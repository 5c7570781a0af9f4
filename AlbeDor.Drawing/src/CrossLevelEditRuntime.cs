/*
 * Mirrors edits made to one floor drawing onto the other floor drawings listed for floor editing.
 * When switched on, it listens to model space insert, remove and property change events. It finds
 * the floor whose bounds touch the changed element and repeats the change on every other floor,
 * shifted by the offset between the floors' base points. Property changes use two steps: the
 * matching copies are found before the change and updated after it. The isSyncing flag and the
 * _influentEles set keep the mirrored changes from being mirrored again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// Created once per drawing edit runtime; it subscribes to model space events only when the
    /// editor control reports initialisation.
    /// </summary>
    public class CrossLevelEditRuntime : IDisposable
    {
        public DrawingEditRuntime DrawingEditRt { get; }

        public LcDocument Document => DrawingEditRt.DocRt.Document;

        /// <summary>
        /// Set while a mirrored change is being applied, so the event handlers ignore the events
        /// that change raises.
        /// </summary>
        private bool isSyncing;

        /// <summary>
        /// 是否开启楼层编辑
        /// </summary>
        public bool IsOn { get; set; }

        /// <summary>
        /// 已经影响的元素(影响不再引起二次影响)
        /// </summary>
        private HashSet<LcElement> _influentEles = new HashSet<LcElement>();
        /// <summary>
        /// 属性将被修改的元素(新复制的修改后,要以对应的偏移将属性同步给复制元素)
        /// </summary>
        private Dictionary<LcElement, (Vector2 offset, LcElement element)[]> changeEles =
            new Dictionary<LcElement, (Vector2 offset, LcElement element)[]>();

        /// <summary>
        /// Hooks OnInit and OnDestory to the editor control's lifecycle.
        /// </summary>
        public CrossLevelEditRuntime(DrawingEditRuntime drawingEditRuntime)
        {
            this.DrawingEditRt = drawingEditRuntime;
            drawingEditRuntime.EidtorControl.AttachEvents(new Action(this.OnInit), new Action(this.OnDestory));
        }

        private void OnDestory()
        {
            this.Dispose();
        }

        /// <summary>
        /// Subscribes to the model space events; Dispose removes these same handlers.
        /// </summary>
        private void OnInit()
        {
            DrawingEditRt.DocRt.Document.ModelSpace.ObjectChangedAfter += ElementSpace_ObjectChangedAfter;
            DrawingEditRt.DocRt.Document.ModelSpace.PropertyChangedBefore += ElementSpace_PropertyChangedBefore;
            DrawingEditRt.DocRt.Document.ModelSpace.PropertyChangedAfter += ElementSpace_PropertyChangedAfter;
        }

        private void ElementSpace_ObjectChangedAfter(object sender, ObjectChangedEventArgs e)
        {
            // Only direct changes to model space are mirrored, and only while floor editing is on.
            if (!IsOn || e.ElementSet != Document.ModelSpace || isSyncing)
            {
                return;
            }
            LcElement ele = e.Target as LcElement;
            if (_influentEles.Contains(ele))
            {
                return;
            }
            if (e.Type == ObjectChangeType.Insert)
            {
                // Nothing is copied unless the element lies in a listed floor and at least one
                // other floor exists.
                FindEditDrawings(ele, out var func, out var documents);
                if (func != null && documents != null && documents.Length != 0)
                {
                    //将图元复制到其他楼层
                    foreach (var item in documents)
                    {
                        LcElement ele1 = ele.Clone();
                        ele1.Initilize(Document);
                        // Example: base locations of (100, 0) and (0, 0) give an offset of (100,
                        // 0), so the copy is moved 100 units along X.
                        Vector2 offset = item.BaseLocation - func.BaseLocation;
                        ele1.Translate(offset);
                        ele1.ResetBoundingBox();
                        if (ele1 is IComponentInstance compIns)
                        {
                            compIns.ResetCache();
                        }
                        //记录被影响
                        _influentEles.Add(ele1);
                        // The set entry and the flag are cleared in finally, so a failed insert
                        // does not leave mirroring blocked.
                        try
                        {
                            isSyncing = true;
                            Document.ModelSpace.InsertElement(ele1);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            //恢复
                            _influentEles.Remove(ele1);
                            isSyncing = false;
                        }
                    }
                }
            }
            else if (e.Type == ObjectChangeType.Remove)
            {
                FindEditDrawings(ele, out var func, out var documents);
                if (func != null && documents != null && documents.Length != 0)
                {
                    //删除其他楼层中对应的图元
                    foreach (var item in documents)
                    {
                        Vector2 offset = item.BaseLocation - func.BaseLocation;
                        // The counterpart is the first element on the other floor that
                        // EqualElement treats as equal to the removed one at this offset.
                        var rr = item.Elements.FirstOrDefault(a => EleEqual(ele, a.Value, offset)).Value;

                        if (rr != null)
                        {
                            _influentEles.Add(rr);
                            try
                            {
                                isSyncing = true;
                                Document.ModelSpace.RemoveElement(rr);
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                //恢复
                                _influentEles.Remove(rr);
                                isSyncing = false;
                            }
                        }
                    }
                }

            }

            // Calls OnBatchInsertAfter on each element still in the set after the mirroring above.
            foreach (var item in _influentEles)
            {
                item.OnBatchInsertAfter();
            }
        }

        /// <summary>
        /// The element belongs to the first floor drawing whose bounding box intersects its own;
        /// all other listed floors are its targets. Both outputs are null if no floor contains it.
        /// </summary>
        private void FindEditDrawings(LcElement ele, out LcDrawing belongDrawing, out LcDrawing[] crossDrawings)
        {
            var drawings = DrawingEditRt.ActiveViewportRt.FloorEditIds;
            belongDrawing = drawings.Find(d => d.BoundingBox.IntersectsBox(ele.BoundingBox));
            if (belongDrawing != null)
            {
                crossDrawings = drawings.Except(new[] { belongDrawing }).ToArray();
            }
            else
            {
                belongDrawing = null;
                crossDrawings = null;
            }
        }
        /// <summary>
        /// 元素是否等效于修改楼层偏移后的元素
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        private bool EleEqual(LcElement x, LcElement y, Vector2 offset)
        {
            return y.EqualElement(x, offset);
        }

        /// <summary>
        /// Runs before the change, while the element still matches its copies, and stores the
        /// copies with their offsets.
        /// </summary>
        private void ElementSpace_PropertyChangedBefore(object sender, PropertyChangedEventArgs e)
        {
            if (!IsOn || e.Object.Parent != Document.ModelSpace || isSyncing)
            {
                return;
            }
            LcElement ele = e.Object as LcElement;
            if (_influentEles.Contains(ele))
            {
                return;
            }
            //避免三维块反复插入导致的重复操作
            if (changeEles.ContainsKey(ele))
            {
                return;
            }
            // Only one capture is kept per element until the matching after-change event uses it.
            FindEditDrawings(ele, out var func, out var documents);
            if (func != null && documents != null && documents.Length != 0)
            {
                List<(Vector2 offset, LcElement element)> ls = new List<(Vector2 offset, LcElement element)>();
                foreach (var item in documents)
                {
                    // Unlike insert and remove, the offset here comes from the building base
                    // points of the two drawings.
                    Vector2 offset = item.BuildingBasePoint.Point - func.BuildingBasePoint.Point;
                    var ele2 = item.Elements.FirstOrDefault(a => EleEqual(ele, a.Value, offset)).Value;
                    if (ele2 != null)
                    {
                        ls.Add((offset, ele2));
                    }
                }
                // An entry is stored even when no counterpart was found. The after handler then
                // marks and clears it without copying anything.
                changeEles.Add(ele, ls.ToArray());
            }

        }

        /// <summary>
        /// After the change, copies the element's new state into each counterpart captured earlier,
        /// then drops the capture.
        /// </summary>
        private void ElementSpace_PropertyChangedAfter(object sender, PropertyChangedEventArgs e)
        {
            if (!IsOn || e.Object.Parent != Document.ModelSpace || isSyncing)
            {
                return;
            }
            LcElement ele = e.Object as LcElement;
            if (_influentEles.Contains(ele))
            {
                return;
            }
            // The changed element itself is marked during the sync, so property events raised by
            // the copies skip it.
            if (changeEles.ContainsKey(ele))
            {
                _influentEles.Add(ele);
                foreach (var item in changeEles[ele])
                {
                    Vector2 offset = item.offset;
                    var ele2 = item.element;
                    _influentEles.Add(ele2);
                    try
                    {
                        isSyncing = true;
                        // The counterpart takes on the changed element's properties, including its
                        // position, and is then moved back by the floor offset.
                        ele2.Copy(ele);
                        ele2.Translate(offset);
                        ele2.ResetBoundingBox();
                        if (ele2 is IComponentInstance compIns)
                        {
                            compIns.ResetCache();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        //恢复
                        _influentEles.Remove(ele2);
                        isSyncing = false;
                    }
                }
                // Removing the capture lets the next change of this element be captured again.
                changeEles.Remove(ele);
                _influentEles.Remove(ele);
            }
        }

        /// <summary>
        /// Detaches from the editor lifecycle and from all three model space events.
        /// </summary>
        public void Dispose()
        {
            DrawingEditRt.EidtorControl.DetachEvents(new Action(this.OnInit), new Action(this.OnDestory));
            DrawingEditRt.DocRt.Document.ModelSpace.ObjectChangedAfter -= ElementSpace_ObjectChangedAfter;
            DrawingEditRt.DocRt.Document.ModelSpace.PropertyChangedBefore -= ElementSpace_PropertyChangedBefore;
            DrawingEditRt.DocRt.Document.ModelSpace.PropertyChangedAfter -= ElementSpace_PropertyChangedAfter;
        }
    }
}
