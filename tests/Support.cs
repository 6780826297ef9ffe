using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using Microsoft.Data.Sqlite;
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

        public static List<string> Query(string database, string sql)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(Convert.ToString(reader.GetValue(0)));
            }
            return rows;
        }

        // A device key pair and certificate made with openssl: device.key.xml (the private key as RSAKeyValue XML) and
        // device.cer in the folder; returns the certificate with its private key
        public static X509Certificate2 Device(string dir)
        {
            X509Certificate2 certificate;
            do
            {
                foreach (string args in new[] {
                    "req -x509 -newkey rsa:2048 -nodes -subj /CN=device -days 30 -keyout device.pem -out device.crt",
                    "pkcs12 -export -inkey device.pem -in device.crt -out device.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1" })
                {
                    Process openssl = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
                    openssl.StandardError.ReadToEnd();
                    openssl.WaitForExit();
                }
                certificate = new X509Certificate2(Path.Combine(dir, "device.pfx"), "", X509KeyStorageFlags.Exportable);
            }
            // Mono loses some keys in CopyWithPrivateKey, as CertificateSigningFilter joins key and certificate: then another one
            while (new X509Certificate2(certificate.RawData).CopyWithPrivateKey((RSA)certificate.PrivateKey).PrivateKey == null);
            File.WriteAllText(Path.Combine(dir, "device.key.xml"), certificate.PrivateKey.ToXmlString(true));
            File.WriteAllBytes(Path.Combine(dir, "device.cer"), certificate.Export(X509ContentType.Cert));
            return certificate;
        }
    }

    // The certificate among the current user's trusted roots until disposed
    public class Trusted : IDisposable
    {
        private readonly X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        private readonly X509Certificate2 certificate;

        public Trusted(X509Certificate2 certificate)
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(this.certificate = certificate);
        }

        public void Dispose()
        {
            store.Remove(certificate);
        }
    }

    // A stand-in of stubs/ started with mono from a copy of its output folder, with the settings the test gives
    public class Program : IDisposable
    {
        public readonly string Dir;
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private readonly ConcurrentQueue<string> seen = new ConcurrentQueue<string>();

        public Program(string project, Dictionary<string, string> settings, string dir = null)
        {
            Dir = dir ?? Helpers.TempDir();
            DirectoryInfo bin = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath));
            string output = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "stubs", project, "bin", bin.Parent.Name, bin.Name);
            foreach (string file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                string name = file.Substring(output.Length + 1);
                if (name.StartsWith("Data") || name.StartsWith("logs")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, name)));
                File.Copy(file, Path.Combine(Dir, name), true);
            }
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(Dir, project + ".exe.config"));
            foreach (KeyValuePair<string, string> setting in settings)
                ((XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='" + setting.Key + "']")).SetAttribute("value", setting.Value);
            config.Save(Path.Combine(Dir, project + ".exe.config"));

            process = Process.Start(new ProcessStartInfo("mono", project + ".exe")
                { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => seen.Enqueue(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        // Waits for the next line of its output that matches
        public string Next(Func<string, bool> match, int ms = 30000)
        {
            string line;
            while (lines.TryTake(out line, ms))
            {
                seen.Enqueue(line);
                if (match(line)) return line;
            }
            throw new TimeoutException("No such line in the output:\n" + string.Join("\n", seen));
        }

        public bool Quit()
        {
            process.StandardInput.WriteLine("quit");
            return process.WaitForExit(30000);
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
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
