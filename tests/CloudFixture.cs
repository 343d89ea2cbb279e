// Test helper: starts the cloud stand-in (stubs/Cloud) and the sign-in stand-in (stubs/SignIn)
// in-process on free loopback ports, points MelderioCloud.CloudHost, the Facebook Graph host and the
// cloud's token check at them and gives the app a fresh data folder (MELDERIO_DATA). When no App
// runs yet, Application.Current becomes a bare App whose Wi-Fi is not on a device network, which is
// all JsonRpcWebClient asks of the app.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Melderio.Tests
{
    public class CloudFixture : IDisposable
    {
        public readonly global::Cloud.Server Server;
        public readonly string Url;
        public readonly global::SignIn.Server SignIn;
        public readonly string SignInUrl;

        public CloudFixture()
        {
            Environment.SetEnvironmentVariable("MELDERIO_DATA", Directory.CreateTempSubdirectory("melderio").FullName);
            var port = FreePort();
            Server = new global::Cloud.Server(port, null, new[] { "1.1", "1.1", "1.1" });
            Url = MelderioCloud.CloudHost = "http://127.0.0.1:" + port;
            port = FreePort();
            SignIn = new global::SignIn.Server(port);
            SignInUrl = FacebookAuthenticationHelper.GraphHost = "http://127.0.0.1:" + port;
            global::Cloud.Server.SignInEmail = global::Cloud.Server.SignInFrom(SignInUrl);
            if (!(Application.Current is App))
            {
                var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
                app.WifiConfig = DispatchProxy.Create<IWifiConfig, DefaultsProxy>();
                Application.Current = app;
            }
        }

        public void Dispose()
        {
            Server.Stop();
            SignIn.Stop();
        }

        internal static int FreePort()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// Every member answers its type's default value.
        /// </summary>
        public class DefaultsProxy : DispatchProxy
        {
            protected override object Invoke(MethodInfo method, object[] args)
            {
                return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }
    }
}
