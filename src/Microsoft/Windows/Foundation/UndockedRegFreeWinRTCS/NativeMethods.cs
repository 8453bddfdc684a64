/*
 * Declares the WindowsAppRuntime_EnsureIsLoaded export from Microsoft.WindowsAppRuntime.dll, which
 * returns an int, for managed callers.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods {
    [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
