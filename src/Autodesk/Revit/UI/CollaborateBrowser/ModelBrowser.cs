/*
 * Exposes a single scriptable helper whose public methods take and return strings, mostly GUID
 * text or JSON, and forward them to management and versioning service clients. A stored
 * cloud-service choice decides how projects and models are fetched. Under Bim360Docs, projects
 * come from hubs, project ids are JSON pairs of hub and project id, and model details are fetched
 * in a task queue. Otherwise, results come straight from the management client. Publish and
 * publish-info requests run asynchronously through delegate BeginInvoke. Their completion callback
 * stores each JSON result or exception in a static, locked dictionary, which the script polls
 * through getPublishModelStatus, and each entry is removed when it is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;

using Autodesk.RevitServer.Management.Client;
using Autodesk.RevitServer.Versioning.Client;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Services;
using Autodesk.Revit.UI.CollaborateBrowser.Services;

using System.Threading;
using System.Windows;
namespace Autodesk.Revit.UI.CollaborateBrowser
{
    /// <summary>
    /// Shape of the JSON returned by the publish and publish-info calls; the callback reads only
    /// ModelGuid from it, to key the stored result.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    class PublishedModelStatus
    {
        [System.Runtime.Serialization.DataMember]
        public string ModelGuid { get; private set; }
        [System.Runtime.Serialization.DataMember]
        public string Publisher { get; private set; }
        [System.Runtime.Serialization.DataMember]
        public string Status { get; private set; }
        [System.Runtime.Serialization.DataMember]
        public string Time { get; private set; }
        [System.Runtime.Serialization.DataMember]
        public int Version { get; private set; }
        public PublishedModelStatus() { }
    }

    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public class ScriptHelper
    {
        // Lock object
        static object lockObj = new object();
        /// <summary>
        /// Keyed by model id text; each value holds either the raw JSON result or the exception
        /// from a background call, never both. It is written by AsyncCall_IsCompeleted on callback
        /// threads and drained by getPublishModelStatus, always under lockObj.
        /// </summary>
        static Dictionary<string, Tuple<string, Exception>> PublishedModelStatus = new Dictionary<string, Tuple<string, Exception>>();

        private Autodesk.Revit.DB.Collaborate.Services.ManagementServiceClient client;
        private Autodesk.Revit.UI.CollaborateBrowser.Services.VersioningServiceClient versioningClient;
        private static ScriptHelper instance;

        [System.Runtime.Serialization.DataContract]
        private class MashedHubProjectId
        {
            [System.Runtime.Serialization.DataMember]
            public string HubId { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string ProjectId { get; set; }
            public string Serialize()
            {
                return ServiceHelper.convertJSON(this);
            }
            public static MashedHubProjectId Parse(string value)
            {
                return ServiceHelper.parseJSON<MashedHubProjectId>(value);
            }
        }

        [System.Runtime.Serialization.DataContract]
        private class JavascriptProject
        {
            [System.Runtime.Serialization.DataMember]
            public string Id { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string Name { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string Type { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string HubId { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string ProjectId { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string ProjectUrl { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        private class JavascriptModel
        {
            [System.Runtime.Serialization.DataMember]
            public Guid Id { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string Name { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string LogicalPath { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string LastUserEdited { get; set; }
            [System.Runtime.Serialization.DataMember]
            public DateTime LastTimeModified { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string[] Users { get; set; }
            [System.Runtime.Serialization.DataMember]
            public DateTime? DeletedTime { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string DeletedBy { get; set; }
            [System.Runtime.Serialization.DataMember]
            public Guid ProjectId { get; set; }
            /// <summary>
            /// Copies the service model field by field; ProjectId comes from the argument because
            /// the service model supplies none here.
            /// </summary>
            public static JavascriptModel Create(Autodesk.RevitServer.Management.Client.ObjectModel.Model model, Guid projectGuid)
            {
                return new JavascriptModel
                {
                    Id = model.Id,
                    Name = model.Name,
                    LogicalPath = model.LogicalPath,
                    LastUserEdited = model.LastUserEdited,
                    LastTimeModified = model.LastTimeModified,
                    Users = model.Users,
                    DeletedTime = model.DeletedTime,
                    DeletedBy = model.DeletedBy,
                    ProjectId = projectGuid
                };
            }
        }

        //A singleton class to allow access to Publish and Access services from JavaScript.

        public string CurrentLanguage
        {
            // Read by loadTranslations to choose the strings file, so it must be set before
            // translations are loaded.
            get;
            set;
        }
        public static ScriptHelper GetInstance()
        {
            // Created lazily on the first call; every later call returns the same instance and its
            // two clients.
            if (instance == null)
            {
                instance = new ScriptHelper();
            }
            return instance;
        }

        private ScriptHelper()
        {
            client = new ManagementServiceClient();
            versioningClient = new VersioningServiceClient();
        }

        // Forge DM Feature
        public bool IsForgeDmFeatureEnabled()
        {
            return CollaborateHelper.GetInstance().IsForgeDmFeatureEnabled();
        }

        // Determine if using Forge DM service
        // Otherwise, Team still uses RSM service client
        public bool UseForgeDmService()
        {
            // CloudServiceId defaults to Bim360Team, the first enum value, until SetCloudServiceId
            // selects Bim360Docs.
            return CloudServiceId == CloudService.Bim360Docs;
        }
        private enum CloudService
        {
            Bim360Team,
            Bim360Docs
        }
        private CloudService CloudServiceId { get; set; }
        public string GetCloudServiceId()
        {
            return CloudServiceId.ToString();
        }
        public void SetCloudServiceId(string serviceId)
        {
            switch (serviceId)
            {
                case "Bim360Team":
                    CloudServiceId = CloudService.Bim360Team;
                    break;
                case "Bim360Docs":
                    CloudServiceId = CloudService.Bim360Docs;
                    break;
                default:
                    // Any other string, including null, is journaled and falls back to Bim360Team
                    // rather than throwing.
                    CollaborateBrowserApplication.JournalComments("ModelBrowser", $"Invalid cloud service {serviceId} requested, reverting to Bim360Team");
                    CloudServiceId = CloudService.Bim360Team;
                    break;
            }
        }

        /// <summary>
        /// Contextual help launcher
        /// </summary>
        /// <param name="contextId"></param>
        public void launchHelp(string contextId)
        {
            ContextualHelp help = new ContextualHelp(ContextualHelpType.ContextId, contextId);
            help.Launch();
        }

        public void requestLogin()
        {
            AdWebServicesBaseUI.GetInstance().Login();
        }

        /// <summary>
        /// Check if user has access to service
        /// </summary>
        /// <returns></returns>
        public bool checkAccess()
        {
            return client.checkAccess();
        }

        public string getProjects()
        {
            var projects = new List<JavascriptProject>();

            // Both branches block on asynchronous calls, so this method returns only when all
            // project data is in hand.
            if (UseForgeDmService())
            {
                var hubs = ForgeClientHelper.GetHubs().ConfigureAwait(false).GetAwaiter().GetResult();
                // Only hubs whose id starts with "b." are kept; projects in other hubs are never
                // listed.
                var supportedHubs = hubs.Select(x => x.Id).Where(id => id.StartsWith("b."));

                var projectsByHub = ForgeClientHelper.GetHubProjects(supportedHubs, true).ConfigureAwait(false).GetAwaiter().GetResult();

                foreach (var p in projectsByHub)
                {
                    var hubId = p.Item1;
                    foreach (var projInfo in p.Item2)
                    {
                        // The serialized pair becomes the project's Id, which later calls pass
                        // back into getProjectModelData.
                        var mashedId = new MashedHubProjectId { HubId = hubId, ProjectId = projInfo.Project.Id };
                        var converted = new JavascriptProject
                        {
                            Id = mashedId.Serialize(),
                            Name = projInfo.Project.Name,
                            Type = "ForgeDm", // Indicates this can only be updated by uploading local model
                            HubId = hubId,
                            ProjectId = projInfo.Project.Id,
                            ProjectUrl = projInfo.ProjectUrl,
                        };

                        projects.Add(converted);
                    }
                }
            }
            else
            {
                var getProjectsTask = client.getProjectsAsync();
                var projectsData = getProjectsTask.ConfigureAwait(false).GetAwaiter().GetResult();

                foreach (var project in projectsData)
                {
                    // Single throws unless the project has exactly one external service.
                    var externalService = project.ExternalServices.Single();
                    // The hub id is read from the service's Data dictionary under the key "hubId"
                    // and cast to string.
                    var hubId = (string)((Dictionary<string, object>)externalService.Data)["hubId"];

                    var converted = new JavascriptProject
                    {
                        Id = project.Id.ToString(),
                        Name = project.Name,
                        Type = "A360",
                        HubId = hubId,
                        ProjectId = externalService.Id,
                        ProjectUrl = String.Format(Constants.A360ProjectUrlSchema, hubId, externalService.Id),
                    };

                    projects.Add(converted);
                }
            }

            return ServiceHelper.convertJSON(projects);
        }

        /// <summary>
        /// Gets the projects that need to be upgraded.
        /// </summary>
        /// <returns>json serialized ProjectUpgradeData object</returns>
        public String getUpgradeProjects()
        {
            return client.getUpgradeProjects();
        }

        /// <summary>
        /// Gets the names of the models of a project that need to be published.
        /// </summary>
        /// <param name="projectId">The project ID</param>
        /// <returns>json serialized list of model names</returns>
        public string getModelsNeedingPublish(string projectId)
        {
            Guid projectGuid = new Guid(projectId);
            // Names are returned in the order of the versioning client's GUID list; a GUID with no
            // entry in the project's name map is skipped.
            var modelGuids = versioningClient.getModelsNeedingPublish(projectGuid);
            var modelNames = client.getProjectModelNames(projectGuid);
            IList<string> names = new List<string>();
            foreach (var modelGuid in modelGuids)
            {
                string name;
                if (modelNames.TryGetValue(modelGuid, out name))
                {
                    names.Add(name);
                }
            }
            return ServiceHelper.convertJSON(typeof(IEnumerable<string>), names);
        }

        public bool checkFeatureFlag(string featureFlagName, bool defaultResult)
        {
            // Blocks on the asynchronous flag check until it completes.
            return CollaborateHelper.GetInstance().CheckFeatureFlag(featureFlagName, defaultResult, null).Result;
        }

        /// <summary>
        /// Transitions a project to RDS2.
        /// </summary>
        /// <param name="guidString">The RDS project ID</param>
        /// <returns></returns>
        public string upgradeProject(string guidString)
        {
            Guid projectGuid = new Guid(guidString);
            return client.upgradeProject(projectGuid);
        }

        // guidStringOrMashedHubProjectId is a MashedHubProjectId for Forge cloud
        public string getProjectModelData(string guidStringOrMashedHubProjectId)
        {
            Guid projectGuid;
            // GUID text selects the management client path; any other text is treated as a
            // serialized MashedHubProjectId, and Parse handles it.
            if (Guid.TryParse(guidStringOrMashedHubProjectId, out projectGuid))
            {
                return client.getProjectModelsData(projectGuid);
            }
            else
            {
                // Each queued item is turned into a getModelAsync call for its project and model
                // GUIDs; 12 is passed as the queue's first argument.
                var getModelsQueue = ParallelTaskQueue.Create<ForgeClientHelper.ModelInformation, Task<Autodesk.RevitServer.Management.Client.ObjectModel.Model>>(
                                        12,
                                        (model, token) => client.getModelAsync(model.ProjectGuid, model.ModelGuid)
                                     );

                var mashedProject = MashedHubProjectId.Parse(guidStringOrMashedHubProjectId);
                // The enumeration callback queues each model as it is found, so fetches can start
                // before the listing finishes; this call blocks until the listing is complete.
                ForgeClientHelper.GetProjectModelGuids(mashedProject.HubId, mashedProject.ProjectId,
                    model =>
                    {
                        getModelsQueue.Enqueue(model);
                    }).ConfigureAwait(false).GetAwaiter().GetResult();

                var modelData = new List<Tuple<ForgeClientHelper.ModelInformation, Autodesk.RevitServer.Management.Client.ObjectModel.Model>>();

                // Each entry is drained in turn; Dequeue yields the model information with its
                // finished task.
                while (!getModelsQueue.IsEmpty)
                {
                    var execution = getModelsQueue.Dequeue().ConfigureAwait(false).GetAwaiter().GetResult();
                    var model = execution.Item1;
                    var task = execution.Item2;
                    // Cancelled or faulted fetches are journaled and left out, so one failed model
                    // does not stop the rest from being returned.
                    if (task.IsCanceled)
                    {
                        CollaborateBrowserApplication.JournalComments("ModelBrowser", $"Unable to get model {model.ModelGuid} (project {model.ProjectGuid}), task cancelled.");
                    }
                    else if (task.IsFaulted)
                    {
                        // Only the first inner exception of the task's aggregate is journaled.
                        var error = task.Exception.InnerException;
                        CollaborateBrowserApplication.JournalComments("ModelBrowser", $"Unable to get model {model.ModelGuid} (project {model.ProjectGuid}), {error.GetType().FullName}: '{error.Message}'");
                    }
                    else
                    {
                        modelData.Add(Tuple.Create(model, task.Result));
                    }
                }

                var result = new List<JavascriptModel>();
                foreach (var modelPair in modelData)
                {
                    var modelInfo = modelPair.Item1;
                    var modelDetail = modelPair.Item2;
                    // A model is kept only when the listed lineage URN, as a string, equals the
                    // one on the fetched detail.
                    if(modelInfo.LineageURN.ToString() == modelDetail.LineageURN) // Extra validation
                    {
                        // The name from the listing replaces the fetched model's name before
                        // conversion.
                        modelDetail.Name = modelInfo.ModelName;
                        result.Add(JavascriptModel.Create(modelDetail, modelInfo.ProjectGuid));
                    }
                }

                return ServiceHelper.convertJSON(result);
            }
        }

        /// <summary>
        /// Gets model data for the selected model.
        /// </summary>
        /// <param name="projectId">The project ID</param>
        /// <param name="modelId">The model ID</param>
        /// <param name="modelName">The model name to report, if not blank</param>
        /// <returns>json serialized Model</returns>
        public String getModel(string projectId, string modelId, string modelName)
        {
            if (UseForgeDmService())
            {
                var projectGuid = new Guid(projectId);
                var model = client.getModelAsync(projectGuid, new Guid(modelId)).ConfigureAwait(false).GetAwaiter().GetResult();
                // A blank or whitespace-only modelName keeps the service's name.
                if (!String.IsNullOrWhiteSpace(modelName))
                {
                    model.Name = modelName;
                }
                return ServiceHelper.convertJSON(JavascriptModel.Create(model, projectGuid));
            }
            else
            {
                // This path returns the client's string unchanged.
                var model = client.getModel(new Guid(projectId), new Guid(modelId));
                return model;
            }
        }

        public string renameModel(string projectId, string modelId, string name)
        {
            return client.renameModel(new Guid(projectId), new Guid(modelId), name);
        }

        public void deleteModel(string projectId, string modelId)
        {
            client.deleteModel(new Guid(projectId), new Guid(modelId));
        }

        public string relinquishElements(string projectId, string modelId, string users)
        {
            // An empty string gives an empty array; otherwise the text is split on commas, for
            // example "a,b" gives two users.
            string[] usersWithoutEmpties = (users.Length == 0) ? new string[] {} : users.Split(',');

            // Both paths set the model's borrowing users to the given list; only the hub path
            // converts the result to this class's JSON shape.
            if (UseForgeDmService())
            {
                var projectGuid = new Guid(projectId);
                var model = client.setModelBorrowingUsersAsync(projectGuid, new Guid(modelId), usersWithoutEmpties).ConfigureAwait(false).GetAwaiter().GetResult();
                return ServiceHelper.convertJSON(JavascriptModel.Create(model, projectGuid));
            }
            else
            {
                return client.setModelBorrowingUsers(new Guid(projectId), new Guid(modelId), usersWithoutEmpties);
            }
        }
        
        /// 
        /// Recover the model from deleted status
        /// 
        /// Project ID
        /// Model ID
        public void recoverModel(string projectId, string modelId)
        {
            client.recoverModel(new Guid(projectId), new Guid(modelId));
        }

        /// <summary>
        /// Gets the versions of a Model.
        /// </summary>
        /// <param name="projectId">The project ID</param>
        /// <param name="modelId">The model ID</param>
        /// <param name="orderBy">The orderBy value, corresponding to values of the ModelVersionOrderBy enum</param>
        /// <param name="offset">The index of the first version returned in results</param>
        /// <param name="limit">The number of versions to return</param>
        /// <returns>json serialized ModelVersionsData object</returns>
        public String getModelVersions(string projectId, string modelId, int orderBy, int offset, int limit)
        {
            // Arguments pass through unchanged apart from GUID parsing; invalid GUID text throws
            // before any service call.
            return versioningClient.getModelVersions(new Guid(projectId), new Guid(modelId), orderBy, offset, limit);
        }

        /// <summary>
        /// Restores a model to a particular version.
        /// </summary>
        /// <param name="projectId">The project ID</param>
        /// <param name="modelId">The model ID</param>
        /// <param name="restoreToVersion">The version to restore to</param>
        public void restoreToModelVersion(string projectId, string modelId, int restoreToVersion)
        {
            versioningClient.restoreToModelVersion(new Guid(projectId), new Guid(modelId), restoreToVersion);
        }

        /// <summary>
        /// Gets all models published info
        /// </summary>
        /// <param name="projectId"></param>
        /// <returns></returns>
        public string getAllModelsPublishInfo(string projectId)
        {
            return versioningClient.getAllModelsPublishInfo(new Guid(projectId));
        }
        /// <summary>
        /// Starts getting the publish info of a Model version.
        /// </summary>
        /// <param name="projectId">The project ID</param>
        /// <param name="modelId">The model ID</param>
        public void getModelVersionPublishInfo(string projectId, string modelId, int version)
        {
            // Returns immediately; the result arrives later through AsyncCall_IsCompeleted and is
            // read with getPublishModelStatus.
            StartGettingModelVersionPublishInfo del = new StartGettingModelVersionPublishInfo(startGettingModelVersionPublishInfo);
            // The state tuple carries the model id, for keying errors, and the delegate, which the
            // callback needs to call EndInvoke.
            Tuple<string, StartGettingModelVersionPublishInfo> Para = new Tuple<string, StartGettingModelVersionPublishInfo>(modelId, del);
            AsyncCallback AsyncCallbackRef = new AsyncCallback(AsyncCall_IsCompeleted);
            // BeginInvoke runs startGettingModelVersionPublishInfo on a worker thread, then
            // invokes the callback with the tuple as AsyncState.
            del.BeginInvoke(projectId, modelId, version, AsyncCallbackRef, Para);
        }

        /// <summary>
        /// Runs on the worker thread; the JSON it returns becomes the value passed to EndInvoke in
        /// the callback.
        /// </summary>
        private string startGettingModelVersionPublishInfo(string projectId, string modelId, int version)
        {
            return versioningClient.getModelVersionPublishInfo(new Guid(projectId), new Guid(modelId), version);
        }

        /// <summary>
        /// Publishes the latest version of a Model.
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="modelId"></param>
        public void publishModelLatestVersion(string projectId, string modelId)
        {
            // Same asynchronous pattern as getModelVersionPublishInfo, with a delegate type of its
            // own, so the callback can tell the two apart by the state tuple's type.
            StartPublishingModelLatestVersion del = new StartPublishingModelLatestVersion(startPublishingModelLatestVersion);
            Tuple<string, StartPublishingModelLatestVersion> Para = new Tuple<string, StartPublishingModelLatestVersion>(modelId, del);
            AsyncCallback AsyncCallbackRef = new AsyncCallback(AsyncCall_IsCompeleted);
            del.BeginInvoke(projectId, modelId, AsyncCallbackRef, Para);
        }

        private string startPublishingModelLatestVersion(string projectId, string modelId)
        {
            return versioningClient.publishModelLatestVersion(new Guid(projectId), new Guid(modelId));
        }

        /// <summary>
        /// return publish model status
        /// </summary>
        /// <param name="modelId"></param>
        /// <returns></returns>
        public string getPublishModelStatus(string modelId)
        {
            // Shares the lock with the callback, so a read never sees a half-written entry.
            lock (lockObj)
            {
                string result = null;
                // With no entry yet, the method returns null; the script is expected to poll
                // again.
                if (PublishedModelStatus.ContainsKey(modelId))
                {
                    Exception ex = PublishedModelStatus[modelId].Item2;
                    if (ex == null)
                    {
                        result = PublishedModelStatus[modelId].Item1;
                        // The entry is removed once read, so each result is returned a single
                        // time.
                        PublishedModelStatus.Remove(modelId);
                    }
                    else
                    {
                        // A stored failure is also removed before rethrowing, so it is raised only
                        // once.
                        PublishedModelStatus.Remove(modelId);
                        //Exception lost inner exception with BeginInvoke, please refer to comment of delegate EndInvoke.
                        throw ex;
                    }
                        
                }
                return result;
            }
        }

        /// <summary>
        /// clear status dictionary
        /// </summary>
        public void clearPublishedModelStatus()
        {
            // Any exception during clearing is swallowed.
            try
            {
                lock (lockObj)
                {
                    PublishedModelStatus.Clear();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Opens an arbitrary URL.
        /// </summary>
        /// <param name="url"></param>
        public void OpenLink(string url)
        {
            ServiceHelper.OpenURL(url);
        }

        public void openA360ProjectLink(string projectUrl)
        {
            // Project URLs for this route go through a redirect helper, while
            // openBim360ProjectLink opens its URL directly.
            ServiceHelper.OxygenRedirectToUrl(projectUrl);
        }

        public void openBim360ProjectLink(string projectUrl)
        {
            ServiceHelper.OpenURL(projectUrl);
        }

        public string loadTranslations()
        {
            var executing = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // For example, CurrentLanguage "de-DE" gives
            // BrowserResources\js\CollaboratorBrowserStrings_de-DE.json beside the executing
            // assembly.
            var subpath = $"\\BrowserResources\\js\\CollaboratorBrowserStrings_{CurrentLanguage}.json";
            var path = $"{executing}{subpath}";
            // Throws if no strings file exists for the current language.
            var text = File.ReadAllText(path);
            return text;
        }

        /// <summary>
        /// get all published status of a project
        /// </summary>
        /// <param name="projectId"></param>
        public void getAllPublishedStatus(string projectId)
        {
            // The model data is fetched and its result discarded.
            getProjectModelData(projectId);
        }
        #region private member functions

        private delegate string StartPublishingModelLatestVersion(string projectId, string modelId);
        private delegate string StartGettingModelVersionPublishInfo(string projectId, string modelId, int version);
        /// <summary>
        /// Completion callback for both BeginInvoke calls; it runs on the worker thread, not the
        /// caller's.
        /// </summary>
        private void AsyncCall_IsCompeleted(IAsyncResult ret)
        {
            if (ret == null)
            {
                return;
            }
            // Set before EndInvoke, so a failure thrown by the service call can still be stored
            // under this model's id.
            string modelId = null;
            try
            {
                string jsonData;
                // A tuple with the publish delegate type means a publishModelLatestVersion call;
                // anything else is treated as a publish-info call.
                var arg = ret.AsyncState as Tuple<string, StartPublishingModelLatestVersion>;
                if (arg != null)
                {
                    modelId = arg.Item1;
                    jsonData = arg.Item2.EndInvoke(ret);
                    // If service call returns an exception instead of output JSON string, EndInvoke may return null even when the call is completed.
                }
                else
                {
                    var param = ret.AsyncState as Tuple<string, StartGettingModelVersionPublishInfo>;
                    modelId = param.Item1;
                    jsonData = param.Item2.EndInvoke(ret);
                }

                // A success is keyed by the ModelGuid inside the returned JSON, not by the modelId
                // from the state tuple.
                var status = ServiceHelper.parseJSON<PublishedModelStatus>(jsonData);
                lock (lockObj)
                {
                    // The indexer overwrites any earlier entry for the same model, so only the
                    // latest result is kept.
                    PublishedModelStatus[status.ModelGuid] = new Tuple<string, Exception>(jsonData, null);
                }
            }
            //EndInvoke does not guarantee that nested inner exceptions of BeginInvoke are transferred.
            //Here we need use try-catch to catch exception. Otherwise the status of related model will be lost forever.
            catch (Exception ex)
            {
                // If the exception came before the model id was read, there is no key, and nothing
                // is stored.
                if (modelId != null)
                {
                    lock (lockObj)
                    {
                        PublishedModelStatus[modelId] = new Tuple<string, Exception>(null, ex);
                    }
                }
            }
        }

        #endregion
    }
}
