namespace Telrotia.Validation {
    using System;
    using System.Globalization;

    /// <summary>印刷で使った材料の量をサーバーに報告する操作です。</summary>
    public class UpdatePrint : TagValidationOperation {
        public double usedQuantity1;
        public double usedQuantity2;

        public override string className() {
            return typeof(UpdatePrint).FullName;
        }

        // 使用量1;使用量2
        public override string serialize() {
            return string.Format(CultureInfo.InvariantCulture, "{0:R};{1:R}", usedQuantity1, usedQuantity2);
        }

        public override TagValidationOperation deserialize(string data) {
            string[] parts = data.Split(';');
            usedQuantity1 = double.Parse(parts[0], CultureInfo.InvariantCulture);
            usedQuantity2 = double.Parse(parts[1], CultureInfo.InvariantCulture);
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
                printProcessUpdateResponse response = new ConsumablesService().printProcessUpdate(
                    new printProcessUpdateRequest { deltaConsumedQty = usedQuantity1, deltaConsumedQty2 = usedQuantity2 });
                checkRemoteError(response.errorCode, response.errorText);
            });
        }
    }
}
