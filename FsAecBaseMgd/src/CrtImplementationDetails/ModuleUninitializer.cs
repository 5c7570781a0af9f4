/*
 * Collects event handlers in one process-wide stack and runs them when the application domain
 * unloads or the process exits. The static constructor creates the single instance, which
 * subscribes one callback to both events. AddHandler pushes handlers under a shared lock, and the
 * callback walks the stack under the same lock, so registering and running never overlap.
 */
using System;
using System.Collections;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        static private object @lock = new object();

        [SecurityCritical]
        static ModuleUninitializer()
        {
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        static internal ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            try
            {
                // Acquiring the lock inside a finally block stops it being interrupted between
                // taking the lock and setting lockTaken, so the outer finally releases it only
                // when it was really taken.
                try { }
                finally
                {
                    Monitor.Enter(@lock, ref lockTaken);  // Prepare ourselves whenever we take the lock so we don't have to worry about having delegates prepared
                }
                // Prepares the handler's code ahead of time so it can be invoked during unload.
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
        
        [PrePrepareMethod]
        [System.Security.SecurityCritical]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockTaken = false;
            try
            {
                try { }
                finally
                {
                    Monitor.Enter(@lock, ref lockTaken);
                }
                // Enumerating a Stack yields the newest item first, so handlers run in reverse
                // order of registration; they are read, not popped, so they stay in the stack.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }

        }
    }
}
