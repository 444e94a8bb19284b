// Stand-in for the docs service's client (Autodesk.C4R.Client.Forge and .Forge.Model,
// Autodesk.JsonApi.Model, Autodesk.Bcg): hubs, projects and folder contents as JSON:API
// documents, worked on the store of CloudStore.cs. A model's folders are those of its logical
// path, and the path's last part is the name of its versions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.C4R.Client;
using Autodesk.C4R.Client.Forge;
using Autodesk.C4R.Client.Forge.Model;
using Autodesk.JsonApi.Model;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Autodesk.JsonApi.Model
{
    public class ApiDocument
    {
        public IList<ApiResource> Resources { get; } = new List<ApiResource>();
        public IList<ApiResource> Included { get; } = new List<ApiResource>();
    }

    public class ApiResource
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public JObject Attributes { get; set; } = new JObject();
        public IDictionary<string, ApiRelationship> Relationships { get; } = new Dictionary<string, ApiRelationship>();
    }

    public class ApiRelationship
    {
        public ArraySegment<ApiResourceIdentifier>? Data { get; set; }
    }

    public class ApiResourceIdentifier
    {
        public string Id { get; set; }
        public string Type { get; set; }
    }
}

namespace Autodesk.C4R.Client
{
    public class Urn
    {
        private readonly string value;

        private Urn(string value)
        {
            this.value = value;
        }

        public static Urn FromString(string value)
        {
            return new Urn(value);
        }

        public override string ToString()
        {
            return value;
        }
    }
}

namespace Autodesk.C4R.Client.Forge.Model
{
    public class Hub
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>The management project's Guid; empty for a project without models.</summary>
        public Guid Guid { get; set; }
    }

    public class Folder
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class GetHubsRequest
    {
    }

    public class GetHubsResponse
    {
        public IEnumerable<Hub> Hubs { get; set; }
    }

    public class GetProjectsRequest
    {
        public string HubId { get; set; }
    }

    public class GetProjectsResponse
    {
        public ApiDocument Document { get; set; }
        public IEnumerable<Project> Projects { get; set; }
    }

    public class GetTopFoldersRequest
    {
        public string HubId { get; set; }
        public string ProjectId { get; set; }
    }

    public class GetTopFoldersResponse
    {
        public IEnumerable<Folder> Folders { get; set; }
    }

    public class GetFolderContentsRequest
    {
        public string ProjectId { get; set; }
        public Urn FolderUrn { get; set; }
    }

    public class GetFolderContentsResponse
    {
        public ApiDocument Document { get; set; }
    }
}

namespace Autodesk.C4R.Client.Forge
{
    public interface IForgeClient
    {
        Task<GetHubsResponse> GetHubsAsync(GetHubsRequest request, CancellationToken token = default(CancellationToken));
        Task<GetProjectsResponse> GetProjectsAsync(GetProjectsRequest request, CancellationToken token = default(CancellationToken));
        Task<GetTopFoldersResponse> GetTopFoldersAsync(GetTopFoldersRequest request, CancellationToken token = default(CancellationToken));
        Task<GetFolderContentsResponse> GetFolderContentsAsync(GetFolderContentsRequest request, CancellationToken token = default(CancellationToken));
    }

    internal class StoreForgeClient : IForgeClient
    {
        private const string FolderUrnPrefix = "urn:folder:";

        private static CloudStore Store => CloudStore.Instance;

        public Task<GetHubsResponse> GetHubsAsync(GetHubsRequest request, CancellationToken token = default(CancellationToken))
        {
            return Request(token, () => new GetHubsResponse { Hubs = Store.Hubs.ToList() });
        }

        /// <summary>The hub's projects; each project resource of the document holds its URL in a projectUrl relationship.</summary>
        public Task<GetProjectsResponse> GetProjectsAsync(GetProjectsRequest request, CancellationToken token = default(CancellationToken))
        {
            return Request(token, () =>
            {
                var projects = Store.Projects.Where(p => p.HubId == request.HubId && p.ServiceId != null).ToList();
                var response = new GetProjectsResponse
                {
                    Document = new ApiDocument(),
                    Projects = projects.Select(p => new Project { Id = p.ServiceId, Name = p.Name, Guid = p.Models.Count == 0 ? Guid.Empty : p.Id }).ToList()
                };
                foreach (StoredProject project in projects)
                {
                    var resource = new ApiResource { Id = project.ServiceId, Type = "projects" };
                    if (project.Url != null)
                    {
                        resource.Relationships["projectUrl"] = Relationship("links", project.Url);
                    }
                    response.Document.Resources.Add(resource);
                }
                return response;
            });
        }

