/*
 * Runs the built registration handler as a separate Mono process and checks what it posts to a
 * local registration server and which confirmation files it leaves. Each test gets a fresh
 * instance. The constructor starts the server on a free loopback port, copies the handler into a
 * temporary folder and rewrites its settings to that port, and Dispose stops the server and
 * deletes the folder. Packets are written encrypted where the handler reads them, and Received
 * lists what the server got.
 */
using CleanStart.RegistrationUtilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Bridge.Tests
{
    /// <summary>
    /// Runs the built RegistrationDataHandler under Mono against the registration-server stand-in on loopback.
    /// </summary>
    public sealed class RegistrationDataHandlerTests : IDisposable
    {
        /// <summary>
        /// Packets the handler reads: one customer registration and one device registration with a
        /// model and a serial.
        /// </summary>
        const string CustomerPacket = "<Registration><FoundationBlock prod_serial_id=\"5CD0001\" pers_give_nm=\"Ana\" /><UserID>u</UserID></Registration>";
        const string DevicePacket = "<DeviceRegistration><model_id>AB123</model_id><prod_serial_id>5CD0002</prod_serial_id></DeviceRegistration>";

        /// <summary>
        /// Per-test temporary root holding the handler copy, its application data and the server's
        /// received files.
        /// </summary>
        readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly string _received;
        readonly string _registration;
        readonly string _handler;
        readonly Process _server;

        public RegistrationDataHandlerTests()
        {
            // The test assembly runs from bin/<configuration>/<framework>, so the parent folder's
            // name is the build configuration and four levels up is the repository root; for
            // repo/tests/bin/Debug/net48 this gives Debug and repo.
            string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(bin));
            string repository = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", ".."));
            _received = Path.Combine(_root, "received");
            // The handler is pointed at this appdata folder, so its registration files live here.
            _registration = Path.Combine(_root, "appdata", "IXVEVO", "Registration");
            Directory.CreateDirectory(_registration);

            // Binding to port 0 lets the system choose a free port; the listener is stopped so the
            // server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = Mono(Path.Combine(repository, "stubs", "RegistrationServer", "bin", configuration, "net48", "RegistrationServer.exe"), port + " " + _received);
            // Waiting for the server's first output line keeps tests from posting before it
            // listens.
            Assert.StartsWith("Listening", _server.StandardOutput.ReadLine());

            // A copy of the handler whose settings point at the stand-in.
            string app = Path.Combine(_root, "app");
            Directory.CreateDirectory(app);
            string built = Path.Combine(repository, "RegistrationDataHandler", "bin", configuration, "net48");
            // Copying the whole build output keeps the handler's dependencies and config beside
            // it, so editing the config leaves the build folder untouched.
            foreach (string file in Directory.GetFiles(built))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }
            _handler = Path.Combine(app, "RegistrationDataHandler.exe");
            XDocument config = XDocument.Load(_handler + ".config");
            foreach (XElement setting in config.Descendants("add"))
            {
                // Every setting value has the configured service base address replaced by the
                // loopback address and the chosen port.
                setting.SetAttributeValue("value", setting.Attribute("value").Value.Replace("https://registration.example", "http://127.0.0.1:" + port));
            }
            config.Save(_handler + ".config");
        }

        public void Dispose()
        {
            // The server is killed and awaited before the folder is deleted, so it no longer
            // writes into it.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_root, true);
        }

        static Process Mono(string program, string arguments)
        {
            // The program path is quoted so spaces in it survive; output is redirected so the
            // constructor can read the server's first line.
            var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            return Process.Start(start);
        }

        void RunHandler(string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + _handler + "\" " + arguments) { UseShellExecute = false };
            // AppData points the handler at the per-test folder, and MONO_IOMAP lets Mono resolve
            // Windows-style paths.
            start.EnvironmentVariables["AppData"] = Path.Combine(_root, "appdata");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process handler = Process.Start(start))
            {
                // A 60-second bound keeps a stuck handler from hanging the run, and every run,
                // even one that posts nothing, must exit with 0.
                Assert.True(handler.WaitForExit(60000));
                Assert.Equal(0, handler.ExitCode);
            }
        }

        void SavePacket(string name, string packet)
        {
            // The packet is protected with machine scope and this entropy, so the handler needs
            // the same entropy to read it.
            byte[] entropy = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(packet), entropy, DataProtectionScope.LocalMachine);
            // The protected bytes are stored as base64 text in <name>.dat.
            File.WriteAllText(Path.Combine(_registration, name + ".dat"), Convert.ToBase64String(data));
        }

        /// <summary>
        /// A missing folder means the server received nothing.
        /// </summary>
        string[] Received => Directory.Exists(_received) ? Directory.GetFiles(_received) : new string[0];

        [Fact]
        public void CustomerPacketIsPostedAndTheConfirmationSaved()
        {
            SavePacket("CustomerRegistration", CustomerPacket);
            RunHandler("CustomerRegistration");

            string received = Assert.Single(Received);
            // The server got the packet unchanged as XML.
            Assert.True(XNode.DeepEquals(XElement.Parse(CustomerPacket), XElement.Load(received)));
            string confirmation = File.ReadAllText(Path.Combine(_registration, "CustomerRegistration.confirmation"));
            // The confirmation the handler saved carries status_code ok and passes the
            // confirmation check.
            Assert.Equal("ok", (string)XElement.Parse(confirmation).Attribute("status_code"));
            Assert.True(RegistrationHelper.IsConfirmationOkay(confirmation, RegistrationConstants.CustomerRegistration));

            // A saved confirmation means the registration is done: nothing is posted again.
            RunHandler("CustomerRegistration");
            Assert.Single(Received);
        }

        [Fact]
        public void DevicePacketIsPostedAndTheConfirmationSaved()
        {
            SavePacket("DeviceRegistration", DevicePacket);
            RunHandler("DeviceRegistration");

            // The posted device packet includes its serial.
            Assert.Contains("5CD0002", File.ReadAllText(Assert.Single(Received)));
            Assert.True(File.Exists(Path.Combine(_registration, "DeviceRegistration.confirmation")));
        }

        [Fact]
        public void RejectedDevicePacketLeavesNoConfirmation()
        {
            // An empty serial makes the handler reject the packet without posting it.
            SavePacket("DeviceRegistration", "<DeviceRegistration><prod_serial_id /></DeviceRegistration>");
            RunHandler("DeviceRegistration");

            Assert.Empty(Received);
            Assert.False(File.Exists(Path.Combine(_registration, "DeviceRegistration.confirmation")));
        }

        [Fact]
        public void NothingIsPostedWithoutAPacketOrAKnownMode()
        {
            // Each run here must post nothing: no packet yet, an empty mode, a mode in the wrong
            // letter case, and a reminder request.
            RunHandler("CustomerRegistration");
            SavePacket("CustomerRegistration", CustomerPacket);
            RunHandler("");
            RunHandler("customerregistration");
            RunHandler("SetReminder /ReminderTaskName=r /TaskTiggerTime=5 /RunOnlyIfNetworkAvailable=true /ExePath= /tmp/a.exe /Arguments=CustomerRegistration");

            Assert.Empty(Received);
            // Only the packet file remains, so none of the runs wrote a confirmation.
            Assert.Equal(new[] { "CustomerRegistration.dat" }, Directory.GetFiles(_registration).Select(Path.GetFileName));
        }

        [Fact]
        public void ConfirmationRulesOfBothMethods()
        {
            const string customer = RegistrationConstants.CustomerRegistration;
            // For customer confirmations, status_code is matched without regard to case and a
            // payload without an error element is required; a missing payload, a missing status,
            // another code or non-XML text fails.
            Assert.True(RegistrationHelper.IsConfirmationOkay("<r status_code=\"OK\"><payload /></r>", customer));
            Assert.False(RegistrationHelper.IsConfirmationOkay("<r status_code=\"ok\"><payload><error>x</error></payload></r>", customer));
            Assert.False(RegistrationHelper.IsConfirmationOkay("<r status_code=\"error\"><payload /></r>", customer));
            Assert.False(RegistrationHelper.IsConfirmationOkay("<r status_code=\"ok\" />", customer));
            Assert.False(RegistrationHelper.IsConfirmationOkay("<r><payload /></r>", customer));
            Assert.False(RegistrationHelper.IsConfirmationOkay("not xml", customer));

            const string device = RegistrationConstants.DeviceRegistration;
            const string ns = "http://registration.example/Schemas/ProductRegistraions/CDORS.xsd";
            // Device confirmations need a Response element with no message text; the namespace is
            // not checked.
            Assert.True(RegistrationHelper.IsConfirmationOkay("<ProductRegistrationsResponse xmlns=\"urn:other\"><Response /></ProductRegistrationsResponse>", device));
            Assert.True(RegistrationHelper.IsConfirmationOkay("<ProductRegistrationsResponse xmlns=\"" + ns + "\"><Response><Message /></Response></ProductRegistrationsResponse>", device));
            Assert.False(RegistrationHelper.IsConfirmationOkay("<ProductRegistrationsResponse xmlns=\"urn:other\"><Response><Message>bad serial</Message></Response></ProductRegistrationsResponse>", device));
            // An unknown registration method is not confirmed.
            Assert.False(RegistrationHelper.IsConfirmationOkay("<r status_code=\"ok\"><payload /></r>", "Other"));
        }
    }
}
