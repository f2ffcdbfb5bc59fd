using System;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    using global::System.Runtime.CompilerServices;

    class AutoInitialize
    {
        /// <summary>
        /// Runs before any Windows App SDK code in this module is used.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // This must be set before EnsureIsLoaded so the runtime is looked for beside the app's
            // own files.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

            // Call EnsureIsLoaded before any of the Windows App SDK code is used.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }

    static class NativeMethods
    {
        /// <summary>
        /// Loads the Windows App SDK runtime that ships beside the app; returns an HRESULT, which
        /// the start-up above does not check.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
