/*
 * Declares the contract of a printer-monitoring service hosted with WCF, along with status enums
 * and a logging callback type. Interface members carrying OperationContract and WebGet form the
 * remote surface and return JSON over HTTP GET: machine and print status, remote print requests,
 * queue queries, and material and repository listings. Members without those attributes can only
 * be called in-process, such as starting and stopping the service, pushing new status snapshots,
 * and marking the start and end of a print.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using TELROTIA.Validation.Servicies;

namespace Telrotia.Validation.Servicies
{
    public enum ProcessStatus
    {
        None =0,
        Queued=1,
        Running =2,
        Done=3
    }
    public enum LaserStatus
    {
        On=0,
        Off=1,
        Working=2,
        ProcessingBorders=3,
        /// <summary>
        /// Has no explicit value, so it takes 4, one after ProcessingBorders.
        /// </summary>
        ProcessingHatching
    }

    public delegate void LogInformation(string message);

    [ServiceContractAttribute()]
    public interface IPrinterService
    {
        /// <summary>
        /// With WebGet and no UriTemplate, each operation's parameters bind from query-string
        /// values of the same name.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        MachineStatus GetMachineStatus();
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        PrintStatus GetPrintStatus();
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        PrintFileStatus RemotePrintFileRequest(string filePath, string material, bool deleteOnEnd);
        [WebGet(ResponseFormat =WebMessageFormat.Json)]
        [OperationContract]
        PrintFileStatus RemotePrintFileRequestFromRepository(string fileName, string material, bool deleteOnEnd);
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        PrintFileStatus PrintFileQuery(int id);
        /// <summary>
        /// Lacks OperationContract, so it is not exposed remotely even though it sits among the
        /// query operations.
        /// </summary>
        PrintFileStatus PrintFileQueryByIndex(int idx);
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        int DeletePrintFile(int id);
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        List<PrintFileStatus> PrintFileQueryAll();
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        bool QueueIsEnabled();
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        String GetAllMaterials(String model);
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        String GetAllRepositoryFiles();
        bool IsDataSharedEnabled();
        void UpdateMachineStatus(MachineStatus s);
        void UpdatePrintStatus(PrintStatus s);
        /// <summary>
        /// This Start overload takes the MQTT, monitoring, report and repository settings together
        /// with an IPrinterDataProvider in a single call.
        /// </summary>
        void Start(string username, string password, string serial, int port, string mqttServerUrl, int mqttPort, int maxRefreshMs, string monitorPath, bool deleteOnEndDefault, string statsMonitorPath, string mqttTagPrefix, bool createPdfReport, bool createXmlReport, string reportPath, string repositoryPath, IPrinterDataProvider dataProvider);
        void Stop();
        void ResetPrintMaterialQuantity();
        void StartPrint(int id);
        void EndPrint(int id, TimeSpan elapsedTime);
        void LogMessage(string message);
        /// <summary>
        /// A second Start overload that takes a shorter positional argument list.
        /// </summary>
        void Start(string machineSerialArg, int portArg, string hostArg, int v1, int v2, string v3, string v4, string v5);
    }
}
