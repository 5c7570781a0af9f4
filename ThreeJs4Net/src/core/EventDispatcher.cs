namespace ThreeJs4Net
{
    /// <summary>
    /// Event payload of the three.js-style dispatcher: the event name, who sent it and an optional value.
    /// </summary>
    public class EventArgs
    {
        public string type;
        public object target;
        public object value;
    }

    public delegate void EventHandler(EventArgs e);

    /// <summary>
    /// three.js EventDispatcher: listeners by event name, called in the order they were added.
    /// </summary>
    public class EventDispatcher
    {
        private Dictionary<string, List<EventHandler>> _listeners;

        public void addEventListener(string type, EventHandler listener)
        {
            if (listener == null) return;
            _listeners ??= new Dictionary<string, List<EventHandler>>();
            if (!_listeners.TryGetValue(type, out var list))
            {
                list = new List<EventHandler>();
                _listeners[type] = list;
            }
            if (!list.Contains(listener)) list.Add(listener);
        }

        public bool hasEventListener(string type, EventHandler listener)
        {
            return _listeners != null && _listeners.TryGetValue(type, out var list) && list.Contains(listener);
        }

        public void removeEventListener(string type, EventHandler listener)
        {
            if (_listeners == null || !_listeners.TryGetValue(type, out var list)) return;
            list.Remove(listener);
        }

        /// <summary>Drops every listener (used by clones, which must not share them).</summary>
        protected void ResetListeners() => _listeners = null;

        public void dispatchEvent(EventArgs e)
        {
            if (_listeners == null || e == null || e.type == null || !_listeners.TryGetValue(e.type, out var list)) return;
            e.target = this;
            // A listener may remove itself while being called: run over a copy.
            foreach (var listener in list.ToArray())
                listener(e);
        }
    }
}
