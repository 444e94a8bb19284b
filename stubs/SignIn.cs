// Stand-in for the host's sign-in service (AdWebServicesBase, AdWebServicesBaseUI, ManageSSO,
// IAdWebServicesObserver): a plain replacement. Login signs in as the store's user with no
// credentials and tells the observers; sign-in services are not rebuilt here.
using System;
using System.Collections.Generic;
using Autodesk.Revit.SSONET;
using Stubs;

namespace Autodesk.Revit.SSONET
{
    public interface IAdWebServicesObserver
    {
        Guid GetId();
        void LoggedIn();
    }
}

namespace Autodesk.Revit.DB.Collaborate
{
    public class AdWebServicesBase
    {
        private static readonly AdWebServicesBase instance = new AdWebServicesBase();
        private readonly Dictionary<Guid, IAdWebServicesObserver> observers = new Dictionary<Guid, IAdWebServicesObserver>();

        /// <summary>The signed-in user; null while signed out.</summary>
        internal string SignedInUser { get; private set; }

        public static AdWebServicesBase GetInstance()
        {
            return instance;
        }

        public void AddObserver(IAdWebServicesObserver observer)
        {
            observers[observer.GetId()] = observer;
        }

        public void RemoveObserver(Guid observerId)
        {
            observers.Remove(observerId);
        }

        public bool HasObserver(Guid observerId)
        {
            return observers.ContainsKey(observerId);
        }

        internal void SignIn(string user)
        {
            SignedInUser = user;
            foreach (IAdWebServicesObserver observer in new List<IAdWebServicesObserver>(observers.Values))
            {
                observer.LoggedIn();
            }
        }
    }

    public class AdWebServicesBaseUI
    {
        private static readonly AdWebServicesBaseUI instance = new AdWebServicesBaseUI();

        public static AdWebServicesBaseUI GetInstance()
        {
            return instance;
        }

        public bool Login()
        {
            lock (CloudStore.Instance)
            {
                AdWebServicesBase.GetInstance().SignIn(CloudStore.Instance.User);
            }
            return ManageSSO.isLoginValid();
        }
    }

    public static class ManageSSO
    {
        public static bool isLoginValid()
        {
            return AdWebServicesBase.GetInstance().SignedInUser != null;
        }

        /// <summary>Signs a URL for the signed-in session; there is none to sign for while signed out.</summary>
        public static string getSignedUrl(string url)
        {
            string user = AdWebServicesBase.GetInstance().SignedInUser ?? throw new InvalidOperationException("Not signed in.");
            return url + (url.Contains("?") ? "&" : "?") + "signedBy=" + Uri.EscapeDataString(user);
        }
    }
}
