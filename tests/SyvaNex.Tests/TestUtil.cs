/*
 * Helpers shared by the tests: a fresh temporary folder per call, a free loopback port, and a
 * polling wait that can drive the code under test on each pass. The assembly attribute runs tests
 * one at a time, so those touching static state such as FNetMng and GlobalEvent do not overlap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvaNex.Tests
{
    static class TestUtil
    {
        public static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "SyvaNexTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the caller can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls until the condition holds, running tick each pass; false after the time limit.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, Action tick = null, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                tick?.Invoke();
                if (condition()) return true;
                Thread.Sleep(5);
            }
            // One last check after the limit, so a condition that turns true at the deadline still
            // counts.
            return condition();
        }
    }
}
