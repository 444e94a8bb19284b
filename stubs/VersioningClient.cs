// Stand-in for the versioning service's client (Autodesk.RevitServer.Versioning.Client and
// .ObjectModel): versions, restores and publishing, worked on the store of CloudStore.cs. Each
// request is signed with the signer it is handed, so none runs while signed out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.RevitServer.Versioning.Client.ObjectModel;
using Stubs;

namespace Autodesk.RevitServer.Versioning.Client.ObjectModel
{
    public enum ModelHistoryOrder { Ascending, Descending }

    public class ModelHistoryQueryCriteria
    {
        public ModelHistoryQueryCriteria(ModelHistoryOrder order, int offset, int limit)
        {
            Order = order;
            Offset = offset;
            Limit = limit;
        }

        public ModelHistoryOrder Order { get; }
        public int Offset { get; }
        public int Limit { get; }
    }

    public class ModelVersion
    {
        public int Version { get; set; }
        public string User { get; set; }
        public DateTime Time { get; set; }
        public string Comment { get; set; }
        public string PublishedBy { get; set; }
        public DateTime? PublishedTime { get; set; }
    }

    public class ModelHistoryQueryResult
    {
        public int TotalCount { get; set; }
        public List<ModelVersion> Versions { get; set; }
    }

    public class ModelVersionPublishResult
    {
        public string ModelGuid { get; set; }
        public string Publisher { get; set; }
        public string Status { get; set; }
        public string Time { get; set; }
        public int Version { get; set; }
    }
}

namespace Autodesk.RevitServer.Versioning.Client
{
    public interface IVersioningClient
    {
        Task<ModelHistoryQueryResult> GetModelVersionsAsync(Guid projectId, Guid modelId, ModelHistoryQueryCriteria criteria, Func<string, string> signer);
        Task<HttpResponseMessage> RestoreModelVerion(Guid projectId, Guid modelId, int restoreToVersion, Func<string, string> signer);
        Task<ModelVersionPublishResult> PublishModelLatestVersionAsync(Guid projectId, Guid modelId, Func<string, string> signer);
        Task<ModelVersionPublishResult> GetSpecificPublishedModelVersionInfo(Guid projectId, Guid modelId, int version, Func<string, string> signer);
        Task<IDictionary<Guid, ModelVersionPublishResult>> GetAllPublicModelStatusAsync(Guid projectId, Func<string, string> signer);
    }

    public class VersioningClientFactory
    {
        public IVersioningClient CreateVersioningClient()
        {
            return new StoreVersioningClient();
        }
    }

    internal class StoreVersioningClient : IVersioningClient
    {
        private static CloudStore Store => CloudStore.Instance;

        public Task<ModelHistoryQueryResult> GetModelVersionsAsync(Guid projectId, Guid modelId, ModelHistoryQueryCriteria criteria, Func<string, string> signer)
        {
            return Request(signer, $"projects/{projectId}/models/{modelId}/history", () =>
            {
                List<ModelVersion> versions = Store.FindModel(projectId, modelId).Versions;
                var ordered = criteria.Order == ModelHistoryOrder.Descending ? versions.OrderByDescending(v => v.Version) : versions.OrderBy(v => v.Version);
                return new ModelHistoryQueryResult { TotalCount = versions.Count, Versions = ordered.Skip(criteria.Offset).Take(criteria.Limit).ToList() };
            });
        }

        /// <summary>restoreToVersion is the next version number: the model's new latest version is restored from the one before it.</summary>
        public Task<HttpResponseMessage> RestoreModelVerion(Guid projectId, Guid modelId, int restoreToVersion, Func<string, string> signer)
        {
            return Request(signer, $"projects/{projectId}/models/{modelId}/restore/{restoreToVersion}", () =>
            {
                StoredModel model = Store.FindModel(projectId, modelId);
                int source = restoreToVersion - 1;
                if (!model.Versions.Any(v => v.Version == source))
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound) { ReasonPhrase = $"Model {modelId} has no version {source}" };
                }
                model.Versions.Add(new ModelVersion { Version = Latest(model).Version + 1, User = Store.User, Time = DateTime.UtcNow, Comment = $"Restored from version {source}" });
                return new HttpResponseMessage(HttpStatusCode.OK);
            });
        }

        public Task<ModelVersionPublishResult> PublishModelLatestVersionAsync(Guid projectId, Guid modelId, Func<string, string> signer)
        {
            return Request(signer, $"projects/{projectId}/models/{modelId}/publish", () =>
            {
                StoredModel model = Store.FindModel(projectId, modelId);
                ModelVersion latest = Latest(model);
                latest.PublishedBy = Store.User;
                latest.PublishedTime = DateTime.UtcNow;
                return PublishResult(model, latest);
            });
        }

        /// <summary>The publish result of that version; -1 is the latest.</summary>
        public Task<ModelVersionPublishResult> GetSpecificPublishedModelVersionInfo(Guid projectId, Guid modelId, int version, Func<string, string> signer)
        {
            return Request(signer, $"projects/{projectId}/models/{modelId}/publish/{version}", () =>
            {
                StoredModel model = Store.FindModel(projectId, modelId);
                ModelVersion found = version == -1 ? Latest(model) : model.Versions.FirstOrDefault(v => v.Version == version)
                    ?? throw new KeyNotFoundException($"Model {modelId} has no version {version}");
                return PublishResult(model, found);
            });
        }

        /// <summary>Each model's last publish, null for one never published.</summary>
        public Task<IDictionary<Guid, ModelVersionPublishResult>> GetAllPublicModelStatusAsync(Guid projectId, Func<string, string> signer)
        {
            return Request(signer, $"projects/{projectId}/publish", () =>
                (IDictionary<Guid, ModelVersionPublishResult>)Store.FindProject(projectId).Models.ToDictionary(m => m.Id, m =>
                {
                    ModelVersion published = m.Versions.Where(v => v.PublishedBy != null).OrderBy(v => v.Version).LastOrDefault();
                    return published == null ? null : PublishResult(m, published);
                }));
        }

        private static Task<T> Request<T>(Func<string, string> signer, string path, Func<T> work)
        {
            return Task.Run(() =>
            {
                signer(path);
                lock (Store)
                {
                    return work();
                }
            });
        }

        private static ModelVersion Latest(StoredModel model)
        {
            return model.Versions.OrderBy(v => v.Version).Last();
        }

        private static ModelVersionPublishResult PublishResult(StoredModel model, ModelVersion version)
        {
            return new ModelVersionPublishResult
            {
                ModelGuid = model.Id.ToString(),
                Publisher = version.PublishedBy,
                Status = version.PublishedBy == null ? "NotPublished" : "Published",
                Time = version.PublishedTime?.ToString("o"),
                Version = version.Version
            };
        }
    }
}
