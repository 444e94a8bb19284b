/*
 * Wraps a versioning client in blocking methods that read a model's version history, restore a
 * model to an earlier version, and read or trigger publishing state. Each method follows the same
 * steps. It calls ServiceHelper.getCredentials and writes a start entry through
 * CollaborateBrowserApplication.JournalComments. It then starts a client call with
 * ManageSSO.getSignedUrl as the URL callback and reads the task's result, mostly as JSON text
 * through ServiceHelper.getJSONFromTask. CollaborateUtils.CheckRequestSuccess decides the outcome:
 * a failed check returns null, nothing or an empty sequence, and a passed check is journaled and
 * returned. Any exception is journaled with the request details and rethrown.
 */
using Autodesk.RevitServer.Versioning.Client;
using Autodesk.RevitServer.Versioning.Client.ObjectModel;
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Bcg;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Collaborate;

namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    internal class VersioningServiceClient
    {
        /// <summary>
        /// Created once in the constructor and shared by every request method; the instance keeps
        /// no other state.
        /// </summary>
        private readonly IVersioningClient versioningClient;

        public VersioningServiceClient()
        {
            // A new factory is made per instance, so each VersioningServiceClient holds its own
            // client.
            VersioningClientFactory factory = new VersioningClientFactory();
            this.versioningClient = factory.CreateVersioningClient();
        }

        /// <summary>
        /// Get the versioning list for specific model
        /// </summary>
        public String getModelVersions(Guid projectId, Guid modelId, Int32 orderBy, Int32 offset, Int32 limit)
        {
            // Built before the try so the start, success and exception entries all carry the same
            // details, e.g. "model: <id> orderBy:1 offset:0 limit:20".
            String requestDebugMessage = "model: " + modelId + " orderBy:" + orderBy + " offset:" + offset + " limit:" + limit;
            Object result = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getCredentials();
            try
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getModelVersions", "Start getting model versions for " + requestDebugMessage);
                // orderBy is cast to ModelHistoryOrder without a range check, so an int with no
                // matching member still reaches the client; offset and limit pass through
                // unchanged for paging.
                var modelHistoryQueryCriteria = new ModelHistoryQueryCriteria((ModelHistoryOrder)orderBy, offset, limit);
                // getSignedUrl is handed over as a method group rather than called here.
                var task = this.versioningClient.GetModelVersionsAsync(projectId, modelId, modelHistoryQueryCriteria, ManageSSO.getSignedUrl);
                // The JSON is read before the success check, but it is only returned when
                // CheckRequestSuccess passes for the same task.
                String jsonResult = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getJSONFromTask(task);
                if (!CollaborateUtils.CheckRequestSuccess<ModelHistoryQueryResult>("VersioningServiceClient.getModelVersions", String.Format("get model '{0}' in project '{1}' versions", modelId, projectId), task))
                {
                    // A failed request yields null instead of an exception, so callers must test
                    // the result.
                    return null;
                }
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getModelVersions", "Success to get model versions for " + requestDebugMessage);
                return jsonResult;
            }
            catch (Exception ex)
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getModelVersions", "Exception occurs on getting versions for " + requestDebugMessage + ", details are " + ex.Message);
                // A bare throw keeps the original stack trace after the failure has been
                // journaled.
                throw;
            }
        }

        /// <summary>
        /// RestoreToModelVersion
        /// </summary>
        /// <param name="restoreToVersion">this value is the next export version</param>
        public void restoreToModelVersion(Guid projectId, Guid modelId, Int32 restoreToVersion)
        {
            object obj = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getCredentials();
            // The journal shows restoreToVersion - 1 because the parameter is the next export
            // version; passing 5 logs "to version 4", while the client call and the check
            // description both use 5.
            String requestDebugMessage = "model: " + modelId + " to version " + (restoreToVersion - 1);
            try
            {
                Autodesk.Revit.UI.CollaborateBrowser.CollaborateBrowserApplication.JournalComments("VersioningServiceClient.restoreToModelVersion", "Start restoring " + requestDebugMessage);
                var task = this.versioningClient.RestoreModelVerion(projectId, modelId, restoreToVersion, Autodesk.Revit.DB.Collaborate.ManageSSO.getSignedUrl);
                // Wait blocks until the restore ends and wraps any fault in an AggregateException,
                // which the first catch handles.
                task.Wait();
                if (!CollaborateUtils.CheckRequestSuccess<System.Net.Http.HttpResponseMessage>
                    ("VersioningServiceClient.restoreToModelVersion",
                    String.Format("restore model '{0}' in project '{1}' to version '{2}'", modelId, projectId, restoreToVersion),
                    task))
                {
                    // A failed check just returns, so this void method gives callers no value to
                    // tell failure from success.
                    return;
                }
                Autodesk.Revit.UI.CollaborateBrowser.CollaborateBrowserApplication.JournalComments("VersioningServiceClient.restoreToModelVersion", "Success to restore " + requestDebugMessage);
            }
            catch (System.AggregateException ex)
            {
                Autodesk.Revit.UI.CollaborateBrowser.CollaborateBrowserApplication.JournalComments("VersioningServiceClient.restoreToModelVersion", "Aggregate exception occurs on restoring " + requestDebugMessage + ", details are " + ex.Message);
                // Rethrows the inner exception so callers see the underlying error type rather
                // than the AggregateException from Wait.
                throw ex.InnerException;
            }
            catch (Exception ex)
            {
                // Covers exceptions raised outside Wait, such as from the client call or the check
                // itself.
                Autodesk.Revit.UI.CollaborateBrowser.CollaborateBrowserApplication.JournalComments("VersioningServiceClient.restoreToModelVersion", "Exception occurs on restoring " + requestDebugMessage + ", details are " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Asks the service to publish the model's latest version and returns the
        /// ModelVersionPublishResult as JSON text, or null when the check fails.
        /// </summary>
        public String publishModelLatestVersion(Guid projectId, Guid modelId)
        {
            object obj = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getCredentials();
            String requestDebugMessage = "model: " + modelId;
            try
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.publishModelLatestVersion", "Start publishing " + requestDebugMessage);
                var task = this.versioningClient.PublishModelLatestVersionAsync(projectId, modelId, Autodesk.Revit.DB.Collaborate.ManageSSO.getSignedUrl);
                String jsonResult = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getJSONFromTask(task);
                if (!CollaborateUtils.CheckRequestSuccess<ModelVersionPublishResult>("VersioningServiceClient.publishModelLatestVersion",
                    String.Format("publish model '{0}' in project '{1}' to latest version", modelId, projectId),
                        task))
                {
                    return null;
                }
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.publishModelLatestVersion", "Success to publish " + requestDebugMessage);
                return jsonResult;
            }
            catch (Exception ex)
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.publishModelLatestVersion", "Exception occurs on publishing " + requestDebugMessage + ", details are " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns JSON for the project's dictionary of model ids to publish results, or null when
        /// the check fails; getModelsNeedingPublish issues the same client call.
        /// </summary>
        public String getAllModelsPublishInfo(Guid projectId)
        {
            object obj = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getCredentials();
            String requestDebugMessage = "project:" + projectId;
            try
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getAllModelsPublishInfo", "Start getting all models publish info in " + requestDebugMessage);
                var task = this.versioningClient.GetAllPublicModelStatusAsync(projectId, Autodesk.Revit.DB.Collaborate.ManageSSO.getSignedUrl);
                String jsonResult = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getJSONFromTask(task);
                if (!CollaborateUtils.CheckRequestSuccess<IDictionary<Guid, ModelVersionPublishResult>>("VersioningServiceClient.getAllModelsPublishInfo",
                    String.Format("get all models publish information in project '{0}'", projectId),
                    task))
                {
                    return null;
                }
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getAllModelsPublishInfo", "Success to get all models publish info in " + requestDebugMessage);
                return jsonResult;
            }
            catch (Exception ex)
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getAllModelsPublishInfo", "Exception occurs on getAllModelsPublishInfo " + requestDebugMessage + ", details are " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// version defaults to -1 and is passed to the client as is; the journal records it, e.g.
        /// "model:&lt;id&gt; version:-1".
        /// </summary>
        public String getModelVersionPublishInfo(Guid projectId, Guid modelId, int version = -1)
        {
            object obj = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getCredentials();
            String requestDebugMessage = "model:" + modelId + " version:" + version;
            try
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getModelVersionPublishInfo", "Start getting model publish info for " + requestDebugMessage);
                var task = this.versioningClient.GetSpecificPublishedModelVersionInfo(projectId, modelId,version, Autodesk.Revit.DB.Collaborate.ManageSSO.getSignedUrl);
                String jsonResult = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getJSONFromTask(task);
                if (!CollaborateUtils.CheckRequestSuccess<ModelVersionPublishResult>("VersioningServiceClient.getModelVersionPublishInfo",
                    String.Format("get model '{0}' in project '{1}' version publish info", modelId, projectId),
                    task))
                {
                    return null;
                }
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getModelVersionPublishInfo", "Success to get specific models publish info for " + requestDebugMessage);
                return jsonResult;
            }
            catch (Exception ex)
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getModelVersionPublishInfo", "Exception occurs on getModelVersionPublishInfo for " + requestDebugMessage + ", details are " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads the same model-to-publish-result dictionary as getAllModelsPublishInfo but returns
        /// the ids of models whose result is null, instead of JSON.
        /// </summary>
        public IEnumerable<Guid> getModelsNeedingPublish(Guid projectId)
        {
            object obj = Autodesk.Revit.DB.Collaborate.Services.ServiceHelper.getCredentials();
            String requestDebugMessage = "project:" + projectId;
            try
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getAllModelNamesPublished", "Start getting all models publish info in " + requestDebugMessage);
                var task = this.versioningClient.GetAllPublicModelStatusAsync(projectId, Autodesk.Revit.DB.Collaborate.ManageSSO.getSignedUrl);
                // task.Result blocks here, and a fault surfaces as an AggregateException caught
                // below. The Where/Select query is deferred, so the dictionary is only filtered
                // when the caller enumerates the returned sequence.
                var models = task.Result.Where(x => x.Value == null).Select(x => x.Key);
                if (!CollaborateUtils.CheckRequestSuccess<IDictionary<Guid, ModelVersionPublishResult>>
                    ("VersioningServiceClient.getModelsNeedingPublish", String.Format("get models needing publish in project '{0}'", projectId), task))
                {
                    // A failed check gives an empty sequence rather than null, unlike the
                    // JSON-returning methods.
                    return Enumerable.Empty<Guid>();
                }
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getAllModelNamesPublished", "Success to get all models publish info in " + requestDebugMessage);
                return models;
            }
            catch (Exception ex)
            {
                CollaborateBrowserApplication.JournalComments("VersioningServiceClient.getAllModelNamesPublished", "Exception occurs on getAllModelsPublishInfo " + requestDebugMessage + ", details are " + ex.Message);
                throw;
            }
        }
    }
}
