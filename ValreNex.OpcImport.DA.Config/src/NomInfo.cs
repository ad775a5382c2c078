/*
 * Looks up devices, device types and sites in the NOM database over OLE DB and caches them in
 * memory. Each lookup takes the static lock and queues the name when its cached record is missing
 * or older than the refresh period. It runs a batch query when the record is missing or
 * IsTimeToHitNom allows one. A batch reads devices first, because each device row queues its type
 * ID, then reads those types, then the queued sites. Each Query method clears its queue
 * afterwards, so the next batch holds only new requests.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Data.OleDb;
using Interop.PMLProductInfo;
using System.Globalization;

namespace ValreNex.OpcImport.DA.Config
{
	internal sealed class NomInfo
	{
		/// <summary>
		/// On first use, reads the connection string, timeout and refresh period from the product
		/// info component, using double-checked locking on the static lock. If that read fails, the
		/// error is logged and the value stays null, so the next access tries again.
		/// </summary>
		public string NomConnectionString
		{
			get
			{
				if (mNomConnectionString == null)
				{
					lock (sGuard)
					{
						if (mNomConnectionString == null)
						{
							try
							{
								ProductInfoClass productInfo = new ProductInfoClass();
								mNomConnectionString = productInfo.NOMConnectionString;
								mNomConnectionTimeout = productInfo.NOMConnectionTimeout;
								mNomRefreshPeriod = TimeSpan.FromMilliseconds(productInfo.NOMRefreshPeriod_ms);
							}
							catch (System.Runtime.InteropServices.COMException comException)
							{
								Map.WriteIONSystemLog("A COM exception has occurred in getting NOM Connection string from ProductInfo component. Details: " + comException.Message, SystemLogPriority.Error, null, null, null, false, comException);
							}
							catch (Exception e)
							{
								Map.WriteIONSystemLog("An exception has occurred in getting NOM Connection string from ProductInfo component. Details: " + e.Message, SystemLogPriority.Error, null, null, null, false, e);
							}
						}
					}
				}
				return mNomConnectionString;
			}
		}

		#region Constructor
		private NomInfo()
		{
		}

		/// <summary>
		/// Returns the single shared instance; the constructor is private, so every caller works
		/// with the same caches.
		/// </summary>
		public static NomInfo Instance()
		{
			return NomInfo.sNomInfo;
		}
		#endregion

		/// <summary>
		/// Fills a new DeviceInfo from the cached device and its type, querying NOM first if
		/// needed. Any failure, including a device or type missing from the cache, is rethrown as
		/// an ApplicationException that names the device. For example, an unknown device X gives
		/// "Failed to retrieve device information for device X. Reason: Device info not found in
		/// NOM."
		/// </summary>
		public DeviceInfo GetDeviceInfo(
			string deviceName)
		{
			DeviceInfo result = new DeviceInfo();

			// sGuard is static and guards every cache and request list, so all lookups share one
			// lock.
			lock (sGuard)
			{
				try
				{
					RequestDeviceInfo(deviceName);

					Device device = (Device)mDevices[deviceName];
					if (device != null)
					{
						result.AddressSpacePath = device.AddressSpacePath;
						result.TypeID = device.DeviceTypeID;
						result.SiteName = device.SiteName;

						// The type is looked up only after the device, because a batch fetches
						// just the types named by the devices it has read.
						DeviceType deviceType = (DeviceType)mDeviceTypes[result.TypeID];
						if (deviceType != null)
						{
							result.TreeFilename = deviceType.IONTreeFilename;
							result.MapFilename = deviceType.MapFilename;
						}
						else
						{
							throw new ApplicationException("Device type info for type ID " + result.TypeID.ToString(CultureInfo.InvariantCulture) + " not found in NOM.");
						}
					}
					else
					{
						throw new ApplicationException("Device info not found in NOM.");
					}
				}
				catch (Exception e)
				{
					throw new ApplicationException("Failed to retrieve device information for device " + deviceName + ". Reason: " + e.Message);
				}
			}

			return result;
		}

		private void RequestDeviceInfo(string name)
		{
			Device device = (Device)mDevices[name];
			// A name is queued at most once, and only when there is no cached record or the record
			// is older than the refresh period.
			if ((device == null || IsTimeToRequestInfo(device.LastUpdate)) && !mDeviceRequests.Contains(name))
			{
				mDeviceRequests.Add(name);
			}

			// A missing record forces a query at once; otherwise the batch runs only when
			// IsTimeToHitNom reports that the refresh period has passed since mLastNomHit.
			if (device == null || IsTimeToHitNom())
			{
				ProcessRequests();
			}
		}

		private bool IsTimeToHitNom()
		{
			// With the default 5000 ms period, a hit 6 seconds ago gives true and a hit 3 seconds
			// ago gives false.
			return ((DateTime.Now - mLastNomHit) > mNomRefreshPeriod);
		}

		private bool IsTimeToRequestInfo(DateTime time)
		{
			// The comparison is strictly greater, so a record exactly one period old still counts
			// as current.
			return ((DateTime.Now - time) > mNomRefreshPeriod);
		}

		private void ProcessRequests()
		{
			// A new connection is opened and disposed for each batch. Building it reads
			// NomConnectionString, which also loads the refresh period on first use.
			using (OleDbConnection connection = new OleDbConnection(this.NomConnectionString))
			{
				connection.Open();
				// Type requests are cleared before QueryDevices runs, so this batch asks only for
				// the types of the devices it returns.
				mDeviceTypeRequests.Clear();

				QueryDevices(connection);
				QueryDeviceTypes(connection);
				// Sites come last and use only the names queued by RequestSiteInfo; device rows do
				// not queue their sites.
				QuerySites(connection);
			}
		}

		/// <summary>
		/// Gets the Site Server URL.
		/// </summary>
		public string GetSiteUrl(string siteName)
		{
			// Works like GetDeviceInfo under the same lock: it queries if needed, then reads the
			// cache. A missing site or any other failure becomes an ApplicationException that
			// names the site.
			string result = null;
			lock (sGuard)
			{
				try
				{
					RequestSiteInfo(siteName);

					Site site = (Site)mSites[siteName];
					if (site != null)
					{
                        result = site.ServerUrl;
					}
					else
					{
						throw new ApplicationException("Site info not found in NOM.");
					}
				}
				catch (Exception e)
				{
					throw new ApplicationException("Failed to retrieve information for site " + siteName + ". Reason: " + e.Message);
				}
			}
			return result;
		}

		private void RequestSiteInfo(string name)
		{
			Site site = (Site)mSites[name];
			// Mirrors RequestDeviceInfo, using the site cache and the site queue.
			if ((site == null || IsTimeToRequestInfo(site.LastUpdate)) && !mSiteRequests.Contains(name))
			{
				mSiteRequests.Add(name);
			}

			if (site == null || IsTimeToHitNom())
			{
				ProcessRequests();
			}
		}

		/// <summary>
		/// Gets a NOM query to read the requested entity table.
		/// </summary>
		private string GetQuery(
			QueryEntity queryEntity)
		{
			string query = null;

			// Picks the queue for the entity. With an empty queue no query is built and null is
			// returned, and the Query methods skip null.
			ICollection requestCollection = null;

			switch (queryEntity)
			{
				case QueryEntity.Site:
					requestCollection = mSiteRequests;
					break;
				case QueryEntity.Device:
					requestCollection = mDeviceRequests;
					break;
				case QueryEntity.DeviceType:
					requestCollection = mDeviceTypeRequests;
					break;
				default:
					break;
			}

			if (requestCollection != null && requestCollection.Count > 0)
			{
				StringBuilder builder = null;

				switch (queryEntity)
				{
					case QueryEntity.Site:
						builder = new StringBuilder(cSiteQueryPrefix, cSiteQueryPrefix.Length + (mSiteRequests.Count * 8));
						break;
					case QueryEntity.Device:
						builder = new StringBuilder(cDeviceQueryPrefix, cDeviceQueryPrefix.Length + (mDeviceRequests.Count * 8));
						break;
					case QueryEntity.DeviceType:
						builder = new StringBuilder(cDeviceTypeQueryPrefix, cDeviceTypeQueryPrefix.Length + (mDeviceTypeRequests.Count * 8));
						break;
					default:
						break;
				}

				bool isFirst = true;
				// Writes one "?" placeholder per queued value, separated by commas, then closes
				// the IN list. For example, three queued devices give cDeviceQueryPrefix followed
				// by "?,?,?)".
				foreach (object o in requestCollection)
				{
					if (!isFirst)
					{
						builder.Append(',');
					}
					isFirst = false;
					builder.Append('?');
				}

				builder.Append(')');
				query = builder.ToString();
			}
			return query;
		}

		/// <summary>
		/// Adds the requested values as positional query parameters.
		/// </summary>
		private static void AddParameters(
			OleDbCommand command,
			ICollection requestCollection)
		{
			foreach (object o in requestCollection)
			{
				// OLE DB parameters are positional. Both this loop and GetQuery walk the same
				// collection, so each value lines up with its placeholder.
				command.Parameters.AddWithValue("?", o);
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "This should be refactored to use a parameterized query.")]
		private void QuerySites(
			OleDbConnection connection)
		{
			string query = GetQuery(QueryEntity.Site);
			if (query != null && query.Length > 0)
			{
				// Each row gives a port name, used as the site name, and its gate address, used as
				// the server URL.
				OleDbCommand query_obj = new OleDbCommand(query, connection);
				AddParameters(query_obj, mSiteRequests);
				using (OleDbDataReader reader = query_obj.ExecuteReader())
				{
					while (reader.Read())
					{
                        UpdateSite(reader.GetString(0), reader.GetString(1));
					}
				}
			}
			// The queue is cleared even when no query ran. An exception from the query skips this
			// line, so the names stay queued for the next batch.
			mSiteRequests.Clear();
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "This should be refactored to use a parameterized query.")]
		private void QueryDevices(
			OleDbConnection connection)
		{
			string query = GetQuery(QueryEntity.Device);
			if (query != null && query.Length > 0)
			{
				OleDbCommand query_obj = new OleDbCommand(query, connection);
				AddParameters(query_obj, mDeviceRequests);
				using (OleDbDataReader reader = query_obj.ExecuteReader())
				{
					while (reader.Read())
					{
						object addressSpacePath = reader.GetValue(1);
						// A NULL address becomes an empty path. The type ID column is read as a
						// 16-bit value and widened to int. The fourth column is the port name,
						// which is stored as the device's site name.
						this.UpdateDevice(reader.GetString(0), (addressSpacePath is DBNull) ? string.Empty : (string)addressSpacePath, reader.GetInt16(2), reader.GetString(3));
					}
				}
			}
			mDeviceRequests.Clear();
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "This should be refactored to use a parameterized query.")]
		private void QueryDeviceTypes(
			OleDbConnection connection)
		{
			string query = GetQuery(QueryEntity.DeviceType);
			if (query != null && query.Length > 0)
			{
				OleDbCommand query_obj = new OleDbCommand(query, connection);
				AddParameters(query_obj, mDeviceTypeRequests);
				using (OleDbDataReader reader = query_obj.ExecuteReader())
				{
					while (reader.Read())
					{
						// A NULL tree or map file is read as null: the type has no such file.
						this.UpdateDeviceType(reader.GetInt16(0), reader.GetString(1), reader.GetValue(2) as string, reader.GetValue(3) as string);
					}
				}
			}
			mDeviceTypeRequests.Clear();
		}

		/// <summary>
		/// Updates a site.
		/// </summary>
		private void UpdateSite(
			string name,
			string address)
		{
			// Existing sites are updated in place, and the ServerUrl setter stamps the new update
			// time; new sites get their time from the constructor.
			Site site = (Site)mSites[name];
			if (site == null)
			{
				mSites.Add(name, new Site(name, address));
			}
			else
			{
                site.ServerUrl = address;
			}
		}

		/// <summary>
		/// Updates a device.
		/// </summary>
		private void UpdateDevice(
			string name,
			string addressSpacePath,
			int deviceTypeID,
			string siteName)
		{
			Device device = (Device)mDevices[name];
			if (device == null)
			{
				mDevices.Add(name, new Device(name, addressSpacePath, deviceTypeID, siteName));
			}
			else
			{
				device.Update(addressSpacePath, deviceTypeID, siteName);
			}

			// Each device row queues its type ID once, so QueryDeviceTypes in the same batch
			// refreshes that type. Boxed ints compare by value here, so a type ID shared by
			// several devices is queued only once.
			if (!mDeviceTypeRequests.Contains(deviceTypeID))
			{
				mDeviceTypeRequests.Add(deviceTypeID);
			}
		}

		/// <summary>
		/// Updates a device type.
		/// </summary>
		private void UpdateDeviceType(
			int deviceTypeID,
			string name,
			string treeFile,
			string mapFile)
		{
			// Keyed by the type ID widened to int, which is the same key GetDeviceInfo uses for
			// its lookup.
			DeviceType deviceType = (DeviceType)mDeviceTypes[deviceTypeID];
			if (deviceType == null)
			{
				mDeviceTypes.Add(deviceTypeID, new DeviceType(name, treeFile, mapFile));
			}
			else
			{
				deviceType.Update(name, treeFile, mapFile);
			}
		}

		#region Data Structures

		/// <summary>
		/// A new instance is built for each GetDeviceInfo call, so callers receive plain values
		/// rather than the cached Device or DeviceType objects.
		/// </summary>
		internal sealed class DeviceInfo
		{
			public string AddressSpacePath;
			public int TypeID;
			public string TreeFilename;
			public string MapFilename;
			public string SiteName;
		}

		private enum QueryEntity
		{
			Site,
			Device,
			DeviceType
		}

		#endregion

		#region Private

		#region Data Structures
		/// <summary>
		/// MinValue makes the first IsTimeToHitNom check return true.
		/// </summary>
		private DateTime mLastNomHit = DateTime.MinValue;
		private Hashtable mSites = new Hashtable();
		private Hashtable mDevices = new Hashtable();
		private Hashtable mDeviceTypes = new Hashtable();

		/// <summary>
		/// Names waiting for the next batch query; each queue is emptied by its Query method.
		/// </summary>
		private StringCollection mSiteRequests = new StringCollection();
		private StringCollection mDeviceRequests = new StringCollection();

		/// <summary>
		/// Boxed int type IDs, filled by UpdateDevice while a batch runs.
		/// </summary>
		private ArrayList mDeviceTypeRequests = new ArrayList();
		#endregion

		/// <summary>
		/// Used until NomConnectionString loads the period from product info.
		/// </summary>
		private TimeSpan mNomRefreshPeriod = TimeSpan.FromMilliseconds(5000);
		private int mNomConnectionTimeout = 60;//60 sec

		private string mNomConnectionString = null;

		// Constants 
		private const string cSiteQueryPrefix = "SELECT Port.Name, Gate.address "
												+ " FROM Port INNER JOIN Gate ON Port.GateID = Gate.ID"
												+ " WHERE Port.Name IN (";

		/// <summary>
		/// GetQuery completes the IN list with one placeholder per queued name.
		/// </summary>
		private const string cDeviceQueryPrefix = "SELECT Device.Name, Device.Address, Device.DeviceTypeID, Port.Name"
													+ " FROM Device INNER JOIN Port ON Device.PortID = Port.ID"
													+ " WHERE Device.Name IN (";

		private const string cDeviceTypeQueryPrefix = "SELECT DeviceType.ID, DeviceType.Type, DeviceType.TreeFile, DeviceType.MapFile"
														+ " FROM DeviceType "
														+ " WHERE DeviceType.ID IN (";

		private static NomInfo sNomInfo = new NomInfo();

		/// <summary>
		/// Static, so a single lock guards the caches and queues of the shared instance across all
		/// threads.
		/// </summary>
		private static object sGuard = new object();

		#endregion
	}
}
