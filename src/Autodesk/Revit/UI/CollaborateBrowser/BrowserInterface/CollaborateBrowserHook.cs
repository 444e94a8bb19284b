using System;
using System.Diagnostics;

namespace Autodesk.Revit.UI.CollaborateBrowser.BrowserInterface
{
    /// <summary>
    /// Ties the browser window to the host: it holds the window's handle while the window lives,
    /// and finds the host's main window to own it.
    /// </summary>
    class CollaborateBrowserHook : IDisposable
    {
        private IntPtr m_windowHandle;

        public CollaborateBrowserHook(IntPtr windowHandle)
        {
            this.m_windowHandle = windowHandle;
        }

        /// <summary>
        /// The add-in runs in the host's process, so the process's main window is the host's frame.
        /// </summary>
        public static IntPtr getRevitMainFrame()
        {
            return Process.GetCurrentProcess().MainWindowHandle;
        }

        public void Dispose()
        {
            this.m_windowHandle = IntPtr.Zero;
        }
    }
}
