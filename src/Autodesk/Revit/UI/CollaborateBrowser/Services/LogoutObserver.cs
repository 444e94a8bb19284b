using System;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.SSONET;

namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    /// <summary>
    /// This is a process-wide observer of sign-in events. m_guid is created once and returned by
    /// GetId, so the observer keeps the same identity for its lifetime.
    /// </summary>
    class LogoutObserver : IAdWebServicesObserver
    {
        private Guid m_guid;
        private static LogoutObserver instance = null;

        public static LogoutObserver GetInstance()
        {
            if (instance == null)
            {
                instance = new LogoutObserver();
            }
            return instance;
        }

        private LogoutObserver()
        {
            this.m_guid = Guid.NewGuid();
        }
        public void LoggedOut()
        {
            // GetInstance creates a new window when none is open, so the window reference here is
            // never null. As in LoggedIn, the page is called only once the browser has loaded: a
            // launch whose sign-in failed leaves this observer added with no page to call.
            if (MainWindow.GetInstance().WebBrowser.IsLoaded)
            {
                MainWindow.GetInstance().WebBrowser.InvokeScript("handleLogout");
            }
        }

        public Guid GetId()
        {
            return this.m_guid;
        }

        public void LoggedIn()
        {
            // Login is forwarded only after the browser control has loaded and the login checks as
            // valid.
            if (MainWindow.GetInstance().WebBrowser.IsLoaded && ManageSSO.isLoginValid())
            {
                MainWindow.GetInstance().WebBrowser.InvokeScript("handleLogin");
            }
        }

        public void LoggingOut()
        {
        }

        public void ServerChanged()
        {
        }

        public void TokenRefreshed()
        {
        }

        public void AccountCreated()
        {
        }

        public bool AboutToLogout()
        {
            return true;
        }
    }
}
