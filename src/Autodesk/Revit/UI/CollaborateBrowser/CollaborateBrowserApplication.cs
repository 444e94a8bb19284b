/*
 * Hooks a launch command into Revit and opens the collaboration browser window when that command
 * runs. OnStartup initializes the collaboration utilities and binds two handlers to the command
 * id. The CanExecute handler enables the command when no document is open or the open model is in
 * the cloud. The Executed handler requires a valid sign-in, then stores the Revit application in a
 * static field and shows the shared main window in the mapped language. JournalComments and
 * GetRevitVersion read that static field, and OnShutdown or Cleanup clears it and detaches the
 * logout observer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.CollaborateBrowser.Services;


namespace Autodesk.Revit.UI.CollaborateBrowser
{
    class CollaborateBrowserApplication : IExternalApplication
    {
        /// <summary>
        /// Set only in bindingLaunchCmd_Executed after sign-in succeeds, and cleared by OnShutdown
        /// and Cleanup; until it is set, JournalComments writes nothing.
        /// </summary>
        static Autodesk.Revit.ApplicationServices.Application sApp = null;

        #region IExternalApplication Members

        public static string GetRevitVersion()
        {
            // Reads the stored application, so it depends on the launch command having run
            // successfully since startup or the last Cleanup.
            return sApp.VersionNumber;
        }
        /// <summary>
        /// Called here, the entry point for the application, to wire up registration of the commands
        /// </summary>
        /// <param name="app">Per Revit</param>
        /// <returns>Per Revit</returns>
        public Result OnStartup(UIControlledApplication app)
        {
            CollaborateUtils.Initialize(app.ControlledApplication);
            // Runs after the utilities are initialized; the result returned is the binding step's
            // result alone.
            Result result = RegisterRevitCommandHandlers(app);

            return result;
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            AdWebServicesBase AdWebServices = AdWebServicesBase.GetInstance();
            // Removes the observer that bindingLaunchCmd_Executed registers, looked up by the id
            // of the shared LogoutObserver instance.
            AdWebServices.RemoveObserver(LogoutObserver.GetInstance().GetId());

            sApp = null;
            return Result.Succeeded;
        }

        public static void Cleanup()
        {
            AdWebServicesBase AdWebServices = AdWebServicesBase.GetInstance();
            AdWebServices.RemoveObserver(LogoutObserver.GetInstance().GetId());

            // Release the reference to the application
            sApp = null;
        }

        # region internal member functions

        public static void JournalComments(string callersName, string content)
        {
            if (sApp != null)
            {
                // The prefix marks the entry's origin, for example "CollaborateBrowser:
                // ModelBrowser: Invalid cloud service ...".
                sApp.WriteJournalComment("CollaborateBrowser: " + callersName + ": " + content, true);
            }
        }

        #endregion

        public Result RegisterRevitCommandHandlers(UIControlledApplication revitApp)
        {
            // Looks up the command by its string id and creates an add-in binding, so Revit routes
            // that command's enable checks and its execution to the two handlers below.
            RevitCommandId launchCmd = RevitCommandId.LookupCommandId("ID_COLLABORATE_BROWSER");
            AddInCommandBinding bindingLaunchCmd = revitApp.CreateAddInCommandBinding(launchCmd);
            bindingLaunchCmd.Executed += new EventHandler<Autodesk.Revit.UI.Events.ExecutedEventArgs>(bindingLaunchCmd_Executed);
            bindingLaunchCmd.CanExecute += new EventHandler<Autodesk.Revit.UI.Events.CanExecuteEventArgs>(bindingLaunchCmd_CanExecute);

            return Result.Succeeded;
        }

        void bindingLaunchCmd_CanExecute(object sender, Autodesk.Revit.UI.Events.CanExecuteEventArgs e)
        {
            UIApplication revitApp = sender as UIApplication;
            UIDocument uiDoc = revitApp.ActiveUIDocument;
            // With no active document the command stays enabled, so the browser can be opened from
            // an empty session.
            if (null == uiDoc)
            {
                e.CanExecute = true;
                return;
            }

            // With a document open, only a model stored in the cloud enables the command.
            e.CanExecute = uiDoc.Document.IsModelInCloud;
        }

        void bindingLaunchCmd_Executed(object sender, Autodesk.Revit.UI.Events.ExecutedEventArgs e)
        {
            UIApplication revitApp = sender as UIApplication;

            AdWebServicesBase AdWebServices = AdWebServicesBase.GetInstance();
            AdWebServicesBaseUI AdWebUI = AdWebServicesBaseUI.GetInstance();
            // The logout observer is added on every launch, before the sign-in check.
            AdWebServices.AddObserver(LogoutObserver.GetInstance());

            // With no valid sign-in, the user is prompted; the launch stops if the prompt fails or
            // still leaves no valid sign-in.
            if (!ManageSSO.isLoginValid())
            {
                if (AdWebUI.Login() == false || ManageSSO.isLoginValid() == false)
                {
                    return;
                }
            }
            
            // Stored only after sign-in succeeds; decodeRevitLanguage reads this field on the next
            // line, so this assignment must stay before that call.
            sApp = revitApp.Application;

            MainWindow.GetInstance().ApplyLanguage(decodeRevitLanguage());
            MainWindow.GetInstance().TakeFocusAndRestore(revitApp.MainWindowExtents);
        }

        private string decodeRevitLanguage()
        {
            string browserResConvention;
            // For example, LanguageType.German gives "de-DE"; any language missing from the table
            // falls back to "en-US", as does LanguageType.Unknown.
            if (localizationMapping.TryGetValue(sApp.Language, out browserResConvention))
            {
                return browserResConvention;
            }

            return EnUS;
        }

        #region Localization

        // Revit's LanguageType values, mapping to the browser resource language names
        static Dictionary<Autodesk.Revit.ApplicationServices.LanguageType, string> localizationMapping
            = new Dictionary<Autodesk.Revit.ApplicationServices.LanguageType, string>
            {
                {LanguageType.English_USA, "en-US"},
                {LanguageType.German, "de-DE"},
                {LanguageType.Spanish, "es-ES"},
                {LanguageType.French, "fr-FR"},
                {LanguageType.Italian, "it-IT"},
                {LanguageType.Dutch, "nl"},
                {LanguageType.Chinese_Simplified, "zh-CN"},
                {LanguageType.Chinese_Traditional, "zh-TW"},
                {LanguageType.Japanese, "ja-JP"},
                {LanguageType.Korean, "ko-KR"},
                {LanguageType.Russian, "ru-RU"},
                {LanguageType.Czech, "cs-CZ"},
                {LanguageType.Polish, "pl-PL"},
                {LanguageType.Hungarian, "hu-HU"},
                {LanguageType.Brazilian_Portuguese, "pt-BR"},
                {LanguageType.Unknown, EnUS},
            };

        // expected external value
        const string EnUS = "en-US";

        #endregion

        #endregion
    }
}
