/*
 * Describes one firmware module of a device and works out, from the known package list, which
 * packages fit it and whether an update exists. Candidates are filtered by device type and package
 * type, and for CAN modules also by CAN application or CAN library id. The highest matching
 * version is then compared with the installed version or lib version. Both constructors set
 * FirmwareInstallation last, because GetFirmwareInstallation reads the other fields to choose an
 * installer by device type and module type. Every derived property queries
 * FirmwarePackages.KnownFirmwarePackages again on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.Ble.Abstraction;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Firmware
{
	public class FirmwareModule : BindableObject, IFirmwareModule
	{
		public string DeviceId { get; }
		public ZalrevelDeviceType DeviceType { get; }
		public FirmwareModuleType FirmwareModuleType { get; }
		public Version Version { get; }
		public Version LibVersion { get; } = new Version();
		public CanModuleApplicationId CanModuleApplicationId { get; }
		public CanModuleNodeId CanModuleNodeId { get; }
		public CanModuleBoardType CanModuleBoardType { get; }
		public CanModuleCanLibId CanModuleCanLibId { get; }


		/// <summary>
		/// Constructor for CAN modules: the module type is always CanModule, and the CAN ids and
		/// lib version are kept for package matching.
		/// </summary>
		public FirmwareModule(string deviceId,
			ZalrevelDeviceType deviceType,
			Version version,
			Version libVersion,
			CanModuleApplicationId canModuleApplicationId,
			CanModuleNodeId canModuleNodeId,
			CanModuleBoardType canModuleBoardType,
			CanModuleCanLibId canModuleCanLibId)
		{
			LibVersion = libVersion;
			CanModuleApplicationId = canModuleApplicationId;
			CanModuleNodeId = canModuleNodeId;
			CanModuleBoardType = canModuleBoardType;
			CanModuleCanLibId = canModuleCanLibId;


			DeviceId = deviceId;
			DeviceType = deviceType;
			FirmwareModuleType = FirmwareModuleType.CanModule;
			Version = version;

			FirmwareInstallation = GetFirmwareInstallation();
		}

		/// <summary>
		/// In this constructor LibVersion stays 0.0 and the CAN ids keep their enums' default
		/// values.
		/// </summary>
		public FirmwareModule(string deviceId,
			ZalrevelDeviceType deviceType,
			FirmwareModuleType firmwareModuleType,
			Version version)
		{
			DeviceId = deviceId;
			DeviceType = deviceType;
			FirmwareModuleType = firmwareModuleType;
			Version = version;

			FirmwareInstallation = GetFirmwareInstallation();
		}

		public List<ZalrevelFirmwarePackage> CompatiblePackages
		{
			get
			{
				// Unknown gives an empty list, so no update is reported; a module type not listed
				// here throws ArgumentOutOfRangeException.
				switch (FirmwareModuleType)
				{
					case FirmwareModuleType.Unknown:
						return new List<ZalrevelFirmwarePackage>();
					case FirmwareModuleType.Main:
						return FirmwarePackages.KnownFirmwarePackages
							.OfType<ZalrevelFirmwarePackage>()
							.Where(p => p.CompatibleDeviceTypes.HasFlag(DeviceType) && p.FirmwarePackageType == FirmwarePackageType.Main)
							.ToList();
					case FirmwareModuleType.CanMain:
						return FirmwarePackages.KnownFirmwarePackages
							.OfType<ZalrevelFirmwarePackage>()
							.Where(p => p.CompatibleDeviceTypes.HasFlag(DeviceType) && p.FirmwarePackageType == FirmwarePackageType.CanMain)
							.ToList();
					// CAN module app packages must also match this module's application id.
					case FirmwareModuleType.CanModule:
						return FirmwarePackages.KnownFirmwarePackages
							.OfType<ZalrevelFirmwarePackage>()
							.Where(p => p.CompatibleDeviceTypes.HasFlag(DeviceType) && p.FirmwarePackageType == FirmwarePackageType.CanModuleApp && p.CanModuleApplicationId == this.CanModuleApplicationId)
							.ToList();
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		public List<ZalrevelFirmwarePackage> LibCompatiblePackages
		{
			get
			{
				return FirmwarePackages.KnownFirmwarePackages
					.OfType<ZalrevelFirmwarePackage>()
					.Where(p =>
						p.CompatibleDeviceTypes.HasFlag(DeviceType) && 
						p.FirmwarePackageType == FirmwarePackageType.CanModuleLib && 
						p.CanModuleCanLibId == this.CanModuleCanLibId)
					.ToList();
			}
		}

		public ZalrevelFirmwarePackage HighestPackageAvailable
		{
			// Null when no package matches; of packages with equal versions, the first in list
			// order wins.
			get { return CompatiblePackages.OrderByDescending(p => p.Version).FirstOrDefault(); }
		}

		public ZalrevelFirmwarePackage HighestLibPackageAvailable
		{
			get { return LibCompatiblePackages.OrderByDescending(p => p.Version).FirstOrDefault(); }
		}

		public bool IsAppUpdateAvailable
		{
			// Example: installed 1.2 with compatible packages 1.1 and 1.3 gives highest 1.3, and
			// 1.2 < 1.3 reports an update; with only 1.1 and 1.2 none is reported.
			get { return HighestPackageAvailable != null && Version < HighestPackageAvailable.Version; }
		}

		public bool IsLibUpdateAvailable
		{
			// Only CAN modules can report a lib update; LibVersion is compared with the newest
			// package that matches the module's CAN library id.
			get { return HighestLibPackageAvailable != null && FirmwareModuleType == FirmwareModuleType.CanModule && LibVersion < HighestLibPackageAvailable.Version; }
		}

		public bool IsUpdateAvailable
		{
			get { return IsAppUpdateAvailable || IsLibUpdateAvailable; }
		}

		public ZalrevelFirmwarePackage UpdatePackage
		{
			// Returns the highest app package when either the app or the lib has an update, so for
			// a lib-only update its version may not be above the installed one.
			get { return IsUpdateAvailable ? HighestPackageAvailable : null; }
		}

		public ZalrevelFirmwarePackage LibUpdatePackage
		{
			get { return FirmwareModuleType == FirmwareModuleType.CanModule && IsUpdateAvailable ? HighestLibPackageAvailable : null; }
		}

		public FirmwareInstallation FirmwareInstallation
		{
			get => GetValue<FirmwareInstallation>();
			set => SetValue(value);
		}

		public FirmwareInstallation GetFirmwareInstallation(FirmwarePackage appFirmwarePackage = null, FirmwarePackage libFirmwarePackage = null, bool returnNullIfUpToDate = true)
		{
			// With no update, no app package given and returnNullIfUpToDate true, no installer is
			// built; passing a package or false forces one.
			if (!IsUpdateAvailable && appFirmwarePackage == null && returnNullIfUpToDate)
				return null;

			// Defaults to the highest compatible package, which is null when none matches.
			if (appFirmwarePackage == null)
				appFirmwarePackage = HighestPackageAvailable;

			// ShockLink is checked before the family lists, so it gets its own installer whatever
			// the module type.
			if (DeviceType == ZalrevelDeviceType.ShockLink)
				return new FirmwareInstallationOnShocklink(DeviceId, appFirmwarePackage);

			if (ZalrevelDeviceTypes.LittleFamily.Contains(DeviceType))
				return new FirmwareInstallationOnLittle(DeviceId, appFirmwarePackage);

			// Resusci devices get one installer per module type; an Unknown module type, or a
			// device type outside these groups, ends in null.
			if (ZalrevelDeviceTypes.ResusciFamily.Contains(DeviceType))
			{
				if (FirmwareModuleType == FirmwareModuleType.Main)
					return new FirmwareInstallationOnResusciMain(DeviceId, appFirmwarePackage);
				if (FirmwareModuleType == FirmwareModuleType.CanMain)
					return new FirmwareInstallationOnResusciCanMain(DeviceId, appFirmwarePackage);
				if (FirmwareModuleType == FirmwareModuleType.CanModule)
				{
					if (libFirmwarePackage == null)
						libFirmwarePackage = HighestLibPackageAvailable;

					return new FirmwareInstallationOnResusciCanModule(DeviceId, CanModuleNodeId, CanModuleApplicationId, CanModuleCanLibId, libFirmwarePackage, appFirmwarePackage);
				}
			}

			return null;
		}

		public override string ToString()
		{
			var sb = new System.Text.StringBuilder();

			// Example for a Main module at 1.2 with 1.3 available: the type's description, then "
			// | 1.2 => v1.3"; CAN modules add each id's description with its byte value and the
			// lib version.
			sb.Append($"{FirmwareModuleType.GetDescription()}");
			sb.Append($" | {Version}");
			if (IsAppUpdateAvailable)
				sb.Append($" => v{UpdatePackage.Version}");

			if (FirmwareModuleType == FirmwareModuleType.CanModule)
			{
				sb.Append($" | {CanModuleApplicationId.GetDescription()} ({(byte)CanModuleApplicationId})");
				sb.Append($" | {CanModuleNodeId.GetDescription()} ({(byte)CanModuleNodeId})");
				sb.Append($" | {CanModuleBoardType.GetDescription()} ({(byte)CanModuleBoardType})");
				sb.Append($" | {CanModuleCanLibId.GetDescription()} ({(byte)CanModuleCanLibId})");
				sb.Append($" | Lib {LibVersion}");
				if (IsLibUpdateAvailable)
					sb.Append($" => v{LibUpdatePackage.Version}");
			}


			return sb.ToString();
		}
	}
}
