/*
 * Mutable, change-notifying settings: an idle timeout in milliseconds, a pre-connection ping
 * timeout, a cap on simultaneous connections, and behaviours for service exploration and
 * authentication.
 */
using System.ComponentModel;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Abstraction
{
    public interface IConfiguration : ILoggableObject, INotifyPropertyChanged
    {
        int IdleTimeoutInMilliseconds { get; set; }

        int PreConnectionPingTimeout { get; set; }

        int MaxSimultaneousConnections { get; set; }

        ServicesExplorationBehavior ServicesExplorationBehavior { get; set; }
        
        AuthenticationBehavior AuthenticationBehavior { get; set; }

        /// <summary>
        /// Battery limits come as three doubles and signal limits as two, each named for the pair
        /// of bands it separates.
        /// </summary>
        double BatteryLevelFullGoodThreshold { get; set; }

        double BatteryLevelGoodBadThreshold { get; set; }

        double BatteryLevelBadEmptyThreshold { get; set; }

        double SignalStrengthPerfectGoodThreshold { get; set; }

        double SignalStrengthGoodBadThreshold { get; set; }
    }
}
