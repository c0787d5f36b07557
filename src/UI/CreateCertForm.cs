/*
 * A modal dialog for the key length and validity of a certificate to create. OK and Cancel set
 * DialogResult, and after OK the caller reads CertKeyLength and CertValidity.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.SecurityAgent.UI
{
    /// <summary>
    /// Asks for the key length and the validity of a self-signed certificate to create.
    /// </summary>
    internal class CreateCertForm : Form
    {
        private Label _lblKeyLength;
        private ComboBox _comboKeyLength;
        private Label _lblValidity;
        private NumericUpDown _numValidity;
        private Button _btnOk;
        private Button _btnCancel;

        internal CreateCertForm()
        {
            InitializeComponent();

            // The items are boxed ints. SelectedItem = 2048 selects a list item because boxed ints
            // compare by value, and DropDownList keeps the choice among these four, so the cast at
            // 555 holds.
            this._comboKeyLength.Items.AddRange(new object[] { 1024, 2048, 3072, 4096 });
            this._comboKeyLength.SelectedItem = 2048;
        }

        /// <summary>
        /// The key length in bits.
        /// </summary>
        internal int CertKeyLength
        {
            get { return (int)this._comboKeyLength.SelectedItem; }
        }

        /// <summary>
        /// The validity in days.
        /// </summary>
        internal int CertValidity
        {
            // The value is a decimal between 1 and 7300, 365 by default, and has no fractional
            // part.
            get { return (int)this._numValidity.Value; }
        }

        #region designer code

        private void InitializeComponent()
        {
            this._lblKeyLength = new Label();
            this._comboKeyLength = new ComboBox();
            this._lblValidity = new Label();
            this._numValidity = new NumericUpDown();
            this._btnOk = new Button();
            this._btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)(this._numValidity)).BeginInit();
            this.SuspendLayout();
            //
            // _lblKeyLength
            //
            this._lblKeyLength.Location = new Point(12, 15);
            this._lblKeyLength.Size = new Size(120, 20);
            this._lblKeyLength.Text = "Key length (bits):";
            //
            // _comboKeyLength
            //
            this._comboKeyLength.DropDownStyle = ComboBoxStyle.DropDownList;
            this._comboKeyLength.Location = new Point(140, 12);
            this._comboKeyLength.Name = "_comboKeyLength";
            this._comboKeyLength.Size = new Size(120, 21);
            //
            // _lblValidity
            //
            this._lblValidity.Location = new Point(12, 45);
            this._lblValidity.Size = new Size(120, 20);
            this._lblValidity.Text = "Validity (days):";
            //
            // _numValidity
            //
            this._numValidity.Location = new Point(140, 42);
            this._numValidity.Maximum = 7300;
            this._numValidity.Minimum = 1;
            this._numValidity.Name = "_numValidity";
            this._numValidity.Size = new Size(120, 20);
            this._numValidity.Value = 365;
            //
            // _btnOk
            //
            this._btnOk.DialogResult = DialogResult.OK;
            this._btnOk.Location = new Point(104, 80);
            this._btnOk.Name = "_btnOk";
            this._btnOk.Size = new Size(75, 23);
            this._btnOk.Text = "OK";
            //
            // _btnCancel
            //
            this._btnCancel.DialogResult = DialogResult.Cancel;
            this._btnCancel.Location = new Point(185, 80);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new Size(75, 23);
            this._btnCancel.Text = "Cancel";
            //
            // CreateCertForm
            //
            this.AcceptButton = this._btnOk;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new Size(272, 115);
            this.Controls.AddRange(new Control[] { this._lblKeyLength, this._comboKeyLength, this._lblValidity,
                this._numValidity, this._btnOk, this._btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CreateCertForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Create certificate";
            ((System.ComponentModel.ISupportInitialize)(this._numValidity)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
