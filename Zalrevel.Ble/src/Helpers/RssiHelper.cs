using System;

namespace Zalrevel.Ble.Helpers
{
    public static class RssiHelper
    {
        private const double WeakestRssiInDbm = -100;
        private const double StrongestRssiInDbm = -40;

        /// <summary>
        /// Linear from 0 at -100 dBm to 1 at -40 dBm, clamped outside: -70 dBm gives 0.5.
        /// </summary>
        public static double RssiToSignalStrengthConverter(double rssiInDbm)
            => Math.Max(0, Math.Min(1, (rssiInDbm - WeakestRssiInDbm) / (StrongestRssiInDbm - WeakestRssiInDbm)));
    }
}
