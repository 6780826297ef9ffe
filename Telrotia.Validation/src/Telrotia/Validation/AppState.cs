namespace Telrotia.Validation {
    using System;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.IO;

    /// <summary>ホストプログラムのApp.config（appSettings）から最初に読んだ設定です。</summary>
    internal sealed class AppState {
        private static readonly AppState instance = new AppState();

        private readonly NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);

        public static AppState GetInstance() {
            return instance;
        }

        internal string Setting(string key) {
            return settings[key];
        }

        public string GetModelsVersion() {
            return Setting("ModelsVersion");
        }

        public bool IsTimeSyncEnabled() {
            return Setting("TimeSyncEnabled") == "true";
        }

        // 印刷できるフォーム（*.xml）のフォルダー
        public string FormDataPath() {
            return Setting("FormDataPath");
        }

        // DBのファイル名
        public string DatabaseFile() {
            return Setting("DatabaseFile");
        }

        // 装置の秘密鍵（RSAKeyValueのXML）
        public string DevicePrivateKeyXml() {
            return File.ReadAllText(Setting("DevicePrivateKeyFile"));
        }

        // 消耗品サーバーのアドレス
        public string ServerUrl() {
            return Setting("ConsumablesServerUrl");
        }
    }

    /// <summary>コードの中の文字列を番号から返します。</summary>
    internal static class StringDecoder {
        public static string Decode(int id) {
            switch(id) {
                case -1984860038: return Path.DirectorySeparatorChar + "Data";        // DBのフォルダー
                case -1984860148: return "Data Source=";                                 // 接続文字列の始め
                case -1984860129: return Path.DirectorySeparatorChar.ToString();        // パスの区切り
                case -1984859653: return "The message is not signed with an X.509 certificate";
                case -1984859723: return AppState.GetInstance().Setting("CertificateUrl");            // 装置の証明書のアドレス
                default: throw new ArgumentOutOfRangeException("id");
            }
        }
    }
}
