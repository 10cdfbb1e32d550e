/*
 * Stand-in for the host program's managed framework, which can't be had outside the host: the
 * members that src/Module1.cs calls, and no more. CompositionHost hands on to MEF for real
 * composition; the interfaces are the contracts that plug-ins implement; ViewHost is a plain
 * stand-in that hosts nothing, because WPF content can't be put in a native window here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace NationalInstruments.Internal.MAX.Hosting
{
    /// <summary>
    /// Composes the exports of the assemblies in the running program's directory, the program
    /// itself included.
    /// </summary>
    public class CompositionHost
    {
        private static readonly Lazy<CompositionHost> instance = new Lazy<CompositionHost>(() => new CompositionHost());

        private readonly CompositionContainer container;

        private CompositionHost()
        {
            var catalog = new AggregateCatalog(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory));
            var program = Assembly.GetEntryAssembly();
            if (program != null)
            {
                catalog.Catalogs.Add(new AssemblyCatalog(program));
            }
            container = new CompositionContainer(catalog);
        }

        public static CompositionHost Instance
        {
            get { return instance.Value; }
        }

        public IEnumerable<Lazy<T, TMetadata>> GetExports<T, TMetadata>()
        {
            return container.GetExports<T, TMetadata>();
        }
    }

    /// <summary>
    /// A plug-in's dialog; it throws ArgumentException when the arguments are wrong.
    /// </summary>
    public interface IDialogFactory
    {
        Window CreateWpfDialog(IEnumerable<string> arguments);
    }

    /// <summary>
    /// The metadata that a dialog factory is exported with.
    /// </summary>
    public interface IDialogFactoryInfo
    {
        string DialogID { get; }
    }

    /// <summary>
    /// A dialog that reports its own status code instead of its DialogResult.
    /// </summary>
    public interface IDialogWithNumericResult
    {
        int HResult { get; }
    }
}

namespace NationalInstruments.Internal.MAX.Interop
{
    /// <summary>
    /// A plug-in's factory of the view that an item view hosts.
    /// </summary>
    public interface IViewFactory
    {
    }

    /// <summary>
    /// Plain stand-in: keeps the parent handle and, between a successful Initialize and Dispose,
    /// a small native block whose address stands for the hosted window. The notifications have no
    /// view to reach, so they do nothing and no view objects.
    /// </summary>
    public class ViewHost : IDisposable
    {
        private readonly IntPtr parentHandle;

        public ViewHost(IntPtr parentHandle)
        {
            this.parentHandle = parentHandle;
        }

        public IntPtr Handle { get; private set; }

        public bool Initialize(IViewFactory viewFactory, IntPtr instanceHandle)
        {
            if (viewFactory == null)
            {
                return false;
            }
            Handle = Marshal.AllocHGlobal(1);
            return true;
        }

        public void NotifyActivated()
        {
        }

        public bool NotifyDeactivating()
        {
            return true;
        }

        public void NotifyDeactivated()
        {
        }

        public void NotifyViewDocked()
        {
        }

        public void NotifyViewUndocked()
        {
        }

        public bool NotifyFloatingViewClosing()
        {
            return true;
        }

        public void NotifyDestroyed()
        {
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
