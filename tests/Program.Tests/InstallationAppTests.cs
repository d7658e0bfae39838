using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The installer window, run as InstallationApp.exe from a copy of its build output; the test
    /// plays the page through the WebView2 stand-in's standard input and output.
    /// </summary>
    public class InstallationAppTests : ProgramTestBase
    {
        private string CopyInstallationApp(bool withUninstaller = true)
        {
            // The whole build folder is copied, but only its top-level files; subfolders are not
            // copied.
            string source = Path.GetDirectoryName(BuildOutput("InstallationApp/src", "InstallationApp.exe"));
            string target = Directory.CreateDirectory(Path.Combine(Folder, "app")).FullName;
            // Logs a hand-run left there stay behind.
            foreach (string file in Directory.GetFiles(source).Where(f => Path.GetExtension(f) != ".log"))
            {
                // Leaving unins000.exe out makes the /VERYSILENT run exit with 108 and leaves no
                // uninstaller log.
                if (withUninstaller || Path.GetFileName(file) != "unins000.exe")
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            return Path.Combine(target, "InstallationApp.exe");
        }

        private ProgramRun StartInstaller(string installer)
        {
            var run = Start(CopyInstallationApp(), $"model=install-ui \"installer={installer}\"", Path.Combine(RepoRoot, "stubs", "shell"));
            run.WaitForLine("/ui/Installer/ready.html?v=");
            return run;
        }

        private ProgramRun StartUninstaller()
        {
            var run = Start(CopyInstallationApp(), "");
            run.WaitForLine("/ui/Uninstaller/confirm-simple.html?v=");
            return run;
        }

        /// <summary>
        /// The uninstaller writes its log next to the copied app, one line of arguments per run.
        /// </summary>
        private string UninstallerLog => Path.Combine(Folder, "app", "unins000.log");

        [Fact]
        public void VerifyPathAnswersWhetherTheFolderIsValid()
        {
            using (var run = StartInstaller("setup.exe"))
            {
                run.Send("{\"action\":\"verifyPath\",\"dir\":\"/tmp\"}");
                Assert.Equal("post: {\"type\":\"verify-ath\",\"msg\":true}", run.WaitForLine("verify-ath"));
                run.Send("{\"action\":\"verifyPath\",\"dir\":\"\"}");
                Assert.Equal("post: {\"type\":\"verify-ath\",\"msg\":false}", run.WaitForLine("verify-ath"));
            }
        }

        [Fact]
        public void PathValidatorRejectsInvalidCharactersRelativeAndOverlongPaths()
        {
            using (var run = StartInstaller("setup.exe"))
            {
                // The JSON escape puts a NUL character into the path; the last path is 261
                // characters long, a slash and 260 letters.
                foreach (string dir in new[] { "/tmp/a\\u0000b", "magi/app", "/" + new string('a', 260) })
                {
                    run.Send("{\"action\":\"verifyPath\",\"dir\":\"" + dir + "\"}");
                    Assert.EndsWith("\"msg\":false}", run.WaitForLine("verify-ath"));
                }
                // A folder that doesn't exist yet still counts as valid.
                run.Send("{\"action\":\"verifyPath\",\"dir\":\"/tmp/not-there-yet/magi\"}");
                Assert.EndsWith("\"msg\":true}", run.WaitForLine("verify-ath"));
            }
        }

        [Fact]
        public void UninstallReasonsTrackEventSplitsReasonsAndPutsMtmSixth()
        {
            using (var run = StartInstaller("setup.exe"))
            {
                run.Send("{\"action\":\"track\",\"data\":{\"category\":\"install\",\"action\":\"click\",\"label\":\"V3_install_05\",\"params\":{\"reason\":\"a,b\",\"other\":\"x\"}}}");
                WaitUntil(() => EventLines().Length > 0, "the event");
            }

            string[] fields = EventLines().Single().Split('\t');
            Assert.Equal(new[] { "install", "click", "V3_install_05" }, fields.Skip(1).Take(3));
            // Fields after the fifth: "a,b" becomes reason=a and reason=b, other=x makes three,
            // two empty "=" pairs fill up to five, and MTM always comes sixth. Field 0 and field 4
            // are not checked.
            Assert.Equal(new[] { "reason=a", "reason=b", "other=x", "=", "=", "MTM=" + Mtm }, fields.Skip(5));
        }

        [Theory]
        [InlineData("model=install-ui", "/ui/Installer/ready.html", 0)]
        [InlineData("", "/ui/Uninstaller/confirm-simple.html", 1)]
        public void CloseEndsTheProgramAndOnlyAnUnconfirmedUninstallExitsWithOne(string arguments, string page, int exitCode)
        {
            using (var run = Start(CopyInstallationApp(), arguments))
            {
                run.WaitForLine(page);
                run.Send("{\"action\":\"close\"}");
                // Only closing the unconfirmed uninstall page exits with 1; closing the installer
                // exits with 0.
                Assert.Equal(exitCode, run.WaitForExit());
            }
        }

        [Theory]
        [InlineData(0, "/ui/Uninstaller/complete.html")]
        [InlineData(2, "/ui/Uninstaller/failed.html")]
        public void UninstallCompleteShowsTheCompleteOrFailedPage(int exitCode, string page)
        {
            using (var run = StartUninstaller())
            {
                run.Send("{\"action\":\"uninstall-complete\",\"payload\":{\"exitCode\":" + exitCode + "}}");
                string line = run.WaitForLine("navigate:");
                Assert.StartsWith("navigate: file:///", line);
                Assert.EndsWith(page, line);
            }
        }

        [Fact]
        public void WebView2KeepsItsDataInTheChosenFolderAndFailingThereEndsTheProgram()
        {
            string app = CopyInstallationApp();
            string dataFolder;
            using (var run = Start(app, "model=install-ui"))
            {
                run.WaitForLine("/ui/Installer/ready.html?v=");
                // The capture can end with a carriage return from the log line, hence the Trim.
                dataFolder = Regex.Match(LogText(), "select userDataFolder: (.*)").Groups[1].Value.Trim();
                Assert.True(Directory.Exists(Path.Combine(dataFolder, "EBWebView")));
            }

            // A file where WebView2's own folder goes makes the environment fail.
            string blocker = Path.Combine(dataFolder, "EBWebView");
            // The folder has to go before a file can take its name. The finally removes only the
            // file, so the next start recreates the folder.
            Directory.Delete(blocker, true);
            File.WriteAllText(blocker, "");
            try
            {
                using (var run = Start(app, "model=install-ui"))
                {
                    Assert.NotEqual(0, run.WaitForExit());
                }
            }
            finally
            {
                File.Delete(blocker);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UiUninstallRunsTheUninstallerWithItsProgressAndRetries(bool deleteUserData)
        {
            using (var run = StartUninstaller())
            {
                if (deleteUserData)
                    run.Send("{\"action\":\"delete-user-data\"}");
                run.Send("{\"action\":\"start-uninstall\",\"payload\":{\"reasons\":[\"slow\"]}}");
                run.WaitForLine("\"percent\":100");
                Assert.Equal("post: {\"type\":\"done\",\"exitCode\":0}", run.WaitForLine("\"done\""));

                // The first run ends just after it posts done; a retry before that is dropped, so retry
                // until the second run posts its first progress.
                int linesSoFar = run.Output().Length;
                // Each poll sends another retry, and only output after linesSoFar counts, so the
                // first run's own percent lines can't end the wait. The log must still hold
                // exactly two runs afterwards, so retries arriving during the second run must not
                // start a third.
                WaitUntil(() =>
                {
                    run.Send("{\"action\":\"retry-uninstall\"}");
                    return run.Output().Skip(linesSoFar).Any(line => line.Contains("\"percent\":0}"));
                }, "a second uninstall");
                run.WaitForLine("\"done\"");
            }

            string[] runs = ReadLines(UninstallerLog);
            Assert.Equal(2, runs.Length);
            Assert.All(runs, line => Assert.StartsWith("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", line));
            Assert.All(runs, line => Assert.Contains("/PIPE=", line));
            // Only the first run is checked for /DeleteUserData; whether the retry carries it is
            // left open.
            Assert.Equal(deleteUserData, runs[0].Contains("/DeleteUserData"));
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 108)]
        public void VerySilentUninstallExitsWithTheUninstallersExitCode(bool withUninstaller, int exitCode)
        {
            using (var run = Start(CopyInstallationApp(withUninstaller), "/VERYSILENT"))
            {
                Assert.Equal(exitCode, run.WaitForExit());
                // A /VERYSILENT run never opens a page.
                Assert.DoesNotContain(run.Output(), line => line.StartsWith("navigate:"));
            }
            Assert.Equal(withUninstaller ? new[] { "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DeleteUserData" } : new string[0],
                ReadLines(UninstallerLog));
        }

        [Theory]
        [InlineData("/SILENT /SUPPRESSMSGBOXES", true)]
        [InlineData("/SILENT", false)]
        public void SilentNeedsSuppressMsgBoxesToSkipTheWindow(string arguments, bool fullySilent)
        {
            using (var run = Start(CopyInstallationApp(), arguments))
            {
                if (fullySilent)
                    Assert.Equal(0, run.WaitForExit());
                else
                    run.WaitForLine("/ui/Uninstaller/confirm-simple.html");
            }
            Assert.Equal(fullySilent, File.Exists(UninstallerLog));
        }

        [Fact]
        public void InstallRunsSetupSilentlyAndStreamsItsProgress()
        {
            string setup = Path.Combine(Folder, "setup.exe");
            File.Copy(BuildOutput("stubs/InnoSetup", "InnoSetup.exe"), setup);

            using (var run = StartInstaller(setup))
            {
                run.Send("{\"action\":\"install\",\"payload\":{\"params\":\"/DIR=\\\"/tmp/magi\\\"\",\"components\":[\"main\"]}}");
                run.WaitForLine("Install request received");
                // Progress is awaited only after the installing page reports it is ready.
                run.Send("{\"action\":\"page-ready\",\"page\":\"installing\"}");
                run.WaitForLine("\"percent\":100");
                Assert.Equal("post: {\"type\":\"done\",\"exitCode\":0}", run.WaitForLine("\"done\""));
                // All eight events must carry the V3_install_06 label, as checked below.
                WaitUntil(() => EventLines().Length == 8, "the eight install events");
            }

            string arguments = ReadLines(Path.Combine(Folder, "setup.log")).Single();
            // The quotes around the /DIR value in the payload don't appear in the arguments
            // setup.exe logs.
            Assert.StartsWith("/VERYSILENT /SUPPRESSMSGBOXES /SP- /NORESTART /DIR=/tmp/magi /PIPE=", arguments);
            Assert.EndsWith(" /COMPONENTS=main", arguments);
            Assert.All(EventLines(), line => Assert.Contains("\tV3_install_06\t", line));
        }

        [Fact]
        public void InstallWithAMissingInstallerSaysSo()
        {
            using (var run = StartInstaller(Path.Combine(Folder, "missing-setup.exe")))
            {
                run.Send("{\"action\":\"install\",\"payload\":{\"params\":\"/DIR=\\\"/tmp/magi\\\"\",\"components\":[\"main\"]}}");
                Assert.Equal("post: {\"type\":\"host\",\"msg\":\"安装包文件不存在，可能已被删除\"}", run.WaitForLine("\"host\""));
            }
        }

        [Fact]
        public void LaunchAppOpensTheInstalledAppAndClosesTheWindow()
        {
            string magiCenterLog = InstallMagiCenter();
            using (var run = StartInstaller("setup.exe"))
            {
                // dir holds the path of the executable, not its folder.
                run.Send("{\"action\":\"launch-app\",\"dir\":\"" + Path.Combine(Path.GetDirectoryName(magiCenterLog), "MagiCenter.exe") + "\"}");
                Assert.Equal(0, run.WaitForExit());
            }
            // The launched program writes its log after the window has already exited, so the
            // check polls for the file.
            WaitUntil(() => File.Exists(magiCenterLog), "MagiCenter's launch");
        }
    }
}
