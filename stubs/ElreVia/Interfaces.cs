// Stand-in for the ElreVia IDE's public types that the security plug-in uses: only the members
// it calls, in the IDE's namespaces.
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Core.OnlineHelp
{
    /// <summary>
    /// Names the online help topic of a dialog or tab.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AssociatedOnlineHelpTopicAttribute : Attribute
    {
        public AssociatedOnlineHelpTopicAttribute(string topic)
        {
            this.Topic = topic;
        }

        public string Topic { get; private set; }
    }
}

namespace PELTELOR.ElreVia.Core.Security
{
    public enum SecurityScreenNotification
    {
        TabActivated,
        ProjectOpened,
        ProjectClosing,
        ProjectClosed
    }

    public enum SecurityBitmapUsage
    {
        Cert,
        Delete
    }

    /// <summary>
    /// One tab of the Security Screen.
    /// </summary>
    public interface ISecurityScreenTab
    {
        Control TabControl { get; }

        string TabName { get; }

        void Notify(SecurityScreenNotification notification);
    }

    /// <summary>
    /// A certificate handed out by a device.
    /// </summary>
    public interface IX509CustomCertificate
    {
        /// <summary>
        /// The device's own id of the certificate.
        /// </summary>
        string AccessPlcThumbprint();
    }

    /// <summary>
    /// The host's security UI service.
    /// </summary>
    public interface ISecurityUIService
    {
        Bitmap GetStaticBitmap(SecurityBitmapUsage usage);

        void DisplayCertificateDetails(X509Certificate2 certificate, IntPtr owner);
    }
}

namespace PELTELOR.ElreVia.Core
{
    public interface IProject
    {
        int Handle { get; }
    }

    public interface IProjectManager
    {
        /// <summary>
        /// The primary project, null when none is open.
        /// </summary>
        IProject PrimaryProject { get; }
    }

    public interface IEngine
    {
        IProjectManager Projects { get; }
    }

    public interface IMessageService
    {
        void Information(string text, string key);

        void Error(string text, string key);
    }
}

namespace PELTELOR.ElreVia.Core.Objects
{
    public class ProjectClosingEventArgs : EventArgs
    {
        public ProjectClosingEventArgs(int projectHandle)
        {
            this.ProjectHandle = projectHandle;
        }

        public int ProjectHandle { get; private set; }
    }

    public delegate void ProjectClosingEventHandler(object sender, ProjectClosingEventArgs e);

    public interface IObjectManager
    {
        event ProjectClosingEventHandler ProjectClosing;

        event EventHandler ProjectClosed;

        event EventHandler ProjectOpened;

        bool ExistsObject(int projectHandle, Guid objectGuid);

        Guid[] GetAllObjects(int projectHandle);

        string GetObjectName(int projectHandle, Guid objectGuid);
    }
}

namespace PELTELOR.ElreVia.Core.Online
{
    public enum X509TrustLevel
    {
        Own,
        Trusted,
        Untrusted,
        Quarantine
    }

    public enum OnlineX509CertStates
    {
        Unknown,
        Operating,
        Synchronized,
        Failed
    }

    public enum OnlineX509Operation
    {
        Store
    }

    /// <summary>
    /// A use of a certificate on a device, such as its web server.
    /// </summary>
    public interface IX509Scenario
    {
        int ID { get; }

        string Name { get; }

        string Component { get; }

        /// <summary>
        /// The scenario's certificate, null when it has none.
        /// </summary>
        X509Certificate2 Certificate { get; }
    }

    public interface IOnlineDevice
    {
        bool IsConnected { get; }
    }

    public interface IOnlineDevice3 : IOnlineDevice
    {
        void SharedConnect(object owner);

        void SharedDisconnect(object owner);
    }

    public interface IOnlineX509CertificateAgent
    {
        X509Certificate2[] GetCertificates(X509TrustLevel trustLevel);

        IX509Scenario[] GetScenarios();

        void DownloadCert(X509Certificate2 certificate, X509TrustLevel trustLevel, object reserved);

        void DeleteCert(string thumbprint, X509TrustLevel trustLevel, bool synchronous, object reserved);

        void MoveCert(string thumbprint, X509TrustLevel from, X509TrustLevel to, object reserved1, object reserved2);

        /// <summary>
        /// Starts creating a certificate on the device. Gives 0xffff when refused.
        /// </summary>
        ushort CreateSelfSignedCert(int scenarioId, int keyLength, int validityDays, object reserved);

        OnlineX509CertStates CheckCertOperation(ushort handle, OnlineX509Operation operation, bool requestSync);
    }

    public interface IOnlineManager
    {
        IOnlineDevice GetOnlineDevice(Guid objectGuid);
    }
}
