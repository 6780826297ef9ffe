/*
 * Defines the status snapshots the printer service exchanges: machine state, the state of the
 * current print, and one queue entry per print request, plus the code enums they use.
 * MachineStatus and PrintStatus ignore null or empty assignments, so a partial update only changes
 * the fields it carries. Their Copy methods merge another snapshot in that same way.
 * PrintFileStatus is abstract. Its two subclasses differ only in the request-file extension they
 * report, and the KnownType attributes let data contract serialization carry either one where the
 * base type is declared.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TELROTIA.Validation.Servicies
{
    // Codigos
    public enum CoverStatus { Open = 0, Closed = 1, Locked = 2, Unknown = 3 };
    /// <summary>
    /// Each enum value has an explicit number, and JSON written by the data contract serializer
    /// carries these numbers rather than the names.
    /// </summary>
    public enum LaserStatus { On = 0, Off = 1, Working = 2, ProcessingBorders = 3, ProcessingHatching = 4};
    public enum GeneralStatus { Off = 0, Idle = 1, Pause= 2, Printing = 3, Error = 4};
    /// <summary>
    /// None is the default of a non-nullable ProcessStatus, so a new PrintFileStatus reports None
    /// until Status is set.
    /// </summary>
    public enum ProcessStatus { None = 0, Queued = 1, Running = 2, Done=3 };
    /// <summary>
    /// Likewise, a PrintFileStatus whose Location is never set reports None.
    /// </summary>
    public enum FileLocation { None = 0, Local = 1, Cloud = 2 };


    public delegate void LogInformation(string message);

    public delegate PrintRequestFileParser CreatePrintRequestFileParser();

    /// <summary>
    /// Holds the last known machine state. Each setter keeps the previous value when handed null or
    /// an empty string, so fields can be filled in but not cleared.
    /// </summary>
    public class MachineStatus
    {

        private string _machineModel = "";
        private string _machineSerialNumber = "";
        private string _machineName = "";

        /// <summary>
        /// These stay null until a non-null value is first assigned; after that the setters can
        /// only replace them, never clear them.
        /// </summary>
        CoverStatus? _coverStatus;
        LaserStatus? _laserStatus;
        GeneralStatus? _status;

        string _softwareName = "";
        string _softwareVersion = "";

        /// <summary>
        /// Starts at false rather than null, and the OnLine setter never stores null.
        /// </summary>
        bool? _onLine = false;
        string _host = "";
        int? _hostPort = null;

        public string MachineModel
        {
            get { return _machineModel; }
            // Empty assignments are ignored: setting "" after "X" leaves "X".
            set { _machineModel = string.IsNullOrEmpty(value) ? _machineModel : value; }
        }

        public string MachineSerialNumber
        {
            get { return _machineSerialNumber; }
            set { _machineSerialNumber = string.IsNullOrEmpty(value) ? _machineSerialNumber : value; }
        }

        public string MachineName
        {
            get { return _machineName; }
            set { _machineName = string.IsNullOrEmpty(value)? _machineName : value; }
        }


        public CoverStatus? CoverStatus
        {
            get { return _coverStatus; }
            set { _coverStatus = value == null ? _coverStatus : value; }
        }

        public LaserStatus? LaserStatus
        {
            get { return _laserStatus; }
            set { _laserStatus = value == null ? _laserStatus : value; }
        }

        public GeneralStatus? Status
        {
            get { return _status; }
            set { _status = value == null ? _status : value; }
        }

        public string SoftwareName
        {
            get { return _softwareName; }
            set { _softwareName = string.IsNullOrEmpty(value) ? _softwareName : value; }
        }

        public string SoftwareVersion
        {
            get { return _softwareVersion; }
            set { _softwareVersion = string.IsNullOrEmpty(value) ? _softwareVersion : value; }
        }

        public bool? OnLine
        {
            get { return _onLine; }
            // Unlike every other property here, null is not ignored: it is stored as false, so
            // assigning null to an online machine marks it offline.
            set { _onLine = value.GetValueOrDefault(); }
        }

        public string Host
        {
            get { return _host; }
            set { _host = string.IsNullOrEmpty(value) ? _host : value; }
        }

        public int? HostPort
        {
            get { return _hostPort; }
            set { _hostPort = value == null ? _hostPort : value; }
        }

        /// <summary>
        /// Merges s into this instance through the property setters, so null and empty fields of s
        /// leave the current values alone. The exception is OnLine, which is always overwritten,
        /// with null becoming false. For example, if Status is Printing and s.Status is null,
        /// Status stays Printing. A null s throws.
        /// </summary>
        public void Copy(MachineStatus s)
        {
            MachineModel = s.MachineModel;
            MachineSerialNumber = s.MachineSerialNumber;
            MachineName = s.MachineName;
            CoverStatus = s.CoverStatus;
            LaserStatus = s.LaserStatus;
            Status = s.Status;

            SoftwareName = s.SoftwareName;
            SoftwareVersion = s.SoftwareVersion;
            OnLine = s.OnLine;
            Host = s.Host;
            HostPort = s.HostPort;
        }
    }


    /// <summary>
    /// Progress of the current print, with the same keep-on-null setters, so a value from an
    /// earlier job stays until a new non-null value replaces it.
    /// </summary>
    public class PrintStatus
    {
        private string _fileName = "";
        private string _material = "";
        bool? _customStrategy;
        int? _totalLayers;
        int? _actualLayer;
        double? _usedMaterial = null;
        int? _eleapsedTime = null;
        int? _timeToEnd = null;

        ProcessStatus? _processStatus = null;

        string _jobTitle = "";

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = string.IsNullOrEmpty(value) ? _fileName : value; }
        }

        public string Material
        {
            get { return _material; }
            set { _material = string.IsNullOrEmpty(value) ? _material : value; }
        }

        public bool? CustomStrategy
        {
            get { return _customStrategy; }
            set { _customStrategy = value == null ? _customStrategy : value; }
        }


        public int? TotalLayers
        {
            get { return _totalLayers; }
            set { _totalLayers = value == null ? _totalLayers : value; }
        }

        public int? ActualLayer
        {
            get { return _actualLayer; }
            set { _actualLayer = value == null ? _actualLayer : value; }
        }

        public double? UsedMaterial
        {
            get { return _usedMaterial; }
            set { _usedMaterial = value == null ? _usedMaterial : value; }
        }

        /// <summary>
        /// Both report writers read this as whole seconds of print time.
        /// </summary>
        public int? ElapsedTime
        {
            get { return _eleapsedTime; }
            set { _eleapsedTime = value == null ? _eleapsedTime : value; }
        }

        public int? TimeToEnd
        {
            get { return _timeToEnd; }
            set { _timeToEnd = value == null ? _timeToEnd : value; }
        }

        public ProcessStatus? ProcessStatus
        {
            get { return _processStatus; }
            set { _processStatus = value == null ? _processStatus : value; }
        }

        public string JobTitle
        {
            get { return _jobTitle; }
            set { _jobTitle = string.IsNullOrEmpty(value)? _jobTitle : value; }
        }

        /// <summary>
        /// Merges like MachineStatus.Copy, but with no exception: every null or empty field of s
        /// keeps this instance's value.
        /// </summary>
        public void Copy(PrintStatus s)
        {
            FileName = s.FileName;
            Material = s.Material;
            CustomStrategy = s.CustomStrategy;
            TotalLayers = s.TotalLayers;
            ActualLayer = s.ActualLayer;
            UsedMaterial = s.UsedMaterial;
            ElapsedTime = s.ElapsedTime;
            TimeToEnd = s.TimeToEnd;
            ProcessStatus = s.ProcessStatus;
            JobTitle = s.JobTitle;
        }
    }

    // Objetos intregambiados en las llamadas remotas
    public class PrintFileRequest
    {
        // Id q identifica la peticion en el lado servidor
        public int Id { get; set; }

        // Path de origen del fichero
        public string FilePath { get; set; }

        // Material
        public string Material { get; set; }

        // Cuando se ha impreso el fichero el sistema lo borra del nombre q tenía originalmente
        public bool DeleteOnEnd { get; set; }

        // Indica si el fichero se encuentra en disco local o en la nube
        public bool FromCloud { get; set; }

        // Cadena con la identificacion del usuario q ha realizado la petición (se utilizara para identificar al usuario en la estadística de consumo
        public string User { get; set; }
    }

    // Estado de una peticion de impresion gestionada por la cola
    [KnownType(typeof(TelrotiaPrintFileStatus)), KnownType(typeof(ExocadPrintFileStatus))]
    public abstract class PrintFileStatus
    {
        // Extension del fichero de peticion asociado
        public abstract string ReqExtension { get; }

        /// <summary>
        /// Id starts at -1 for every new instance, whichever constructor runs.
        /// </summary>
        public PrintFileStatus()
        {
            Id = -1;
        }

        /// <summary>
        /// Copies only FilePath, Material and DeleteOnEnd. The request's Id, FromCloud and User are
        /// not carried over, and OriginalFileName, Location and Status stay at their defaults. A
        /// null req throws.
        /// </summary>
        public PrintFileStatus(PrintFileRequest req)
        {
            FilePath = req.FilePath;
            Material = req.Material;
            DeleteOnEnd = req.DeleteOnEnd;
            Id = -1;
        }

        public string FilePath { get; set; }

        /// <summary>
        /// Neither constructor sets this; it stays null until assigned.
        /// </summary>
        public string OriginalFileName { get; set; }

        public string Material { get; set; }

        public bool DeleteOnEnd { get; set; }

        public int Id { get; set; }

        public FileLocation Location { get; set; }

        public ProcessStatus Status { get; set; }
    }

    public class TelrotiaPrintFileStatus : PrintFileStatus
    {
        public TelrotiaPrintFileStatus()
        {
        }

        public TelrotiaPrintFileStatus(PrintFileRequest req) : base(req)
        {
        }

        public override string ReqExtension
        {
            // The subclass chosen decides which request-file extension the entry reports; this
            // class and ExocadPrintFileStatus differ only in this string.
            get { return ".telrotiaPrintRequest"; }
        }
    }

    public class ExocadPrintFileStatus : PrintFileStatus
    {
        public ExocadPrintFileStatus()
        {
        }

        public ExocadPrintFileStatus(PrintFileRequest req) : base(req)
        {
        }

        public override string ReqExtension
        {
            get { return ".printRequest"; }
        }
    }
}
