// Test helper: each test gets a fresh app data folder (MELDERIO_DATA) and starts the phone stand-in
// (stubs/Phone) against the cloud stand-in of CloudFixture, printing to nowhere; a step can run
// with that cloud unreachable.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using PhoneHost = Melderio.Phone.Phone;

namespace Melderio.Tests
{
    public class PhoneFixture : IClassFixture<CloudFixture>
    {
        public PhoneFixture()
        {
            Environment.SetEnvironmentVariable("MELDERIO_DATA", Directory.CreateTempSubdirectory("melderio").FullName);
        }

        protected static PhoneHost Start(string type = null, string id = null) => PhoneHost.Start(type, id, line => { });

        /// <summary>Runs the step with the cloud unreachable (a closed loopback port).</summary>
        protected static void Offline(Action step)
        {
            var host = MelderioCloud.CloudHost;
            MelderioCloud.CloudHost = "http://127.0.0.1:" + CloudFixture.FreePort();
            try {
                step();
            } finally {
                MelderioCloud.CloudHost = host;
            }
        }

        /// <summary>The device sends one reading of the sensor to the cloud, taken now unless at is given.</summary>
        protected static void Reading(string serial, int id, double valueC, DateTime? at = null)
        {
            MelderioCloud.AddValues(serial, new Dictionary<int, MelderioValue[]> { [id] = new[] { new MelderioValue { Timestamp = DateUtil.ToJsTime(at ?? DateTime.UtcNow), ValueC = valueC } } }).Wait();
        }

        /// <summary>The screen once it shows the text (or as it is after ten seconds).</summary>
        protected static string WaitFor(PhoneHost phone, string text)
        {
            var screen = phone.Show();
            for (var waited = Stopwatch.StartNew(); !screen.Contains(text) && waited.Elapsed.TotalSeconds < 10; screen = phone.Show()) {
                Thread.Sleep(200);
            }
            return screen;
        }
    }
}
