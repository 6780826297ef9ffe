namespace Telrotia.Validation {
    using System;
    using System.Net;
    using System.Runtime.InteropServices;

    /// <summary>ローカルの時計をサーバーの時刻（HTTP応答のDateヘッダー）に合わせます。</summary>
    internal static class SystemTimeRefresher {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SYSTEMTIME time);

        public static void SyncDateTime() {
            try {
                WebRequest request = WebRequest.Create(OfflineTracker.GetInstance().GetServerUrl());
                request.Method = "HEAD";
                DateTime now;
                using(WebResponse response = request.GetResponse()) {
                    now = DateTime.Parse(response.Headers[HttpResponseHeader.Date]).ToUniversalTime();
                }
                SYSTEMTIME time = new SYSTEMTIME {
                    wYear = (short)now.Year, wMonth = (short)now.Month, wDayOfWeek = (short)now.DayOfWeek, wDay = (short)now.Day,
                    wHour = (short)now.Hour, wMinute = (short)now.Minute, wSecond = (short)now.Second, wMilliseconds = (short)now.Millisecond
                };
                if(!SetSystemTime(ref time)) {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                Logger.TheLogger.LogWriteLine("SyncDateTime: " + now.ToString("o"));
            } catch(Exception e) {
                // システムコールが使えない（Windows以外）か失敗した場合、またはサーバーに届かない場合は時計をそのままにします
                Logger.TheLogger.LogWriteLine("SyncDateTime: the clock is left as it is. " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
