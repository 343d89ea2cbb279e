// Test helper: runs thermometer stand-ins (stubs/Device) as processes on free loopback ports, with
// the phone's radio (MELDERIO_RADIO) reaching every one running; Dispose stops them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Plugin.BLE;

namespace Melderio.Tests
{
    public class Thermometer : IDisposable
    {
        static readonly List<Thermometer> running = new List<Thermometer>();

        public readonly string Serial;
        public readonly List<string> Output = new List<string>();
        readonly int radioPort = CloudFixture.FreePort();
        readonly Process process;

        /// <summary>
        /// Starts a thermometer reporting to the cloud at cloudUrl, with the arguments stubs/Device
        /// takes after it (--setup, --version, networks); its firmware port is a free one unless
        /// --fw-port is given.
        /// </summary>
        public Thermometer(string cloudUrl, string serial, params string[] args)
        {
            Serial = serial;
            var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var dll = Path.Combine(dir.Parent.Parent.Parent.Parent.FullName, "stubs", "Device", "bin", dir.Parent.Name, dir.Name, "Device.dll");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var arg in new[] { dll, serial, CloudFixture.FreePort().ToString(), radioPort.ToString(), cloudUrl }
                .Concat(args.Contains("--fw-port") ? args : args.Append("--fw-port").Append(CloudFixture.FreePort().ToString()))) {
                start.ArgumentList.Add(arg);
            }
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { lock (Output) { Output.Add(e.Data); } };
            process.BeginOutputReadLine();
            SpinWait.SpinUntil(() => {
                try {
                    using (new TcpClient("127.0.0.1", radioPort)) {
                        return true;
                    }
                } catch (SocketException) {
                    Thread.Sleep(100);
                    return false;
                }
            }, 10000);
            lock (running) {
                running.Add(this);
                Radio();
            }
        }

        static void Radio() => Environment.SetEnvironmentVariable("MELDERIO_RADIO", string.Join(",", running.Select(t => "127.0.0.1:" + t.radioPort)));

        public void Dispose()
        {
            lock (running) {
                running.Remove(this);
                Radio();
            }
            process.Kill(true);
            process.WaitForExit();
            // The phone notices that the Bluetooth link is gone before another test scans.
            SpinWait.SpinUntil(() => !CrossBluetoothLE.Current.Adapter.ConnectedDevices.Any(d => d.Name == "Melderio-" + Serial.Substring(8)), 5000);
        }
    }
}
