/*
 * Runs an Inno uninstaller silently and relays its progress to the WebView2 page. RunAsync creates
 * a pipe server with a fresh name, starts waiting for a client and passes the pipe path to the
 * uninstaller through /PIPE. A separate task reads UTF-8 lines from the pipe and posts each one to
 * the page. After the process exits, RunAsync waits at most three more seconds for that reading,
 * then posts a done message with the exit code. Dispose closes the pipe held in the field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace InstallationApp
{
    /// <summary>
    /// 运行 Inno 卸载程序，并把它经命名管道发来的进度（JSON 行）转发给页面
    /// </summary>
    public sealed class InnoUninstallerBridge : IDisposable
    {
        private readonly WebView2 _webView;
        private NamedPipeServerStream _pipe;

        public InnoUninstallerBridge(WebView2 webView)
        {
            _webView = webView;
        }

        /// <summary>
        /// 静默运行卸载程序，等待其退出后向页面发送 done，返回其退出码
        /// </summary>
        public async Task<int> RunAsync(string uninstallerExe, bool deleteUserData)
        {
            // The N format gives 32 hex digits without hyphens, so each run gets a pipe name of
            // its own.
            var pipeId = $"Magi_{Guid.NewGuid():N}";
            _pipe = MainForm.CreateInstallPipe(pipeId);
            // Begun now and awaited later in ForwardPipeLinesAsync, so the uninstaller can connect
            // while the program goes on to start it.
            var connectionTask = _pipe.WaitForConnectionAsync();

            var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
            if (deleteUserData)
                args += " /DeleteUserData";
            // With pipeId Magi_ab12 the argument reads /PIPE="\\.\pipe\Magi_ab12", the full path a
            // client opens.
            args += $@" /PIPE=""\\.\pipe\{pipeId}""";
            Logs.Info("InnoUninstallerBridge args: " + args);

            // CreateNoWindow only takes effect with UseShellExecute off. If the start throws, the
            // exception leaves RunAsync and no done message is posted.
            var proc = Process.Start(new ProcessStartInfo
            {
                FileName = uninstallerExe,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(uninstallerExe)
            });

            // 读取任务在进程退出后最多再等 3 秒：卸载程序可能根本没有连接管道
            var readTask = ForwardPipeLinesAsync(connectionTask);
            // The read task is not awaited alone: if the uninstaller never connects, the
            // connection wait never completes.
            await proc.WaitForExitAsync();
            // A read still running after the three seconds is left running, not cancelled.
            await Task.WhenAny(readTask, Task.Delay(3000));

            int exitCode = proc.ExitCode;
            Logs.Info($"InnoUninstallerBridge uninstaller exitCode={exitCode}");
            // Doubled braces are literal braces in the interpolated string; exit code 2 gives
            // {"type":"done","exitCode":2}.
            PostToPage($"{{\"type\":\"done\",\"exitCode\":{exitCode}}}");
            return exitCode;
        }

        private async Task ForwardPipeLinesAsync(Task connectionTask)
        {
            try
            {
                // A failure while waiting or reading is logged in the catch below and ends
                // forwarding; it never reaches RunAsync.
                await connectionTask;
                var reader = new StreamReader(_pipe, new UTF8Encoding(false));
                string line;
                // ReadLineAsync returns null once the client closes its end, which ends the loop.
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    Logs.Info("InnoUninstallerBridge line: " + line);
                    // Lines are posted unparsed, so the page receives the JSON exactly as the
                    // uninstaller wrote it.
                    PostToPage(line);
                }
            }
            catch (Exception ex)
            {
                Logs.Info("InnoUninstallerBridge read error: " + ex.Message);
            }
        }

        /// <summary>
        /// 在 UI 线程上发送给页面
        /// </summary>
        private void PostToPage(string json)
        {
            try
            {
                // BeginInvoke queues the call to the control's UI thread and returns at once,
                // since this runs on the reading task. A core not yet created makes the post a
                // no-op, and only errors from queuing are caught here.
                _webView.BeginInvoke(new Action(() => _webView.CoreWebView2?.PostWebMessageAsJson(json)));
            }
            catch (Exception ex)
            {
                Logs.Info("InnoUninstallerBridge post error: " + ex.Message);
            }
        }

        public void Dispose()
        {
            _pipe?.Dispose();
            _pipe = null;
        }
    }
}
