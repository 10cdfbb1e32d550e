/*
 * Bridges a native host to managed WPF code in three parts, all sharing one static class.
 * NiMaxShowWpfDialog looks up a dialog factory by identifier among the composed plug-in exports,
 * shows the created window modally over a native owner window, and maps the outcome to a status
 * code, passing exception text back as a BSTR. The item-view entry points read fields at fixed
 * byte offsets inside the native view object, and reach a managed ViewHost and IViewFactory
 * through GCHandle slots stored in that object; InitViewHost and InitViewFactory must run before
 * the matching Set or Get helpers. The rest is module load and unload plumbing: progress flags, a
 * reference-counted lock, and encoded exit-callback lists grown by _atexit_helper.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using NationalInstruments.Internal.MAX.Hosting;
using NationalInstruments.Internal.MAX.Interop;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one address for the life of the domain,
    /// so native code holding a pointer to them stays valid.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress initializedVtables;

    /// <summary>
    /// Set to 1 by the first DomainUnload to run; Interlocked.Exchange on it makes that teardown
    /// happen at most once.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;

    [FixedAddressValueType]
    internal static b.Progress initializedNative;

    /// <summary>
    /// DomainUnload tears down only while this is nonzero; ResetInitialized puts it back to zero.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;

    [FixedAddressValueType]
    internal static b.Progress initializedPerProcess;

    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    [FixedAddressValueType]
    internal static b.Progress initializedPerAppDomain;

    /// <summary>
    /// End of the per-domain exit callback list, kept in EncodePointer form and decoded by
    /// _atexit_helper before use.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** __onexitend_app_domain;

    /// <summary>
    /// Raw value of the lock's GCHandle; GetLock rebuilds the handle from it and returns null while
    /// it is unset.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// Number of InitializeLock calls not yet matched by ReleaseLock; FreeLock runs when it drops
    /// back to zero.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;

    /// <summary>
    /// Capacity of the per-domain exit list counted in four-byte slots, not in bytes; it starts at
    /// 32 for a 128-byte block.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static unsafe void** __onexitbegin_app_domain;

    /// <summary>
    /// Beginning and end of the process-wide exit callback list, both kept in EncodePointer form
    /// like the per-domain pair, and its capacity in four-byte slots.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** __onexitbegin_m;

    [FixedAddressValueType]
    internal static unsafe void** __onexitend_m;

    [FixedAddressValueType]
    internal static uint __exit_list_size;

    /// <summary>
    /// Number of domains in which this module has initialized; DomainUnload runs the default-domain
    /// teardown when it drops back to zero.
    /// </summary>
    internal static int initializedDomainCount;

    /// <summary>
    /// Set once per-process start-up has run.
    /// </summary>
    internal static bool perProcessInitialized;

    /// <summary>
    /// Set when native start-up ran, so that UninitializeDefaultDomain owes the native shutdown.
    /// </summary>
    internal static bool nativeShutdownPending;

    /// <summary>
    /// Set once native start-up has run in the process.
    /// </summary>
    internal static bool nativeStartupDone;

    /// <summary>
    /// Set once native start-up has finished; IsNativeInitialized reports it.
    /// </summary>
    internal static bool isNativeInitialized;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    /// <summary>
    /// The reason of the DllMain call in progress; outside DllMain it holds "no reason", uint.MaxValue.
    /// </summary>
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    /// <summary>
    /// The module's static PostDllMain object, made by native start-up.
    /// </summary>
    [FixedAddressValueType]
    internal static PostDllMain postDllMain;

    /// <summary>
    /// DecodePointer and EncodePointer are the Windows pointer-encoding pair; the exit list begin
    /// and end pointers are only ever stored encoded and must be decoded with the matching call
    /// before use.
    /// </summary>
    [DllImport(@"KERNEL32.dll", EntryPoint=@"DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public unsafe static extern void* DecodePointer(void* _Ptr);

    [DllImport(@"KERNEL32.dll", EntryPoint=@"EncodePointer")]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public unsafe static extern void* EncodePointer(void* _Ptr);

    [DllImport(@"ucrtbase.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NIInterlockedInc(int* p0);

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NIInterlockedDec(int* p0);

    [DllImport(@"ucrtbase.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void free(void* p0);

    [DllImport(@"vcruntime140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport(@"vcruntime140.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int NIComInternalQueryInterface(void* p0, _NICOM_INTMAP_ENTRY* p1, _GUID* p2, void** p3);

    [DllImport(@"vcruntime140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport(@"vcruntime140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport(@"vcruntime140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0, uint p1);

    [DllImport(@"ucrtbase.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* block);

    [DllImport(@"msvcp140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ThrowLengthError(sbyte* p0);

    [DllImport(@"msvcp140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ThrowOutOfRange(sbyte* p0);

    [DllImport(@"msvcp140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ThrowBadArrayNewLength();

    /// <summary>
    /// Used by Allocate, which treats a null return as failure and stops there rather than handing
    /// null back.
    /// </summary>
    [DllImport(@"ucrtbase.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(uint size);

    [DllImport(@"vcruntime140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport(@"vcruntime140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ReleaseBlock(void* p0, uint p1);

    [DllImport(@"OLEAUT32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe ushort* SysAllocString(ushort* text);

    [DllImport(@"mfc140u.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int AfxIsModuleDll();

    [DllImport(@"mfc140u.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int InternalDllMain(HINSTANCE__* instance, uint reason, void* reserved);

    [DllImport(@"mfc140u.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe HINSTANCE__* AfxGetInstanceHandleHelper();

    [DllImport(@"mfc140u.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int RawDllMain(HINSTANCE__* instance, uint reason, void* reserved);

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    [DllImport(@"ucrtbase.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport(@"KERNEL32.dll", CallingConvention=CallingConvention.StdCall, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [DllImport(@"ucrtbase.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport(@"vcruntime140.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool _Init_thread_wait(uint p0);

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_notify();

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_unlock();

    [MethodImpl(MethodImplOptions.PreserveSig|MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_lock();

    [DllImport(@"ucrtbase.dll", CallingConvention=CallingConvention.Cdecl, SetLastError=true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Managed-side initialization hook that does no work and always reports 0.
    /// </summary>
    internal static int _AfxInitManaged()
    {
        return 0;
    }

    /// <summary>
    /// Returns null for a zero count; otherwise checks that count times size fits in 32 bits before
    /// multiplying, so a count of 0x20000000 with size 8 is rejected instead of wrapping to 0.
    /// </summary>
    internal unsafe static void* Allocate(uint _Count, uint _Sz, [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation)
    {
        if (_Count == 0)
        {
            return null;
        }
        if (uint.MaxValue / _Sz < _Count)
        {
            ThrowBadArrayNewLength();
        }

        void* result;
        uint byteCount = _Count * _Sz;
        // Only aligned requests of 4096 bytes or more get the padded path; Deallocate applies the
        // same 4096 threshold, so both calls must receive the same count and size.
        if (_Try_aligned_allocation && 4096u <= byteCount)
        {
            // 35 extra bytes give room for 31 bytes of alignment slack plus a four-byte slot for
            // the original block pointer.
            uint paddedCount = byteCount + 35u;
            // Adding the padding can wrap around near uint.MaxValue, in which case the sum comes
            // out smaller than the input.
            if (paddedCount <= byteCount)
            {
                ThrowBadArrayNewLength();
            }
            void* block = @new(paddedCount);
            if (block == null)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // Rounds up to a 32-byte boundary and stores the raw block pointer just below the
            // result; for block 0x1000, 0x1023 rounds down to 0x1020 (offset 32), and for block
            // 0x101C, 0x103F rounds to 0x1020 (offset 4).
            result = (void*)(((nuint)block + 35u) & ~(nuint)31u);
            *((void**)result - 1) = block;
        }
        else
        {
            result = @new(byteCount);
            if (result == null)
            {
                _invalid_parameter_noinfo_noreturn();
            }
        }
        return result;
    }

    /// <summary>
    /// Reverses Allocate: for blocks of 4096 bytes or more it reads the raw pointer saved just
    /// below _Ptr and frees that instead of _Ptr.
    /// </summary>
    internal unsafe static void Deallocate(void* _Ptr, uint _Count, uint _Sz)
    {
        if (_Count > uint.MaxValue / _Sz)
        {
            _invalid_parameter_noinfo_noreturn();
        }
        if (4096u <= _Count * _Sz)
        {
            // A large block must be 32-byte aligned, because Allocate always returns an aligned
            // address on that path.
            if (((nuint)_Ptr & 31u) != 0)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            void* block = *((void**)_Ptr - 1);
            if ((nuint)block >= (nuint)_Ptr)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // Allocate always leaves between 4 and 35 bytes between the raw block and the aligned
            // pointer; any other distance means the saved pointer is not one Allocate wrote.
            nuint offset = (nuint)_Ptr - (nuint)block;
            if (4u > offset)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            if (offset > 35u)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            _Ptr = block;
        }
        delete(_Ptr);
    }

    /// <summary>
    /// Returns a negative status code for a null id or parent window, for a nonzero argument count
    /// with no argument array, or for a null exceptionDetails; no dialog is looked up in those
    /// cases.
    /// </summary>
    internal unsafe static int NiMaxShowWpfDialog(ushort* dialogID, HWND__* parentHWnd, uint numArgs, ushort** arguments, ushort** exceptionDetails)
    {
        Window xamlDialog = null;
        IDialogWithNumericResult numericDialog = null;

        if (dialogID == null || parentHWnd == null)
        {
            return -2147467261;
        }
        if (numArgs > 0 && arguments == null)
        {
            return -2147467261;
        }
        if (exceptionDetails == null)
        {
            return -2147467261;
        }

        *exceptionDetails = null;

        // dialogID is read as a null-terminated UTF-16 string.
        var id = new string((char*)dialogID);

        // find a dialog who matches the specified id
        IDialogFactory dialogFactory = null;
        // Takes the first export whose metadata DialogID equals the id exactly, using ordinal and
        // case-sensitive comparison; later exports with the same id are never used.
        var exports = CompositionHost.Instance.GetExports<IDialogFactory, IDialogFactoryInfo>();
        foreach (var exportFactory in exports)
        {
            if (exportFactory.Metadata.DialogID == id)
            {
                dialogFactory = exportFactory.Value;
                break;
            }
        }

        if (dialogFactory == null)
        {
            // An unknown id returns the same code that a factory ArgumentException produces below,
            // so the caller cannot tell the two cases apart.
            return -2147024809;
        }

        try
        {
            // copy all the arguments to strings and
            // add it to a strings array to pass them to the factory
            var args = new string[numArgs];
            // Each pointer in arguments must reference a null-terminated UTF-16 string; there must
            // be exactly numArgs of them.
            for (uint i = 0; i < numArgs; i++)
            {
                args[i] = new string((char*)arguments[i]);
            }
            // create the dialog
            try
            {
                xamlDialog = dialogFactory.CreateWpfDialog(args);
            }
            // factories are supposed to throw an ArgumentException when the
            // caller passed incorrect arguments.
            catch (ArgumentException)
            {
                // Only ArgumentException from CreateWpfDialog maps to this code; an
                // ArgumentException raised anywhere else in this try falls through to the general
                // handler.
                return -2147024809;
            }

            // now show the dialog as a child window
            var interopHelper = new WindowInteropHelper(xamlDialog);
            var parentHandle = (IntPtr)parentHWnd;
            interopHelper.Owner = parentHandle;
            xamlDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var dialogResult = xamlDialog.ShowDialog();

            // now map the return value to an hresult
            numericDialog = xamlDialog as IDialogWithNumericResult;
            // A dialog implementing IDialogWithNumericResult supplies its own HResult; otherwise a
            // true DialogResult maps to 0, and false or closing without a result maps to 1.
            var hResult = numericDialog?.HResult ?? (dialogResult.HasValue && dialogResult.Value ? 0 : 1);

            return hResult;
        }
        catch (Exception ex)
        {
            // decorate the exception here
            var exceptionType = ex.GetType();
            Marshal.FreeBSTR(Marshal.StringToBSTR(exceptionType.Name));
            var exceptionMessage = ex.ToString();
            // The full ToString text, including the stack trace, goes to the caller as a BSTR,
            // which the caller then owns.
            var exceptionBstr = Marshal.StringToBSTR(exceptionMessage);
            *exceptionDetails = (ushort*)exceptionBstr.ToPointer();

            // The exception still propagates after the details are written, so the caller sees
            // both the text and the failure.
            throw; // re-throw to propagate the exception
        }
    }

    internal unsafe static int QueryViewData(e* view, uint count, ushort** names, uint* ids)
    {
        return 0;
    }

    /// <summary>
    /// Builds a Guid from the 16 raw bytes of a native GUID: a 4-byte field at offset 0, 2-byte
    /// fields at offsets 4 and 6, then 8 single bytes; multi-byte fields are read in machine byte
    /// order.
    /// </summary>
    internal unsafe static Guid MarshalGuid(_GUID* guid)
    {
        byte* bytes = (byte*)guid;
        return new Guid(*(uint*)bytes, *(ushort*)(bytes + 4), *(ushort*)(bytes + 6), bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
    }

    internal unsafe static int SetSite(CmxWpfItemView* view, ImxItemViewSite* site)
    {
        return 0;
    }

    /// <summary>
    /// The name's storage starts at byte 12 of the view; the value at offset 20 of that storage
    /// picks its layout.
    /// </summary>
    internal unsafe static int GetName(CmxWpfItemView* view, ushort** name)
    {
        std.f* nameString = (std.f*)((byte*)view + 12);
        ushort* buffer;
        // When that value is 8 or more, the first field holds a pointer to the characters; below 8
        // (for example 7), the characters sit in place starting at the first field.
        if (8u <= *(uint*)((byte*)nameString + 20))
        {
            buffer = *(ushort**)nameString;
        }
        else
        {
            buffer = (ushort*)nameString;
        }
        *name = SysAllocString(buffer);
        return 0;
    }

    internal unsafe static int GetViewType(CmxWpfItemView* view, mxViewType* viewType)
    {
        *viewType = mxViewType.mxViewTypeWpf;
        return 0;
    }

    internal unsafe static int GetIcon(CmxWpfItemView* view, HICON__** icon)
    {
        *icon = *(HICON__**)((byte*)view + 56);
        return 0;
    }

    /// <summary>
    /// Returns a negative code for a null pmxWin. If ViewHost.Initialize reports false, a different
    /// negative code is returned; any exception returns a third code.
    /// </summary>
    internal unsafe static int Create(CmxWpfItemView* view, HWND__* hParent, HWND__** pmxWin)
    {
        if (pmxWin == null)
        {
            return -2147467261;
        }
        *pmxWin = null;

        int hResult = -2147467259;
        try
        {
            // Copies the thread's formatting culture into its UI culture before the WPF view is
            // built, so the view's resources load for the same culture the thread formats with.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentUICulture = culture;
            IntPtr parentHandle = new IntPtr(hParent);
            bj* viewHost = (bj*)((byte*)view + 68);
            // The slot at offset 68 must already hold a handle from InitViewHost; this replaces
            // its target with a new ViewHost parented to hParent, which stays stored even if
            // Initialize then fails.
            SetViewHost(viewHost, new ViewHost(parentHandle));
            IntPtr instanceHandle = new IntPtr(*(void**)((byte*)view + 8));
            // The view factory is read from the GCHandle slot at offset 64, and the instance
            // handle from offset 8.
            if (GetViewHost(viewHost).Initialize(GetViewFactory((bk*)((byte*)view + 64)), instanceHandle))
            {
                IntPtr windowHandle = GetViewHost(viewHost).Handle;
                *pmxWin = (HWND__*)windowHandle.ToPointer();
                hResult = 0;
            }
        }
        catch
        {
            hResult = -2147418113;
        }
        return hResult;
    }

    /// <summary>
    /// Returns 1 instead of a failure code when no host is attached, so destroying twice is
    /// harmless.
    /// </summary>
    internal unsafe static int Destroy(CmxWpfItemView* view)
    {
        bj* viewHost = (bj*)((byte*)view + 68);
        if (ToViewHost(viewHost) == null)
        {
            return 1;
        }
        // Notification runs before Dispose so the host can still react while it is fully alive.
        GetViewHost(viewHost).NotifyDestroyed();
        IDisposable disposable = ToViewHost(viewHost);
        if (disposable != null)
        {
            disposable.Dispose();
        }
        // Only the handle's target is cleared; the handle stays allocated so a later Create can
        // reuse the slot, and only FreeViewHost releases it.
        SetViewHost(viewHost, null);
        return 0;
    }

    internal unsafe static int GetSize(CmxWpfItemView* view, int* cx, int* cy)
    {
        return -2147467263;
    }

    /// <summary>
    /// The notification methods that follow all share one guard: when the slot at offset 68 holds
    /// no host, they return a negative code and forward nothing.
    /// </summary>
    internal unsafe static int Activate(CmxWpfItemView* view)
    {
        bj* viewHost = (bj*)((byte*)view + 68);
        if (ToViewHost(viewHost) == null)
        {
            return -2147467259;
        }
        GetViewHost(viewHost).NotifyActivated();
        return 0;
    }

    internal unsafe static int Deactivating(CmxWpfItemView* view)
    {
        bj* viewHost = (bj*)((byte*)view + 68);
        if (ToViewHost(viewHost) == null)
        {
            return -2147467259;
        }
        // NotifyDeactivating returning true maps to 0 and false maps to 1, letting the host report
        // that deactivation should not go ahead.
        return GetViewHost(viewHost).NotifyDeactivating() ? 0 : 1;
    }

    internal unsafe static int Deactivated(CmxWpfItemView* view)
    {
        bj* viewHost = (bj*)((byte*)view + 68);
        if (ToViewHost(viewHost) == null)
        {
            return -2147467259;
        }
        GetViewHost(viewHost).NotifyDeactivated();
        return 0;
    }

    internal unsafe static int ViewDocked(CmxWpfItemView* view)
    {
        bj* viewHost = (bj*)((byte*)view + 68);
        if (ToViewHost(viewHost) == null)
        {
            return -2147467259;
        }
        GetViewHost(viewHost).NotifyViewDocked();
        return 0;
    }

    internal unsafe static int ViewUndocked(CmxWpfItemView* view)
    {
        bj* viewHost = (bj*)((byte*)view + 68);
        if (ToViewHost(viewHost) == null)
        {
            return -2147467259;
        }
        GetViewHost(viewHost).NotifyViewUndocked();
        return 0;
    }

    /// <summary>
    /// Reads the weight stored at offset 60; returns a negative code if weight is null.
    /// </summary>
    internal unsafe static int GetWeight(CmxWpfItemView* view, int* weight)
    {
        if (weight == null)
        {
            return -2147467261;
        }
        *weight = *(int*)((byte*)view + 60);
        return 0;
    }

    internal unsafe static int FloatingViewClosing(CmxWpfItemView* view)
    {
        bj* viewHost = (bj*)((byte*)view + 68);
        if (ToViewHost(viewHost) == null)
        {
            return -2147467259;
        }
        // The mapping is the reverse of Deactivating: true from the host becomes 1 and false
        // becomes 0.
        return GetViewHost(viewHost).NotifyFloatingViewClosing() ? 1 : 0;
    }

    /// <summary>
    /// The slot holds the raw IntPtr of a GCHandle; the cast rebuilds the handle and returns its
    /// current target, which is null after Destroy.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static ViewHost GetViewHost(bj* handleHolder)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        return (ViewHost)gcHandle.Target;
    }

    /// <summary>
    /// Behaves exactly like GetViewHost; callers use it for null checks and for the IDisposable
    /// conversion.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static ViewHost ToViewHost(bj* handleHolder)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        return (ViewHost)gcHandle.Target;
    }

    /// <summary>
    /// Changes only the handle's target and keeps the same handle, so the native slot does not need
    /// rewriting; the slot must have been set up by InitViewHost.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static bj* SetViewHost(bj* handleHolder, ViewHost viewHost)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        gcHandle.Target = viewHost;
        return handleHolder;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot; after this, reading the slot rebuilds a handle from a
    /// zero pointer, which GCHandle rejects.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeViewHost(bj* handleHolder)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        gcHandle.Free();
        *(void**)handleHolder = null;
    }

    /// <summary>
    /// Allocates a normal-strength GCHandle with no target and stores its raw value in the native
    /// slot; this must come before any Get or Set on that slot.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static bj* InitViewHost(bj* handleHolder)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(void**)handleHolder = handle.ToPointer();
        return handleHolder;
    }

    /// <summary>
    /// The same handle-in-a-slot scheme as the view host helpers, applied to the IViewFactory slot.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static IViewFactory GetViewFactory(bk* handleHolder)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        return (IViewFactory)gcHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static bk* SetViewFactory(bk* handleHolder, IViewFactory viewFactory)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        gcHandle.Target = viewFactory;
        return handleHolder;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeViewFactory(bk* handleHolder)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        gcHandle.Free();
        *(void**)handleHolder = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static bk* InitViewFactory(bk* handleHolder)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(void**)handleHolder = handle.ToPointer();
        return handleHolder;
    }

    internal unsafe static void DestroyStringValue(std.g* value)
    {
    }

    internal unsafe static void DestroyBuffer(std.h._Bxty* buffer)
    {
    }

    /// <summary>
    /// Makes an item view for a view factory: the instance handle at 8, the name at 12 as the
    /// std::wstring that GetName reads, the icon at 56 and the weight at 60, then the factory slot
    /// at 64 holding the factory and an empty host slot at 68.
    /// </summary>
    internal unsafe static CmxWpfItemView* ConstructCmxWpfItemView(CmxWpfItemView* t, HINSTANCE__* instance, ushort* name, HICON__* icon, int weight, IViewFactory viewFactory)
    {
        *(HINSTANCE__**)((byte*)t + 8) = instance;

        // Up to 7 characters sit in place with a capacity of 7; a longer name gets a buffer of
        // its length plus the terminating zero, whose pointer is the first field.
        std.f* nameString = (std.f*)((byte*)t + 12);
        uint length = 0;
        while (name[length] != 0)
        {
            length++;
        }
        uint capacity = 7u;
        ushort* buffer = (ushort*)nameString;
        if (capacity < length)
        {
            capacity = length;
            buffer = (ushort*)Allocate(capacity + 1, 2, true);
            *(ushort**)nameString = buffer;
        }
        Buffer.MemoryCopy(name, buffer, (capacity + 1) * 2, length * 2);
        buffer[length] = 0;
        *(uint*)((byte*)nameString + 16) = length;
        *(uint*)((byte*)nameString + 20) = capacity;

        *(HICON__**)((byte*)t + 56) = icon;
        *(int*)((byte*)t + 60) = weight;
        SetViewFactory(InitViewFactory((bk*)((byte*)t + 64)), viewFactory);
        InitViewHost((bj*)((byte*)t + 68));
        return t;
    }

    /// <summary>
    /// Frees the host and factory slots, and destroys the name as a std::wstring does, handing a
    /// heap buffer back with the count and size that ConstructCmxWpfItemView allocated it with.
    /// </summary>
    internal unsafe static void DestructCmxWpfItemView(CmxWpfItemView* t)
    {
        FreeViewHost((bj*)((byte*)t + 68));
        FreeViewFactory((bk*)((byte*)t + 64));
        std.f* nameString = (std.f*)((byte*)t + 12);
        uint capacity = *(uint*)((byte*)nameString + 20);
        if (8u <= capacity)
        {
            Deallocate(*(void**)nameString, capacity + 1, 2);
        }
        DestroyStringValue((std.g*)nameString);
        DestroyBuffer((std.h._Bxty*)nameString);
    }

    /// <summary>
    /// Stores the AfxIsModuleDll result at offset 0 and the instance handle at offset 4; only a
    /// nonzero result triggers the attach call with reason 1.
    /// </summary>
    internal unsafe static PostDllMain* ConstructPostDllMain(PostDllMain* t)
    {
        *(int*)t = AfxIsModuleDll();
        HINSTANCE__* instance = AfxGetInstanceHandleHelper();
        *(HINSTANCE__**)((byte*)t + 4) = instance;
        if (*(int*)t != 0)
            InternalDllMain(instance, 1u, null);
        return t;
    }

    /// <summary>
    /// Calls the detach reason 0 with the instance handle saved by ConstructPostDllMain, again only
    /// when the saved flag is nonzero.
    /// </summary>
    internal unsafe static void DestructPostDllMain(PostDllMain* t)
    {
        if (*(int*)t != 0)
            InternalDllMain(*(HINSTANCE__**)((byte*)t + 4), 0u, null);
    }

    /// <summary>
    /// Destroys the module's PostDllMain object at exit; native start-up registers it before
    /// DomainUnload, so it runs after the managed teardown.
    /// </summary>
    internal unsafe static void DestroyPostDllMain(object source, EventArgs arguments)
    {
        fixed (PostDllMain* module = &postDllMain)
        {
            DestructPostDllMain(module);
        }
    }

    internal unsafe static PostRawDllMain* ConstructPostRawDllMain(PostRawDllMain* t)
    {
        RawDllMain(null, 1u, null);
        return t;
    }

    /// <summary>
    /// Sends the attach call right away and registers DetachRawDllMain through _atexit_m, so the
    /// matching detach call runs during exit processing.
    /// </summary>
    internal unsafe static void InitializeRawDllMain()
    {
        RawDllMain(null, 1u, null);
        _atexit_m(&DetachRawDllMain);
    }

    internal unsafe static void DetachRawDllMain()
    {
        RawDllMain(null, 0u, null);
    }

    // Throws an exception signifying that there was an error while the native process was attempting to load the managed module.
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    // Throws an exception signifying that there was an error while the native process was attempting to load the managed module.
    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new b.ModuleLoadException(errorMessage);
    }

    // Throws an exception signifying that there was an error while the native process was attempting to load the managed module.
    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new b.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds the handler to the shared uninitializer; InitializeUninitializer uses it to register
    /// DomainUnload.
    /// </summary>
    internal static void RegisterUninitializeHandler(EventHandler handler)
    {
        b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical]
    internal unsafe static Guid FromGUID(_GUID* guid)
    {
        byte* bytes = (byte*)guid;
        return new Guid(*(uint*)bytes, *(ushort*)(bytes + 4), *(ushort*)(bytes + 6), bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // True only when __scrt_native_dllmain_reason is above 1; the values 0 and 1 give false.
        return __scrt_native_dllmain_reason > 1u;
    }

    [SecuritySafeCritical]
    internal unsafe static int DoNothing(void* cookie)
    {
        // Does no work apart from keeping a boxed value alive, and always returns 0.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// This module has per-process start-up work: the process exit list and the raw DllMain attach.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcessInitialization()
    {
        return true;
    }

    /// <summary>
    /// This module has native start-up work: its PostDllMain object.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeInitialization()
    {
        return true;
    }

    /// <summary>
    /// Runs DoNothing in the default domain; this runtime has only the default domain, so the call
    /// goes straight through.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void CallDoNothingInDefaultDomain()
    {
        DoNothing(null);
    }

    /// <summary>
    /// Runs UninitializeDefaultDomain in the default domain, straight through as
    /// CallDoNothingInDefaultDomain does.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void CallUninitializeDefaultDomain()
    {
        UninitializeDefaultDomain(null);
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // True when HasPerProcessInitialization() holds and perProcessInitialized is false, or when
        // HasNativeInitialization() holds, nativeStartupDone is false and the native start-up state
        // is still uninitialized.
        return (HasPerProcessInitialization() && !perProcessInitialized) || (HasNativeInitialization() && !nativeStartupDone && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeInitialized()
    {
        return isNativeInitialized;
    }

    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetInitializedPerAppDomain()
    {
        initializedPerAppDomain = b.Progress.NotStarted;
    }

    internal static void ResetInitializedPerProcess()
    {
        initializedPerProcess = b.Progress.NotStarted;
    }

    internal static void ResetInitializedVtables()
    {
        initializedVtables = b.Progress.NotStarted;
    }

    internal static void ResetInitializedNative()
    {
        initializedNative = b.Progress.NotStarted;
    }

    [SecuritySafeCritical]
    internal unsafe static void InitializeDefaultAppDomain(b.LanguageSupport* support)
    {
        // The message is stored before CallDoNothingInDefaultDomain runs, so if
        // CallDoNothingInDefaultDomain throws, GetErrorMessage returns this text to whatever
        // reports the failure.
        SetErrorMessage((bm*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        CallDoNothingInDefaultDomain();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(b.LanguageSupport* support)
    {
        SetErrorMessage((bm*)support, "The C++ module failed to load during registration for the unload events.\n");
        // Same pattern: the message is set first, then DomainUnload is registered to run when the
        // domain unloads.
        RegisterUninitializeHandler(new EventHandler(DomainUnload));
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs _exit_callback and clears perProcessInitialized and nativeStartupDone; _cexit runs and
    /// the native start-up state resets only when nativeShutdownPending was set, and
    /// nativeShutdownPending is then cleared.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int UninitializeDefaultDomain(void* cookie)
    {
        _exit_callback();

        perProcessInitialized = false;

        if (nativeShutdownPending)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            nativeShutdownPending = false;
        }
        nativeStartupDone = false;

        return 0;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // Teardown runs only if initialization happened and this is the first call to swap
        // uninitialized to 1; later unload events skip it.
        if (initialized != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
        {
            // The decrement happens before the exit callbacks run, but
            // CallUninitializeDefaultDomain is called only after them, and only when
            // initializedDomainCount reaches zero.
            bool isLastAssemblyInDomain = Interlocked.Decrement(ref initializedDomainCount) == 0;
            UninitializeAppDomain();

            if (isLastAssemblyInDomain)
            {
                CallUninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Reverses the initializedDomainCount increment from InitializeLanguageSupport after a failed
    /// load; any error raised here is wrapped together with the original exception into one nested
    /// load exception.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void Cleanup(b.LanguageSupport* support, Exception innerException)
    {
        try
        {
            var isLastAssemblyInDomain = Interlocked.Decrement(ref initializedDomainCount) == 0;
            UninitializeAppDomain();
            if (isLastAssemblyInDomain)
            {
                CallUninitializeDefaultDomain();
            }
        }
        catch (Exception nestedException)
        {
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the error-message GCHandle slot; DestructLanguageSupport frees it, and the Set and
    /// Get calls in between depend on it.
    /// </summary>
    [SecurityCritical]
    internal unsafe static b.LanguageSupport* ConstructLanguageSupport(b.LanguageSupport* support)
    {
        InitErrorMessage((bm*)support);
        return support;
    }

    [SecurityCritical]
    internal unsafe static void DestructLanguageSupport(b.LanguageSupport* support)
    {
        FreeErrorMessage((bm*)support);
    }

    /// <summary>
    /// The module's start-up, run before any entry point: the LanguageSupport holds the load error
    /// message for the length of InitializeLanguageSupport.
    /// </summary>
    [ModuleInitializer]
    [SecurityCritical]
    internal unsafe static void InitializeModule()
    {
        var support = new b.LanguageSupport();
        ConstructLanguageSupport(&support);
        try
        {
            InitializeLanguageSupport(&support);
        }
        finally
        {
            DestructLanguageSupport(&support);
        }
    }

    /// <summary>
    /// The load steps, each storing the message that its failure reports and marking its progress
    /// field: the default domain first where NeedsInitialization asks for it, then native,
    /// per-process and per-domain start-up, and the unload handler; initialized is set last.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void RunLoadSteps(b.LanguageSupport* support)
    {
        // This module has no vtables to fix up.
        initializedVtables = b.Progress.Finished;

        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (NeedsInitialization())
        {
            InitializeDefaultAppDomain(support);
        }

        SetErrorMessage((bm*)support, "The C++ module failed to load during native initialization.\n");
        initializedNative = b.Progress.Started;
        if (HasNativeInitialization() && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
        {
            __scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
            fixed (PostDllMain* module = &postDllMain)
            {
                ConstructPostDllMain(module);
            }
            RegisterUninitializeHandler(new EventHandler(DestroyPostDllMain));
            __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
            isNativeInitialized = true;
            nativeShutdownPending = true;
            nativeStartupDone = true;
        }
        initializedNative = b.Progress.Finished;

        SetErrorMessage((bm*)support, "The C++ module failed to load during process initialization.\n");
        initializedPerProcess = b.Progress.Started;
        if (HasPerProcessInitialization() && !perProcessInitialized)
        {
            _initatexit_m();
            InitializeRawDllMain();
            perProcessInitialized = true;
        }
        initializedPerProcess = b.Progress.Finished;

        SetErrorMessage((bm*)support, "The C++ module failed to load during appdomain initialization.\n");
        initializedPerAppDomain = b.Progress.Started;
        _initatexit_app_domain();
        initializedPerAppDomain = b.Progress.Finished;

        InitializeUninitializer(support);
        initialized = 1;
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static unsafe void InitializeLanguageSupport(b.LanguageSupport* support)
    {
        // Records whether initializedDomainCount has been incremented, so that on failure Cleanup
        // undoes only an increment that actually happened.
        bool initializationStepCompleted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetErrorMessage((bm*)support, "The C++ module failed to load.\n");

            // The empty try with work in a finally inside a constrained region keeps the increment
            // and the flag from being separated by a thread abort.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref initializedDomainCount);
                initializationStepCompleted = true;
            }

            // If RunLoadSteps throws, the catch reports whatever message was stored last, which is
            // this generic text unless a later step replaced it.
            RunLoadSteps(support);
        }
        catch (Exception initException)
        {
            if (initializationStepCompleted)
            {
                Cleanup(support, initException);
            }

            // Always ends in a ModuleLoadException carrying the stored message and the original
            // exception; the second catch handles exceptions that are not derived from Exception.
            ThrowModuleLoadException(GetErrorMessage((bm*)support), initException);
        }
        catch
        {
            if (initializationStepCompleted)
            {
                Cleanup(support, null);
            }

            ThrowModuleLoadException(GetErrorMessage((bm*)support), null);
        }
    }

    /// <summary>
    /// The message lives in a GCHandle slot like the view host, so it can be updated step by step
    /// through a native pointer.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static string GetErrorMessage(bm* handleHolder)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        return (string)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static bm* SetErrorMessage(bm* handleHolder, string message)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        gcHandle.Target = message;
        return handleHolder;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeErrorMessage(bm* handleHolder)
    {
        var intPtr = new IntPtr(*(void**)handleHolder);
        var gcHandle = (GCHandle)intPtr;
        gcHandle.Free();
        *(void**)handleHolder = null;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static bm* InitErrorMessage(bm* handleHolder)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(void**)handleHolder = handle.ToPointer();
        return handleHolder;
    }

    /// <summary>
    /// Returns the lock's GCHandle boxed as a ValueType, or null while lockHandle is unset.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ValueType GetLock()
    {
        if (lockHandle != null)
        {
            var intPtr = new IntPtr(lockHandle);
            return GCHandle.FromIntPtr(intPtr);
        }

        return null;
    }

    /// <summary>
    /// Keeps value in a new GCHandle whose raw value lockHandle holds.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void AllocateLockHandle(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    /// <summary>
    /// Returns the lock object, or null while there is none.
    /// </summary>
    [SecurityCritical]
    internal static object GetLockObject()
    {
        var lockValue = GetLock();
        return lockValue == null ? null : ((GCHandle)lockValue).Target;
    }

    /// <summary>
    /// Frees the lock's GCHandle and clears lockHandle.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void FreeLock()
    {
        ((GCHandle)GetLock()).Free();
        lockHandle = null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void SetLock(object value)
    {
        // Clears the stored raw handle before passing the new lock object to AllocateLockHandle.
        lockHandle = null;
        AllocateLockHandle(value);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockCreated()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// The first reference creates the lock object and resets the count; later references only
    /// increment the count, so each InitializeLock call needs one ReleaseLock.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockReference()
    {
        if (!IsLockCreated())
        {
            SetLock(new object());
            lockCount = 0;
        }
        ++lockCount;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void RemoveLockReference()
    {
        // When the last reference goes away, FreeLock runs; the count is not guarded against
        // dropping below zero.
        if ((--lockCount) == 0)
        {
            FreeLock();
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    /// <summary>
    /// Enters only when a lock exists, and returns whether it did; the return value tells the
    /// caller whether TryExitLock has anything to release.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        var entered = false;
        if (IsLockCreated())
        {
            EnterLock();
            entered = true;
        }

        return entered;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        var exited = false;
        if (IsLockCreated())
        {
            ExitLock();
            exited = true;
        }
        return exited;
    }

    /// <summary>
    /// Adds a reference and reports whether a lock now exists; the exit-list setup methods allocate
    /// only when this is true.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLock()
    {
        AddLockReference();
        return IsLockCreated();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLock()
    {
        RemoveLockReference();
    }

    /// <summary>
    /// Appends func to the exit list passed by pointer and returns 0 on success; a null func, a
    /// missing lock, or running out of memory returns -1 with the list unchanged.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int _atexit_helper(delegate*<void> func, uint* pExitListSize, void*** pOnExitEnd, void*** pOnExitBegin)
    {
        delegate*<void> registered = null;

        if (func == null)
            return -1;

        if (TryEnterLock())
        {
            try
            {
                try
                {
                    void** begin = (void**)DecodePointer(*pOnExitBegin);
                    void** end = (void**)DecodePointer(*pOnExitEnd);
                    // Each slot is four bytes, so usedBytes >> 2 is the number of filled slots;
                    // growth happens once the filled count reaches the capacity.
                    int usedBytes = (int)((byte*)end - (byte*)begin);
                    if (*pExitListSize - 1 < (uint)usedBytes >> 2)
                    {
                        try
                        {
                            // Grows by the current size capped at 2048 bytes, which doubles the
                            // list until 512 slots and adds 512 slots at a time after that; for
                            // example, 32 full slots (128 bytes) become a 256-byte block with a
                            // capacity of 64.
                            uint currentBytes = *pExitListSize * 4;
                            uint growBytes = currentBytes < 2048u ? currentBytes : 2048u;
                            IntPtr newBlock = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(currentBytes + growBytes)));
                            end = (void**)((byte*)newBlock.ToPointer() + usedBytes);
                            begin = (void**)newBlock.ToPointer();
                            uint listSize = *pExitListSize;
                            uint growCount = 512u < listSize ? 512u : listSize;
                            *pExitListSize = listSize + growCount;
                        }
                        catch (OutOfMemoryException)
                        {
                            // If that reallocation throws OutOfMemoryException, a smaller four-slot
                            // reallocation is attempted; if that one also fails, the outer catch
                            // leaves registered null, so -1 is returned.
                            IntPtr newBlock = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*pExitListSize * 4 + 16)));
                            end = (void**)((byte*)newBlock.ToPointer() + ((byte*)end - (byte*)begin));
                            begin = (void**)newBlock.ToPointer();
                            *pExitListSize = *pExitListSize + 4;
                        }
                    }
                    *end = (void*)func;
                    end++;
                    // Success is recorded only after func is written, and the new begin and end
                    // pointers are stored back in encoded form.
                    registered = func;
                    *pOnExitBegin = (void**)EncodePointer(begin);
                    *pOnExitEnd = (void**)EncodePointer(end);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                // The lock is released even when an exception escapes, keeping enters and exits
                // balanced.
                TryExitLock();
            }

            if (registered != null)
            {
                return 0;
            }
        }

        return -1;
    }

    /// <summary>
    /// Appends func to the process-wide exit list.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int _atexit_m(delegate*<void> func)
    {
        fixed (uint* size = &__exit_list_size)
        fixed (void*** end = &__onexitend_m)
        fixed (void*** begin = &__onexitbegin_m)
        {
            return _atexit_helper(func, size, end, begin);
        }
    }

    /// <summary>
    /// Runs the exit list passed by pointer newest first, frees it, and releases the lock
    /// reference that set it up; a list with no capacity was never set up or has already run.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void _exit_list_helper(uint* pExitListSize, void*** pOnExitEnd, void*** pOnExitBegin)
    {
        if (*pExitListSize == 0)
        {
            return;
        }
        void** begin = (void**)DecodePointer(*pOnExitBegin);
        void** end = (void**)DecodePointer(*pOnExitEnd);
        while (end > begin)
        {
            end--;
            ((delegate*<void>)*end)();
        }
        Marshal.FreeHGlobal(new IntPtr(begin));
        *pOnExitBegin = null;
        *pOnExitEnd = null;
        *pExitListSize = 0;
        ReleaseLock();
    }

    /// <summary>
    /// Runs the process-wide exit list; UninitializeDefaultDomain calls it.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void _exit_callback()
    {
        fixed (uint* size = &__exit_list_size)
        fixed (void*** end = &__onexitend_m)
        fixed (void*** begin = &__onexitbegin_m)
        {
            _exit_list_helper(size, end, begin);
        }
    }

    /// <summary>
    /// Runs the per-domain exit list; UninitializeAppDomain calls it.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void _app_exit_callback()
    {
        fixed (uint* size = &__exit_list_size_app_domain)
        fixed (void*** end = &__onexitend_app_domain)
        fixed (void*** begin = &__onexitbegin_app_domain)
        {
            _exit_list_helper(size, end, begin);
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        // Sets up the process-wide list: a 128-byte block holding 32 four-byte slots, stored
        // encoded in __onexitbegin_m, with __onexitend_m set equal to it so the list starts empty,
        // and __exit_list_size holding the capacity of 32; returns 0 if no lock exists.
        var result = 0;
        if (InitializeLock())
        {
            var intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (void**)EncodePointer(intPtr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }

        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        // Sets up the per-domain list the same way, but returns 1 even when the lock could not be
        // created and no block was allocated.
        if (InitializeLock())
        {
            var intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (void**)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }

        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        var moduleHandle = GetThisModuleHandle();
        var methodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        var functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
