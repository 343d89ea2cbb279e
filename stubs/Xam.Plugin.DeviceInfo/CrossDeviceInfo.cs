// Stands in for Xam.Plugin.DeviceInfo (Plugin.DeviceInfo): the facts of the machine the app runs
// on, from the runtime, and the app's version from the entry assembly.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Idiom { Desktop }
}

namespace Plugin.DeviceInfo
{
    public class CrossDeviceInfo
    {
        public static CrossDeviceInfo Current { get; } = new CrossDeviceInfo();

        public string Manufacturer => RuntimeInformation.OSDescription;

        public string Model => RuntimeInformation.OSArchitecture.ToString();

        public string DeviceName => Environment.MachineName;

        public string Version => Environment.OSVersion.Version.ToString();

        public string AppVersion => Assembly.GetEntryAssembly().GetName().Version.ToString(3);

        public string AppBuild => Assembly.GetEntryAssembly().GetName().Version.Revision.ToString();

        // A console host on a computer: the runtime tells no phone or tablet.
        public Idiom Idiom => Idiom.Desktop;
    }
}
