/*
 * Declares packed interop structs, encryption and logging contracts, and a static facade that host
 * code calls. Each facade method works on the shared OfflineTracker or on a new tag operation and
 * returns its TagException.ErrorCode; Initialize configures the tracker that Stop later halts and
 * disposes.
 */
using System.Runtime.InteropServices;


namespace Telrotia.Validation {
    public interface IEncryptionEngine {
        byte[] Encrypt(byte[] data);
        byte[] Decrypt(byte[] data);
    }

    public interface ILogger {
        void LogWriteLine(string message);
    }

    /// <summary>
    /// Pack = 1 leaves no padding, and ByValTStr stores each string inline in a fixed buffer,
    /// truncating longer text; with the default ANSI char set that is 8 + 20 + 50 + 20 = 98 bytes.
    /// </summary>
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

    /// <summary>
    /// Default sequential layout: eight shorts, 16 bytes, in Win32 SYSTEMTIME field order.
    /// </summary>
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

    /// <summary>
    /// Packed to 3306 bytes with ANSI strings: 220 for the first four strings, 12 for three ints,
    /// 3050 for JobTitle, FilePath and MaterialId, then 24 for the six trailing numbers.
    /// </summary>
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

    /// <summary>
    /// Packed layout of a 20-byte id buffer followed by two floats, 28 bytes in all.
    /// </summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct Material {
        [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 20)]
        public string MaterialId;
        public float RemainingQuantity1;
        public float RemainingQuantity2;
    }
}

namespace Telrotia.Validation {
    using System;

    /// <summary>プリンターの制御プログラムが呼ぶ、消耗品検証の入口です。</summary>
    public static class TelrotiaValidationService {
        // OfflineTrackerを始め、サーバーのアドレスを設定から与えます
        public static TagException.ErrorCode Initialize(string pingHost, string licenseId) {
            // The tracker's result is returned unchanged; the server URL below is set whatever
            // that result is.
            TagException.ErrorCode ret = OfflineTracker.Initialize(pingHost, licenseId);
            // The URL comes from AppState, not from pingHost.
            OfflineTracker.GetInstance().SetServerUrl(AppState.GetInstance().ServerUrl());
            return ret;
        }

        // ホストが渡すメモリのブロックから運用タグを追加します
        public static TagException.ErrorCode AddTag(string tagName, IntPtr udiBlock, IntPtr formatBlock, IntPtr validationBlock, string userId) {
            AddTag operation = new AddTag();
            operation.SetTagName(tagName);
            operation.SetUdiBlock(udiBlock);
            operation.SetFormatBlock(formatBlock);
            operation.SetValidationBlock(validationBlock);
            operation.SetUserId(userId);
            // execute takes the Tag by ref; this throwaway instance is dropped and only the error
            // code reaches the caller.
            Tag tag = new Tag();
            return operation.execute(ref tag);
        }

        public static TagException.ErrorCode ClearTags() {
            // Same pattern as AddTag: an empty Tag satisfies the ref parameter.
            Tag tag = new Tag();
            return new ClearTags().execute(ref tag);
        }

        public static void Stop() {
            // Stop(true) runs before Dispose on the same shared instance.
            OfflineTracker.GetInstance().Stop(true);
            OfflineTracker.GetInstance().Dispose();
        }
    }
}
