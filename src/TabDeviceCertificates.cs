/*
 * Provides a security-screen tab with two trees: the left one lists devices of the primary project
 * as InfoNode entries, some of which are certificate stores, and the right one lists the
 * certificates of the selected store. Selecting a device node refills the certificate model. From
 * there, buttons and drag-and-drop connect to the online device over a shared connection, call its
 * certificate agent, and refill the certificate view. Every device operation runs between
 * StartLengthyOperation and StopLengthyOperation and disconnects in a finally block. An abort
 * flag, set when the project closes or a project opens, lets the polling loop of certificate
 * creation end early.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using PELTELOR.ElreVia;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.Core.Security;
using PELTELOR.ElreVia.Utilities;

using PELTELOR.ElreVia.SecurityAgent.UI;

namespace PELTELOR.ElreVia.SecurityAgent
{
    /// <summary>
    /// User controls for editing device certificates.
    /// </summary>
    [PELTELOR.ElreVia.Core.OnlineHelp.AssociatedOnlineHelpTopic("elrevia_security_agent.chm::/_csa_dlg_security_screen_devices.htm")]
    public class TabDeviceCertificates : UserControl, PELTELOR.ElreVia.Core.Security.ISecurityScreenTab
    {
        internal const int COLUMN_ICON = 0;
        internal const int COLUMN_COMMON_NAME = 1;
        internal const int COLUMN_ISSUER_NAME = 2;
        internal const int COLUMN_VALID_FROM = 3;
        internal const int COLUMN_VALID_TO = 4;
        internal const int COLUMN_THUMBPRINT = 5;

        /// <summary>
        /// Owns the tooltip, so Dispose releases it together with the other designer components.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Button _btnRefresh;
        private Button _btnDelete;
        private Button _btnCreateCert;
        private Button _btnDownloadCert;
        private Button _btnUploadCert;
        private SplitContainer _splitContainer;
        private Panel _panel1;
        private Panel _panel2;
        private ToolTip _toolTip;

        /// <summary>
        /// Left tree; its single selection decides which store the certificate tree shows and which
        /// store a drag-and-drop move starts from.
        /// </summary>
        TreeTableView _treeDevices = new TreeTableView();
        DeviceModel _modelDevices;

        /// <summary>
        /// Right tree; it holds CertNode rows for present certificates and InfoNode rows as
        /// placeholders, for example for a missing certificate or an error.
        /// </summary>
        TreeTableView _treeCerts = new TreeTableView();
        CertModel _modelCerts;

        /// <summary>
        /// Set by the ProjectClosing handler and by Notify. The creation polling loop reads it to
        /// stop waiting, and _btnCreateCert_Click clears it at its start and in its finally block.
        /// </summary>
        bool _bAbortCreateCertOperation;

        /// <summary>
        /// Create a new instance of <see cref="TabDeviceCertificates"/>.
        /// </summary>
        public TabDeviceCertificates()
        {
            // The designer controls must exist before the lines below set their text, images and
            // tooltips.
            InitializeComponent();
            this.Dock = DockStyle.Fill;

            //
            // some initialization
            //
            this._btnRefresh.Text = "";
            this._btnDelete.Text = "";
            this._btnCreateCert.Text = "";
            this._btnDownloadCert.Text = "";
            this._btnUploadCert.Text = "";

            this._btnUploadCert.Image = Helper.UIService.GetStaticBitmap(SecurityBitmapUsage.Cert);
            this._btnRefresh.Image = Helper.BITMAP_REFRESH;
            this._btnDelete.Image = Helper.UIService.GetStaticBitmap(SecurityBitmapUsage.Delete);
            this._btnCreateCert.Image = Helper.BITMAP_CREATE_CERT;
            this._btnDownloadCert.Image = Helper.BITMAP_DOWNLOAD;
            this._btnUploadCert.Image = Helper.BITMAP_UPLOAD;

            // Only refresh starts enabled; the other buttons wait for a selection and are switched
            // by UpdateDeviceControlStates and UpdateCertControlStates.
            this._btnRefresh.Enabled = true;
            this._btnUploadCert.Enabled = false;
            this._btnDownloadCert.Enabled = false;
            this._btnDelete.Enabled = false;
            this._btnCreateCert.Enabled = false;

            // Each model is bound to its view both ways: it receives its tree here, and the tree
            // receives it as Model below.
            this._modelDevices = new DeviceModel(this._treeDevices);
            this._modelCerts = new CertModel(this._treeCerts);

            this._treeDevices.Model = this._modelDevices;
            this._treeDevices.Dock = DockStyle.Fill;
            this._treeDevices.KeepColumnWidthsAdjusted = true;
            this._treeDevices.MultiSelect = false;
            this._treeDevices.ShowLines = false;
            this._treeDevices.GridLines = true;
            this._treeDevices.ShowRootLines = true;
            this._treeDevices.OpenEditOnDblClk = false;
            // The device tree accepts drops of certificate rows dragged from the certificate tree,
            // which is how a certificate is moved to another trust level.
            this._treeDevices.AllowDrop = true;
            this._treeDevices.DragDrop += new DragEventHandler(_treeDevices_DragDrop);
            this._treeDevices.DragOver += new DragEventHandler(_treeDevices_DragOver);
            this._treeDevices.SelectionChanged += new EventHandler(_treeDevices_SelectionChanged);
            this._treeDevices.DistributeColumnWidths(new int[] { 100 });// we have one column only

            this._treeCerts.Model = this._modelCerts;
            this._treeCerts.Dock = DockStyle.Fill;
            this._treeCerts.KeepColumnWidthsAdjusted = true;
            this._treeCerts.MultiSelect = false;
            this._treeCerts.ShowLines = false;
            this._treeCerts.GridLines = true;
            this._treeCerts.ShowRootLines = true;
            this._treeCerts.OpenEditOnDblClk = false;
            this._treeCerts.DoubleClick += new EventHandler(_treeCerts_DoubleClick);
            // The certificate tree is only a drag source: it starts drags in _treeCerts_NodeDrag
            // and refuses drops itself.
            this._treeCerts.AllowDrop = false;
            this._treeCerts.NodeDrag += new TreeTableViewDragEventHandler(_treeCerts_NodeDrag);
            this._treeCerts.SelectionChanged += new EventHandler(_treeCerts_SelectionChanged);

            this._panel1.Controls.Add(this._treeDevices);
            this._panel2.Controls.Add(this._treeCerts);

            // The models are filled only after both trees are wired up and placed in their panels,
            // so the first content arrives in fully configured views.
            this._modelDevices.Init();
            this._modelCerts.Init();

            this._toolTip.SetToolTip(this._btnRefresh, Resources.Tooltip_Refresh);
            this._toolTip.SetToolTip(this._btnDownloadCert, Resources.Tooltip_Download);
            this._toolTip.SetToolTip(this._btnUploadCert, Resources.Tooltip_Upload);
            this._toolTip.SetToolTip(this._btnCreateCert, Resources.Tooltip_CreateCert);
            this._toolTip.SetToolTip(this._btnDelete, Resources.Tooltip_DeleteCert);

            // Kept for the control's lifetime and removed again in Dispose; the handler lets a
            // running certificate creation stop when the project closes.
            APEnvironment.ObjectMgr.ProjectClosing += new ProjectClosingEventHandler(ObjectMgr_ProjectClosing);
        }

        /// <summary>
        /// Closing of projects other than the primary one is ignored, because every device
        /// operation here checks objects against the primary project's handle.
        /// </summary>
        private void ObjectMgr_ProjectClosing(object sender, ProjectClosingEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject != null
                && APEnvironment.Engine.Projects.PrimaryProject.Handle == e.ProjectHandle)
            {
                _bAbortCreateCertOperation = true;
            }
        }

        #region implementing ISecurityScreenTab

        /// <summary>
        /// The tab control.
        /// </summary>
        public Control TabControl
        {
            // The tab is its own content control, so the security screen hosts this instance
            // directly.
            get { return this; }
        }

        /// <summary>
        /// The tab title.
        /// </summary>
        public string TabName
        {
            get { return Resources.TabDeviceCertificates_Name; }
        }

        /// <summary>
        /// Act upon notification by the <see cref="Dialogs.SecurityScreen"/> dialog. This method 
        /// is also part of the <see cref="ISecurityScreenTab"/> interface.
        /// </summary>
        /// <param name="notification">The reason of notification.</param>
        public void Notify(SecurityScreenNotification notification)
        {
            // Activation and project changes all recompute the enabled buttons, since each state
            // depends on the primary project and on the current selections.
            if (notification == SecurityScreenNotification.TabActivated
                || notification == SecurityScreenNotification.ProjectOpened
                || notification == SecurityScreenNotification.ProjectClosed)
            {
                //
                // project has been newly opened or closed meaning selections become invalid
                // --> update nevertheless
                //
                this.UpdateDeviceControlStates();
                this.UpdateCertControlStates();
            }

            if (notification == SecurityScreenNotification.ProjectOpened
                || notification == SecurityScreenNotification.ProjectClosed)
            {
                //
                // project has been newly opened or closed meaning on project object becomes invalid
                // --> re-initialize view
                //
                this._modelDevices.Init();
                this._modelCerts.Init();
            }

            // A closing or newly opened project also ends any creation loop still polling a
            // device, in addition to the ProjectClosing event handler.
            if (   notification == SecurityScreenNotification.ProjectClosing
                || notification == SecurityScreenNotification.ProjectOpened)
            {
                this._bAbortCreateCertOperation = true;
            }
        }
        #endregion


        #region Mannipulating Control States Before/After Long-Running Operations

        /// <summary>
        /// Both trees and all buttons sit inside the split container, so disabling it blocks all
        /// input at once; a wait cursor is shown on the tab. Every call is paired with
        /// StopLengthyOperation, inside finally blocks wherever exceptions can occur.
        /// </summary>
        private void StartLengthyOperation()
        {
            _splitContainer.Enabled = false;
            _splitContainer.Parent.Cursor = Cursors.WaitCursor;
        }

        /// <summary>
        /// Reverses StartLengthyOperation: restores the default cursor, then re-enables input.
        /// </summary>
        private void StopLengthyOperation()
        {
            _splitContainer.Parent.Cursor = Cursors.Default;
            _splitContainer.Enabled = true;
        }

        #endregion

        #region operation on root certs

        /// <summary>
        /// Starts with refresh and download disabled and enables them step by step. Without a
        /// primary project, the whole split area is disabled. With one, refresh is available, and
        /// download is available only when exactly one selected device node is a certificate store.
        /// </summary>
        private void UpdateDeviceControlStates()
        {
            this._btnRefresh.Enabled = false;
            this._btnDownloadCert.Enabled = false;

            if (APEnvironment.Engine.Projects.PrimaryProject != null)
            {
                this._splitContainer.Enabled = true;

                this._btnRefresh.Enabled = true;

                if (this._treeDevices.SelectedNodes.Count == 1)
                {
                    InfoNode node = this._treeDevices.GetModelNode(this._treeDevices.SelectedNodes[0])
                             as InfoNode;

                    if (node != null
                        && node.Usage == InfoNodeUsage.CertStore)
                    {
                        this._btnDownloadCert.Enabled = true;
                    }
                }
            }
            else
            {
                this._splitContainer.Enabled = false;
            }
        }

        /// <summary>
        /// Allows a move only when the drag data is the TreeTableViewDragEventArgs that
        /// _treeCerts_NodeDrag hands to DoDragDrop; other data leaves Effect untouched.
        /// </summary>
        void _treeDevices_DragOver(object sender, DragEventArgs e)
        {
            TreeTableViewDragEventArgs te = e.Data.GetData(typeof(TreeTableViewDragEventArgs)) as TreeTableViewDragEventArgs;

            if (te != null
                && te.Node != null)
            {
                e.Effect = DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Moves a certificate between trust levels of one device. The dragged row comes from the
        /// certificate tree, the source store is the node selected in the device tree, and the
        /// target is the device node under the mouse.
        /// </summary>
        void _treeDevices_DragDrop(object sender, DragEventArgs e)
        {
            TreeTableViewDragEventArgs te = e.Data.GetData(typeof(TreeTableViewDragEventArgs)) as TreeTableViewDragEventArgs;
            
            if (te != null
                && te.Node != null
                && this._treeDevices.SelectedNodes.Count == 1)
            {
                // te.Node is a view node of the certificate tree, so it is mapped through that
                // tree's GetModelNode, not the device tree's.
                CertNode sourceCertNode
                    = this._treeCerts.GetModelNode(te.Node) as CertNode;

                InfoNode sourceStoreNode
                    = this._treeDevices.GetModelNode(this._treeDevices.SelectedNodes[0]) as InfoNode;

                // Only certificates of type IX509CustomCertificate can be moved, because the move
                // addresses the certificate by the thumbprint from AccessPlcThumbprint.
                if (sourceCertNode != null
                    && sourceCertNode.Certificate is IX509CustomCertificate
                    && sourceStoreNode != null)
                {
                    // Drag coordinates arrive in screen coordinates and must be converted to the
                    // device tree's client area before hit-testing.
                    Point p = this._treeDevices.PointToClient(new Point(e.X, e.Y));
                    TreeTableViewNode node = this._treeDevices.GetNodeAt(p.X, p.Y);

                    if (node != null)
                    {
                        InfoNode dropTargetNode = this._treeDevices.GetModelNode(node)
                             as InfoNode;

                        if (dropTargetNode != null
                            && sourceStoreNode != null)
                        {
                            // Store nodes carry the GUID of their device object; a different GUID
                            // means a different device, and the user is informed instead of
                            // anything being moved.
                            if (dropTargetNode.ObjectGuid != sourceStoreNode.ObjectGuid)
                            {
                                APEnvironment.MessageService.Information(Resources.Hint_MovingCertsToDifferentPlcNotSupported, "TabDeviceCertificates_Info_DragDrop");
                                return;
                            }
                            else if (dropTargetNode.TrustLevel != sourceStoreNode.TrustLevel
                                && dropTargetNode.Usage == InfoNodeUsage.CertStore)
                            {
                                // Reached only when the target is another certificate store of the
                                // same device; a drop onto the same trust level or onto a
                                // non-store node is silently ignored.
                                IOnlineDevice3 onlineDevice
                                    = APEnvironment.OnlineMgr.GetOnlineDevice(dropTargetNode.ObjectGuid) as IOnlineDevice3;

                                // Nothing happens without a message when the online object is not
                                // a certificate agent, including when GetOnlineDevice yields
                                // nothing of type IOnlineDevice3.
                                if (onlineDevice is IOnlineX509CertificateAgent)
                                {
                                    try
                                    {
                                        // The device object must still exist in the primary
                                        // project; otherwise the catch block shows the error
                                        // before any connection is made.
                                        if (!APEnvironment.ObjectMgr.ExistsObject(APEnvironment.Engine.Projects.PrimaryProject.Handle, dropTargetNode.ObjectGuid))
                                        {
                                            throw new InvalidOperationException(Resources.Error_DeviceIsNoteExistingInProject);
                                        }

                                        // Started inside the try, so the finally block re-enables
                                        // the control even when SharedConnect or MoveCert throws.
                                        this.StartLengthyOperation();

                                        // The connection is shared and tagged with this control as
                                        // owner; the finally block releases it only while the
                                        // device reports being connected.
                                        onlineDevice.SharedConnect(this);

                                        ((IOnlineX509CertificateAgent)onlineDevice)
                                            .MoveCert(((IX509CustomCertificate)sourceCertNode.Certificate).AccessPlcThumbprint(), sourceStoreNode.TrustLevel, dropTargetNode.TrustLevel, null, null);

                                        // The list is refilled from the source store, which stays
                                        // selected in the device tree, so it reflects that store
                                        // after the move.
                                        this._modelCerts.Refill(sourceStoreNode);
                                    }
                                    catch (Exception ex)
                                    {
                                        APEnvironment.MessageService.Error(ex.Message, "TabDeviceCertificates_Error_DragDrop");
                                    }
                                    finally
                                    {
                                        try
                                        {
                                            // Errors while disconnecting are swallowed so they
                                            // cannot replace the message already shown or skip
                                            // StopLengthyOperation.
                                            if (onlineDevice.IsConnected)
                                            {
                                                onlineDevice.SharedDisconnect(this);
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        this.StopLengthyOperation();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With exactly one InfoNode selected, the certificate tree is refilled for it. With no
        /// selection, the certificate list keeps its previous content. Button states are updated in
        /// both cases.
        /// </summary>
        void _treeDevices_SelectionChanged(object sender, EventArgs e)
        {
            if (this._treeDevices.SelectedNodes.Count == 1)
            {
                this.StartLengthyOperation();

                InfoNode node = this._treeDevices.GetModelNode(this._treeDevices.SelectedNodes[0]) as InfoNode;

                if (node != null)
                {
                    this._modelCerts.Refill(node);
                }

                this.StopLengthyOperation();
            }

            this.UpdateDeviceControlStates();
        }

        void _btnRefresh_Click(object sender, EventArgs e)
        {
            this.StartLengthyOperation();
            // Rebuilds the device tree; selection-based states are recomputed afterwards so the
            // buttons match whatever is selected after the refill.
            this._modelDevices.Refill();
            this.StopLengthyOperation();

            this.UpdateDeviceControlStates();
        }


        /// <summary>
        /// Download here means sending a certificate file from disk to the selected store on the
        /// device; success is then checked by re-reading that store.
        /// </summary>
        void _btnDownloadCert_Click(object sender, EventArgs e)
        {
            if (this._treeDevices.SelectedNodes.Count == 1)
            {
                InfoNode node = this._treeDevices.GetModelNode(this._treeDevices.SelectedNodes[0]) as InfoNode;

                if (node != null
                    && node.Usage == InfoNodeUsage.CertStore)
                {
                    // Declared outside the try: the finally block needs onlineDevice to
                    // disconnect, and the catch block needs deviceDescription for its success
                    // message.
                    IOnlineDevice3 onlineDevice = null;
                    string deviceDescription = string.Empty;

                    try
                    {
                        this.StartLengthyOperation();

                        OpenFileDialog dlg = new OpenFileDialog();

                        // The filter is read as display-name and pattern pairs separated by '|',
                        // giving two choices: .cer files and all files.
                        dlg.Filter = "Certificate Files|*.cer|All files|*.*";
                        dlg.DefaultExt = ".cer";

                        // The remembered folder is used only while it still exists; after a
                        // confirmed choice it is replaced by the chosen file's folder.
                        if (Directory.Exists(Options.CertPath))
                        {
                            dlg.InitialDirectory = Options.CertPath;
                        }

                        // Cancelling, or choosing a file that AuthFile does not report as
                        // existing, ends without a message; the finally block still restores the
                        // control.
                        if (dlg.ShowDialog(APEnvironment.FrameForm) == DialogResult.OK
                            && AuthFile.Exists(dlg.FileName))
                        {
                            Options.CertPath = Path.GetDirectoryName(dlg.FileName);

                            // The file bytes are parsed as a certificate; unreadable content
                            // throws a CryptographicException, which the catch block shows as an
                            // error.
                            X509Certificate2 cert
                                = new X509Certificate2(AuthFile.ReadAllBytes(dlg.FileName));

                            if (cert != null)
                            {
                                if (!APEnvironment.ObjectMgr.ExistsObject(APEnvironment.Engine.Projects.PrimaryProject.Handle, node.ObjectGuid))
                                {
                                    throw new InvalidOperationException(Resources.Error_DeviceIsNoteExistingInProject);
                                }

                                onlineDevice
                                    = APEnvironment.OnlineMgr.GetOnlineDevice(node.ObjectGuid) as IOnlineDevice3;

                                if (onlineDevice != null)
                                {
                                    onlineDevice.SharedConnect(this);

                                    IOnlineX509CertificateAgent certificateAgent
                                        = onlineDevice as IOnlineX509CertificateAgent;

                                    // The device text is captured before the transfer, so both the
                                    // normal path and the catch block can format
                                    // Resources.Info_CertDownloaded with it.
                                    deviceDescription = node.Information;

                                    // The certificate goes to the trust level of the selected
                                    // store node.
                                    certificateAgent.DownloadCert(cert, node.TrustLevel, null);

                                    this._modelCerts.Refill(node);

                                    // Success is judged by presence: after the refill, the store's
                                    // top-level rows are searched for the same thumbprint.
                                    // Example: if three rows are listed and none matches, found
                                    // stays false and the error message is shown, even though
                                    // DownloadCert returned normally.
                                    bool found = false;

                                    if (this._modelCerts.Sentinel.ChildCount > 0)
                                    {
                                        for (int i = 0; i < this._modelCerts.Sentinel.ChildCount; ++i)
                                        {
                                            CertNode certNode
                                                = this._modelCerts.Sentinel.GetChild(i) as CertNode;

                                            if (certNode != null
                                                && certNode.Certificate != null
                                                && certNode.Certificate.Thumbprint == cert.Thumbprint)
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (found)
                                    {
                                        APEnvironment.MessageService.Information(
                                            string.Format(Resources.Info_CertDownloaded, deviceDescription),
                                            "TabDeviceCertificates_Ok_CertDownload");
                                    }
                                    else
                                    {
                                        APEnvironment.MessageService.Error(
                                            Resources.Error_DownloadingCert,
                                            "TabDeviceCertificates_Error_CertDownload");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception whose text carries this code is reported with the success
                        // message; every other exception shows its own text as an error.
                        if (ex.Message.Contains("0x00000012"))
                        {// "No more files" is sign for success because the ElreVia PLC can't delete certificates and raises this exception.
                            APEnvironment.MessageService.Information(
                                string.Format(Resources.Info_CertDownloaded, deviceDescription),
                                "TabDeviceCertificates_Ok_CertDownload");
                        }
                        else
                        {
                            APEnvironment.MessageService.Error(
                                ex.Message,
                                "TabDeviceCertificates_Error_CertDownload");
                        }
                    }
                    finally
                    {
                        try
                        {
                            if (onlineDevice.IsConnected)
                            {
                                onlineDevice.SharedDisconnect(this);
                            }
                        }
                        catch
                        {
                        }

                        this.StopLengthyOperation();
                    }
                }
            }
        }

        #endregion

        #region operations on certs

        /// <summary>
        /// Recomputes the certificate-side buttons. Create needs a project and exactly one selected
        /// row of any kind. Delete and upload additionally need that row to be a CertNode, and
        /// upload is further limited by IsUploadAllowed.
        /// </summary>
        private void UpdateCertControlStates()
        {
            this._btnUploadCert.Enabled = false;
            this._btnDelete.Enabled = false;
            this._btnCreateCert.Enabled = false;

            if (APEnvironment.Engine.Projects.PrimaryProject != null
                && this._treeCerts.SelectedNodes.Count == 1)
            {
                ITreeTableNode modelNode = this._treeCerts.GetModelNode(this._treeCerts.SelectedNodes[0]);

                this._btnCreateCert.Enabled = true;

                if (modelNode is CertNode)
                {
                    this._btnUploadCert.Enabled = ((CertNode)modelNode).IsUploadAllowed;

                    this._btnDelete.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Starts a drag only for certificate rows; the event args themselves become the drag data
        /// that _treeDevices_DragOver and _treeDevices_DragDrop read back by type.
        /// </summary>
        void _treeCerts_NodeDrag(object sender, TreeTableViewDragEventArgs e)
        {
            if (e.Node != null
                && this._treeCerts.GetModelNode(e.Node) is CertNode)
            {
                this._treeCerts.DoDragDrop(e, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Opens the details dialog for the selected certificate, owned by this control's window
        /// handle; placeholder rows without a certificate are ignored.
        /// </summary>
        void _treeCerts_DoubleClick(object sender, EventArgs e)
        {
            if (this._treeCerts.SelectedNodes != null
                && this._treeCerts.SelectedNodes.Count == 1)
            {
                CertNode node = this._treeCerts.GetModelNode(this._treeCerts.SelectedNodes[0])
                         as CertNode;

                if (node != null
                    && node.Certificate != null)
                {
                    Helper.UIService.DisplayCertificateDetails(node.Certificate, this.Handle);
                }
            }
        }

        void _treeCerts_SelectionChanged(object sender, EventArgs e)
        {
            this.UpdateCertControlStates();
        }

        /// <summary>
        /// Creates a self-signed certificate on the device for the selected row's scenario, then
        /// polls the device until the operation ends, showing an alternating progress image in the
        /// row meanwhile.
        /// </summary>
        void _btnCreateCert_Click(object sender, EventArgs e)
        {
            // Cleared first, so that a flag left set by an earlier project change cannot end the
            // new polling loop at once.
            this._bAbortCreateCertOperation = false;

            // Stays Unknown when the device does not start the operation, which later leads into
            // the error branch.
            OnlineX509CertStates opState = OnlineX509CertStates.Unknown;

            if (this._treeCerts.SelectedNodes.Count == 1
                && this._treeDevices.SelectedNodes.Count == 1)
            {
                InfoNode deviceNode = this._treeDevices.GetModelNode(this._treeDevices.SelectedNodes[0])
                                 as InfoNode;

                InfoNode certNode = this._treeCerts.GetModelNode(this._treeCerts.SelectedNodes[0])
                                as InfoNode;

                CertNode certEntry = this._treeCerts.GetModelNode(this._treeCerts.SelectedNodes[0]) as CertNode;

                // A row holding an existing certificate is swapped for a CertNotAvailable
                // placeholder with the same scenario and then reselected, so creation proceeds as
                // it would for a missing certificate.
                if (certNode == null
                    && certEntry != null)
                {
                    certNode = new InfoNode(null, labelText: certEntry.Name + " (" + Resources.Cert_NotAvailable + ")",
                                    objectGuid: deviceNode.ObjectGuid, usage: InfoNodeUsage.CertNotAvailable,
                                    scenario: certEntry.Scenario);

                    this._modelCerts.ReplaceRootNode(certEntry, certNode);

                    TreeTableViewNode viewNode = this._treeCerts.GetViewNode(certNode);

                    if (viewNode != null)
                    {
                        viewNode.Selected = true;
                    }
                }

                // Creation continues only for placeholders marked as missing or as failed; rows in
                // any other state, such as a running calculation, do nothing.
                if (certNode != null
                    // if there's a certificate the create operation is denied because it would be blocked at target...
                    && (certNode.Usage == InfoNodeUsage.CertNotAvailable
                        || certNode.Usage == InfoNodeUsage.Error))
                {
                    // create certificate at the plc!
                    CreateCertForm dialogSettings = new CreateCertForm();

                    // Returning here happens before StartLengthyOperation and before any
                    // connection, so nothing needs undoing.
                    if (DialogResult.Cancel == dialogSettings.ShowDialog(APEnvironment.FrameForm))
                    {
                        return;
                    }

                    // The device is resolved from the GUID in the placeholder row, which for a
                    // replaced certificate row was copied from the selected device node.
                    IOnlineDevice3 onlineDevice = APEnvironment.OnlineMgr.GetOnlineDevice(certNode.ObjectGuid)
                             as IOnlineDevice3;

                    if (onlineDevice != null)
                    {
                        try
                        {
                            if (!APEnvironment.ObjectMgr.ExistsObject(APEnvironment.Engine.Projects.PrimaryProject.Handle, certNode.ObjectGuid))
                            {
                                throw new InvalidOperationException(Resources.Error_DeviceIsNoteExistingInProject);
                            }

                            this.StartLengthyOperation();

                            onlineDevice.SharedConnect(this);

                            IOnlineX509CertificateAgent certAgent = onlineDevice as IOnlineX509CertificateAgent;

                            // this call starts an operation which is supposed to be continued in another thread
                            // (non-blocking operation)
                            ushort bufferHandle = certAgent.CreateSelfSignedCert(certNode.Scenario.ID,
                                                    dialogSettings.CertKeyLength, dialogSettings.CertValidity, null);

                            // Only a handle below 0xffff starts tracking. With 0xffff itself,
                            // opState remains Unknown and the row ends in the error state.
                            if (bufferHandle < 0xffff)
                            {
                                certNode.Usage = InfoNodeUsage.CertCalculating;

                                // The row text defaults to the component information, is replaced
                                // by the scenario name when one is set, and is followed by the
                                // calculating note.
                                string s = Helper.CheckInformation(certNode.Scenario.Component);

                                if (!string.IsNullOrEmpty(certNode.Scenario.Name))
                                {
                                    s = certNode.Scenario.Name;
                                }

                                s = s + " (" + Resources.Cert_Calculating + ") ";

                                certNode.UpdateInformation(s);

                                // The initial progress image; the loop below alternates it with
                                // the 90-degree variant.
                                certNode.UpdateProgressImage(Helper.BITMAP_REFRESH);

                                // inform dialog about (external) change of one of the entries
                                this._modelCerts.RaiseChanged(new TreeTableModelEventArgs(null, 0, certNode));

                                // The first check is made at once; the loop below runs only while
                                // the device still reports Operating.
                                opState = certAgent.CheckCertOperation(bufferHandle, OnlineX509Operation.Store,
                                                                (true)/*request synch*/);

                                // The polling interval is 200 milliseconds, measured from the time
                                // of the last check.
                                DateTime refTime = DateTime.UtcNow;
                                TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, 200);

                                bool toggle = true;

                                // The loop spins on Application.DoEvents and queries the device
                                // only when more than 200 ms have passed, or when the clock has
                                // moved backwards, which would otherwise stall the elapsed-time
                                // test. Example: checks at 0 ms and 210 ms, while a pass at 150 ms
                                // only pumps messages.
                                while (opState == OnlineX509CertStates.Operating)
                                {
                                    if (   (DateTime.UtcNow - refTime) > timeSpan
                                        || DateTime.UtcNow < refTime)
                                    {// wait before polling again

                                        // The abort flag is read only at poll time, so a close
                                        // request ends the loop within about one interval. opState
                                        // then stays Operating, and the row is marked as failed
                                        // below.
                                        if (this._bAbortCreateCertOperation)
                                        {// to avoid an endless loop accept an aborted project closing...
                                            break;
                                        }

                                        opState = certAgent.CheckCertOperation(bufferHandle, OnlineX509Operation.Store,
                                                                (true)/*request synch*/);

                                        refTime = DateTime.UtcNow;

                                        // Each completed poll flips between two refresh bitmaps,
                                        // so the row image alternates roughly every 200 ms.
                                        if (toggle)
                                        {
                                            toggle = false;
                                            certNode.UpdateProgressImage(Helper.BITMAP_REFRESH_90_DEGREE);
                                        }
                                        else
                                        {
                                            toggle = true;
                                            certNode.UpdateProgressImage(Helper.BITMAP_REFRESH);
                                        }

                                        // inform dialog about (external) change of one of the entries
                                        this._modelCerts.RaiseChanged(new TreeTableModelEventArgs(null, 0, certNode));
                                    }
                                    
                                    // Pumping messages keeps the UI painting and lets
                                    // ProjectClosing or Notify set the abort flag while this
                                    // handler still runs on the UI thread.
                                    Application.DoEvents();
                                }
                            }

                            // Only Synchronized counts as success and reloads the device's store;
                            // any other state, including an aborted loop, marks the row as an
                            // error and clears its progress image.
                            if (opState == OnlineX509CertStates.Synchronized)
                            {// created...
                                // refresh cert view
                                this._modelCerts.Refill(deviceNode);
                            }
                            else
                            {// an error occurred!
                                certNode.Usage = InfoNodeUsage.Error;

                                certNode.UpdateInformation(Resources.Error_CreatingCert);

                                certNode.UpdateProgressImage(null);

                                this._modelCerts.RaiseChanged(new TreeTableModelEventArgs(null, 0, certNode));
                            }
                        }
                        catch (Exception ex)
                        {
                            // After an abort the row is left as it is, since the project and its
                            // views are being closed or replaced; otherwise the exception text is
                            // appended to the error row.
                            if (!this._bAbortCreateCertOperation 
                                && certNode != null)
                            {
                                certNode.Usage = InfoNodeUsage.Error;

                                certNode.UpdateInformation(Resources.Error_CreatingCert
                                    + " " + ex.Message);

                                certNode.UpdateProgressImage(null);

                                this._modelCerts.RaiseChanged(new TreeTableModelEventArgs(null, 0, certNode));
                            }
                        }
                        finally
                        {
                            try
                            {
                                if (onlineDevice.IsConnected)
                                {
                                    onlineDevice.SharedDisconnect(this);
                                }
                            }
                            catch
                            {
                            }
                            this.StopLengthyOperation();

                            // Reset so the next creation starts with no pending abort.
                            this._bAbortCreateCertOperation = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the selected certificate from its trust level on the device, addressed by its
        /// PLC thumbprint, then reloads the selected device node's store. Failures show their
        /// message, and the refill is skipped.
        /// </summary>
        void _btnDelete_Click(object sender, EventArgs e)
        {
            if (this._treeCerts.SelectedNodes.Count == 1
                && this._treeDevices.SelectedNodes.Count == 1)
            {
                InfoNode deviceNode = this._treeDevices.GetModelNode(this._treeDevices.SelectedNodes[0])
                                 as InfoNode;

                CertNode certNode = this._treeCerts.GetModelNode(this._treeCerts.SelectedNodes[0])
                                as CertNode;

                if (certNode != null)
                {
                    IOnlineDevice3 onlineDevice = APEnvironment.OnlineMgr.GetOnlineDevice(certNode.ObjectGuid)
                             as IOnlineDevice3;

                    // Entries whose certificate is not an IX509CustomCertificate have no
                    // AccessPlcThumbprint and are left alone without a message.
                    if (onlineDevice != null
                        && certNode.Certificate is IX509CustomCertificate)
                    {
                        try
                        {
                            if (!APEnvironment.ObjectMgr.ExistsObject(APEnvironment.Engine.Projects.PrimaryProject.Handle, certNode.ObjectGuid))
                            {
                                throw new InvalidOperationException(Resources.Error_DeviceIsNoteExistingInProject);
                            }

                            this.StartLengthyOperation();

                            // SharedConnect must precede DeleteCert; the finally block releases
                            // the connection only while the device reports being connected.
                            onlineDevice.SharedConnect(this);

                            (onlineDevice as IOnlineX509CertificateAgent)
                                .DeleteCert(((IX509CustomCertificate)certNode.Certificate).AccessPlcThumbprint(), certNode.TrustLevel, true, null);

                            // refresh cert view
                            this._modelCerts.Refill(deviceNode);
                        }
                        catch (Exception ex)
                        {
                            APEnvironment.MessageService.Error(ex.Message, "TabDeviceCertificates_Error_CertDeletion");
                        }
                        finally
                        {
                            try
                            {
                                if (onlineDevice.IsConnected)
                                {
                                    onlineDevice.SharedDisconnect(this);
                                }
                            }
                            catch
                            {
                            }
                            this.StopLengthyOperation();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Upload here means saving the selected row's certificate to a file on disk; no device
        /// connection is made, since the certificate is already held by the node.
        /// </summary>
        void _btnUploadCert_Click(object sender, EventArgs e)
        {
            if (this._treeCerts.SelectedNodes.Count == 1)
            {
                CertNode certNode = this._treeCerts.GetModelNode(this._treeCerts.SelectedNodes[0])
                                as CertNode;

                if (certNode != null
                    && certNode.Certificate != null)
                {
                    try
                    {
                        this.StartLengthyOperation();

                        SaveFileDialog dlg = new SaveFileDialog();

                        dlg.AddExtension = true;
                        dlg.DefaultExt = ".cer";
                        dlg.Filter = "Certificate Files|*.cer|All files|*.*";
                        dlg.OverwritePrompt = true;

                        if (Directory.Exists(Options.CertPath))
                        {
                            dlg.InitialDirectory = Options.CertPath;
                        }

                        // The certificate's simple name is offered as the file name; AddExtension
                        // appends .cer when the user types no extension.
                        dlg.FileName = certNode.Certificate.GetNameInfo(X509NameType.SimpleName, false);

                        // A return inside the try still runs the finally block, which undoes
                        // StartLengthyOperation.
                        if (dlg.ShowDialog(APEnvironment.FrameForm) != DialogResult.OK)
                        {
                            return;
                        }

                        Options.CertPath = Path.GetDirectoryName(dlg.FileName);

                        // X509ContentType.Cert exports the DER-encoded certificate alone, without
                        // any private key.
                        byte[] rawData = certNode.Certificate.Export(X509ContentType.Cert);

                        AuthFile.WriteAllBytes(dlg.FileName, rawData);

                        APEnvironment.MessageService.Information(
                            string.Format(Resources.Info_CertUploaded, dlg.FileName),
                            "TabDeviceCertificates_Ok_CertUpload");
                    }
                    catch (Exception ex)
                    {
                        APEnvironment.MessageService.Error(ex.Message, "TabDeviceCertificates_Error_CertUpload");
                    }
                    finally
                    {
                        this.StopLengthyOperation();
                    }
                }
            }
        }
        #endregion

        #region designer code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Designer components, including the tooltip, are released only on explicit disposal.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // Removing with a new delegate instance works because delegates compare equal by
                // target and method. This ends the constructor's subscription, so the object
                // manager no longer references the control.
                APEnvironment.ObjectMgr.ProjectClosing -= new ProjectClosingEventHandler(ObjectMgr_ProjectClosing);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: FixedPanel.Panel1 keeps the device side at its size when the tab
        /// resizes, so extra space goes to the certificate side. Each button gets its Click handler
        /// here, and the tooltip joins components for disposal.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resourceManager = new System.ComponentModel.ComponentResourceManager(typeof(TabDeviceCertificates));
            this._splitContainer = new SplitContainer();
            this._panel1 = new Panel();
            this._btnRefresh = new Button();
            this._btnDownloadCert = new Button();
            this._panel2 = new Panel();
            this._btnCreateCert = new Button();
            this._btnDelete = new Button();
            this._btnUploadCert = new Button();
            this._toolTip = new ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this._splitContainer)).BeginInit();
            this._splitContainer.Panel1.SuspendLayout();
            this._splitContainer.Panel2.SuspendLayout();
            this._splitContainer.SuspendLayout();
            this.SuspendLayout();
            //
            // _splitContainer
            //
            resourceManager.ApplyResources(this._splitContainer, "_splitContainer");
            this._splitContainer.FixedPanel = FixedPanel.Panel1;
            this._splitContainer.Name = "_splitContainer";
            this._splitContainer.Panel1.Controls.Add(this._panel1);
            this._splitContainer.Panel1.Controls.Add(this._btnRefresh);
            this._splitContainer.Panel1.Controls.Add(this._btnDownloadCert);
            this._splitContainer.Panel2.Controls.Add(this._panel2);
            this._splitContainer.Panel2.Controls.Add(this._btnCreateCert);
            this._splitContainer.Panel2.Controls.Add(this._btnDelete);
            this._splitContainer.Panel2.Controls.Add(this._btnUploadCert);
            //
            // _panel1
            //
            resourceManager.ApplyResources(this._panel1, "_panel1");
            this._panel1.Name = "_panel1";
            //
            // _btnRefresh
            //
            resourceManager.ApplyResources(this._btnRefresh, "_btnRefresh");
            this._btnRefresh.Name = "_btnRefresh";
            this._btnRefresh.UseVisualStyleBackColor = true;
            this._btnRefresh.Click += new EventHandler(this._btnRefresh_Click);
            //
            // _btnDownloadCert
            //
            resourceManager.ApplyResources(this._btnDownloadCert, "_btnDownloadCert");
            this._btnDownloadCert.Name = "_btnDownloadCert";
            this._btnDownloadCert.UseVisualStyleBackColor = true;
            this._btnDownloadCert.Click += new EventHandler(this._btnDownloadCert_Click);
            //
            // _panel2
            //
            resourceManager.ApplyResources(this._panel2, "_panel2");
            this._panel2.Name = "_panel2";
            //
            // _btnCreateCert
            //
            resourceManager.ApplyResources(this._btnCreateCert, "_btnCreateCert");
            this._btnCreateCert.Name = "_btnCreateCert";
            this._btnCreateCert.UseVisualStyleBackColor = true;
            this._btnCreateCert.Click += new EventHandler(this._btnCreateCert_Click);
            //
            // _btnDelete
            //
            resourceManager.ApplyResources(this._btnDelete, "_btnDelete");
            this._btnDelete.Name = "_btnDelete";
            this._btnDelete.UseVisualStyleBackColor = true;
            this._btnDelete.Click += new EventHandler(this._btnDelete_Click);
            //
            // _btnUploadCert
            //
            resourceManager.ApplyResources(this._btnUploadCert, "_btnUploadCert");
            this._btnUploadCert.Name = "_btnUploadCert";
            this._btnUploadCert.UseVisualStyleBackColor = true;
            this._btnUploadCert.Click += new EventHandler(this._btnUploadCert_Click);
            //
            // TabDeviceCertificates
            //
            resourceManager.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            this.Controls.Add(this._splitContainer);
            this.Name = "TabDeviceCertificates";
            this._splitContainer.Panel1.ResumeLayout(false);
            this._splitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._splitContainer)).EndInit();
            this._splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
