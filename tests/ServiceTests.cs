/*
 * Runs the hc_systemSvc service two ways against a test pipe server. One test starts it as a
 * mono-service process driven by Unix signals; another runs it in the test process through a
 * subclass that calls its protected start and stop. The constructor points the default client pipe
 * name and the log folder at values for this test before the service starts. LicenceRuleTests
 * checks the licence rules directly: reading files, expiry, key and hardware checks, and the
 * search for licences in the program folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using brarenex.pipe;
using hc_systemSvc;
using hc_systemSvc.License;
using Hardware = hc_systemSvc.License.LicenseFile.Hardware;
using License = hc_systemSvc.License.LicenseFile.License;
using LicenseProperty = hc_systemSvc.License.LicenseFile.LicenseProperty;
using hc_systemSvc.Helper;
using Xunit;

namespace tests
{
    /// <summary>
    /// Changes the static Client.DefaultPipeName; the shared collection keeps it from running at
    /// the same time as PipeTests.
    /// </summary>
    [Collection("pipe")]
    public class ServiceTests : IDisposable
    {
        private readonly string _pipeName = "svc" + Guid.NewGuid().ToString("N");
        private readonly Server _server;
        /// <summary>
        /// Created with every test instance but started only by the licence test.
        /// </summary>
        private readonly TestService _service = new TestService();
        /// <summary>
        /// Completes with the name of the first client that registers with the server.
        /// </summary>
        private readonly TaskCompletionSource<string> _registered = new TaskCompletionSource<string>();

        /// <summary>
        /// Exposes the protected OnStart and OnStop so the service can run inside the test process.
        /// </summary>
        private class TestService : Service1
        {
            public void Start() => OnStart(new string[0]);
            public void Stop() => OnStop();
        }

        public ServiceTests()
        {
            // Static, so the service started in this process connects to this test's server.
            Client.DefaultPipeName = _pipeName;
            Logger.LogFileDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), _pipeName)).FullName;
            _server = new Server(_pipeName);
            _server.ClientRegistered += (s, name) => _registered.TrySetResult(name);
            _server.Start();
        }

        public void Dispose()
        {
            _service.Stop();
            _server.Stop();
        }

        [Fact]
        public async Task ServiceUnderMonoServiceStartsItsPipeAndLogsPauseContinueAndStop()
        {
            var folder = Path.GetDirectoryName(typeof(Service1).Assembly.Location);
            // The service run by mono-service writes its log beside the assembly. The log is
            // deleted first so lines from an earlier run cannot pass the checks.
            var log = Path.Combine(folder, "hc_systemSvc-LogFile.txt");
            var lockFile = Path.Combine(Path.GetTempPath(), _pipeName + ".lock");
            File.Delete(log);
            // -l names the lock file from which the process id is read below; -d names the folder
            // the service runs in.
            var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} -d:{folder} hc_systemSvc.exe") { UseShellExecute = false };
            // The pipe name reaches the service process through this environment variable.
            start.EnvironmentVariables["BRARENEX_PIPE"] = _pipeName;
            Process.Start(start).WaitForExit();

            // The service registers as client "3".
            Assert.Equal("3", await _registered.Task.WithTimeout());
            var pid = File.ReadAllText(lockFile).Trim();
            // USR1, USR2 and TERM are sent in this order, and the test waits for each one's log
            // line before sending the next, so TERM comes last.
            foreach (var (signal, line) in new[] { ("USR1", "OnPause"), ("USR2", "OnContinue"), ("TERM", "SystemStart stop") })
            {
                Process.Start("kill", $"-{signal} {pid}").WaitForExit();
                Assert.True(AppControlTests.WaitFor(() => File.ReadAllText(log).Contains(line)), line);
            }
            // The start line is written before any signal, so it is checked once at the end.
            Assert.Contains("SystemStart start", File.ReadAllText(log));
        }

        [Fact]
        public async Task LicenceRequestBringsTheLicenceStateToTheMonitor()
        {
            var monitor = new TaskCompletionSource<Packet>();
            _server.DataReceived += (s, p) => monitor.TrySetResult(p);
            _service.Start();
            await _registered.Task.WithTimeout();

            // A License command from the server to client "3"; the answer goes to the server in
            // its monitor role.
            Assert.True(_server.Send(new Packet { IdReceiver = "3", Command = Command.License }));

            // The licence state comes back tagged "License" in DataInfo.
            var packet = await monitor.Task.WithTimeout();
            Assert.Equal("License", packet.DataInfo);
            var licence = await packet.Data1Async<CmdLicense>();
            Assert.Equal(CmdType.License, licence.CmdType);
            Assert.False(licence.BasisLicenseExist);
            Assert.False(licence.BasisModulLicenseExist);
            Assert.False(licence.TvLicenseExist);
            Assert.False(licence.SipPhoneLicenseExist);
        }
    }

    public class LicenceRuleTests
    {
        /// <summary>
        /// Builds a Basis_Modul licence with the given expiry date and a fixed key and CreateKey,
        /// which CheckLicense refuses, as the tests below show.
        /// </summary>
        private static License Licence(string expireDate) => new License
        {
            IsInvalid = false, Key = Convert.ToBase64String(new byte[64]),
            LicenseProperty = new LicenseProperty
            {
                Id = "Basis_Modul", Version = "Freischaltung", ExpireDate = expireDate,
                CreateKey = { P = new byte[] { 0xF7, 0x1D }, Q = new byte[] { 0xE3, 0x65 } }
            }
        };

        [Fact]
        public void ReadGivesNullForAFileThatIsNoLicence()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "<project><name>x</name></project>");
            // A file that is XML but not a licence, and a file that does not exist, both give null
            // rather than an exception.
            Assert.Null(License.Read(path));
            Assert.Null(License.Read(path + ".missing"));
        }

        [Fact]
        public void ExpiryDateIsCheckedAndEmptyMeansNoExpiry()
        {
            // Dates are written as yyyy-MM-dd: yesterday is expired, tomorrow is not.
            Assert.False(Licence(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")).CheckExpireDate());
            Assert.True(Licence(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd")).CheckExpireDate());
            // An empty date means no expiry, while a licence with nothing set fails the check.
            Assert.True(Licence("").CheckExpireDate());
            Assert.False(new License().CheckExpireDate());
        }

        [Fact]
        public void LicenceWithAWrongKeyOrForAnotherMachineIsRefused()
        {
            Assert.False(Licence("").CheckLicense());
            var otherMachine = Licence("");
            // With CheckHardware on, the licence is also tied to the given hardware number, and it
            // stays refused.
            otherMachine.Hardware = new Hardware { CheckHardware = true, HardwareNumber = "0000000000000000" };
            Assert.False(otherMachine.CheckLicense());
            Assert.False(new License().CheckLicense());
        }

        [Fact]
        public void RefusedLicenceFileInTheProgramFolderGivesNoLicence()
        {
            // The file goes into the program folder, where FindLicenses looks.
            var path = Path.Combine(Path.GetDirectoryName(typeof(License).Assembly.Location), "refused.lic");
            var licence = Licence("");
            using (var stream = File.Create(path))
                new System.Xml.Serialization.XmlSerializer(typeof(License)).Serialize(stream, licence);
            try
            {
                // The file reads back as a licence, so the refusal below comes from the checks and
                // not from reading.
                Assert.Equal("Basis_Modul", License.Read(path).LicenseProperty.Id);
                // FindLicenses fills static fields; a refused licence leaves
                // BasisModulLicenseExist false and no key.
                hc_systemSvc.License.LicenseOld.LicenseOld.FindLicenses();
                Assert.False(hc_systemSvc.License.LicenseOld.LicenseOld.BasisModulLicenseExist);
                Assert.Null(hc_systemSvc.License.LicenseOld.LicenseOld.BasisModulLicenseKey);
            }
            finally
            {
                // Deleted in finally, so a failed check leaves no licence file behind for later
                // runs.
                File.Delete(path);
            }
        }
    }
}
