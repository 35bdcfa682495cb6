/*
 * Sorts device types into two fixed sets for membership checks. Each type is in at most one set,
 * and neither holds Unknown or ShockLink, so those two belong to no family.
 */
using System.Collections.Generic;

namespace Zalrevel.Ble.Constants.Enums
{
    public static class ZalrevelDeviceTypes
    {
        /// <summary>
        /// Devices running the Little firmware.
        /// </summary>
        public static readonly HashSet<ZalrevelDeviceType> LittleFamily = new HashSet<ZalrevelDeviceType>
        {
            ZalrevelDeviceType.LittleAnneMk1,
            ZalrevelDeviceType.ResusciBabyMk1,
            ZalrevelDeviceType.ResusciBabyMk2,
            ZalrevelDeviceType.ResusciJunior,
            ZalrevelDeviceType.ResusciJuniorQcprPlugin,
            ZalrevelDeviceType.SimulatorJunior,
        };

        /// <summary>
        /// Devices with a main board and CAN modules.
        /// </summary>
        public static readonly HashSet<ZalrevelDeviceType> ResusciFamily = new HashSet<ZalrevelDeviceType>
        {
            ZalrevelDeviceType.ResusciAnneMk2,
            ZalrevelDeviceType.ResusciAnneSimulator,
            ZalrevelDeviceType.ResusciAnneAdvancedSkillTrainer,
        };
    }
}
