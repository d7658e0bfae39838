// Stand-in for Windows' reg command over Mono's registry, so a user can set what setup and the
// device driver set on Windows:
//   reg add <HKLM\...|HKCU\...> /v <name> [/t REG_SZ|REG_DWORD] /d <data> [/f]
//   reg delete <HKLM\...|HKCU\...> [/v <name>] [/f]
using System;
using Microsoft.Win32;

namespace Reg
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                string verb = args[0].ToLowerInvariant();
                string name = null, type = "REG_SZ", data = null;
                for (int i = 2; i < args.Length; i++)
                {
                    switch (args[i].ToLowerInvariant())
                    {
                        case "/v": name = args[++i]; break;
                        case "/t": type = args[++i].ToUpperInvariant(); break;
                        case "/d": data = args[++i]; break;
                        // /f is ignored: this stub never prompts, unlike Windows' reg, which asks
                        // before overwriting or deleting without /f.
                        case "/f": break;
                        default: throw new ArgumentException("Invalid parameter - " + args[i]);
                    }
                }

                int separator = args[1].IndexOf('\\');
                string hive = args[1].Substring(0, separator).ToUpperInvariant();
                string path = args[1].Substring(separator + 1);
                // Only HKLM and HKCU are accepted; Windows' reg also takes HKCR, HKU, HKCC and the
                // long HKEY_ names.
                RegistryKey root = hive == "HKLM" ? Registry.LocalMachine
                    : hive == "HKCU" ? Registry.CurrentUser
                    : throw new ArgumentException("Invalid key name - " + args[1]);

                if (verb == "add")
                {
                    using (var key = root.CreateSubKey(path))
                    {
                        if (type == "REG_DWORD")
                            key.SetValue(name, int.Parse(data), RegistryValueKind.DWord);
                        else if (type == "REG_SZ")
                            key.SetValue(name, data ?? string.Empty, RegistryValueKind.String);
                        else
                            throw new ArgumentException("Invalid type - " + type);
                        key.Flush();
                    }
                }
                else if (verb == "delete" && name != null)
                {
                    using (var key = root.OpenSubKey(path, true))
                    {
                        key.DeleteValue(name);
                        key.Flush();
                    }
                }
                else if (verb == "delete")
                {
                    root.DeleteSubKeyTree(path);
                }
                else
                {
                    throw new ArgumentException("Invalid operation - " + args[0]);
                }

                Console.WriteLine("The operation completed successfully.");
                return 0;
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
        }
    }
}
