/*
 * Keeps a stack of EventHandler callbacks and runs them when the current AppDomain unloads or the
 * process exits. The static constructor creates the one instance, whose constructor subscribes a
 * single method to both events. AddHandler pushes callbacks and SingletonDomainUnload invokes
 * them. Both take the same static lock, so a registration from another thread waits while the
 * handlers run.
 */
using System;
using System.Threading;
using System.Security;
using System.Collections;
using System.Runtime.CompilerServices;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(System.EventHandler handler)
        {
            // Monitor.Enter sets lockTaken only once the lock is held, so the finally releases the
            // lock only if it was actually acquired, even if Enter throws.
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock,
#pragma warning disable
                ref
#pragma warning restore
                lockTaken);
                // Prepares the delegate when it is registered, so it is ready to run inside the
                // constrained region of SingletonDomainUnload.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(@lock);
            }


        }
        [SecurityCritical]
        static ModuleUninitializer()
        {
            _ModuleUninitializer = new ModuleUninitializer();
        }
        /// <summary>
        /// Static field initializers run before the static constructor body, so this lock exists
        /// before the instance is created.
        /// </summary>
        private static object @lock = new object();
        internal static ModuleUninitializer _ModuleUninitializer;
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new System.EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;

        }
        [System.Runtime.ConstrainedExecution.PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock,
#pragma warning disable
                ref
#pragma warning restore
                lockTaken);
                // A Stack enumerates from the top, so handlers run in the reverse order of
                // registration, and none are popped. An exception from one handler skips the rest;
                // it propagates after the enumerator is disposed and the lock is released.
                System.Collections.IEnumerator e = GetEnumerator();
                try
                {
                    while (e.MoveNext())
                    {
                        ((EventHandler)e.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    System.Collections.IEnumerator dispose = e;
                    IDisposable disposable = dispose as IDisposable;
                    if (disposable != null) disposable.Dispose();
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(@lock);
            }

        }
    }
}
