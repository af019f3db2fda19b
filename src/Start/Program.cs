/*
 * Reads BaseAddress from appSettings, opens the three services, prints their addresses and blocks
 * until Ctrl+C; leaving the using block then closes the hosts.
 */
using System;
using System.Configuration;
using System.Threading;

namespace WCFLib.Start
{
    /// <summary>Starts the three services at the configured base address and serves until stopped.</summary>
    public static class Program
    {
        public static void Main()
        {
            using (var host = new BackEndHost(new Uri(ConfigurationManager.AppSettings["BaseAddress"])))
            {
                host.Open();
                foreach (Uri address in host.Addresses)
                    Console.WriteLine(address);
                Console.WriteLine("Serving; stop with Ctrl+C.");
                var stop = new ManualResetEvent(false);
                // Cancelling the key press lets WaitOne return normally, so the hosts are
                // disposed.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
