using System;
using System.Globalization;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// Sets up the Windows App SDK runtime next to this executable before any of its types are
    /// used.
    /// </summary>
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // The base directory and the matching process id are both set, so the runtime loader
            // looks for its files beside this app in this process only.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        /// <summary>
        /// Runs when the module loads, before any code in the assembly, so the runtime is ready
        /// before startup.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
