using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TELROTIA.Validation.Servicies;
using uPLibrary.Networking.M2Mqtt;
using Xunit;

namespace Telrotia.Tests
{
    public class PrinterStatusServiceTests
    {
        [Fact]
        public void MachineAndPrintStatusAreReadFromTheStatisticsFile()
        {
            using (Printer p = new Printer())
            {
                p.Stats("#00FFFF");
                Assert.True(Helpers.WaitFor(() => p.Get("GetMachineStatus").Contains("\"Status\":3")));
                string machine = p.Get("GetMachineStatus");
                Assert.Contains("\"MachineModel\":\"M1\"", machine);
                Assert.Contains("\"MachineSerialNumber\":\"SN1\"", machine);
                Assert.Contains("\"CoverStatus\":1", machine);
                string print = p.Get("GetPrintStatus");
                Assert.Contains("\"FileName\":\"part.stl\"", print);
                Assert.Contains("\"Material\":\"PLA\"", print);
                Assert.Contains("\"TotalLayers\":100", print);
                Assert.Contains("\"ActualLayer\":42", print);
                Assert.Contains("\"ProcessStatus\":2", print);
            }
        }

        [Fact]
        public void RemoteRequestsCopyTheFileIntoActiveAndAnswerTheQueuedRequest()
        {
            using (Printer p = new Printer())
            {
                File.WriteAllText(p.In("ext.stl"), "solid");
                File.WriteAllText(p.In("repository", "part.stl"), "solid");
                string first = p.Get("RemotePrintFileRequest?filePath=" + Uri.EscapeDataString(p.In("ext.stl")) + "&material=PLA&deleteOnEnd=true");
                Assert.Contains("\"__type\":\"TelrotiaPrintFileStatus:#TELROTIA.Validation.Servicies\"", first);
                Assert.Contains("\"Id\":1", first);
                Assert.Contains("\"DeleteOnEnd\":true", first);
                Assert.Contains("\"Status\":1", first);
                Assert.Contains("\"OriginalFileName\":\"ext.stl\"", first);
                Assert.True(File.Exists(p.In("monitor", "active", "1_ext.stl")));
                Assert.Contains("PLA", File.ReadAllText(p.In("monitor", "active", "1_ext.telrotiaPrintRequest")));

                string second = p.Get("RemotePrintFileRequestFromRepository?fileName=part.stl&material=ABS&deleteOnEnd=false");
                Assert.Contains("\"Id\":2", second);
                Assert.Contains("\"Material\":\"ABS\"", second);
                Assert.True(File.Exists(p.In("monitor", "active", "2_part.stl")));
                Assert.True(File.Exists(p.In("monitor", "active", "2_part.telrotiaPrintRequest")));
                Assert.Equal("null", p.Get("RemotePrintFileRequest?filePath=" + Uri.EscapeDataString(p.In("missing.stl")) + "&material=PLA&deleteOnEnd=false"));
            }
        }

