using System;
using System.IO;
using Interop.PMLProductInfo;
using System.Collections;

namespace ValreNex.OpcImport.DA.Config
{
	/// <summary>
	/// Access to device maps and product directories.
	/// </summary>
	public sealed class Map
	{
		/// <summary>
		/// The NomInfo singleton is taken once, when Map is first used.
		/// </summary>
		static Map()
		{
			sNomInfo = NomInfo.Instance();
		}

		/// <summary>
		/// Gets the SiteServer URL.
		/// </summary>
		public static string GetUrl(string siteName)
		{
			return sNomInfo.GetSiteUrl(siteName);
		}

		/// <summary>
		/// Gets the file name as it appears in the Address Space dll file tree
		/// for the given device.
		/// If the device has no tree file, null is returned.
		/// </summary>
		public static string GetTreeFilename(string deviceName)
		{
			string treeFilename = null;

			NomInfo.DeviceInfo deviceInfo = sNomInfo.GetDeviceInfo(deviceName);
			if (deviceInfo != null && deviceInfo.TreeFilename != null && deviceInfo.TreeFilename.Length > 0)
			{
				treeFilename = BuildFullName(deviceInfo.TreeFilename);
			}

			return treeFilename;
		}

		/// <summary>
		/// Gets the site name from NOM.
		/// </summary>
		public static string GetSiteName(string deviceName)
		{
			string siteName = null;

			NomInfo.DeviceInfo deviceInfo = sNomInfo.GetDeviceInfo(deviceName);
			if (deviceInfo != null)
			{
				siteName = deviceInfo.SiteName;
			}

			return siteName;
		}

		/// <summary>
		/// Build the full name from the path root.
		/// </summary>
		/// <param name="filename">the filename.</param>
		/// <param name="pathRoot">the path root.</param>
		public static string BuildFullName(string filename, PathRoot pathRoot)
		{
			string fullName;
			if (pathRoot == PathRoot.OSFileSystem)
			{
				fullName = filename;
			}
			else if (UpdateProductDirectories())
			{
				switch (pathRoot)
				{
					case PathRoot.ForceIONSystem:
						fullName = sSystemDirectory + filename;
						break;

					case PathRoot.ForceIONUser:
						fullName = sUserDirectory + filename;
						break;

					case PathRoot.IONUserOrSystem:
						// A user copy of the file takes priority over the system copy.
						fullName = sUserDirectory + filename;
						if (!File.Exists(fullName))
						{
							fullName = sSystemDirectory + filename;
						}
						break;

					default:
						fullName = null;
						break;
				}
			}
			else
			{
				throw new ApplicationException("Failed to retrieve product directories.");
			}

			return fullName;
		}

		internal static string BuildFullName(string filename)
		{
			return BuildFullName(filename, PathRoot.IONUserOrSystem);
		}

		/// <summary>
		/// Gets the device map.
		/// </summary>
		private static DeviceMapAndPrefix GetDeviceMap(string deviceName)
		{
			DeviceMapAndPrefix deviceMapAndPrefix = null;
			NomInfo.DeviceInfo deviceInfo = sNomInfo.GetDeviceInfo(deviceName);
			// A device with no map filename gives null, so callers return false or null and do not
			// throw.
			if (deviceInfo != null && deviceInfo.MapFilename != null)
			{
				// There is one cached map for each device type; devices of the same type share it,
				// along with its points and file times.
				DeviceMap deviceMap;
				lock (sDeviceMaps.SyncRoot)
				{
					deviceMap = (DeviceMap)sDeviceMaps[deviceInfo.TypeID];
					if (deviceMap == null)
					{
						deviceMap = new DeviceMap(deviceInfo.TypeID, deviceInfo.MapFilename);
						sDeviceMaps.Add(deviceInfo.TypeID, deviceMap);
					}
					else
					{
						// If the type's map file changes in the database, the cached map switches to
						// it and reloads on next use.
						deviceMap.UpdateFilename(deviceInfo.MapFilename);
					}
				}
				deviceMapAndPrefix = new DeviceMapAndPrefix();
				deviceMapAndPrefix.Map = deviceMap;
				deviceMapAndPrefix.IDPrefix = deviceInfo.AddressSpacePath;
			}

			return deviceMapAndPrefix;
		}

		/// <summary>
		/// Check if the device's map contains the tag.
		/// </summary>
		public static bool Contains(string deviceName, int handle)
		{
			bool contains = false;
			DeviceMapAndPrefix deviceMapAndPrefix = GetDeviceMap(deviceName);
			if (deviceMapAndPrefix != null)
			{
				contains = deviceMapAndPrefix.Map.Contains(handle);
			}
			return contains;
		}

		/// <summary>
		/// Gets the device's map's filename.
		/// </summary>
		public static string GetDeviceMapFilename(string deviceName)
		{
			string mapFilename = null;
			NomInfo.DeviceInfo deviceInfo = sNomInfo.GetDeviceInfo(deviceName);
			if (deviceInfo != null)
			{
				mapFilename = deviceInfo.MapFilename;
			}
			return mapFilename;
		}

		/// <summary>
		/// Resolve tags for all entries
		/// </summary>
		/// <param name="deviceName">Device name used to access Network Object Model.</param>
		/// <param name="entries">Array of entries to be filled with handle or ID info.</param>
		/// <returns>Returns the ID prefix.</returns>
		public static string ResolveTags(string deviceName, IMapEntry[] entries)
		{
			string idPrefix = null;
			DeviceMapAndPrefix deviceMapAndPrefix = GetDeviceMap(deviceName);
			if (deviceMapAndPrefix != null)
			{
				if (deviceMapAndPrefix.Map.ResolveTags(entries))
				{
					// The prefix is returned only if at least one entry was mapped; otherwise the
					// caller gets null.
					idPrefix = deviceMapAndPrefix.IDPrefix;
				}
			}
			return idPrefix;
		}

