/*
 * Tests the page with the Bim360Docs service, whose projects carry JSON ids naming a hub and a
 * project, and checks that those ids lead back to the store's own project and model ids. The last
 * test drives ParallelTaskQueue directly. Its factory counts calls in flight and parks each one on
 * a TaskCompletionSource that the test releases, so the peak count shows whether the queue's limit
 * held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI.CollaborateBrowser;
using Autodesk.Revit.UI.CollaborateBrowser.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static CollaborateBrowser.Tests.Cloud;

namespace CollaborateBrowser.Tests
{
    public class DocsTests
    {
        [Fact]
        public void DocsProjectsAreThoseOfDocsHubsThatHaveModels()
        {
            // Quay does not appear here although the Team listing has four projects. The names are
            // sorted, so listing order is not tested.
            JToken projects = Json(Page("Bim360Docs").getProjects());

            Assert.Equal(new[] { "Pier", "Wharf" }, projects.Select(p => (string)p["Name"]).OrderBy(n => n));
            JToken pier = projects.Single(p => (string)p["Name"] == "Pier");
            Assert.Equal("ForgeDm", (string)pier["Type"]);
            Assert.Equal("https://docs.example.com/pier", (string)pier["ProjectUrl"]);
            // A project without a Docs link gives an empty string, not null.
            Assert.Equal("", (string)projects.Single(p => (string)p["Name"] == "Wharf")["ProjectUrl"]);
            // Id is a string holding JSON, so it is parsed before the comparison.
            Assert.Equal(new JObject { ["HubId"] = "b.hub", ["ProjectId"] = "b.pier" }, JObject.Parse((string)pier["Id"]));
        }

        [Fact]
        public void DocsModelsAreFoundInNestedFoldersUnderTheirVersionNames()
        {
            ScriptHelper page = Page("Bim360Docs");
            // The id is the JSON string from getProjects, handed back unchanged.
            string pier = (string)Json(page.getProjects()).Single(p => (string)p["Name"] == "Pier")["Id"];

            JToken models = Json(page.getProjectModelData(pier));

            Assert.Equal(new[] { "Pier.rvt", "PierStr.rvt", "Site.rvt" }, models.Select(m => (string)m["Name"]).OrderBy(n => n));
            // Each model still reports the store's project GUID rather than the Docs id it was
            // asked by.
            Assert.All(models, m => Assert.Equal(Pier, (string)m["ProjectId"]));
            // No result is checked; the call only has to accept a Docs id without throwing.
            page.getAllPublishedStatus(pier);
        }

        [Fact]
        public void ADocsModelIsShownUnderTheNameGivenAndItsBorrowersAreSet()
        {
            ScriptHelper page = Page("Bim360Docs");
            // The third argument is the name shown. A blank one, such as a single space, falls
            // back to the stored name.
            Assert.Equal("Site.rvt", (string)Json(page.getModel(Pier, PierSite, "Site.rvt"))["Name"]);
            Assert.Equal("Pier Site", (string)Json(page.getModel(Pier, PierSite, " "))["Name"]);

            // relinquishElements returns the model as JSON with its new borrower list.
            JToken model = Json(page.relinquishElements(Pier, PierSite, "ann"));

            Assert.Equal(new[] { "ann" }, model["Users"].Select(u => (string)u));
            Assert.Equal(Pier, (string)model["ProjectId"]);
        }

        [Fact]
        public void TheQueueRunsNoMoreThanItsLimitAndHandsOutEveryContext()
        {
            // One completion source per context. A started call ends only after the test completes
            // its source.
            var pending = new Dictionary<int, TaskCompletionSource<int>>();
            int running = 0, most = 0;
            CancellationToken given = default(CancellationToken);
            var queue = ParallelTaskQueue.Create<int, Task<int>>(2, (context, token) =>
            {
                given = token;
                // running counts calls started and not yet ended, and most keeps its peak. A third
                // call started before one of the first two ended would make most 3.
                most = Math.Max(most, ++running);
                pending[context] = new TaskCompletionSource<int>();
                // ExecuteSynchronously lowers running on the thread that completes the source,
                // before TrySetResult returns.
                return pending[context].Task.ContinueWith(t => { running--; return t.Result; }, TaskContinuationOptions.ExecuteSynchronously);
            });
            for (int i = 0; i < 5; i++)
            {
                queue.Enqueue(i);
            }
            var handedOut = new List<int>();
            while (!queue.IsEmpty)
            {
                Task<Tuple<int, Task<int>>> next = queue.Dequeue();
                // A copy is walked because completing a call can start the next one, whose factory
                // call adds to pending while the loop runs. TrySetResult skips sources completed
                // in earlier rounds, where SetResult would throw.
                foreach (TaskCompletionSource<int> source in pending.Values.ToList())
                {
                    source.TrySetResult(0);
                }
                // Result blocks until the dequeued call has ended. The contexts are sorted
                // afterwards, so the test checks that each comes out once, not their order.
                handedOut.Add(next.Result.Item1);
            }

            Assert.Equal(2, most);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, handedOut.OrderBy(c => c));
            queue.Dispose();
            // given holds the token of the last factory call, and disposing the queue must have
            // cancelled it.
            Assert.True(given.IsCancellationRequested);
            // A limit of 0 and a null factory are both rejected at creation.
            Assert.Throws<ArgumentOutOfRangeException>(() => ParallelTaskQueue.Create<int, Task>(0, (c, t) => Task.CompletedTask));
            Assert.Throws<ArgumentNullException>(() => ParallelTaskQueue.Create<int, Task>(1, null));
        }
    }
}
