/*
 * Defines enums for general printer status and for where a file is located.
 */
namespace Telrotia.Validation.Servicies {
    public enum GeneralStatus {
        Off,
        Idle,
        Pause,
        Printing,
        Error
    }

    public enum FileLocation {
        None,
        Local,
        Cloud
    }
}
