/*
 * Defines the cover states Open, Closed, Locked and Unknown.
 */
using System.Timers;

namespace Telrotia.Validation.Servicies {
    public enum CoverStatus {
        Open,
        Closed,
        Locked,
        Unknown
    }
}
