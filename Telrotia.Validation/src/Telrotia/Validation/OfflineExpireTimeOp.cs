namespace Telrotia.Validation {
    using System;

    /// <summary>オフラインで使える時間をサーバーに問い合わせ、OfflineTrackerに設定する操作です。</summary>
    public class OfflineExpireTimeOp : TagValidationOperation {
        private string licenseId;

        public void SetLicenseId(string value) {
            licenseId = value;
        }

        public override string className() {
            return typeof(OfflineExpireTimeOp).FullName;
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
                offlineToleranceResponse response = new ConsumablesService().offlineTolerance(new offlineToleranceRequest { licenseId = licenseId });
                checkRemoteError(response.errorCode, response.errorText);
                OfflineTracker.GetInstance().SetOfflineMinutes(response.allowedOffline);
                OfflineTracker.GetInstance().SetSyncAllowed(false);
            });
        }
    }
}
