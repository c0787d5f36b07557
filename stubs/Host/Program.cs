// Stand-in for the ElreVia IDE's part of the start: builds the stand-ins with one project of two
// simulated devices, hands them to the plug-in, shows the IDE's main window and the Security Screen.
using System;
using System.Windows.Forms;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.Core.Security;
using PELTELOR.ElreVia.SecurityAgent;
using PELTELOR.ElreVia.SecurityAgent.Dialogs;

namespace PELTELOR.ElreVia.Host
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();

            ObjectManager objectMgr = new ObjectManager();
            OnlineManager onlineMgr = new OnlineManager();
            Engine engine = new Engine(objectMgr);
            Form frameForm = new Form();
            int devices = 0;
            Action addDevice = delegate
            {
                string name = "PLC_" + ++devices;
                Guid objectGuid = Guid.NewGuid();
                onlineMgr.AddDevice(objectGuid, new SimulatedDevice(name));
                objectMgr.AddObject(engine.Handle, objectGuid, name);
            };
            addDevice();
            addDevice();

            APEnvironment.Engine = engine;
            APEnvironment.ObjectMgr = objectMgr;
            APEnvironment.OnlineMgr = onlineMgr;
            APEnvironment.MessageService = new MessageService(frameForm);
            APEnvironment.FrameForm = frameForm;
            Helper.UIService = new SecurityUIService();

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem project = new ToolStripMenuItem("Project");
            project.DropDownItems.Add("Security Screen", null, delegate { new SecurityScreen().Show(frameForm); });
            project.DropDownItems.Add("Close project", null, delegate { engine.CloseProject(); });
            project.DropDownItems.Add("Open project", null, delegate { engine.OpenProject(); });
            project.DropDownItems.Add("Add device", null, delegate { addDevice(); });
            menu.Items.Add(project);
            frameForm.MainMenuStrip = menu;
            frameForm.Controls.Add(menu);
            frameForm.Text = "ElreVia";
            frameForm.Size = new System.Drawing.Size(900, 600);
            frameForm.Shown += delegate { new SecurityScreen().Show(frameForm); };

            Application.Run(frameForm);
        }
    }
}
