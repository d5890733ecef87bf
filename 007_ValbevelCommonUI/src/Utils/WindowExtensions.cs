using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace Valbevel.CommonUI.Utils
{
    public static class WindowExtensions
    {
        /// <summary>
        /// Makes the main window of the host process the owner of the window, so it stays above the
        /// host and centres on it. Without a main window the window keeps no owner.
        /// </summary>
        public static void SetParentProcessMainWindowAsOwner(this Window window)
        {
            using (var process = Process.GetCurrentProcess())
            {
                var handle = process.MainWindowHandle;
                if (handle == IntPtr.Zero)
                    return;

                new WindowInteropHelper(window).Owner = handle;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
    }
}
