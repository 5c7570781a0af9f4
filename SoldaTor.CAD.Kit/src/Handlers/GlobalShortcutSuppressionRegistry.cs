using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.CAD.Kit.Handlers
{
    /// <summary>
    /// Conditions under which the global shortcuts stay quiet (e.g. while a text box has focus);
    /// each registration lasts until its handle is disposed.
    /// </summary>
    public sealed class GlobalShortcutSuppressionRegistry : IGlobalShortcutSuppressionRegistry
    {
        private readonly object _gate = new object();
        private readonly List<Func<bool>> _conditions = new List<Func<bool>>();

        public IDisposable Register(Func<bool> isSuppressed)
        {
            if (isSuppressed == null) throw new ArgumentNullException(nameof(isSuppressed));
            lock (_gate)
            {
                _conditions.Add(isSuppressed);
            }
            return new Registration(this, isSuppressed);
        }

        public bool IsSuppressed
        {
            get
            {
                Func<bool>[] conditions;
                lock (_gate)
                {
                    conditions = _conditions.ToArray();
                }
                return conditions.Any(condition => condition());
            }
        }

        private sealed class Registration : IDisposable
        {
            private GlobalShortcutSuppressionRegistry _owner;
            private readonly Func<bool> _condition;

            public Registration(GlobalShortcutSuppressionRegistry owner, Func<bool> condition)
            {
                _owner = owner;
                _condition = condition;
            }

            public void Dispose()
            {
                var owner = _owner;
                if (owner == null) return;
                _owner = null;
                lock (owner._gate)
                {
                    owner._conditions.Remove(_condition);
                }
            }
        }
    }
}
