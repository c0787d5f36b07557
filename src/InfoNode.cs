using System;
using System.Collections.Generic;
using System.Drawing;

using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.Online;

namespace PELTELOR.ElreVia.SecurityAgent
{
    /// <summary>
    /// What a row that is not a certificate stands for.
    /// </summary>
    internal enum InfoNodeUsage
    {
        Device,
        CertStore,
        CertNotAvailable,
        CertCalculating,
        Error
    }

    /// <summary>
    /// A row that is not a certificate: a device holding its stores, a store, a scenario without
    /// certificate, a running create or an error.
    /// </summary>
    internal class InfoNode : ITreeTableNode
    {
        private readonly List<InfoNode> _children = new List<InfoNode>();
        private Image _progressImage;

        /// <summary>
        /// Creates a row and adds it to the children of parent, if any.
        /// </summary>
        internal InfoNode(InfoNode parent, string labelText, Guid objectGuid, InfoNodeUsage usage,
            IX509Scenario scenario, X509TrustLevel trustLevel = X509TrustLevel.Own)
        {
            this.Information = labelText;
            this.ObjectGuid = objectGuid;
            this.Usage = usage;
            this.Scenario = scenario;
            this.TrustLevel = trustLevel;

            if (parent != null)
            {
                parent._children.Add(this);
            }
        }

        internal InfoNodeUsage Usage { get; set; }

        /// <summary>
        /// The device's guid, shared by its stores.
        /// </summary>
        internal Guid ObjectGuid { get; private set; }

        /// <summary>
        /// The trust level of a store.
        /// </summary>
        internal X509TrustLevel TrustLevel { get; private set; }

        /// <summary>
        /// The row's text.
        /// </summary>
        internal string Information { get; private set; }

        internal IX509Scenario Scenario { get; private set; }

        public int ChildCount
        {
            get { return this._children.Count; }
        }

        public ITreeTableNode GetChild(int index)
        {
            return this._children[index];
        }

        /// <summary>
        /// A device or store row fills the one column of the device list. Other rows show the
        /// progress image and the text in the columns of the certificate list.
        /// </summary>
        public object GetValue(int columnIndex)
        {
            if (this.Usage == InfoNodeUsage.Device || this.Usage == InfoNodeUsage.CertStore)
            {
                return columnIndex == 0 ? this.Information : null;
            }

            if (columnIndex == TabDeviceCertificates.COLUMN_ICON)
            {
                return this._progressImage;
            }

            return columnIndex == TabDeviceCertificates.COLUMN_COMMON_NAME ? this.Information : null;
        }

        internal void UpdateInformation(string information)
        {
            this.Information = information;
        }

        /// <summary>
        /// Shows an image in the icon column, or none for null.
        /// </summary>
        internal void UpdateProgressImage(Image image)
        {
            this._progressImage = image;
        }
    }
}
