/*
 * Carries one change notification about a scene object: the object, an optional child, the kind of
 * change, old and new values, and when it happened. Reset and Set let one instance be reused
 * across events. Set stamps local time and returns the instance so it can be passed straight on.
 */
using System;

namespace ThreeJs4Net.MassiveModeManager
{

    public class Object3DChangeEventArgs : EventArgs
    {
        public Object3D Object { get; set; }
        public Object3D Child { get; set; }
        public Object3DChangeType ChangeType { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        public DateTime Timestamp { get; set; }

        internal void Reset()
        {
            Object = null;
            Child = null;
            ChangeType = Object3DChangeType.ChildAdded;
            OldValue = null;
            NewValue = null;
            Timestamp = default;
        }

        internal Object3DChangeEventArgs Set(
            Object3D obj,
            Object3DChangeType changeType,
            Object3D child = null,
            object oldValue = null,
            object newValue = null)
        {
            Object = obj;
            Child = child;
            ChangeType = changeType;
            OldValue = oldValue;
            NewValue = newValue;
            Timestamp = DateTime.Now;
            return this;
        }
    }
}