		/// <summary>
		/// Gets changes from last call.
		/// </summary>
		/// <param name="deviceName">Name of device to get changes on.</param>
		/// <param name="entries">Array of entries to be filled with handle or ID info.</param>
		/// <param name="currentTagsPrefix">The tags prefix that the calling method uses before handling the map change.</param>
		/// <returns>Map change.</returns>
		public static MapChange GetChanges(string deviceName, string currentTagsPrefix, IMapEntry[] entries)
		{
			MapChange mapChange = null;
			DeviceMapAndPrefix deviceMapAndPrefix = GetDeviceMap(deviceName);
			if (deviceMapAndPrefix != null)
			{
				// If types are different, add all entries to the mapChange object under the assumption that nothing was mapped before.
				if (deviceMapAndPrefix.IDPrefix != currentTagsPrefix)
				{
					mapChange = deviceMapAndPrefix.Map.BuildAllAddChange(entries);
					// BuildAllAddChange never returns null, so setting TagsPrefix here cannot
					// fail.
					mapChange.TagsPrefix = deviceMapAndPrefix.IDPrefix;
				}
				else
				{
					mapChange = deviceMapAndPrefix.Map.GetChanges(entries);
				}
			}
			return mapChange;
		}

		/// <summary>
		/// Get Product install dirs.
		/// </summary>
		/// <returns>False is something went wrong.</returns>
		private static bool UpdateProductDirectories()
		{
			lock (sGuard)
			{
				// A failed lookup leaves a directory null, so the next call tries again.
				if (sSystemDirectory == null || sUserDirectory == null)
				{
					try
					{
						ProductDirectoriesClass dirs = new ProductDirectoriesClass();
						sSystemDirectory = dirs.get_Translators(false);
						sUserDirectory = dirs.get_Translators(true);

						if (sSystemDirectory != null)
						{
							// A separator is added so callers can append a bare filename.
							sSystemDirectory += Path.DirectorySeparatorChar.ToString();
						}

						if (sUserDirectory != null)
						{
							sUserDirectory += Path.DirectorySeparatorChar.ToString();
						}
					}
					catch (System.Runtime.InteropServices.COMException comException)
					{
						WriteIONSystemLog("A COM exception has occurred in accesing ProductInfo component during initializing OPC translator configuration. Details: " + comException.Message, SystemLogPriority.Error, null, null, null, false, comException);
					}
					catch (Exception e)
					{
						WriteIONSystemLog("An unknown exception has occurred in accesing ProductInfo component during initializing OPC translator configuration. Details: " + e.Message, SystemLogPriority.Error, null, null, null, false, e);
					}
				}
			}
			// Read outside the lock; this is true only when both directories were found.
			return ((sSystemDirectory != null) && (sUserDirectory != null));
		}

		/// <summary>
		/// Failure log painting function.
		/// </summary>
		public static void WriteIONSystemLog(string message, SystemLogPriority priority, string sourceName, string sourceType, string targetName, bool isConnectionCategory)
		{
			Map.WriteIONSystemLog(message, priority, sourceName, sourceType, targetName, isConnectionCategory, null);
		}

		/// <summary>
		/// Failure log painting function.
		/// </summary>
		public static void WriteIONSystemLog(string message, SystemLogPriority priority, string sourceName, string sourceType, string targetName, bool isConnectionCategory, Exception exception)
		{
			ValreNex.SystemLog.LogPriority logPriority = ValreNex.SystemLog.LogPriority.None;
			switch (priority)
			{
				case SystemLogPriority.Diagnostics:
					logPriority = ValreNex.SystemLog.LogPriority.Debug;
					break;
				case SystemLogPriority.Error:
					// Error is written to the log at the Fatal level. Critical and other values
					// fall through to None.
					logPriority = ValreNex.SystemLog.LogPriority.Fatal;
					break;
				case SystemLogPriority.Info:
					logPriority = ValreNex.SystemLog.LogPriority.Info;
					break;
				case SystemLogPriority.Warning:
					logPriority = ValreNex.SystemLog.LogPriority.Warning;
					break;

				default:
					// Ignore other types of system logs.
					break;
			}

			// Logging errors are swallowed, so code that calls this from catch blocks does not
			// throw again.
			try
			{
				ValreNex.SystemLog.LogWriter.Write(logPriority,
					sourceName ?? "OPC Translator",
					sourceType ?? "SITESERVER",
					targetName ?? string.Empty,
					isConnectionCategory ? ValreNex.SystemLog.LogCategory.Connection : ValreNex.SystemLog.LogCategory.Processing,
					message ?? string.Empty,
					exception);
			}
			catch
			{
				// since we can't even write to the log, just go ahead and trash the message, it is likely to be for ourselves anyway
			}
		}

		private static NomInfo sNomInfo;

		private static object sGuard = new object();

		/// <summary>
		/// OPC user directory.
		/// </summary>
		private static string sUserDirectory = null;

		/// <summary>
		/// OPC System directory.
		/// </summary>
		private static string sSystemDirectory = null;

		/// <summary>
		/// Cache of device maps.
		/// </summary>
		private static Hashtable sDeviceMaps = new Hashtable();

		private class DeviceMapAndPrefix
		{
			public DeviceMap Map;
			public string IDPrefix;
		}
	}
}
