/*
 * Keeps the mapping from scene elements to their render objects, with one SpaceRenderMap per
 * ElementSpace. ViewPortRenderMap creates each map on first request. Each map listens to its space
 * for Remove changes. It marks a removed element Delete, records it in RemoveEles, takes its
 * objects out of RenderGroup and detaches them, then marks the space UnAdd. ProcessRemoveEles
 * later drains that list, newest first, removing each element from RenderQueue.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public class ViewPortRenderMap
    {
        //各个空间的渲染映射管理
        private ConcurrentDictionary<ElementSpace, SpaceRenderMap> spaceRenderMaps = new ConcurrentDictionary<ElementSpace, SpaceRenderMap>();
        public SpaceRenderMap GetSpaceRenderMap(ElementSpace space)
        {
            // Repeated calls for the same space return the stored map, so its subscription and
            // RenderGroup are shared.
            return spaceRenderMaps.GetOrAdd(space, s => new SpaceRenderMap(s));
        }
    }

    public class SpaceRenderMap
    {
        //元素与渲染对象之间的映射对象
        private ConcurrentDictionary<LcElement, LightObject3D[]> renderMap = new ConcurrentDictionary<LcElement, LightObject3D[]>();
        public readonly ElementSpace Space;
        public readonly RenderGroup RenderGroup;
        public StreamRenderQueue RenderQueue = new StreamRenderQueue();
        public ListEx<LcElement> RemoveEles = new ListEx<LcElement>();

        public SpaceRenderMap(ElementSpace space)
        {
            Space = space;
            RenderGroup = new RenderGroup();
            RenderGroup.name = "RenderGroup";

            //订阅对象改变事件
            Space.ObjectChangedAfter += Space_ObjectChangedAfter;
        }

        ~SpaceRenderMap()
        {
            //取消订阅对象改变事件
            Space.ObjectChangedAfter -= Space_ObjectChangedAfter;
        }

        private void Space_ObjectChangedAfter(object sender, ObjectChangedEventArgs e)
        {
            //清之前的渲染对象
            //将删除的元素进行缓存
            if (e.Target is LcElement ele && e.Type == ObjectChangeType.Remove)
            {
                var space = e.ElementSet;
                // Only removals from this map's own space are handled; events for other element
                // sets are ignored.
                if (Space == space)
                {
                    ele.DirtyType = DirtyType.Delete;
                    RecordRemoveEles(ele);
                }
            }
        }

        public void AddOrUpdate(LcElement ele, Func<LcElement, LightObject3D[]> addFunc, Func<LcElement, LightObject3D[], LightObject3D[]> updateFunc)
        {
            //元素在二叉树中的属性发生改变时，会添加到增量渲染队列中
            //因此可以删除老的，添加新的

            renderMap.AddOrUpdate(ele, addFunc, updateFunc);
        }

        public void ClearEleRenderMap(LcElement ele, bool removeMapKey = false)
        {
            if (renderMap.TryGetValue(ele, out LightObject3D[] objs))
            {
                ClearRenderObjs(objs);
                // When removeMapKey is false, the entry and its array stay in the map although its
                // objects have already been removed and detached.
                if (removeMapKey)
                {
                    renderMap.TryRemove(ele, out _);
                }
            }
        }

        private void ClearRenderObjs(LightObject3D[] objs)
        {
            // An empty array returns without taking the lock.
            if (objs.Length > 0)
            {
                lock (this)
                {
                    RenderGroup.RemovePoolObjects(objs);
                    for (int j = 0; j < objs.Length; j++)
                    {
                        objs[j].RemoveFromParent();
                    }
                }
            }
        }

        /// <summary>
        /// 清除渲染对象
        /// </summary>
        public void Clear()
        {
            lock (renderMap)
            {
                // All mapped objects leave the pool in one batch; unlike ClearRenderObjs, this
                // does not call RemoveFromParent.
                RenderGroup.RemovePoolObjects(renderMap.SelectMany(t => t.Value).ToArray());
                renderMap.Clear();
            }
        }

        public LightObject3D[] GetRenderObjs(LcElement ele)
        {
            // Returns null when the element has no entry.
            renderMap.TryGetValue(ele, out LightObject3D[] objs);
            return objs;
        }

        public IEnumerable<LightObject3D> GetAllRenderObjs()
        {
            // Enumerates the live dictionary lazily, so the result reflects the map at the time it
            // is iterated.
            return renderMap.SelectMany(t => t.Value);
        }

        public void RecordRemoveEles(params LcElement[] revEles)
        {
            lock (RemoveEles)
            {
                for (int i = 0; i < revEles.Length; i++)
                {
                    //由于图元是缓存，这里需要从两个地方删除，一个是空间关联的二叉树，另一个是渲染队列
                    RemoveEles.Push(revEles[i]);
                    ClearEleRenderMap(revEles[i], true);
                }
                //如果当前有元素被删除，则禁止增量渲染，防止二叉树被导出保存
                if (revEles.Length > 0)
                {
                    // Set once per call that removed at least one element; an empty call leaves
                    // the space's flag unchanged.
                    Space.DirtyType = DirtyType.UnAdd;
                }
            }
        }
        public void ProcessRemoveEles()
        {
            lock (RemoveEles)
            {
                //为了能够重复撤销和恢复操作，被删除的图元并不会从Space的二叉树中真正的删除
                //这个函数会处理被删除的元素
                for (int i = RemoveEles.Length - 1; i >= 0; i--)
                {
                    var deEle = RemoveEles[i];
                    RemoveEles.RemoveAt(i);
                    //从渲染队列中查找该元素的渲染元素进行删除
                    RenderQueue.RemoveRenderObj(deEle);
                }
            }
        }
    }
}
