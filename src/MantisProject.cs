/*
 * MantisProject reads a project's name from a native Project.Core through a pointer it does not
 * own, and returns "" when it has none. The types in namespace c handle a module's load failures
 * and its shutdown. ModuleLoadException carries a message, and ModuleLoadExceptionHandlerException
 * also carries a nested exception that is kept through serialization and printed after the primary
 * one. ModuleUninitializer is a single instance, created by its static constructor, that keeps a
 * stack of handlers. Under one shared lock, it runs them on domain unload or process exit, most
 * recently added first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using System.Threading;
using TesterInterfaceBase;

namespace TesterCicada
{
    public class MantisProject : IProjSetupFile
    {    
        /// <summary>
        /// Leaves m_pCore null, so GetProjectName returns "".
        /// </summary>
        public MantisProject()
        {
        }

        /// <summary>
        /// Wraps an existing native project core; the pointer is not owned and must outlive this
        /// object.
        /// </summary>
        public unsafe MantisProject(Project.Core* pCore)
        {
            this.m_pCore = pCore;
        }

        public virtual unsafe string GetProjectName()
        {
            Project.Core* core = this.m_pCore;
            if (core != null)
            {
                // The byte count comes from size(), so the name is taken at exactly that length
                // instead of up to a zero byte, and the bytes are decoded as UTF-8.
                int length = core->Name.size();
                var name = &core->Name;
                sbyte* chars = (sbyte*)name;
                // As in MantisFiberLimit.GetName, a reserved2 of 16 or more means the bytes are
                // read through _Bx._Ptr. Otherwise they are read from the Name structure itself.
                if (16 <= name->reserved2)
                {
                    chars = (sbyte*)name->_Bx._Ptr;
                }
                string result = new string(chars, 0, length, Encoding.UTF8);
                // Keeps this object reachable until the native read has finished.
                System.GC.KeepAlive(this);
                return result;
            }
            System.GC.KeepAlive(this);
            return "";
        }

        private unsafe Project.Core* m_pCore;

        private System.Data.SQLite.SQLiteConnection m_conn;
    }
}

namespace c
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Deserialization constructor, used when the exception is rebuilt from SerializationInfo.
        /// </summary>
        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }

        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the same "NestedException" key that GetObjectData writes, so the nested
            // exception survives a serialization round trip.
            this.NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException
        {
            get
            {
                return this._NestedException;
            }
            set
            {
                this._NestedException = value;
            }
        }

        public override string ToString()
        {
            // A missing inner or nested exception prints as an empty section rather than being
            // left out.
            string value = (this.InnerException != null) ? this.InnerException.ToString() : string.Empty;
            string value2 = (this.NestedException != null) ? this.NestedException.ToString() : string.Empty;
            // The layout is the type and message, then the primary (inner) exception, then the
            // nested one, each between start and end markers.
            return string.Format(formatString, new object[]
            {
                base.GetType(),
                (this.Message != null) ? this.Message : string.Empty,
                (value != null) ? value : string.Empty,
                (value2 != null) ? value2 : string.Empty
            });
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Saved under the key the deserialization constructor reads back.
            info.AddValue("NestedException", this.NestedException, typeof(Exception));
        }

        private Exception _NestedException;

        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
    }

    /// <summary>
    /// Derives from Stack, so the handlers are enumerated last pushed first.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // Monitor.Enter sets flag only once the lock is actually taken, so the finally block
            // releases the lock only in that case.
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref flag);
                // Prepares the handler ahead of time, before it is stored for the unload run.
                RuntimeHelpers.PrepareDelegate(handler);
                base.Push(handler);
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // The same handler is attached to both DomainUnload and ProcessExit, and it runs the
            // stack each time either event is raised.
            EventHandler value = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += value;
            AppDomain.CurrentDomain.ProcessExit += value;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref flag);
                // Stack enumeration starts at the top, so a handler added later runs before one
                // added earlier.
                IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        EventHandler eventHandler = (EventHandler)enumerator.Current;
                        // If a handler throws, the handlers after it do not run. The finally
                        // blocks still dispose the enumerator and release the lock.
                        eventHandler(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the instance, so AddHandler can lock as soon as the
            // instance exists.
            ModuleUninitializer.@lock = new object();
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        internal static ModuleUninitializer _ModuleUninitializer;

        private static object @lock;
    }
}
