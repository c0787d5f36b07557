/*
 * Exposes the plug-in's strings as read-only properties. Each property looks up, on every call,
 * the resource whose key is the property's own name, through one shared ResourceManager.
 */
using System.Resources;

namespace PELTELOR.ElreVia.SecurityAgent
{
    /// <summary>
    /// The plug-in's strings, read from Resources.resx.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The Type overload takes the base name from the type's full name and searches that type's
        /// assembly. It is built once, when the class is first used.
        /// </summary>
        private static readonly ResourceManager _resourceManager = new ResourceManager(typeof(Resources));

        internal static string Tooltip_Refresh
        {
            // GetString uses the current UI culture and falls back to the neutral resources. It
            // gives null when the key is absent from the resources it finds.
            get { return _resourceManager.GetString("Tooltip_Refresh"); }
        }

        internal static string Tooltip_Download
        {
            get { return _resourceManager.GetString("Tooltip_Download"); }
        }

        internal static string Tooltip_Upload
        {
            get { return _resourceManager.GetString("Tooltip_Upload"); }
        }

        internal static string Tooltip_CreateCert
        {
            get { return _resourceManager.GetString("Tooltip_CreateCert"); }
        }

        internal static string Tooltip_DeleteCert
        {
            get { return _resourceManager.GetString("Tooltip_DeleteCert"); }
        }

        internal static string TabDeviceCertificates_Name
        {
            get { return _resourceManager.GetString("TabDeviceCertificates_Name"); }
        }

        internal static string Hint_MovingCertsToDifferentPlcNotSupported
        {
            get { return _resourceManager.GetString("Hint_MovingCertsToDifferentPlcNotSupported"); }
        }

        /// <summary>
        /// The key must match the resx entry exactly, character for character, since lookups are
        /// case-sensitive by default.
        /// </summary>
        internal static string Error_DeviceIsNoteExistingInProject
        {
            get { return _resourceManager.GetString("Error_DeviceIsNoteExistingInProject"); }
        }

        internal static string Info_CertDownloaded
        {
            get { return _resourceManager.GetString("Info_CertDownloaded"); }
        }

        internal static string Error_DownloadingCert
        {
            get { return _resourceManager.GetString("Error_DownloadingCert"); }
        }

        internal static string Info_CertUploaded
        {
            get { return _resourceManager.GetString("Info_CertUploaded"); }
        }

        internal static string Cert_NotAvailable
        {
            get { return _resourceManager.GetString("Cert_NotAvailable"); }
        }

        internal static string Cert_Calculating
        {
            get { return _resourceManager.GetString("Cert_Calculating"); }
        }

        internal static string Error_CreatingCert
        {
            get { return _resourceManager.GetString("Error_CreatingCert"); }
        }
    }
}
