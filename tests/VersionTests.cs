/*
 * Tests versions and publishing through the page. Publishing and publish-info calls run in the
 * background. getPublishModelStatus hands out a model's status once and then gives null, and a
 * failure is thrown from that read instead. The tests rely on fresh data, since restores and
 * publishes stay in the store.
 */
using System;
using System.Linq;
using System.Threading;
using Autodesk.Revit.UI.CollaborateBrowser;
using Newtonsoft.Json.Linq;
using Xunit;
using static CollaborateBrowser.Tests.Cloud;

namespace CollaborateBrowser.Tests
{
    public class VersionTests
    {
        [Fact]
        public void VersionsAreOrderedAndPaged()
        {
            // With three versions, a page of one at offset 1 gives version 2 in either order.
            // TotalCount counts all versions, not just the page.
            JToken page = Json(Page().getModelVersions(Pier, PierArch, 1, 1, 1));

            Assert.Equal(3, (int)page["TotalCount"]);
            Assert.Equal(new[] { 2 }, page["Versions"].Select(v => (int)v["Version"]));
        }

        [Fact]
        public void RestoringAddsAVersionRestoredFromTheOneBeforeTheNext()
        {
            ScriptHelper page = Page();
            // restoreToVersion is the next version number: 2 restores from 2 − 1 = 1 and adds
            // version latest + 1 = 2, since the model had only version 1.
            page.restoreToModelVersion(Pier, PierStr, 2);

            // A page of one at offset 0 returns the new version 2, so order 1 lists newest first.
            JToken latest = Json(page.getModelVersions(Pier, PierStr, 1, 0, 1))["Versions"][0];
            Assert.Equal(2, (int)latest["Version"]);
            Assert.Equal("Restored from version 1", (string)latest["Comment"]);
        }

        [Fact]
        public void PublishingReportsItsStatusOnceWhenTheBackgroundCallHasEnded()
        {
            ScriptHelper page = Page();
            // Nothing is waiting before the publish starts.
            Assert.Null(page.getPublishModelStatus(PierSite));
            page.publishModelLatestVersion(Pier, PierSite);

            JToken status = Json(PollPublishStatus(PierSite));
            Assert.Equal(User, (string)status["Publisher"]);
            // The model has one version, so publishing the latest reports 1.
            Assert.Equal(1, (int)status["Version"]);
            // The poll already handed the status out, so it is gone now.
            Assert.Null(page.getPublishModelStatus(PierSite));
            // The dictionary comes back as a list of Key and Value pairs.
            Assert.Contains(Json(page.getAllModelsPublishInfo(Pier)), m => (string)m["Key"] == PierSite && (string)m["Value"]["Publisher"] == User);
        }

        [Fact]
        public void AFailedPublishIsThrownOnceByTheStatus()
        {
            ScriptHelper page = Page();
            page.publishModelLatestVersion(Pier, Unknown);

            // Unknown is not in the project, so the background call fails and the poll rethrows
            // that failure.
            Assert.NotNull(Record.Exception(() => PollPublishStatus(Unknown)));
            Assert.Null(page.getPublishModelStatus(Unknown));
        }

        [Fact]
        public void ClearingDropsTheStatusThatWaits()
        {
            ScriptHelper page = Page();
            page.publishModelLatestVersion(Wharf, WharfModel);
            // Waits until the store shows the model published, at most 100 × 50 ms.
            for (int i = 0; i < 100 && Json(page.getAllModelsPublishInfo(Wharf))[0]["Value"].Type == JTokenType.Null; i++)
            {
                Thread.Sleep(50);
            }
            // The store is marked inside the background request before it returns, so the page
            // gets extra time to record its status before the clear.
            Thread.Sleep(500);

            page.clearPublishedModelStatus();

            Assert.Null(page.getPublishModelStatus(WharfModel));
        }

        [Fact]
        public void AVersionsPublishInfoIsReported()
        {
            ScriptHelper page = Page();
            // The info arrives through the same one-time publish status that a publish uses.
            page.getModelVersionPublishInfo(Pier, PierArch, 1);

            JToken info = Json(PollPublishStatus(PierArch));
            Assert.Equal("Published", (string)info["Status"]);
            // Version 1 carries the publisher recorded in the data; nothing is published by this
            // test.
            Assert.Equal("ann", (string)info["Publisher"]);
        }

        [Fact]
        public void ModelsNeedingPublishAreNamedLeavingOutThoseWithoutAName()
        {
            // Models without a name are left out of this list, so none of the names may be empty.
            string[] names = Json(Page().getModelsNeedingPublish(Pier)).Select(n => (string)n).ToArray();

            Assert.Contains("Pier Str", names);
            Assert.DoesNotContain("Pier Arch", names);
            Assert.All(names, name => Assert.False(String.IsNullOrEmpty(name)));
        }
    }
}
