/*
 * Each test drives error and rule cases of the Security Screen and checks both the messages and
 * the simulated stores. The error cases are a file that holds no certificate, a device removed
 * from the project while selected, and a creation the device refuses. The rule cases are the
 * enabled buttons for each selection and the drop targets that are refused. Each case must leave
 * the device stores as they were.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using PELTELOR.ElreVia.Core.Online;
using Xunit;

namespace PELTELOR.ElreVia.SecurityAgent.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The error message expected whenever a job runs on a device line whose object has left
        /// the project.
        /// </summary>
        private const string DeviceGone = "E:The device no longer exists in the project.";

        [Fact]
        public void DeviceGoneOrFileNoCertificate_ShowsAnErrorAndChangesNothing()
        {
            using (TestScreen t = new TestScreen())
            {
                string file = Path.Combine(t.Folder, "plc2.cer");
                File.WriteAllBytes(file, TestScreen.Store(t.Device2, X509TrustLevel.Own)[0].RawData);
                string notACertificate = Path.Combine(t.Folder, "note.cer");
                File.WriteAllText(notACertificate, "not a certificate");
                t.Select(t.Devices, "PLC_1/Trusted");
                // A text file gives a single "E:" message and nothing is installed.
                t.AnswerFile(notACertificate);
                t.Button("_btnDownloadCert").PerformClick();
                Assert.StartsWith("E:", t.Messages.Single());

                t.Select(t.Devices, "PLC_1");
                // The object is removed from the project while PLC_1 stays selected. The simulated
                // device itself is still there, so any change to its stores in what follows would
                // show up in the asserts.
                t.ObjectMgr.RemoveObject(t.Engine.Handle, t.Guid1);

                t.Select(t.Certs, "Web server");
                t.Button("_btnDelete").PerformClick();

                t.Select(t.Certs, "OPC UA server");
                t.Answer(form => form.AcceptButton.PerformClick());
                t.Button("_btnCreateCert").PerformClick();
                // Create does not give a message box. It writes the reason into the OPC UA server
                // row instead.
                Assert.Equal("The certificate could not be created. The device no longer exists in the project.", t.Lines(t.Certs)[1]);

                t.Select(t.Devices, "PLC_1/Own");
                t.Drop("PLC_1 Web server", "PLC_1/Trusted");

                t.Select(t.Devices, "PLC_1/Trusted");
                t.AnswerFile(file);
                t.Button("_btnDownloadCert").PerformClick();

                // Skip(1) passes over the file error. The three messages come from Delete, the
                // drop and the install, in that order.
                Assert.Equal(new[] { DeviceGone, DeviceGone, DeviceGone }, t.Messages.Skip(1));
                // None of the four jobs reached the device: Own still holds its one certificate
                // and Trusted is empty.
                Assert.Single(TestScreen.Store(t.Device1, X509TrustLevel.Own));
                Assert.Empty(TestScreen.Store(t.Device1, X509TrustLevel.Trusted));
                Assert.False(t.Device1.IsConnected);
            }
        }

        [Fact]
        public void CreateOnACertificateRowCancelledThenRefused_PlaceholderThenError()
        {
            using (TestScreen t = new TestScreen())
            {
                t.Select(t.Devices, "PLC_1");
                t.Select(t.Certs, "Web server");

                // Cancelling still leaves the row on its placeholder, while the device keeps its
                // certificate.
                t.Answer(form => form.CancelButton.PerformClick());
                t.Button("_btnCreateCert").PerformClick();

                Assert.Equal("Web server (no certificate)", t.Lines(t.Certs)[0]);
                Assert.Single(TestScreen.Store(t.Device1, X509TrustLevel.Own));

                // With no scenarios left, SimulatedDevice.CreateSelfSignedCert finds no scenario
                // with the ID and returns 0xffff instead of a handle. That is the refusal this
                // part checks.
                t.Device1.Scenarios.Clear();
                t.Answer(form => form.AcceptButton.PerformClick());
                t.Button("_btnCreateCert").PerformClick();

                InfoNode row = (InfoNode)t.Certs.GetModelNode(t.Certs.SelectedNodes[0]);
                Assert.Equal(InfoNodeUsage.Error, row.Usage);
                Assert.Equal("The certificate could not be created.", row.Information);
                // The row's text becomes the error itself, without a reason appended. Compare this
                // with the removed-device case, which appends one.
                Assert.Equal("The certificate could not be created.", t.Lines(t.Certs)[0]);
            }
        }

        [Fact]
        public void Buttons_FollowTheSelection()
        {
            using (TestScreen t = new TestScreen())
            {
                // Joins the names of the enabled buttons in a fixed order, so each state reads as
                // one comparable string.
                Func<string> states = () => string.Join(",", new[] { "_btnRefresh", "_btnDownloadCert", "_btnCreateCert", "_btnDelete", "_btnUploadCert" }
                    .Where(b => t.Button(b).Enabled));
                Assert.Equal("_btnRefresh", states());

                t.Select(t.Devices, "PLC_1/Trusted");
                Assert.Equal("_btnRefresh,_btnDownloadCert", states());

                t.Select(t.Devices, "PLC_1");
                Assert.Equal("_btnRefresh", states());

                t.Select(t.Certs, "OPC UA server");
                Assert.Equal("_btnRefresh,_btnCreateCert", states());

                t.Select(t.Certs, "Web server");
                // Delete and export need a row that has a certificate. Create is also on for a row
                // that has none.
                Assert.Equal("_btnRefresh,_btnCreateCert,_btnDelete,_btnUploadCert", states());
            }
        }

        [Fact]
        public void Drop_OntoAnotherDeviceGivesTheHint_OntoTheSameStoreOrADeviceRowNothing()
        {
            using (TestScreen t = new TestScreen())
            {
                t.Select(t.Devices, "PLC_1/Own");

                // Dropping onto another device's store gives the hint, dropping onto the store it
                // came from does nothing, and dropping onto a device line does nothing. Only the
                // first adds a message.
                t.Drop("PLC_1 Web server", "PLC_2/Trusted");
                t.Drop("PLC_1 Web server", "PLC_1/Own");
                t.Drop("PLC_1 Web server", "PLC_1");

                Assert.Equal("I:A certificate can only be moved between the stores of one device.", t.Messages.Single());
                Assert.Single(TestScreen.Store(t.Device1, X509TrustLevel.Own));
                // No drop changed a store: PLC_1 keeps its certificate in Own and PLC_2's Trusted
                // stays empty.
                Assert.Empty(TestScreen.Store(t.Device2, X509TrustLevel.Trusted));
            }
        }
    }
}
