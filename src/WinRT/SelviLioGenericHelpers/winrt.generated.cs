/*
 * Wires this app into the Windows App SDK and the WinRT interop layer at start-up, and defines the
 * App class that launches the main window. Two module initializers run when the module loads. One
 * registers lookups that give the interop layer the COM interface entries and runtime class names
 * of a few .NET types. The other points the Windows App Runtime at the app's base directory and
 * loads it. The per-class type-details classes list the interfaces each exposed class offers to
 * native callers. App loads its XAML, logs unhandled exceptions to a local file and a crash
 * reporter, opens MainWindow, and hands XAML type queries to a lazily created metadata provider.
 */
using System;
using System.Threading.Tasks;

#pragma warning disable
namespace WinRT.SelviLioGenericHelpers
{
  /// <summary>
  /// Holds two lookups keyed by a type's full name, registered once with ComWrappersSupport, for
  /// types that need fixed interface entries or a class name when handed to native code.
  /// </summary>
  internal static class GlobalVtableLookup
  {
    /// <summary>
    /// ModuleInitializer makes the runtime call this once, when the module is first loaded and
    /// before any of its other code runs, so both lookups are in place before any object crosses to
    /// native code.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void InitializeGlobalVtableLookup()
    {
      // Registers the method that supplies the COM interface entries for a given managed type.
      ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
      
      // Registers the method that supplies the WinRT class name for a given managed type, kept in
      // step with the entries above.
      ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
    }
    // This method will populate the default interfaces implemented in C# that cannot
    // be lazy initialized by any native consumers.
    private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(global::System.Type type)
    {
      // Matches on Type.ToString(), so only these exact full names hit a case; a type in another
      // namespace with the same short name falls to default.
      var typeName = type.ToString();
      switch (typeName)
      {
        // Both list types share one case and are exposed as a non-generic IList plus IEnumerable,
        // each entry pairing an interface ID with its vtable pointer.
        case "System.Collections.Specialized.ReadOnlyList":
        case "System.Collections.Specialized.SingleItemReadOnlyList":
          return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
          {
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              IID = global::ABI.System.Collections.IListMethods.IID,
              Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr,
            },
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              IID = global::ABI.System.Collections.IEnumerableMethods.IID,
              Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr,
            }
          };
        // MediaPlayer gets a single IDisposable entry, which matches the IClosable name that
        // LookupRuntimeClassName returns for it.
        case "LibVLCSharp.Shared.MediaPlayer":
          return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
          {
            new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
            {
              IID = global::ABI.System.IDisposableMethods.IID,
              Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr,
            }
          };
        default:
          break;
      }
      
