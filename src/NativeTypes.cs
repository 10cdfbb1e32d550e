/*
 * The native types that Module1 reaches through pointers, declared as the opaque structs that the
 * native side defines, with the x86 sizes the code implies; namespace b, the C++ runtime's
 * start-up types; and the ModuleInitializer attribute, which net48 lacks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// The native item view: the instance handle at 8, the name's std::wstring at 12, the icon at 56,
/// the weight at 60, and the GCHandle slots of the view factory at 64 and of the view host at 68.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 72)]
internal struct CmxWpfItemView
{
}

internal struct ImxItemViewSite
{
}

internal enum mxViewType
{
    mxViewTypeWpf
}

internal struct HWND__
{
}

internal struct HICON__
{
}

internal struct HINSTANCE__
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

internal struct _EXCEPTION_POINTERS
{
}

internal struct _s__ThrowInfo
{
}

internal struct _NICOM_INTMAP_ENTRY
{
}

/// <summary>
/// The AfxIsModuleDll flag at 0 and the instance handle at 4.
/// </summary>
internal unsafe struct PostDllMain
{
    internal int isModuleDll;
    internal HINSTANCE__* instance;
}

internal struct PostRawDllMain
{
}

internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized
}

internal struct e
{
}

/// <summary>
/// The GCHandle slot of a ViewHost.
/// </summary>
internal unsafe struct bj
{
    internal void* handle;
}

/// <summary>
/// The GCHandle slot of an IViewFactory.
/// </summary>
internal unsafe struct bk
{
    internal void* handle;
}

/// <summary>
/// The GCHandle slot of a string.
/// </summary>
internal unsafe struct bm
{
    internal void* handle;
}

namespace std
{
    /// <summary>
    /// A 32-bit std::wstring: a 16-byte buffer that holds up to 7 characters in place or a pointer
    /// to them, the size at 16 and the capacity at 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct f
    {
    }

    internal struct g
    {
    }

    internal struct h
    {
        internal struct _Bxty
        {
        }
    }
}

namespace b
{
    internal enum Progress
    {
        NotStarted,
        Started,
        Finished
    }

    /// <summary>
    /// Holds the GCHandle slot of the message that a failed load reports.
    /// </summary>
    internal struct LanguageSupport
    {
        internal bm errorMessage;
    }

    internal class ThisModule
    {
    }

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
    /// A load failure during whose clean-up a second exception was raised.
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
    /// Keeps the module's unload handlers and runs each once, last added first, when the domain
    /// unloads or the process exits, whichever comes first.
    /// </summary>
    internal class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += SingletonDomainUnload;
            AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Push(handler);
            }
        }

        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            lock (handlers)
            {
                while (handlers.Count > 0)
                {
                    handlers.Pop()(source, arguments);
                }
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks Module1's start-up as the module initializer; net48 does not declare the attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
