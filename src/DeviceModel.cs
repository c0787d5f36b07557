using System;

using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Online;

namespace PELTELOR.ElreVia.SecurityAgent
{
    /// <summary>
    /// The device list: a row for each device of the primary project that handles certificates,
    /// holding a row for each of its stores.
    /// </summary>
    internal class DeviceModel : DefaultTreeTableModel
    {
        /// <param name="view">The view that shows this model.</param>
        internal DeviceModel(TreeTableView view)
            : base(1)
        {
        }

        internal void Init()
        {
            this.Refill();
        }

        /// <summary>
        /// Reads the devices anew. Without a primary project the list stays empty.
        /// </summary>
        internal void Refill()
        {
            this.ClearRootNodes();

            IProject project = APEnvironment.Engine.Projects.PrimaryProject;

            if (project == null)
            {
                return;
            }

            foreach (Guid objectGuid in APEnvironment.ObjectMgr.GetAllObjects(project.Handle))
            {
                if (APEnvironment.OnlineMgr.GetOnlineDevice(objectGuid) is IOnlineX509CertificateAgent)
                {
                    InfoNode deviceNode = new InfoNode(null, APEnvironment.ObjectMgr.GetObjectName(project.Handle, objectGuid),
                                            objectGuid, InfoNodeUsage.Device, null);

                    foreach (X509TrustLevel trustLevel in Enum.GetValues(typeof(X509TrustLevel)))
                    {
                        new InfoNode(deviceNode, trustLevel.ToString(), objectGuid, InfoNodeUsage.CertStore, null, trustLevel);
                    }

                    this.AddRootNode(deviceNode);
                }
            }
        }
    }
}
