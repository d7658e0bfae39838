/*
 * Runs the watchdog as a console process. It builds a Service and hooks process exit and Ctrl+C,
 * then starts the service with the command-line arguments. The main thread then blocks on a static
 * event until Ctrl+C sets it. If StartService returns false the method falls through at once, and
 * leaving the using block disposes the Service, which stops it.
 */
using System;
using System.Threading;
using FentaDor.Services;


namespace FentaDor
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            RunAsProcess(args);
        }

        /// <summary>
        /// Starts unsignalled. Only the Ctrl+C handler sets it, which releases the WaitOne in
        /// RunAsProcess.
        /// </summary>
        private static ManualResetEvent _shutdownEvent = new ManualResetEvent(false);

        /// <summary>
        /// Blocks until Ctrl+C sets the event, unless another instance is already running;
        /// ProcessExit covers other shutdowns by stopping the service there.
        /// </summary>
        private static void RunAsProcess(string[] args)
        {
            using (var service = new Service())
            {
                try
                {
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
                    {
                        try { service.StopService(); }
                        catch { /* Ignore */ }
                    };
                    try
                    {
                        Console.CancelKeyPress += (sender, e) =>
                        {
                            // Cancelling the default termination keeps the process alive, so the
                            // main thread can leave the using block and dispose the service in
                            // order.
                            e.Cancel = true;
                            _shutdownEvent.Set();
                        };
                    }
                    catch { /* Ignore */ }

                    if (service.StartService(args))
                        _shutdownEvent.WaitOne();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
    }
}
