namespace Telrotia.Validation.DB {
    using System;

    // Tables of the validation database (ValidationDbContext)

    public enum TimeStampKind {
        LAST_COMMUN,
        SEND_MSG
    }

    // Stock of a material
    public class Material {
        public string MaterialId { get; set; }
        public float RemainingQuantity1 { get; set; }
        public float RemainingQuantity2 { get; set; }
    }

    // A tag that was added, as read from its memory (base64)
    public class Consumable {
        public string Id { get; set; }
        public string udiData { get; set; }
        public string format { get; set; }
        public string rawData { get; set; }
        public string encryptionKey { get; set; }
    }

    // A recorded operation, sent to the server until it is done
    public class Operation {
        public int Id { get; set; }
        public string className { get; set; }
        public string data { get; set; }
        public DateTime timeStamp { get; set; }
        public bool done { get; set; }
    }

    public class TimeStamp {
        public int Id { get; set; }
        public int type { get; set; }
        public DateTime lastTime { get; set; }
    }

    // The stored operator license id
    public class UserData {
        public int Id { get; set; }
        public string data { get; set; }
    }

    public class ConsumableType {
        public int Id { get; set; }
        public long modelId { get; set; }
        public string modelName { get; set; }
        public string modelType { get; set; }
        public string materialName { get; set; }
    }

    // Minutes the machine may stay offline (-1: no offline mode)
    public class OfflineData {
        public int Id { get; set; }
        public long minutesOffline { get; set; }
    }
}
