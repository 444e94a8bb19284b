/*
 * Reads hubs, projects and C4R models through the Forge client supplied by
 * Autodesk.Bcg.ApplicationServices.Context. GetHubs makes a single request. GetHubProjects fans
 * out one projects request per hub, and GetProjectModelGuids walks a project's folder tree; both
 * run through a ParallelTaskQueue created with MAX_PARALLEL_REQUESTS. Each request's task is
 * checked with CollaborateUtils.CheckRequestSuccess, and a failed one is skipped rather than
 * thrown, so results can be partial. Models are not returned: each one is passed to a
 * ModelFoundCallback as soon as its folder's response has been read.
 */
using Autodesk.C4R.Client;
using Autodesk.C4R.Client.Forge;
using Autodesk.C4R.Client.Forge.Model;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.JsonApi.Model;
using Autodesk.Bcg;
using Autodesk.RevitServer.Versioning;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;


using static Autodesk.Revit.UI.CollaborateBrowser.Services.ForgeClientHelper;

namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    internal static class ForgeClientHelper
    {
        /// <summary>
        /// One project from a hub. ProjectUrl is the id named by the resource's projectUrl
        /// relationship, or empty when the resource has none.
        /// </summary>
        public class ProjectInformation
        {
            public Project Project;
            public string ProjectUrl;
        }

        /// <summary>
        /// Filled in two steps by GetProjectModelGuids: first the lineage URN and display name from
        /// the item, then both GUIDs and the final name from its tip version.
        /// </summary>
        public class ModelInformation
        {
            public Urn LineageURN;
            public string ModelName;
            public Guid ProjectGuid;
            public Guid ModelGuid;
        }

        /// <summary>
        /// Called once per qualifying model. It runs after ConfigureAwait(false) awaits, so it can
        /// run on a thread-pool thread rather than the caller's thread.
        /// </summary>
        public delegate void ModelFoundCallback(ForgeClientHelper.ModelInformation info);

        /// <summary>
        /// Parallel count passed to each ParallelTaskQueue.Create call in this class.
        /// </summary>
        private const int MAX_PARALLEL_REQUESTS = 12;
        /// <summary>
        /// Values of the extension.type attribute that mark an item and a version as C4R models;
        /// resources with any other value are ignored.
        /// </summary>
        private const string C4R_ITEM_TYPE = "items:autodesk.bim360:C4RModel";
        private const string C4R_VERSION_TYPE = "versions:autodesk.bim360:C4RModel";

        /// <summary>
        /// Task.WhenAny on a single task waits for it to finish without rethrowing its fault, so a
        /// failed request yields an empty sequence instead of an exception.
        /// </summary>
        public static async Task<IEnumerable<Hub>> GetHubs()
        {
            CollaborateBrowserApplication.JournalComments("ForgeClientHelper.GetHubs", "get hubs");
            IForgeClient forgeClient = GetForgeClient();
            Task<GetHubsResponse> getHubsTask = forgeClient.GetHubsAsync(new GetHubsRequest());
            await Task.WhenAny(getHubsTask).ConfigureAwait(false);
            return !CollaborateUtils.CheckRequestSuccess("ForgeClientHelper.GetHubs", "get hubs", getHubsTask)
                ? Enumerable.Empty<Hub>()
                : getHubsTask.Result.Hubs;
        }

        /// <summary>
        /// Returns one pair of hub id and projects for each hub whose request succeeded. Hubs whose
        /// request failed are left out, so the list can be shorter than hubIds. With
        /// onlyWithC4RProject, projects with an empty Guid are dropped, so a hub can be paired with
        /// an empty list.
        /// </summary>
        public static async Task<IEnumerable<Tuple<string, IEnumerable<ProjectInformation>>>> GetHubProjects(IEnumerable<string> hubIds, bool onlyWithC4RProject)
        {
            CollaborateBrowserApplication.JournalComments("ForgeClientHelper.GetHubProjects", "get projects");
            // get the relevant clients
            IForgeClient forgeClient = Autodesk.Bcg.ApplicationServices.Context.GetForgeClient();

            using (ParallelTaskQueue<string, Task<GetProjectsResponse>> taskQueue = ParallelTaskQueue.Create<string, Task<GetProjectsResponse>>(MAX_PARALLEL_REQUESTS,
                (string hubId, CancellationToken token) =>
                    forgeClient.GetProjectsAsync(new GetProjectsRequest { HubId = hubId }, token)))
            {
                foreach (string hubId in hubIds)
                {
                    taskQueue.Enqueue(hubId);
                }

                List<Tuple<string, IEnumerable<ProjectInformation>>> foundProjects = new List<Tuple<string, IEnumerable<ProjectInformation>>>();

                while (!taskQueue.IsEmpty)
                {
                    // Dequeue returns the key that was enqueued together with its task, which is
                    // how each response stays tied to its hub id.
                    Tuple<string, Task<GetProjectsResponse>> task = await taskQueue.Dequeue().ConfigureAwait(false);
                    if (!CollaborateUtils.CheckRequestSuccess("ForgeClientHelper.GetHubProjects", "get projects", task.Item2))
                    {
                        continue;
                    }

                    // #11086: access to project url in old hubs fails
                    Dictionary<string, string> legacyProjects = new Dictionary<string, string>();
                    foreach (ApiResource resource in task.Item2.Result.Document.Resources)
                    {
                        // Dictionary.Add throws on a repeated resource id, and Single throws
                        // unless the relationship holds exactly one entry.
                        if (resource.Relationships.TryGetValue("projectUrl", out ApiRelationship projectRelationship))
                        {
                            legacyProjects.Add(resource.Id, projectRelationship.Data.Value.Single().Id);
                        }
                    }

                    List<ProjectInformation> c4rProjects = new List<ProjectInformation>();
                    foreach (Project project in task.Item2.Result.Projects)
                    {
                        if (onlyWithC4RProject && project.Guid == default(Guid))
                            continue;

                        // Projects without a projectUrl entry get an empty ProjectUrl rather than
                        // null.
                        if (!legacyProjects.TryGetValue(project.Id, out string projectUrl))
                        {
                            projectUrl = string.Empty;
                        }

                        c4rProjects.Add(new ProjectInformation
                        {
                            Project = project,
                            ProjectUrl = projectUrl
                        });
                    }

                    foundProjects.Add(Tuple.Create(task.Item1, c4rProjects as IEnumerable<ProjectInformation>));
                }

                return foundProjects;
            }
        }

        /// <summary>
        /// Walks every folder reachable from the project's top folders and calls callback for each
        /// C4R model whose tip version has a project GUID, a model GUID and a name. If the
        /// top-folder request fails, it returns without any callback. A failed folder request drops
        /// only that folder and the subfolders it would have revealed.
        /// </summary>
        public static async Task GetProjectModelGuids(string hubId, string projectId, ModelFoundCallback callback)
        {
            CollaborateBrowserApplication.JournalComments("ForgeClientHelper.GetProjectModelGuids", $"get hub '{hubId}' project '{projectId}' model guids");
            // get the relevant clients
            IForgeClient forgeClient = GetForgeClient();

            Task<GetTopFoldersResponse> topFoldersTask = forgeClient.GetTopFoldersAsync(new GetTopFoldersRequest { HubId = hubId, ProjectId = projectId });
            await Task.WhenAny(topFoldersTask).ConfigureAwait(false);
            if (!CollaborateUtils.CheckRequestSuccess("ForgeClientHelper.GetProjectModelGuids", "get top folders", topFoldersTask))
            {
                return;
            }

            using (ParallelTaskQueue<Urn, Task<GetFolderContentsResponse>> taskQueue = ParallelTaskQueue.Create<Urn, Task<GetFolderContentsResponse>>(MAX_PARALLEL_REQUESTS,
                (Urn folderUrn, CancellationToken token) => forgeClient.GetFolderContentsAsync(new GetFolderContentsRequest { ProjectId = projectId, FolderUrn = folderUrn }, token)))
            {
                // The queue starts with the top folders. Subfolders found below are pushed onto
                // the same queue, so the loop ends only once no response adds further folders.
                foreach (Folder folder in topFoldersTask.Result.Folders)
                {
                    taskQueue.Enqueue(Urn.FromString(folder.Id));
                }

                while (!taskQueue.IsEmpty)
                {
                    Tuple<Urn, Task<GetFolderContentsResponse>> task = await taskQueue.Dequeue().ConfigureAwait(false);
                    if (!CollaborateUtils.CheckRequestSuccess("ForgeClientHelper.GetProjectModelGuids", "get folder contents", task.Item2))
                    {
                        continue;
                    }

                    // Keyed by tip version id and rebuilt for each folder response, so a tip is
                    // matched only against versions included in that same response.
                    Dictionary<string, ModelInformation> lineages = new Dictionary<string, ModelInformation>();
                    foreach (ApiResource resource in task.Item2.Result.Document.Resources)
                    {
                        switch (resource.Type)
                        {
                            case "folders":
                                {
                                    taskQueue.Enqueue(Urn.FromString(resource.Id));
                                    break;
                                }

                            case "items":
                                {
                                    // An item qualifies only if it has the C4R extension type and
                                    // a tip relationship with data. Each tip entry of type
                                    // versions gets its own record.
                                    if ((string)resource.Attributes.SelectToken("extension.type") == C4R_ITEM_TYPE)
                                    {
                                        if (resource.Relationships.TryGetValue("tip", out ApiRelationship tipRelationship))
                                        {
                                            if (tipRelationship.Data.HasValue)
                                            {
                                                foreach (ApiResourceIdentifier tip in tipRelationship.Data.Value)
                                                {
                                                    if (tip.Type == "versions")
                                                    {
                                                        ModelInformation info = new ModelInformation
                                                        {
                                                            LineageURN = Urn.FromString(resource.Id)
                                                        };
                                                        // The display name comes from the included resource
                                                        // with the item's id. SingleOrDefault yields null
                                                        // when none matches, which leaves ModelName unset,
                                                        // and throws if more than one matches.
                                                        ApiResource resourceItem = task.Item2.Result.Document.Included.SingleOrDefault(t => t.Id.Equals(resource.Id));
                                                        if (resourceItem != null)
                                                        {
                                                            info.ModelName = resourceItem.Attributes["displayName"].ToString();
                                                        }

                                                        // Dictionary.Add throws if two items in one response
                                                        // name the same tip id.
                                                        lineages.Add(tip.Id, info);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    break;
                                }
                        }
                    }

                    // Second pass: a version is used only if it is a tip recorded above and
                    // carries the C4R version type.
                    foreach (ApiResource resource in task.Item2.Result.Document.Included)
                    {
                        if (resource.Type == "versions")
                        {
                            if (lineages.TryGetValue(resource.Id, out ModelInformation info))
                            {
                                if ((string)resource.Attributes.SelectToken("extension.type") == C4R_VERSION_TYPE)
                                {
                                    // Both GUIDs are parsed straight into the record. If the
                                    // project GUID fails to parse, the model GUID is not tried and
                                    // the model is skipped. For example, valid projectGuid and
                                    // modelGuid strings plus a name attribute fill both GUIDs,
                                    // replace the item's display name with the version's name, and
                                    // trigger the callback.
                                    if (Guid.TryParse((string)resource.Attributes.SelectToken("extension.data.projectGuid"), out info.ProjectGuid) &&
                                        Guid.TryParse((string)resource.Attributes.SelectToken("extension.data.modelGuid"), out info.ModelGuid))
                                    {
                                        // The lookup ignores case, so Name or NAME also match.
                                        // Without a name attribute, no callback is made.
                                        if (resource.Attributes.TryGetValue("name", StringComparison.OrdinalIgnoreCase, out JToken token))
                                        {
                                            info.ModelName = (string)token;
                                            callback(info);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same client source that GetHubProjects reads directly.
        /// </summary>
        private static IForgeClient GetForgeClient()
        {

            return Autodesk.Bcg.ApplicationServices.Context.GetForgeClient();

        }
    }
}
