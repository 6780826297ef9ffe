namespace Telrotia.Validation {
    using System;
    using System.Linq;

    /// <summary>運用ライセンスで使える材料をサーバーに問い合わせ、ValidationCache.MaterialListに入れる操作です。</summary>
    public class UpdateMaterialList : TagValidationOperation {
        public string remoteLicenseID;

        public override string className() {
            return typeof(UpdateMaterialList).FullName;
        }

        public override TagException.ErrorCode execute(ref Tag tag) {
            return executeOnLine(ref tag);
        }

        // 未使用ですが、実装必須のため、残しています。
        public override TagException.ErrorCode executeOffLine(ref Tag tag) {
            throw new NotSupportedException();
        }

        public override TagException.ErrorCode executeOnLine(ref Tag tag) {
            return callServer(() => {
                availableMaterialResponse response = new ConsumablesService().availableMaterial(new availableMaterialRequest { licenseId = remoteLicenseID });
                checkRemoteError(response.errorCode, response.errorText);
                ValidationCache.MaterialList = (response.material ?? new availableMaterialResponseMaterial[0]).Select(m => new Material {
                    MaterialId = m.materialId, RemainingQuantity1 = (float)m.availableQty, RemainingQuantity2 = (float)m.availableQty2
                }).ToArray();
            });
        }
    }
}
