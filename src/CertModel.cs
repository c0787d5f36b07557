/*
 * Fills the certificate list for a row of the device list by reading that device online. Refill
 * clears the rows and looks up the device by the row's guid. It reads only when the device handles
 * certificates, and holds a shared connection around the read. A store row yields one row per
 * certificate at its trust level. Any other row yields one row per scenario: its certificate, or a
 * not-available row.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.Online;

namespace PELTELOR.ElreVia.SecurityAgent
{
    /// <summary>
    /// The certificate list of the row selected in the device list.
    /// </summary>
    internal class CertModel : DefaultTreeTableModel
    {
        /// <param name="view">The view that shows this model.</param>
        internal CertModel(TreeTableView view)
            : base(TabDeviceCertificates.COLUMN_THUMBPRINT + 1)
        {
        }

        internal void Init()
        {
            this.ClearRootNodes();
        }

        /// <summary>
        /// Reads from the device: for a store row the store's certificates, for a device row a row
        /// per scenario. A device error becomes one row of usage Error.
        /// </summary>
        internal void Refill(InfoNode node)
        {
            this.ClearRootNodes();

            IOnlineDevice3 onlineDevice = APEnvironment.OnlineMgr.GetOnlineDevice(node.ObjectGuid) as IOnlineDevice3;
            IOnlineX509CertificateAgent certAgent = onlineDevice as IOnlineX509CertificateAgent;

            // certAgent is cast from onlineDevice, so a non-null agent also means onlineDevice is
            // non-null for the connect and disconnect calls.
            if (certAgent == null)
            {
                return;
            }

            try
            {
                // This model is the owner in both calls, and the finally releases the connection
                // even on the early return or a throw.
                onlineDevice.SharedConnect(this);

                if (node.Usage == InfoNodeUsage.CertStore)
                {
                    foreach (X509Certificate2 certificate in certAgent.GetCertificates(node.TrustLevel))
                    {
                        this.AddRootNode(new CertNode(certificate, node.ObjectGuid, node.TrustLevel, null));
                    }
                    return;
                }

                foreach (IX509Scenario scenario in certAgent.GetScenarios())
                {
                    if (scenario.Certificate != null)
                    {
                        // Scenario certificates always appear at trust level Own.
                        this.AddRootNode(new CertNode(scenario.Certificate, node.ObjectGuid, X509TrustLevel.Own, scenario));
                    }
                    else
                    {
                        // A scenario without a name falls back to its component text, which is
                        // empty when the component is null.
                        string name = string.IsNullOrEmpty(scenario.Name) ? Helper.CheckInformation(scenario.Component) : scenario.Name;

                        this.AddRootNode(new InfoNode(null, name + " (" + Resources.Cert_NotAvailable + ")", node.ObjectGuid,
                                            InfoNodeUsage.CertNotAvailable, scenario));
                    }
                }
            }
            catch (Exception ex)
            {
                // Drops rows added before the failure, so only the error row remains.
                this.ClearRootNodes();
                this.AddRootNode(new InfoNode(null, ex.Message, node.ObjectGuid, InfoNodeUsage.Error, null));
            }
            finally
            {
                onlineDevice.SharedDisconnect(this);
            }
        }
    }
}