        [Fact]
        public void QueueIsQueriedAndARequestDeletedWithItsActiveFiles()
        {
            using (Printer p = new Printer())
            {
                File.WriteAllText(p.In("repository", "part.stl"), "solid");
                p.Get("RemotePrintFileRequestFromRepository?fileName=part.stl&material=PLA&deleteOnEnd=false");
                p.Get("RemotePrintFileRequestFromRepository?fileName=part.stl&material=ABS&deleteOnEnd=false");

                Assert.Equal("true", p.Get("QueueIsEnabled"));
                Assert.Contains("\"Material\":\"ABS\"", p.Get("PrintFileQuery?id=2"));
                Assert.Equal("null", p.Get("PrintFileQuery?id=9"));
                string all = p.Get("PrintFileQueryAll");
                Assert.StartsWith("[{\"__type\"", all);
                Assert.Contains("\"Id\":1", all);
                Assert.Contains("\"Id\":2", all);

                p.Get("DeletePrintFile?id=1");
                Assert.DoesNotContain("\"Id\":1", p.Get("PrintFileQueryAll"));
                Assert.Equal(new[] { "2_part.stl", "2_part.telrotiaPrintRequest" },
                    Directory.GetFiles(p.In("monitor", "active")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void MaterialsOfAModelAndRepositoryFilesAreListed()
        {
            using (Printer p = new Printer())
            {
                Directory.CreateDirectory(p.In("Configurazioni", "Macro", "Strategie", "M1", "PLA"));
                Directory.CreateDirectory(p.In("Configurazioni", "Macro", "Strategie", "M1", "ABS"));
                Directory.CreateDirectory(p.In("Configurazioni", "Macro", "Strategie", "M2", "PETG"));
                File.WriteAllText(p.In("repository", "a.stl"), "a");
                File.WriteAllText(p.In("repository", "b.stl"), "b");

                Assert.Equal(new[] { "ABS", "PLA" }, p.Get("GetAllMaterials?model=M1").Trim('"').Split(';').OrderBy(m => m));
                Assert.Equal("\"\"", p.Get("GetAllMaterials?model=M3"));
                Assert.Equal(new[] { "a.stl", "b.stl" }, p.Get("GetAllRepositoryFiles").Trim('"').Split(';').OrderBy(f => f));
            }
        }

        [Fact]
        public void DroppedRequestFilesAreQueuedAndRestoredFromActiveAtTheNextStart()
        {
            string dir;
            using (Printer p = new Printer())
            {
                dir = p.Dir;
                File.WriteAllText(p.In("a.stl"), "a");
                File.WriteAllText(p.In("b.stl"), "b");
                File.WriteAllText(p.In("c.stl"), "c");
                p.Drop("r1.telrotiaPrintRequest", "<PrintRequest><FilePath value=\"" + p.In("a.stl") +
                    "\"/><Material value=\"PLA\"/><DeleteOnEnd value=\"true\"/></PrintRequest>");
                Assert.True(Helpers.WaitFor(() => p.Service.PrintFileQuery(1) != null));
                p.Drop("r2.printRequest", "<PrintRequest><Files><File><Path>" + p.In("b.stl") + "</Path><Material>ABS</Material></File>" +
                    "<File><Path>" + p.In("c.stl") + "</Path><Material>PETG</Material></File></Files></PrintRequest>");
                Assert.True(Helpers.WaitFor(() => p.Service.PrintFileQuery(3) != null));

                Assert.True(p.Service.PrintFileQuery(1).DeleteOnEnd);
                Assert.Equal(p.In("monitor", "active", "1_a.stl"), p.Service.PrintFileQuery(1).FilePath);
                Assert.False(File.Exists(p.In("monitor", "r1.telrotiaPrintRequest")));
                Assert.True(File.Exists(p.In("monitor", "active", "2_b.printRequest")));
            }
            using (Printer p = new Printer(dir))
            {
                Assert.True(Helpers.WaitFor(() => p.Service.PrintFileQueryAll().Count == 3));
                PrintFileStatus telrotia = p.Service.PrintFileQuery(1), exocad = p.Service.PrintFileQuery(2);
                Assert.IsType<TelrotiaPrintFileStatus>(telrotia);
                Assert.Equal("PLA", telrotia.Material);
                Assert.Equal(p.In("monitor", "active", "1_a.stl"), telrotia.FilePath);
                Assert.IsType<ExocadPrintFileStatus>(exocad);
                Assert.Equal("ABS", exocad.Material);
                Assert.Equal(p.In("monitor", "active", "2_b.stl"), exocad.FilePath);
                Assert.Equal(p.In("monitor", "active", "3_c.stl"), p.Service.PrintFileQuery(3).FilePath);
                Assert.Equal(4, p.Service.RemotePrintFileRequest(p.In("a.stl"), "PLA", false).Id);
            }

            // request files that arrive together at the host each get an id of their own
            int port = Helpers.FreePort();
            using (Program host = new Program("PrinterHost", new Dictionary<string, string> { { "WebPort", port.ToString() }, { "MqttHost", "" }, { "PingHost", "nohost.invalid" } }))
            {
                host.Next(l => l.StartsWith("started"));
                string[] materials = { "PLA", "ABS", "PETG" };
                File.WriteAllBytes(Path.Combine(host.Dir, "d.stl"), new byte[1 << 22]);
                foreach (string m in materials)
                    File.WriteAllText(Path.Combine(host.Dir, m), "<PrintRequest><FilePath value=\"" + Path.Combine(host.Dir, "d.stl") + "\"/><Material value=\"" + m + "\"/></PrintRequest>");
                foreach (string m in materials)
                    File.Move(Path.Combine(host.Dir, m), Path.Combine(host.Dir, "monitor", m + ".telrotiaPrintRequest"));
                Assert.True(Helpers.WaitFor(() => Directory.GetFiles(Path.Combine(host.Dir, "monitor")).Length == 0));
                string all = new WebClient().DownloadString("http://localhost:" + port + "/PrintFileQueryAll");
                Assert.All(new[] { "\"Id\":1,", "\"Id\":2,", "\"Id\":3," }, id => Assert.Contains(id, all));
                Assert.True(host.Quit());
            }

            // a queue whose monitor folder changes no longer takes requests from the old one
            PrintQueueManager queue = new PrintQueueManager { MonitorPath = Path.Combine(dir, "old") };
            queue.MonitorPath = Path.Combine(dir, "new");
            foreach (string folder in new[] { "old", "new" })
            {
                File.WriteAllText(Path.Combine(dir, "r"), "<PrintRequest><FilePath value=\"" + Path.Combine(dir, "a.stl") + "\"/></PrintRequest>");
                File.Move(Path.Combine(dir, "r"), Path.Combine(dir, folder, "r.telrotiaPrintRequest"));
            }
            Assert.True(Helpers.WaitFor(() => queue.GetAllResponses().Count > 0));
            Thread.Sleep(1000);
            Assert.Single(queue.GetAllResponses());
        }

        [Fact]
        public void StartAndEndOfAPrintRunTheRequestThenMarkItDoneAndWriteTheReports()
        {
            using (Printer p = new Printer())
            {
                p.Stats("#00FFFF");
                Assert.True(Helpers.WaitFor(() => p.Service.GetPrintStatus().FileName == "part.stl"));
                File.WriteAllText(p.In("ext.stl"), "solid");
                int id = p.Service.RemotePrintFileRequest(p.In("ext.stl"), "PLA", false).Id;

                p.Service.StartPrint(id);
                Assert.Equal(ProcessStatus.Running, p.Service.PrintFileQuery(id).Status);
                p.Service.EndPrint(id, TimeSpan.FromSeconds(60));

                Assert.Equal(ProcessStatus.Done, p.Service.PrintFileQuery(id).Status);
                Assert.Empty(Directory.GetFiles(p.In("monitor", "active")));
                string xml = File.ReadAllText(Directory.GetFiles(p.In("reports"), "*_part.stl.xml").Single());
                Assert.Contains("<serial_number>SN1</serial_number>", xml);
                Assert.Contains("<filename>part.stl</filename>", xml);
                Assert.Contains("<total_layers>100</total_layers>", xml);
                Assert.StartsWith("%PDF", File.ReadAllText(Directory.GetFiles(p.In("reports"), "*_part.stl.pdf").Single()));
            }
        }

        [Fact]
        public void ColorStateGivesMachineCoverLaserAndProcessStatus()
        {
            using (Printer p = new Printer())
            {
                Func<string, GeneralStatus?, ProcessStatus?, CoverStatus, bool> shows = (color, status, process, cover) =>
                {
                    p.Stats(color);
                    return Helpers.WaitFor(() => p.Service.GetMachineStatus().Status == status && p.Service.GetPrintStatus().ProcessStatus == process
                        && p.Service.GetMachineStatus().CoverStatus == cover);
                };
                Assert.True(shows("#00FF00", GeneralStatus.Idle, ProcessStatus.None, CoverStatus.Closed));
                Assert.True(shows("#FFFF00", GeneralStatus.Pause, ProcessStatus.None, CoverStatus.Closed));
                Assert.True(shows("#FF0000", GeneralStatus.Error, ProcessStatus.None, CoverStatus.Closed));
                Assert.Null(p.Service.GetMachineStatus().LaserStatus);
                Assert.True(shows("#FF00FF", GeneralStatus.Idle, ProcessStatus.None, CoverStatus.Closed));
                Assert.True(shows("#0000FF", GeneralStatus.Idle, ProcessStatus.Running, CoverStatus.Closed));
                Assert.Equal(LaserStatus.Working, p.Service.GetMachineStatus().LaserStatus);
                Assert.True(shows("#FFFFFF", GeneralStatus.Idle, ProcessStatus.Running, CoverStatus.Open));
                Assert.True(shows("#000000", GeneralStatus.Off, ProcessStatus.Running, CoverStatus.Closed));
            }
        }

        [Fact]
        public void AMissingStatisticsFileLeavesTheStatusUntilAFileIsRead()
        {
            using (Printer p = new Printer())
            {
                Thread.Sleep(1500);
                Assert.Null(p.Service.GetMachineStatus().Status);
                p.Stats("#00FFFF");
                Assert.True(Helpers.WaitFor(() => p.Service.GetMachineStatus().Status == GeneralStatus.Printing));
            }
        }

        [Fact]
        public void DeleteOnEndAlsoDeletesTheOriginalInTheMonitorFolder()
        {
            using (Printer p = new Printer())
            {
                File.WriteAllText(p.In("monitor", "kept.stl"), "k");
                File.WriteAllText(p.In("monitor", "gone.stl"), "g");
                int kept = p.Service.RemotePrintFileRequest(p.In("monitor", "kept.stl"), "PLA", false).Id;
                int gone = p.Service.RemotePrintFileRequest(p.In("monitor", "gone.stl"), "PLA", true).Id;

                p.Service.DeletePrintFile(kept);
                p.Service.DeletePrintFile(gone);

                Assert.True(File.Exists(p.In("monitor", "kept.stl")));
                Assert.False(File.Exists(p.In("monitor", "gone.stl")));
                Assert.Empty(p.Service.PrintFileQueryAll());
            }
        }
    }

    [Collection("broker")]
    public class PrinterStatusServiceMqttTests
    {
        private readonly Broker broker;

        public PrinterStatusServiceMqttTests(Broker broker)
        {
            this.broker = broker;
        }

        [Fact]
        public void StatusLogAndLastPrintArePublishedAndCommandsAnswered()
        {
            string serial = "SN" + Guid.NewGuid().ToString("N").Substring(0, 6), prefix = "TELROTIA/" + serial + "/";
            ConcurrentDictionary<string, string> seen = new ConcurrentDictionary<string, string>();
            MqttClient client = new MqttClient("localhost", broker.Port, false, MqttSslProtocols.None, null, null);
            client.MqttMsgPublishReceived += (s, e) => seen[e.Topic] = Encoding.UTF8.GetString(e.Message);
            client.Connect(Guid.NewGuid().ToString());
            client.Subscribe(new[] { prefix + "#" }, new byte[] { 2 });
            Func<string, string, bool> published = (topic, value) => Helpers.WaitFor(() => seen.TryGetValue(prefix + topic, out string v) && v == value);
            Action<string, string> command = (tag, value) => client.Publish(prefix + "Commands/" + tag, Encoding.UTF8.GetBytes(value), 2, false);

            using (Printer p = new Printer(mqttPort: broker.Port, serial: serial))
            {
                // a colour that leaves the machine's status unknown: the rest of the print status is published all the same
                p.Stats("#0000FF");
                Assert.True(published("ProcessStatus", "2"));
                p.Stats("#00FFFF");
                Directory.CreateDirectory(p.In("Configurazioni", "Macro", "Strategie", "M1", "PLA"));
                File.WriteAllText(p.In("repository", "part.stl"), "solid");
                Assert.True(published("Status", "3"));
                Assert.True(published("FileName", "part.stl"));
                Assert.True(published("ActualLayer", "42"));
                p.Service.LogMessage("hello");
                Assert.True(published("LogMessage", "hello"));

                // once the service has subscribed it answers; the first PrintCommand after that is taken for a retained one
                Assert.True(Helpers.WaitFor(() =>
                {
                    command("RetreiveAllFiles", "ON");
                    return Helpers.WaitFor(() => seen.ContainsKey(prefix + "Commands/AvailableFiles"), 300);
                }));
                Assert.True(published("Commands/AvailableFiles", "part.stl"));
                command("RequestedPrintFile", "part.stl");
                command("RequestedPrintMaterial", "PLA");
                command("PrintCommand", "ON");
                command("PrintCommand", "ON");
                Assert.True(published("Commands/PrintCommandAck", "OK"));
                Assert.Equal("PLA", p.Service.PrintFileQueryAll().Single().Material);
                command("RetreiveAllMaterials", "M1");
                Assert.True(published("Commands/AvailableMaterials", "PLA"));
                command("RetreiveQueue", "ON");
                Assert.True(published("Commands/QueueList", p.In("monitor", "active", "1_part.stl") + ";PLA;1"));

                p.Service.EndPrint(1, TimeSpan.FromSeconds(125));
                Assert.True(published("LastPrint/ElapsedTime", "125"));
                Assert.True(published("LastPrint/FileName", "part.stl"));
            }
            client.Disconnect();

            // a broker that does not answer yet: the publisher and one subscriber connect, not a subscriber every second
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            int connections = 0;
            using (Printer p = new Printer(mqttPort: ((IPEndPoint)silent.LocalEndpoint).Port, serial: serial))
            {
                p.Stats("#00FFFF");
                for (DateTime end = DateTime.Now.AddSeconds(4); DateTime.Now < end; Thread.Sleep(100))
                    for (; silent.Pending(); connections++) silent.AcceptTcpClient();
            }
            silent.Stop();
            Assert.Equal(2, connections);
        }
    }
}
