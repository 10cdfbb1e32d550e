/*
 * Tests Module1's item-view entry points on views that MakeView constructs in unmanaged memory and
 * FreeView destructs and frees, checking both the returned HRESULTs and the values written through
 * out pointers. Create attaches a ViewHost whose GCHandle sits at offset 68 of the view, which the
 * tests read through GetViewHost and ToViewHost. After Destroy, each event entry point answers
 * E_FAIL instead of reaching the host. Every test runs only with 4-byte pointers, through X86Fact.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.Internal.MAX.Interop;
using Xunit;

public class ItemViewTests
{
    /// <summary>
    /// COM error codes written as signed ints, the type the entry points return.
    /// </summary>
    private const int E_POINTER = -2147467261;
    private const int E_FAIL = -2147467259;
    private const int E_NOTIMPL = -2147467263;

    private class ViewFactory : IViewFactory
    {
    }

    /// <summary>
    /// Every view gets icon handle 0x1234 and weight 42, the values TheViewDescribesItselfAsMade
    /// reads back.
    /// </summary>
    private static unsafe CmxWpfItemView* MakeView(string name, IViewFactory viewFactory)
    {
        var view = (CmxWpfItemView*)Marshal.AllocHGlobal(sizeof(CmxWpfItemView));
        fixed (char* text = name)
        {
            return Module1.ConstructCmxWpfItemView(view, (HINSTANCE__*)0x400000, (ushort*)text, (HICON__*)0x1234, 42, viewFactory);
        }
    }

    private static unsafe void FreeView(CmxWpfItemView* view)
    {
        Module1.DestructCmxWpfItemView(view);
        Marshal.FreeHGlobal((IntPtr)view);
    }

    [X86Fact]
    public unsafe void TheViewDescribesItselfAsMade()
    {
        // In place, in a heap buffer, and in a buffer large enough for Allocate's aligned path.
        foreach (var name in new[] { "Devices", "Remote Systems", new string('v', 2048) })
        {
            var named = MakeView(name, new ViewFactory());
            ushort* bstr;
            Assert.Equal(0, Module1.GetName(named, &bstr));
            Assert.Equal(name, Marshal.PtrToStringBSTR((IntPtr)bstr));
            Marshal.FreeBSTR((IntPtr)bstr);
            FreeView(named);
        }

        var view = MakeView("Devices", new ViewFactory());
        HICON__* icon;
        int weight;
        mxViewType viewType;
        int cx, cy;
        Assert.Equal(0, Module1.GetIcon(view, &icon));
        Assert.Equal((IntPtr)0x1234, (IntPtr)icon);
        Assert.Equal(0, Module1.GetWeight(view, &weight));
        Assert.Equal(42, weight);
        // A null out pointer gives E_POINTER rather than a write.
        Assert.Equal(E_POINTER, Module1.GetWeight(view, null));
        Assert.Equal(0, Module1.GetViewType(view, &viewType));
        Assert.Equal(mxViewType.mxViewTypeWpf, viewType);
        Assert.Equal(E_NOTIMPL, Module1.GetSize(view, &cx, &cy));
        FreeView(view);
    }

    [X86Fact]
    public unsafe void CreateHostsTheViewUntilDestroy()
    {
        var view = MakeView("Devices", new ViewFactory());
        var parent = (HWND__*)0x2000;
        HWND__* window;
        Assert.Equal(E_POINTER, Module1.Create(view, parent, null));
        Assert.Equal(0, Module1.Create(view, parent, &window));
        Assert.NotEqual(IntPtr.Zero, (IntPtr)window);
        // Offset 68 is the view host's slot, so the returned window is the host's Handle.
        Assert.Equal(Module1.GetViewHost((bj*)((byte*)view + 68)).Handle, (IntPtr)window);
        Assert.Equal(0, Module1.Destroy(view));
        // With the host gone, a second Destroy returns 1.
        Assert.Equal(1, Module1.Destroy(view));
        FreeView(view);
    }

    [X86Fact]
    public unsafe void EventsReachTheHostOnlyWhileOneIsHosted()
    {
        var view = MakeView("Devices", new ViewFactory());
        HWND__* window;
        Module1.Create(view, (HWND__*)0x2000, &window);
        Assert.Equal(0, Module1.Activate(view));
        Assert.Equal(0, Module1.Deactivating(view));
        Assert.Equal(0, Module1.Deactivated(view));
        Assert.Equal(0, Module1.ViewDocked(view));
        Assert.Equal(0, Module1.ViewUndocked(view));
        // FloatingViewClosing returns 1 where the other events return 0, while the host's
        // NotifyFloatingViewClosing answers true.
        Assert.Equal(1, Module1.FloatingViewClosing(view));

        Module1.Destroy(view);
        Assert.Equal(E_FAIL, Module1.Activate(view));
        Assert.Equal(E_FAIL, Module1.Deactivating(view));
        Assert.Equal(E_FAIL, Module1.Deactivated(view));
        Assert.Equal(E_FAIL, Module1.ViewDocked(view));
        Assert.Equal(E_FAIL, Module1.ViewUndocked(view));
        Assert.Equal(E_FAIL, Module1.FloatingViewClosing(view));
        FreeView(view);
    }

    [X86Fact]
    public unsafe void CreateWithoutAFactoryFailsAndKeepsTheHost()
    {
        var view = MakeView("Devices", null);
        HWND__* window;
        // ViewHost.Initialize returns false for a null factory, so Create fails, yet the host
        // stays in its slot.
        Assert.Equal(E_FAIL, Module1.Create(view, (HWND__*)0x2000, &window));
        Assert.NotNull(Module1.ToViewHost((bj*)((byte*)view + 68)));
        FreeView(view);
    }
}
