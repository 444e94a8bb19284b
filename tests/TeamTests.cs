/*
 * Tests the page with its default Bim360Team service over the shared store: flags, project and
 * model listings, renames, deletes, relinquishing and links. Most tests change the store and leave
 * it changed for the rest of the run. Only the broken project is taken out again.
 */
using System;
using System.Linq;
using Autodesk.Revit.UI.CollaborateBrowser;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;
using static CollaborateBrowser.Tests.Cloud;

namespace CollaborateBrowser.Tests
{
    public class TeamTests
    {
        [Fact]
        public void FeatureFlagsAndAccessFollowTheCloud()
        {
            ScriptHelper page = Page();
            Assert.True(page.IsForgeDmFeatureEnabled());
            // A flag that is set off wins over the default. A flag the data lacks gives the
            // default passed in.
            Assert.False(page.checkFeatureFlag("Off", true));
            Assert.True(page.checkFeatureFlag("Missing", true));
            Assert.True(page.checkAccess());
        }

        [Fact]
        public void ProjectsAreListedWithTheirUrls()
        {
            JToken projects = Json(Page().getProjects());

            JToken quay = projects.Single(p => (string)p["Name"] == "Quay");
            // Unlike Docs, a Team project's id is the plain GUID.
            Assert.Equal(Quay, (string)quay["Id"]);
            Assert.Equal("A360", (string)quay["Type"]);
            Assert.Equal("https://team.example.com/g/hubs/a.hub/projects/a.quay", (string)quay["ProjectUrl"]);
            // Team lists four projects where Docs lists only two.
            Assert.Equal(4, projects.Count());
        }

        [Fact]
        public void AProjectWithoutExactlyOneExternalServiceFailsTheListing()
        {
            // ExternalServices is left unset, so this project does not have exactly one external
            // service.
            var broken = new StoredProject { Id = Guid.NewGuid(), Name = "Broken" };
            // The store is changed under the lock that the stubs take on CloudStore.Instance, so
            // no background request sees the list mid-change.
            lock (CloudStore.Instance)
            {
                CloudStore.Instance.Projects.Add(broken);
            }
            try
            {
                Assert.Throws<InvalidOperationException>(() => Page().getProjects());
            }
            finally
            {
                // The project is removed in finally, so later tests list the usual projects even
                // when the assertion fails.
                lock (CloudStore.Instance)
                {
                    CloudStore.Instance.Projects.Remove(broken);
                }
            }
        }

        [Fact]
        public void AnUpgradedProjectLeavesTheUpgradeList()
        {
            ScriptHelper page = Page();
            Assert.Contains(Json(page.getUpgradeProjects()), p => (string)p["Id"] == Quay);

            page.upgradeProject(Quay);

            Assert.DoesNotContain(Json(page.getUpgradeProjects()), p => (string)p["Id"] == Quay);
        }

        [Fact]
        public void AProjectsModelsAreListed()
        {
            JToken models = Json(Page().getProjectModelData(Pier));

            // The ids are compared in order, so the listing must keep the store's model order.
            Assert.Equal(new[] { PierArch, PierStr, PierOld, PierSite }, models.Select(m => (string)m["Id"]));
            Assert.Equal("Files/Arch/Pier.rvt", (string)models[0]["LogicalPath"]);
        }

        [Fact]
        public void ARenamedModelShowsItsNewNameAndAnUnknownOneFails()
        {
            ScriptHelper page = Page();
            page.renameModel(Quay, QuayModel, "Quay Offices");

            // An empty name falls back to the stored one, which is now the new name.
            Assert.Equal("Quay Offices", (string)Json(page.getModel(Quay, QuayModel, ""))["Name"]);
            // ThrowsAny accepts any exception type; the test only requires the message to name the
            // unknown id.
            Exception error = Assert.ThrowsAny<Exception>(() => page.renameModel(Quay, Unknown, "Nothing"));
            Assert.Contains(Unknown, error.Message);
        }

        [Fact]
        public void ADeletedModelShowsWhenAndByWhomUntilItIsRecovered()
        {
            ScriptHelper page = Page();
            page.deleteModel(Pier, PierSite);
            JToken deleted = Json(page.getProjectModelData(Pier)).Single(m => (string)m["Id"] == PierSite);
            Assert.Equal(User, (string)deleted["DeletedBy"]);
            Assert.NotEqual(JTokenType.Null, deleted["DeletedTime"].Type);

            page.recoverModel(Pier, PierSite);
            JToken recovered = Json(page.getModel(Pier, PierSite, ""));
            // The keys stay present with a JSON null value. If they were left out, the indexer
            // would give null and .Type would throw.
            Assert.Equal(JTokenType.Null, recovered["DeletedBy"].Type);
            Assert.Equal(JTokenType.Null, recovered["DeletedTime"].Type);
        }

        [Fact]
        public void RelinquishingSetsTheBorrowersKeepingEmptyMiddleItems()
        {
            ScriptHelper page = Page();
            // The list is split on commas. "a,,b" keeps its empty middle item, while an empty
            // string gives no borrowers rather than one empty name.
            Assert.Equal(new[] { "a", "", "b" }, Json(page.relinquishElements(Pier, PierSite, "a,,b"))["Users"].Select(u => (string)u));
            Assert.Empty(Json(page.relinquishElements(Pier, PierSite, ""))["Users"]);
            // getModel shows that the cleared list was stored, not only returned.
            Assert.Empty(Json(page.getModel(Pier, PierSite, ""))["Users"]);
        }

        [Fact]
        public void LinksOpenInTheSystemsBrowserAndTeamProjectsSignedIn()
        {
            ScriptHelper page = Page();
            string printed = Printed(() =>
            {
                page.OpenLink("https://help.example.com/a");
                page.openBim360ProjectLink("https://docs.example.com/pier");
                page.openA360ProjectLink("https://team.example.com/quay");
            });
            // Only the Team link is signed: the stub appends ?signedBy= with the user escaped, so
            // @ becomes %40, and it uses ? because the URL had no query. Each line's prefix is
            // stripped and blank lines are dropped.
            Assert.Equal(new[] { "https://help.example.com/a", "https://docs.example.com/pier", "https://team.example.com/quay?signedBy=tess%40example.com" },
                printed.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Replace("Browser opened at ", "")));
        }
    }
}
