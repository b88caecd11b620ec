using System;
using System.Diagnostics;

namespace MibeFen
{
    public static class WindowHelper
    {
        /// <summary>Restores and focuses the main window of the process; returns false when it has none or the desktop refuses.</summary>
        public static bool BringProcessToFront(int processId)
        {
            try
            {
                using (var p = Process.GetProcessById(processId))
                {
                    IntPtr hWnd = p.MainWindowHandle;
                    if (hWnd == IntPtr.Zero) return false;
                    NativeMethods.AllowSetForegroundWindow(processId);
                    NativeMethods.ShowWindow(hWnd, NativeMethods.SW_RESTORE);
                    return NativeMethods.SetForegroundWindow(hWnd);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
