using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal enum __enative_startup_state
{
    __uninitialized
}

namespace CrtImplementationDetails
{
    internal class Progress
    {
        internal enum State
        {
            NotStarted
        }
    }
}

/// <summary>
/// Marks this module: typeof(ThisModule).Module is the module Module1 lives in.
/// </summary>
internal class ThisModule
{
}

/// <summary>
/// The module failed to load; the message names the stage that failed.
/// </summary>
internal class ModuleLoadException : Exception
{
    internal ModuleLoadException(string message) : base(message)
    {
    }

    internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Cleaning up after a failed load failed too: the inner exception is the load failure, the nested
/// one the failure of the cleanup.
/// </summary>
internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
    internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
    {
        NestedException = nestedException;
    }

    internal Exception NestedException { get; }
}

/// <summary>
/// Keeps the module's unload handlers and calls each once, newest first, when the domain unloads
/// or the process exits.
/// </summary>
internal class ModuleUninitializer
{
    internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

    private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

    private ModuleUninitializer()
    {
        AppDomain.CurrentDomain.DomainUnload += Uninitialize;
        AppDomain.CurrentDomain.ProcessExit += Uninitialize;
    }

    internal void AddHandler(EventHandler handler)
    {
        lock (handlers)
        {
            handlers.Push(handler);
        }
    }

    private void Uninitialize(object source, EventArgs arguments)
    {
        while (true)
        {
            EventHandler handler;
            lock (handlers)
            {
                if (handlers.Count == 0)
                {
                    return;
                }

                handler = handlers.Pop();
            }

            handler(source, arguments);
        }
    }
}

internal unsafe partial class Module1
{
    // -1: no native loader reason is recorded for this module, so ShouldSkipNativeStartup holds.
    [FixedAddressValueType]
    internal static int __native_dllmain_reason = -1;

    [FixedAddressValueType]
    internal static int __native_vcclrit_reason = -1;

    [FixedAddressValueType]
    internal static __enative_startup_state __native_startup_state;

    // IsDefaultDomainInitialized: the default domain's setup, the process-wide exit list with it, is
    // done. IsNativeRuntimeStarted: the native C runtime was started, which this module never does.
    [FixedAddressValueType]
    internal static bool IsDefaultDomainInitialized;

    [FixedAddressValueType]
    internal static bool IsNativeStartupDone;

    [FixedAddressValueType]
    internal static bool NativeInitialized;

    [FixedAddressValueType]
    internal static bool IsNativeRuntimeStarted;

    [FixedAddressValueType]
    internal static int LoadCount;

    // Size, begin and end of the process-wide exit list, as _initatexit_m sets them.
    [FixedAddressValueType]
    internal static uint __exit_list_size;

    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_m;

    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_m;

    [SecurityCritical]
    internal unsafe static int _atexit_m(delegate*<void> func)
    {
        fixed (uint* size = &__exit_list_size)
        fixed (delegate*<void>** end = &__onexitend_m)
        fixed (delegate*<void>** begin = &__onexitbegin_m)
        {
            return _atexit_helper(func, size, end, begin);
        }
    }

    [SecurityCritical]
    internal unsafe static void AllocManagedValueHandle(object value)
    {
        ManagedValueHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    [SecuritySafeCritical]
    internal unsafe static object GetManagedValueTarget()
    {
        if (ManagedValueHandle == null)
        {
            return null;
        }

        return GCHandle.FromIntPtr(new IntPtr(ManagedValueHandle)).Target;
    }

    [SecurityCritical]
    internal unsafe static void FreeManagedValueHandle()
    {
        if (ManagedValueHandle != null)
        {
            GCHandle.FromIntPtr(new IntPtr(ManagedValueHandle)).Free();
            ManagedValueHandle = null;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool HasProcessExitList()
    {
        return __onexitbegin_m != null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeStartup()
    {
        return !ShouldSkipNativeStartup();
    }

    /// <summary>
    /// The default domain's setup: both exit lists, then the process counts as attached.
    /// </summary>
    [SecurityCritical]
    internal static void InitializeDefaultDomain()
    {
        _initatexit_m();
        _initatexit_app_domain();
        IsDefaultDomainInitialized = true;
        Interlocked.Increment(ref ProcessAttachCount);
    }

    /// <summary>
    /// The load sequence InitializeNativeModule runs. Each Handle* step records its stage's message
    /// first, so a failure reports the stage it happened in.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void RunLoadSequence(LanguageSupport* t)
    {
        ResetProcessAttachCount();
        ResetUnloadGuard();
        ClearShuttingDown();
        ResetRegistrationProgress();
        ResetUnloadProgress();
        ResetExitProgress();
        ResetStartupProgress();
        HandleAppDomainInitFailure(t);
        RegisterAtExitCallback();
        HandleUnloadRegistrationFailure(t);
    }

    internal static void MarkShuttingDown()
    {
        IsShuttingDown = true;
    }

    [SecurityCritical]
    internal unsafe static void _app_exit_callback()
    {
        fixed (delegate*<void>** begin = &__onexitbegin_app_domain)
        fixed (delegate*<void>** end = &__onexitend_app_domain)
        {
            RunExitList(begin, end);
        }
    }

    [SecurityCritical]
    internal unsafe static void _exit_callback()
    {
        fixed (delegate*<void>** begin = &__onexitbegin_m)
        fixed (delegate*<void>** end = &__onexitend_m)
        {
            RunExitList(begin, end);
        }
    }

    /// <summary>
    /// Calls the entries of an encoded exit list from the newest back to the first, 4 bytes apart
    /// as _atexit_helper writes them, then frees the block, nulls both pointers and closes the
    /// value-lock scope that its _initatexit_* opened. A list that was never set up is left alone.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void RunExitList(delegate*<void>** __ponexitbegin_e, delegate*<void>** __ponexitend_e)
    {
        if (*__ponexitbegin_e == null)
        {
            return;
        }

        delegate*<void>* begin = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
        delegate*<void>* end = (delegate*<void>*)DecodePointer(*__ponexitend_e);
        for (nint entry = (nint)end - 4; entry >= (nint)begin; entry -= 4)
        {
            (*(delegate*<void>*)entry)();
        }

        Marshal.FreeHGlobal(new IntPtr(begin));
        *__ponexitbegin_e = null;
        *__ponexitend_e = null;
        EndValueLockScope();
    }

    /// <summary>
    /// Runs when the last load is gone: the default domain's exit.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void ExitDefaultDomain()
    {
        OnAppDomainExit(null);
    }
}
