using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FentaDor;
using FentaDor.Services;
using FentaDor.Tools;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The watchdog: run as FentaDor.exe, or its classes in this process where a job needs two
    /// services in one process or a rule is reached only from inside.
    /// </summary>
    public class FentaDorTests : ProgramTestBase
    {
        private static readonly string FentaDorExe = Path.Combine(TestFolder, "FentaDor.exe");

        /// <summary>
        /// Runs FentaDor with the launch argument until MagiCenter has been launched.
        /// </summary>
        private ProgramRun RunDirectLaunch(string magiCenterLog)
        {
            // With the argument MagiCenter, FentaDor launches MagiCenter without waiting for a
            // device. The run comes back still going, and the caller disposes it.
            var run = Start(FentaDorExe, "MagiCenter");
            WaitUntil(() => ReadLines(magiCenterLog).Length > 0, "MagiCenter's launch");
            return run;
        }

        [Fact]
        public void LaunchArgumentStartsMagiCenterAtOnce()
        {
            string magiCenterLog = InstallMagiCenter();

            using (RunDirectLaunch(magiCenterLog))
            {
                Assert.StartsWith("MagiCenterWatchDogServer", ReadLines(magiCenterLog).Single());
            }
        }

        [Fact]
        public void StartupSendsSelfStartupEventWithMtmThenNineInvalidEvents()
        {
            using (Start(FentaDorExe, "WatchDogServer"))
            {
                // The run ends as soon as ten events are seen, and the assertions below need
                // exactly ten: the self-startup event and nine invalid ones.
                WaitUntil(() => EventLines().Length >= 10, "ten events");
            }

            var events = EventLines().Select(line => line.Split('\t')).ToArray();
            // Fields are tab-separated; fields 1 to 3 are the category, action and label given to
            // TrackEvent.
            Assert.Equal(new[] { "App_detector", "magicenter_detector_selfstartup", "V3_app_detector_01" }, events[0].Skip(1).Take(3));
            // From field 5 on come the key=value pairs: five empty pairs show as "=", then MTM
            // carries the machine's code.
            Assert.Equal(new[] { "=", "=", "=", "=", "=", "MTM=" + Mtm }, events[0].Skip(5));
            Assert.All(events.Skip(1), e => Assert.Equal("invalid01", e[3]));
            Assert.Equal(10, events.Length);
        }

        [Fact]
        public void LogIsWrittenOnlyWhenEnableLogIsSet()
        {
            string magiCenterLog = InstallMagiCenter();
            // The padding and capitals check that the switch is trimmed and compared without case.
            SetMachineValue(SettingsKey, "EnableLog", " TRUE ");
            using (RunDirectLaunch(magiCenterLog))
            {
                WaitUntil(() => LogText().Contains("Launch command issued."), "the launch in the log");
                Assert.Contains("Service Init: MagiCenter WatchDog", LogText());
            }

            Directory.Delete(LogFolder, true);
            File.Delete(magiCenterLog);
            SetMachineValue(SettingsKey, "EnableLog", "0");
            using (RunDirectLaunch(magiCenterLog))
            {
                // With EnableLog 0 the log folder must stay uncreated, checked once MagiCenter has
                // been launched.
                Assert.False(Directory.Exists(LogFolder));
            }
        }

        [Fact]
        public void PriorityIsLoweredToIdle()
        {
            using (var run = RunDirectLaunch(InstallMagiCenter()))
            {
                // The nice value is field 19 of /proc/<pid>/stat; the name before it has no spaces.
                string[] stat = File.ReadAllText($"/proc/{run.Id}/stat").Split(' ');
                // Index 18 is field 19, the nice value; 19 is the lowest priority on Linux.
                Assert.Equal("19", stat[18]);
            }
        }

        [Fact]
        public void PluggingTheDeviceLaunchesMagiCenterAndUnpluggingIsLogged()
        {
            string magiCenterLog = InstallMagiCenter();
            // An empty argument leaves FentaDor watching for the device. None is present at start,
            // so the watcher's first scan is logged as a removal.
            using (var run = Start(FentaDorExe, ""))
            {
                WaitUntil(() => LogText().Contains("Device Remove"), "the watcher's first scan");
                // The id is written before Count, so the first scan that sees Count 1 also finds
                // the id.
                SetMachineValue(DeviceEnumKey, "0", @"USB\VID_17EF&PID_6100\5&1A2B3C4D&0&1");
                SetMachineValue(DeviceEnumKey, "Count", 1);
                WaitUntil(() => ReadLines(magiCenterLog).Length > 0, "MagiCenter's launch");
                // A launch on plugging passes --sp after the same first argument as the direct
                // launch.
                Assert.Equal("MagiCenterWatchDogServer --sp", ReadLines(magiCenterLog).Single());

                // Count 0 makes DetectorWrap return no ids, so the next rescan finds the device
                // gone and logs a second Device Remove.
                SetMachineValue(DeviceEnumKey, "Count", 0);
                WaitUntil(() => LogText().Split('\n').Count(line => line.Contains("Device Remove")) == 2, "the unplug in the log");

                run.Interrupt();
                run.WaitForExit();
            }
        }

        [Fact]
        public void MissingMagiCenterExeLaunchesNothing()
        {
            using (Start(FentaDorExe, "MagiCenter"))
            {
                // No InstallMagiCenter here, so the registry gives no install location and
                // FentaDor falls back to the default path, where no exe exists.
                WaitUntil(() => LogText().Contains("MagiCenter exe does not exist: " + @"C:\Program Files\Evritra\MagiCenter\MagiCenter.exe"), "the missing exe in the log");
            }
        }

        [Fact]
        public void SecondInstanceExitsWithoutStarting()
        {
            // Set here because this test hosts the service itself rather than starting
            // FentaDor.exe, so the events land where EventLines reads them.
            Environment.SetEnvironmentVariable("LUDP_EVENTS", EventsFile);
            try
            {
                using (var first = new Service())
                {
                    first.StartService(new string[0]);
                    WaitUntil(() => EventLines().Length > 0, "the first service's events");

                    // A mutex is re-entrant for the thread that owns it, so the second copy's Main
                    // runs elsewhere; Mono's named mutexes do not reach another process.
                    var other = new Thread(() => typeof(Service).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
                    other.Start();
                    // Join returning within five seconds shows that the second Main exited instead
                    // of running a service.
                    Assert.True(other.Join(5000), "The second copy did not exit");
                    // The pause gives a second copy time to send its own startup event, had it
                    // started; Single then proves only the first did.
                    Thread.Sleep(1500);
                    Assert.Single(EventLines(), line => line.Contains("magicenter_detector_selfstartup"));
                }
            }
            finally
            {
                // The service lowered this process's priority; the programs the next tests start
                // would inherit it.
                EcoQoSHelper.SetProcessEcoQoS(Process.GetCurrentProcess().Handle, false);
            }
        }

        [Fact]
        public void LaunchesWithinTwoSecondsOfAnotherAreSkipped()
        {
            string magiCenterLog = InstallMagiCenter();

            // Two calls back to back fall within two seconds of each other, so the second must be
            // skipped.
            MagiCenterSchedulerService.Instance.StartMagiCenter();
            MagiCenterSchedulerService.Instance.StartMagiCenter();

            WaitUntil(() => ReadLines(magiCenterLog).Length > 0, "MagiCenter's launch");
            // The extra second lets a second launch, if any, reach the log before Single counts
            // the lines.
            Thread.Sleep(1000);
            Assert.Single(ReadLines(magiCenterLog));
        }

        [Fact]
        public void QuotedInstallLocationIsUnquoted()
        {
            string magiCenterLog = InstallMagiCenter();
            string folder = Path.GetDirectoryName(magiCenterLog);
            // Surrounding spaces and quotes must be stripped before MagiCenter.exe is appended to
            // the folder.
            SetMachineValue(UninstallKey, "InstallLocation", $" \"{folder}\" ");

            Assert.Equal(Path.Combine(folder, "MagiCenter.exe"), RegistryHelper.LocalMachine.GetMagiCenterInstallPathFromRegistry());
        }

        /// <summary>
        /// The prefix before the first backslash decides the type; HID is not a recognised prefix
        /// and gives Unknown.
        /// </summary>
        [Theory]
        [InlineData(@"USB\VID_17EF&PID_6100\5&1A2B", "Usb")]
        [InlineData(@"BTHENUM\{00001124-0000-1000-8000-00805F9B34FB}_VID&000217EF\7&2F", "Bluetooth")]
        [InlineData(@"BTHLEDEVICE\{00001812-0000-1000-8000-00805F9B34FB}_DEV_VID&0217EF\8&3A", "Bluetooth")]
        [InlineData(@"HID\VID_17EF&PID_6100\6&1C", "Unknown")]
        public void DeviceTypeComesFromTheInstanceIdsEnumerator(string instanceId, string expected)
        {
            SetMachineValue(DeviceEnumKey, "0", instanceId);
            SetMachineValue(DeviceEnumKey, "Count", 1);

            using (var watcher = new DeviceWatcher())
            {
                // Start's first scan runs synchronously, so IsConnected and the type are set when
                // Start returns, with no timer tick needed.
                watcher.Start();
                Assert.True(watcher.IsConnected);
                Assert.Equal(expected, watcher.CurrentDeviceType.ToString());
            }
        }
    }
}
