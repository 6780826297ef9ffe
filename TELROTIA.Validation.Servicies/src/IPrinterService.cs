using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;
using System.Windows;
using System.ServiceModel.Channels;
using System.Timers;

namespace TELROTIA.Validation.Servicies
{
    #region data contracts

    #region interfase
    [ServiceContract]
    public interface IPrinterService
    {
        // Obtiene en JSON el estado de la máquina. Utilizando application/json no es necesario    
        // deserializar en el cliente.
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        MachineStatus GetMachineStatus();


        // Obtiene en JSON el estado del proceso se detalla el interface IPrintStatus
        // Utilizando application/json no es necesario deserializar en el cliente
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        PrintStatus GetPrintStatus();


        // Añade  un fichero a la lista de trabajos a imprimir 
        // Fichero siempre será con la ruta completa
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        PrintFileStatus RemotePrintFileRequest(string filePath, string material, bool deleteOnEnd);


        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        PrintFileStatus RemotePrintFileRequestFromRepository(string fileName, string material, bool deleteOnEnd);

        // Obtiene el estado de una petición de impresión
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        PrintFileStatus PrintFileQuery(int id);
        PrintFileStatus PrintFileQueryByIndex(int idx);


        // Aborta una petición de fichero de impresión
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        int DeletePrintFile(int id);


        // Input  -
        // Output: Array con todos los trabajos NO terminados de la cola
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]

        List<PrintFileStatus> PrintFileQueryAll();


        // Devuelve true si esta activado el procesamiento secuencial de piezas
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        bool QueueIsEnabled();


        // Obtiene el nombre de todos los materiales homologados
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetAllMaterials(string model);


        // Obtiene todos los ficheros del repositorio
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetAllRepositoryFiles();

#region new in 1.4

        bool IsDataSharedEnabled();

        void UpdateMachineStatus(MachineStatus s);

        void UpdatePrintStatus(PrintStatus s);

        void Start(string serial,
            int port,
            string mqttServerUrl,
            int mqttPort,
            int maxRefreshMs,
            string monitorPath,
            bool deleteOnEndDefault,
            string statsMonitorPath,
            string mqttTagPrefix,
            bool createPdfReport,
            bool createXmlReport,
            string reportPath,
            string repositoryPath,
            IPrinterDataProvider dataProvider);

        void Stop();

        // Resetea los datos que indican cuanto material falta por imprimir
        void ResetPrintMaterialQuantity();


        // Avisa que ha empezado a imprimirse el fichero indicado
        void StartPrint(int id);

        // Avisa que ha terminado de imprimirse el fichero indicado
        // El ElapsedTime será el tiempo total (puede que otro q el calculado por el servidor)
        void EndPrint(int id, TimeSpan elapsedTime);

        // Inserta un nuevo mensaje en el log
        void LogMessage(String message);
#endregion
    }
    #endregion

    #endregion
}
