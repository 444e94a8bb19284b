// Stand-in for the management service's object model (Autodesk.RevitServer.Management.Client.ObjectModel):
// the model and project records that ManagementServiceClient hands out.
using System;
using System.Collections.Generic;

namespace Autodesk.RevitServer.Management.Client.ObjectModel
{
    public class Model
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string LogicalPath { get; set; }
        public string LastUserEdited { get; set; }
        public DateTime LastTimeModified { get; set; }
        public string[] Users { get; set; }
        public DateTime? DeletedTime { get; set; }
        public string DeletedBy { get; set; }
        public string LineageURN { get; set; }
    }

    public class Project
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public IList<ExternalService> ExternalServices { get; set; }
    }

    /// <summary>The project as another service knows it: its id there, and that service's data.</summary>
    public class ExternalService
    {
        public string Id { get; set; }
        public object Data { get; set; }
    }
}
