/*
 * Describes one change to an object held in a collection: the collection, the kind of change, the
 * new and old object, a cancel flag and an index. ElementSet and Group are typed views over the
 * single Collection field, so setting either one replaces the other.
 */
using AlbeDor.Core.Elements;
using System;

namespace AlbeDor.Core
{
    public class ObjectChangedEventArgs : EventArgs
    {
        public ILcCollection Collection ;

        /// <summary>
        /// 改动的集合
        /// </summary>
        public ElementSpace ElementSet
        {
            // Yields null when Collection holds anything other than an ElementSpace.
            get => Collection as ElementSpace;
            set => Collection = value;
        }
        /// <summary>
        /// 改动的组
        /// </summary>
        public LcGroup Group { get => Collection as LcGroup; set => Collection = value; }

        public ObjectChangeType Type { get; set; }
        /// <summary>
        /// 改动的图元
        /// </summary>
        public LcObject Target { get => RawTarget as LcObject; set => RawTarget = value; }
        public object RawTarget { get;set;}
        public object OldRawTarget { get; set; }
        public bool IsCancel { get; set; } = false;
        /// <summary>
        /// 表号
        /// </summary>
        public int Index { get; set; }
    }
}
