/*
 * Hosts the Collaborate Browser page in a WPF window. GetInstance returns the stored window and
 * builds one when none is stored, and OnClosed clears that reference so the next call builds a
 * fresh window. Window_Loaded installs a native message hook and points the embedded browser at a
 * local HTML page. Once the page loads, its context menu is suppressed, and OnClosing removes both
 * the hook and the menu handler again. Key-down messages are passed to the browser through WndProc
 * so keyboard navigation works inside Revit, and ApplyLanguage hands the chosen language to the
 * shared ScriptHelper that page script calls into.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.CollaborateBrowser.BrowserInterface;
using Autodesk.Revit.UI.CollaborateBrowser.Services;
using mshtml;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Autodesk.Revit.UI.CollaborateBrowser
{
    //This is the main window for the Collaborate Browser.  HTML, JavaScript, and native method invocations are implemented here.
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Cached window returned by GetInstance; OnClosed sets it back to null so a closed window
        /// is not handed out again.
        /// </summary>
        private static MainWindow instance = null;
        /// <summary>
        /// True once TakeFocusAndRestore has shown the window. It limits the sizing, owner
        /// assignment and Show call to the first call after each construction, and OnClosed resets
        /// it.
        /// </summary>
        private bool showing=false;
        /// <summary>
        /// Returning false from oncontextmenu cancels the browser's default context menu. The
        /// delegate is kept in a field so OnClosing can remove exactly the instance that
        /// LoadCompleted added.
        /// </summary>
        private HTMLDocumentEvents2_oncontextmenuEventHandler handler = (IHTMLEventObj e) => false;
        private CollaborateBrowserHook m_hook;
        /// <summary>
        /// Window message codes. 0x100 to 0x109 is the keyboard range tested in WndProc, and only
        /// WM_KEYDOWN and WM_SYSKEYDOWN are forwarded to the browser.
        /// </summary>
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYFIRST = 0x100;
        private const int WM_SYSKEYDOWN = 0x104;
        private const int WM_KEYLAST = 0x109;
        private const int WM_CHAR = 0x102;
        private const int WM_DEADCHAR = 0x103;
        private const int WM_SYSCHAR = 0x106;
        private const int WM_SYSDEADCHAR = 0x107;

        public string CurrentLanguage
        {
            get;
            set;
        }

        public static MainWindow GetInstance()
        {
            if (instance == null)
            {
                instance = new MainWindow();

            }
            return instance;
        }

        /// <summary>
        /// The first call sizes the window to 64% of Revit's extents (a 1000 by 1600 frame gives
        /// 640 by 1024), makes Revit's main frame its owner so it stays above it, and shows it.
        /// Every call then un-minimizes and activates the window.
        /// </summary>
        public void TakeFocusAndRestore(Autodesk.Revit.DB.Rectangle RevitExtents) {

            // first time showing
            if (!showing) { 
                this.Height = (RevitExtents.Bottom- RevitExtents.Top) * 0.64;
                this.Width = (RevitExtents.Right-RevitExtents.Left ) * 0.64;
      
                WindowInteropHelper wih = new WindowInteropHelper(this);
                wih.Owner = CollaborateBrowserHook.getRevitMainFrame();
                this.Show();
            }
            // restore when minimized
            if (WindowState == System.Windows.WindowState.Minimized) { 
                this.WindowState = System.Windows.WindowState.Normal;
            }

            // force activating
            this.Activate();
            showing = true;
        }

        /// <summary>
        /// Stores the language and copies it to the ScriptHelper singleton, the object page script
        /// reaches, when GetInstance returns one.
        /// </summary>
        public void ApplyLanguage(string newLanguage)
        {
            this.CurrentLanguage = newLanguage;
            ScriptHelper scriptHelper = ScriptHelper.GetInstance();
            if (scriptHelper != null)
            {
                scriptHelper.CurrentLanguage = this.CurrentLanguage;
            }
        }

        /// <summary>
        /// Detaches the context-menu handler and the WndProc hook before the window goes away. The
        /// handle check skips hook removal when no native window was created.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            HTMLDocumentEvents2_Event oDoc = this.WebBrowser.Document as HTMLDocumentEvents2_Event;

            if (null != oDoc)
            {
                ComAwareEventInfo comAwareEventInfo = new ComAwareEventInfo(typeof(HTMLDocumentEvents2_Event), "oncontextmenu");
                comAwareEventInfo.RemoveEventHandler(oDoc, handler);
            }

            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            if (windowHandle != IntPtr.Zero)
            {
                HwndSource source = HwndSource.FromHwnd(windowHandle);
                source.RemoveHook(this.WndProc);
            }
        }

        /// <summary>
        /// Disposes the browser and the keyboard hook, resets showing, and clears the cached
        /// instance so GetInstance builds a new window next time.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            CollaborateBrowserApplication.Cleanup();

            WebBrowser.Dispose();

            showing = false;

            if (m_hook != null)
            {

                m_hook.Dispose();
                m_hook = null;
            }

            instance = null;
        }

        /// <summary>
        /// Virtual-key codes for Backspace and the arrow keys. WndProc leaves messages whose wParam
        /// matches one of these to normal WPF handling rather than passing them to the browser.
        /// </summary>
        List<int> ignoreKeyCodes = new List<int>()
        {
            KeyInterop.VirtualKeyFromKey(Key.Back),
            KeyInterop.VirtualKeyFromKey(Key.Left),
            KeyInterop.VirtualKeyFromKey(Key.Right),
            KeyInterop.VirtualKeyFromKey(Key.Up),
            KeyInterop.VirtualKeyFromKey(Key.Down)
        };

        /// <summary>
        /// Private, so windows come only from GetInstance. CurrentLanguage is still null at this
        /// point, so ApplyLanguage is what passes a chosen language on. ObjectForScripting makes
        /// the helper reachable from page script as window.external.
        /// </summary>
        private MainWindow()
        {
            this.InitializeComponent();

            ScriptHelper scriptHelper = ScriptHelper.GetInstance();
            if (scriptHelper != null)
            {
                scriptHelper.CurrentLanguage = this.CurrentLanguage;
                this.WebBrowser.ObjectForScripting = scriptHelper;
            }
            showing = false;
        }

        #region Control Handlers

        // Set up the HTML document once window + browser are fully loaded
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The native handle exists once Loaded fires, so the hook and the message hook are
            // installed here rather than in the constructor.
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;

            m_hook = new CollaborateBrowserHook(windowHandle);

            HwndSource source = HwndSource.FromHwnd(windowHandle);
            source.AddHook(this.WndProc);

            // Now load the HTML page
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The page is located from the running assembly's directory, so index.html must sit
            // under BrowserResources beside that assembly.
            Uri uri = new Uri(path + @".\BrowserResources\index.html", UriKind.Absolute);

            this.WebBrowser.Source = uri;
        }

        // The page's document exists once it has loaded: hide its context menu. OnClosing removes
        // this same handler.
        private void WebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            HTMLDocumentEvents2_Event oDoc = this.WebBrowser.Document as HTMLDocumentEvents2_Event;

            if (null != oDoc)
            {
                ComAwareEventInfo comAwareEventInfo = new ComAwareEventInfo(typeof(HTMLDocumentEvents2_Event), "oncontextmenu");
                comAwareEventInfo.AddEventHandler(oDoc, handler);
            }
        }

        // To enable keyboard navigaiton on WebBrowser while using Revit, we need to Capture keyboard events and TranslateAccelerator to the WebBrowser
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            handled = false;
            // For example, WM_KEYDOWN (0x100) for the Left arrow is skipped because it is in
            // ignoreKeyCodes, while WM_KEYDOWN for Tab is forwarded. Character messages pass this
            // range test but fall through the inner check untouched.
            if ((msg >= WM_KEYFIRST && msg <= WM_KEYLAST) && !ignoreKeyCodes.Contains(wParam.ToInt32()))
            {
                if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN)
                {
                        MSG nativeMsg = new MSG
                        {
                            hwnd = hwnd,
                            message = msg,
                            lParam = lParam,
                            wParam = wParam
                        };
                        // handled becomes true when the browser consumes the key, which stops WPF
                        // from processing the message further. The return value is zero either
                        // way.
                        handled = ((IKeyboardInputSink)this.WebBrowser).TranslateAccelerator(ref nativeMsg, ModifierKeys.None);
                    
                }
            }
            return IntPtr.Zero;
        }
        #endregion
    }
}
