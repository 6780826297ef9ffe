/*
 * A single-instance web service that collects printer state and shares it over HTTP and MQTT, and
 * forwards print jobs to a PrintQueueManager. Start sets up the web host, the MQTT publisher, the
 * queue manager and a background thread that reads an XML stats file every second. That thread
 * turns the file into machine and print status objects and pushes them through UpdateMachineStatus
 * and UpdatePrintStatus under syncObj. Each such update also makes sure an MQTT command
 * subscription exists, and incoming commands can queue jobs or publish file, material and queue
 * lists. Start must run first, because the queue methods use queueMngr, which only Start creates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Drawing;
using System.Xml;
using TELROTIA.Validation.Servicies;
using System.Net;
using System.Net.Sockets;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace TELROTIA.Validation.Servicies
{
    /// <summary>
    /// InstanceContextMode.Single makes the host use this exact object for every call, so the
    /// status fields and the queue manager are shared by the HTTP endpoint, the MQTT handler and
    /// the monitor thread.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class PrinterStatusService : IPrinterService
    {
        #region private members

        private WebServiceHost host;

        private MQTTPublisher publisher;

        /// <summary>
        /// Created in Start; every queue operation in this class goes through it.
        /// </summary>
        private PrintQueueManager queueMngr;

        private bool _stopStatsFileMonitor;

        /// <summary>
        /// Carries the print process state from one stats-file pass to the next, so a colour that
        /// does not set ProcessStatus keeps the previous value. For example, blue gives Running,
        /// and a later yellow pass still reports Running.
        /// </summary>
        private ProcessStatus lastProcessStatus;

        /// <summary>
        /// Guards the stop flag, the stats and report paths and both current status objects across
        /// the monitor thread, the MQTT thread and service calls.
        /// </summary>
        private object syncObj = new object();

        /// <summary>
        /// When not empty, this serial replaces the one read from the stats file, both in published
        /// status and in the MQTT topic.
        /// </summary>
        private string forceSerialNumber = "";

        private string statsFilePath = "";

        private Thread statsFileMonitor;

        /// <summary>
        /// Each colour is matched against the file's color_state value to choose the machine,
        /// laser, print and cover states in MonitorStatsFile.
        /// </summary>
        private Color RGB_PRONTO = Color.FromArgb(0, 255, 0);

        private Color RGB_DISCONNESSO = Color.FromArgb(0, 0, 0);

        private Color RGB_LASER = Color.FromArgb(0, 0, 255);

        private Color RGB_ERRORE = Color.FromArgb(255, 0, 0);

        private Color RGB_LAVORAZIONE = Color.FromArgb(0, 255, 255);

        private Color RGB_PAUSA = Color.FromArgb(255, 255, 0);

        private Color RGB_CONNESSO = Color.FromArgb(255, 0, 255);

        private Color RGB_PORTA_APERTA = Color.FromArgb(255, 255, 255);

        #endregion private members

        #region thread status file methods

        /// <summary>
        /// Goes through the lock because the monitor thread reads this flag while other threads set
        /// it.
        /// </summary>
        private bool stopStatsFileMonitor { get { lock (syncObj) { return _stopStatsFileMonitor; } } set { lock (syncObj) { _stopStatsFileMonitor = value; } } }

        /// <summary>
        /// Setting the path restarts the monitor: the running thread is asked to stop and gets two
        /// seconds to leave its one-second sleep before being aborted. A new thread is then always
        /// started, even for an empty path. In that case each pass fails to load, the error is
        /// swallowed and it retries every second.
        /// </summary>
        public string StatsFilePath { get { lock (syncObj) { return statsFilePath; } } set { lock (syncObj) {
                    statsFilePath = value; }
                    if (statsFileMonitor != null)
                    {
                        stopStatsFileMonitor = true;
                        if (!statsFileMonitor.Join(2000))
                        {
                            statsFileMonitor.Abort();
                        }
                    }

                    stopStatsFileMonitor = false;
                    statsFileMonitor = new Thread(MonitorStatsFile);
                    statsFileMonitor.Start();
                } }
        
        private void MonitorStatsFile()
        {
            // Loops until stopStatsFileMonitor is set. Stop and the StatsFilePath setter do this,
            // and the loop sees it only after the current sleep ends.
            while(!stopStatsFileMonitor)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();

                    // Lettura file
                    doc.Load(StatsFilePath);
                    // Only root elements named fictor_statistic are read. Their children are
                    // matched by element name, and names that are not recognised are ignored.
                    XmlNodeList statsList = doc.SelectNodes("/fictor_statistic");

                    MachineStatus machineStatus = new MachineStatus();
                    // These placeholder values remain whenever the file lacks the matching
                    // elements. The process state starts from the previous pass.
                    PrintStatus printStatus = new PrintStatus()
                    {
                        ActualLayer = 0,
                        TotalLayers = 0,
                        CustomStrategy = false,
                        FileName = "---",
                        Material = "---",
                        ProcessStatus = lastProcessStatus
                    };
                    string colorState = "";

                    foreach (XmlNode stats in statsList)
                    {
                        foreach (XmlNode child in stats.ChildNodes)
                        {
                            if(child.Name == "machine_model") { machineStatus.MachineModel = child.InnerText; }
                            if (child.Name == "machine_serial") { machineStatus.MachineSerialNumber = child.InnerText; }

                            if (child.Name == "material") { printStatus.Material = child.InnerText; }
                            if (child.Name == "file") { printStatus.FileName = child.InnerText; }
                            if (child.Name == "color_state") { colorState = child.InnerText; }

                            if (child.Name == "total_layers")
                            {
                                int val = 0;
                                // A layer count that is not numeric leaves the field at 0 and does
                                // not stop the pass.
                                if(int.TryParse(child.InnerText, out val))
                                {
                                    printStatus.TotalLayers = val;
                                }
                            }
                            if (child.Name == "working_layer")
                            {
                                int val = 0;
                                if(int.TryParse(child.InnerText, out val))
                                {
                                    printStatus.ActualLayer = val;
                                }
                            }
                        }
                    }

                    // Rebuilding the colour from its ARGB value drops the named-colour identity
                    // that FromHtml can return, so Color equality against the FromArgb fields
                    // compares only the channels. An empty color_state gives Color.Empty, whose
                    // ARGB is 0, so it matches none of the colours below, and the cover is set to
                    // Closed.
                    Color enumColor = Color.FromArgb(ColorTranslator.FromHtml(colorState).ToArgb());

                    // RECOVERY PRONTO
                    if (enumColor == RGB_PRONTO)
                    {
                        // Green resets the print process state to None and marks the machine Idle.
                        printStatus.ProcessStatus = ProcessStatus.None;
                        machineStatus.Status = GeneralStatus.Idle;
                    }

                    // DISCONNESSO
                    if(enumColor == RGB_DISCONNESSO)
                    {
                        machineStatus.Status = GeneralStatus.Off;
                    }

                    // LASER
                    if (enumColor == RGB_LASER)
                    {
                        // Blue sets only the laser and process states; the general machine status
                        // keeps its default.
                        machineStatus.LaserStatus = LaserStatus.Working;
                        printStatus.ProcessStatus = ProcessStatus.Running;
                    }

                    // ERRORE 
                    if (enumColor == RGB_ERRORE)
                    {
                        machineStatus.Status = GeneralStatus.Error;
                    }

                    // LAVORAZIONE
                    if (enumColor == RGB_LAVORAZIONE)
                    {
                        machineStatus.Status = GeneralStatus.Printing;
                        printStatus.ProcessStatus = ProcessStatus.Running;
                    }

                    // PAUSA
                    if (enumColor == RGB_PAUSA)
                    {
                        machineStatus.Status = GeneralStatus.Pause;
                    }

                    // CONNESSO
                    if (enumColor == RGB_CONNESSO)
                    {
                        machineStatus.Status = GeneralStatus.Idle;
                    }

                    // COPERCHIO
                    machineStatus.CoverStatus = CoverStatus.Closed;
                    // White is the only value that reports an open cover; every other value,
                    // including unknown ones, reports Closed.
                    if (enumColor == RGB_PORTA_APERTA)
                    {
                        machineStatus.CoverStatus = CoverStatus.Open;
                    }

                    // A null ProcessStatus is stored as the enum's default value.
                    lastProcessStatus = printStatus.ProcessStatus.GetValueOrDefault();

                    // This update also starts an MQTT subscription attempt using the serial read
                    // here, or the forced serial.
                    UpdateMachineStatus(machineStatus);
                    UpdatePrintStatus(printStatus);
                    
                    
                }
                catch(Exception)
                {
                }

                // The one-second pause follows every pass, including failed ones, and sets the
                // refresh rate of the status.
                Thread.Sleep(1000);
            }
        }

        #endregion thread status file methods

        private static IPrinterService theService;
        private List<IPrintReport> reports = new List<IPrintReport>();

        /// <summary>
        /// Creates a PrinterStatusService on first access and returns that same object afterwards.
        /// </summary>
        public static IPrinterService TheService
        {
            get
            {
                if (theService == null)
                    theService = new PrinterStatusService();
                return theService;
            }
        }
        
        /// <summary>
        /// Returns the shared status object itself; later updates copy new values into this same
        /// instance.
        /// </summary>
        public MachineStatus GetMachineStatus()
        {
            lock (syncObj)
            {
                return actualMachineStatus;
            }
        }

        public PrintStatus GetPrintStatus()
        {
            lock (syncObj)
            {
                return actualPrintStatus;
            }
        }

        public bool createReport { get; set; }
        
        public bool IsDataSharedEnabled()
        {
            // Both ports start at -1 until Start sets them, so this holds only after Start. For
            // example, mqttPort 1883 with webServerPort 0 gives true, because 0 passes the >= 0
            // check.
            return (mqttPort >= 0 && webServerPort >= 0) || createReport;
        }

        public bool QueueIsEnabled()
        {
            if (queueMngr == null)
                return false;
            return queueMngr.IsEnabled;
        }

        public string GetAllMaterials(string model)
        {
            return getMaterialListByModel(model);
        }


        public string GetAllRepositoryFiles()
        {
            return getAllFiles();
        }

        private string _reportPath = "";
        public string ReportPath
        {
            get
            {
                lock (syncObj)
                {
                    return _reportPath;
                }
            }
            set
            {
                lock (syncObj)
                {
                    _reportPath = value;
                }
            }
        }
        
        private int mqttPort = -1;
        private int webServerPort = -1;
        private string requestedPrintFile = "";
        private string requestedPrintMaterial = "";
        /// <summary>
        /// While true, the next PrintCommand "ON" is skipped instead of queuing a job;
        /// tryConnectMqtt sets it again before each subscription.
        /// </summary>
        private bool justSubscribed = true;

        public PrinterStatusService()
        {

        }

        /// <summary>
        /// The order matters: the publisher must exist before StatsFilePath starts the monitor
        /// thread, because that thread hands each status to it. Assigning MonitorPath immediately
        /// scans and queues any request files already in the folder.
        /// </summary>
        public void Start(string serial, int port, string mqttServerUrl, int mqttPort, int maxRefreshMs, string monitorPath, bool deleteOnEndDefault, string statsMonitorPath, string mqttTagPrefix, bool createPdfReport, bool createXmlReport, string reportPath, string repositoryPath, IPrinterDataProvider dataProvider)
        {
            forceSerialNumber = serial;
            webServerPort = port;
            this.mqttServerUrl = mqttServerUrl;
            this.mqttPort = mqttPort;
            this.mqttTagPrefix = mqttTagPrefix;
            this.repositoryPath = repositoryPath;
            this.dataProvider = dataProvider;
            createReport = (createPdfReport || createXmlReport);

            // Inizializzo host
            if (port > 0)
            {
                try
                {
                    // The host listens only on localhost. If opening fails, the error is swallowed
                    // and the service runs without HTTP.
                    host = new WebServiceHost(this, new Uri(string.Format("http://localhost:{0}/", port)));
                    host.AddServiceEndpoint(typeof(IPrinterService), new WebHttpBinding(), "");
                    host.Open();
                }
                catch (Exception)
                {
                }
            }

            // Inizializzo publisher MQTT
            if (!string.IsNullOrEmpty(mqttServerUrl))
            {
                string ip = GetLocalIPAddress();
                publisher = new MQTTPublisher();
                publisher.TagPrefix = mqttTagPrefix;
                publisher.StartPublish(mqttServerUrl, mqttPort, TimeSpan.FromMilliseconds(maxRefreshMs), ip, port);
            }

            queueMngr = new PrintQueueManager();
            // MonitorPath is set before DeleteOnEndDefault, so the scan it triggers runs with the
            // default still unset.
            queueMngr.MonitorPath = monitorPath;
            queueMngr.DeleteOnEndDefault = deleteOnEndDefault;
            StatsFilePath = statsMonitorPath;

            if (createPdfReport)
            {
                reports.Add(new PdfReport());
            }
            if(createXmlReport)
            {
                reports.Add(new XmlReport());
            }
            ReportPath = reportPath;
        }

        private void client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            // Only topics shaped like prefix/serial/Commands/tag are handled. For example,
            // "TEL/SN1/Commands/PrintCommand" splits into 4 parts. A prefix that contains "/"
            // produces more parts, so its messages are ignored.
            string pload = Encoding.UTF8.GetString(e.Message, 0, e.Message.Length);
            var splittedTopic = e.Topic.Split('/');
            if(splittedTopic.Length == 4 && splittedTopic[0] == mqttTagPrefix && splittedTopic[2] == "Commands")
            {
                string serial = splittedTopic[1];
                string tag = splittedTopic[3];
                // Replies go under the same prefix/serial/Commands path, using a different tag
                // name.
                string commissioningPrefix = string.Format("{0}/{1}/Commands", mqttTagPrefix, serial);

                if(tag == "RequestedPrintFile")
                {
                    // The file name and material are stored until a later PrintCommand, so clients
                    // must publish them before sending "ON".
                    requestedPrintFile  = pload;
                }

                if(tag == "RequestedPrintMaterial")
                {
                    requestedPrintMaterial = pload;
                }
                    

                if (tag == "PrintCommand" && pload == "ON")
                {
                    if (justSubscribed)
                    {
                        justSubscribed = false;
                    } else
                    {
                        // For example, repositoryPath "C:\repo" and RequestedPrintFile "part.stl"
                        // give "C:\repo\part.stl".
                        var fullPath = string.Format("{0}{2}{1}", repositoryPath, requestedPrintFile, Path.DirectorySeparatorChar);
                        var response = queueMngr.AddRemoteFile(new PrintFileRequest()
                        {
                            FilePath = fullPath,
                            Material = requestedPrintMaterial,
                            DeleteOnEnd = false,
                            FromCloud = false,
                            Id = -1,
                            User = ""
                        });

                        // Reading Result blocks this MQTT thread until the queue lock is free and
                        // the file has been copied. A null result, meaning the queue step failed,
                        // sends no acknowledgement. Otherwise the reply is "KO" when the assigned
                        // Id is 0 or less.
                        if (response.Result != null)
                        {
                            var resp = response.Result.Id > 0 ? "OK" : "KO";
                            publishTag(commissioningPrefix, "PrintCommandAck", resp);
                        }
                    }
                        
                }

                if (tag == "RetreiveAllMaterials")
                {
                    if(!string.IsNullOrEmpty(pload))
                    {
                        try
                        {
                            var materialList = getMaterialListByModel(pload);
                            publishTag(commissioningPrefix, "AvailableMaterials", materialList);
                        }
                        catch (Exception) { }
                    }
                }

                if (tag == "RetreiveAllFiles" && pload == "ON")
                {
                    try
                    {
                        var files = getAllFiles();
                        publishTag(commissioningPrefix, "AvailableFiles", files);
                    }
                    catch (Exception) { }
                }

                if (tag == "RetreiveQueue" && pload == "ON")
                {
                    try
                    {
                        var val = queueMngr.GetQueueString();
                        publishTag(commissioningPrefix, "QueueList", val);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Lists the folder names under Configurazioni/Macro/Strategie/&lt;model&gt; relative to
        /// the process's current directory, skipping duplicates, and joins them with ";". For
        /// example, subfolders PLA and ABS give "PLA;ABS" in the order GetDirectories returns them.
        /// An unknown model or a missing folder gives "".
        /// </summary>
        private string getMaterialListByModel(string model)
        {
            List<string> materialList = new List<string>();
            string path = Directory.GetCurrentDirectory();
            string modelPath = Path.Combine(path, "Configurazioni", "Macro", "Strategie");
            if (Directory.Exists(modelPath))
            {
                foreach (var dir in Directory.GetDirectories(modelPath))
                {
                    if (Path.GetFileName(dir) == model)
                    {
                        foreach (var strategyPath in Directory.GetDirectories(dir))
                        {
                            string strategyName = Path.GetFileName(strategyPath);
                            var singleMaterial = materialList.Where(x => x == strategyName);
                            if (singleMaterial.Count() == 0)
                            {
                                materialList.Add(strategyName);
                            }
                        }
                    }
                }
            }

            string res = "";
            for(int i = 0; i < materialList.Count; i++)
            {
                res += materialList[i];
                if(i < materialList.Count-1)
                {
                    res += ";";
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the repository file names without their paths, joined by ";". An error from
        /// Directory.GetFiles reaches the caller; only the MQTT handler catches it.
        /// </summary>
        private string getAllFiles()
        {
            string[] fileList = Directory.GetFiles(repositoryPath);
            string res = "";
            for (int i = 0; i < fileList.Length; i++)
            {
                string path = fileList[i];
                string fileName = Path.GetFileName(path);
                res += fileName;
                if (i < fileList.Length - 1)
                {
                    res += ";";
                }
            }
            return res;
        }

        /// <summary>
        /// Publishes as a retained message with QoS 2 through the subscriber client, so it needs
        /// tryConnectMqtt to have created and connected _mqttSubscriber.
        /// </summary>
        private void publishTag(string prefix, string tag, string value)
        {
            string fullTag = string.Format("{0}/{1}", prefix, tag);
            _mqttSubscriber.Publish(fullTag, Encoding.UTF8.GetBytes(value), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
        }

        string publishSerialNumber
        {
            get
            {
                if (!String.IsNullOrEmpty(forceSerialNumber))
                {
                    return forceSerialNumber;
                }
                return activeSerial;
            }
        }

        MqttClient _mqttSubscriber;
        string mqttServerUrl;
        string mqttTagPrefix;
        string repositoryPath;
        string activeSerial;

        IPrinterDataProvider dataProvider;

        Thread mqttConnectionHandler;

        /// <summary>
        /// Runs on every machine status update, about once a second. Only one connection thread
        /// exists at a time, and a connected client makes the attempt return at once. A dropped
        /// connection is therefore retried on a later update.
        /// </summary>
        void initializeMqttSubscriber(string serialNumber)
        {
            // Un solo tentativo di connessione alla volta
            if (mqttConnectionHandler != null && mqttConnectionHandler.IsAlive)
                return;
            mqttConnectionHandler = new Thread(tryConnectMqtt);
            mqttConnectionHandler.Start(serialNumber);
        }

        /// <summary>
        /// The attempt needs a serial, a broker URL, a tag prefix and a port greater than 0. If any
        /// is missing, nothing happens and no error is raised.
        /// </summary>
        private void tryConnectMqtt(object serialNumberParam)
        {
            string serialNumber = (string)serialNumberParam;
            if (_mqttSubscriber == null || !_mqttSubscriber.IsConnected)
            {
                if (!String.IsNullOrEmpty(serialNumber))
                {
                    if (!String.IsNullOrEmpty(mqttServerUrl))
                    {
                        if (!String.IsNullOrEmpty(mqttTagPrefix))
                        {
                            if (mqttPort > 0)
                            {
                                try
                                {
                                    activeSerial = serialNumber;
                                    _mqttSubscriber = new MqttClient(mqttServerUrl, mqttPort, false, null, null, MqttSslProtocols.None);
                                    _mqttSubscriber.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
                                    // A new random client id is used on each connection attempt.
                                    string clientId = Guid.NewGuid().ToString();
                                    _mqttSubscriber.Connect(clientId);

                                    string topic = string.Format("{0}/{1}/Commands/#", mqttTagPrefix, serialNumber);
                                    // This is set before subscribing, so the first PrintCommand
                                    // "ON" delivered after this subscription is skipped.
                                    justSubscribed = true;
                                    _mqttSubscriber.Subscribe(new string[] { topic }, new byte[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        

        /// <summary>
        /// Returns the first IPv4 address of the local host, or "" if it has none.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Stop only sets flags and closes connections. The monitor thread ends after its current
        /// sleep and is not waited for.
        /// </summary>
        public void Stop()
        {
            if (host != null)
                host.Close();
            if (publisher != null)
                publisher.StopPublish = true;

            stopStatsFileMonitor = true;
            if (_mqttSubscriber != null)
                _mqttSubscriber.Disconnect();
        }

        private MachineStatus actualMachineStatus = new MachineStatus();
        private PrintStatus actualPrintStatus = new PrintStatus();

        public void UpdateMachineStatus(MachineStatus s)
        {
            lock (syncObj)
            {
                // A forced serial replaces the serial from the stats file before the status is
                // stored, published and used for the MQTT topic.
                s.MachineSerialNumber = !String.IsNullOrEmpty(forceSerialNumber) ? forceSerialNumber : s.MachineSerialNumber;


                actualMachineStatus.Copy(s);
                if (publisher != null)
                {
                    // The publisher gets the caller's object, while this class keeps its own copy
                    // in actualMachineStatus.
                    publisher.ActualMachineStatus = s;
                }

                initializeMqttSubscriber(s.MachineSerialNumber);

            }
        }

        public void ResetPrintMaterialQuantity()
        {
            lock (syncObj)
            {
                // The current print status is overwritten by copying in a new PrintStatus whose
                // UsedMaterial is 0.
                PrintStatus s = new PrintStatus();
                s.UsedMaterial = 0;
                actualPrintStatus.Copy(s);
            }
        }

        public void UpdatePrintStatus(PrintStatus s)
        {
            lock (syncObj)
            {
                actualPrintStatus.Copy(s);
                if (publisher != null)
                {
                    publisher.ActualPrintStatus = s;
                }
            }
        }
        
        public PrintFileStatus RemotePrintFileRequest(string filePath, string material, bool deleteOnEnd)
        {
            // No Id is set here. AddRemoteFile and manageNewRequest give the job the next
            // incremental Id when the Id is negative.
            PrintFileRequest request = new PrintFileRequest()
            {
                FilePath = filePath,
                Material = material,
                DeleteOnEnd = deleteOnEnd,
                FromCloud = false
            };

            // Blocks until the queue lock is free and the file has been copied into the active
            // folder. It returns null when that fails.
            return queueMngr.AddRemoteFile(request).Result;
        }

        public PrintFileStatus RemotePrintFileRequestFromRepository(string fileName, string material, bool deleteOnEnd)
        {
            var fullPath = Path.Combine(repositoryPath, fileName);

            PrintFileRequest request = new PrintFileRequest()
            {
                FilePath = fullPath,
                Material = material,
                DeleteOnEnd = deleteOnEnd,
                FromCloud = false
            };

            return queueMngr.AddRemoteFile(request).Result;
        }

        public PrintFileStatus PrintFileQuery(int id)
        {
            return queueMngr.GetResponse(id);
        }

        public PrintFileStatus PrintFileQueryByIndex(int idx)
        {
            return queueMngr.GetResponseByIndex(idx);
        }

        public List<PrintFileStatus> PrintFileQueryAll()
        {
            return queueMngr.GetAllResponses();
        }
        
        /// <summary>
        /// Deletes the job's files from the active folder first, and the original too when
        /// DeleteOnEnd applies, then removes the entry. It returns RemoveFromQueue's result, which
        /// is 0.
        /// </summary>
        public int DeletePrintFile(int id)
        {
            queueMngr.DeletePrintFile(id);
            return queueMngr.RemoveFromQueue(id);
        }

        public void StartPrint(int id)
        {
            // PrintStarted first ends every Running job, deleting its active files and marking it
            // Done, then marks this Id Running.
            queueMngr.PrintStarted(id);
        }

        public void EndPrint(int id, TimeSpan elapsedTime)
        {
            // Reports are written from the current status snapshot under the lock, before the
            // queue marks the job Done.
            lock (syncObj)
            {
                foreach(IPrintReport rep in reports)
                {
                    rep.PrintReport(ReportPath, actualPrintStatus, actualMachineStatus);
                }
            }

            if (publisher != null)
            {
                publisher.ElapsedTime = elapsedTime;
                publisher.PublishPrintEnd = true;
            }
            queueMngr.PrintEnded(id);
        }

        public void LogMessage(string message)
        {
            if (publisher != null)
            {
                publisher.LogMessage = (message);
            }
        }
    }

    /// <summary>
    /// CreateService returns a new instance each time, separate from the TheService singleton.
    /// </summary>
    public class PrinterStatusServiceFavtory
    {
        public virtual IPrinterService CreateService()
        {
            return new PrinterStatusService();
        }
    }
}
