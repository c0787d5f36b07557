// Stand-ins for the ElreVia IDE's services: the engine with one project, the object manager, the
// online manager, the message service, the security UI service and the IDE's file access.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.Core.Security;

namespace PELTELOR.ElreVia.Core
{
    /// <summary>
    /// The engine with one project that can be closed and opened again.
    /// </summary>
    public class Engine : IEngine, IProjectManager, IProject
    {
        private readonly ObjectManager _objectMgr;
        private bool _bOpen = true;

        public Engine(ObjectManager objectMgr)
        {
            this._objectMgr = objectMgr;
        }

        public IProjectManager Projects
        {
            get { return this; }
        }

        public IProject PrimaryProject
        {
            get { return this._bOpen ? this : null; }
        }

        public int Handle
        {
            get { return 1; }
        }

        public void CloseProject()
        {
            this._objectMgr.RaiseProjectClosing(this.Handle);
            this._bOpen = false;
            this._objectMgr.RaiseProjectClosed();
        }

        public void OpenProject()
        {
            this._bOpen = true;
            this._objectMgr.RaiseProjectOpened();
        }
    }

    /// <summary>
    /// Shows messages in message boxes owned by the IDE's main window.
    /// </summary>
    public class MessageService : IMessageService
    {
        private readonly IWin32Window _owner;

        public MessageService(IWin32Window owner)
        {
            this._owner = owner;
        }

        public void Information(string text, string key)
        {
            MessageBox.Show(this._owner, text, "ElreVia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void Error(string text, string key)
        {
            MessageBox.Show(this._owner, text, "ElreVia", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

namespace PELTELOR.ElreVia.Core.Objects
{
    /// <summary>
    /// The objects of each project by guid, with their names, and the project events.
    /// </summary>
    public class ObjectManager : IObjectManager
    {
        private readonly Dictionary<int, Dictionary<Guid, string>> _objects = new Dictionary<int, Dictionary<Guid, string>>();

        public event ProjectClosingEventHandler ProjectClosing;

        public event EventHandler ProjectClosed;

        public event EventHandler ProjectOpened;

        public void AddObject(int projectHandle, Guid objectGuid, string name)
        {
            if (!this._objects.ContainsKey(projectHandle))
            {
                this._objects[projectHandle] = new Dictionary<Guid, string>();
            }
            this._objects[projectHandle][objectGuid] = name;
        }

        public void RemoveObject(int projectHandle, Guid objectGuid)
        {
            this._objects[projectHandle].Remove(objectGuid);
        }

        public bool ExistsObject(int projectHandle, Guid objectGuid)
        {
            return this._objects.ContainsKey(projectHandle) && this._objects[projectHandle].ContainsKey(objectGuid);
        }

        public Guid[] GetAllObjects(int projectHandle)
        {
            return this._objects.ContainsKey(projectHandle) ? new List<Guid>(this._objects[projectHandle].Keys).ToArray() : new Guid[0];
        }

        public string GetObjectName(int projectHandle, Guid objectGuid)
        {
            return this._objects[projectHandle][objectGuid];
        }

        internal void RaiseProjectClosing(int projectHandle)
        {
            if (this.ProjectClosing != null)
            {
                this.ProjectClosing(this, new ProjectClosingEventArgs(projectHandle));
            }
        }

        internal void RaiseProjectClosed()
        {
            if (this.ProjectClosed != null)
            {
                this.ProjectClosed(this, EventArgs.Empty);
            }
        }

        internal void RaiseProjectOpened()
        {
            if (this.ProjectOpened != null)
            {
                this.ProjectOpened(this, EventArgs.Empty);
            }
        }
    }
}

namespace PELTELOR.ElreVia.Core.Online
{
    /// <summary>
    /// Hands out the online device of a project object.
    /// </summary>
    public class OnlineManager : IOnlineManager
    {
        private readonly Dictionary<Guid, IOnlineDevice> _devices = new Dictionary<Guid, IOnlineDevice>();

        public void AddDevice(Guid objectGuid, IOnlineDevice device)
        {
            this._devices[objectGuid] = device;
        }

        public IOnlineDevice GetOnlineDevice(Guid objectGuid)
        {
            IOnlineDevice device;
            return this._devices.TryGetValue(objectGuid, out device) ? device : null;
        }
    }
}

namespace PELTELOR.ElreVia.Core.Security
{
    /// <summary>
    /// The security UI service: blank bitmaps, and a certificate's details in a window of its own,
    /// since Mono has no X509Certificate2UI.
    /// </summary>
    public class SecurityUIService : ISecurityUIService
    {
        private readonly Dictionary<SecurityBitmapUsage, Bitmap> _bitmaps = new Dictionary<SecurityBitmapUsage, Bitmap>();

        public Bitmap GetStaticBitmap(SecurityBitmapUsage usage)
        {
            if (!this._bitmaps.ContainsKey(usage))
            {
                this._bitmaps[usage] = new Bitmap(16, 16);
            }
            return this._bitmaps[usage];
        }

        public void DisplayCertificateDetails(X509Certificate2 certificate, IntPtr owner)
        {
            Form form = new Form();
            form.Text = certificate.GetNameInfo(X509NameType.SimpleName, false);
            form.Size = new Size(600, 400);
            TextBox text = new TextBox();
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = ScrollBars.Both;
            text.Dock = DockStyle.Fill;
            text.Text = certificate.ToString(true);
            form.Controls.Add(text);
            Control ownerControl = Control.FromHandle(owner);
            form.Show(ownerControl == null ? null : ownerControl.FindForm());
        }
    }
}

namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>
    /// The IDE's file access, handing on to System.IO.File.
    /// </summary>
    public static class AuthFile
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }
    }
}
