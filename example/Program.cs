/*
 * A short host: does the native host program's part with the module, and no more. It makes an
 * item view for a view factory of its own, runs the view's entry points, and asks the module to
 * show a dialog that a factory of its own exports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using NationalInstruments.Internal.MAX.Hosting;
using NationalInstruments.Internal.MAX.Interop;

/// <summary>
/// A plug-in's dialog, exported for one dialog ID.
/// </summary>
[Export(typeof(IDialogFactory))]
[ExportMetadata("DialogID", "ExampleDialog")]
public class ExampleDialogFactory : IDialogFactory
{
    /// <summary>
    /// Joins the arguments with single spaces for the window title, so ["a", "b"] gives "a b" and
    /// no arguments give an empty title.
    /// </summary>
    public Window CreateWpfDialog(IEnumerable<string> arguments)
    {
        return new Window { Title = string.Join(" ", arguments) };
    }
}

/// <summary>
/// A plug-in's view factory.
/// </summary>
public class ExampleViewFactory : IViewFactory
{
}

/// <summary>
/// Plays the host's part in a fixed order: build one item view, call its entry points, destroy and
/// free it, then ask for a dialog under the same parent handle.
/// </summary>
internal static class Program
{
    private const string Usage = "Arguments: [NAME [ICON [WEIGHT [DIALOG_ID [DIALOG_ARGUMENT...]]]]]";

    private static unsafe int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("No arguments given, so the defaults are used. " + Usage);
        }
        var name = args.Length > 0 ? args[0] : "Devices";
        // int.Parse throws FormatException on a non-number before the module is called; the icon
        // number later becomes an icon handle that GetIcon reads back.
        var icon = args.Length > 1 ? int.Parse(args[1]) : 101;
        var weight = args.Length > 2 ? int.Parse(args[2]) : 10;
        // The default ID matches ExampleDialogFactory's DialogID metadata, and the entry assembly
        // is in the composition catalog, so with no arguments the module can find that export.
        var dialogID = args.Length > 3 ? args[3] : "ExampleDialog";
        // Everything from the fifth argument on goes to the dialog; with four or fewer arguments
        // the array is empty.
        var dialogArguments = args.Skip(4).ToArray();

        Console.WriteLine($"Module loaded: initialized = {Module1.initialized}, native start-up {Module1.__scrt_current_native_startup_state}");
        // Registered after the module has loaded, so the output at exit shows the start-up state
        // and the lock as the process leaves.
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => Console.WriteLine($"Module unloaded: native start-up {Module1.__scrt_current_native_startup_state}, lock created = {Module1.IsLockCreated()}");

        // The host's own window, under which the view is created; no real window exists here.
        var parent = (HWND__*)0x10000;
        // The view is built in place in the 72 bytes CmxWpfItemView declares, and
        // DestructCmxWpfItemView must run on it before FreeHGlobal releases the memory.
        var view = (CmxWpfItemView*)Marshal.AllocHGlobal(sizeof(CmxWpfItemView));
        fixed (char* text = name)
        {
            Module1.ConstructCmxWpfItemView(view, (HINSTANCE__*)0x400000, (ushort*)text, (HICON__*)icon, weight, new ExampleViewFactory());
        }
        Console.WriteLine($"Made an item view: name \"{name}\", icon {icon}, weight {weight}");

        ushort* bstr;
        // GetName hands back a BSTR that the caller frees, as the next lines do.
        var answer = Module1.GetName(view, &bstr);
        Console.WriteLine($"GetName -> {answer}, \"{Marshal.PtrToStringBSTR((IntPtr)bstr)}\"");
        Marshal.FreeBSTR((IntPtr)bstr);
        mxViewType viewType;
        answer = Module1.GetViewType(view, &viewType);
        Console.WriteLine($"GetViewType -> {answer}, {viewType}");
        HICON__* iconHandle;
        answer = Module1.GetIcon(view, &iconHandle);
        Console.WriteLine($"GetIcon -> {answer}, {(int)iconHandle}");
        int viewWeight;
        answer = Module1.GetWeight(view, &viewWeight);
        Console.WriteLine($"GetWeight -> {answer}, {viewWeight}");
        int cx, cy;
        // GetSize answers E_NOTIMPL, as the tests expect, so cx and cy are never read.
        Console.WriteLine($"GetSize -> {Module1.GetSize(view, &cx, &cy)}");
        HWND__* window;
        // Create builds the view host under parent; the window it returns is that host's Handle.
        answer = Module1.Create(view, parent, &window);
        Console.WriteLine($"Create -> {answer}, window 0x{(int)window:x}");
        Console.WriteLine($"Activate -> {Module1.Activate(view)}");
        Console.WriteLine($"Deactivating -> {Module1.Deactivating(view)}");
        Console.WriteLine($"Deactivated -> {Module1.Deactivated(view)}");
        Console.WriteLine($"ViewDocked -> {Module1.ViewDocked(view)}");
        Console.WriteLine($"ViewUndocked -> {Module1.ViewUndocked(view)}");
        Console.WriteLine($"FloatingViewClosing -> {Module1.FloatingViewClosing(view)}");
        // The first Destroy tears down the hosted view; the second, with nothing hosted, returns 1
        // rather than 0.
        Console.WriteLine($"Destroy -> {Module1.Destroy(view)}");
        Console.WriteLine($"Destroy -> {Module1.Destroy(view)}");
        Module1.DestructCmxWpfItemView(view);
        Marshal.FreeHGlobal((IntPtr)view);
        Console.WriteLine("Destroyed the item view");

        ShowDialog(dialogID, dialogArguments, parent);
        return 0;
    }

    /// <summary>
    /// Copies each argument into unmanaged UTF-16 memory and pins the pointer array, so the module
    /// gets a count and a ushort** list; the copies are freed after the call on both paths.
    /// </summary>
    private static unsafe void ShowDialog(string dialogID, string[] dialogArguments, HWND__* parent)
    {
        var arguments = dialogArguments.Select(Marshal.StringToHGlobalUni).ToArray();
        // The module may set this to a BSTR describing a failure; it is read and freed only when
        // set.
        ushort* exceptionDetails = null;
        try
        {
            fixed (char* id = dialogID)
            fixed (IntPtr* argumentPointers = arguments)
            {
                var answer = Module1.NiMaxShowWpfDialog((ushort*)id, parent, (uint)arguments.Length, (ushort**)argumentPointers, &exceptionDetails);
                Console.WriteLine($"NiMaxShowWpfDialog(\"{dialogID}\", {arguments.Length} arguments) -> {answer}");
            }
        }
        catch (Exception ex)
        {
            // Under Mono there is no WPF, so the dialog call fails before it starts.
            Console.WriteLine($"NiMaxShowWpfDialog(\"{dialogID}\", {arguments.Length} arguments) failed, as it must without WPF: {ex.GetType().Name}: {ex.Message}");
            if (exceptionDetails != null)
            {
                Console.WriteLine($"Exception details: {Marshal.PtrToStringBSTR((IntPtr)exceptionDetails)}");
                Marshal.FreeBSTR((IntPtr)exceptionDetails);
            }
        }
        foreach (var argument in arguments)
        {
            Marshal.FreeHGlobal(argument);
        }
    }
}
