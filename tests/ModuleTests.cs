/*
 * Tests the module's start-up state, its atexit list helper, the order of its unload callbacks and
 * its GUID conversion. The tests share the static calls list and the module's process-wide state,
 * so they run one at a time and each clears calls first. The domain-unload test loads the module
 * again afterwards, so later tests still see a loaded module.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

// Every test reads or changes the module's process-wide state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A test that reads the native objects at the host's x86 offsets; it skips in a 64-bit Mono,
/// where the 32-bit one could not be started.
/// </summary>
public sealed class X86FactAttribute : FactAttribute
{
    public X86FactAttribute()
    {
        // IntPtr.Size is 8 in a 64-bit process, which sets Skip.
        if (IntPtr.Size != 4)
        {
            Skip = "needs the host's 4-byte pointers, and no 32-bit Mono runs here";
        }
    }
}

public class ModuleTests
{
    private static readonly List<string> calls = new List<string>();

    private static void First() => calls.Add("first");

    private static void Second() => calls.Add("second");

    private static void ProcessCallback() => calls.Add("process");

    [Fact]
    public void ModuleLoadFinishesEveryStep()
    {
        // Start-up has already run when any test runs, leaving both exit lists at 32 slots.
        Assert.Equal(1, Module1.initialized);
        Assert.Equal(b.Progress.Finished, Module1.initializedVtables);
        Assert.Equal(b.Progress.Finished, Module1.initializedNative);
        Assert.Equal(b.Progress.Finished, Module1.initializedPerProcess);
        Assert.Equal(b.Progress.Finished, Module1.initializedPerAppDomain);
        Assert.True(Module1.IsLockCreated());
        Assert.Equal(32u, Module1.__exit_list_size);
        Assert.Equal(32u, Module1.__exit_list_size_app_domain);
        Assert.Equal(__scrt_native_startup_state.initialized, Module1.__scrt_current_native_startup_state);
    }

    [X86Fact]
    public unsafe void AtexitHelperRefusesNullAndGrowsAFullList()
    {
        calls.Clear();
        // 128 bytes hold 32 four-byte pointers, matching size 32; begin and end are passed
        // encoded, and the test decodes them afterwards.
        var block = Marshal.AllocHGlobal(128);
        uint size = 32;
        var begin = (void**)Module1.EncodePointer(block.ToPointer());
        var end = begin;

        Assert.Equal(-1, Module1._atexit_helper(null, &size, &end, &begin));
        // The 40 adds overrun the 32 slots, and size ends doubled at 64.
        for (var i = 0; i < 40; i++)
        {
            Assert.Equal(0, Module1._atexit_helper(&First, &size, &end, &begin));
        }

        Assert.Equal(64u, size);
        var first = (void**)Module1.DecodePointer(begin);
        var last = (void**)Module1.DecodePointer(end);
        // The stored ends are encoded values, not the addresses they decode to.
        Assert.NotEqual((IntPtr)first, (IntPtr)begin);
        Assert.NotEqual((IntPtr)last, (IntPtr)end);
        Assert.Equal(40, last - first);
        for (var slot = first; slot < last; slot++)
        {
            ((delegate*<void>)*slot)();
        }
        Assert.Equal(40, calls.Count);
        Marshal.FreeHGlobal((IntPtr)first);
    }

    [X86Fact]
    public unsafe void DomainUnloadRunsTheDomainListNewestFirstThenTheProcessListOnce()
    {
        calls.Clear();
        fixed (uint* size = &Module1.__exit_list_size_app_domain)
        fixed (void*** end = &Module1.__onexitend_app_domain)
        fixed (void*** begin = &Module1.__onexitbegin_app_domain)
        {
            // The domain list is passed through its pinned static fields; _atexit_m adds
            // ProcessCallback to the process list instead.
            Module1._atexit_helper(&First, size, end, begin);
            Module1._atexit_helper(&Second, size, end, begin);
        }
        Module1._atexit_m(&ProcessCallback);
        try
        {
            Module1.DomainUnload(null, EventArgs.Empty);
            // The second unload adds no calls, so the record holds three entries: the domain list
            // newest first, then the process list.
            Module1.DomainUnload(null, EventArgs.Empty);

            Assert.Equal(new[] { "second", "first", "process" }, calls);
            Assert.Equal(__scrt_native_startup_state.uninitialized, Module1.__scrt_current_native_startup_state);
            Assert.False(Module1.IsLockCreated());
        }
        finally
        {
            // Loads the module again as its own start-up does, for the tests after this one.
            Module1.ResetUninitialized();
            Module1.InitializeModule();
        }
    }

    [Fact]
    public unsafe void MarshalGuidAndFromGuidReadANativeGuid()
    {
        var expected = new Guid("00112233-4455-6677-8899-aabbccddeeff");
        // A native GUID stores its first three fields little-endian and its last eight bytes in
        // order, so 00112233 is 33 22 11 00 and 4455 is 55 44.
        var native = new byte[] { 0x33, 0x22, 0x11, 0x00, 0x55, 0x44, 0x77, 0x66, 0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff };
        fixed (byte* guid = native)
        {
            Assert.Equal(expected, Module1.MarshalGuid((_GUID*)guid));
            Assert.Equal(expected, Module1.FromGUID((_GUID*)guid));
        }
    }
}
