/*
 * Adds the metadata that FirmwareModule's package matching filters on: version, the set of
 * compatible device types, package type, and the CAN application and CAN library ids. All the
 * other constructors chain to the first one. An id that a constructor does not take keeps its
 * enum's default value, and the CAN module filters then compare against that value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;

namespace Zalrevel.Ble.Firmware
{
	public class ZalrevelFirmwarePackage : FirmwarePackage
	{
		public Version Version { get; }
		/// <summary>
		/// Membership in this set decides whether a package is offered for a device type; the set
		/// passed in is stored as is.
		/// </summary>
		public HashSet<ZalrevelDeviceType> CompatibleDeviceTypes { get; }
		public FirmwarePackageType FirmwarePackageType { get; }
		public CanModuleApplicationId CanModuleApplicationId { get; }
		public CanModuleCanLibId CanModuleCanLibId { get; }


		public ZalrevelFirmwarePackage(Assembly assembly, string manifestResourceName,
			HashSet<ZalrevelDeviceType> compatibleDeviceTypes,
			FirmwarePackageType firmwarePackageType,
			Version version) : base(assembly, manifestResourceName)
		{
			Version = version;
			CompatibleDeviceTypes = compatibleDeviceTypes;
			FirmwarePackageType = firmwarePackageType;
		}
		/// <summary>
		/// Sets only the CAN library id, which LibCompatiblePackages compares with the module's CAN
		/// library id.
		/// </summary>
		public ZalrevelFirmwarePackage(Assembly assembly, string manifestResourceName,
			HashSet<ZalrevelDeviceType> compatibleDeviceTypes,
			FirmwarePackageType firmwarePackageType,
			Version version,
			CanModuleCanLibId canModuleCanLibId) : this(assembly, manifestResourceName, compatibleDeviceTypes, firmwarePackageType, version)
		{
			CanModuleCanLibId = canModuleCanLibId;
		}
		/// <summary>
		/// Sets only the CAN application id, which CompatiblePackages compares for CanModule
		/// modules.
		/// </summary>
		public ZalrevelFirmwarePackage(Assembly assembly, string manifestResourceName,
			HashSet<ZalrevelDeviceType> compatibleDeviceTypes,
			FirmwarePackageType firmwarePackageType,
			Version version,
			CanModuleApplicationId canModuleApplicationId) : this(assembly, manifestResourceName, compatibleDeviceTypes, firmwarePackageType, version)
		{
			CanModuleApplicationId = canModuleApplicationId;
		}
		/// <summary>
		/// Sets both ids, so the package can match on application id and on CAN library id.
		/// </summary>
		public ZalrevelFirmwarePackage(Assembly assembly, string manifestResourceName,
			HashSet<ZalrevelDeviceType> compatibleDeviceTypes,
			FirmwarePackageType firmwarePackageType,
			Version version,
			CanModuleApplicationId canModuleApplicationId,
			CanModuleCanLibId canModuleCanLibId) : this(assembly, manifestResourceName, compatibleDeviceTypes, firmwarePackageType, version)
		{
			CanModuleApplicationId = canModuleApplicationId;
			CanModuleCanLibId = canModuleCanLibId;
		}
	}
}
