/*
 * Shared helpers for the test classes. A static constructor points the environment at the tests'
 * testcloud.json and signs the shared ScriptHelper in. Page picks the cloud service on that same
 * singleton, and the other helpers poll publish status, capture console output and parse the JSON
 * the page returns. Every test uses one ScriptHelper and one store, so parallel test runs are
 * turned off for the whole assembly.
 */
using System;
using System.IO;
using System.Threading;
using Autodesk.Revit.UI.CollaborateBrowser;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CollaborateBrowser.Tests
{
    /// <summary>The page's window.external, signed in, over the tests' own data file.</summary>
    static class Cloud
    {
        /// <summary>
        /// Ids as they stand in testcloud.json: the first three are passed as project ids and the
        /// rest as model ids. Unknown is a model id the data lacks, used to make calls fail. Being
        /// consts, they are copied into the tests, so reading them does not run the static
        /// constructor.
        /// </summary>
        public const string Pier = "11111111-0000-0000-0000-000000000001";
        public const string Wharf = "11111111-0000-0000-0000-000000000003";
        public const string Quay = "11111111-0000-0000-0000-000000000004";
        public const string PierArch = "22222222-0000-0000-0000-000000000001";
        public const string PierStr = "22222222-0000-0000-0000-000000000002";
        public const string PierOld = "22222222-0000-0000-0000-000000000003";
        public const string PierSite = "22222222-0000-0000-0000-000000000004";
        public const string WharfModel = "22222222-0000-0000-0000-000000000005";
        public const string QuayModel = "22222222-0000-0000-0000-000000000006";
        public const string Unknown = "22222222-0000-0000-0000-0000000000ff";
        /// <summary>
        /// The name the signed-in user is expected to leave on deletes and publishes.
        /// </summary>
        public const string User = "tess@example.com";

        /// <summary>
        /// Runs once, the first time a test calls Page, PollPublishStatus, Printed or Json. The
        /// variable is set before requestLogin, so the first ScriptHelper call already finds it.
        /// </summary>
        static Cloud()
        {
            Environment.SetEnvironmentVariable("COLLABORATE_CLOUD_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testcloud.json"));
            ScriptHelper.GetInstance().requestLogin();
        }

        /// <summary>
        /// Every call returns the same instance and switches its service, so each test calls Page
        /// first. The service stays set for later tests until another Page call changes it.
        /// </summary>
        public static ScriptHelper Page(string cloudService = "Bim360Team")
        {
            ScriptHelper page = ScriptHelper.GetInstance();
            page.SetCloudServiceId(cloudService);
            return page;
        }

        /// <summary>Polls as the page does until the background call has left its status.</summary>
        public static string PollPublishStatus(string modelId)
        {
            // 100 tries 50 ms apart give the background call about five seconds, on whichever
            // service Page last chose. A null return means it never left a status. An exception
            // thrown by getPublishModelStatus is not caught here and reaches the test.
            for (int i = 0; i < 100; i++)
            {
                string status = ScriptHelper.GetInstance().getPublishModelStatus(modelId);
                if (status != null)
                {
                    return status;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>What the action prints on standard output.</summary>
        public static string Printed(Action action)
        {
            // Console.Out is process-wide, so the finally restores it even when the action throws.
            // Anything another thread writes meanwhile is captured too.
            TextWriter output = Console.Out;
            var written = new StringWriter();
            Console.SetOut(written);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(output);
            }
            return written.ToString();
        }

        public static JToken Json(string json)
        {
            // A null json throws, so a poll that timed out fails the test at this call rather than
            // later.
            return JToken.Parse(json);
        }
    }
}
