/*
 * Each test drives one job of the Security Screen through TestScreen: clicking named buttons,
 * selecting lines by their text, dropping lines and answering dialogs. It then checks three
 * things: the rows the two tree tables show, the messages recorded, and the SimulatedDevice stores
 * behind PLC_1 and PLC_2. The stores start with one Own certificate per device, which the
 * SimulatedDevice constructor makes for its Web server scenario. Most expected texts come from
 * that certificate's subject "PLC_n Web server" and from the column texts that the TreeTableView
 * stub joins with "  |  ".
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using PELTELOR.ElreVia.Core.Online;
using Xunit;

namespace PELTELOR.ElreVia.SecurityAgent.Tests
{
    /// <summary>
    /// One test a job, through the Security Screen as the start opens it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The store lines as the device table shows them: indented by two spaces under their
        /// device, in the order Own, Trusted, Untrusted, Quarantine.
        /// </summary>
        private static readonly string[] Stores = { "  Own", "  Trusted", "  Untrusted", "  Quarantine" };

        [Fact]
        public void OpenScreen_ListsTheDevicesAndTheirStores()
        {
            using (TestScreen t = new TestScreen())
            {
                Assert.Equal("Devices", ((TabControl)t.Screen.Controls.Find("_tabControl", true)[0]).TabPages[0].Text);
                // With two devices of one device line and four store lines each, the table holds 2
                // × 5 = 10 lines, the count that the close-and-open test checks again.
                Assert.Equal(new[] { "PLC_1" }.Concat(Stores).Concat(new[] { "PLC_2" }).Concat(Stores), t.Lines(t.Devices));
            }
        }

        [Fact]
        public void Refresh_ListsADeviceAddedToTheProject()
        {
            using (TestScreen t = new TestScreen())
            {
                t.AddDevice("PLC_3");
                // An object added only to the object manager has no simulated device behind it.
                // The expected list shows that Refresh leaves it out.
                t.ObjectMgr.AddObject(t.Engine.Handle, Guid.NewGuid(), "Not a device");

                t.Button("_btnRefresh").PerformClick();

                // Lines that do not start with a space are device lines. Store lines are indented.
                Assert.Equal(new[] { "PLC_1", "PLC_2", "PLC_3" }, t.Lines(t.Devices).Where(l => !l.StartsWith(" ")));
            }
        }

        [Fact]
        public void SelectDeviceOrStore_ListsScenariosOrTheStore()
        {
            using (TestScreen t = new TestScreen())
            {
                t.Select(t.Devices, "PLC_1");
                string[] lines = t.Lines(t.Certs);
                // The first column is the scenario name and the second is the certificate's
                // subject "CN=PLC_1 Web server", set by SimulatedDevice.Create. Only the start is
                // compared because the columns after it change with the creation time.
                Assert.StartsWith("Web server  |  PLC_1 Web server  |  ", lines[0]);
                // The third scenario has an empty name, so its row is expected to show the
                // component text.
                Assert.Equal(new[] { "OPC UA server (no certificate)", "Encrypted communication (no certificate)" }, lines.Skip(1));

                t.Select(t.Devices, "PLC_1/Own");
                // In a store view the first column is the certificate itself, so the subject
                // appears twice.
                Assert.StartsWith("PLC_1 Web server  |  PLC_1 Web server  |  ", t.Lines(t.Certs).Single());

                t.Select(t.Devices, "PLC_1/Trusted");
                Assert.Empty(t.Lines(t.Certs));
                // Every call into SimulatedDevice needs a SharedConnect owner. This checks that
                // the screen has disconnected again after listing.
                Assert.False(t.Device1.IsConnected);
            }
        }

        [Fact]
        public void Install_PutsTheFileIntoTheSelectedStore()
        {
            using (TestScreen t = new TestScreen())
            {
                // PLC_2's own certificate is written out as DER bytes, so installing it into PLC_1
                // brings in a certificate that PLC_1 does not yet hold.
                X509Certificate2 certificate = TestScreen.Store(t.Device2, X509TrustLevel.Own)[0];
                string file = Path.Combine(t.Folder, "plc2.cer");
                File.WriteAllBytes(file, certificate.RawData);
                t.Select(t.Devices, "PLC_1/Trusted");

                t.AnswerFile(file);
                t.Button("_btnDownloadCert").PerformClick();

                // Recorded messages carry a letter prefix, "I:" for information and "E:" for
                // errors, as the other asserts show too.
                Assert.Equal("I:The certificate was installed in Trusted.", t.Messages.Single());
                // DownloadCert rebuilds the certificate from RawData, so the thumbprint is kept
                // across devices.
                Assert.Equal(certificate.Thumbprint, TestScreen.Store(t.Device1, X509TrustLevel.Trusted).Single().Thumbprint);
                Assert.StartsWith("PLC_2 Web server", t.Lines(t.Certs).Single());
            }
        }

        [Fact]
        public void Export_WritesTheDerBytesAndRemembersTheFolder()
        {
            using (TestScreen t = new TestScreen())
            {
                t.Select(t.Devices, "PLC_1");
                t.Select(t.Certs, "Web server");
                string file = Path.Combine(t.Folder, "web.cer");
                // The setting is preset to the temp folder. After the export it must equal the
                // folder of the chosen file.
                Options.CertPath = Path.GetTempPath();

                t.AnswerFile(file);
                t.Button("_btnUploadCert").PerformClick();

                Assert.Equal(TestScreen.Store(t.Device1, X509TrustLevel.Own)[0].RawData, File.ReadAllBytes(file));
                Assert.Equal("I:The certificate was exported to " + file + ".", t.Messages.Single());
                Assert.Equal(t.Folder, Options.CertPath);
            }
        }

        [Fact]
        public void Delete_RemovesTheCertificateFromTheDevice()
        {
            using (TestScreen t = new TestScreen())
            {
                t.Select(t.Devices, "PLC_1");
                t.Select(t.Certs, "Web server");

                t.Button("_btnDelete").PerformClick();

                // DeleteCert removes the certificate from the Own store and clears it from every
                // scenario that held it. The Web server row therefore falls back to its
                // placeholder.
                Assert.Equal("Web server (no certificate)", t.Lines(t.Certs)[0]);
                Assert.Empty(TestScreen.Store(t.Device1, X509TrustLevel.Own));
                Assert.Empty(t.Messages);
            }
        }

        [Fact]
        public void Create_MakesACertificateWithTheChosenKeyAndValidity()
        {
            using (TestScreen t = new TestScreen())
            {
                t.Select(t.Devices, "PLC_1");
                t.Select(t.Certs, "OPC UA server");

                // The dialog is answered before the click opens it. The answer sets a 1024-bit key
                // and 30 days and then accepts.
                t.Answer(form =>
                {
                    ((ComboBox)form.Controls.Find("_comboKeyLength", true)[0]).SelectedItem = 1024;
                    ((NumericUpDown)form.Controls.Find("_numValidity", true)[0]).Value = 30;
                    form.AcceptButton.PerformClick();
                });
                t.Button("_btnCreateCert").PerformClick();

                // The asserts follow the click directly, so the click returns only after the
                // background creation started by CreateSelfSignedCert has finished and the list
                // has been refilled.
                Assert.StartsWith("OPC UA server  |  PLC_1 OPC UA server  |  ", t.Lines(t.Certs)[1]);
                // Index 1 because Create appends to the Own store, and index 0 still holds the Web
                // server certificate made when the device was constructed.
                X509Certificate2 created = TestScreen.Store(t.Device1, X509TrustLevel.Own)[1];
                // NotAfter is set from UtcNow.AddDays(30), read just after NotBefore. Both are cut
                // to whole seconds in the certificate, so the span is 30 days plus under a second,
                // and Days gives 30.
                Assert.Equal(30, (created.NotAfter - created.NotBefore).Days);
                Assert.Equal(1024, created.PublicKey.Key.KeySize);
            }
        }

        [Fact]
        public void Move_DropOntoAnotherStoreOfTheDevice()
        {
            using (TestScreen t = new TestScreen())
            {
                string thumbprint = TestScreen.Store(t.Device1, X509TrustLevel.Own)[0].Thumbprint;
                t.Select(t.Devices, "PLC_1/Own");

                // The drag starts on the certificate line in the list and ends on another store of
                // the same device. This takes the MoveCert path, which removes the certificate
                // from Own and adds it to Trusted.
                t.Drop("PLC_1 Web server", "PLC_1/Trusted");

                Assert.Empty(TestScreen.Store(t.Device1, X509TrustLevel.Own));
                Assert.Equal(thumbprint, TestScreen.Store(t.Device1, X509TrustLevel.Trusted).Single().Thumbprint);
                // Own is still the selected store and is now empty, so the list shows no line.
                Assert.Empty(t.Lines(t.Certs));
                Assert.Empty(t.Messages);
            }
        }

        [Fact]
        public void DoubleClick_ShowsTheCertificateDetails()
        {
            using (TestScreen t = new TestScreen())
            {
                t.Select(t.Devices, "PLC_1");
                t.Select(t.Certs, "Web server");

                TestScreen.Raise(t.Certs, "OnDoubleClick", EventArgs.Empty);

                // The details window is taken to be the newest open form.
                Form details = Application.OpenForms.Cast<Form>().Last();
                Assert.Contains(TestScreen.Store(t.Device1, X509TrustLevel.Own)[0].Thumbprint, details.Controls[0].Text);
            }
        }

        [Fact]
        public void ProjectClosedAndOpened_ListsStartAfreshAndButtonsFollow()
        {
            using (TestScreen t = new TestScreen())
            {
                t.Select(t.Devices, "PLC_1");
                t.Select(t.Certs, "Web server");

                // After the close both tables are empty and every button is off, Refresh included.
                t.Engine.CloseProject();

                Assert.Empty(t.Lines(t.Devices));
                Assert.Empty(t.Lines(t.Certs));
                Assert.False(t.Button("_btnRefresh").Enabled);
                Assert.False(t.Button("_btnDelete").Enabled);

                t.Engine.OpenProject();

                // Reopening lists both devices again with their four stores each, 10 lines.
                Assert.Equal(10, t.Lines(t.Devices).Length);
                Assert.True(t.Button("_btnRefresh").Enabled);
                // Delete stays off because reopening brings back no certificate selection.
                Assert.False(t.Button("_btnDelete").Enabled);
            }
        }

        [Fact]
        public void CloseProjectWhileCreating_EndsThePollAndMarksTheRowFailed()
        {
            using (TestScreen t = new TestScreen())
            {
                t.Select(t.Devices, "PLC_1");
                t.Select(t.Certs, "OPC UA server");
                // The model row is kept before the click so its state can be read after the
                // project is gone.
                InfoNode row = (InfoNode)t.Certs.GetModelNode(t.Certs.SelectedNodes[0]);

                t.Answer(form =>
                {
                    ((ComboBox)form.Controls.Find("_comboKeyLength", true)[0]).SelectedItem = 4096;
                    form.AcceptButton.PerformClick();
                    // A 4096-bit key takes time to generate, so the close, half a second after the
                    // dialog is accepted, is meant to land while the screen is still polling the
                    // creation.
                    TestScreen.After(500, t.Engine.CloseProject);
                });
                t.Button("_btnCreateCert").PerformClick();

                // The row that was being created is marked as an error rather than left waiting.
                Assert.Equal(InfoNodeUsage.Error, row.Usage);
                Assert.Equal("The certificate could not be created.", row.Information);
                Assert.Empty(t.Lines(t.Devices));
                Assert.False(t.Device1.IsConnected);
            }
        }
    }
}
