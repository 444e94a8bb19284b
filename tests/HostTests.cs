/*
 * Tests the application's start-up and shut-down against the host stubs. It covers the command
 * bound at start-up, the sign-out observer removed at shut-down, and the journal and help output,
 * which are captured by swapping the console writers.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.CollaborateBrowser;
using Autodesk.Revit.UI.CollaborateBrowser.Services;
using Xunit;

namespace CollaborateBrowser.Tests
{
    public class HostTests
    {
        [Fact]
        public void StartUpBindsTheCommandThatRunsWithoutADocumentOrOnACloudModel()
        {
            var controlled = new UIControlledApplication();
            // The host is built from the same controlled application, so it sees the command
            // binding made at start-up.
            Assert.Equal(Result.Succeeded, new CollaborateBrowserApplication().OnStartup(controlled));
            var host = new UIApplication(controlled);
            RevitCommandId command = RevitCommandId.LookupCommandId("ID_COLLABORATE_BROWSER");

            // With no active document the command may be posted. With an active document, it may
            // be posted only if the model is in the cloud.
            Assert.True(host.CanPostCommand(command));
            host.ActiveUIDocument = new UIDocument { Document = new Document { IsModelInCloud = true } };
            Assert.True(host.CanPostCommand(command));
            host.ActiveUIDocument = new UIDocument { Document = new Document { IsModelInCloud = false } };
            Assert.False(host.CanPostCommand(command));
        }

        [Fact]
        public void ShutDownRemovesTheObserverAndNoJournalIsWrittenWithoutALaunch()
        {
            var application = new CollaborateBrowserApplication();
            var controlled = new UIControlledApplication();
            application.OnStartup(controlled);
            Guid observer = LogoutObserver.GetInstance().GetId();
            // The observer is added by hand first, so the later check shows that shut-down removed
            // it rather than that it was never added.
            AdWebServicesBase.GetInstance().AddObserver(LogoutObserver.GetInstance());

            Assert.Equal(Result.Succeeded, application.OnShutdown(controlled));

            Assert.False(AdWebServicesBase.GetInstance().HasObserver(observer));
            TextWriter journal = Console.Error;
            var written = new StringWriter();
            // Console.Error is swapped and restored in finally, as Printed does for standard
            // output.
            Console.SetError(written);
            try
            {
                CollaborateBrowserApplication.JournalComments("test", "dropped");
            }
            finally
            {
                Console.SetError(journal);
            }
            // No journal text is written, since this application was started but never launched.
            Assert.Equal("", written.ToString());
            Assert.Throws<NullReferenceException>(() => CollaborateBrowserApplication.GetRevitVersion());
        }

        [Fact]
        public void LaunchHelpOpensTheContext()
        {
            // Printed captures the help page opening on standard output, and that output must name
            // the context passed in.
            Assert.Contains("publish.help", Cloud.Printed(() => ScriptHelper.GetInstance().launchHelp("publish.help")));
        }
    }
}
