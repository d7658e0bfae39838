using System;
using System.Linq;
using System.Threading;
using detector;
using InstallationApp;

namespace FentaDor.Services
{
    /// <summary>
    /// Watches the Magic device through the detector: Start scans once at once, then rescans about
    /// once a second; events are raised only for changes found by the rescans.
    /// </summary>
    internal class DeviceWatcher : IDisposable
    {
        public enum DeviceType
        {
            Unknown,
            Usb,
            Bluetooth
        }

        private const int ScanIntervalMs = 1000;

        private readonly object _scanLock = new object();
        private Timer _timer;

        /// <summary>
        /// Instance id of the connected device; null while none is present.
        /// </summary>
        private volatile string _deviceId;

        /// <summary>
        /// Raised with the new state when IsConnected changes.
        /// </summary>
        public event Action<bool> Updated;

        /// <summary>
        /// Raised when the connected device changes while a device stays connected.
        /// </summary>
        public event Action InternalUpdated;

        public bool IsConnected => _deviceId != null;

        /// <summary>
        /// True until AppSchedulerService has handled the state found at start.
        /// </summary>
        public bool IsInitialScan { get; set; } = true;

        public DeviceType CurrentDeviceType => GetDeviceType(_deviceId);

        public void Start()
        {
            Scan(raiseEvents: false);
            _timer = new Timer(_ => Scan(raiseEvents: true), null, ScanIntervalMs, ScanIntervalMs);
        }

        private void Scan(bool raiseEvents)
        {
            bool wasConnected;
            bool isConnected;
            bool changed;
            lock (_scanLock)
            {
                var deviceId = DetectorWrap.GetPresentDeviceIds().FirstOrDefault();
                wasConnected = _deviceId != null;
                isConnected = deviceId != null;
                changed = deviceId != _deviceId;
                _deviceId = deviceId;
            }

            if (!raiseEvents || !changed)
                return;

            try
            {
                if (wasConnected != isConnected)
                    Updated?.Invoke(isConnected);
                else
                    InternalUpdated?.Invoke();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"DeviceWatcher event error: {ex}");
            }
        }

        /// <summary>
        /// The type comes from the instance id's enumerator: USB\ is a USB device, BTHENUM\ and
        /// BTHLEDEVICE\ are Bluetooth ones.
        /// </summary>
        private static DeviceType GetDeviceType(string deviceId)
        {
            if (deviceId == null)
                return DeviceType.Unknown;
            if (deviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
                return DeviceType.Usb;
            if (deviceId.StartsWith(@"BTHENUM\", StringComparison.OrdinalIgnoreCase)
                || deviceId.StartsWith(@"BTHLEDEVICE\", StringComparison.OrdinalIgnoreCase))
                return DeviceType.Bluetooth;
            return DeviceType.Unknown;
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
