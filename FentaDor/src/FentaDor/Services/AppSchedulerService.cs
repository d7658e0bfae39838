/*
 * Watches device connection through a DeviceWatcher and asks MagiCenterSchedulerService to start
 * MagiCenter when a device is present. Run creates the token source and watcher and, on a boot
 * start, may start MagiCenter from a registry setting. It then handles the current connection
 * state once. Watcher events go through HandleDeviceChangedAsync, where a one-slot semaphore makes
 * event-driven handling run one at a time. Dispose cancels waiting handlers, detaches and disposes
 * the watcher, and leaves _disposed set, so any later Run returns immediately.
 */
using InstallationApp;
using FentaDor.Tools;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FentaDor.Services
{
    internal class AppSchedulerService
    {

        private DeviceWatcher deviceWatcher;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically, so repeated or concurrent Run calls initialise
        /// only once.
        /// </summary>
        private int _running;
        private bool _disposed;
        /// <summary>
        /// One slot, so event-driven calls to HandleConnectedState never overlap each other.
        /// </summary>
        private readonly SemaphoreSlim _eventGate = new SemaphoreSlim(1, 1);

        //不要依赖 IsInitialScan
        private volatile bool _initedPlugGate;
        /// <summary>
        /// Last seen plugged state. Once _initedPlugGate is set, it is compared with the new state
        /// to detect a plug-in edge.
        /// </summary>
        private volatile bool _lastDevicePlugged;

        public void Run()
        {
            if (_disposed)
            {
                return;
            }

            // 允许重复调用 Run（不会叠加）
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            LogHelper.Info($"Service IsBootStartup：'{Service.IsBootStartup}'");
            SafeResetWatcher();

            // Runs before the first HandleConnectedState. When no device is present, MagiCenter is
            // started here once without a device; otherwise the call below handles it.
            if (Service.IsBootStartup)
                TryStartMiniWindowFromRegistry();

            HandleConnectedState(deviceWatcher.IsConnected);
        }

        private void TryStartMiniWindowFromRegistry()
        {

            try
            {
                var minimizedKey = RegistryHelper.CurrentUser.GetKeyData(
                    @"SOFTWARE\Evritra\EvritraMagiCenter", "StartMiniWindow");

                LogHelper.Info($"IsMiniWindowSet：'{minimizedKey}'");

                if (string.IsNullOrEmpty(minimizedKey)) return;
                // Only "true", after trimming and in any letter case, enables this start; any
                // other value returns here.
                if (!string.Equals(minimizedKey.Trim(), "true", StringComparison.OrdinalIgnoreCase)) return;

                LogHelper.Info($"deviceWatcher.IsConnected：'{deviceWatcher.IsConnected}'");

                if (!deviceWatcher.IsConnected)
                {
                    LogHelper.Info("Device not connected, start MagiCenter from registry (without device).");
                    MagiCenterSchedulerService.Instance.StartMagiCenter(isDevicePlugged: false, watcherNullOrInitialScan: true);
                }
                else
                {
                    // 已连接：交给 HandleConnectedState 处理（避免双启动）
                    LogHelper.Info("Device already connected, skip registry start. HandleConnectedState will handle it.");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"BootStartup Failed：{ex}");
            }
        }

        private void SafeResetWatcher()
        {
            try
            {
                DisposeWatcherOnly();

                deviceWatcher = new DeviceWatcher();
                deviceWatcher.Updated += DeviceWatcher_Updated;
                deviceWatcher.InternalUpdated += DeviceWatcher_InternalUpdated;
                deviceWatcher.Start();
               
                // 初始状态未连接 → 确保 InitialScan 已经视作结束
                if (!deviceWatcher.IsConnected)
                {
                    // With no device at start, no initial-scan add will clear the flag in
                    // OnDeviceAdded, so it is cleared here. A later plug-in is then handled as a
                    // normal add.
                    deviceWatcher.IsInitialScan = false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Init DeviceWatcher failed: {ex}");
            }
        }

        private void DeviceWatcher_Updated(bool isConnected)
        {
            if (_disposed) return;

            // Not awaited. The watcher's callback returns at once while the handler waits for the
            // gate. CancellationToken.None is used when no token source exists.
            HandleDeviceChangedAsync(isConnected, _cts?.Token ?? CancellationToken.None);
        }

        private void DeviceWatcher_InternalUpdated()
        {
            if (_disposed) return;

            // Copied to a local so a concurrent DisposeWatcherOnly nulling the field can't cause a
            // null dereference between the check and the read.
            var dw = deviceWatcher; // local ref
            if (dw == null) return;

            // Internal updates re-read the watcher's own connection state and take the same path
            // as normal updates.
            DeviceWatcher_Updated(dw.IsConnected);
        }

        private async Task HandleDeviceChangedAsync(bool isConnected, CancellationToken token)
        {
            // If Dispose cancels while this is waiting, WaitAsync throws before the try. The gate
            // is then not released, which is correct because it was never entered.
            await _eventGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (token.IsCancellationRequested) return;

                HandleConnectedState(isConnected);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Error: {ex}");
            }
            finally
            {
                _eventGate.Release();
            }
        }

        private void HandleConnectedState(bool isConnected)
        {
            // 统一用 watcher 的稳定态
            bool pluggedNow = deviceWatcher?.IsConnected ?? isConnected;

            // 只有“已经完成首次扫描基线”后，才允许用边沿判定“插入启动”
            bool plugInEdge = false;
            // Example: previous state false and now true gives plugInEdge = true, while true
            // followed by true gives false. Until one call has completed, no edge is reported.
            if (_initedPlugGate)
            {
                plugInEdge = pluggedNow && !_lastDevicePlugged;
            }
            // 更新边沿门闩，保证下一次事件判断正确
            _lastDevicePlugged = pluggedNow;

            // HasProcess 放前面
            if (RegistryHelper.HasProcess("InstallationApp"))
            {
                LogHelper.Info("HandleConnectedState suppressed (InstallationApp running). " +
                           $"pluggedNow={pluggedNow}, plugInEdge={plugInEdge}");
                return;
            }

            // Branches on the passed value, not pluggedNow. When the watcher exists and the two
            // differ, the caller's value decides whether MagiCenter is started.
            if (isConnected)
            {
                OnDeviceAdded();
            }
            else
            {
                LogHelper.Info("Device Remove");
            }
            
            // Reached only when the installer check did not return early. A suppressed event still
            // updates _lastDevicePlugged but leaves this gate unchanged.
            _initedPlugGate = true; // 用完再置位
            
        }
        
        private void OnDeviceAdded()
        {
            var dw = deviceWatcher; // local ref
            if (dw == null) return;

            DeviceWatcher.DeviceType deviceType = dw.CurrentDeviceType;
            bool isInitialScan = dw.IsInitialScan;

            LogHelper.Info($"Magic Device connected: {deviceType}, IsInitialScan: {isInitialScan}");
            try
            {
                if (deviceType == DeviceWatcher.DeviceType.Unknown)
                {
                    LogHelper.Info("Device type is unknown");
                }

                // Reads the field again rather than the local copy. If the watcher was disposed in
                // the meantime, the value becomes true.
                bool watcherNullOrInitialScan = (deviceWatcher == null) || deviceWatcher.IsInitialScan;

                LogHelper.Info($"watcherNullOrInitialScan={watcherNullOrInitialScan}");

                bool isDevicePlugged = true;

                LogHelper.Info($"IsDevicePlugged: {isDevicePlugged}");

                MagiCenterSchedulerService.Instance
                    .StartMagiCenter(isDevicePlugged, watcherNullOrInitialScan);
            }
            catch (Exception e)
            {
                LogHelper.Error($"OnDeviceAdded error: {e}");
            }
            finally
            {
                // 必须放在 finally 里确保一定会执行
                if (isInitialScan && deviceWatcher != null)
                {
                    // Uses isInitialScan captured before the start call, so the flag is cleared
                    // after the first add even if StartMagiCenter throws.
                    deviceWatcher.IsInitialScan = false;
                    LogHelper.Info("Initial scan completed, IsInitialScan set to false");
                }
            }
        }

        private void DisposeWatcherOnly()
        {
            if (deviceWatcher == null) return;

            try
            {
                deviceWatcher.Updated -= DeviceWatcher_Updated;
                deviceWatcher.InternalUpdated -= DeviceWatcher_InternalUpdated;
            }
            catch (Exception e)
            {
                LogHelper.Error($"DeviceWatcher error: {e}");
            }

            try
            {
                deviceWatcher.Dispose();
            }
            catch (Exception e)
            {
                LogHelper.Error($"Dispose deviceWatcher error: {e}");
            }
            finally
            {
                // Nulled in finally, so a failing Dispose still lets SafeResetWatcher create a
                // fresh watcher.
                deviceWatcher = null;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set first, so event handlers arriving during teardown return early.
            _disposed = true;

            try { _cts?.Cancel(); } catch { }

            DisposeWatcherOnly();

            try { _cts?.Dispose(); } catch { }
            _cts = null;

            // Resets the running flag, but Run still returns early because _disposed stays true.
            Interlocked.Exchange(ref _running, 0);
        }

    }
}
