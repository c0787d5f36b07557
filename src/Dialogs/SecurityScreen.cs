/*
 * A Windows Forms dialog that places each ISecurityScreenTab on a TabPage of one TabControl. It
 * subscribes to the object manager's project events on construction and unsubscribes when closed.
 * It forwards ProjectOpened, ProjectClosing and ProjectClosed to every tab. It sends TabActivated
 * only to the selected tab, both when the form is first shown and whenever the selection changes.
 * APEnvironment.ObjectMgr must be set before the form is built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Security;

namespace PELTELOR.ElreVia.SecurityAgent.Dialogs
{
    /// <summary>
    /// The Security Screen: the security tabs in a TabControl. It notifies a tab when it is shown,
    /// and all tabs when the project is opened, closing or closed.
    /// </summary>
    public class SecurityScreen : Form
    {
        private TabControl _tabControl;
        private readonly ISecurityScreenTab[] _tabs;

        public SecurityScreen()
        {
            // This must run first, since it creates _tabControl, which the loop below fills.
            InitializeComponent();

            // Pages are added in this array's order, so the TabControl's SelectedIndex also
            // indexes _tabs.
            this._tabs = new ISecurityScreenTab[] { new TabDeviceCertificates() };

            foreach (ISecurityScreenTab tab in this._tabs)
            {
                TabPage page = new TabPage(tab.TabName);
                page.Controls.Add(tab.TabControl);
                this._tabControl.TabPages.Add(page);
            }

            // Without these handlers the tabs would never learn that a project was opened or
            // closed while the dialog is open.
            APEnvironment.ObjectMgr.ProjectOpened += new EventHandler(ObjectMgr_ProjectOpened);
            APEnvironment.ObjectMgr.ProjectClosing += new ProjectClosingEventHandler(ObjectMgr_ProjectClosing);
            APEnvironment.ObjectMgr.ProjectClosed += new EventHandler(ObjectMgr_ProjectClosed);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Called here so the initially selected tab is activated once the form is visible, not
            // only after a change of tab.
            this.NotifySelectedTab();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // A new delegate removes the handler added earlier, because delegates compare equal on
            // target and method. Without the removal, the object manager keeps this closed form
            // reachable and goes on notifying its tabs.
            APEnvironment.ObjectMgr.ProjectOpened -= new EventHandler(ObjectMgr_ProjectOpened);
            APEnvironment.ObjectMgr.ProjectClosing -= new ProjectClosingEventHandler(ObjectMgr_ProjectClosing);
            APEnvironment.ObjectMgr.ProjectClosed -= new EventHandler(ObjectMgr_ProjectClosed);
            base.OnFormClosed(e);
        }

        private void NotifySelectedTab()
        {
            this._tabs[this._tabControl.SelectedIndex].Notify(SecurityScreenNotification.TabActivated);
        }

        private void NotifyAll(SecurityScreenNotification notification)
        {
            foreach (ISecurityScreenTab tab in this._tabs)
            {
                tab.Notify(notification);
            }
        }

        private void ObjectMgr_ProjectOpened(object sender, EventArgs e)
        {
            this.NotifyAll(SecurityScreenNotification.ProjectOpened);
        }

        private void ObjectMgr_ProjectClosing(object sender, ProjectClosingEventArgs e)
        {
            this.NotifyAll(SecurityScreenNotification.ProjectClosing);
        }

        private void ObjectMgr_ProjectClosed(object sender, EventArgs e)
        {
            this.NotifyAll(SecurityScreenNotification.ProjectClosed);
        }

        private void _tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.NotifySelectedTab();
        }

        #region designer code

        private void InitializeComponent()
        {
            this._tabControl = new TabControl();
            this.SuspendLayout();
            //
            // _tabControl
            //
            this._tabControl.Dock = DockStyle.Fill;
            this._tabControl.Name = "_tabControl";
            this._tabControl.SelectedIndexChanged += new EventHandler(this._tabControl_SelectedIndexChanged);
            //
            // SecurityScreen
            //
            this.ClientSize = new Size(820, 440);
            this.Controls.Add(this._tabControl);
            this.Name = "SecurityScreen";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Security Screen";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
