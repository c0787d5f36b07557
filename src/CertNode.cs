/*
 * A certificate row of a tree-table: it holds one certificate with the device guid, the trust
 * level and, for a scenario row, the scenario that uses it. It has no children, and GetValue maps
 * the column constants of TabDeviceCertificates to an icon from Helper.UIService, the row's name,
 * the issuer, the validity dates and the thumbprint.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.Core.Security;

namespace PELTELOR.ElreVia.SecurityAgent
{
    /// <summary>
    /// A certificate row: a certificate of a store, or the certificate of a device's scenario.
    /// </summary>
    internal class CertNode : ITreeTableNode
    {
        /// <summary>
        /// Stores the arguments as given, without checks; every getter below reads them through
        /// these properties.
        /// </summary>
        internal CertNode(X509Certificate2 certificate, Guid objectGuid, X509TrustLevel trustLevel, IX509Scenario scenario)
        {
            this.Certificate = certificate;
            this.ObjectGuid = objectGuid;
            this.TrustLevel = trustLevel;
            this.Scenario = scenario;
        }

        internal X509Certificate2 Certificate { get; private set; }

        internal Guid ObjectGuid { get; private set; }

        internal X509TrustLevel TrustLevel { get; private set; }

        /// <summary>
        /// The scenario using the certificate, null in a store's list.
        /// </summary>
        internal IX509Scenario Scenario { get; private set; }

        /// <summary>
        /// The scenario's name, else the certificate's common name.
        /// </summary>
        internal string Name
        {
            get
            {
                if (this.Scenario != null && !string.IsNullOrEmpty(this.Scenario.Name))
                {
                    return this.Scenario.Name;
                }
                // With false, GetNameInfo reads the subject's simple name. So a scenario whose
                // Name is null or "" falls back to the certificate's subject.
                return this.Certificate.GetNameInfo(X509NameType.SimpleName, false);
            }
        }

        internal bool IsUploadAllowed
        {
            // Upload is offered only for a row that carries a certificate object.
            get { return this.Certificate != null; }
        }

        public int ChildCount
        {
            get { return 0; }
        }

        /// <summary>
        /// A leaf: ChildCount is 0, so every index is out of range.
        /// </summary>
        public ITreeTableNode GetChild(int index)
        {
            throw new ArgumentOutOfRangeException("index");
        }

        public object GetValue(int columnIndex)
        {
            // A column index that matches none of these cases gives null, so the cell stays empty.
            switch (columnIndex)
            {
                case TabDeviceCertificates.COLUMN_ICON:
                    return Helper.UIService.GetStaticBitmap(SecurityBitmapUsage.Cert);
                case TabDeviceCertificates.COLUMN_COMMON_NAME:
                    return this.Name;
                case TabDeviceCertificates.COLUMN_ISSUER_NAME:
                    // With true, GetNameInfo reads the issuer's simple name rather than the
                    // subject's.
                    return this.Certificate.GetNameInfo(X509NameType.SimpleName, true);
                case TabDeviceCertificates.COLUMN_VALID_FROM:
                    // NotBefore and NotAfter give DateTime values in local time, not UTC.
                    return this.Certificate.NotBefore;
                case TabDeviceCertificates.COLUMN_VALID_TO:
                    return this.Certificate.NotAfter;
                case TabDeviceCertificates.COLUMN_THUMBPRINT:
                    return this.Certificate.Thumbprint;
            }
            return null;
        }
    }
}
