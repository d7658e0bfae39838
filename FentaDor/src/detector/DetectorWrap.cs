using System;
using System.Linq;
using InstallationApp;
using Microsoft.Win32;

namespace detector
{
    /// <summary>
    /// The detector's device query: the Magic devices present now, read the way Windows lists the
    /// present devices of a driver service (its Enum key: a Count and one instance id per index).
    /// </summary>
    public static class DetectorWrap
    {
        private const string DeviceEnumKeyPath = @"SYSTEM\CurrentControlSet\Services\EvritraMagicDevice\Enum";

        /// <summary>
        /// Instance ids of the present devices, e.g. USB\VID_17EF&amp;PID_6100\5&amp;1A2B; empty when the key
        /// or its values are missing.
        /// </summary>
        public static string[] GetPresentDeviceIds()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(DeviceEnumKeyPath, false))
                {
                    if (!(key?.GetValue("Count") is int count))
                        return Array.Empty<string>();

                    return Enumerable.Range(0, count)
                                     .Select(i => key.GetValue(i.ToString()) as string)
                                     .Where(id => !string.IsNullOrEmpty(id))
                                     .ToArray();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"GetPresentDeviceIds error: {ex}");
                return Array.Empty<string>();
            }
        }
    }
}
