// Stand-in for the host's collaboration services layer (Autodesk.Revit.DB.Collaborate and
// .Services): CollaborateUtils, CollaborateHelper, Constants, ServiceHelper and a
// ManagementServiceClient that works on the store of CloudStore.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using Stubs;

namespace Autodesk.Revit.DB.Collaborate
{
    public static class CollaborateUtils
    {
        /// <summary>The stand-in's services need nothing from the host.</summary>
        public static void Initialize(ControlledApplication application)
        {
        }

        /// <summary>
        /// True when the task ran to completion and, for an HTTP response, its status is a success;
        /// else writes why to standard error, the host's journal here.
        /// </summary>
        public static bool CheckRequestSuccess<T>(string caller, string action, Task<T> task)
        {
            string why;
            if (task.Status == TaskStatus.RanToCompletion)
            {
                var response = task.Result as HttpResponseMessage;
                if (response == null || response.IsSuccessStatusCode)
                {
                    return true;
                }
                why = $"{(int)response.StatusCode} {response.ReasonPhrase}";
            }
            else
            {
                why = task.IsFaulted ? task.Exception.InnerException.Message : task.Status.ToString();
            }
            Console.Error.WriteLine($"{caller}: unable to {action}: {why}");
            return false;
        }
    }

    public class CollaborateHelper
    {
        private static readonly CollaborateHelper instance = new CollaborateHelper();

        public static CollaborateHelper GetInstance()
        {
            return instance;
        }

        public bool IsForgeDmFeatureEnabled()
        {
            return CheckFeatureFlag("ForgeDm", false, null).Result;
        }

        /// <summary>The store's flag of that name, or the default when it has none.</summary>
        public Task<bool> CheckFeatureFlag(string featureFlagName, bool defaultResult, object credentials)
        {
            lock (CloudStore.Instance)
            {
                return Task.FromResult(CloudStore.Instance.FeatureFlags.TryGetValue(featureFlagName, out bool value) ? value : defaultResult);
            }
        }
    }

    public static class Constants
    {
        /// <summary>{0} is the hub id, {1} the project id.</summary>
        public const string A360ProjectUrlSchema = "https://team.example.com/g/hubs/{0}/projects/{1}";
    }
}

namespace Autodesk.Revit.DB.Collaborate.Services
{
    public static class ServiceHelper
    {
        public static string convertJSON(object value)
        {
            return convertJSON(value.GetType(), value);
        }

        public static string convertJSON(Type type, object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(type).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T parseJSON<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>Waits for the task; gives null for one that did not run to completion.</summary>
        public static string getJSONFromTask<T>(Task<T> task)
        {
            Task.WhenAny(task).Wait();
            return task.Status == TaskStatus.RanToCompletion ? convertJSON(typeof(T), task.Result) : null;
        }

        /// <summary>The signed-in user, or null while signed out.</summary>
        public static object getCredentials()
        {
            return AdWebServicesBase.GetInstance().SignedInUser;
        }

        /// <summary>The system's browser is not rebuilt here: says which URL it opens.</summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("Browser opened at {0}", url);
        }

        /// <summary>Opens the URL through the sign-in redirect, so that the page opens signed in.</summary>
        public static void OxygenRedirectToUrl(string url)
        {
            OpenURL(ManageSSO.getSignedUrl(url));
        }
    }

    public class ManagementServiceClient
    {
        private static CloudStore Store => CloudStore.Instance;

        public bool checkAccess()
        {
            lock (Store)
            {
                return Store.HasAccess;
            }
        }

        public Task<IEnumerable<Project>> getProjectsAsync()
        {
            return Task.Run(() =>
            {
                lock (Store)
                {
                    return Store.Projects.Select(p => new Project
                    {
                        Id = p.Id,
                        Name = p.Name,
                        ExternalServices = p.ServiceId == null ? new List<ExternalService>() : new List<ExternalService>
                        {
                            new ExternalService { Id = p.ServiceId, Data = new Dictionary<string, object> { { "hubId", p.HubId } } }
                        }
                    }).ToList() as IEnumerable<Project>;
                }
            });
        }

        /// <summary>The names of the project's models; a model without one has no entry.</summary>
        public IDictionary<Guid, string> getProjectModelNames(Guid projectId)
        {
            lock (Store)
            {
                return Store.FindProject(projectId).Models.Where(m => !String.IsNullOrEmpty(m.Name)).ToDictionary(m => m.Id, m => m.Name);
            }
        }

        public string getProjectModelsData(Guid projectId)
        {
            lock (Store)
            {
                return ServiceHelper.convertJSON(Store.FindProject(projectId).Models.Select(m => m.Snapshot()).ToList());
            }
        }

        public string getModel(Guid projectId, Guid modelId)
        {
            return ServiceHelper.convertJSON(Change(projectId, modelId, model => { }));
        }

        public Task<Model> getModelAsync(Guid projectId, Guid modelId)
        {
            return Task.Run(() => Change(projectId, modelId, model => { }));
        }

        public string renameModel(Guid projectId, Guid modelId, string name)
        {
            return ServiceHelper.convertJSON(Change(projectId, modelId, model => model.Name = name));
        }

        public void deleteModel(Guid projectId, Guid modelId)
        {
            Change(projectId, modelId, model =>
            {
                model.DeletedTime = DateTime.UtcNow;
                model.DeletedBy = Store.User;
            });
        }

        public void recoverModel(Guid projectId, Guid modelId)
        {
            Change(projectId, modelId, model =>
            {
                model.DeletedTime = null;
                model.DeletedBy = null;
            });
        }

        public string setModelBorrowingUsers(Guid projectId, Guid modelId, string[] users)
        {
            return ServiceHelper.convertJSON(Change(projectId, modelId, model => model.Users = users));
        }

        public Task<Model> setModelBorrowingUsersAsync(Guid projectId, Guid modelId, string[] users)
        {
            return Task.Run(() => Change(projectId, modelId, model => model.Users = users));
        }

        public string getUpgradeProjects()
        {
            lock (Store)
            {
                return ServiceHelper.convertJSON(Store.Projects.Where(p => p.NeedsUpgrade).Select(p => new Project { Id = p.Id, Name = p.Name }).ToList());
            }
        }

        public string upgradeProject(Guid projectId)
        {
            lock (Store)
            {
                StoredProject project = Store.FindProject(projectId);
                project.NeedsUpgrade = false;
                return ServiceHelper.convertJSON(new Project { Id = project.Id, Name = project.Name });
            }
        }

        /// <summary>Changes the stored model and gives a copy of it as it is then.</summary>
        private static Model Change(Guid projectId, Guid modelId, Action<StoredModel> change)
        {
            lock (Store)
            {
                StoredModel model = Store.FindModel(projectId, modelId);
                change(model);
                return model.Snapshot();
            }
        }
    }
}
