// Stand-in for the cloud's state behind the management, versioning and docs services: one store,
// filled from the JSON data file named by COLLABORATE_CLOUD_DATA (else cloud.json beside this
// assembly) and held in memory for the life of the process. Every service stand-in reads and
// changes it under its lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.C4R.Client.Forge.Model;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using Autodesk.RevitServer.Versioning.Client.ObjectModel;
using Newtonsoft.Json;

namespace Stubs
{
    internal class CloudStore
    {
        public const string DataFileVariable = "COLLABORATE_CLOUD_DATA";

        private static readonly Lazy<CloudStore> instance = new Lazy<CloudStore>(Load);

        public static CloudStore Instance => instance.Value;

        public string User { get; set; }
        public bool HasAccess { get; set; }
        public Dictionary<string, bool> FeatureFlags { get; set; } = new Dictionary<string, bool>();
        public List<Hub> Hubs { get; set; } = new List<Hub>();
        public List<StoredProject> Projects { get; set; } = new List<StoredProject>();

        private static CloudStore Load()
        {
            string path = Environment.GetEnvironmentVariable(DataFileVariable);
            if (String.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetDirectoryName(typeof(CloudStore).Assembly.Location), "cloud.json");
            }
            return JsonConvert.DeserializeObject<CloudStore>(File.ReadAllText(path));
        }

        internal StoredProject FindProject(Guid projectId)
        {
            return Projects.FirstOrDefault(p => p.Id == projectId) ?? throw new KeyNotFoundException($"Unknown project {projectId}");
        }

        internal StoredModel FindModel(Guid projectId, Guid modelId)
        {
            return FindProject(projectId).Models.FirstOrDefault(m => m.Id == modelId) ?? throw new KeyNotFoundException($"Unknown model {modelId} in project {projectId}");
        }
    }

    internal class StoredProject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HubId { get; set; }
        /// <summary>The project's id in the hub's service; none leaves it without an external service.</summary>
        public string ServiceId { get; set; }
        public string Url { get; set; }
        public bool NeedsUpgrade { get; set; }
        public List<StoredModel> Models { get; set; } = new List<StoredModel>();
    }

    internal class StoredModel : Model
    {
        public List<ModelVersion> Versions { get; set; } = new List<ModelVersion>();
        /// <summary>The lineage that the docs item carries, where it is not the management record's.</summary>
        public string DocsLineageURN { get; set; }

        /// <summary>A copy for a caller, so that what it changes stays out of the store.</summary>
        internal Model Snapshot()
        {
            return new Model
            {
                Id = Id, Name = Name, LogicalPath = LogicalPath, LastUserEdited = LastUserEdited, LastTimeModified = LastTimeModified,
                Users = Users?.ToArray(), DeletedTime = DeletedTime, DeletedBy = DeletedBy, LineageURN = LineageURN
            };
        }
    }
}
