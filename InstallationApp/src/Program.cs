/*
 * Starts the Windows Forms application. It first enables file logging if the registry says so,
 * then loads the installed version from the uninstall registry entry into
 * BaseDefinition.CurrentAppVersion. Next it reads "model=" and "installer=" values from the
 * command line. MainForm receives both values; a missing or empty model is passed as null, and the
 * form decides what default mode means.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace InstallationApp
{
    /// <summary>
    /// 程序入口
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// 应用程序的主入口点
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Logs.InitializeFromRegistry();
            if (Logs.ReadLogStatusFromRegistry())
            {
                // The file name carries a yyyyMMdd_HHmmss timestamp, so each run started in a
                // different second gets its own log file.
                Logs.EnableLog("InstallationApp_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
                Logs.Info("APP Version ：2026-03-17");
            }

            // This runs before any MainForm is built, so the form sees the installed version, or
            // the default if none is found.
            InitializeVersionFromRegistry();

            // Relative paths then resolve against the executable's folder, whatever folder the
            // program was started from.
            Environment.CurrentDirectory = Application.StartupPath;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // args[0] is the program's own path, so real parameters exist only when Length > 1.
            var args = Environment.GetCommandLineArgs();
            Logs.Info("Main:received " + args.Length + " a parameter");
            for (var i = 0; i < args.Length; i++)
            {
                Logs.Info(string.Format("Main:args[{0}] = {1}", i, args[i]));
            }

            if (args.Length > 1)
            {
                string model = null;
                string installerPath = null;

                // 解析命令行参数（跳过程序自身路径）
                for (var i = 1; i < args.Length; i++)
                {
                    var arg = args[i];
                    if (arg.StartsWith("model=", StringComparison.OrdinalIgnoreCase))
                    {
                        // The prefix is matched without regard to case, so "MODEL=install" gives
                        // "install". If the argument appears more than once, the last one wins.
                        model = arg.Substring(6);
                        Logs.Info("Main:Analysis to model = " + model);
                    }
                    else if (arg.StartsWith("installer=", StringComparison.OrdinalIgnoreCase))
                    {
                        installerPath = arg.Substring(10);
                        // Surrounding quotes left in the value are removed, so
                        // installer="setup.exe" yields setup.exe.
                        installerPath = installerPath.Trim('"');
                        Logs.Info("Main:Analysis to installer = " + installerPath);
                    }
                }

                // "model=" with nothing after it leaves an empty string, which also falls through
                // to the default path below.
                if (!string.IsNullOrEmpty(model))
                {
                    Logs.Info("Main:Initiating mode = " + model + ", Installation package path = " + installerPath);
                    Application.Run(new MainForm(model, installerPath));
                    return;
                }

                Logs.Info("Main:Parameter parsing failed. Switching to default mode. ");
                // The installer path is still passed on when no model was parsed.
                Application.Run(new MainForm(null, installerPath));
                return;
            }

            Logs.Info("Main:No parameters. Start in default mode.");
            Application.Run(new MainForm(null, null));
        }

        /// <summary>
        /// 从注册表读取当前已安装的版本号
        /// </summary>
        private static void InitializeVersionFromRegistry()
        {
            try
            {
                var keyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{753D4654-HYBR-IDDC-91EB-AF54DF8CD402}_is1";
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (key != null)
                    {
                        // If the key or the DisplayVersion value is missing, or reading fails with
                        // any exception, the version already set in BaseDefinition stays.
                        var version = key.GetValue("DisplayVersion");
                        if (version != null)
                        {
                            BaseDefinition.CurrentAppVersion = version.ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 读取失败时保留默认版本号
            }
        }
    }
}
