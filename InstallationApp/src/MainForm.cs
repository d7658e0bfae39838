/*
 * Hosts a borderless WinForms window that runs either an install UI or an uninstall UI in
 * WebView2, or a windowless flow for a fully silent uninstall. The constructor fixes the mode from
 * the model string and the command-line silent switches. OnLoadAsync then prepares a writable
 * WebView2 profile folder, extracts the web UI and navigates to a local HTML page.
 * WebMessageReceived turns JSON actions from the page into window operations, install and
 * uninstall runs and tracking events; the installer is launched only once the installing page
 * reports ready, and its JSON-line progress is relayed from a named pipe. A system-wide mutex and
 * exit code 1618 both cause a second install or uninstall to be refused with a message box, after
 * which the window closes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;                 // UnsafeRelaxedJsonEscaping
using System.Collections.Generic;
using InstallationApp.Helper;                    // WebUiExtractorHelper
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static InstallationApp.Device.WindowNativeMethods;
using Magicenter.Collection.MidToolhost;
using System.Linq;
namespace InstallationApp
{
    public class MainForm : Form
    {
        // 与 LogViewer 共用的软件忙互斥名（需与 PipeServer 一致；Global 以便与 Setup/卸载子进程跨会话同权限时可互开）
        private const string SetupBusyMutexName = @"Global\EvritraMagiCenter_Setup_Uninstall_Busy";
        /// <summary>
        /// Exit code compared against installer and uninstaller results and against the percent and
        /// exitCode fields of pipe lines; a match means another setup run is active, and the busy
        /// message replaces the normal result.
        /// </summary>
        private const int SetupBusyExitCode = 1618;
        /// <summary>
        /// Searched case-insensitively as a substring of each raw pipe line by IsSetupBusyPipeLine;
        /// any line containing it counts as busy, whatever its JSON shape.
        /// </summary>
        private const string SetupBusyPipeMessage = "Uninstall already running";
        /// <summary>
        /// User-facing text shown at most once by ShowSetupBusyAndClose before the window closes.
        /// </summary>
        private const string SetupBusyUserMessage = "Evritra MagiCenter 的安装或卸载程序正在运行，请等待其完成后再试。";

        /// <summary>
        /// Silence level taken from Inno-style command-line switches; VerySilent wins when both
        /// switches are present.
        /// </summary>
        private enum SilentMode
        {
            None = 0,
            Silent = 1,
            VerySilent = 2
        }

        /// <summary>
        /// Same field order and int size as the Win32 RECT, so Marshal.PtrToStructure can read the
        /// suggested window rectangle that WM_DPICHANGED passes in lParam.
        /// </summary>
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        private readonly SilentMode _startupSilentMode;
        private readonly bool _startupSuppressMsgBoxes;
        /// <summary>
        /// True for /VERYSILENT alone, or for /SILENT together with /SUPPRESSMSGBOXES; in uninstall
        /// mode this selects the windowless flow that never creates WebView2 or any page.
        /// </summary>
        private bool IsFullySilentStartup =>
            _startupSilentMode == SilentMode.VerySilent ||
            (_startupSilentMode == SilentMode.Silent && _startupSuppressMsgBoxes);

        /// <summary>
        /// Latch that keeps the busy message box to at most one showing: it is set inside
        /// ShowSetupBusyAndClose, cleared at the start of each StartInstallAsync run, and makes
        /// HandleSetupBusyExitCode return true immediately.
        /// </summary>
        private bool _setupBusyHandled;

        /// <summary>
        /// Scans the whole argument array, program path included, for exact case-insensitive
        /// matches. Example: app.exe /silent /SUPPRESSMSGBOXES gives (Silent, true); adding
        /// /VERYSILENT anywhere gives (VerySilent, true). The suppress flag is read independently
        /// of the mode.
        /// </summary>
        private static (SilentMode mode, bool suppress) ParseSilentFlags(string[] args)
        {
            bool Has(string flag) => args.Any(e => string.Equals(e, flag, StringComparison.OrdinalIgnoreCase));

            bool suppress = Has("/SUPPRESSMSGBOXES");
            if (Has("/VERYSILENT")) return (SilentMode.VerySilent, suppress);
            if (Has("/SILENT")) return (SilentMode.Silent, suppress);
            return (SilentMode.None, suppress);
        }

        /// <summary>
        /// 若安装/卸载正在进行，则提示并关闭窗口。
        /// </summary>
        private bool BlockIfSetupBusy(string reason)
        {
            // Returns false with no side effects when no other process holds the mutex; otherwise
            // it logs the reason, shows the busy message, closes the form and returns true so the
            // caller stops its action.
            if (!IsSetupBusyMutexHeld())
                return false;

            Logs.Info("[SetupBusy] blocked: " + reason);
            ShowSetupBusyAndClose();
            return true;
        }

        /// <summary>
        /// Probes the shared mutex without keeping it. A mutex that does not exist means idle; one
        /// that can be acquired with zero wait is released at once and also means idle; one that
        /// cannot be acquired means another process owns it.
        /// </summary>
        private static bool IsSetupBusyMutexHeld()
        {
            try
            {
                using Mutex m = Mutex.OpenExisting(SetupBusyMutexName);
                // 用零超时尝试获取：拿到说明当前没人持有（正常可立即释放）；拿不到说明有进程占用
                try
                {
                    if (m.WaitOne(0))
                    {
                        m.ReleaseMutex();
                        return false;
                    }

                    return true;
                }
                catch (AbandonedMutexException)
                {
                    // 持有者异常退出遗留的废弃互斥体，当作无人占用
                    try
                    {
                        m.ReleaseMutex();
                    }
                    catch
                    {
                        /* 已释放等情况忽略 */
                    }

                    return false;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Nobody has created the mutex, so no install or uninstall is running.
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                // 权限原因无法打开时，保守处理：视为忙
                Logs.Info("[SetupBusyMutex] Open unauthorized: " + ex.Message);
                return true;
            }
            catch (Exception ex)
            {
                Logs.Info($"[SetupBusyMutex] check error: {ex}");
                // Any other failure is logged and treated as not busy, so the UI goes on instead
                // of blocking.
                return false;
            }
        }

        /// <summary>
        /// 展示一次提示并关闭窗口（确保提示能弹出）。
        /// </summary>
        private void ShowSetupBusyAndClose()
        {
            // Stops on a disposed form, because neither Invoke nor a message box owned by this
            // form can work then.
            if (this.IsDisposed)
                return;

            // Background callers such as the pipe reader and the install task arrive here off the
            // UI thread. Invoke marshals the work synchronously so that the message box and Close
            // run on the UI thread; an Invoke failure, for example on a closing form, is only
            // logged.
            if (InvokeRequired)
            {
                try
                {
                    Invoke(new Action(ShowSetupBusyAndClose));
                }
                catch (Exception ex)
                {
                    Logs.Info($"[SetupBusy] Invoke failed: {ex}");
                }

                return;
            }

            ShowSetupBusyAndClose();

            void ShowSetupBusyAndClose()
            {
                // Checked and set on the UI thread, so a busy signal that arrives from both the
                // pipe and the exit code still shows just one message box.
                if (_setupBusyHandled || this.IsDisposed)
                    return;
                _setupBusyHandled = true;

                Logs.Info("[SetupBusy] show message box then close");
                // Modal and owned by this form, so Close runs only after the user dismisses the
                // box.
                MessageBox.Show(
                    this,
                    SetupBusyUserMessage,
                    "Evritra MagiCenter",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Exceptions from Close are ignored; the busy latch stays set either way.
                try
                {
                    Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 依据“命名管道同样为安装器的输出（JSON 行）”，
        /// 判断是否包含与重复执行相关的退出提示。
        /// 重复执行的退出码以 1618 显示，正好对应 Unins 的 1618 检测。 
        /// </summary>
        private static bool IsSetupBusyPipeLine(string line)
        {
            // Blank or whitespace-only lines are never busy signals.
            if (string.IsNullOrWhiteSpace(line))
                return false;

            // Example: a plain-text line containing "uninstall already running" in any letter case
            // matches here, before any JSON parsing.
            if (line.IndexOf(SetupBusyPipeMessage, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // 兼容：percent / exitCode 为 1618 的 JSON 行
            try
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                // Example: {"percent":1618} or {"exitCode":1618} returns true, while
                // {"percent":50} falls through to false.
                JsonElement root = doc.RootElement;
                if (root.TryGetProperty("percent", out JsonElement pe) && pe.TryGetInt32(out int p) && p == SetupBusyExitCode)
                    return true;
                if (root.TryGetProperty("exitCode", out JsonElement ce) && ce.TryGetInt32(out int c) && c == SetupBusyExitCode)
                    return true;
            }
            catch (JsonException)
            {
                // 非 JSON 行
            }

            return false;
        }
        
        /// <summary>
        /// Returns true when the busy case was already handled, or when this exit code is 1618, in
        /// which case it shows the message and closes. Any other code returns false so the caller
        /// reports a normal result. Example: exit 0 with no earlier busy signal returns false.
        /// </summary>
        private bool HandleSetupBusyExitCode(int exitCode, string reason)
        {
            if (_setupBusyHandled)
                return true;

            if (exitCode != SetupBusyExitCode)
                return false;

            Logs.Info($"[SetupBusy] {reason}, exitCode={exitCode}");
            ShowSetupBusyAndClose();
            return true;
        }
        /// <summary>
        /// Gate shared by start-uninstall and retry-uninstall. It refuses while an ExecuteUninstall
        /// run is active, closes the form if the setup mutex is held, and otherwise claims the
        /// uninstall flag, which ExecuteUninstall clears in its finally block.
        /// </summary>
        private bool TryBeginUninstallUi()
        {
            if (_isUninstalling)
            {
                Logs.Info("WebMessageReceived Already uninstalling");
                return false;
            }

            if (BlockIfSetupBusy("uninstall click"))
                return false;

            _isUninstalling = true;
            return true;
        }

        /// <summary>
        /// Installer package path, set from the constructor's packagePath only in install-ui mode;
        /// being static, it is shared by every instance in the process.
        /// </summary>
        private static string _installerPath = string.Empty;

        /// <summary>
        /// Last path handed to LaunchInstalledApplication, with quotes removed.
        /// </summary>
        private static string _magcAppPath = string.Empty;

        /// <summary>
        /// Path of unins000.exe beside this executable; assigned only in uninstall mode, so it
        /// stays null in install-ui mode.
        /// </summary>
        private readonly string _uninstallerPath;

        // 安装相关字段
        private InstallInfo? _pendingInstall;
        /// <summary>
        /// Set for the whole StartInstallAsync run and reset in its finally block; the install
        /// action checks it to reject duplicate requests, and StartInstallAsync checks it again
        /// itself.
        /// </summary>
        private bool _isInstalling;
        /// <summary>
        /// Set by TryBeginUninstallUi and reset when ExecuteUninstall ends, so a retry is accepted
        /// only after the previous attempt has finished.
        /// </summary>
        private bool _isUninstalling;
        /// <summary>
        /// Read by the close action: if it is still false in uninstall mode, closing sets exit code
        /// 1.
        /// </summary>
        private bool _userConfirmedUninstall; // 用户手动点击卸载按钮确认执行了卸载流程
        /// <summary>
        /// Only ever set to true, by the delete-user-data action or the silent flow; it goes to
        /// RunUninstallerDirectAsync, which then adds /DeleteUserData, and to the bridge's
        /// RunAsync.
        /// </summary>
        private bool _deleteUserData; // 用户选择是否删除用户数据（登录账号、历史数据、VPN 等）

        /// <summary>
        /// Created in the constructor but added to Controls only at the end of OnLoadAsync, after
        /// its CoreWebView2 exists and navigation has begun.
        /// </summary>
        private WebView2 webView21;
        private InnoUninstallerBridge? _bridge;
        private string _model;
        private readonly Size _designLogicalClientSize = new Size(600, 400); // 逻辑 96 DPI，用于 DPI 尺寸换算
        /// <summary>
        /// Fixes the mode once: model "install-ui" means install, and any other value, including
        /// the ModelValue.modelValue fallback used when model is null, means uninstall. It creates
        /// the window handle early through ApplyRoundCornerNoBorderLine, keeps the form transparent
        /// until the first navigation completes, and wires Load to either the WebView2 flow or the
        /// windowless silent uninstall.
        /// </summary>
        public MainForm(string model, string packagePath)
        {
            model ??= ModelValue.modelValue;
            Logs.Info("MainForm initialize model ：" + model);
            if (model == "install-ui")
            {
                this.Text = "Install";
            }
            else
            {
                this.Text = "Uninstall";
            }

            InitializeComponent();
            ApplyRoundCornerNoBorderLine();
            // Transparent until the NavigationCompleted handler in OnLoadAsync sets Opacity to 1,
            // so the borderless frame is not seen empty while WebView2 starts.
            Opacity = 0;
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;

            webView21 = new WebView2();
            webView21.Dock = DockStyle.Fill;

            // 逻辑客户区 600x400（96 DPI），避免在系统已缩放的屏幕上再次放大
            this.ClientSize = _designLogicalClientSize;

            // 静默卸载：在启动早期解析（布局/WebView2 都还没创建也能拿到）
            var args = Environment.GetCommandLineArgs();
            (_startupSilentMode, _startupSuppressMsgBoxes) = ParseSilentFlags(args);
            Logs.Info("[Startup] CommandLine: " + Environment.CommandLine);
            Logs.Info($"[Startup] SilentMode={_startupSilentMode}, SuppressMsgBoxes={_startupSuppressMsgBoxes}, FullySilent={IsFullySilentStartup}");

            _model = model;
            // Despite its name this is true for every non-install model; only together with
            // IsFullySilentStartup does it select the windowless path.
            bool isSilentUninstall = _model != "install-ui";

            if (isSilentUninstall && IsFullySilentStartup)
            {
                // 全静默：隐藏窗口、跳过WebView2/UI
                this.ShowInTaskbar = false;
                this.Opacity = 0;
                this.WindowState = FormWindowState.Minimized;
                this.Load += OnLoadSilentUninstallAsync;
            }
            else
            {
                this.Load += OnLoadAsync;
            }

            Logs.Info("MainForm packagePath： " + packagePath);
            
            // Reads the tracking singleton now, so its initialization state and cached MTM code
            // appear in the startup log.
            Ludp ludpInstance = Ludp.Instance;
            Logs.Info($"[Tracking] Ludp.Instance accessed, IsInitialized: {Ludp.IsInitialized}");
            Logs.Info("[Tracking] CachedMtmCode: " + ludpInstance.CachedMtmCode);

            if (_model == "install-ui")
            {
                _installerPath = packagePath;
                Logs.Info("MainForm InstallerPath: " + _installerPath);
            }
            else
            {
                // 使用BaseDirectory作为主程序路径
                try
                {
                    // Resolved against the application base directory, so uninstall mode expects
                    // this executable to sit next to unins000.exe.
                    _uninstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unins000.exe");
                    Logs.Info("MainForm UninstallerPath: " + _uninstallerPath);
                }
                catch (Exception ex)
                {
                    Logs.Info("MainForm Not UninstallerPath: " + Configuration.Instance.UninstallPath);
                }
            }

            //检查 WebView2 运行时
            if (!isSilentUninstall && !IsFullySilentStartup)
            {
                CheckWebView2Runtime();
            }
        }
        /// <summary>
        /// Load handler for the visible UI. It sizes the window for the monitor DPI, picks and
        /// checks a WebView2 profile folder, creates the WebView2 environment, and hooks messages
        /// and navigation before any page loads, then navigates to the install or uninstall start
        /// page. If WebView2 creation fails it sets exit code -1 and closes; other exceptions are
        /// only logged.
        /// </summary>
        private async void OnLoadAsync(object? sender, EventArgs e)
        {
            try
            {
                ApplyDpiScaling();
                Logs.Info("OnLoadAsync started");

                // WebView2 userDataFolder must be writable by the process integrity level.
                // Installer/uninstaller runs as Administrator (high IL), so prefer a path under
                // CommonAppData (ProgramData). Falling back to LocalAppData is unreliable because
                // high-IL processes have write access denied to the user's local AppData directory.
                bool isElevated = IsProcessElevated();
                // Separate profile folders per mode, so the install and uninstall WebView2
                // instances never share one user data folder.
                string appName = (_model == "install-ui") ? "WebView2_Install" : "WebView2_Uninstall";
                string baseAppFolder;
                if (isElevated)
                {
                    // Elevated process: write to ProgramData\MagiInstaller (writable by SYSTEM and Administrators)
                    baseAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MagiInstaller");
                    Logs.Info($"OnLoadAsync Run as an administrator，use CommonAppData as the root directory for WebView2: {baseAppFolder}");
                }
                else
                {
                    // Non-elevated: try LocalAppData first
                    baseAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagiInstaller");
                    Logs.Info($"OnLoadAsync Run as an ordinary user，use LocalAppData as the root directory for WebView2: {baseAppFolder}");
                }

                string preferredFolder = Path.Combine(baseAppFolder, appName);
                
                // Verify write permission and create the folder
                string userDataFolder = EnsureWritableUserDataFolder(preferredFolder, appName);
                // Created again here because EnsureWritableUserDataFolder may return a fallback
                // path; the call does nothing when the folder already exists.
                Directory.CreateDirectory(userDataFolder);

                // Cleanup old WebView2 data folders
                CleanupOldWebView2Folders();

                // 初始化WebView2环境
                try
                {
                    // 使用字符串路径，让 WebView2 自动检测并使用系统安装的固定版本
                    string? browserExecutableFolder = null; // null = 自动检测系统安装的版本
                    
                    // 使用上面选定的可写目录作为用户数据目录
                    var environment = await CoreWebView2Environment.CreateAsync(
                        browserExecutableFolder,
                        userDataFolder,
                        null);

                    // 使用预先初始化的环境
                    await webView21.EnsureCoreWebView2Async(environment);
                    Logs.Info("OnLoadAsync WebView2 control initialized successfully");
                }
                catch (Exception ex)
                {
                    Logs.Info("OnLoadAsync WebView2 initialization error: initialization failure.");
                    // 窗口不可见且没有界面：以失败退出码关闭，否则进程会一直在后台运行
                    Environment.ExitCode = -1;
                    Close();
                    return;
                }

                // 配置WebView2 - 启用DevTools用于调试
                webView21.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView21.CoreWebView2.Settings.AreDevToolsEnabled = true;

                // 设置消息处理器 - 在 NavigateToString 之前注册以确保不会丢失消息
                webView21.CoreWebView2.WebMessageReceived += WebMessageReceived;
                Logs.Info("OnLoadAsync WebMessageReceived event handler attached");

                // Only the first completed navigation changes anything, because Opacity is checked
                // for 0. The handler runs for failed navigations too, so the window also becomes
                // visible when the page load fails.
                webView21.CoreWebView2.NavigationCompleted += (s, args) =>
                {
                    if (this.Opacity == 0)
                    {
                        Logs.Info($"OnLoadAsync Navigation completed, showing window (Success: {args.IsSuccess})");
                        this.Opacity = 1;
                    }
                };
                // 设置缩放
                ApplyZoomIfReady();

                // 解压并加载界面页面
                string appDir = GetWebUIRoot();
                // GetWebUIRoot extracts the packaged UI and returns null if that fails; the
                // Path.Combine calls below then throw into the outer catch, which only logs.
                Logs.Info($"OnLoadAsync Application directory: {appDir}");

                if (_model == "install-ui")
                {
                    // 安装模式 - 优先从文件加载
                    string installPath = Path.Combine(appDir, "ui", "Installer", "ready.html");
                    Logs.Info($"OnLoadAsync Launch exists: {File.Exists(installPath)}");
                    {
                        // When the page file is missing nothing is navigated, so
                        // NavigationCompleted never fires and the window keeps opacity 0.
                        if (File.Exists(installPath))
                        {
                            // 使用 Uri 将文件路径统一转换为 file:// URL，避免路径格式问题
                            var fileUri = new Uri(installPath);
                            // A millisecond timestamp query such as ready.html?v=<milliseconds>
                            // gives every launch a distinct URL, so an earlier cached copy of the
                            // page is not reused.
                            string v = $"?v={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                            var uriWithVersion = fileUri.AbsoluteUri + v;
                            Logs.Info($"OnLoadAsync Navigating to: {uriWithVersion}");
                            webView21.CoreWebView2.Navigate(uriWithVersion);
                        }
                        else
                        {
                            Logs.Info("OnLoadAsync The install UI path does not exist.");
                        }
                    }
                }
                else
                {
                    // 卸载模式 - 优先从文件加载
                    string uninstallPath = Path.Combine(appDir, "ui", "Uninstaller", "confirm-simple.html");
                    Logs.Info($"OnLoadAsync Uninstall exists: {File.Exists(uninstallPath)}");
                    {
                        if (File.Exists(uninstallPath))
                        {
                            // 使用 Uri 将文件路径统一转换为 file:// URL
                            var fileUri = new Uri(uninstallPath);
                            string v = $"?v={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                            var uriWithVersion = fileUri.AbsoluteUri + v;
                            Logs.Info($"OnLoadAsync Navigating to: {uriWithVersion}");
                            webView21.CoreWebView2.Navigate(uriWithVersion);
                        }
                        else
                        {
                            Logs.Info("OnLoadAsync The Uninstall UI path does not exist.");
                        }
                    }
                }

                // 添加WebView到控件
                this.Controls.Add(webView21);
            }
            catch (Exception ex)
            {
                Logs.Info("OnLoadAsync Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Load handler for the fully silent uninstall: no WebView2 and no page, and the form is
        /// never made visible. The process exit code mirrors the uninstaller's, including -404 when
        /// unins000.exe is missing and -1 when an exception occurs.
        /// </summary>
        private async void OnLoadSilentUninstallAsync(object? sender, EventArgs e)
        {
            try
            {
                Logs.Info("[SilentUninstall] Start silent uninstall flow. Skip WebView2/UI.");
                // 先让 Load 返回：卸载程序不存在时下面会立即 Close()，不能发生在窗口创建过程中
                await Task.Yield();

                // 默认删除用户数据
                _deleteUserData = true;

                // unins000.exe 是 Inno 原生可执行文件：直接启动并追加静默参数，不依赖 WebView2、不依赖 UI
                int childExitCode = await RunUninstallerDirectAsync(_uninstallerPath, _deleteUserData);
                Logs.Info($"[SilentUninstall] Uninstaller exitCode={childExitCode}");

                // Passed through unchanged, so whoever launched this process sees the
                // uninstaller's own result.
                Environment.ExitCode = childExitCode;
            }
            catch (Exception ex)
            {
                Logs.Error("[SilentUninstall] Error: " + ex);
                Environment.ExitCode = -1;
            }
            finally
            {
                // 窗口仍然存在，必须Close()，否则进程不会退出
                try { Close(); } catch { }
            }
        }
        /// <summary>
        /// Runs unins000.exe hidden and waits for it. The arguments become "/VERYSILENT
        /// /SUPPRESSMSGBOXES /NORESTART", plus " /DeleteUserData" when requested. Returns -404 for
        /// an empty or missing path, -2 when Process.Start gives no process, and otherwise the
        /// child's exit code.
        /// </summary>
        private static async Task<int> RunUninstallerDirectAsync(string uninstallerExe, bool deleteUserData)
        {
            if (string.IsNullOrWhiteSpace(uninstallerExe) || !File.Exists(uninstallerExe))
                return -404;

            var args = new List<string>
    {
        "/VERYSILENT",
        "/SUPPRESSMSGBOXES",
        "/NORESTART",
    };

            if (deleteUserData)
                args.Add("/DeleteUserData");

            var psi = new ProcessStartInfo
            {
                FileName = uninstallerExe,
                Arguments = string.Join(" ", args),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(uninstallerExe)
            };

            var proc = Process.Start(psi);
            if (proc == null) return -2;

            await proc.WaitForExitAsync();
            return proc.ExitCode;
        }

        /// <summary>
        /// 检查当前进程是否有管理员权限
        /// </summary>
        private bool IsProcessElevated()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                Logs.Info("IsProcessElevated error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 确保 WebView2 的 userDataFolder 可写；如果 LocalAppData 下的文件夹没权限，就降级使用备用目录。
        /// </summary>
        private string EnsureWritableUserDataFolder(string preferredFolder, string modeTag)
        {
            Logs.Info("EnsureWritableUserDataFolder WebView2 active user: " + WindowsIdentity.GetCurrent().Name);
            Logs.Info("EnsureWritableUserDataFolder WebView2 select userDataFolder: " + preferredFolder);

            string preferredDataDir = Path.Combine(preferredFolder, "EBWebView");

            // 首先尝试清理可能损坏的竞争，避免因为损坏目录导致 Start FBIN 失败
            TryCleanupBrokenFolder(preferredDataDir);

            // 1. 优先尝试主路径（LocalAppData\MagiInstaller\WebView2_Xxx） (Normal)
            if (TryCreateAndTestFolder(preferredFolder))
            {
                return preferredFolder;
            }

            // 2. 兜底：改到当前用户自己的子目录（推荐）
            string userName = (WindowsIdentity.GetCurrent().User?.Value) ?? "CurrentUser";
            string isolatedFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MagiInstallerUserData",
                userName,
                modeTag);

            Logs.Info("EnsureWritableUserDataFolder WebView2 Attempt to isolate the directory: " + isolatedFolder);
            TryCleanupBrokenFolder(isolatedFolder);
            if (TryCreateAndTestFolder(isolatedFolder))
            {
                Logs.Info("EnsureWritableUserDataFolder WebView2 Use the isolated directory as userDataFolder: " + isolatedFolder);
                return isolatedFolder;
            }

            // 3. 再兜底：退回到原来的路径
            string tempFolder = Path.Combine(Path.GetTempPath(), "MagiInstaller", modeTag);
            Logs.Info("EnsureWritableUserDataFolder WebView2 Try to go back to the previous directory: " + tempFolder);
            TryCleanupBrokenFolder(tempFolder);
            if (TryCreateAndTestFolder(tempFolder))
            {
                Logs.Info("EnsureWritableUserDataFolder WebView2 Use the rollback directory as userDataFolder: " + tempFolder);
                return tempFolder;
            }

            // 4. 如果三个都失败，明确报错
            string error = "EnsureWritableUserDataFolder WebView2 The current identity does not have any writeable directories available WebView2 userData，Check for any restrictions AppData/Temp access right。";
            Logs.Info(error);
            throw new InvalidOperationException(error);
        }

        /// <summary>
        /// Writability is proven by creating, writing and deleting write_test.tmp, because an
        /// existing folder says nothing about its access rights. Any exception, including one from
        /// the delete, yields false.
        /// </summary>
        private bool TryCreateAndTestFolder(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);

                string testFile = Path.Combine(folder, "write_test.tmp");
                File.WriteAllText(testFile, "ok");
                File.Delete(testFile);

                Logs.Info("TryCreateAndTestFolder WebView2 Table of Contents can be written: " + folder);
                return true;
            }
            catch (Exception ex)
            {
                Logs.Info("TryCreateAndTestFolder WebView2 The table of contents is unavailable: " + folder + ", ex=" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// 将窗口置顶一次（前置+激活）
        /// </summary>
        private void BringWindowToFrontOnce()
        {
            Logs.Debug("BringWindowToFrontOnce Begin");
            try
            {
                if (this.WindowState == FormWindowState.Minimized)
                    this.WindowState = FormWindowState.Normal;

                this.Show();

                bool old = this.TopMost;
                this.TopMost = true;
                this.TopMost = old;
                Logs.Debug("BringWindowToFrontOnce TopMost :" + this.TopMost);
                this.Activate();
                this.BringToFront();
            }
            catch (Exception ex)
            {
                Logs.Error("BringWindowToFrontOnce error: " + ex);
            }
        }

        /// <summary>
        /// 检查WebView2运行时是否已安装
        /// </summary>
        private void CheckWebView2Runtime()
        {
            try
            {
                string workingDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Microsoft",
                    "EdgeWebView",
                    "Application"
                );
                if (Directory.Exists(workingDir))
                {
                    Logs.Info("CheckWebView2Runtime WebView2 Runtime found: " + workingDir);
                }
                else
                {
                    Logs.Info("CheckWebView2Runtime WebView2 Runtime not found");
                }
            }
            catch (Exception ex)
            {
                Logs.Info($"CheckWebView2Runtime Error checking WebView2: {ex}");
            }
        }

        /// <summary>
        /// 删除可能损坏的 WebView2 用户数据文件夹，避免 WinHttp 等错误
        /// </summary>
        private void TryCleanupBrokenFolder(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Logs.Info("TryCleanupBrokenFolder WebView2 Preparing to delete the suspected bad directory: " + folder);
                    Directory.Delete(folder, true);
                    Logs.Info("TryCleanupBrokenFolder WebView2 The old directory has been deleted: " + folder);
                }
            }
            catch (Exception ex)
            {
                Logs.Info("TryCleanupBrokenFolder WebView2 Failed to delete the old directory: " + folder + ", ex=" + ex.Message);
            }
        }

        /// <summary>
        /// 清理超过 3 天未访问的旧 WebView2 用户数据文件夹（避免 AppData 目录越积越多导致异常）
        /// </summary>
        private void CleanupOldWebView2Folders()
        {
            try
            {
                // Only subfolders of LocalAppData\MagiInstaller whose names match WebView2Data_*
                // are candidates; the WebView2_Install and WebView2_Uninstall folders used by
                // OnLoadAsync do not match that pattern.
                string baseFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MagiInstaller");

                if (!Directory.Exists(baseFolder))
                    return;

                // Example: run at 10:00 on a Friday, the cutoff is 10:00 on Tuesday, so a folder
                // last accessed on Monday is deleted and one accessed on Wednesday stays. The
                // inner catch keeps one failing folder from stopping the rest.
                DateTime cutoff = DateTime.Now.AddDays(-3);

                foreach (var dir in Directory.GetDirectories(baseFolder, "WebView2Data_*"))
                {
                    try
                    {
                        DirectoryInfo info = new DirectoryInfo(dir);
                        if (info.LastAccessTime < cutoff)
                        {
                            Logs.Info("CleanupOldWebView2Folders Cleaning up old WebView2 folder: " + dir);
                            info.Delete(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.Info("CleanupOldWebView2Folders Failed to delete " + dir + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.Info($"CleanupOldWebView2Folders Error cleaning up WebView2 folders: {ex}");
            }
        }

        /// <summary>
        /// 当 WebView2 核心已初始化且消息处理器已就绪时，设置缩放比例为 1.0
        /// （DPI 感知已在窗口创建前声明自适应，不再依赖 ZoomFactor 做缩放，避免发绿模糊）
        /// </summary>
        private void ApplyZoomIfReady()
        {
            // Only delegates to SafeApplyWebView2Zoom, which does nothing until CoreWebView2
            // exists; OnLoadAsync calls this after EnsureCoreWebView2Async has finished.
            SafeApplyWebView2Zoom();
        }
        /// <summary>
        /// 拖动窗口
        /// </summary>
        private void TryBeginDrag()
        {
            try
            {
                // ReleaseCapture followed by WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat
                // the press as a title-bar drag, so the borderless window follows the mouse; the
                // page has to send "drag" while the button is still down.
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
            }
            catch (Exception ex)
            {
                Logs.Info("TryBeginDrag Error: " + ex.ToString());
            }
        }
        
        /// <summary>
        /// 处理来自WebView的消息
        /// </summary>
        private async void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
           
            try
            {
                // WebMessageAsJson holds the page's postMessage argument serialized as JSON, so an
                // object sent by the page arrives here as its JSON text.
                string jsonMessage = e.WebMessageAsJson;
                Logs.Info("WebMessageReceived Received raw message: " + jsonMessage);

                var root = JsonDocument.Parse(jsonMessage).RootElement;
                if (!root.TryGetProperty("action", out var actionProp))
                {
                    Logs.Info("WebMessageReceived No action property in message");
                    return;
                }

                string action = actionProp.GetString();
                Logs.Info("WebMessageReceived Processing action: " + action);

                // 处理埋点请求
                if (action == "track")
                {
                    HandleTrackEvent(root);
                    return;
                }

                // 处理界面交互请求（简洁协议）
                switch (action)
                {
                    case "minimize":
                        Logs.Info("WebMessageReceived Minimizing window");
                        this.WindowState = FormWindowState.Minimized;
                        break;

                    case "openBrowse":

                        Logs.Info("WebMessageReceived openBrowse:" + jsonMessage);
                        // The url value goes to the shell with UseShellExecute, so the system's
                        // default handler opens it; a message without url does nothing.
                        if (root.TryGetProperty("url", out var openBrowserProp))
                        {
                            var psi = new ProcessStartInfo
                            {
                                FileName = openBrowserProp.GetString(),
                                UseShellExecute = true
                            };
                            Process.Start(psi);
                        }
                        break;

                    case "close":
                        Logs.Info("WebMessageReceived Closing application");
                        // 用户在卸载模式下点击关闭/取消但未确认：明确以 exit 1 退出，避免被误判为静默卸载成功
                        if (_model != "install-ui" && !_userConfirmedUninstall)
                        {
                            Logs.Info("WebMessageReceived User cancelled uninstall, will exit with code 1");
                            Environment.ExitCode = 1;
                        }
                        this.Close();
                        break;

                    case "drag":
                        Logs.Info("WebMessageReceived Starting drag");
                        TryBeginDrag();
                        break;

                    case "browse":
                        Logs.Info("WebMessageReceived Opening folder browser");
                        // The dialog is modal on the UI thread. On OK the chosen folder is stored
                        // in Configuration.Instance.AppdataPath and sent back as a set-path
                        // message; Cancel sends nothing.
                        using (var dlg = new FolderBrowserDialog())
                        {
                            dlg.Description = "Choose install folder";
                            if (dlg.ShowDialog(this) == DialogResult.OK)
                            {
                                var setPathMsg = new { action = "set-path", path = dlg.SelectedPath };
                                Configuration.Instance.AppdataPath = dlg.SelectedPath;
                                await PostMessageSafe(JsonSerializer.Serialize(setPathMsg, JsonOpt));
                            }
                        }
                        break;

                    case "install":
                        Logs.Info("WebMessageReceived Install action received");
                        // 防止重复安装
                        if (_isInstalling)
                        {
                            Logs.Info("WebMessageReceived Installation already in progress, ignoring duplicate request");
                            await PostMessageSafe(JsonSerializer.Serialize(new { type = "host", msg = "Installation already in progress" }, JsonOpt));
                            break;
                        }

                        // A held setup mutex closes the window here, before any request is stored.
                        if (BlockIfSetupBusy("install click"))
                            break;
                        
                        if (root.TryGetProperty("payload", out var payload))
                        {
                            // payload.params is required and read as the install directory; a
                            // missing property throws KeyNotFoundException, which reaches the
                            // catch that reports a host error to the page.
                            var paramsEl = payload.GetProperty("params");
                            var installDir = paramsEl.GetString();
                            // Components come next. Example: ["main", "", "extra"] becomes main
                            // and extra, and a payload with no components property becomes just
                            // main. An empty array stays empty, and StartInstallAsync then adds no
                            // /COMPONENTS switch.
                            Logs.Info("WebMessageReceived Install dir:" + installDir);
                            
                            // 解析组件列表
                            string[] components = payload.TryGetProperty("components", out var componentsEl)
                                ? componentsEl.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()
                                : new[] { "main" };
                            Logs.Info("WebMessageReceived Install main:" + components);
                            // 不立即开始安装，而是保存安装请求，等待installing页面准备好
                            Logs.Info("WebMessageReceived Prepare for installation and check the installation package path...");
                            // The package path came from the constructor; an empty path and a
                            // missing file both stop here with a host message and leave no pending
                            // request.
                            if (string.IsNullOrEmpty(_installerPath))
                            {
                                var message = new
                                {
                                    type = "host",
                                    msg = "安装器路径为空，无法继续安装"
                                };
                                await PostMessageSafe(JsonSerializer.Serialize(message, JsonOpt));
                                Logs.Info("WebMessageReceived Installer path is empty");
                                break;
                            }

                            Logs.Info("WebMessageReceived path: " + _installerPath);
                            
                            // Listing the .exe files in the package folder only feeds the log and
                            // has no effect on the check below.
                            var targetDir = Path.GetDirectoryName(_installerPath);
                            if (Directory.Exists(targetDir))
                            {
                                Logs.Info("WebMessageReceived Parent directory exists: " + targetDir);
                                var exeFiles = Directory.GetFiles(targetDir, "*.exe");
                                foreach (var exe in exeFiles)
                                {
                                    Logs.Info("WebMessageReceived ： " + Path.GetFileName(exe));
                                }
                            }
                            else
                            {
                                Logs.Info("WebMessageReceived The parent directory has been deleted: " + targetDir);
                            }

                            if (!File.Exists(_installerPath))
                            {
                                var message = new
                                {
                                    type = "host",
                                    msg = "安装包文件不存在，可能已被删除"
                                };
                                await PostMessageSafe(JsonSerializer.Serialize(message, JsonOpt));
                                Logs.Info("WebMessageReceived Installation error - File not found: " + _installerPath);
                                break;

                            }
                            else
                            {
                                Logs.Info("WebMessageReceived Find the installation package and prepare to start the installation process.");
                            }

                            // Only the request is stored; the installer starts when the installing
                            // page posts page-ready, so its progress messages have a listener. A
                            // second install message before that replaces the stored request.
                            _pendingInstall = new InstallInfo
                            {
                                Dir = installDir,
                                Comps = components,
                                MagiExePath = _installerPath
                            };
                            
                            Logs.Info("WebMessageReceived Install request saved, waiting for installing page");
                            var readyMsg = new
                            {
                                type = "host",
                                msg = "Install request received, waiting for installing page"
                            };
                            await PostMessageSafe(JsonSerializer.Serialize(readyMsg, JsonOpt));
                        }
                        else
                        {
                            Logs.Info("WebMessageReceived No payload in install message");
                            await PostMessageSafe("{\"type\":\"host\",\"msg\":\"No payload in install message\"}");
                        }
                        break;

                    case "page-ready":
                        string pageName = root.TryGetProperty("page", out var pageProp) ? pageProp.GetString() : "";
                        // Page names other than "installing" are only logged.
                        Logs.Info("WebMessageReceived Page ready notification: " + pageName);

                        // 检查是否是installing页面，并且有待执行的安装
                        if (pageName == "installing")
                        {
                            {
                                Logs.Info("WebMessageReceived Installing page is ready");

                                // The request is cleared after it is handed to a thread-pool task,
                                // so a repeated page-ready does not start a second run;
                                // StartInstallAsync also rejects overlap through _isInstalling.
                                if (_pendingInstall.HasValue)
                                {
                                    var install = _pendingInstall.Value;
                                    Logs.Info("WebMessageReceived Found pending install, starting installation");
                                    await PostMessageSafe("{\"type\":\"host\",\"msg\":\"Starting installation process\"}");
                                    // Runs off the UI thread; everything it sends to the page goes
                                    // through PostMessageSafe, which marshals back to the UI
                                    // thread.
                                    _ = Task.Run(async () => await StartInstallAsync(install.MagiExePath, install.Dir, install.Comps));
                                    _pendingInstall = null;
                                }
                                else
                                {
                                    Logs.Info("WebMessageReceived No pending install found");
                                    await PostMessageSafe("{\"type\":\"host\",\"msg\":\"Installing page ready, but no pending installation\"}");
                                }
                            }

                        }

                        break;

                    case "launch-app":
                        Logs.Info("WebMessageReceived Launch app action received");
                        // Without a dir property nothing is launched and the window stays open.
                        if (root.TryGetProperty("dir", out var dirProp))
                        {
                            string dir2 = dirProp.GetString();
                            LaunchInstalledApplication(dir2);
                        }
                        break;

                    case "delete-user-data":
                        _deleteUserData = true;
                        Logs.Info("WebMessageReceived  User requested to delete user data");
                        break;

                    case "start-uninstall":
                        if (!TryBeginUninstallUi())
                        {
                            break;
                        }

                        // 用户在 confirm-simple 点击"开始卸载"，显式确认
                        _userConfirmedUninstall = true;
                        // Reasons are read from payload.reasons, with null entries turned into
                        // empty strings. The uninstall itself runs on the thread pool;
                        // retry-uninstall goes straight to that step.
                        var reasons = new List<string>();
                        if (root.TryGetProperty("payload", out var uninstallPayload))
                        {
                            if (uninstallPayload.TryGetProperty("reasons", out var reasonsEl))
                            {
                                foreach (var r in reasonsEl.EnumerateArray())
                                    reasons.Add(r.GetString() ?? "");
                            }
                        }
                        Logs.Info($"WebMessageReceived Delete user data: {_deleteUserData}");
                        _ = Task.Run(() => ExecuteUninstall());
                        break;

                    case "retry-uninstall":
                        if (!TryBeginUninstallUi())
                        {
                            break;
                        }
                        _ = Task.Run(() => ExecuteUninstall());
                        break;

                    case "unpage-ready":
                        var pageName2 = root.TryGetProperty("page", out var pageProp2) ? pageProp2.GetString() : "";
                        Logs.Info("WebMessageReceived  Page ready: " + pageName2);

                        break;

                    case "uninstall-complete":
                        // Defaults to success: a missing payload or exitCode reads as 0 and shows
                        // complete.html, while any non-zero code shows failed.html. A non-integer
                        // exitCode throws into the catch below.
                        int exitCode = 0;
                        if (root.TryGetProperty("payload", out var completePayload))
                        {
                            if (completePayload.TryGetProperty("exitCode", out var codeProp))
                            {
                                exitCode = codeProp.GetInt32();
                            }
                        }
                        Logs.Info($"WebMessageReceived  Uninstall complete with exit code: {exitCode}");
                        // 显示完成页面
                        ShowCompletePage(exitCode == 0);
                        break;
                    
                    case "verifyPath":
                        // 校验
                        if (root.TryGetProperty("dir", out var path))
                        {
                            // In both branches the page receives type verify-ath with msg set to
                            // the boolean result; only the log text differs.
                            bool isPass = PathValidatorHelper.IsValidPath(path.GetString(), out var message);
                            if (!isPass)
                            {
                                var messages = new
                                {
                                    type = "verify-ath",
                                    msg = isPass
                                };
                                await PostMessageSafe(JsonSerializer.Serialize(messages, JsonOpt));
                                Logs.Error("Path is not legal!");
                                break;
                            }
                            var messages1 = new
                            {
                                type = "verify-ath",
                                msg = isPass
                            };
                            await PostMessageSafe(JsonSerializer.Serialize(messages1, JsonOpt));

                            Logs.Error("Path is legal!");

                        }

                        break;
                    case "openPath":
                        Logs.Info("WebMessageReceived openBrowse:" + jsonMessage);
                        // The path property only gates the action. The file opened is always
                        // ThirdPartyNotices.txt in the application folder, through the shell's
                        // open verb, and nothing happens when that file is missing.
                        if (root.TryGetProperty("path", out var noticeProp))
                        {
                            var notices = noticeProp.GetString();
                            var noticesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThirdPartyNotices.txt");
                            Logs.Info("WebMessageReceived noticesPath" + noticesPath);
                            if (File.Exists(noticesPath))
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = noticesPath,
                                    UseShellExecute = true,
                                    Verb = "open"
                                });
                            }

                        }
                        break;

                    default:
                        Logs.Info("WebMessageReceived Unknown action: " + action);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logs.Info("WebMessageReceived Error: " + ex.Message);
                var errorMsg = new { type = "log", msg = "host error: " + ex.Message };
                try
                {
                    await PostMessageSafe(JsonSerializer.Serialize(errorMsg, JsonOpt));
                }
                catch (Exception ex2)
                {
                    Logs.Info($"WebMessageReceived Could not send error message: {ex2}");
                }
            }
        }

        /// <summary>
        /// 处理页面发来的埋点请求
        /// </summary>
        private void HandleTrackEvent(JsonElement root)
        {
            try
            {
                if (!root.TryGetProperty("data", out var data))
                {
                    Logs.Info("HandleTrackEvent Track event missing data property");
                    return;
                }

                Ludp ludp = Ludp.Instance;
                string category = data.TryGetProperty("category", out var categoryProp) ? categoryProp.GetString() : "";
                string trackAction = data.TryGetProperty("action", out var trackActionProp) ? trackActionProp.GetString() : "";
                string label = data.TryGetProperty("label", out var labelProp) ? labelProp.GetString() : "";

                var trackParams = new List<(string key, string value)>();
                if (data.TryGetProperty("params", out var paramsProp))
                {
                    foreach (var prop in paramsProp.EnumerateObject())
                    {
                        string value = prop.Value.ValueKind == JsonValueKind.String
                            ? prop.Value.GetString()
                            : prop.Value.ToString();
                        trackParams.Add((prop.Name, value ?? ""));
                    }
                }

                // Known labels append empty key/value pairs after whatever the page sent, a fixed
                // number per label; for example V3_install_01 gains two empty pairs.
                switch (label)
                {
                    case "V3_install_01":
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        break;

                    case "V3_install_02":
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        break;

                    case "V3_install_03":
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        break;

                    case "V3_install_04":
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        trackParams.Add(("", ""));
                        break;

                    case "V3_install_05":
                        {
                            string reason = null;
                            string other = null;
                            // Walks backwards so RemoveAt does not shift entries that have not
                            // been visited yet. If a key occurs twice, the earlier one in the list
                            // is read last and wins.
                            for (int i = trackParams.Count - 1; i >= 0; i--)
                            {
                                if (trackParams[i].key == "reason")
                                {
                                    reason = trackParams[i].value;
                                    trackParams.RemoveAt(i);
                                }
                                else if (trackParams[i].key == "other")
                                {
                                    other = trackParams[i].value;
                                    trackParams.RemoveAt(i);
                                }
                            }

                            // 多个卸载原因拆分为多条 reason
                            if (!string.IsNullOrEmpty(reason))
                            {
                                // Example: reason "slow, crash,," yields reason=slow and
                                // reason=crash; empty pieces and whitespace-only pieces are
                                // dropped.
                                foreach (string part in reason.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    string trimmed = part.Trim();
                                    if (!string.IsNullOrEmpty(trimmed))
                                    {
                                        trackParams.Add(("reason", trimmed));
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(other))
                            {
                                trackParams.Add(("other", other));
                            }

                            // 补齐到 5 个参数后插入 MTM
                            int padCount = 5 - trackParams.Count;
                            // Pads to five entries so that MTM can be inserted at index 5.
                            // Example: reason "a,b" and other "x" with no other params give three
                            // entries, two empty pairs are added, and MTM becomes the sixth entry.
                            // With more than five entries padCount is negative, nothing is added,
                            // and MTM lands between the fifth and sixth entries.
                            for (int i = 0; i < padCount; i++)
                            {
                                trackParams.Add(("", ""));
                            }

                            trackParams.Insert(5, ("MTM", ludp.CachedMtmCode));
                            break;
                        }

                    case "V3_install_06":
                        break;

                    default:
                        Logs.Info("HandleTrackEvent Unhandled track label: " + label);
                        break;
                }

                // Every label except V3_install_05, where MTM was inserted above, and
                // V3_install_06, which gets no MTM, has MTM appended last; unknown labels are
                // included.
                if (label != "V3_install_05" && label != "V3_install_06")
                {
                    trackParams.Add(("MTM", ludp.CachedMtmCode));
                }

                string paramText = string.Join(", ", trackParams.Select(p => p.key + "=" + p.value));
                Logs.Info("Track Event: " + label + " | category=" + category + ", action=" + trackAction + " | params=[" + paramText + "]");
                ludp.TrackEvent(category, trackAction, label, trackParams);
            }
            catch (Exception ex)
            {
                Logs.Error("HandleTrackEvent Error: " + ex.Message);
            }
        }

        /// <summary>
        /// 安全的人机交互：直接调用 CoreWebView2.PostWebMessageAsJson，不通过页面 JS。
        /// WebView2 的 WM_DPICHANGED / DPI 虚拟化可能导致页面 JS 的 postMessage 静默丢失，
        /// 所以这里直接走 native PostWebMessageAsJson，绕开页面 JS。
        /// </summary>
        private Task PostMessageSafe(string json)
        {
            try
            {
                if (webView21 == null || webView21.IsDisposed)
                    return Task.CompletedTask;

                if (webView21.InvokeRequired)
                {
                    // 回到 UI 线程：不用 await 等它（避免 await 未等待警告），直接 fire-and-forget 投递 UI 线程
                    webView21.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            webView21.CoreWebView2?.PostWebMessageAsJson(json);
                        }
                        catch (Exception ex)
                        {
                            Logs.Info("WebMessageReceived PostMessageSafe error: " + ex);
                        }
                    }));
                }
                else
                {
                    webView21.CoreWebView2?.PostWebMessageAsJson(json);
                }
            }
            catch (Exception ex)
            {
                Logs.Info("WebMessageReceived PostMessageSafe error: " + ex);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 发送一条 host 消息给页面：PostMessageSafe({"type":"host","msg": msg})
        /// </summary>
        private Task PostHostMessageSafe(string msg)
        {
            var json = JsonSerializer.Serialize(new { type = "host", msg }, JsonOpt);
            return PostMessageSafe(json);
        }

        /// <summary>
        /// 发送一条 progress 消息给页面：PostMessageSafe({"type":"progress","percent":N,"msg":M})
        /// </summary>
        private Task PostProgressMessageSafe(int percent, string msg)
        {
            // Example: (20, "ok") produces {"type":"progress","percent":20,"msg":"ok"}.
            var json = JsonSerializer.Serialize(new { type = "progress", percent, msg }, JsonOpt);
            return PostMessageSafe(json);
        }

        internal static NamedPipeServerStream CreateInstallPipe(string pipeId)
        {
            // Inbound-only server end that accepts a single client: the installer writes, this
            // process reads. It is opened for asynchronous use with 8192-byte buffers.
            return new NamedPipeServerStream(
                pipeId,
                PipeDirection.In,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                8192,
                8192);
        }

        private async Task ReportPipeConnectionProgressAsync(Task connectionTask)
        {
            // Posts a 0% progress tick once per second until the connection task completes, for at
            // most 90 ticks. Example: a connection after 2.5 s produces (1/90s) and (2/90s), and
            // the check after the third second ends the loop.
            for (int i = 0; i < 90; i++)
            {
                await Task.Delay(1000);
                if (connectionTask.IsCompleted) break;
                await PostProgressMessageSafe(0, $"等待安装器连接... ({i + 1}/90s)");
            }
        }

        private async Task KillInstallerIfRunningAsync(Process? proc, string reason)
        {
            // Does nothing when there is no process or it has already exited; otherwise it kills
            // the process and waits for the exit, and logs failures such as the process exiting in
            // between.
            if (proc == null || proc.HasExited) return;

            Logs.Info("StartInstallAsync Killing installer process: " + reason);
            try
            {
                proc.Kill();
                await proc.WaitForExitAsync();
            }
            catch (Exception ex)
            {
                Logs.Info($"StartInstallAsync Error killing process: {ex}");
            }
        }
        #region 处理完成以及安装

        /// <summary>
        /// 向WebView发送消息
        /// </summary>

        private async Task PostMessage(string json)
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        // 直接调用异步方法即可，不需要额外的 async/await
                        PostMessage(json);
                    }));
                }
                else if (webView21.CoreWebView2 != null)
                {
                    // 使用异步执行相同的 JavaScript 代码
                    await webView21.CoreWebView2.ExecuteScriptAsync(
                        @$"window.postMessage({json}, '*')"
                    );
                    Logs.Info("PostMessage  Posted message: " + json);
                }
            }
            catch (Exception ex)
            {

                Logs.Info($"PostMessage  Error posting message: {ex}");

            }
        }

        /// <summary>
        /// 执行安装操作
        /// </summary>
        private async Task StartInstallAsync(string installerPath, string dir, string[] components)
        {
            if (_isInstalling)
            {
                Logs.Info("StartInstallAsyncInstallation already in progress");
                return;
            }

            _isInstalling = true;
            // Each new run may show the busy message again.
            _setupBusyHandled = false;
            Logs.Info("StartInstallAsync begin - Installer: " + installerPath);

            NamedPipeServerStream? pipeServer = null;
            CancellationTokenSource? cts = null;
            Process? proc = null;

            try
            {
                await PostProgressMessageSafe(0, "Initializing MagiCenter installation...");

                // 验证安装器存在
                if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
                {
                    throw new FileNotFoundException("MagiCenter installer not found: " + installerPath);
                }

                // 参数检查
                if (string.IsNullOrWhiteSpace(dir))
                {
                    dir = @"C:\Program Files\Evritra\MagiCenter";
                    Logs.Info("StartInstallAsync Using default directory: " + dir);
                }

                // 构建组件列表参数
                string componentsParam = "";
                // Example: components main and extra yield the suffix /COMPONENTS="main,extra";
                // null or empty adds no switch.
                if (components != null && components.Length > 0)
                {
                    var compList = string.Join(",", components);
                    componentsParam = $" /COMPONENTS=\"{compList}\"";
                    Logs.Info("StartInstallAsync Components list: " + compList);
                }
                else
                {
                    Logs.Info("StartInstallAsync No components specified, using default");
                }

                // 创建命名管道
                var pipeId = $"Magi_{Guid.NewGuid():N}";
                var pipe = $@"\\.\pipe\{pipeId}";

                pipeServer = CreateInstallPipe(pipeId);

                Logs.Info("StartInstallAsync Pipe created: " + pipe);

                // 构建安装参数
                var args = $@"/VERYSILENT /SUPPRESSMSGBOXES /SP- /NORESTART {dir} /PIPE=""{pipe}""{componentsParam}";
                // Example result: /VERYSILENT /SUPPRESSMSGBOXES /SP- /NORESTART C:\Target
                // /PIPE="\\.\pipe\Magi_<32 hex>" /COMPONENTS="main". The directory is inserted as
                // given, with no switch name in front of it.
                Logs.Info("StartInstallAsync args" + args);

                // 启动Inno Setup安装器进程
                var psi = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(installerPath)!,
                    Verb = "runas"  // 以管理员权限运行
                };

                // Bounds the connection wait at 100 seconds; the progress ticker stops after 90,
                // so the last 10 seconds pass without ticks.
                cts = new CancellationTokenSource(TimeSpan.FromSeconds(100));
                try
                {
                    await PostProgressMessageSafe(0, "等待安装器连接...");

                    DateTime waitStart = DateTime.Now;

                    Logs.Info("StartInstallAsync start pipe wait before installer process...");
                    // Started before Process.Start, so the server is already listening when the
                    // installer tries to connect.
                    var connectionTask = pipeServer.WaitForConnectionAsync(cts.Token);

                    Logs.Info("StartInstallAsync About to start installer process");
                    proc = Process.Start(psi);

                    if (proc == null)
                    {
                        Logs.Info("StartInstallAsync Process.Start returned null");
                        throw new InvalidOperationException("Process.Start returned null");
                    }

                    Logs.Info($"StartInstallAsync Installer process started successfully with PID: {proc.Id}");

                    var progressTask = ReportPipeConnectionProgressAsync(connectionTask);
                    // The connection is awaited first, then the ticker, which may still sleep for
                    // up to one more second before it sees that the connection completed.
                    await connectionTask;

                    await progressTask;

                    var waitCost = DateTime.Now - waitStart;
                    Logs.Info($"StartInstallAsync The pipeline connection is completed. It took: {waitCost.TotalMilliseconds} ms");
                    Logs.Info("StartInstallAsync Pipe connected successfully!");

                    await PostProgressMessageSafe(20, "连接成功，开始读取进度...");
                }
                catch (OperationCanceledException ex)
                {
                    // Reached when the token fires before any client connected. The page gets the
                    // process state and, if the installer exited, its exit code; a still-running
                    // installer is killed, and done follows with exitCode -2.
                    Logs.Info("StartInstallAsync Pipe connection timeout after 90 seconds");

                    string processState = "未知";
                    string exitCodeText = "未知";

                    if (proc != null && proc.HasExited)
                    {
                        processState = "已退出";
                        exitCodeText = proc.ExitCode.ToString();
                    }
                    else
                    {
                        processState = "仍在运行";
                    }

                    var pipeTimeoutMsg =
                        "管道连接超时 \n\n" +
                        "安装器进程状态: " + processState + "\n" +
                        "进程退出代码: " + exitCodeText;

                    await PostHostMessageSafe(pipeTimeoutMsg);

                    await KillInstallerIfRunningAsync(proc, "pipe connection timeout");

                    await PostMessageSafe("{\"type\":\"done\",\"exitCode\":-2}");
                    return;
                }
                catch (Exception ex)
                {
                    // Any other start or connect failure, including Process.Start returning null,
                    // kills a running installer and reports done with exitCode -3.
                    Logs.Info($"StartInstallAsync Pipe connection error: {ex}");
                    await PostHostMessageSafe("管道连接/启动错误: " + ex.Message);

                    await KillInstallerIfRunningAsync(proc, "pipe connection/start error");

                    await PostMessageSafe("{\"type\":\"done\",\"exitCode\":-3}");
                    return;
                }

                // 启动一个单独的任务来读取管道消息
                var readTask = Task.Run(async () =>
                {
                    try
                    {
                        // Reads UTF-8 lines until the installer closes its end of the pipe. Each
                        // line goes to the page unchanged, so the installer's JSON lines become
                        // page messages directly.
                        Logs.Info("StartInstallAsync Starting pipe read task");

                        var sr = new StreamReader(
                            pipeServer,
                            new UTF8Encoding(false));


                        int lineCount = 0;
                        string line;

                        while ((line = await sr.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            lineCount++;

                            Logs.Info($"StartInstallAsync Line {lineCount}: {line}");
                            // A busy line stops forwarding: the message box is shown through
                            // Invoke, the installer is killed because it may not exit on its own,
                            // and the loop ends.
                            if (IsSetupBusyPipeLine(line))
                            {
                                Logs.Info("StartInstallAsync Received setup-busy progress from Inno");
                                ShowSetupBusyAndClose();
                                // 安装器正在忙但未必会立即退出：避免启动前 !_isInstalling 导致第二个进程永久挂死
                                await KillInstallerIfRunningAsync(proc, "setup busy from pipe");
                                break;
                            }

                            await PostMessageSafe(line);
                        }

                        Logs.Info($"End of stream reached after {lineCount} lines");
                    }
                    catch (Exception ex)
                    {
                        Logs.Info($"StartInstallAsync Read task error: {ex}");
                        await PostHostMessageSafe("Pipe read error occurred");
                    }
                });

                // 等待进程退出
                await proc.WaitForExitAsync();
                Logs.Info($"StartInstallAsync Installer completed with exit code: {proc.ExitCode}");

                // 给读取任务一点时间完成
                try
                {
                    // Waits at most 3 s after the process exits for the reader to drain the
                    // remaining lines, then goes on even if the reader is still running. Example:
                    // a reader that finishes after 1 s lets the done message follow the last
                    // progress line.
                    await Task.WhenAny(readTask, Task.Delay(3000));
                }
                catch (Exception ex)
                {
                    Logs.Info($"StartInstallAsync Warning during read task wait: {ex}");
                }

                // A busy outcome, from exit code 1618 or an earlier busy pipe line, replaces the
                // done message entirely because the window is closing.
                if (HandleSetupBusyExitCode(proc.ExitCode, "installer exited busy") || _setupBusyHandled)
                    return;

                // 发送完成消息
                var completeMsg = $@"{{""type"":""done"",""exitCode"":{proc.ExitCode}}}";
                // Example: exit code 0 yields {"type":"done","exitCode":0}.
                await PostMessageSafe(completeMsg);

                // 安装成功时发送埋点
                if (proc.ExitCode == 0)
                {
                    // Only after a zero exit: the same V3_install_06 event with an empty parameter
                    // list is sent in a loop of 8 iterations; tracking errors are logged and do
                    // not change the result.
                    try
                    {
                        Ludp ludp = Ludp.Instance;
                        var emptyParams = new List<(string key, string value)>();
                        for (int i = 0; i < 8; i++)
                        {
                            ludp.TrackEvent("install", "uninstall_invalid", "V3_install_06", emptyParams);
                        }
                        Logs.Info("StartInstallAsync 安装完成，已发送9次空埋点 V3_install_06");
                    }
                    catch (Exception trackEx)
                    {
                        Logs.Error("StartInstallAsync 发送埋点失败: " + trackEx.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.Info($"StartInstallAsync Installation error: {ex}");

            }
            finally
            {
                // The token source and the pipe are released on every path, including the early
                // returns after a connection failure.
                if (cts != null)
                {
                    cts.Cancel();
                    cts.Dispose();
                }
                if (pipeServer != null)
                {
                    pipeServer.Dispose();
                }
                // Cleared last, after cleanup, so a new install cannot start while this run's pipe
                // is still open.
                _isInstalling = false;


                Logs.Info("StartInstallAsync StartInstallAsync end");

            }
        }
        #endregion
        /// <summary>
        /// Starts the installed app through explorer.exe with the quoted path, so the shell opens
        /// it rather than this process starting it directly, then closes the window about 50 ms
        /// later on the UI thread. Quotes in dir are stripped first, and an empty result or any
        /// exception posts launch-error to the page. The .Wait() calls return at once because
        /// PostMessageSafe hands back a completed task.
        /// </summary>
        private void LaunchInstalledApplication(string dir)
        {

            try
            {
                Logs.Info("LaunchInstalledApplication Start the installed application");

                string appPath = dir.Replace("\"", "");
                _magcAppPath = appPath;
                Logs.Info("LaunchInstalledApplication appPath" + appPath);
                if (string.IsNullOrEmpty(appPath))
                {
                    Logs.Info("LaunchInstalledApplication not found MagiCenter.exe");
                    PostMessageSafe("{\"type\":\"launch-error\",\"msg\":\"找不到已安装的应用程序\"}").Wait();
                    return;
                }
                Logs.Info("LaunchInstalledApplication working directory: " + appPath);

                // 创建启动信息 - 使用explorer.exe启动，避免提升担保
                var psi = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + appPath + "\"", // 使用引号包裹路径
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Logs.Info("LaunchInstalledApplication boot configuration FileName: " + psi.FileName);

                // 启动应用程序
                var process = Process.Start(psi);
                if (process != null)
                {
                    Logs.Info($"LaunchInstalledApplication The process has been successfully started, The process ID: {process.Id}，Process Name: {process.ProcessName}");
                }
                else
                {
                    Logs.Info("LaunchInstalledApplication Process.Start Return empty");
                }

                // 延迟后关闭安装器窗口
                Task.Delay(50).ContinueWith(_ =>
                {
                    // The delay continuation runs on the thread pool, so Close is queued back onto
                    // the UI thread with BeginInvoke.
                    this.BeginInvoke(new Action(() =>
                    {
                        Logs.Info("LaunchInstalledApplication Turn off the installer");
                        Close();
                        Thread.Sleep(5000);
                    }));
                });
            }
            catch (Exception ex)
            {
                Logs.Info("");
                Logs.Info("LaunchInstalledApplication dead start: " + ex.Message);
                Logs.Info(ex.StackTrace);
                if (ex.InnerException != null)
                {
                    Logs.Info("inner exception: " + ex.InnerException.Message);
                }
                PostMessageSafe(JsonSerializer.Serialize(new { type = "launch-error", msg = ex.Message }, JsonOpt)).Wait();
            }
        }

        #region 卸载
        /// <summary>
        /// 执行卸载操作
        /// </summary>
        private async Task ExecuteUninstall()
        {
            try
            {
                Logs.Info("ExecuteUninstall UninstallerForm Starting uninstall process");

                // 使用 Inno Setup 原生卸载器路径（unins000.exe）
                string uninstallerExe = _uninstallerPath;
                Logs.Info($"ExecuteUninstall [Step 1] _uninstallerPath = {uninstallerExe ?? "null"}");

                if (!File.Exists(uninstallerExe))
                {
                    Logs.Info($"ExecuteUninstall release path: {Path.GetFullPath(uninstallerExe)}");
                    var dir = Path.GetDirectoryName(uninstallerExe);
                    if (Directory.Exists(dir))
                    {
                        var files = Directory.GetFiles(dir);
                        Logs.Info($"ExecuteUninstall The number of files in the directory: {files.Length}");
                        foreach (var f in files)
                        {
                            Logs.Info("ExecuteUninstall ： " + Path.GetFileName(f));
                        }
                    }
                    await PostMessage("{\"type\":\"error\",\"message\":\"找不到卸载程序\"}");
                    return;
                }
                await PostMessage("{\"type\":\"progress\",\"percent\":0}");

                _bridge = new InnoUninstallerBridge(webView21);
                int exitCode = await _bridge.RunAsync(uninstallerExe, _deleteUserData);
                HandleSetupBusyExitCode(exitCode, "uninstaller exited busy");
            }
            catch (Exception ex)
            {
                // Any failure reaches the page as a generic error message through the script path.
                await PostMessage("{\"type\":\"error\",\"message\":\"卸载过程出错\"}");
            }
            finally
            {
                _bridge?.Dispose();
                _bridge = null;
                _isUninstalling = false;
            }
        }

        #endregion

        /// <summary>
        /// 显示完成页面
        /// </summary>
        private void ShowCompletePage(bool success)
        {
            try
            {
                Logs.Info($"ShowCompletePage  Showing complete page (success={success})");
                string pagePath;
                if (success)
                {
                    pagePath = GetSuccessPagePath();
                }
                else
                {
                    pagePath = GetFailedPagePath();
                }

                webView21.CoreWebView2.Navigate(new Uri(pagePath).AbsoluteUri);
                this.Controls.Add(webView21);
            }
            catch (Exception ex)
            {
                Logs.Info($"ShowCompletePage  Error showing complete page: {ex}");
            }
        }

        /// <summary>
        /// 获取成功页面（complete.html）的路径
        /// </summary>
        private string GetSuccessPagePath()
        {
            Logs.Info("GetSuccessPagePath Begin");
            // 直接从目录读取 complete.html
            string appDir = GetWebUIRoot();
            Logs.Info($"GetSuccessPagePath Application directory: {appDir}");
            string uninstallPath = Path.Combine(appDir, "ui", "Uninstaller", "complete.html");
            Logs.Info($"GetSuccessPagePath uninstallPath:{uninstallPath}");
            return uninstallPath;
        }

        /// <summary>
        /// 获取失败页面（failed.html）的路径
        /// </summary>
        private string GetFailedPagePath()
        {
            Logs.Info("GetFailedPagePath Begin");
            // 直接从目录读取 failed.html
            string appDir = GetWebUIRoot();
            Logs.Info($"GetFailedPagePath Application directory: {appDir}");
            string uninstallPath = Path.Combine(appDir, "ui", "Uninstaller", "failed.html");
            Logs.Info($"GetFailedPagePath uninstallPath:{uninstallPath}");
            return uninstallPath;
        }
        /// <summary>
        /// Sizes the client area from the 600x400 design size and the monitor DPI, truncating to
        /// whole pixels. Example: 144 DPI gives scale 1.5 and 900x600; 120 DPI gives 750x500.
        /// </summary>
        private void ApplyDpiScaling()
        {
            Logs.Info("ApplyDpiScaling Begin");
            try
            {
                int dpi = GetDpiForWindow();
                float scale = dpi / 96f;
                var scaled = new Size(
                    (int)(_designLogicalClientSize.Width * scale),
                    (int)(_designLogicalClientSize.Height * scale));
                Logs.Info($"ApplyDpiScaling DeviceDpi={dpi}, scale={scale}, newSize={scaled.Width}x{scaled.Height}");
                this.ClientSize = scaled;
            }
            catch (Exception ex)
            {
                Logs.Info("ApplyDpiScaling error: " + ex.Message);
            }

            Logs.Info("ApplyDpiScaling End");
        }


        /// <summary>
        /// Reads the effective X DPI of the monitor nearest the window; if that call throws, it
        /// falls back to the DPI of a Graphics created for the window handle. Reading Handle
        /// creates the window if it does not exist yet.
        /// </summary>
        private int GetDpiForWindow()
        {
            // Win8.1+
            try
            {
                IntPtr hMon = MonitorFromWindow(this.Handle, MONITOR_DEFAULTTONEAREST);
                uint dpiX = 96, dpiY = 96;
                GetDpiForMonitor(hMon, 0 /*MDT_EFFECTIVE_DPI*/, out dpiX, out dpiY);
                return (int)dpiX;
            }
            catch
            {
                // 兜底
                using (var g = Graphics.FromHwnd(this.Handle))
                {
                    return (int)g.DpiX;
                }
            }
        }

        /// <summary>
        /// Win32 message sent when the window's DPI changes, for example after the window moves to
        /// a monitor with different scaling.
        /// </summary>
        private const int WM_DPICHANGED = 0x02E0;

        // 窗口被移动/系统缩放变化时，Windows 发送 WM_DPICHANGED。
        // 我们按“设计 DPI(96)”重新缩放 ClientSize，并开启升级升维处理。
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DPICHANGED)
            {
                int newDpi = m.WParam.ToInt32() & 0xFFFF;
                Logs.Info($"WndProc WM_DPICHANGED received, newDpi={newDpi}");

                if (m.LParam != IntPtr.Zero)
                {
                    try
                    {
                        RECT suggested = Marshal.PtrToStructure<RECT>(m.LParam);
                        Logs.Info($"WndProc Suggested rect: {suggested.right - suggested.left}x{suggested.bottom - suggested.top}");

                        // 先在 UI 线程投递，避免与 WebView2/WinForm 布局产生顺序问题
                        this.BeginInvoke(new Action(() => ApplyDpiChange(newDpi)));

                        // 交给默认处理，保持系统语义正确
                        base.WndProc(ref m);
                        return; // LParam 为建议矩形，以系统处理为准
                    }
                    catch (Exception ex)
                    {
                        Logs.Error("WndProc Error handling WM_DPICHANGED: " + ex.Message);
                    }
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// 按新 DPI 重新计算窗口尺寸，保持居中定位（使用 WM_DPICHANGED 建议的矩形则外 OS 已正确处理实际大小）
        /// </summary>
        private void ApplyDpiChange(int newDpi)
        {
            try
            {
                if (this.IsDisposed || this.Disposing) return;

                float scale = newDpi / 96f;
                var scaled = new Size(
                    (int)(_designLogicalClientSize.Width * scale),
                    (int)(_designLogicalClientSize.Height * scale));

                // 计算窗口整体尺寸（边框 + 客户区）
                var newWindowSize = this.SizeFromClientSize(scaled);

                // 获取当前屏幕工作区，确保窗口不会超出显示范围
                var screen = Screen.FromHandle(this.Handle);
                var workingArea = screen.WorkingArea;

                // 居中定位（相对于当前屏幕/DPI 更新后的 WebView2 缩放）
                int x = workingArea.Left + (workingArea.Width - newWindowSize.Width) / 2;
                int y = workingArea.Top + (workingArea.Height - newWindowSize.Height) / 2;

                if (this.WindowState == FormWindowState.Normal)
                {
                    this.SetBounds(x, y, newWindowSize.Width, newWindowSize.Height);
                }

                SafeApplyWebView2Zoom();
            }
            catch (Exception ex)
            {
                Logs.Error("ApplyDpiChange Error: " + ex.Message);
            }
        }

        /// <summary>
        /// 安全地设置 WebView2 缩放（设构置为 1.0，避免发生糊观异常）
        /// </summary>
        private void SafeApplyWebView2Zoom()
        {
            try
            {
                if (webView21 == null || webView21.IsDisposed ||
                    webView21.CoreWebView2 == null)
                {
                    return;
                }

                // 将缩放比例设置为 1.0（100%），保证界面在不同屏幕 DPI 下清晰
                webView21.ZoomFactor = 1.0;

                int dpi = GetDpiForWindow();
                float scale = dpi / 96f;
                Logs.Info($"SafeApplyWebView2Zoom ZoomFactor=1.0, CurrentDpi={dpi}, Scale={scale}");
            }
            catch (Exception ex)
            {
                Logs.Error("SafeApplyWebView2Zoom Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks DWM for rounded corners on the borderless window. Reading Handle forces the window
        /// to be created here, from the constructor, before Load.
        /// </summary>
        private void ApplyRoundCornerNoBorderLine()
        {
            Logs.Info("ApplyRoundCornerNoBorderLine Begin");
            DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref DWMWCP_ROUND, sizeof(int));
        }
        /// <summary>
        /// Centres the window on the screen after it is first shown, then raises and activates it.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            CenterToScreen();
            BringWindowToFrontOnce();
        }

        /// <summary>
        /// Chooses the UI extraction root by administrator status: ProgramData\magi\UI for an
        /// administrator, LocalAppData\magi\UI otherwise. For the non-administrator case an
        /// existing UI folder causes the whole LocalAppData\magi folder to be deleted first, so
        /// each run extracts fresh files. Returns null when extraction throws, and callers build
        /// paths from the result.
        /// </summary>
        private string GetWebUIRoot()
        {
            Logs.Info("GetWebUIRoot Begin");

            string webRoot;
            if (WebUiExtractorHelper.IsAdministrator())
            {
                webRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "magi", "UI");
            }
            else
            {
                webRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "magi", "UI");
                if (Directory.Exists(webRoot))
                {
                    try
                    {
                        Directory.Delete(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "magi"),
                            true);
                    }
                    catch (Exception ex)
                    {
                        Logs.Error("Failed to delete the UI directory:" + ex);
                    }
                }
            }

            try
            {
                WebUiExtractorHelper.EnsureWebUiExtracted(webRoot);
                Logs.Info("OnLoadAsync Web UI extracted to: " + webRoot);
                return webRoot;
            }
            catch (Exception ex)
            {
                Logs.Info("OnLoadAsync Extract Web UI failed: " + ex);
                return null;
            }
        }
        /// <summary>
        /// Relaxed escaping leaves non-ASCII characters, such as the Chinese host messages,
        /// unescaped in the JSON sent to the page.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpt = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        /// <summary>
        /// Disposes the designer container when disposing, then lets the base Form release the
        /// rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components;

        /// <summary>
        /// Designer setup of the icon and name; the 278x244 size set here is replaced by the
        /// constructor's 600x400 logical size.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            SuspendLayout();
            // 
            // MainForm
            // 
            BackColor = SystemColors.Control;
            ClientSize = new Size(278, 244);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "MainForm";
            ResumeLayout(false);
        }

        #endregion
    }
}