      // Any type with no case gets null, so this lookup adds no entries for it.
      return null;
    }
    /// <summary>
    /// Uses the same name match as LookupVtableEntries and returns the WinRT interface name
    /// matching the entries listed there for each type; null for every other type.
    /// </summary>
    private static string LookupRuntimeClassName(global::System.Type type)
    {
      var typeName = type.ToString();
      switch (typeName)
      {
        case "System.Collections.Specialized.ReadOnlyList":
        case "System.Collections.Specialized.SingleItemReadOnlyList":
          // Reports the lists by the WinRT name for a non-generic bindable vector, the counterpart
          // of the IList entry above.
          return "Microsoft.UI.Xaml.Interop.IBindableVector";
        case "LibVLCSharp.Shared.MediaPlayer":
          // IClosable is the WinRT interface that IDisposable is projected to, matching
          // MediaPlayer's single entry.
          return "Windows.Foundation.IClosable";
        default:
          break;
      }
      
      return null;
    }
  }
}
namespace WinRT.SelviLioVtableClasses
{
  /// <summary>
  /// Returns the interfaces a native caller can query on the series detail page: the UIElement,
  /// FrameworkElement, Control and Page override hooks, the composition animation and visual
  /// interfaces, and the XAML component connector.
  /// </summary>
  internal sealed class SelviLio_Pages_SeriesDetailPageWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
  {
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
    {
      // Each call builds a new array; the IID and vtable pointer in each entry must refer to the
      // same interface.
      return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
      {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
          Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
        }
      };
    }
  }
}
namespace WinRT.SelviLioVtableClasses
{
  /// <summary>
  /// Lists the interfaces of a data template's bindings object on the search page: the template
  /// extension and component hooks plus the component connector.
  /// </summary>
  internal sealed class SelviLio_Pages_SearchPage_SearchPage_obj9_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
  {
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
    {
      return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
      {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
        }
      };
    }
  }
}
namespace WinRT.SelviLioVtableClasses
{
  /// <summary>
  /// Exposes the XAML metadata provider through IXamlMetadataProvider alone.
  /// </summary>
  internal sealed class SelviLio_SelviLio_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
  {
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
    {
      return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
      {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
        }
      };
    }
  }
}
namespace WinRT.SelviLioVtableClasses
{
  /// <summary>
  /// Exposes a XAML member description only through IXamlMember.
  /// </summary>
  internal sealed class SelviLio_SelviLio_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
  {
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
    {
      return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
      {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
        }
      };
    }
  }
}
namespace WinRT.SelviLioVtableClasses
{
  /// <summary>
  /// MainWindow offers native callers only the component connector interface.
  /// </summary>
  internal sealed class SelviLio_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
  {
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
    {
      return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
      {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
        }
      };
    }
  }
}
namespace WinRT.SelviLioVtableClasses
{
  /// <summary>
  /// Exposes a system base type description through IXamlType alone.
  /// </summary>
  internal sealed class SelviLio_SelviLio_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
  {
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
    {
      return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
      {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
        }
      };
    }
  }
}
namespace WinRT.SelviLioVtableClasses
{
  /// <summary>
  /// Linked to App by its WinRTExposedType attribute; offers the application override hooks and the
  /// metadata provider interface that App implements.
  /// </summary>
  internal sealed class SelviLio_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
  {
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
    {
      return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
      {
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
        },
        new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
        {
          IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
          Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
        }
      };
    }
  }
}
#pragma warning restore
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
  internal static class NativeMethods
  {
    /// <summary>
    /// ExactSpelling makes the loader look up this exact entry point name, with no A or W suffix
    /// added.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
  }

  /// <summary>
  /// Exists only to hold the module initializer that starts the Windows App Runtime.
  /// </summary>
  internal class AutoInitialize
  {
    /// <summary>
    /// Runs once when the module loads, so the runtime is loaded before App or any XAML type is
    /// constructed.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void InitializeWindowsAppSDK()
    {
      // Fully qualified because a class named AutoInitialize exists in both namespaces.
      global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
    }
  }
}
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
  internal class AutoInitialize
  {
    internal static void AccessWindowsAppSDK()
    {
      // Set before the native call so the value is already in the process environment when the
      // runtime library loads and runs.
      global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);
      // The int result is discarded here.
      global::Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common.NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
  }
}
namespace SelviLio
{
    /// <summary>
    /// Gives native code IApplicationOverrides as App's class name, which matches the first
    /// interface in its type details.
    /// </summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.SelviLioVtableClasses.SelviLio_AppWinRTTypeDetails))]
    public class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Set on the first InitializeComponent call; any later call returns at once, so App.xaml
        /// is loaded into this instance only once.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded == true)
            {
                return;
            }
            _contentLoaded = true;
            global::System.Uri resourceLocater = new global::System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocater);
}

        /// <summary>
        /// Creates the provider on first read and returns that same instance afterwards; the three
        /// XAML lookup methods below read it.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private global::SelviLio.SelviLio_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                if (__appProvider is null)
                {
                    __appProvider = new global::SelviLio.SelviLio_XamlTypeInfo.XamlMetaDataProvider();
                }
                return __appProvider;
            }
        }
        /// <summary>
        /// Backing field for _AppProvider; null until the first lookup.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
        private global::SelviLio.SelviLio_XamlTypeInfo.XamlMetaDataProvider __appProvider;

        /// <summary>
        /// Null until OnLaunched assigns it; only App can set it.
        /// </summary>
        public static MainWindow Main { get; private set; }

        public App()
        {
            // Loads App.xaml first, so its resources exist before the handlers are attached and
            // before OnLaunched runs.
            InitializeComponent();
            // Handles exceptions that the XAML framework raises to the Application object.
            this.UnhandledException += (s, e) =>
            {
                // The O format stamps each entry with a round-trip timestamp; the two newlines at
                // the end separate entries in the appended log.
                var msg = $"=== {DateTime.Now:O} ===\n{e.Message}\n{e.Exception}\n\n";
                // Any failure to find the folder, create it or append to crash.log is swallowed,
                // so the handler itself never throws from here.
                try
                {
                    var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio");
                    System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "crash.log"), msg);
                }
                catch { }
                // Runs even when the file write failed, with the same text.
                SelviLio.Services.CrashReporter.ReportSync(msg);
            };
            // Catches exceptions that reach the AppDomain, such as those from threads outside the
            // XAML handler; "(domain)" in the header tells these entries apart in the same log.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // ExceptionObject is typed as object, so it is formatted through its ToString.
                var msg = $"=== {DateTime.Now:O} (domain) ===\n{e.ExceptionObject}\n\n";
                try
                {
                    var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio");
                    System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "crash.log"), msg);
                }
                catch { }
                // Called after the file write, whether or not that write worked.
                SelviLio.Services.CrashReporter.ReportSync(msg);
            };
        }

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // The window is created and shown first, so the later calls do not hold up its
            // appearance.
            Main = new MainWindow();
            Main.Activate();
            // Not awaited; launch continues and any exception from the task is not observed here.
            _ = SelviLio.Services.CrashReporter.FlushPendingAsync();

            // Runs on a thread-pool thread and is never awaited, so start-up never waits for it.
            _ = Task.Run(() =>
            {
                try
                {
                    // Core.Initialize runs before the LibVLC constructor on the line below, which
                    // depends on it.
                    LibVLCSharp.Shared.Core.Initialize();
                    // The using declaration disposes the instance when the lambda ends; any
                    // exception from either call is swallowed by the empty catch.
                    using var _ = new LibVLCSharp.Shared.LibVLC("--no-video-title-show");
                }
                catch { }
            });
        }
        /// <summary>
        /// GetXamlType(Type)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            // Passes the query to the shared provider, which is created on the first call.
            return _AppProvider.GetXamlType(type);
        }

        /// <summary>
        /// GetXamlType(String)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            // Same as the Type overload, keyed by the type's full name string.
            return _AppProvider.GetXamlType(fullName);
        }

        /// <summary>
        /// GetXmlnsDefinitions()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2605")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            // Returns whatever the shared provider gives for the XML namespace definitions.
            return _AppProvider.GetXmlnsDefinitions();
        }
    }
}
