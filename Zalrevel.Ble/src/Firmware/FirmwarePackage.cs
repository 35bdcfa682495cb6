/*
 * Refers to a firmware zip embedded as a manifest resource in an assembly and copies it to app
 * storage on demand. StageAsync finds the resource by a substring match on its name and asks the
 * platform for storage write permission. It then writes the bytes to
 * AppDataDirectory/Firmware/<filename> and returns that file, or null when one of its checks
 * fails.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;
using Xamarin.Essentials;

namespace Zalrevel.Ble.Firmware
{
	public class FirmwarePackage : BindableObject
	{
		public Assembly SourceAssembly { get; }
		public string ManifestResourceName { get; }

		public FirmwarePackage(Assembly assembly, string manifestResourceName)
		{
			SourceAssembly = assembly;
			ManifestResourceName = manifestResourceName;
		}

		public override string ToString()
		{
			return SourceAssembly.GetName().Name + "/" + ManifestResourceName;
		}

		public async Task<FileInfo> StageAsync(string filename = "package.zip")
		{
			this.Info("Staging", LoggingFlags.FirmwarePackages);

			// Matched with Contains, so a name that is part of several resource names gives more
			// than one match and staging stops.
			var resourceNames = SourceAssembly.GetManifestResourceNames()
				.Where(name => name.Contains(ManifestResourceName))
				.ToList();
			if (!resourceNames.Any())
			{
				Logger.Error($"Couldn't find resource named '{ManifestResourceName}' in assembly '{SourceAssembly.GetName().Name}'.", LoggingFlags.FirmwarePackages);
				Logger.Info($"Resources found : {string.Join(", ", SourceAssembly.GetManifestResourceNames())}", LoggingFlags.FirmwarePackages);
				return null;
			}

			if (resourceNames.Count() > 1)
			{
				Logger.Error($"Found multiple resources named '{ManifestResourceName}' in assembly '{SourceAssembly.GetName().Name}' : {string.Join(", ", resourceNames)}", LoggingFlags.FirmwarePackages);
				return null;
			}

			var resourceName = resourceNames.SingleOrDefault();

			using var stream = SourceAssembly.GetManifestResourceStream(resourceName);

			var writePermissionGranted = false;
			// With no permission request action registered, permission counts as not granted and
			// null is returned.
			if (Platform.Permissions.RequestStorageWritePermissionAction != null)
			{
				writePermissionGranted = await Platform.Permissions.RequestStorageWritePermissionAction();
			}

			if (!writePermissionGranted)
			{
				Logger.Error("StorageWritePermission was not given", LoggingFlags.FirmwarePackages);

				return null;
			}

			var firmwareDirectory = Path.Combine(FileSystem.AppDataDirectory, "Firmware");
			var tempZipFile = Path.Combine(firmwareDirectory, filename);

			if (!Directory.Exists(firmwareDirectory))
			{
				Directory.CreateDirectory(firmwareDirectory);
			}
			// Any file staged earlier is removed first; with the default name, every staging
			// reuses the same path.
			if (File.Exists(tempZipFile))
			{
				File.Delete(tempZipFile);
			}
			using (var fs = new FileStream(tempZipFile, FileMode.Create))
			{
				// A null stream leaves an empty file; otherwise stream.Length bytes are copied one
				// byte at a time.
				if (stream != null)
				{
					for (int i = 0; i < stream.Length; i++)
					{
						fs.WriteByte((byte)stream.ReadByte());
					}
				}

				fs.Close();
			}

			this.Info($"Staged into {tempZipFile}", LoggingFlags.FirmwarePackages);
			return new FileInfo(tempZipFile);
		}
	}
}
