namespace Telrotia.Validation {
    using System;

    /// <summary>異常をサーバーに通知する操作です。OfflineTrackerが記録し、つながったときに送ります。</summary>
    public class SendAnomalyMessage : TagValidationOperation {
        public enum AnomalyKind {
            _01_PowerOffAbitrary = 1,
            _02_PowerOffClockBack = 2,
            _03_DatabaseLicenseNotFound = 3
        }

        public int anomalyType;
        public string description;
        public string remoteLicenseID;

        public override string className() {
            return typeof(SendAnomalyMessage).FullName;
        }

        // 種別;ライセンスID;説明
        public override string serialize() {
            return string.Format("{0};{1};{2}", anomalyType, remoteLicenseID, description);
        }

        public override TagValidationOperation deserialize(string data) {
            string[] parts = data.Split(new[] { ';' }, 3);
            anomalyType = int.Parse(parts[0]);
            remoteLicenseID = parts[1];
            description = parts[2];
            return this;
        }

        // 未使用ですが、実装必須のため、残しています。
        public override TagException.ErrorCode execute(ref Tag tag) {
            throw new NotSupportedException();
        }

        // 未使用ですが、実装必須のため、残しています。
        public override TagException.ErrorCode executeOffLine(ref Tag tag) {
            throw new NotSupportedException();
        }

        public override TagException.ErrorCode executeOnLine(ref Tag tag) {
            return callServer(() => {
                notifyEventResponse response = new ConsumablesService().notifyEvent(
                    new notifyEventRequest { licenseId = remoteLicenseID, eventType = anomalyType, description = description });
                checkRemoteError(response.errorCode, response.errorText);
            });
        }
    }
}
