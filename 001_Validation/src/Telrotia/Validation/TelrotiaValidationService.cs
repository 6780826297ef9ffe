using System.Runtime.InteropServices;


namespace Telrotia.Validation {
    public interface IEncryptionEngine {
        byte[] Encrypt(byte[] data);
        byte[] Decrypt(byte[] data);
    }

    public interface ILogger {
        void LogWriteLine(string message);
    }

    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct ConsumableType {
        public long modelId;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 20)]
        public string modelName;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 50)]
        public string modelType;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 20)]
        public string materialName;
    };

    public struct SYSTEMTIME {
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    }

    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct PrinterStatusStruct {
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 100)]
        public string SerialNumber;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 50)]
        public string Model;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 50)]
        public string SoftwareName;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 20)]
        public string SoftwareVersion;
        public int PrinterStatus;
        public int CoverStatus;
        public int ProcessStatus;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 2000)]
        public string JobTitle;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 1000)]
        public string FilePath;
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 50)]
        public string MaterialId;
        public int QueueId;
        public int TotalLayers;
        public int ActualLayer;
        public float UsedMaterial;
        public int SecondsToEnd;
        public int SecondsFromStart;
    }

    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct Material {
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 20)]
        public string MaterialId;
        public float RemainingQuantity1;
        public float RemainingQuantity2;
    }
}
