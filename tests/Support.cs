using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TELROTIA.Validation.Servicies;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telrotia.Tests
{
    // Debian's mosquitto on a free localhost port, started for the tests that need a broker and stopped after
    public class Broker : IDisposable
    {
        public readonly int Port = Helpers.FreePort();
        private readonly Process process;

        public Broker()
        {
            process = Process.Start(new ProcessStartInfo("mosquitto", "-p " + Port) { UseShellExecute = false, RedirectStandardError = true });
            Assert.True(Helpers.WaitFor(() => Helpers.Listening(Port)), "mosquitto did not start");
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    [CollectionDefinition("broker")]
    public class BrokerCollection : ICollectionFixture<Broker>
    {
    }

    public static class Helpers
    {
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static bool Listening(int port)
        {
            try
            {
                new TcpClient("localhost", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(100))
                if (condition()) return true;
            return condition();
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "telrotia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // PrinterStatusService started as the printer host starts it, in a working folder of its own
    public class Printer : IDisposable
    {
        public readonly string Dir;
        public readonly int WebPort = Helpers.FreePort();
        public readonly PrinterStatusService Service = new PrinterStatusService();

        public Printer(string dir = null, int mqttPort = 0, string serial = "SN1")
        {
            Dir = dir ?? Helpers.TempDir();
            Directory.CreateDirectory(In("repository"));
            Directory.CreateDirectory(In("reports"));
            Directory.SetCurrentDirectory(Dir);
            Service.Start(serial, WebPort, mqttPort > 0 ? "localhost" : "", mqttPort, 100, In("monitor"), false, In("fictor_statistic.xml"),
                "TELROTIA", true, true, In("reports"), In("repository"), null);
        }

        public string In(params string[] parts)
        {
            return Path.Combine(Dir, Path.Combine(parts));
        }

        public string Get(string query)
        {
            return new WebClient().DownloadString("http://localhost:" + WebPort + "/" + query);
        }

        public void Stats(string colorState)
        {
            File.WriteAllText(In("fictor_statistic.xml"), "<fictor_statistic><machine_model>M1</machine_model><machine_serial>XYZ</machine_serial>" +
                "<material>PLA</material><file>part.stl</file><color_state>" + colorState + "</color_state>" +
                "<total_layers>100</total_layers><working_layer>42</working_layer></fictor_statistic>");
        }

        // Writes a file elsewhere and moves it in, so that the folder's watcher sees it whole
        public string Drop(string name, string text, string folder = "monitor")
        {
            string tmp = In(Guid.NewGuid().ToString("N"));
            File.WriteAllText(tmp, text);
            File.Move(tmp, In(folder, name));
            return In(folder, name);
        }

        public void Dispose()
        {
            Service.Stop();
        }
    }
}
