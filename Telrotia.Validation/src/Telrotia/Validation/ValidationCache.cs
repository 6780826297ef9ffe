namespace Telrotia.Validation {
    using System;
    using System.Linq;

    /// <summary>検証で使うデータのキャッシュと補助関数です。</summary>
    public static class ValidationCache {
        // サーバーから得た、運用ライセンスで使える材料
        public static Material[] MaterialList = new Material[0];

        // DBにある材料の在庫
        public static Material[] Materials;

        // DBにある消耗品の種別
        public static ConsumableType[] ConsumableTypes;

        // 最初に確認したときの運用ライセンスと消耗品
        private static string checkedLicense;
        private static string checkedConsumables;

        public static T[] SubArray<T>(T[] data, int index, int length) {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        // 運用ライセンスまたは装着された消耗品が、最初に確認したときから変わったか
        public static bool IsMachineLicenseOperatorConsumableChanged() {
            rememberFirst();
            return currentLicense() != checkedLicense || currentConsumables() != checkedConsumables;
        }

        // 運用ライセンスは同じまま、消耗品だけが変わったか
        public static bool ConsumableAndLicenseMachineCorrelationChanged() {
            rememberFirst();
            return currentLicense() == checkedLicense && currentConsumables() != checkedConsumables;
        }

        private static void rememberFirst() {
            if(checkedLicense == null) {
                checkedLicense = currentLicense();
                checkedConsumables = currentConsumables();
            }
        }

        private static string currentLicense() {
            return OfflineTracker.GetInstance().GetLicenseId();
        }

        private static string currentConsumables() {
            lock(TagData.tags) {
                return string.Join(";", TagData.tags.Select(t => t.IdString));
            }
        }
    }
}
