/*
 * Keeps each render object's list of render items in one ordered linked list, with a dictionary
 * from object to its node. A commit can then replace an object's range or place it right after
 * another object's range. HasByBlockEle caches whether any registered object has a by-block state
 * other than None.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public sealed class StreamRenderItem
    {
        public RenderItemEnum Type;
        public object Data;
    }

    public sealed class StreamRenderItemRange
    {
        public IRenderObject RenderObj;
        public LightLinkedList<StreamRenderItem> RenderList;
    }

    /// <summary>
    /// 样式队列
    /// </summary>
    public class StreamRenderQueue
    {
        /// <summary>
        /// Each object maps to at most one node, and that node is the one held in RenderRanges.
        /// </summary>
        internal ConcurrentDictionary<IRenderObject, LightLinkedListNode<StreamRenderItemRange>> _eleRenderRanges =
            new ConcurrentDictionary<IRenderObject, LightLinkedListNode<StreamRenderItemRange>>();//可以通过给索引赋值，直接替换渲染队列

        internal readonly LightLinkedList<StreamRenderItemRange> RenderRanges = new LightLinkedList<StreamRenderItemRange>();

        public int BlockColor = 0xFFFFFF;
        public Byte BlockTransparency;
        public RenderLineType BlockLineType;
        public double BlockLineWeight;

        private bool? hasByBlockEle;
        /// <summary>
        /// Rescans the keys only when the cache is null; committing a by-block object sets it to
        /// true, and removing one resets it to null so the next read rescans.
        /// </summary>
        public bool HasByBlockEle { get { return hasByBlockEle ??= _eleRenderRanges.Keys.Any(x => x.ByBlockState != RenderByBlockEnum.None); } }

        /// <summary>
        /// 提交渲染列表
        /// </summary>
        public void CommitRenderList(IRenderObject preRenderObj, IRenderObject renderObj, LightLinkedList<StreamRenderItem> renderList)
        {
            // An object committed before has its old node removed first, so it never appears twice
            // in RenderRanges.
            _eleRenderRanges.TryGetValue(renderObj, out var oldRange);
            LightLinkedListNode<StreamRenderItemRange>? preRange = null;
            // With no predecessor, or one not registered, the new range goes to the front of the
            // list.
            if (preRenderObj is not null)
                _eleRenderRanges.TryGetValue(preRenderObj, out preRange);

            var newRange = new StreamRenderItemRange { RenderObj = renderObj, RenderList = renderList };

            var newNode = AddRenderRange(oldRange, preRange, newRange);

            _eleRenderRanges.AddOrUpdate(renderObj, newNode, (r, o) => newNode);
            if (renderObj.ByBlockState != RenderByBlockEnum.None)
            {
                hasByBlockEle = true;
            }
        }

        public void RemoveRenderObj(IRenderObject renderObj)
        {
            // An unknown object leaves oldRange null, which RemoveRenderItems ignores.
            _eleRenderRanges.TryRemove(renderObj, out var oldRange);
            if (renderObj.ByBlockState != RenderByBlockEnum.None)
            {
                hasByBlockEle = default;
            }
            RemoveRenderItems(oldRange);
        }

        LightLinkedListNode<StreamRenderItemRange> AddRenderRange(LightLinkedListNode<StreamRenderItemRange>? oldRange,
            LightLinkedListNode<StreamRenderItemRange>? preRange, StreamRenderItemRange newRange)
        {
            RemoveRenderItems(oldRange);
            if (preRange == null)
                return RenderRanges.AddFirst(newRange);
            else
                return RenderRanges.AddAfter(preRange, newRange);
        }

        void RemoveRenderItems(LightLinkedListNode<StreamRenderItemRange>? oldRange)
        {
            if (oldRange is not null)
                RenderRanges.Remove(oldRange);
        }
    }
}