        public Task<GetTopFoldersResponse> GetTopFoldersAsync(GetTopFoldersRequest request, CancellationToken token = default(CancellationToken))
        {
            return Request(token, () => new GetTopFoldersResponse
            {
                Folders = FindProject(request.ProjectId).Models.Select(FolderOf).Where(f => f.Length > 0).Select(f => f.Split('/')[0]).Distinct()
                    .Select(f => new Folder { Id = FolderUrnPrefix + f, Name = f }).ToList()
            });
        }

        /// <summary>The folder's sub-folders, and an item for each model in it, whose latest version is included.</summary>
        public Task<GetFolderContentsResponse> GetFolderContentsAsync(GetFolderContentsRequest request, CancellationToken token = default(CancellationToken))
        {
            return Request(token, () =>
            {
                string folder = request.FolderUrn.ToString().Substring(FolderUrnPrefix.Length);
                StoredProject project = FindProject(request.ProjectId);
                var document = new ApiDocument();
                foreach (string subFolder in project.Models.Select(FolderOf).Where(f => f.StartsWith(folder + "/")).Select(f => f.Substring(folder.Length + 1).Split('/')[0]).Distinct())
                {
                    document.Resources.Add(new ApiResource { Id = FolderUrnPrefix + folder + "/" + subFolder, Type = "folders" });
                }
                foreach (StoredModel model in project.Models.Where(m => FolderOf(m) == folder))
                {
                    string name = model.LogicalPath.Substring(model.LogicalPath.LastIndexOf('/') + 1);
                    string lineage = model.DocsLineageURN ?? model.LineageURN;
                    string versionId = lineage + "?version=" + model.Versions.Select(v => v.Version).DefaultIfEmpty().Max();
                    var item = new ApiResource
                    {
                        Id = lineage,
                        Type = "items",
                        Attributes = JObject.FromObject(new { displayName = name, extension = new { type = "items:autodesk.bim360:C4RModel" } })
                    };
                    item.Relationships["tip"] = Relationship("versions", versionId);
                    document.Resources.Add(item);
                    document.Included.Add(new ApiResource
                    {
                        Id = versionId,
                        Type = "versions",
                        Attributes = JObject.FromObject(new
                        {
                            name,
                            extension = new { type = "versions:autodesk.bim360:C4RModel", data = new { projectGuid = project.Id.ToString(), modelGuid = model.Id.ToString() } }
                        })
                    });
                }
                return new GetFolderContentsResponse { Document = document };
            });
        }

        private static Task<T> Request<T>(CancellationToken token, Func<T> work)
        {
            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                lock (Store)
                {
                    return work();
                }
            }, token);
        }

        private static StoredProject FindProject(string projectId)
        {
            return Store.Projects.FirstOrDefault(p => p.ServiceId == projectId) ?? throw new KeyNotFoundException($"Unknown project {projectId}");
        }

        /// <summary>"Project Files/Structure/Tower.rvt" lies in the folder "Project Files/Structure".</summary>
        private static string FolderOf(StoredModel model)
        {
            return model.LogicalPath.Substring(0, Math.Max(0, model.LogicalPath.LastIndexOf('/')));
        }

        private static ApiRelationship Relationship(string type, string id)
        {
            return new ApiRelationship { Data = new ArraySegment<ApiResourceIdentifier>(new[] { new ApiResourceIdentifier { Type = type, Id = id } }) };
        }
    }
}

namespace Autodesk.Bcg.ApplicationServices
{
    public static class Context
    {
        public static IForgeClient GetForgeClient()
        {
            return new StoreForgeClient();
        }
    }
}

namespace Autodesk.Bcg
{
    public static class Guard
    {
        public static void NonPositiveValue(int value, string name)
        {
            if (value < 1)
            {
                throw new ArgumentOutOfRangeException(name, value, "The value must be positive.");
            }
        }

        public static void IsNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
