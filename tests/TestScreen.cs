/*
 * Builds a test fixture that wires an engine, an object manager and an online manager holding two
 * simulated devices into the static APEnvironment, then opens the SecurityScreen in a shown frame
 * form and takes out its device and certificate trees. Tests drive the screen through helpers:
 * they pick tree nodes by a text path, answer the next window or file dialog from WinForms timers,
 * and simulate drag and drop by invoking Control's protected handlers. The fixture is itself the
 * message service, so Information and Error calls land in Messages with an "I:" or "E:" prefix.
 * Dispose closes the open forms and deletes the temporary folder made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.Core.Security;
using PELTELOR.ElreVia.SecurityAgent;
using PELTELOR.ElreVia.SecurityAgent.Dialogs;

namespace PELTELOR.ElreVia.SecurityAgent.Tests
{
    /// <summary>
    /// The start as the host makes it, with two devices, the Security Screen shown, and a message
    /// service that records the messages.
    /// </summary>
    internal sealed class TestScreen : IMessageService, IDisposable
    {
        internal readonly ObjectManager ObjectMgr = new ObjectManager();
        internal readonly OnlineManager OnlineMgr = new OnlineManager();
        internal readonly Engine Engine;
        internal readonly SimulatedDevice Device1;
        internal readonly SimulatedDevice Device2;
        internal readonly List<string> Messages = new List<string>();
        internal readonly Form Frame = new Form();
        internal readonly SecurityScreen Screen;
        internal readonly TreeTableView Devices;
        internal readonly TreeTableView Certs;
        /// <summary>
        /// A unique subfolder of the temp path, named by a new Guid, so runs don't share files; it
        /// is created in the constructor and deleted with its contents in Dispose.
        /// </summary>
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        internal TestScreen()
        {
            // The engine must exist before AddDevice, which registers each object under
            // Engine.Handle.
            this.Engine = new Engine(this.ObjectMgr);
            this.Device1 = this.AddDevice("PLC_1");
            this.Device2 = this.AddDevice("PLC_2");
            Directory.CreateDirectory(this.Folder);

            // The file dialogs start in an existing folder, whatever Mono's dialog last used.
            Options.CertPath = this.Folder;

            // These globals are set before the SecurityScreen is constructed, so the screen is
            // built against these managers and this message service.
            APEnvironment.Engine = this.Engine;
            APEnvironment.ObjectMgr = this.ObjectMgr;
            APEnvironment.OnlineMgr = this.OnlineMgr;
            APEnvironment.MessageService = this;
            APEnvironment.FrameForm = this.Frame;
            Helper.UIService = new SecurityUIService();

            this.Frame.Show();
            this.Screen = new SecurityScreen();
            this.Screen.Show(this.Frame);
            // Handles pending window messages for the shown screen before its controls are looked
            // up.
            Application.DoEvents();
            // Each tree is the first child of the panel named "_panel1" or "_panel2"; Find
            // searches nested controls, and indexing [0] throws if the panel is not there.
            this.Devices = (TreeTableView)this.Screen.Controls.Find("_panel1", true)[0].Controls[0];
            this.Certs = (TreeTableView)this.Screen.Controls.Find("_panel2", true)[0].Controls[0];
        }

        internal Guid Guid1
        {
            // The first Guid that GetAllObjects returns for the engine handle, so which device it
            // is depends on the order that call keeps.
            get { return this.ObjectMgr.GetAllObjects(this.Engine.Handle)[0]; }
        }

        public void Information(string text, string key)
        {
            this.Messages.Add("I:" + text);
        }

        public void Error(string text, string key)
        {
            this.Messages.Add("E:" + text);
        }

        internal SimulatedDevice AddDevice(string name)
        {
            // One fresh Guid ties the device in the online manager to the object of the same name
            // in the object manager.
            Guid objectGuid = Guid.NewGuid();
            SimulatedDevice device = new SimulatedDevice(name);
            this.OnlineMgr.AddDevice(objectGuid, device);
            this.ObjectMgr.AddObject(this.Engine.Handle, objectGuid, name);
            return device;
        }

        internal Button Button(string name)
        {
            return (Button)this.Screen.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// The lines of a tree, a device's stores indented.
        /// </summary>
        internal string[] Lines(TreeTableView tree)
        {
            // Indents two spaces per Level, so a store under "PLC_1" reads "  Trusted" on the line
            // after it.
            return Flatten(tree.Nodes).Select(n => new string(' ', 2 * n.Level) + n.Text).ToArray();
        }

        /// <summary>
        /// The first line starting with text; in the device tree "PLC_1/Trusted" names a store.
        /// </summary>
        internal TreeTableViewNode Node(TreeTableView tree, string text)
        {
            string[] path = text.Split('/');
            TreeNodeCollection nodes = tree.Nodes;
            TreeTableViewNode node = null;
            foreach (string part in path)
            {
                // Matching is by prefix within the current level, so "PLC_1" would also match a
                // later "PLC_10"; First throws if no node matches.
                node = (TreeTableViewNode)nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(part));
                nodes = node.Nodes;
            }
            return node;
        }

        internal void Select(TreeTableView tree, string text)
        {
            this.Node(tree, text).Selected = true;
        }

        /// <summary>
        /// Answers the next window that opens, from a WinForms timer.
        /// </summary>
        internal void Answer(Action<Form> answer)
        {
            // The snapshot is taken now, so Answer must be called before the action that opens the
            // window; a form already open here is never answered.
            List<Form> open = Application.OpenForms.Cast<Form>().ToList();
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // A new form counts only once it is visible; until then the timer keeps ticking
                // every 100 ms.
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !open.Contains(f) && f.Visible);
                if (form != null)
                {
                    // The timer is disposed before answer runs, so a modal dialog opened inside
                    // answer cannot make it tick again.
                    timer.Dispose();
                    answer(form);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Runs an action once, from a WinForms timer.
        /// </summary>
        internal static void After(int milliseconds, Action action)
        {
            Timer timer = new Timer();
            timer.Interval = milliseconds;
            timer.Tick += delegate
            {
                timer.Dispose();
                action();
            };
            timer.Start();
        }

        /// <summary>
        /// Answers the next file dialog with a file name.
        /// </summary>
        internal void AnswerFile(string fileName)
        {
            this.Answer(form =>
            {
                // The file name box is the first plain ComboBox, not a subclass, with DropDown
                // style, and the button is found by its "Open" or "Save" text.
                Controls(form).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                Controls(form).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
            });
        }

        /// <summary>
        /// Drops the certificate line onto a line of the device tree, through the tree's drag events.
        /// </summary>
        internal void Drop(string certLine, string deviceLine)
        {
            Rectangle bounds = this.Node(this.Devices, deviceLine).Bounds;
            // The drop point lies 5 pixels into the node at half its height, turned into screen
            // coordinates as DragEventArgs expects.
            Point p = this.Devices.PointToScreen(new Point(bounds.X + 5, bounds.Y + bounds.Height / 2));
            DragEventArgs e = new DragEventArgs(new DataObject(new TreeTableViewDragEventArgs(this.Node(this.Certs, certLine))),
                0, p.X, p.Y, DragDropEffects.Move, DragDropEffects.None);
            // OnDragOver runs before OnDragDrop on the same args, so any Effect it sets is seen by
            // the drop.
            Raise(this.Devices, "OnDragOver", e);
            Raise(this.Devices, "OnDragDrop", e);
        }

        internal static void Raise(Control control, string method, EventArgs e)
        {
            // The lookup finds Control's protected instance handlers such as OnDragDrop; a wrong
            // name gives null and the call throws.
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// A store of a device, read as an owner of its own.
        /// </summary>
        internal static X509Certificate2[] Store(SimulatedDevice device, X509TrustLevel trustLevel)
        {
            // Connecting with this type as owner is paired with a disconnect in finally, so it
            // runs even if GetCertificates throws.
            device.SharedConnect(typeof(TestScreen));
            try
            {
                return device.GetCertificates(trustLevel);
            }
            finally
            {
                device.SharedDisconnect(typeof(TestScreen));
            }
        }

        public void Dispose()
        {
            // The open forms are copied first, because closing a form changes
            // Application.OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Close();
            }
            Directory.Delete(this.Folder, true);
        }

        private static IEnumerable<TreeNode> Flatten(TreeNodeCollection nodes)
        {
            // Yields each node before its children, depth first, the order the trees show.
            return nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Flatten(n.Nodes)));
        }

        private static IEnumerable<Control> Controls(Control control)
        {
            // Walks nested controls depth first, so controls inside a dialog's panels are found
            // too.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }
    }
}
