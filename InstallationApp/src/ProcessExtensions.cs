using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace InstallationApp
{
    /// <summary>
    /// 进程扩展方法
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// 异步等待进程退出
        /// </summary>
        /// <param name="process">目标进程</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>进程退出时完成的任务</returns>
        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (process == null)
                throw new ArgumentNullException("process");

            // An already finished process completes at once, because Exited would never fire for
            // it.
            if (process.HasExited)
                return Task.FromResult(true);

            var tcs = new TaskCompletionSource<bool>();
            // Exited is only raised once this is set.
            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) => tcs.TrySetResult(true);
            // It may have exited between the check above and the handler being attached.
            if (process.HasExited)
                tcs.TrySetResult(true);

            // A default token can never be cancelled, so no registration is made for it.
            if (cancellationToken != default(CancellationToken))
            {
                // Cancelling ends the task as cancelled; the process itself keeps running.
                cancellationToken.Register(() => tcs.TrySetCanceled());
            }

            return tcs.Task;
        }
    }
}
