/*
 * Supplies runtime support for native-interop code. It includes a list that records each assembly
 * once and an error enum with an exception that carries a code. There are holders that own
 * unmanaged memory and free it on Dispose, exception types for module-load failures, and a
 * process-wide stack of shutdown callbacks. NativeStringHolder copies a managed string into
 * unmanaged memory and writes the pointer back through the caller's char**, so that pointer is
 * valid only until Dispose frees it. ShutdownHandlerStack builds its single instance in the static
 * constructor, which also hooks domain unload and process exit. Register pushes handlers under the
 * same lock that the shutdown walk takes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

internal partial class AssemblyTracker
{
    /// <summary>
    /// Records an assembly at most once. The Contains check is a linear scan of the list, and
    /// TrackLocation runs before Add, so if TrackLocation throws the assembly stays unrecorded and
    /// a later call tries again.
    /// </summary>
    private static void TrackAssemblyCore( Assembly assembly )
    {
        if( !m_assemblies.Contains(assembly) )
        {
            TrackLocation(assembly.Location);
            m_assemblies.Add(assembly);
        }
    }

    /// <summary>
    /// Public entry point that adds nothing to TrackAssemblyCore, so a repeated assembly is ignored
    /// in the same way.
    /// </summary>
    public static void TrackAssembly( Assembly assembly )
    {
        TrackAssemblyCore(assembly);
    }

    // fields
    static readonly List<Assembly> m_assemblies = new List<Assembly>();
}

// Error codes of NativeLoadException; the slot calls hand them on as their (negative) return.
internal enum StatusCode
{
    /// <summary>
    /// Values count up by one from -100, so Denied is -99 and Throttled, the last member, is -90.
    /// Inserting a member in the middle shifts every value after it.
    /// </summary>
    Unknown = -100,
    Denied,
    Invalid,
    Missing,
    Mismatch,
    Retry,
    Busy,
    Misaligned,
    Duplicate,
    Halted,
    Throttled
}

/// <summary>
/// Exception that carries a StatusCode alongside the message. Code can be set through either
/// constructor and also changed afterwards.
/// </summary>
internal class NativeLoadException : Exception
{
    private StatusCode m_code;
    // constructors
    public NativeLoadException(StatusCode code, string message, Exception inner)
        : base(message, inner)
    {
        Code = code;
    }
    public NativeLoadException(StatusCode code, string message)
        : base(message)
    {
        Code = code;
    }

    // properties declaration
    public StatusCode Code
    {
        get { return m_code; }
        set { m_code = value; }
    }

}

internal class NativeResourceBase
{
    public NativeResourceBase()
    {
    }
    /// <summary>
    /// Static, so one flag is shared by every holder type that derives from this class; it starts
    /// out true.
    /// </summary>
    public static bool Enabled = true;
}

/// <summary>
/// Owns an ordered list of objects and disposes the ones that implement IDisposable; entries that
/// do not are skipped without error.
/// </summary>
internal class DisposableCollection : IDisposable
{
    internal readonly LinkedList<Object> Disposables = new LinkedList<object>();

    public DisposableCollection()
    {
    }

    // method: freeMangedAllocStrings
    void ___freeMangedAllocStrings()
    {
        // Walks the list front to back, so items are disposed in the order they were added; the
        // list keeps its entries afterwards.
        foreach (object o in this.Disposables)
        {
            IDisposable vlist = o as IDisposable;
            if (vlist != null)
            {
                vlist.Dispose();
            }
        }
    }

    //method: virtual Dispose
    protected virtual void DisposeCore(bool disposing)
    {
        // Only the explicit Dispose path touches the contained objects. With disposing false they
        // may already have been finalized, so nothing is done.
        if (disposing)
        {
            ___freeMangedAllocStrings();
        }
    }	//-----

    //method: Dispose
    public void Dispose()
    {
        DisposeCore(true);
        // Called after the release work so the collector does not also queue this object for
        // finalization once it has been released explicitly.
        GC.SuppressFinalize(this);
    }	//-----
}

internal class NativeBufferHolder : NativeResourceBase, IDisposable
{

    // destructor
    private unsafe void ___freeUnManagedResources()
    {
        Module1.FreeNative((void*)m_buffer);
    }

    // method: unsafe dispose unmanaged resource
    private unsafe void ___freeUnManagedResources_unsafe()
    {
        Module1.FreeNative((void*)m_buffer);
    }

    //method: virtual Dispose
    [HandleProcessCorruptedStateExceptions]
    protected unsafe virtual void DisposeCore(bool disposing)
    {
        // Both branches pass the same buffer to Module1.FreeNative, so the native memory is
        // released whichever way disposal is reached.
        if (disposing)
        {
            ___freeUnManagedResources();
        }
        else
        {
            ___freeUnManagedResources_unsafe();
        }
    }	//-----

    //method: Dispose
    public void Dispose()
    {
        DisposeCore(true);
        GC.SuppressFinalize(this);
    }	//-----

    // fileds variables
    private unsafe sbyte* m_buffer;
}

internal class NativeStringHolder : NativeResourceBase, IDisposable
{
    // constructors
    public unsafe NativeStringHolder(char** target, String value)
    {
        // StringToHGlobalUni allocates a null-terminated UTF-16 copy in unmanaged memory. For a
        // null value it returns IntPtr.Zero, so *target becomes a null pointer and there is
        // nothing to free later.
        IntPtr ptr = Marshal.StringToHGlobalUni(value);
        m_buffer = ptr;

        *target = (char*)m_buffer.ToPointer();
    }
    // destructors
    private void ___freeUnManagedResources()
    {
        ___freeMangedAllocStrings();
    }

    // method: freeMangedAllocStrings
    void ___freeMangedAllocStrings()
    {
        // The zero check, together with resetting the field after FreeHGlobal, makes a second
        // Dispose do nothing instead of freeing the same block twice.
        if (m_buffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(m_buffer);
            m_buffer = IntPtr.Zero;
        }
    }

    //method: virtual Dispose
    [HandleProcessCorruptedStateExceptions]
    protected virtual void DisposeCore(bool disposing)
    {
        // Both branches free the HGlobal block, because unmanaged memory has to be returned
        // whether or not managed objects are still reachable.
        if (disposing)
        {
            ___freeUnManagedResources();
        }
        else
        {
            ___freeUnManagedResources();
        }
    }	//-----

    //method: Dispose
    public void Dispose()
    {
        DisposeCore(true);
        GC.SuppressFinalize(this);
    }	//-----


    // fields
    IntPtr m_buffer;
}

namespace ol
{
    /// <summary>
    /// Indicates that the Module failed to load.
    /// </summary>
    [Serializable]
    class ModuleLoadException : Exception
    {
        /// <summary>
        /// Public constant text that describes a failure raised while an earlier load failure was
        /// being handled.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        /// <summary>
        /// Deserialization constructor for this [Serializable] exception; it restores the message
        /// and inner exception through the base class.
        /// </summary>
        protected ModuleLoadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) 
            : base(info, context) 
        {}

        public ModuleLoadException(string s, Exception ex) 
            : base(s, ex) 
        {}

        public ModuleLoadException(string message) 
            : base(message) 
        {}
    }

/// <summary>
    /// Indicates that the Module initialization handler failed to complete successfully and has an inner exception within it.
    /// </summary>
    [Serializable]
    class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholders are {0} for the exception type, {1} for the message, {2} for the primary
        /// (inner) exception text and {3} for the nested exception text.
        /// </summary>
        const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        /// <summary>
        /// Do not use. The exception encountered while trying to handler a failure for any module or module thunk.
        /// </summary>
        public Exception NestedException { get; set; }

        protected ModuleLoadExceptionHandlerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            // Reads back the value that GetObjectData stores under the same key. The two key
            // strings must stay identical, because SerializationInfo.GetValue throws when the name
            // is missing.
            NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string s, Exception ex, Exception nestedException) 
            : base(s, ex)
        {
            NestedException = nestedException;
        }

        /// <summary>
        /// Builds a report with each exception in its own delimited block. A missing inner or
        /// nested exception, or a null message, becomes an empty string, so the format never
        /// receives null.
        /// </summary>
        public override string ToString()
        {
            string innerExceptionString = null;
            string nestedExceptionString  = null;

            if (InnerException != null)
                innerExceptionString = InnerException.ToString();
            else
                innerExceptionString = String.Empty;

            if (NestedException != null)
                nestedExceptionString = NestedException.ToString();
            else
                nestedExceptionString = String.Empty;

            return String.Format(formatString, GetType(), (Message != null) ? Message : String.Empty, innerExceptionString, nestedExceptionString);
        }

        [System.Security.SecurityCritical]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored with the declared type Exception so the deserialization constructor can read
            // it back as that type.
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }
    }
}

/// <summary>
/// Stack of EventHandler delegates that run at shutdown; all access goes through the single
/// Instance and the static lock object.
/// </summary>
internal class ShutdownHandlerStack : Stack
{
    // Field
    private static object s_SyncRoot;
    internal static ShutdownHandlerStack Instance;

    // Method
    [System.Security.SecuritySafeCritical]
    internal void Register( System.EventHandler handler)
    {
        // Monitor.Enter sets lockTaken only once the lock is held. The finally block therefore
        // releases it only when it was really acquired, even if Enter itself is interrupted.
        bool lockTaken = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            Monitor.Enter(s_SyncRoot, ref lockTaken);
            // Prepares the handler ahead of time so it can be invoked from the constrained
            // shutdown walk without preparation at that moment.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
            this.Push(handler);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(s_SyncRoot);
            }
        }
    }


    [System.Security.SecurityCritical]
    static ShutdownHandlerStack()
    {
        // Runs once, before Instance is first used. It creates the lock object shared by Register
        // and the shutdown walk, then the only instance.
        s_SyncRoot = new object();
        Instance = new ShutdownHandlerStack();
    }

    [System.Security.SecuritySafeCritical]
    private ShutdownHandlerStack()
    {
        // One delegate is attached to both DomainUnload and ProcessExit, so the registered
        // handlers run each time either event is raised.
        System.EventHandler onShutdown = new System.EventHandler(this.s_RaiseEvent);
        AppDomain.CurrentDomain.DomainUnload += onShutdown;
        AppDomain.CurrentDomain.ProcessExit += onShutdown;
    }

    [System.Runtime.ConstrainedExecution.PrePrepareMethod()]
    [System.Security.SecurityCritical]
    private void s_RaiseEvent(object s_sender, EventArgs s_arg)
    {
        bool lockTaken = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            Monitor.Enter(s_SyncRoot, ref lockTaken);
            // Enumerating a Stack yields the most recently pushed item first, so handlers run in
            // reverse order of registration. Handlers are not popped, so a later event runs them
            // again. A handler that throws ends the walk, but the finally block still releases the
            // lock.
            foreach (EventHandler handler in this)
            {
                handler(s_sender, s_arg);
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(s_SyncRoot);
            }
        }
    }
}

/// <summary>
/// Opaque 8-byte value type laid out sequentially around a single Int64 and marked as a native C++
/// class for interop.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[System.Runtime.CompilerServices.NativeCppClass]
internal unsafe struct NativeHandleValue
{
    private Int64 m_value;
}
